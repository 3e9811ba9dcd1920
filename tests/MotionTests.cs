/*
 * Tests the firearm motion math directly on plain vectors and quaternions. The tests cover key
 * sampling and clamping, two-bone arm solving, fitting the weapon into the view frame, from-to
 * rotations, and finger straightening and thumb contact limits.
 */
using System;
using System.Numerics;
using MastabaInspect;
using MastabaInspect.Firearms;
using Xunit;

namespace Tests;

public sealed class MotionTests
{
    [Fact]
    public void SampleHitsEachKeyStaysBetweenNeighboursAndClampsOutsideTheDuration()
    {
        // Sampling at a key's own time must return that key's channels within 1E-5.
        foreach (PoseKey key in Motion.Keys)
            Assert.True(Vector4.Distance(key.Channels, Motion.Sample(key.Time).Channels) < 1E-5f);
        // Between each pair of neighbouring keys, at 5% steps, every channel must stay between the
        // two keys' values, so the curve never overshoots.
        for (int k = 0; k + 1 < Motion.Keys.Length; k++)
        {
            PoseKey left = Motion.Keys[k], right = Motion.Keys[k + 1];
            for (float u = 0.05f; u < 1; u += 0.05f)
            {
                Vector4 value = Motion.Sample(left.Time + (right.Time - left.Time) * u).Channels;
                Vector4 low = Vector4.Min(left.Channels, right.Channels), high = Vector4.Max(left.Channels, right.Channels);
                Assert.Equal(value, Vector4.Clamp(value, low - new Vector4(1E-5f), high + new Vector4(1E-5f)));
            }
        }
        // Whole PoseKeys are compared. A negative time or NaN gives the first key, and a time past
        // the duration gives the last key.
        Assert.Equal(Motion.Keys[0], Motion.Sample(-1));
        Assert.Equal(Motion.Keys[0], Motion.Sample(float.NaN));
        Assert.Equal(Motion.Keys[^1], Motion.Sample(Motion.DURATION + 1));
    }

    [Fact]
    public void SolveArmKeepsBothBoneLengthsAndClampsATargetOutOfReach()
    {
        Vector3 shoulder = new(0.2f, 1.38f, -0.05f), elbow = new(0.26f, 1.18f, 0.18f), hand = new(0.16f, 1.42f, 0.4f);
        // Twist is passed by ref, and the same variable carries over from the reachable target to
        // the far one.
        float upper = Vector3.Distance(shoulder, elbow), lower = Vector3.Distance(elbow, hand), twist = 0;
        // The far target lies straight ahead of the shoulder along +Z, well beyond the upper plus
        // lower arm length.
        Vector3 far = new(0.2f, 1.38f, 3);
        foreach (Vector3 target in new[] { new Vector3(0.05f, 1.5f, 0.35f), far })
        {
            ArmPose pose = Motion.SolveArm(shoulder, elbow, hand, Quaternion.Identity, Quaternion.Identity,
                Quaternion.Identity, target, Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.4f), ref twist);
            Assert.Equal(upper, Vector3.Distance(pose.Shoulder, pose.Elbow), 4);
            Assert.Equal(lower, Vector3.Distance(pose.Elbow, pose.Hand), 4);
            // Each bone's rotation carries the old bone onto the new one.
            Close(pose.Elbow - shoulder, Vector3.Transform(elbow - shoulder, pose.UpperRotation));
            Close(pose.Hand - pose.Elbow, Vector3.Transform(hand - elbow, pose.LowerRotation));
            // An unreachable target puts the hand on the shoulder-to-target line at 0.9995 of full
            // reach.
            Close(target == far ? shoulder + Vector3.UnitZ * (upper + lower) * 0.9995f : target, pose.Hand);
        }
    }

    [Fact]
    public void PresentationPivotFitsEveryOffsetInsideTheFrameAtAnyRoll()
    {
        // The offsets are the eight corners of a box: x ±0.02, y −0.15 or 0.08, z −0.1 or 0.5.
        Vector3[] offsets = new Vector3[8];
        for (int i = 0; i < 8; i++)
            offsets[i] = new Vector3((i & 1) == 0 ? -0.02f : 0.02f, (i & 2) == 0 ? -0.15f : 0.08f, (i & 4) == 0 ? -0.1f : 0.5f);
        // In a narrow frame the width and height set the depth, in a wide one the near plane.
        foreach (ViewFrame frame in new ViewFrame[] { new(-0.4f, 0.45f, -0.3f, 0.05f, 0.04f), new(-2, 2, -2, 2, 0.6f) })
        {
            Vector3 pivot = Motion.PresentationPivot(offsets, frame);
            foreach (float reverse in new[] { 0f, 0.3f, 1f })
            {
                Quaternion rotation = Motion.Rotation(Motion.Keys[2] with { Reverse = reverse });
                foreach (Vector3 offset in offsets)
                {
                    Vector3 point = pivot + Vector3.Transform(offset, rotation);
                    // Frame edges act as slopes. A point fits when X lies between Left·Z and
                    // Right·Z, Y lies between Bottom·Z and Top·Z, and Z is at least Near.
                    Assert.InRange(point.X, frame.Left * point.Z - 1E-4f, frame.Right * point.Z + 1E-4f);
                    Assert.InRange(point.Y, frame.Bottom * point.Z - 1E-4f, frame.Top * point.Z + 1E-4f);
                    Assert.True(point.Z >= frame.Near);
                }
            }
        }
    }

    [Fact]
    public void FromToTurnsAVectorOntoItsOppositeAndOntoAnyOther()
    {
        // Exact opposites leave the cross product at zero, so these cases need a turn axis chosen
        // another way. The last pair is a general case.
        foreach ((Vector3 from, Vector3 to) in new[] { (Vector3.UnitX, -Vector3.UnitX), (Vector3.UnitY, -Vector3.UnitY),
            (new Vector3(1, 2, 3), new Vector3(-1, -2, -3)), (Vector3.UnitX, new Vector3(0, 2, 1)) })
            Close(Vector3.Normalize(to), Vector3.Transform(Vector3.Normalize(from), Motion.FromTo(from, to)));
    }

    [Fact]
    public void StraightenKeepsTheChainAtWeightZeroAndAlignsItAtOne()
    {
        Vector3[] segments = { new(0, 0.01f, 0.04f), new(0, -0.01f, 0.03f), new(0.005f, -0.02f, 0.02f) };
        Quaternion[] rotations = { Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.3f), Quaternion.Identity,
            Quaternion.CreateFromAxisAngle(Vector3.UnitX, -0.5f) };
        Vector3 direction = new(1, 0, 1);
        Quaternion[] unchanged = FingerAlignment.Straighten(segments, rotations, direction, 0);
        Quaternion[] aligned = FingerAlignment.Straighten(segments, rotations, direction, 1);
        for (int i = 0; i < 3; i++)
        {
            // The magnitude of the dot product accepts q or −q, which describe the same rotation.
            Assert.True(Math.Abs(Quaternion.Dot(rotations[i], unchanged[i])) > 0.99999f);
            // At weight 1, the change from the old rotation to the new one must turn each segment
            // onto the target direction.
            Close(Vector3.Normalize(direction), Vector3.Normalize(
                Vector3.Transform(segments[i], aligned[i] * Quaternion.Inverse(rotations[i]))));
        }
    }

    [Fact]
    public void ThumbContactSwingsTheRootNoFurtherThanItsLimit()
    {
        Vector3[] points = { Vector3.Zero, new(0.03f, 0, 0), new(0.055f, 0, 0.005f), new(0.075f, 0, 0.01f) };
        Quaternion[] rotations = { Quaternion.Identity, Quaternion.Identity, Quaternion.Identity };
        Quaternion[] posed = FingerAlignment.ThumbContact(points, rotations, new Vector3(-0.05f, 0.01f, -0.03f), 1);
        // The thumb root must swing at least 0.5 rad toward contact and no more than 65°.
        Assert.InRange(2 * MathF.Acos(Math.Min(1, Math.Abs(posed[0].W))), 0.5f, 65 * MathF.PI / 180 + 1E-3f);
    }

    private static void Close(Vector3 expected, Vector3 actual) =>
        Assert.True(Vector3.Distance(expected, actual) < 1E-4f, $"expected {expected}, got {actual}");
}

/*
 * Exercises the knife motion math directly with System.Numerics values and no game host. The tests
 * cover the eased timeline, arm posing at zero weight, finger joint limits, the face roll angle,
 * the inspection session's start and end rules, and grip measurement from mesh vertices.
 */
using System;
using System.Numerics;
using MastabaInspect.Knives;
using Xunit;

namespace Tests;

public sealed class InspectMotionTests
{
    [Fact]
    public void SampleEasesEachSpanAndClampsOutsideTheDuration()
    {
        // The first span runs 0 to 0.9 s, PoseB 0 to 1.
        Assert.Equal(0.15625f, InspectMotion.Sample(0.225f).PoseB, 4);
        // 0.225 s is a quarter of the 0.9 s span, and 0.15625 equals 3u² − 2u³ at u = 0.25. At the
        // midpoint, 0.45 s, the same curve gives 0.5.
        Assert.Equal(0.5f, InspectMotion.Sample(0.45f).PoseB, 4);
        Assert.Equal(0.5f, InspectMotion.Sample(1.95f).PoseB, 4);
        Assert.Equal(0.5f, InspectMotion.Sample(1.95f).UprightA, 4);
        // Outside 0 to DURATION the sample has no weight, so nothing is posed.
        Assert.Equal(0f, InspectMotion.Sample(-1).Weight);
        Assert.Equal(0f, InspectMotion.Sample(InspectMotion.DURATION + 1).Weight);
    }

    /// <summary>
    /// MotionSample(0, 0) carries zero weight, so every returned position and rotation must equal
    /// its input.
    /// </summary>
    [Fact]
    public void PoseArmAtZeroWeightReturnsTheRestPose()
    {
        Vector3 shoulder = new(0.2f, 1.38f, -0.05f), elbow = new(0.26f, 1.18f, 0.18f), hand = new(0.16f, 1.42f, 0.4f);
        Quaternion upper = Quaternion.CreateFromAxisAngle(Vector3.UnitX, 0.2f), lower = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 0.3f);
        ArmPose pose = InspectMotion.PoseArm(shoulder, elbow, hand, upper, lower, Quaternion.Identity, Quaternion.Identity,
            Quaternion.Identity, Vector3.UnitX, new MotionSample(0, 0), 1, 1);
        Assert.Equal((shoulder, elbow, hand), (pose.ShoulderPosition, pose.ElbowPosition, pose.HandPosition));
        Assert.Equal((upper, lower, Quaternion.Identity), (pose.ShoulderRotation, pose.ElbowRotation, pose.HandRotation));
    }

    [Fact]
    public void PoseFingerRefusesAWrongJointCountAndKeepsBendsWithinLimits()
    {
        // PoseFinger needs four joint points for three rotations, and three points throw.
        Assert.Throws<ArgumentException>(() =>
            InspectMotion.PoseFinger(new Vector3[3], new Quaternion[3], Vector3.Zero, false));
        Vector3[] points = { Vector3.Zero, new(0, 0, 0.04f), new(0, -0.01f, 0.065f), new(0, -0.025f, 0.08f) };
        Quaternion[] rotations = { Quaternion.Identity, Quaternion.Identity, Quaternion.Identity };
        foreach (bool thumb in new[] { false, true })
        {
            FingerPose pose = InspectMotion.PoseFinger(points, rotations, new Vector3(0, 0.1f, 0.02f), thumb);
            // 2·acos|w| is a unit quaternion's rotation angle. Math.Min keeps acos in range when
            // rounding pushes |w| past 1. The root must turn between 1° and 16°, or 28° for a
            // thumb.
            Assert.InRange(2 * MathF.Acos(Math.Min(1, Math.Abs(pose.Rotations[0].W))) * 180 / MathF.PI, 1, (thumb ? 28 : 16) + 0.01f);
            for (int i = 1; i < 3; i++)
            {
                float native = Bend(points, i), bend = Bend(pose.Points, i);
                // Each inner bend stays within 25° of its unposed bend and inside 3° to 155°.
                Assert.InRange(bend, Math.Max(3, native - 25) - 0.01f, Math.Min(155, native + 25) + 0.01f);
            }
        }
    }

    [Fact]
    public void FaceRollAngleIsClampedAndZeroWithoutAnAxisToRollAbout()
    {
        // Forward Z with X and Y gives 90°. Leaning the last vector to (−1, 0.2, 0) gives 100°,
        // the clamped value, and parallel first vectors leave no roll axis, so the result is 0.
        Assert.Equal(90, InspectMotion.FaceRollAngle(Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY), 3);
        Assert.Equal(100, InspectMotion.FaceRollAngle(Vector3.UnitZ, Vector3.UnitX, new Vector3(-1, 0.2f, 0)), 3);
        Assert.Equal(0, InspectMotion.FaceRollAngle(Vector3.UnitZ, Vector3.UnitZ, Vector3.UnitY));
    }

    [Fact]
    public void SessionStartsOnlyOnRequestAndEndsAtTheDurationOrWhenTheClockRunsBackward()
    {
        InspectSession session = new();
        // A tick without a request never starts a session.
        session.Tick(1, false, true);
        Assert.False(session.Active);
        session.Tick(1, true, true);
        // Started at 1, the session is still active 0.01 s before 1 + DURATION and ends exactly at
        // it.
        session.Tick(1 + InspectMotion.DURATION - 0.01f, false, true);
        Assert.True(session.Active);
        session.Tick(1 + InspectMotion.DURATION, false, true);
        Assert.False(session.Active);
        session.Tick(7, true, true);
        // A tick with an earlier time than the start ends the session.
        session.Tick(6, false, true);
        Assert.False(session.Active);
        session.Tick(7, true, true);
        // A false third argument also ends a running session, even with the request still set.
        session.Tick(7.1f, true, false);
        Assert.False(session.Active);
    }

    [Fact]
    public void MeasureGripRefusesNoVerticesAndMeasuresTheHandleAroundTheGrip()
    {
        // Forward along z, thickness along x: a handle box and a thinner, taller blade box ahead of it.
        KnifeProfile profile = KnifeProfile.Supported[0];
        // Empty vertex input throws.
        Assert.Throws<ArgumentException>(() => profile.MeasureGrip(Array.Empty<Vector3>(), Vector3.Zero));
        // Vertices 0–7 form a handle box centred at (0.01, 0.002, 0) with half-size (0.015, 0.013,
        // 0.05). Vertices 8–15 form a thin blade box ahead of it. The grip result takes the
        // handle's x and y centre with the given point's z of −0.03, and the handle's x
        // half-thickness of 0.015.
        Vector3[] knife = new Vector3[16];
        for (int i = 0; i < 16; i++)
            knife[i] = i < 8 ? new Vector3(0.01f, 0.002f, 0) + Corner(i, new Vector3(0.015f, 0.013f, 0.05f))
                : new Vector3(0.01f, 0.012f, 0.12f) + Corner(i, new Vector3(0.002f, 0.014f, 0.07f));
        (Vector3 center, float half) = profile.MeasureGrip(knife, new Vector3(0.3f, 0.3f, -0.03f));
        Assert.True(Vector3.Distance(new Vector3(0.01f, 0.002f, -0.03f), center) < 1E-5f, center.ToString());
        Assert.Equal(0.015f, half, 5);
    }

    /// <summary>
    /// Bits 0, 1 and 2 of i choose the sign on x, y and z, so i = 0 to 7 gives all eight corners.
    /// Indices 8 to 15 repeat the same pattern.
    /// </summary>
    private static Vector3 Corner(int i, Vector3 half) =>
        half * new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);

    /// <summary>
    /// Gives the angle in degrees between the segment entering a joint and the one leaving it, so a
    /// straight joint is 0. The clamp guards acos against rounding.
    /// </summary>
    private static float Bend(Vector3[] points, int joint) => MathF.Acos(Math.Clamp(Vector3.Dot(
        Vector3.Normalize(points[joint] - points[joint - 1]), Vector3.Normalize(points[joint + 1] - points[joint])), -1, 1)) * 180 / MathF.PI;
}

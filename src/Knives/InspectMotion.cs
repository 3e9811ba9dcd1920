/*
 * Drives a timed inspect pose for a held item. Sample turns elapsed time into an eased
 * MotionSample from a fixed keyframe table, and InspectSession supplies that elapsed time. The
 * MotionSample is the common input to the posing methods. PoseArm turns the arm so that a display
 * frame built relative to the camera is reached, and FollowHand carries the item rigidly with the
 * posed hand. FaceRollAngle and RollInGrip roll a pose about an axis, FingerTarget and ThumbTarget
 * move fingertip goals, and PoseFinger bends a three-joint finger toward a goal under fixed angle
 * limits.
 */
using System;
using System.Numerics;

namespace MastabaInspect.Knives;

internal static class InspectMotion
{
    /// <summary>
    /// Length of the whole motion, in the same time units as Sample and InspectSession.Tick; Sample
    /// holds its last key from here on, and Tick stops the session once Elapsed reaches it.
    /// </summary>
    public const float DURATION = 5.2f;
    /// <summary>
    /// Used in degrees as a cap on the thumb correction in PoseArm and on each hinge's total change
    /// in PoseFinger.
    /// </summary>
    public const float MAX_WRIST_ADJUSTMENT = 25;
    /// <summary>
    /// Eight strictly increasing times that pair one-to-one with Keys, so no segment has zero
    /// length and Sample never divides by zero.
    /// </summary>
    private static readonly float[] Times = { 0, .9f, 1.5f, 2.4f, 3.2f, 4.1f, 4.3f, DURATION };
    private static readonly MotionSample[] Keys =
    {
        new(0, 0), new(1, 0), new(1, 0), new(0, 1),
        new(0, 1), new(1, 0), new(1, 0), new(0, 0)
    };

    /// <summary>
    /// Finds the segment containing time and eases between its two keys. For example, time 2.0 lies
    /// in segment 1.5 to 2.4, so q = 0.556 and eases to 0.583, which gives PoseB 0.417 and UprightA
    /// 0.583.
    /// </summary>
    public static MotionSample Sample(float time)
    {
        // NaN, infinity and any value at or below zero all hold the first key.
        if (!float.IsFinite(time) || time <= 0) return Keys[0];
        if (time >= DURATION) return Keys[^1];
        var index = 0;
        while (time > Times[index + 1]) index++;
        var q = (time - Times[index]) / (Times[index + 1] - Times[index]);
        // Smoothstep gives zero slope at both keys, so motion eases in and out; segments whose two
        // keys are equal simply hold.
        q = q * q * (3 - 2 * q);
        return new(Keys[index].PoseB + (Keys[index + 1].PoseB - Keys[index].PoseB) * q,
            Keys[index].UprightA + (Keys[index + 1].UprightA - Keys[index].UprightA) * q);
    }

    public static float LiftRollSign(Vector3 forearm, Vector3 blade, Vector3 up)
    {
        // Sign of the triple product of the three vectors; an exactly zero product counts as +1.
        return Vector3.Dot(Vector3.Cross(forearm, blade), up) >= 0 ? 1 : -1;
    }

    private static Vector3 Unit(Vector3 v, Vector3 fallback)
    {
        // Below a squared length of 1e-10 (length 1e-5) the fallback is returned as given, without
        // normalising it.
        return v.LengthSquared() < .0000000001f ? fallback : Vector3.Normalize(v);
    }

    private static Quaternion Turn(Vector3 axis, float degrees)
    {
        return Quaternion.CreateFromAxisAngle(Unit(axis, Vector3.UnitZ), degrees * MathF.PI / 180);
    }

    /// <summary>
    /// Shortest-arc rotation taking from onto to; a degenerate to falls back to from, which yields
    /// identity.
    /// </summary>
    private static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        from = Unit(from, Vector3.UnitZ);
        to = Unit(to, from);
        var d = Math.Clamp(Vector3.Dot(from, to), -1, 1);
        // Same-direction vectors give identity rather than a normalised near-zero axis.
        if (d > 0 && Vector3.Cross(from, to).LengthSquared() < .0000000000000001f) return Quaternion.Identity;
        if (d < -.999999f)
        {
            // Opposite vectors have no unique axis, so any perpendicular is used, built against X
            // unless from lies close to X.
            return Turn(Vector3.Cross(from, MathF.Abs(from.X) < .8f ? Vector3.UnitX : Vector3.UnitY), 180);
        }

        // The half-angle identity: (cross, 1 + cos) normalised is a rotation by the full angle
        // between the two vectors.
        return Quaternion.Normalize(new Quaternion(Vector3.Cross(from, to), 1 + d));
    }

    /// <summary>
    /// Builds a right-handed frame whose local X goes to desired, Y to right and Z to the fixed
    /// face normal; faceB selects the tilted normal and flips the side that desired points toward.
    /// </summary>
    public static Quaternion DisplayBladeRotation(bool faceB, float faceSign)
    {
        var normal = Vector3.Normalize(faceB ? new Vector3(.32f, .945f, .06f) : new Vector3(0, 1, .04f));
        var desiredToward = -Vector3.UnitZ * faceSign * (faceB ? -1 : 1);
        // Removes the normal component so desired lies in the face plane and stays perpendicular
        // to it.
        var desired = Vector3.Normalize(desiredToward - normal * Vector3.Dot(desiredToward, normal));
        var right = Vector3.Cross(normal, desired);
        return Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            desired.X, desired.Y, desired.Z, 0,
            right.X, right.Y, right.Z, 0,
            normal.X, normal.Y, normal.Z, 0,
            0, 0, 0, 1));
    }

    /// <summary>
    /// Rotation taking bladeRotation to the camera-relative display frame. It then adds a roll of
    /// up to 55 degrees about that frame's Z axis, which turns the moved forearm toward the
    /// camera's Z direction.
    /// </summary>
    private static Quaternion PresentationDelta(bool faceB, float faceSign, Quaternion bladeRotation,
        Quaternion cameraRotation, Vector3 forearm)
    {
        var display = cameraRotation * DisplayBladeRotation(faceB, faceSign);
        var delta = display * Quaternion.Inverse(bladeRotation);
        var blade = Vector3.Transform(Vector3.UnitZ, display);
        var transformedForearm = Vector3.Transform(forearm, delta);
        var toward = Vector3.Transform(Vector3.UnitZ, cameraRotation);
        var towardProjection = Vector3.Dot(transformedForearm - blade * Vector3.Dot(transformedForearm, blade), toward);
        // Signed angle about the blade axis from the forearm's in-plane direction to the camera Z
        // direction, measured via atan2 of sine and cosine terms.
        var addedRoll = Math.Clamp(
            MathF.Atan2(Vector3.Dot(Vector3.Cross(blade, transformedForearm), toward), towardProjection) * 180 /
            MathF.PI, -55, 55);
        return Quaternion.Normalize(Turn(blade, addedRoll) * delta);
    }

    /// <summary>
    /// Returns the arm unchanged when the sample has no weight. Otherwise it blends the two face
    /// presentations, rolls about the forearm and adds a capped thumb correction. It then shifts
    /// the hand in camera space and moves the elbow and shoulder so that both bone lengths are
    /// kept.
    /// </summary>
    public static ArmPose PoseArm(Vector3 shoulder, Vector3 elbow, Vector3 hand, Quaternion shoulderRotation,
        Quaternion elbowRotation,
        Quaternion handRotation, Quaternion bladeRotation, Quaternion cameraRotation, Vector3 thumbDirection,
        MotionSample sample, float rollSign, float faceSign)
    {
        if (sample.Weight <= 0)
            return new ArmPose(shoulder, elbow, hand, shoulderRotation, elbowRotation, handRotation);
        var forearmDirection = Unit(hand - elbow, Vector3.UnitZ);
        var delta = PresentationDelta(true, faceSign, bladeRotation, cameraRotation, forearmDirection);
        var backDelta = PresentationDelta(false, faceSign, bladeRotation, cameraRotation, forearmDirection);
        // The face-B delta has a half turn about the forearm taken out before it is blended with
        // the back delta; the blend factor UprightA / Weight needs Weight above zero, which the
        // early return ensures.
        var baseDelta = Quaternion.Slerp(
            Quaternion.Normalize(delta * Quaternion.Inverse(Turn(forearmDirection, 180 * rollSign))),
            backDelta, sample.UprightA / sample.Weight);
        var neutralDelta = Quaternion.Slerp(Quaternion.Identity, baseDelta, sample.Weight);
        var desired =
            Quaternion.Normalize(neutralDelta * Turn(forearmDirection, sample.ForearmRoll * rollSign));
        var desiredHand = Quaternion.Normalize(desired * handRotation);

        var desiredThumb = Vector3.Transform(forearmDirection, desired);
        var naturalThumb = Vector3.Transform(Unit(thumbDirection, forearmDirection), desired);
        var thumbGap = MathF.Acos(Math.Clamp(Vector3.Dot(desiredThumb, naturalThumb), -1, 1)) * 180 / MathF.PI;
        // Turns a fraction of the thumb gap capped at 25 degrees, scaled by UprightA; with a 50
        // degree gap and UprightA 1 the fraction is 0.5, so 25 degrees, and a zero gap gives no
        // turn.
        var thumbAdjustment = Quaternion.Normalize(Quaternion.Slerp(Quaternion.Identity, FromTo(desiredThumb, naturalThumb),
            sample.UprightA * (thumbGap > 0 ? Math.Min(1, MAX_WRIST_ADJUSTMENT / thumbGap) : 0)) * desired);

        // Camera-space hand offset; PoseB 1 with UprightA 0 gives (-0.08, 0.02, 0) before the
        // camera rotation.
        var blend = new Vector3(-.08f, .02f, 0) * sample.PoseB +
                          new Vector3(-.095f, .025f, .005f) * sample.UprightA;
        var handTarget = hand + Vector3.Transform(blend, cameraRotation);
        var elbowTarget = handTarget - Vector3.Transform(hand - elbow, thumbAdjustment);
        var upperarm = Unit(elbowTarget - shoulder, Unit(elbow - shoulder, -Vector3.UnitY));
        // The shoulder slides along the new upper-arm line so the upper arm keeps its original
        // length rather than stretching.
        var shoulderTarget = elbowTarget - upperarm * Vector3.Distance(elbow, shoulder);
        var shoulderRotationTarget = FromTo(elbow - shoulder, upperarm);
        return new ArmPose(shoulderTarget, elbowTarget, handTarget,
            Quaternion.Normalize(shoulderRotationTarget * shoulderRotation),
            Quaternion.Normalize(thumbAdjustment * elbowRotation), desiredHand);
    }

    /// <summary>
    /// Applies the hand's rotation change to the item's offset from the hand and to the item's
    /// rotation, so the item keeps its grip relative to the posed hand.
    /// </summary>
    public static (Vector3 position, Quaternion rotation) FollowHand(Vector3 itemPosition, Quaternion itemRotation,
        Vector3 nativeHandPosition, Quaternion nativeHandRotation, Vector3 posedHandPosition,
        Quaternion posedHandRotation)
    {
        var delta = Quaternion.Normalize(posedHandRotation * Quaternion.Inverse(nativeHandRotation));
        return (posedHandPosition + Vector3.Transform(itemPosition - nativeHandPosition, delta),
            Quaternion.Normalize(delta * itemRotation));
    }

    public static float GripRollWeight(MotionSample sample)
    {
        // Zero up to UprightA 0.12 and one from 0.90 upward, smoothstepped between; UprightA 0.51
        // gives t 0.5 and weight 0.5.
        var t = Math.Clamp((sample.UprightA - .12f) / .78f, 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Signed angle about axis from aFace to towardCamera, with both projected into the plane
    /// normal to axis, in degrees clamped to ±100; returns 0 when either projection is degenerate.
    /// </summary>
    public static float FaceRollAngle(Vector3 axis, Vector3 aFace, Vector3 towardCamera)
    {
        axis = Unit(axis, Vector3.UnitZ);
        var from = aFace - axis * Vector3.Dot(aFace, axis);
        var to = towardCamera - axis * Vector3.Dot(towardCamera, axis);
        if (from.LengthSquared() < .0000000001f || to.LengthSquared() < .0000000001f) return 0;
        from = Vector3.Normalize(from);
        to = Vector3.Normalize(to);
        return Math.Clamp(
            MathF.Atan2(Vector3.Dot(axis, Vector3.Cross(from, to)), Vector3.Dot(from, to)) * 180 / MathF.PI, -100,
            100);
    }

    /// <summary>
    /// Rotates both the position and the rotation about the pivot, so a point at the pivot stays
    /// put.
    /// </summary>
    public static (Vector3 position, Quaternion rotation) RollInGrip(Vector3 position, Quaternion rotation,
        Vector3 pivot,
        Vector3 axis, float degrees)
    {
        var spin = Turn(axis, degrees);
        return (pivot + Vector3.Transform(position - pivot, spin),
            Quaternion.Normalize(spin * rotation));
    }

    public static Vector3 FingerTarget(Vector3 tip, Vector3 pivot, Vector3 axis, float rollDegrees,
        MotionSample sample, int finger)
    {
        // With no upright amount the tip is left exactly in place.
        if (sample.UprightA <= 0) return tip;
        axis = Unit(axis, Vector3.UnitZ);
        var along = tip - pivot;
        along -= axis * Vector3.Dot(along, axis);
        var presentationRefinement = GripRollWeight(sample);
        // Only the index finger follows the grip roll, at 35 percent; the others get only the arch
        // lift.
        var directCompensation = finger == FingerKind.Index ? .35f : 0;
        // Lift peaks mid-motion through 4u(1-u) plus a linear part; at UprightA 0.5 the index
        // finger gets 0.00175 and the others 0.00475, and at 1 they get 0.0005 and 0.0015.
        var archLift = (finger == FingerKind.Index ? .0015f : .004f) * 4 * sample.UprightA * (1 - sample.UprightA)
                       + (finger == FingerKind.Index ? .0005f : .0015f) * sample.UprightA;
        var spin = Turn(axis, rollDegrees * presentationRefinement * directCompensation);
        // The lift is pushed outward along the tip's radial direction from the axis, falling back
        // to X, and turned with the same spin as the tip.
        return pivot + Vector3.Transform(tip - pivot, spin) +
               Vector3.Transform(Unit(along, Vector3.UnitX) * archLift, spin);
    }

    /// <summary>
    /// Pushes the thumb tip sideways so it clears a half width plus 0.01 on the side it already
    /// sits on. The side is measured in a frame rolled back by the part of the roll the grip weight
    /// leaves unapplied, and the push eases in with UprightA.
    /// </summary>
    public static Vector3 ThumbTarget(Vector3 tip, Vector3 thumbBase, Vector3 pivot, Vector3 axis,
        Vector3 sideAxis, float halfWidth, float rollDegrees, MotionSample sample)
    {
        if (sample.UprightA <= 0) return tip;
        axis = Vector3.Normalize(axis);
        sideAxis = Vector3.Normalize(sideAxis - axis * Vector3.Dot(sideAxis, axis));
        var measuredSide = Vector3.Transform(sideAxis,
            Turn(axis, rollDegrees * (1 - GripRollWeight(sample))));
        var side = Vector3.Dot(tip - pivot, measuredSide);
        // A tip lying almost on the pivot plane uses the thumb base to choose the side; if that is
        // also zero, CopySign picks the positive side.
        if (MathF.Abs(side) < .0001f) side = Vector3.Dot(thumbBase - pivot, measuredSide);
        var targetSide = MathF.CopySign(halfWidth + .01f, side);
        var corrected = tip + sideAxis * (targetSide - Vector3.Dot(tip - pivot, sideAxis));
        // Reaches full effect at UprightA 0.32; at 0.16 the smoothstep gives 0.5, so the tip moves
        // halfway to the corrected point.
        var assist = Math.Clamp(sample.UprightA / .32f, 0, 1);
        assist = assist * assist * (3 - 2 * assist);
        return Vector3.Lerp(tip, corrected, assist);
    }

    /// <summary>
    /// Iterative joint-by-joint solver over copies of the native chain, moving from the tip joint
    /// back to the base for up to ten passes. The base joint aims freely with limits, while the
    /// other two only bend about their hinges. It returns the posed chain and the remaining tip
    /// error.
    /// </summary>
    public static FingerPose PoseFinger(Vector3[] nativePoints, Quaternion[] nativeRotations, Vector3 target,
        bool thumb)
    {
        var joints = nativeRotations.Length;
        if (joints != 3 || nativePoints.Length != joints + 1) throw new ArgumentException(
            "A finger requires three joints and one fingertip.");
        var points = (Vector3[])nativePoints.Clone();
        var rotations = (Quaternion[])nativeRotations.Clone();
        var hinges = new Vector3[joints];
        var nativeAngles = new float[joints];
        var appliedAngles = new float[joints];
        for (var i = 1; i < joints; i++)
        {
            var previous = Unit(points[i] - points[i - 1], Vector3.UnitZ);
            var next = Unit(points[i + 1] - points[i], previous);
            // Hinge is the native bend axis; a straight segment falls back to the axis toward the
            // target, then to X.
            hinges[i] = Unit(Vector3.Cross(previous, next), Unit(Vector3.Cross(previous, target - points[i]), Vector3.UnitX));
            nativeAngles[i] = MathF.Acos(Math.Clamp(Vector3.Dot(previous, next), -1, 1)) * 180 / MathF.PI;
        }

        for (var pass = 0; pass < 10; pass++)
        {
            // Stops once the tip is within 5e-5 units (0.05 mm) of the target, 2.5e-9 squared.
            if (Vector3.DistanceSquared(points[joints], target) < .0000000025f) break;
            for (var i = joints - 1; i >= 0; i--)
            {
                Quaternion rotation;
                if (i == 0)
                {
                    // Base aim moves at most 8 degrees per step, and its total change from native
                    // is capped at 28 degrees for a thumb and 16 otherwise.
                    var aim = FromTo(points[joints] - points[i], target - points[i]);
                    var aimAngle = QuaternionAngle(aim);
                    aim = Quaternion.Slerp(Quaternion.Identity, aim,
                        aimAngle > 8 ? 8 / aimAngle : 1);
                    var candidate = Quaternion.Normalize(aim * rotations[0] * Quaternion.Inverse(nativeRotations[0]));
                    var candidateAngle = QuaternionAngle(candidate);
                    var limit = thumb ? 28f : 16f;
                    candidate = Quaternion.Slerp(Quaternion.Identity, candidate,
                        candidateAngle > limit ? limit / candidateAngle : 1);
                    rotation = Quaternion.Normalize(candidate * nativeRotations[0] * Quaternion.Inverse(rotations[0]));
                }
                else
                {
                    var goalRotation = rotations[i - 1] * Quaternion.Inverse(nativeRotations[i - 1]);
                    // The hinge turns with the accumulated change of the parent joint, so it stays
                    // attached to the moved bone.
                    var hinge = Vector3.Transform(hinges[i], goalRotation);
                    var roll = FaceRollAngle(hinge, points[joints] - points[i], target - points[i]);
                    // Keeps native plus applied bend between 3 and 155 degrees with at most 25
                    // degrees of change; a native 10 degree bend may move from -7 to +25.
                    var minimum = -Math.Min(MAX_WRIST_ADJUSTMENT, Math.Max(0, nativeAngles[i] - 3));
                    var maximum = Math.Min(MAX_WRIST_ADJUSTMENT, Math.Max(0, 155 - nativeAngles[i]));
                    var desiredAngle = Math.Clamp(appliedAngles[i] + Math.Clamp(roll, -8, 8), minimum, maximum);
                    rotation = Turn(hinge, desiredAngle - appliedAngles[i]);
                    appliedAngles[i] = desiredAngle;
                }

                // Every point beyond the joint turns about it, and the joint's rotation and those
                // of its children take the same turn.
                for (var j = i + 1; j <= joints; j++)
                {
                    points[j] = points[i] + Vector3.Transform(points[j] - points[i], rotation);
                }

                for (var j = i; j < joints; j++) rotations[j] = Quaternion.Normalize(rotation * rotations[j]);
            }
        }

        return new FingerPose(points, rotations, Vector3.Distance(points[joints], target));
    }

    private static float QuaternionAngle(Quaternion q)
    {
        // Uses the absolute W so that q and -q give the same angle, within 0 to 180 degrees.
        return 2 * MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Normalize(q).W), 0, 1)) * 180 / MathF.PI;
    }
}

/// <summary>
/// Tracks one inspect run against a clock supplied by the caller; Elapsed stays zero whenever the
/// session is not active.
/// </summary>
internal sealed class InspectSession
{
    private float startedAt;
    public bool Active { get; private set; }
    public float Elapsed { get; private set; }

    public void Tick(float now, bool requested, bool eligible)
    {
        // Losing eligibility or getting a non-finite clock ends the run at once.
        if (!eligible || !float.IsFinite(now))
        {
            Stop();
            return;
        }

        if (Active)
        {
            Elapsed = now - startedAt;
            // A clock that runs backwards or a run that reaches the end stops the session, and the
            // stop resets Elapsed to zero.
            if (Elapsed < 0 || Elapsed >= InspectMotion.DURATION) Stop();
            return;
        }

        // Starting needs a request on a tick while inactive, so a request still held after a stop
        // starts a new run on the next tick.
        if (!requested) return;
        Active = true;
        startedAt = now;
        Elapsed = 0;
    }

    public void Stop()
    {
        Active = false;
        Elapsed = 0;
    }
}

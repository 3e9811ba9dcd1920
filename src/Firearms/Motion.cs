/*
 * Samples a keyframed four-channel timeline with shape-preserving cubic interpolation, turns its
 * Reverse channel into a roll about a fixed forward axis, and places a pivot so that rolled offset
 * points stay inside a view frame. FromTo and SolveArm then fit a two-bone arm to a target
 * position and orientation, carrying forearm twist between calls through a ref value.
 */
using System;
using System.Numerics;

namespace MastabaInspect.Firearms;

internal static class Motion
{
    internal const float DURATION = 6.8f;
    /// <summary>
    /// Key times must strictly increase and end at DURATION, because Sample's segment search and
    /// its span divisions rely on that order.
    /// </summary>
    internal static readonly PoseKey[] Keys =
    {
        new(0,0,-0.03f,0,0), new(0.28f,0.14f,-0.028f,0.82f,0), new(0.85f,0.94f,-0.022f,1,0),
        new(1.15f,1,-0.012f,1,0.65f), new(1.55f,1,0,1,1), new(2.05f,1,0.045f,1,1),
        new(2.95f,1,0.88f,1,1), new(3.45f,1,1,1,1), new(3.95f,1,0.92f,1,1), new(4.9f,1,0.07f,1,1),
        new(5.35f,1,0,1,1), new(5.7f,1,-0.015f,1,0.5f), new(6.1f,0.82f,-0.03f,0.96f,0),
        new(DURATION,0,-0.03f,0,0)
    };

    internal static PoseKey Sample(float time)
    {
        // NaN, infinity and non-positive times all clamp to the first key.
        if (!float.IsFinite(time) || time <= 0) return Keys[0];
        if (time >= DURATION) return Keys[^1];
        var segment = 0;
        while (time > Keys[segment + 1].Time) segment++;
        var left = Keys[segment]; var right = Keys[segment + 1];
        var span = right.Time - left.Time;
        var secant = (right.Channels - left.Channels) / span;
        var tangentLeft = Vector4.Zero; var tangentRight = Vector4.Zero;
        // Both end keys get zero tangents, so motion eases in at the start and out at the end.
        if (segment > 0) { var before = Keys[segment - 1]; var d = left.Time - before.Time;
            tangentLeft = Tangent((left.Channels - before.Channels) / d, secant, d, span); }
        if (segment + 2 < Keys.Length) { var after = Keys[segment + 2]; var d = after.Time - right.Time;
            tangentRight = Tangent(secant, (after.Channels - right.Channels) / d, span, d); }
        var u = (time - left.Time) / span; var u2 = u * u; var u3 = u2 * u;
        // Hermite basis on u in [0,1]; the tangents are per unit time, so they are scaled by span.
        var c = (2 * u3 - 3 * u2 + 1) * left.Channels + (u3 - 2 * u2 + u) * span * tangentLeft +
            (-2 * u3 + 3 * u2) * right.Channels + (u3 - u2) * span * tangentRight;
        return new(time, c.X, c.Y, c.Z, c.W);
    }

    /// <summary>
    /// Span-weighted harmonic mean of the neighbouring slopes, zero where the slopes change sign or
    /// one is zero, so no channel overshoots between its keys.
    /// </summary>
    private static Vector4 Tangent(Vector4 before, Vector4 after, float left, float right)
    {
        var num = 2 * right + left; var den = right + 2 * left;
        return new(before.X * after.X <= 0 ? 0 : (num + den) / (num / before.X + den / after.X),
            before.Y * after.Y <= 0 ? 0 : (num + den) / (num / before.Y + den / after.Y),
            before.Z * after.Z <= 0 ? 0 : (num + den) / (num / before.Z + den / after.Z),
            before.W * after.W <= 0 ? 0 : (num + den) / (num / before.W + den / after.W));
    }

    internal static Quaternion Rotation(PoseKey sample)
    {
        var f = Vector3.Normalize(new(-.96f, .16f, .2f));
        var r = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, f)); var u = Vector3.Cross(f, r);
        // Reverse 0 to 1 rolls 0 to 180 degrees about local Z before the fixed frame is applied,
        // and that frame maps local Z to f, so the roll never moves that axis.
        return Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(new(r.X, r.Y, r.Z, 0, u.X, u.Y, u.Z, 0,
            f.X, f.Y, f.Z, 0, 0, 0, 0, 1)) * Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathF.PI * sample.Reverse));
    }

    /// <summary>
    /// Frame values act as side-plane slopes at unit depth, and each offset is treated as a circle
    /// around the forward axis so that any roll still fits.
    /// </summary>
    internal static Vector3 PresentationPivot(ReadOnlySpan<Vector3> muzzleOffsets, ViewFrame frame)
    {
        var direction = Vector3.Transform(Vector3.UnitZ, Rotation(Keys[2]));
        var left = new Vector3(-1, 0, frame.Left); var right = new Vector3(1, 0, -frame.Right);
        var bottom = new Vector3(0, -1, frame.Bottom); var top = new Vector3(0, 1, -frame.Top);
        var dl = Vector3.Dot(left, direction); var dr = Vector3.Dot(right, direction);
        var db = Vector3.Dot(bottom, direction); var dt = Vector3.Dot(top, direction);
        // Reach of a unit circle perpendicular to direction toward each plane.
        var rl = MathF.Sqrt(MathF.Max(0, left.LengthSquared() - dl * dl));
        var rr = MathF.Sqrt(MathF.Max(0, right.LengthSquared() - dr * dr));
        var rb = MathF.Sqrt(MathF.Max(0, bottom.LengthSquared() - db * db));
        var rt = MathF.Sqrt(MathF.Max(0, top.LengthSquared() - dt * dt));
        var perpendicular = MathF.Sqrt(MathF.Max(0, 1 - direction.Z * direction.Z));
        var left0 = float.NegativeInfinity; var right0 = float.NegativeInfinity;
        var bottom0 = float.NegativeInfinity; var top0 = float.NegativeInfinity;
        var minimumDepth = float.PositiveInfinity;
        foreach (var offset in muzzleOffsets)
        {
            var cylinder = MathF.Sqrt(offset.X * offset.X + offset.Y * offset.Y);
            left0 = MathF.Max(left0, offset.Z * dl + cylinder * rl);
            right0 = MathF.Max(right0, offset.Z * dr + cylinder * rr);
            bottom0 = MathF.Max(bottom0, offset.Z * db + cylinder * rb);
            top0 = MathF.Max(top0, offset.Z * dt + cylinder * rt);
            minimumDepth = MathF.Min(minimumDepth, offset.Z * direction.Z - cylinder * perpendicular);
        }
        // The pivot sits at least 0.45 deep, and deep enough that the nearest circle point clears
        // Near.
        var depth = MathF.Max(.45f, frame.Near - minimumDepth);
        // Left and right x limits meet at this depth; e.g. left0 0.1, right0 0.2 and Right - Left
        // 1 give depth 0.3 and x -0.05, which touches both planes.
        depth = MathF.Max(depth, (left0 + right0) / (frame.Right - frame.Left));
        depth = MathF.Max(depth, (bottom0 + top0) / (frame.Top - frame.Bottom)) + 1e-3f;
        return new(((frame.Left + frame.Right) * depth + left0 - right0) * .5f,
            ((frame.Bottom + frame.Top) * depth + bottom0 - top0) * .5f, depth);
    }

    internal static Quaternion FromTo(Vector3 from, Vector3 to)
    {
        from = Vector3.Normalize(from); to = Vector3.Normalize(to);
        var dot = Math.Clamp(Vector3.Dot(from, to), -1, 1);
        var cross = Vector3.Cross(from, to);
        // Near-opposite inputs make (cross, 1 + dot) vanish, so a half turn about cross, or about
        // any perpendicular, is used instead.
        if (dot < -1 + 1e-6f)
        {
            var sine = cross.Length();
            return sine > 1e-6f
                ? Quaternion.CreateFromAxisAngle(cross / sine, MathF.Atan2(sine, dot))
                : Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(from,
                    MathF.Abs(from.X) < .8f ? Vector3.UnitX : Vector3.UnitY)), MathF.PI);
        }
        // (cross, 1 + dot) equals 2cos(θ/2) times the unit rotation by θ, so normalizing gives
        // that rotation without trigonometry.
        return Quaternion.Normalize(new(cross, 1 + dot));
    }

    internal static ArmPose SolveArm(Vector3 shoulder, Vector3 elbow, Vector3 hand,
        Quaternion upperRotation, Quaternion lowerRotation, Quaternion handRotation,
        Vector3 target, Quaternion rotation, ref float forearmTwist)
    {
        var upper = Vector3.Distance(shoulder, elbow); var lower = Vector3.Distance(elbow, hand);
        var direction = Vector3.Normalize(target - shoulder);
        // Reach is clamped so the triangle always exists and never fully straightens; when
        // clamped, the wrist may stop short of target.
        var distance = Math.Clamp(Vector3.Distance(target, shoulder), MathF.Abs(upper - lower) + 1e-5f, (upper + lower) * .9995f);
        var wrist = shoulder + direction * distance;
        // The elbow keeps bending toward its current side, and a collinear elbow falls back to a
        // perpendicular.
        var pole = elbow - shoulder; pole -= direction * Vector3.Dot(pole, direction);
        if (pole.LengthSquared() < 1e-9f) pole = Vector3.Cross(direction,
            MathF.Abs(direction.Y) < .8f ? Vector3.UnitY : Vector3.UnitX);
        pole = Vector3.Normalize(pole);
        // Law of cosines; upper 0.3, lower 0.25 and distance 0.4 give along 0.234 and height
        // 0.187, leaving 0.25 to the wrist.
        var along = (upper * upper - lower * lower + distance * distance) / (2 * distance);
        var height = MathF.Sqrt(MathF.Max(0, upper * upper - along * along));
        var newElbow = shoulder + direction * along + pole * height;
        var upperTarget = FromTo(elbow - shoulder, newElbow - shoulder);
        var lowerTarget = FromTo(hand - elbow, wrist - newElbow);
        var handTarget = Quaternion.Normalize(rotation * handRotation);
        // Rotation that the forearm swing leaves undone; its part about the bone is the twist.
        var solvedHand = Quaternion.Normalize(handTarget * Quaternion.Inverse(lowerTarget * handRotation));
        var bone = Vector3.Normalize(wrist - newElbow);
        var vector = bone * Vector3.Dot(new(solvedHand.X, solvedHand.Y, solvedHand.Z), bone);
        if (vector.LengthSquared() + solvedHand.W * solvedHand.W > 1e-10f)
        {
            var angle = 2 * MathF.Atan2(Vector3.Dot(vector, bone), solvedHand.W);
            // Unwraps toward the previous twist, e.g. 3.0 then -3.0 becomes 3.28, avoiding a jump
            // of a full turn.
            angle += 2 * MathF.PI * MathF.Round((forearmTwist - angle) / (2 * MathF.PI));
            forearmTwist = angle;
        }
        // The forearm takes 70% of the twist, while the hand still gets its full target
        // orientation.
        lowerTarget = Quaternion.Normalize(Quaternion.CreateFromAxisAngle(bone, forearmTwist * .7f) * lowerTarget);
        return new(shoulder, newElbow, wrist, Quaternion.Normalize(upperTarget * upperRotation),
            Quaternion.Normalize(lowerTarget * lowerRotation), handTarget);
    }
}

/// <summary>
/// Channels leaves out Time, so Sample interpolates all four values as one vector.
/// </summary>
internal readonly record struct PoseKey(float Time, float Weight, float Reverse, float Release, float Fingers)
{ internal Vector4 Channels => new(Weight, Reverse, Release, Fingers); }

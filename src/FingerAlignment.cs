/*
 * Computes corrected finger joint rotations using only System.Numerics math, and returns new
 * arrays without changing its inputs. Straighten walks a chain from root to tip and builds up a
 * partial turn toward one direction, so each segment inherits the corrections above it.
 * ThumbContact sets the bend between two thumb segments so the chain spans the distance to a
 * target, then aims the whole chain at it.
 */
namespace MastabaInspect;

using System;
using System.Numerics;
using MastabaInspect.Firearms;

internal static class FingerAlignment
{
    private const float THUMB_ROOT_LIMIT = 1.134464f; // 65 degrees

    /// <summary>
    /// The running parent holds every earlier correction, so result[i] is that product times
    /// rotations[i]. A weight of 0 returns the input rotations normalized. Segments must be at
    /// least as long as rotations.
    /// </summary>
    internal static Quaternion[] Straighten(Vector3[] segments,
        Quaternion[] rotations, Vector3 direction, float weight)
    {
        // A zero direction normalizes to NaN components, and those spread into every result.
        direction = Vector3.Normalize(direction);
        var parent = Quaternion.Identity;
        var result = new Quaternion[rotations.Length];
        for (int i = 0; i < result.Length; ++i)
        {
            var axis = Vector3.Normalize(Vector3.Transform(segments[i], parent));
            var adjust = Motion.FromTo(axis, direction);
            adjust = Quaternion.Slerp(Quaternion.Identity, adjust, weight);
            parent = Quaternion.Normalize(adjust * parent);
            result[i] = Quaternion.Normalize(parent * rotations[i]);
        }
        return result;
    }

    /// <summary>
    /// Needs at least four points and three rotations. The root segment runs from points[0] to
    /// points[1], and the second runs from points[1] to points[3].
    /// </summary>
    internal static Quaternion[] ThumbContact(Vector3[] points,
        Quaternion[] rotations, Vector3 target, float weight)
    {
        var root = points[1] - points[0];
        var first = points[3] - points[1];
        var delta = target - points[0];
        float rootLength = root.Length();
        float firstLength = first.Length();
        float rootAngle = MathF.Acos(Math.Clamp(
            Vector3.Dot(root, first) / (rootLength * firstLength), -1f, 1f));
        // By the law of cosines, the angle between the two segments that makes their sum reach the
        // target is acos((d² − r² − f²) / 2rf). For example, with r = f = 1 and d = √2 this gives
        // acos(0), which is 90°.
        float desiredAngle = MathF.Acos(Math.Clamp(
            (delta.LengthSquared() - rootLength * rootLength - firstLength * firstLength) /
            (2f * rootLength * firstLength), -1f, 1f));
        // Keeps the new angle within a fixed band around the current angle, with a positive floor
        // and an upper cap.
        desiredAngle = Math.Clamp(desiredAngle,
            MathF.Max(0.08726646f,
                rootAngle - 0.6108652f),
            MathF.Max(0.08726646f,
                MathF.Min(1.9198622f,
                    rootAngle + 0.6108652f)));

        var bendAxis = Vector3.Cross(root, first);
        // Parallel segments give no bend plane, so the axis falls back to root × delta and then to
        // a world axis that is not close to parallel with root.
        if (bendAxis.LengthSquared() < 1E-12f)
        {
            bendAxis = Vector3.Cross(root, delta);
            if (bendAxis.LengthSquared() < 1E-12f)
                bendAxis = Vector3.Cross(root,
                    MathF.Abs(root.X / rootLength) < 0.8f ?
                        Vector3.UnitX : Vector3.UnitY);
        }
        var opening = Quaternion.CreateFromAxisAngle(Vector3.Normalize(bendAxis),
            desiredAngle - rootAngle);
        var baseRotation = Motion.FromTo(root + Vector3.Transform(first, opening), delta);
        // 2·acos(|w|) is the rotation angle on the shorter arc. For example, w = 0.7071 gives
        // 1.571 rad, which is above the limit, so the slerp fraction is 1.134 / 1.571 ≈ 0.72 and
        // the turn ends at 65°.
        float baseAngle = 2f * MathF.Acos(Math.Clamp(MathF.Abs(baseRotation.W), 0f, 1f));
        if (baseAngle > THUMB_ROOT_LIMIT)
            baseRotation = Quaternion.Slerp(Quaternion.Identity, baseRotation,
                THUMB_ROOT_LIMIT / baseAngle);
        // Blend both rotations independently instead of the combined product.
        baseRotation = Quaternion.Slerp(Quaternion.Identity, baseRotation, weight);
        opening = Quaternion.Slerp(Quaternion.Identity, opening, weight);
        // The root joint gets only the aiming turn, while the two outer joints also get the bend.
        var total = Quaternion.Normalize(baseRotation * opening);
        return new[]
        {
            Quaternion.Normalize(baseRotation * rotations[0]),
            Quaternion.Normalize(total * rotations[1]),
            Quaternion.Normalize(total * rotations[2]),
        };
    }
}

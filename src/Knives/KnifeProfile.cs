/*
 * Describes each supported knife model by an ID, name, blade flag and two axes, and builds a
 * rotation from those axes when constructed. MeasureGrip slices a knife mesh with the plane that
 * passes through a grip point at right angles to Forward. It boxes the vertices near that plane
 * and returns the box centre moved onto the plane, with the box's half-width along Right.
 */
using System;
using System.Numerics;

namespace MastabaInspect.Knives;

internal readonly struct KnifeProfile
{
    internal static readonly KnifeProfile[] Supported = new[]
    {
        new KnifeProfile(53, "Mastaba Fixed Blade", false, Vector3.UnitZ, Vector3.UnitX),
        new KnifeProfile(68, "WOX Compact", true, Vector3.UnitY, Vector3.UnitZ)
    };

    internal readonly uint OfflineID;
    internal readonly string Name;
    internal readonly bool IntegratedBlade;
    internal readonly Vector3 Forward;
    internal readonly Vector3 Right;
    internal readonly Quaternion FrameRotation;

    private KnifeProfile(
        uint offlineID,
        string name,
        bool integratedBlade,
        Vector3 forward,
        Vector3 right)
    {
        OfflineID = offlineID;
        Name = name;
        IntegratedBlade = integratedBlade;
        Forward = forward;
        Right = right;
        // Up is Forward crossed with Right, so UnitZ × UnitX gives UnitY for the first entry and
        // UnitY × UnitZ gives UnitX for the second.
        Vector3 up = Vector3.Cross(forward, right);
        FrameRotation = Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            right.X, right.Y, right.Z, 0f,
            up.X, up.Y, up.Z, 0f,
            forward.X, forward.Y, forward.Z, 0f,
            0f, 0f, 0f, 1f));
    }

    internal (Vector3 CrossSection, float HalfThickness) MeasureGrip(ReadOnlySpan<Vector3> vertices, Vector3 grip)
    {
        if (vertices.IsEmpty) throw new ArgumentException("Knife mesh has no vertices.", nameof(vertices));
        float gripPlane = Vector3.Dot(grip, Forward);

        float distance = float.PositiveInfinity;
        foreach (Vector3 vertex in vertices)
            distance = Math.Min(distance, Math.Abs(Vector3.Dot(vertex, Forward) - gripPlane));

        Vector3 low = new Vector3(float.PositiveInfinity);
        Vector3 high = new Vector3(float.NegativeInfinity);
        // The window is the closest vertex's distance plus 0.015, so some vertices are kept even
        // when none lies exactly on the plane; a closest distance of 0.002 keeps vertices within
        // 0.017.
        float window = distance + 0.015f;
        foreach (Vector3 vertex in vertices)
        {
            if (!(Math.Abs(Vector3.Dot(vertex, Forward) - gripPlane) > window))
            {
                low = Vector3.Min(low, vertex);
                high = Vector3.Max(high, vertex);
            }
        }

        Vector3 crossSection = (low + high) * 0.5f;
        crossSection += Forward * (gripPlane - Vector3.Dot(crossSection, Forward));
        return (crossSection, Math.Abs(Vector3.Dot((high - low) * 0.5f, Right)));
    }
}

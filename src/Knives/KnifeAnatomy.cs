/*
 * Finds and poses three-joint finger chains under a hand transform, and holds small data types for
 * arm and finger poses. FingerChain.Find locates a chain by bone names and depth in the hierarchy.
 * Capture, Seal and Restore put each joint under a TransformLease. Straighten, Contact and Apply
 * copy joint world positions and rotations into System.Numerics arrays, pass them to solver
 * methods and write the returned world rotations back. When there is no tip bone, the tip is
 * estimated from the chain's own segment length.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MastabaInspect.Knives;

/// <summary>
/// Six world-space values for one arm in System.Numerics types; plain data with no behavior.
/// </summary>
internal readonly struct ArmPose
{
    public readonly System.Numerics.Vector3 ShoulderPosition;
    public readonly System.Numerics.Vector3 ElbowPosition;
    public readonly System.Numerics.Vector3 HandPosition;
    public readonly System.Numerics.Quaternion ShoulderRotation;
    public readonly System.Numerics.Quaternion ElbowRotation;
    public readonly System.Numerics.Quaternion HandRotation;

    public ArmPose(
        System.Numerics.Vector3 shoulderPosition, System.Numerics.Vector3 elbowPosition,
        System.Numerics.Vector3 handPosition, System.Numerics.Quaternion shoulderRotation,
        System.Numerics.Quaternion elbowRotation, System.Numerics.Quaternion handRotation)
    {
        ShoulderPosition = shoulderPosition;
        ElbowPosition = elbowPosition;
        HandPosition = handPosition;
        ShoulderRotation = shoulderRotation;
        ElbowRotation = elbowRotation;
        HandRotation = handRotation;
    }
}

/// <summary>
/// Values of FingerChain.Kind, the index into thumb, index, middle, ring and pinky.
/// </summary>
internal static class FingerKind
{
    internal const int Thumb = 0;
    internal const int Index = 1;
}

internal sealed class FingerChain
{
    private readonly Transform[] joints;
    /// <summary>
    /// Optional end bone below the third joint; when it is null, tipOffset stands in for it.
    /// </summary>
    private readonly Transform? tip;
    private readonly Vector3 tipOffset;
    internal int Kind { get; }
    internal string Name => joints[0].name;
    internal Vector3 BasePosition => joints[0].position;
    /// <summary>
    /// One lease per joint, matched to joints by index.
    /// </summary>
    private readonly TransformLease[] poses = { new(), new(), new() };

    private FingerChain(Transform[] bones, Transform? end, int kind)
    {
        joints = bones;
        tip = end;
        Kind = kind;
        // The third joint's position in the second joint's space, scaled by 0.65. Applied from the
        // third joint, it places an estimated tip about 65% of the middle segment's length further
        // on. For example, a 0.03 middle segment gives a tip about 0.0195 past the third joint.
        tipOffset = bones[1].InverseTransformPoint(bones[2].position) * 0.65F;
    }

    /// <summary>
    /// Returns null when no full chain is found. The chain starts at the shallowest descendant that
    /// has children, whose name ends in "1" and contains name, ignoring case.
    /// </summary>
    internal static FingerChain? Find(Transform hand, string name, int kind)
    {
        Transform? first = null;
        int firstDepth = int.MaxValue;
        foreach (Transform candidate in hand.GetComponentsInChildren<Transform>())
        {
            if (!candidate || candidate.childCount == 0 || !candidate.name.EndsWith("1", StringComparison.Ordinal) ||
                candidate.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                continue;
            int depth = 0;
            Transform probe = candidate;
            // Walks at most 16 parents; a candidate that doesn't reach hand within that is
            // rejected.
            while (probe && probe != hand && depth < 16)
            {
                depth++;
                probe = probe.parent;
            }
            if (probe == hand && depth < firstDepth)
            {
                first = candidate;
                firstDepth = depth;
            }
        }
        if (!first)
            return null;

        // The stem is the name without its trailing "1". For example, "index1" gives the stem
        // "index", so "index2" and "index3" must follow as direct children.
        string stem = first!.name[..^1];
        List<Transform> chain = new() { first };
        while (chain.Count < 3)
        {
            Transform parent = chain[^1];
            Transform? child = null;
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform candidate = parent.GetChild(i);
                // A child sitting at its parent's position (squared distance of 1e-10 or less) is
                // skipped, since a zero-length segment has no direction.
                if (string.Equals(candidate.name, stem + (chain.Count + 1), StringComparison.OrdinalIgnoreCase) &&
                    (candidate.position - parent.position).sqrMagnitude > 1.0E-10F)
                {
                    child = candidate;
                    break;
                }
            }
            if (!child)
                return null;
            chain.Add(child!);
        }
        Transform? selectedTip = null;
        for (int i = 0; i < chain[2].childCount; i++)
        {
            Transform candidate = chain[2].GetChild(i);
            // The tip is a child named stem + "4", or one with "end" in its name, again at a
            // non-zero offset. Finding none still yields a chain.
            if ((string.Equals(candidate.name, stem + 4, StringComparison.OrdinalIgnoreCase) ||
                 candidate.name.IndexOf("end", StringComparison.OrdinalIgnoreCase) >= 0) &&
                (candidate.position - chain[2].position).sqrMagnitude > 1.0E-10F)
            {
                selectedTip = candidate;
                break;
            }
        }
        return new FingerChain(chain.ToArray(), selectedTip, kind);
    }

    internal void Capture()
    {
        for (int i = 0; i < joints.Length; i++)
            poses[i].Capture(joints[i]);
    }

    internal void Seal()
    {
        foreach (TransformLease pose in poses)
            pose.Seal();
    }

    /// <summary>
    /// Nested finally blocks make sure all three joints are restored even if one restore throws.
    /// </summary>
    internal void Restore()
    {
        try { poses[0].Restore(); }
        finally
        {
            try { poses[1].Restore(); }
            finally { poses[2].Restore(); }
        }
    }

    /// <summary>
    /// Passes each segment as a vector from a joint to the next joint, or to the tip, together with
    /// each joint's world rotation. The results replace the world rotations from base to end.
    /// </summary>
    internal void Straighten(Vector3 direction, float weight)
    {
        System.Numerics.Vector3[] positions = new System.Numerics.Vector3[3];
        System.Numerics.Quaternion[] rotations = new System.Numerics.Quaternion[3];
        for (int i = 0; i < 3; i++)
        {
            Vector3 target = i < 2 ? joints[i + 1].position : tip ? tip!.position : joints[2].TransformPoint(tipOffset);
            Vector3 current = target - joints[i].position;
            Quaternion rotation = joints[i].rotation;
            positions[i] = new(current.x, current.y, current.z);
            rotations[i] = new(rotation.x, rotation.y, rotation.z, rotation.w);
        }
        System.Numerics.Quaternion[] aligned = FingerAlignment.Straighten(positions, rotations,
            new System.Numerics.Vector3(direction.x, direction.y, direction.z), weight);
        for (int i = 0; i < 3; i++)
        {
            System.Numerics.Quaternion rotation = aligned[i];
            joints[i].rotation = new(rotation.X, rotation.Y, rotation.Z, rotation.W);
        }
    }

    /// <summary>
    /// Unlike Straighten, this passes absolute world positions: the three joints, plus the tip in
    /// the fourth slot.
    /// </summary>
    internal void Contact(Vector3 target, float weight)
    {
        System.Numerics.Vector3[] positions = new System.Numerics.Vector3[4];
        System.Numerics.Quaternion[] rotations = new System.Numerics.Quaternion[3];
        for (int i = 0; i < 3; i++)
        {
            Vector3 position = joints[i].position;
            Quaternion rotation = joints[i].rotation;
            positions[i] = new(position.x, position.y, position.z);
            rotations[i] = new(rotation.x, rotation.y, rotation.z, rotation.w);
        }
        Vector3 tipPosition = tip ? tip!.position : joints[2].TransformPoint(tipOffset);
        positions[3] = new(tipPosition.x, tipPosition.y, tipPosition.z);
        System.Numerics.Quaternion[] aligned = FingerAlignment.ThumbContact(positions, rotations,
            new System.Numerics.Vector3(target.x, target.y, target.z), weight);
        for (int i = 0; i < 3; i++)
        {
            System.Numerics.Quaternion rotation = aligned[i];
            joints[i].rotation = new(rotation.X, rotation.Y, rotation.Z, rotation.W);
        }
    }

    /// <summary>
    /// Returns 0 and leaves the joints unchanged when sample.UprightA is zero or below. Otherwise a
    /// thumb gets its target from ThumbTarget, using its base position, side axis and half width.
    /// Other kinds use FingerTarget with Kind. The return value is PoseFinger's TargetError.
    /// </summary>
    internal float Apply(System.Numerics.Vector3 pivot, System.Numerics.Vector3 axis,
        System.Numerics.Vector3 sideAxis, float halfWidth, float degrees, MotionSample sample)
    {
        if (sample.UprightA <= 0F)
            return 0F;
        System.Numerics.Vector3[] positions = new System.Numerics.Vector3[4];
        System.Numerics.Quaternion[] rotations = new System.Numerics.Quaternion[3];
        for (int i = 0; i < 3; i++)
        {
            Vector3 position = joints[i].position;
            Quaternion rotation = joints[i].rotation;
            positions[i] = new(position.x, position.y, position.z);
            rotations[i] = new(rotation.x, rotation.y, rotation.z, rotation.w);
        }
        Vector3 tipPosition = tip ? tip!.position : joints[2].TransformPoint(tipOffset);
        positions[3] = new(tipPosition.x, tipPosition.y, tipPosition.z);
        System.Numerics.Vector3 target = Kind == FingerKind.Thumb
            ? InspectMotion.ThumbTarget(positions[3], positions[0], pivot, axis, sideAxis, halfWidth, degrees,
                sample)
            : InspectMotion.FingerTarget(positions[3], pivot, axis, degrees, sample, Kind);
        FingerPose pose = InspectMotion.PoseFinger(positions, rotations, target, Kind == FingerKind.Thumb);
        for (int i = 0; i < 3; i++)
        {
            System.Numerics.Quaternion rotation = pose.Rotations[i];
            joints[i].rotation = new(rotation.X, rotation.Y, rotation.Z, rotation.W);
        }
        return pose.TargetError;
    }
}

/// <summary>
/// Result of InspectMotion.PoseFinger. The readonly fields hold array references, so the array
/// elements can still change.
/// </summary>
internal readonly struct FingerPose
{
    public readonly System.Numerics.Vector3[] Points;
    public readonly System.Numerics.Quaternion[] Rotations;
    public readonly float TargetError;

    public FingerPose(System.Numerics.Vector3[] points, System.Numerics.Quaternion[] rotations, float targetError)
    {
        Points = points;
        Rotations = rotations;
        TargetError = targetError;
    }
}

namespace MastabaInspect;

using UnityEngine;

// Restores transforms even when inspection is cancelled by animation events.
internal sealed class TransformLease
{
    private Transform target;
    private Transform parent;
    private Vector3 position;
    private Quaternion rotation;
    private Vector3 appliedPosition;
    private Quaternion appliedRotation;
    private bool sealedPose;

    /// <summary>
    /// Records the local pose together with the parent that pose belongs to.
    /// </summary>
    internal void Capture(Transform value)
    {
        target = value;
        parent = value.parent;
        position = value.localPosition;
        rotation = value.localRotation;
        sealedPose = false;
    }

    /// <summary>
    /// Records the pose this mod applied, so Restore can tell whether the game moved the transform
    /// afterwards.
    /// </summary>
    internal void Seal()
    {
        appliedPosition = target.localPosition;
        appliedRotation = target.localRotation;
        sealedPose = true;
    }

    internal void Restore()
    {
        var value = target;
        // Each capture is restored at most once.
        target = null;
        // A destroyed or reparented transform is skipped, because its old local pose would be
        // meaningless under a new parent.
        if (!value || value.parent != parent) return;
        // Some models re-compose their hand after cancelled input. Restore only
        // our last delta; never overwrite the game's own pose assignment.
        if (!sealedPose || (value.localPosition - appliedPosition).sqrMagnitude < 1E-10f)
            value.localPosition = position;
        if (!sealedPose ||
            Quaternion.Angle(value.localRotation, appliedRotation) < 0.05f)
            value.localRotation = rotation;
        parent = null;
    }
}

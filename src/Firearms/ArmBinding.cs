/*
 * Wraps one LimbIK arm so an outside solve can pose its three bones for a frame and later hand
 * them back. Capture first updates the solver if the component is enabled, then records each
 * bone's local pose in a TransformLease and saves and zeroes both IK weights. Apply passes world
 * poses to Motion.SolveArm, writes back the three rotations and seals the leases. Restore undoes
 * the leases and returns the weights. Calls are expected in the order Capture, Apply, Restore.
 */
namespace MastabaInspect.Firearms;

using RootMotion.FinalIK;
using UnityEngine;
using Transform = UnityEngine.Transform;

// Bind only to the two locally matched arm bones and the hand of a limb;
// never to bones inside the held item.
internal sealed class ArmBinding
{
    private readonly LimbIK limb;
    private readonly IKSolverLimb solver;
    private readonly Transform upper;
    private readonly Transform lower;
    private readonly Transform hand;
    private readonly TransformLease upperPose = new();
    private readonly TransformLease lowerPose = new();
    private readonly TransformLease handPose = new();
    private float positionWeight;
    private float rotationWeight;
    /// <summary>
    /// Passed by ref to SolveArm, so the value carries over from one Apply call to the next.
    /// </summary>
    private float forearmTwist;
    /// <summary>
    /// Set only by Capture. It lets Restore run once per capture, and a repeated call returns
    /// early.
    /// </summary>
    private bool saved;

    internal ArmBinding(LimbIK value)
    {
        limb = value;
        solver = value.solver;
        upper = solver.bone1.transform;
        lower = solver.bone2.transform;
        hand = solver.bone3.transform;
    }

    internal Vector3 HandPosition => hand.position;
    internal Transform HandTransform => hand;

    internal static bool CanBind(LimbIK limb, Transform item)
    {
        if (!limb || limb.solver == null || !limb.solver.initiated) return false;
        var solver = limb.solver;
        var upper = solver.bone1?.transform;
        var lower = solver.bone2?.transform;
        var hand = solver.bone3?.transform;
        // Unity's bool conversion also rejects destroyed bones. The bones must form a parent
        // chain, must not sit under the item, and the hand must be more than 0.01 units from the
        // elbow.
        return upper && lower && hand &&
            lower.IsChildOf(upper) && hand.IsChildOf(lower) &&
            !upper.IsChildOf(item) &&
            (hand.position - lower.position).sqrMagnitude > 1E-4f;
    }

    internal void Capture()
    {
        if (limb.enabled) limb.solver.Update();
        upperPose.Capture(upper);
        lowerPose.Capture(lower);
        handPose.Capture(hand);
        positionWeight = limb.solver.IKPositionWeight;
        rotationWeight = solver.IKRotationWeight;
        saved = true;
        // With both weights at zero, the limb's own IK adds nothing while the override is active.
        limb.solver.IKPositionWeight = 0f;
        solver.IKRotationWeight = 0f;
    }

    // Solve the whole arm toward the target and copy the three limb rotations
    // unchanged, so the requested wrist delta is part of the same rigid hand
    // solve.
    internal Vector3 Apply(Vector3 target, Quaternion delta)
    {
        // Only rotations are written back. Bone positions follow from the hierarchy, so the
        // returned hand position is the result after the solve.
        var pose = Motion.SolveArm(ToNumerics(upper.position),
            ToNumerics(lower.position), ToNumerics(hand.position),
            ToNumerics(upper.rotation), ToNumerics(lower.rotation),
            ToNumerics(hand.rotation), ToNumerics(target),
            ToNumerics(delta), ref forearmTwist);
        upper.rotation = ToUnity(pose.UpperRotation);
        lower.rotation = ToUnity(pose.LowerRotation);
        hand.rotation = ToUnity(pose.HandRotation);
        // Records the pose that was applied, so Restore can tell whether the game has since set
        // its own pose.
        upperPose.Seal();
        lowerPose.Seal();
        handPose.Seal();
        return hand.position;
    }

    internal void Restore()
    {
        if (!saved) return;
        saved = false;
        try
        {
            upperPose.Restore();
            lowerPose.Restore();
            handPose.Restore();
        }
        finally
        {
            // A weight that is no longer zero was set by someone else and is kept. The finally
            // block still restores the weights if restoring a lease throws.
            if (limb.solver.IKPositionWeight == 0f)
                limb.solver.IKPositionWeight = positionWeight;
            if (solver.IKRotationWeight == 0f)
                solver.IKRotationWeight = rotationWeight;
        }
    }

    /// <summary>
    /// These converters copy x, y, z and w component by component between the Unity and
    /// System.Numerics types.
    /// </summary>
    internal static System.Numerics.Vector3 ToNumerics(Vector3 value) =>
        new(value.x, value.y, value.z);

    internal static System.Numerics.Quaternion ToNumerics(Quaternion value) =>
        new(value.x, value.y, value.z, value.w);

    internal static Vector3 ToUnity(System.Numerics.Vector3 value) =>
        new(value.X, value.Y, value.Z);

    internal static Quaternion ToUnity(System.Numerics.Quaternion value) =>
        new(value.X, value.Y, value.Z, value.W);
}

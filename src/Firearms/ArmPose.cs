/*
 * Immutable result of an arm solve: joint positions and bone rotations.
 */
namespace MastabaInspect.Firearms;

using System.Numerics;

internal readonly record struct ArmPose(
    Vector3 Shoulder,
    Vector3 Elbow,
    Vector3 Hand,
    Quaternion UpperRotation,
    Quaternion LowerRotation,
    Quaternion HandRotation);

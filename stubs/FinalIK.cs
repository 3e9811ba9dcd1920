// Stand-in for the IK library of the game (RootMotion.FinalIK): a limb chain of three bones and its
// weights. The plug-in zeroes the weights and poses the bones itself, so Update leaves the bones as
// they are.
using UnityEngine;

namespace RootMotion.FinalIK;

public class LimbIK : MonoBehaviour
{
    public IKSolverLimb solver = new();
}

public class IKSolver
{
    public bool initiated { get; set; }

    public float IKPositionWeight = 1f;

    public void Update()
    {
    }
}

public class IKSolverTrigonometric : IKSolver
{
    public TrigonometricBone bone1 = new();
    public TrigonometricBone bone2 = new();
    public TrigonometricBone bone3 = new();
    public float IKRotationWeight = 1f;

    public class TrigonometricBone
    {
        public Transform transform;
    }
}

public class IKSolverLimb : IKSolverTrigonometric
{
}

// Stand-in for the game's player classes (namespace Player): plain values that the example host sets.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Player;

public class PlayerAgent : MonoBehaviour
{
    public bool IsLocallyOwned;
    public bool Alive;
    public bool IsEnabled;
    public PlayerLocomotion Locomotion;
    public FirstPersonItemHolder FPItemHolder;
}

public class LocalPlayerAgent : PlayerAgent
{
    /// <summary>
    /// The level ends: the player is no longer in play.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelCleanup() => IsEnabled = false;
}

public static class PlayerManager
{
    /// <summary>
    /// The local player's agent, which the host sets.
    /// </summary>
    public static PlayerAgent LocalAgent;

    public static bool HasLocalPlayerAgent() => LocalAgent;

    public static PlayerAgent GetLocalPlayerAgent() => LocalAgent;
}

public class PlayerLocomotion : MonoBehaviour
{
    public PLOC_State m_currentStateEnum;

    public enum PLOC_State
    {
        Stand,
        Walk,
        Run,
        Crouch,
        JumpCrest,
    }
}

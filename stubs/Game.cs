// Stand-in for the game, the host program that loads the plug-in: the classes and members that the
// plug-in reads, with plain values that the example host sets. The methods that the plug-in patches
// are real methods, kept from inlining so that the patches run; those that change state change it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RootMotion.FinalIK;
using UnityEngine;

public class FirstPersonItemHolder : MonoBehaviour
{
    public static bool RelaxPoseEnabled = true;

    public Player.PlayerAgent m_owner;
    public bool m_isSetup;
    public Camera m_ItemLayerCamera;
    public FPItemStateName m_currentState;
    public PlayerFPSBody FPSArms;
    public ItemEquippable WieldedItem;
    public bool IsPlayingAnimationSequence;
    public bool ItemIsBusy;
    public bool ForceItemHidden;
    public bool ItemHiddenTrigger;
    public bool ItemDownTrigger;
    public bool ItemAimTrigger;

    public void DontRelax()
    {
    }

    public void OnTensedAction()
    {
    }

    public void ChangeState(FPItemStateName state) => m_currentState = state;

    public void StartTransition(float duration)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
    }
}

public enum FPItemStateName
{
    Idle,
    Sprint,
}

public class PlayerFPSBody : MonoBehaviour
{
    public LimbIK m_rightHandIK;
    public LimbIK m_leftHandIK;
}

public class ItemEquippable : MonoBehaviour
{
}

public class InputMapper
{
    public static bool PlayerHasFocus = true;
    public static InputMapper Current;

    /// <summary>
    /// The actions held down, which the host sets; a held axis reads 1.
    /// </summary>
    public static readonly HashSet<InputAction> Held = new();

    public bool FocusSwitchPause;

    public static bool GetButton(InputAction action, eFocusState focus) =>
        focus == FocusStateManager.CurrentState && Held.Contains(action);

    public static float GetAxis(InputAction action, eFocusState focus) => GetButton(action, focus) ? 1f : 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnFocusStateChanged(eFocusState state) => PlayerHasFocus = state == eFocusState.FPS;
}

public enum InputAction
{
    Fire, Aim, Action, WieldPrimary, WieldSecondary, Reload, Modifier, Forward, Swap,
    Slot1, Slot2, Slot3, Slot4, Slot5, Slot6, Slot7, OpenBackpackWheel, OpenItemWheel,
    MeleeHeavyAttackCharge, MeleeBlock, MeleeQuickAttack, MeleeEquipToggle, Interact,
    CrouchToggle, CrouchHold, ADS, OpenInventory, WieldItemSlot1, WieldItemSlot2, WieldItemSlot3,
    WieldItemSlot4, OpenMap, ToggleFlashlight, MovePosX, FreeLookVertical,
}

public enum eFocusState
{
    FPS,
    MainMenu,
}

public static class FocusStateManager
{
    public static eFocusState CurrentState;
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName;
}

public enum eGameStateName
{
    InLevel,
}

/*
 * Harmony prefixes that stop inspection when focus leaves first person, a melee weapon leaves idle
 * or attacks or is unwielded, the holder is destroyed, or the local level is cleaned up. Each
 * looks up an existing driver without creating one, so nothing happens when none is attached.
 */
namespace MastabaInspect;

using System.Collections.Generic;
using System.Reflection;
using Gear;
using HarmonyLib;

[HarmonyPatch(typeof(InputMapper), nameof(InputMapper.OnFocusStateChanged))]
internal static class FocusPatch
{
    [HarmonyPrefix]
    static void Prefix([HarmonyArgument(0)] eFocusState focus)
    {
        // FPS is the only focus state that lets inspection continue.
        if (focus == eFocusState.FPS) return;
        var driver = InspectDriver.GetLocal();
        if (driver) driver.Stop();
    }
}

[HarmonyPatch(typeof(MeleeWeaponFirstPerson), nameof(MeleeWeaponFirstPerson.ChangeState))]
internal static class MeleeStatePatch
{
    [HarmonyPrefix]
    static void Prefix([HarmonyArgument(0)] eMeleeWeaponState state)
    {
        // Idle is the only melee state that lets inspection continue.
        if (state == eMeleeWeaponState.Idle) return;
        var driver = InspectDriver.GetLocal();
        if (driver) driver.Stop();
    }
}

[HarmonyPatch]
internal static class InterruptPatch
{
    [HarmonyTargetMethods]
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(MeleeWeaponFirstPerson),
            nameof(MeleeWeaponFirstPerson.DoTriggerAttack));
        yield return AccessTools.Method(typeof(MeleeWeaponFirstPerson),
            nameof(MeleeWeaponFirstPerson.OnUnWield));
        yield return AccessTools.Method(typeof(FirstPersonItemHolder),
            nameof(FirstPersonItemHolder.OnDestroy));
        yield return AccessTools.Method(typeof(Player.LocalPlayerAgent),
            nameof(Player.LocalPlayerAgent.LevelCleanup));
    }

    [HarmonyPrefix]
    static void Prefix()
    {
        var driver = InspectDriver.GetLocal();
        if (driver) driver.Stop();
    }
}

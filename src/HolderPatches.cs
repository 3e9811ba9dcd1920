/*
 * Hooks the item holder's Update and LateUpdate to drive the per-frame inspection steps.
 */
namespace MastabaInspect;

using HarmonyLib;
using Player;

// Sample input before the holder update and apply poses after its late update.
[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.Update))]
internal static class HolderUpdatePatch
{
    [HarmonyPrefix]
    static void Prefix()
    {
        // A driver is created only on a frame when G goes down, so none exists before the first
        // press. The postfix never creates one.
        var driver = InspectDriver.GetLocal(UnityEngine.Input.GetKeyDown(
            UnityEngine.KeyCode.G));
        if (driver) driver.BeforeHolderUpdate();
    }
}

[HarmonyPatch(typeof(FirstPersonItemHolder), nameof(FirstPersonItemHolder.LateUpdate))]
internal static class HolderLateUpdatePatch
{
    [HarmonyPostfix]
    static void Postfix()
    {
        var driver = InspectDriver.GetLocal();
        if (driver) driver.AfterHolderLateUpdate();
    }
}

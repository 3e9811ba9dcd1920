/*
 * BepInEx IL2CPP entry point. Load registers InspectDriver with Il2Cpp so it can be added as a
 * component, then applies every Harmony patch in the assembly. Unload stops and destroys every
 * driver, then removes the patches.
 */
namespace MastabaInspect;

using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

[BepInPlugin(PLUGIN_ID, "Mastaba Inspect", "0.2.4")]
[BepInProcess("GTFO.exe")]
public sealed class Plugin : BasePlugin
{
    private Harmony harmony;
    private const string PLUGIN_ID = "brirolin.mastaba.inspect";

    public override void Load()
    {
        ClassInjector.RegisterTypeInIl2Cpp<InspectDriver>();
        harmony = new(PLUGIN_ID);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch
        {
            // Removes any patches that were partly applied before the error is rethrown.
            harmony.UnpatchSelf();
            throw;
        }
        Log.LogInfo("Mastaba Inspect 0.2.4" +
            " loaded; press G with Mastaba R66, Mastaba Fixed Blade or WOX Compact.");
    }

    public override bool Unload()
    {
        foreach (var driver in Object.FindObjectsOfType<InspectDriver>())
        {
            driver.Stop();
            Object.Destroy(driver);
        }
        harmony?.UnpatchSelf();
        return true;
    }
}

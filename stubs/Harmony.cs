// Stand-in for the one member of HarmonyX that the plug-in calls and Lib.Harmony, the real package, lacks.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

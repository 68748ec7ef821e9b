// Stand-in for the one HarmonyX member the plugin calls: BepInEx ships HarmonyX, whose Harmony has
// UnpatchSelf; the served Lib.Harmony does the patching and offers the same through UnpatchAll(id).
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

// Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony (the real Harmony this project uses)
// lacks; not HarmonyX's code. It removes every patch made under this Harmony instance's id.
namespace HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}

/*
 * Stand-in for HarmonyX's Harmony.UnpatchSelf, which BepInEx ships and Lib.Harmony lacks: removes
 * only the patches made under this Harmony instance's id.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

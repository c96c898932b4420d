// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony does not have: it removes every
// patch made under this Harmony instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

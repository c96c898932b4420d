using HarmonyLib;

namespace AegisDome
{
    /// <summary>
    /// Zones belong to the network session; when it ends they are all cleared.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    public static class AegisDomeSessionPatches
    {
        [HarmonyPostfix]
        private static void OnDestroy_Postfix()
        {
            SafeZoneManager.ClearAllZones();
        }
    }
}

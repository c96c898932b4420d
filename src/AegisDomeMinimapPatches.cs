using HarmonyLib;

namespace AegisDome
{
    /// <summary>
    /// Sets the map up for the zones when it starts, and keeps AegisDome pins hidden while the pin
    /// filter is off, since the map shows every pin again whenever it updates them.
    /// </summary>
    [HarmonyPatch(typeof(Minimap))]
    public static class AegisDomeMinimapPatches
    {
        /// <summary>
        /// Zones registered before the map existed get their pins here.
        /// </summary>
        [HarmonyPatch("Start")]
        [HarmonyPostfix]
        private static void Start_Postfix(Minimap __instance)
        {
            AegisDomeMapGraphic.EnsureGraphic(__instance);
            AegisDomeEditorUI.EnsureMainPinFilterButton(__instance);
            SafeZoneManager.RefreshAllPins();
        }

        [HarmonyPatch("UpdatePins")]
        [HarmonyPostfix]
        private static void UpdatePins_Postfix()
        {
            if (!AegisDomePinFilter.IsVisible)
            {
                AegisDomePinFilter.ApplyVisibility();
            }
        }
    }
}

using HarmonyLib;
using UnityEngine;

namespace AegisDome
{
    /// <summary>
    /// A raid whose point is inside an active zone does not start. A null event ends the running
    /// one, so it always goes through.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), "SetRandomEvent")]
    public static class AegisDomeRaidPatches
    {
        [HarmonyPrefix]
        private static bool SetRandomEvent_Prefix(RandomEvent ev, Vector3 pos)
        {
            return ev == null || !SafeZoneManager.IsInsideAnyActiveZone(pos);
        }
    }
}

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AegisDome
{
    /// <summary>
    /// While EnableGlobalMapSync is on, every peer is sent every runestone whatever the sector
    /// distance, and runestones whose objects are not loaded still have their zones registered
    /// from their saved data. While it is off, neither patch does anything.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan))]
    public static class AegisDomeSyncPatches
    {
        private const float ScanInterval = 1f;
        private static float s_lastScanTime = -999f;

        private static List<ZDO> FindRunestones(ZDOMan zdoMan)
        {
            List<ZDO> runestones = new List<ZDO>();
            int index = 0;
            while (!zdoMan.GetAllZDOsWithPrefabIterative(AegisDomePlugin.PiecePrefabName, runestones, ref index))
            {
            }
            return runestones;
        }

        [HarmonyPatch("CreateSyncList")]
        [HarmonyPostfix]
        private static void CreateSyncList_Postfix(ZDOMan __instance, List<ZDO> toSync)
        {
            if (!AegisDomePlugin.EnableGlobalMapSync) return;
            foreach (ZDO zdo in FindRunestones(__instance))
            {
                if (!toSync.Contains(zdo)) toSync.Add(zdo);
            }
        }

        /// <summary>
        /// At most once a second, registers each runestone zone that is not registered yet and
        /// whose saved polygon parses.
        /// </summary>
        [HarmonyPatch("Update")]
        [HarmonyPostfix]
        private static void Update_Postfix(ZDOMan __instance)
        {
            if (!AegisDomePlugin.EnableGlobalMapSync || Time.time - s_lastScanTime < ScanInterval) return;
            s_lastScanTime = Time.time;
            foreach (ZDO zdo in FindRunestones(__instance))
            {
                if (SafeZoneManager.HasZone(zdo.m_uid)) continue;
                Vector2[] polygon = SafeZoneManager.ParsePolygonString(zdo.GetString(AegisDomeStone.HashPolyStr, ""));
                if (polygon == null) continue;
                SafeZoneManager.RegisterZone(zdo.m_uid, zdo.GetPosition(), polygon, zdo.GetFloat(AegisDomeStone.HashArea, 0f), zdo.GetFloat(AegisDomeStone.HashFuel, 0f), zdo.GetBool(AegisDomeStone.HashActive, false), zdo.GetBool(AegisDomeStone.HashNoCost, false));
            }
        }
    }
}

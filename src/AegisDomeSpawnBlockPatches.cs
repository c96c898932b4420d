using HarmonyLib;
using UnityEngine;

namespace AegisDome
{
    /// <summary>
    /// Natural spawns of hostile creatures do not happen inside an active zone; animals still spawn.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    public static class AegisDomeSpawnBlockPatches
    {
        [HarmonyPrefix]
        private static bool Spawn_Prefix(SpawnSystem.SpawnData critter, Vector3 spawnPoint)
        {
            if (critter?.m_prefab == null || !SafeZoneManager.IsInsideAnyActiveZone(spawnPoint)) return true;
            Character character = critter.m_prefab.GetComponent<Character>();
            return character == null || !SafeZoneManager.IsHostileFaction(character.GetFaction());
        }
    }
}

/*
 * Static wrappers around the MinimapExtensions conversions that return zero results when the
 * minimap is null.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public static class MinimapHelper
    {
        public static Vector3 ScreenToWorld(Minimap minimap, Vector3 mousePos)
        {
            if (minimap == null) return Vector3.zero;
            return minimap.ScreenToWorldPoint(mousePos);
        }

        public static void WorldToMap(Minimap minimap, Vector3 worldPos, out float mx, out float my)
        {
            if (minimap == null) { mx = 0f; my = 0f; return; }
            minimap.WorldToMapPoint(worldPos, out mx, out my);
        }
    }
}

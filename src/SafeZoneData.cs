/*
 * Per-stone zone record that holds its network id, position, XZ polygon with bounds and area,
 * fuel, state flags and the map pin and visual object attached to it.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public class SafeZoneData
    {
        public ZDOID StoneZDOID;
        public Vector3 StonePosition;
        /// <summary>
        /// Vertices in the world XZ plane stored as Vector2 (x, z); the geometry helpers treat
        /// fewer than three as no zone.
        /// </summary>
        public Vector2[]? PolygonXZ;
        public Rect BoundingBox;
        public float Area;
        public float Fuel;

        public bool IsNoCost = false;
        public bool IsActive = false;
        public bool IsVisibleOnMap = true;

        public Minimap.PinData? MapPin;
        public GameObject? VisualObject;
    }
}

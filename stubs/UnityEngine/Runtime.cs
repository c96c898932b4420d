// Stand-in for Unity's Time, Input, KeyCode, PlayerPrefs, LayerMask and Physics: frames of 0.05 s,
// keys and mouse buttons that the host holds for one frame, and a world with no physics to hit.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Frames run in this process; the clocks only ever grow, across logouts and games.</summary>
        internal static long s_frames;

        public static float time => (float)(s_frames * (double)Engine.FrameSeconds);
        public static float unscaledTime => time;
        public static float deltaTime => Engine.FrameSeconds;
    }

    public enum KeyCode
    {
        Escape,
        E,
        M
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();
        internal static readonly bool[] s_mouseDown = new bool[3];

        public static Vector3 mousePosition { get; internal set; }

        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);

        public static bool GetMouseButtonDown(int button) => button >= 0 && button < s_mouseDown.Length && s_mouseDown[button];

        /// <summary>Keys and buttons are held for one frame only.</summary>
        internal static void EndFrame()
        {
            s_keysDown.Clear();
            System.Array.Clear(s_mouseDown);
        }
    }

    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => s_strings.TryGetValue(key, out string? v) ? v : defaultValue;

        public static void SetString(string key, string value) => s_strings[key] = value;
    }

    public struct LayerMask
    {
        private static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "", "", "static_solid" };

        public static int NameToLayer(string layerName) => System.Array.IndexOf(s_layers, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>There is no physics world, so a ray never hits anything.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            return false;
        }
    }
}

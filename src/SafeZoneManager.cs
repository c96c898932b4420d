using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;

namespace AegisDome
{
    /// <summary>
    /// Maintains active safe zones defined by arbitrary 2D polygons on the XZ plane.
    /// </summary>
    public static class SafeZoneManager
    {
        // Dictionary of registered safe zones, active or not, mapping the unique network ZDOID to SafeZoneData
        private static readonly Dictionary<ZDOID, SafeZoneData> s_zones = new Dictionary<ZDOID, SafeZoneData>();

        // Timer for the SE_AegisDome status effect refresh loop
        private static float s_statusEffectTimer = 0f;
        private const float StatusEffectInterval = 0.2f; // 200ms fast update

        // Global bounding box encompassing all active safe zones for ultra-fast O(1) rejection in Harmony hooks
        private static Rect s_globalActiveBounds;
        private static bool s_hasActiveBounds = false;

        // Continuous over-time creature cleanup accumulator (1.0s throttle)
        private static float s_creatureCleanupTimer = 0f;

        // Continuous fuel drain accumulator (1.0s throttle for authoritative server/host drain)
        private static float s_fuelDrainTimer = 0f;

        // Cached hash of the spawn visual effect prefab
        private static readonly int VFX_SPAWN_SMALL_HASH = "vfx_spawn_small".GetStableHashCode();

        // Recalculates the global activation bounding box from all active zones
        public static void RecalculateGlobalBounds()
        {
            bool first = true;
            float globalMinX = 0f, globalMaxX = 0f, globalMinZ = 0f, globalMaxZ = 0f;

            foreach (SafeZoneData data in s_zones.Values)
            {
                // Inactive zones are skipped, so a depleted zone stops widening the global box.
                // Any change to IsActive must be followed by a call to this method, or the box
                // goes stale.
                if (!data.IsActive || data.PolygonXZ == null || data.PolygonXZ.Length < 3)
                    continue;

                if (first)
                {
                    globalMinX = data.BoundingBox.xMin;
                    globalMaxX = data.BoundingBox.xMax;
                    globalMinZ = data.BoundingBox.yMin;
                    globalMaxZ = data.BoundingBox.yMax;
                    first = false;
                }
                else
                {
                    if (data.BoundingBox.xMin < globalMinX) globalMinX = data.BoundingBox.xMin;
                    if (data.BoundingBox.xMax > globalMaxX) globalMaxX = data.BoundingBox.xMax;
                    if (data.BoundingBox.yMin < globalMinZ) globalMinZ = data.BoundingBox.yMin;
                    if (data.BoundingBox.yMax > globalMaxZ) globalMaxZ = data.BoundingBox.yMax;
                }
            }

            // If no active zone has a usable polygon, first stays true and the bounds are marked
            // absent. Every later containment check then returns false straight away.
            s_hasActiveBounds = !first;
            if (s_hasActiveBounds)
            {
                s_globalActiveBounds = Rect.MinMaxRect(globalMinX, globalMinZ, globalMaxX, globalMaxZ);
            }
        }

        // Harmony Postfix for player object placements
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        [HarmonyPostfix]
        public static void Player_PlacePiece_Postfix(Piece piece, Vector3 pos)
        {
            if (piece != null && piece.name.StartsWith(AegisDomePlugin.PiecePrefabName, StringComparison.Ordinal))
            {
                PlaySFX("sfx_malicious_ice_break", pos);
            }
        }

        // Safely plays a game SFX resource by instantiating it (with positional audio settings)
        public static void PlaySFX(string sfxName, Vector3 position)
        {
            if (ZNetScene.instance == null) return;

            // Distance check for focused runestone SFX
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer != null)
            {
                float dist = Vector3.Distance(localPlayer.transform.position, position);
                // This check applies only when a local player exists. On a host with no player the
                // sound always plays.
                if (dist > 80f) return;
            }

            GameObject sfxPrefab = ZNetScene.instance.GetPrefab(sfxName);
            if (sfxPrefab == null) return;

            GameObject instance = UnityEngine.Object.Instantiate(sfxPrefab, position, Quaternion.identity);
            // Ensure game's native audio effect is loud and world-bound
            AudioSource audio = instance.GetComponentInChildren<AudioSource>();
            if (audio != null)
            {
                audio.spatialBlend = 1f; // Fully 3D positional
                // The range is only ever raised to at least 55, never lowered.
                audio.maxDistance = Mathf.Max(audio.maxDistance, 55f);
            }
        }

        // Boss invasion healing and visuals
        private static void HandleBossInvasion(Character boss, SafeZoneData zone)
        {
            if (zone == null) return;

            // 1. Extinguish the runestone
            zone.Fuel = 0f;
            zone.IsActive = false;
            
            // Update visual powders to ghost state immediately
            if (zone.VisualObject != null)
            {
                AegisDomeWorldVisual clientVisual = zone.VisualObject.GetComponent<AegisDomeWorldVisual>();
                if (clientVisual != null) clientVisual.Setup(zone.PolygonXZ, zone.BoundingBox, false);
            }

            // Sync deactivation state back to the network ZDO to keep other players in sync
            if (ZDOMan.instance != null && !zone.StoneZDOID.IsNone())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(zone.StoneZDOID);
                if (zdo != null && zdo.IsValid())
                {
                    // Ownership is taken before writing, so the fuel and active flags set here
                    // become the values other peers read.
                    if (!zdo.IsOwner() && ZNet.instance != null)
                    {
                        zdo.SetOwner(ZDOMan.GetSessionID());
                    }
                    zdo.Set(AegisDomeStone.HashFuel, 0f);
                    zdo.Set(AegisDomeStone.HashActive, false);
                }
            }

            // The zone was just deactivated, so the global box must shrink before the next
            // containment query.
            RecalculateGlobalBounds();

            // 2. Heal the boss for 5% of its max HP (minimum 250 HP)
            float healAmount = Mathf.Max(250f, boss.GetMaxHealth() * 0.05f);
            boss.Heal(healAmount, true);

            // 3. Visual effect if enabled
            if (AegisDomePlugin.VisualEffectsEnabled)
            {
                SpawnVFX(boss.transform.position);
            }

            // 4. Boss invasion notification
            string invasionMsg = AegisDomePlugin.T("The Fallen consumes the souls of subjects",
                                                   "Павший использует души поданных",
                                                   "Полеглий використовує душі підданих",
                                                   "El Caído consume las almas de sus súbditos");
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, invasionMsg);

            LogThrottled("[AegisDome] '" + boss.gameObject.name + "' healed by invading zone");
        }

        // Exact boss prefab name checking helper (fast HashSet lookup)
        public static readonly HashSet<string> BossPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Eikthyr",
            "gd_king",
            "Bonemass",
            "Dragon",
            "GoblinKing",
            "SeekerQueen",
            "Fader",
            "KallFimbulbringer"
        };

        public static bool IsBoss(Character c)
        {
            if (c == null) return false;
            // The native flag is tried first. The name set catches bosses it misses, and matching
            // ignores case.
            if (c.IsBoss()) return true; // Native flag catches UI bosses and new-world bosses
            
            string prefabName = Utils.GetPrefabName(c.gameObject);
            return BossPrefabNames.Contains(prefabName);
        }

        // Spawn native prefab visual effect if enabled
        public static void SpawnVFX(Vector3 position)
        {
            if (!AegisDomePlugin.VisualEffectsEnabled || ZNetScene.instance == null) return;

            GameObject sfxPrefab = ZNetScene.instance.GetPrefab(VFX_SPAWN_SMALL_HASH);
            if (sfxPrefab != null)
            {
                UnityEngine.Object.Instantiate(sfxPrefab, position, Quaternion.identity);
            }
        }

        // Holds all low/mid-tier trophies that are forbidden inside the Aegis Dome.
        public static readonly HashSet<string> ForbiddenLowTierTrophies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TrophyBoar",
            "TrophyDeer",
            "TrophyNeck",
            "TrophyGreyling",
            "TrophyEikthyr",
            "TrophyGreydwarf",
            "TrophyGreydwarfBrute",
            "TrophyGreydwarfShaman",
            "TrophySkeleton",
            "TrophyTroll",
            "TrophyTheElder"
        };

        // Checks if the custom status effect exists in ObjectDB, and registers it if it does not.
        public static void EnsureStatusEffectInObjectDB()
        {
            // Registration is skipped until ObjectDB exists. The caller then falls back to adding
            // the effect by hash.
            if (ObjectDB.instance == null || SE_AegisDome.Instance == null) return;
            if (!ObjectDB.instance.m_StatusEffects.Contains(SE_AegisDome.Instance))
            {
                ObjectDB.instance.m_StatusEffects.Add(SE_AegisDome.Instance);
            }
        }

        // Main recurring tick for SE Status updates and continuous runestone/network fuel drain
        public static void UpdateManager(float dt)
        {
            // 1. SE_AegisDome status updates
            s_statusEffectTimer += dt;
            if (s_statusEffectTimer >= StatusEffectInterval)
            {
                // This is a hard reset, not a subtraction. Any overshoot past 0.2 s is dropped, so
                // the real check rate is a little slower than five times per second.
                s_statusEffectTimer = 0f;
                UpdatePlayerStatusEffect();
            }

            // 2. Continuous seconds-phased fuel drain (every >= 1.0 second)
            s_fuelDrainTimer += dt;
            if (s_fuelDrainTimer >= 1.0f)
            {
                // Pass actual accumulated time to preserve perfect total drain durations at 20+ FPS
                DrainFuelStep(s_fuelDrainTimer);
                // The timer resets only after the drain has used the full accumulated time. A 1.3
                // s frame therefore drains 1.3 s of fuel, not 1.0 s, so the total burn time does
                // not depend on frame rate.
                s_fuelDrainTimer = 0f;
            }

            // 3. Despawn hostiles entering the safe zone over time every 1.0 second
            s_creatureCleanupTimer += dt;
            if (s_creatureCleanupTimer >= 1.0f)
            {
                s_creatureCleanupTimer = 0f;
                UpdateHostileDespawn();
            }
        }

        // Updates the player's custom SE_AegisDome status effect state.
        private static void UpdatePlayerStatusEffect()
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || localPlayer.IsDead()) return;

            SEMan sem = localPlayer.GetSEMan();
            if (sem == null) return;

            bool isInside = IsInsideAnyActiveZone(localPlayer.transform.position);

            if (isInside)
            {
                if (!sem.HaveStatusEffect(SE_AegisDome.EffectHash))
                {
                    EnsureStatusEffectInObjectDB();
                    if (SE_AegisDome.Instance != null)
                    {
                        sem.AddStatusEffect(SE_AegisDome.Instance, false, 0, 0f, -1);
                    }
                    else
                    {
                        // Adding by hash depends on ObjectDB already holding the effect.
                        sem.AddStatusEffect(SE_AegisDome.EffectHash, false, 0, 0f, -1);
                    }
                }
            }
            else
            {
                if (sem.HaveStatusEffect(SE_AegisDome.EffectHash))
                {
                    sem.RemoveStatusEffect(SE_AegisDome.EffectHash);
                }
            }
        }

        // Refresh native map pins for all safe zones
        public static void RefreshAllPins()
        {
            if (Minimap.instance == null) return;

            // Refresh via the global registry to definitively ensure pins exist and are tracked for all active zones
            foreach (KeyValuePair<ZDOID, SafeZoneData> pair in s_zones)
            {
                EnsurePin(pair.Key, pair.Value.StonePosition);
            }
        }

        // Owner-only drain step (fuel consumption) synchronized to network seconds rate
        private static void DrainFuelStep(float deltaSeconds)
        {
            if (s_zones.Count == 0) return;

            bool isAnyDeactivated = false;

            foreach (SafeZoneData zone in s_zones.Values)
            {
                if (!zone.IsActive) continue;

                // Creative No-Cost Mode: skip drain if enabled
                if (zone.IsNoCost)
                {
                    continue;
                }

                // Only run drain if fuel is still positive to save performance and prevent negative drain
                if (zone.Fuel <= 0f) continue;

                ZDO zdo = (ZDOMan.instance != null && !zone.StoneZDOID.IsNone()) ? ZDOMan.instance.GetZDO(zone.StoneZDOID) : null;
                if (zdo == null || !zdo.IsValid()) continue;

                // Only authoritative owner computes & pushes the fuel/active state
                bool isAuthority = zdo.IsOwner() || 
                                   (ZNet.instance != null && (ZNet.instance.IsServer() || !zdo.HasOwner()));

                if (isAuthority)
                {
                    float fuelRate = AegisDomeStone.CalculateFuelRate(zone.Area);
                    zone.Fuel = Mathf.Max(0f, zone.Fuel - (fuelRate * deltaSeconds));

                    if (zone.Fuel <= 0f)
                    {
                        zone.IsActive = false;
                        isAnyDeactivated = true;
                        UpdateVisualState(zone);
                        PlaySFX("sfx_charred_death", zone.StonePosition);
                    }

                    zdo.Set(AegisDomeStone.HashFuel, zone.Fuel);
                    zdo.Set(AegisDomeStone.HashActive, zone.IsActive);
                }
                else
                {
                    // Client side: read authoritative fuel & state from ZDO
                    zone.Fuel = zdo.GetFloat(AegisDomeStone.HashFuel, zone.Fuel);
                    zone.IsNoCost = zdo.GetBool(AegisDomeStone.HashNoCost, zone.IsNoCost);
                    bool activeFromZdo = zdo.GetBool(AegisDomeStone.HashActive, zone.IsActive);
                    // A client treats the zone as active only if the ZDO says so and it has fuel
                    // or is in no-cost mode. The ZDO alone cannot keep an empty zone running.
                    bool shouldBeActive = (zone.IsNoCost || zone.Fuel > 0f) && activeFromZdo;

                    if (zone.IsActive != shouldBeActive)
                    {
                        bool wasActive = zone.IsActive;
                        zone.IsActive = shouldBeActive;
                        // The flag is reused for a change in either direction, so that a zone
                        // turning back on also widens the global bounds.
                        isAnyDeactivated = true;
                        UpdateVisualState(zone);

                        if (wasActive && !shouldBeActive)
                        {
                            PlaySFX("sfx_charred_death", zone.StonePosition);
                        }
                    }
                }
            }

            if (isAnyDeactivated)
            {
                RecalculateGlobalBounds();
            }
        }

        // Formats polygon vertices to network format ("x1,z1;x2,z2;...")
        public static string PolygonToString(Vector2[] points)
        {
            // Fewer than 3 points gives an empty string. ParsePolygonString turns that back into
            // null, and RegisterZone treats null as a request to unregister.
            if (points == null || points.Length < 3) return "";

            StringBuilder sb = new StringBuilder(points.Length * 22);
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0) sb.Append(';');
                // Coordinates are written with two decimals in invariant culture, so they
                // round-trip the same way on every locale. For example, 12.345 is stored as
                // "12.35".
                sb.Append(points[i].x.ToString("F2", CultureInfo.InvariantCulture));
                sb.Append(',');
                sb.Append(points[i].y.ToString("F2", CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        // Parses polygon vertices from network format string
        public static Vector2[] ParsePolygonString(string str)
        {
            if (string.IsNullOrEmpty(str)) return null;

            try
            {
                string[] pairs = str.Split(';');
                // Fewer than 3 pairs, or any pair without exactly two fields, rejects the whole
                // string instead of returning a partial polygon.
                if (pairs.Length < 3) return null;

                Vector2[] parsed = new Vector2[pairs.Length];
                for (int i = 0; i < pairs.Length; i++)
                {
                    string[] parts = pairs[i].Split(',');
                    if (parts.Length != 2) return null;

                    float x = float.Parse(parts[0], CultureInfo.InvariantCulture);
                    float z = float.Parse(parts[1], CultureInfo.InvariantCulture);
                    parsed[i] = new Vector2(x, z);
                }

                return parsed;
            }
            catch
            {
                return null;
            }
        }

        // Computes optimized bounding box for polygon
        public static Rect MakeBounds(Vector2[] polygonXZ)
        {
            float minX = float.MaxValue, maxX = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;

            // An empty array leaves every min at float.MaxValue and every max at float.MinValue,
            // which produces an inverted rect. Callers only pass polygons that have at least 3
            // points.
            for (int i = 0; i < polygonXZ.Length; i++)
            {
                if (polygonXZ[i].x < minX) minX = polygonXZ[i].x;
                if (polygonXZ[i].x > maxX) maxX = polygonXZ[i].x;
                if (polygonXZ[i].y < minZ) minZ = polygonXZ[i].y;
                if (polygonXZ[i].y > maxZ) maxZ = polygonXZ[i].y;
            }

            // The box is padded by 1 unit on every side. A polygon spanning x 0..10 gives a box of
            // -1..11. The point-in-polygon test later makes the final decision, so the padding
            // only loosens the quick rejection.
            return Rect.MinMaxRect(minX - 1f, minZ - 1f, maxX + 1f, maxZ + 1f);
        }

        // Rate-limited logging to prevent console spam. Max 1 message every 3 seconds.
        private static float s_logTimer = -999f;
        public static void LogThrottled(string message)
        {
            // The log timer starts at -999, so the first message always gets through. Messages
            // that arrive within 3 s of the last logged one are dropped, not queued.
            if (Time.time - s_logTimer < 3.0f) return;
            s_logTimer = Time.time;
            try { AegisDomePlugin.Log.LogInfo(message); } catch { }
        }

        // Guarantees that the native rune pin exists for a Runestone
        public static void EnsurePin(ZDOID zdoid, Vector3 stonePos)
        {
            if (Minimap.instance == null || zdoid.IsNone()) return;

            if (s_zones.TryGetValue(zdoid, out SafeZoneData existing))
            {
                // The pin is created only once. A moved stone keeps its pin at the old position.
                if (existing.MapPin == null)
                {
                    existing.MapPin = Minimap.instance.AddPin(stonePos, Minimap.PinType.None, "AegisDome", false, false);
                    if (existing.MapPin != null)
                    {
                        // Explicitly assign the guaranteed-functional custom rune sprite
                        existing.MapPin.m_icon = AegisDomePlugin.RunestonePinSprite;
                    }
                }
            }
        }

        // Checks if there is already an active zone registered for the given network ZDOID
        public static bool HasZone(ZDOID zdoid) => s_zones.ContainsKey(zdoid);

        // Registers or updates a safe zone in the O(1) registry.
        public static void RegisterZone(ZDOID zdoid, Vector3 stonePos, Vector2[] polygonXZ, float area, float fuel, bool isActive, bool isNoCost = false)
        {
            // A degenerate polygon is treated as removal, so the registry never holds a zone with
            // fewer than 3 points.
            if (polygonXZ == null || polygonXZ.Length < 3)
            {
                UnregisterZone(zdoid);
                return;
            }

            if (s_zones.TryGetValue(zdoid, out SafeZoneData existingData))
            {
                // This compares array references, not contents. A new array with the same points
                // still rebuilds the bounds. The same array mutated in place keeps its old
                // BoundingBox.
                bool polyChanged = (existingData.PolygonXZ != polygonXZ);
                existingData.StonePosition = stonePos;
                existingData.PolygonXZ = polygonXZ;
                if (polyChanged)
                {
                    existingData.BoundingBox = MakeBounds(polygonXZ);
                }
                existingData.Area = area;
                existingData.Fuel = fuel;
                existingData.IsNoCost = isNoCost;
                existingData.IsActive = isActive;

                UpdateVisualState(existingData);

                // Ensure the pin exists on the server/host's register too
                if (existingData.MapPin == null && Minimap.instance != null)
                {
                    EnsurePin(zdoid, stonePos);
                }

                RecalculateGlobalBounds();
            }
            else
            {
                SafeZoneData newData = new SafeZoneData
                {
                    StoneZDOID = zdoid,
                    StonePosition = stonePos,
                    PolygonXZ = polygonXZ,
                    BoundingBox = MakeBounds(polygonXZ),
                    Area = area,
                    Fuel = fuel,
                    IsNoCost = isNoCost,
                    IsActive = isActive,
                    IsVisibleOnMap = true,
                    MapPin = null,
                    VisualObject = null
                };

                s_zones[zdoid] = newData;
                UpdateVisualState(newData);

                // Create the map pin immediately for server/host
                if (Minimap.instance != null)
                {
                    EnsurePin(zdoid, stonePos);
                }

                RecalculateGlobalBounds();
            }
        }

        // Updates or destroys the runtime GameObject powder visual container.
        // Visuals are ALWAYS spawned and active on all clients (host and remote) so zones are visible from anywhere.
        private static void UpdateVisualState(SafeZoneData data)
        {
            // If the polygon is unusable, the visual is hidden rather than destroyed, so it can be
            // reused when valid points come back.
            if (data.PolygonXZ == null || data.PolygonXZ.Length < 3)
            {
                if (data.VisualObject != null)
                {
                    data.VisualObject.SetActive(false);
                }
                return;
            }

            if (data.VisualObject == null)
            {
                // The object sits at the world origin, which implies the visual takes its polygon
                // points as world XZ coordinates.
                data.VisualObject = new GameObject($"AegisDome_Visual_{data.StoneZDOID}");
                data.VisualObject.transform.position = Vector3.zero;
            }

            // Always keep the GameObject active so that local and remote players see the powered radius
            data.VisualObject.SetActive(true);

            AegisDomeWorldVisual visual = data.VisualObject.GetComponent<AegisDomeWorldVisual>()
                                         ?? data.VisualObject.AddComponent<AegisDomeWorldVisual>();
            visual.Setup(data.PolygonXZ, data.BoundingBox, data.IsActive);
        }

        // Syncs VFX state for all zones
        public static void UpdateAllVisualEffects()
        {
            foreach (SafeZoneData data in s_zones.Values)
            {
                if (data.VisualObject != null)
                {
                    MeshRenderer renderer = data.VisualObject.GetComponent<MeshRenderer>();
                    if (renderer != null) renderer.enabled = AegisDomePlugin.VisualEffectsEnabled;

                    ParticleSystem fog = data.VisualObject.GetComponent<ParticleSystem>();
                    if (fog != null)
                    {
                        if (AegisDomePlugin.VisualEffectsEnabled) fog.Play();
                        else fog.Stop(true);
                    }
                }
            }
        }

        // Admin Creative No-Cost Fuel Mode toggles
        public static bool SetNoCostNear(Vector3 playerPos, bool enableInfinite)
        {
            // Loaded stones are preferred. Only if none are found does it fall back to the nearest
            // zone in the registry, which can include stones that are not loaded.
            AegisDomeStone[] stones = UnityEngine.Object.FindObjectsByType<AegisDomeStone>(FindObjectsSortMode.None);
            AegisDomeStone closestStone = null;
            float minStoneDist = float.MaxValue;

            foreach (AegisDomeStone stone in stones)
            {
                float dist = Vector3.Distance(playerPos, stone.transform.position);
                if (dist < minStoneDist)
                {
                    minStoneDist = dist;
                    closestStone = stone;
                }
            }

            if (closestStone != null)
            {
                closestStone.SetNoCost(enableInfinite);
                RecalculateGlobalBounds();
                return true;
            }

            // Fallback to global ZDO map search
            ZDOID closestZoneZdoid = ZDOID.None;
            float minDist = float.MaxValue;
            foreach (var pair in s_zones)
            {
                float dist = Vector3.Distance(playerPos, pair.Value.StonePosition);
                if (dist < minDist)
                {
                    minDist = dist;
                    closestZoneZdoid = pair.Key;
                }
            }

            if (!closestZoneZdoid.IsNone() && s_zones.TryGetValue(closestZoneZdoid, out SafeZoneData zone))
            {
                zone.IsNoCost = enableInfinite;
                // Turning no-cost on also re-lights the zone. Turning it off leaves IsActive as it
                // is, and the drain then ends it once fuel is zero.
                if (enableInfinite && zone.PolygonXZ != null && zone.PolygonXZ.Length >= 3)
                {
                    zone.IsActive = true;
                    UpdateVisualState(zone);
                }
                if (ZDOMan.instance != null)
                {
                    ZDO closestZdo = ZDOMan.instance.GetZDO(closestZoneZdoid);
                    if (closestZdo != null && closestZdo.IsValid())
                    {
                        if (!closestZdo.IsOwner()) closestZdo.SetOwner(ZDOMan.GetSessionID());
                        closestZdo.Set(AegisDomeStone.HashNoCost, enableInfinite);
                        if (enableInfinite) closestZdo.Set(AegisDomeStone.HashActive, true);
                    }
                }
                RecalculateGlobalBounds();
                return true;
            }

            return false;
        }

        public static int SetNoCostAll(bool enableInfinite)
        {
            int modifiedCount = 0;
            AegisDomeStone[] stones = UnityEngine.Object.FindObjectsByType<AegisDomeStone>(FindObjectsSortMode.None);
            foreach (AegisDomeStone stone in stones)
            {
                stone.SetNoCost(enableInfinite);
                // A stone whose zone is registered is counted in the registry loop below.
                ZNetView nview = stone.GetComponentInParent<ZNetView>();
                if (nview == null || nview.GetZDO() == null || !HasZone(nview.GetZDO().m_uid)) modifiedCount++;
            }

            foreach (var pair in s_zones)
            {
                pair.Value.IsNoCost = enableInfinite;
                if (enableInfinite && pair.Value.PolygonXZ != null && pair.Value.PolygonXZ.Length >= 3)
                {
                    pair.Value.IsActive = true;
                    UpdateVisualState(pair.Value);
                }
                if (ZDOMan.instance != null && !pair.Key.IsNone())
                {
                    ZDO zdo = ZDOMan.instance.GetZDO(pair.Key);
                    if (zdo != null && zdo.IsValid())
                    {
                        if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                        zdo.Set(AegisDomeStone.HashNoCost, enableInfinite);
                        if (enableInfinite) zdo.Set(AegisDomeStone.HashActive, true);
                    }
                }
                modifiedCount++;
            }

            RecalculateGlobalBounds();

            return modifiedCount;
        }

        // Explicit removal on runestone destruction or fuel depletion
        public static void UnregisterZone(ZDOID zdoid)
        {
            if (s_zones.TryGetValue(zdoid, out SafeZoneData data))
            {
                // Cleanup native map pin
                if (data.MapPin != null && Minimap.instance != null)
                {
                    Minimap.instance.RemovePin(data.MapPin);
                    data.MapPin = null;
                }

                // Cleanup visual dome floor
                if (data.VisualObject != null)
                {
                    UnityEngine.Object.Destroy(data.VisualObject);
                    data.VisualObject = null;
                }

                s_zones.Remove(zdoid);
                RecalculateGlobalBounds();
            }
        }

        // Clears all registered zones (e.g. on disconnect)
        public static void ClearAllZones()
        {
            // Remove every tracked map pin from the Minimap
            if (Minimap.instance != null)
            {
                foreach (var pair in s_zones)
                {
                    if (pair.Value.MapPin != null)
                    {
                        Minimap.instance.RemovePin(pair.Value.MapPin);
                        pair.Value.MapPin = null;
                    }
                }
            }

            // Destroy all managed GameObjects
            foreach (var pair in s_zones)
            {
                if (pair.Value.VisualObject != null)
                {
                    UnityEngine.Object.Destroy(pair.Value.VisualObject);
                }
            }

            s_zones.Clear();
            // The dictionary is emptied directly rather than through UnregisterZone. The bounds
            // flag has to be cleared here by hand so lookups do not test against a stale box.
            s_hasActiveBounds = false;
        }

        // Modifies visibility toggle for standard map pin list
        public static void SetZoneVisibility(ZDOID zdoid, bool visible)
        {
            if (s_zones.TryGetValue(zdoid, out SafeZoneData data))
            {
                data.IsVisibleOnMap = visible;
            }
        }

        // O(k) spatial query checking active zones over full dictionary.
        // O(1) rejection under most normal conditions.
        public static bool IsInsideAnyActiveZone(Vector3 worldPos, out SafeZoneData foundZone)
        {
            foundZone = null;

            // Ultra-fast O(1) rejection if no zones are active
            if (!s_hasActiveBounds || s_zones.Count == 0) return false;

            Vector2 pos2D = new Vector2(worldPos.x, worldPos.z);

            // Ultra-fast O(1) rejection if the player is outside the global bounds of all active zones
            if (pos2D.x < s_globalActiveBounds.xMin || pos2D.x > s_globalActiveBounds.xMax ||
                pos2D.y < s_globalActiveBounds.yMin || pos2D.y > s_globalActiveBounds.yMax)
            {
                return false;
            }

            foreach (SafeZoneData data in s_zones.Values)
            {
                // Even inside the global box, zones that have been switched off are skipped. This
                // matches the filter in RecalculateGlobalBounds.
                if (!data.IsActive) continue;

                // Fast bounds check (O(1) AABB rejection)
                if (!data.BoundingBox.Contains(pos2D))
                {
                    continue;
                }

                // Precise Polygon Point-In-Polygon Check
                if (SafeZoneGeometry.IsPointInPolygon(pos2D, data.PolygonXZ))
                {
                    foundZone = data;
                    return true;
                }
            }

            return false;
        }

        // Overload for convenience
        public static bool IsInsideAnyActiveZone(Vector3 worldPos) => IsInsideAnyActiveZone(worldPos, out _);

        // Classifies whether a faction should be removed within the Safe Zone.
        public static bool IsHostileFaction(Character.Faction faction)
        {
            return faction == Character.Faction.ForestMonsters
                || faction == Character.Faction.Undead
                || faction == Character.Faction.Demon
                || faction == Character.Faction.PlainsMonsters
                || faction == Character.Faction.MountainMonsters
                || faction == Character.Faction.AshlandsMonsters
                || faction == Character.Faction.SeaMonsters
                || faction == Character.Faction.MistlandsMonsters
                || faction == Character.Faction.Boss;
        }

        // Local check for hostile monster characters standing within safe zones
        public static bool IsHostileCharacter(Character c)
        {
            // Dead, player and tamed characters are never hostile, whatever their faction or AI.
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) return false;

            BaseAI ai = c.GetBaseAI();
            if (ai == null) return false;

            // Do not despawn peaceful animals
            if (ai is AnimalAI) return false;

            // Check if AI is a pure monster AI or if faction is in the hostile list
            return ai is MonsterAI || IsHostileFaction(c.GetFaction());
        }

        // Owner-exclusive fuel addition helper to safely and synchronously add fuel across the network
        public static void AddFuelToZone(SafeZoneData zone, float amount)
        {
            if (zone == null || zone.StoneZDOID.IsNone()) return;

            zone.Fuel += amount;  // Optimistic update for local draw

            if (ZDOMan.instance != null)
            {
                ZDO stoneZdo = ZDOMan.instance.GetZDO(zone.StoneZDOID);
                if (stoneZdo != null && stoneZdo.IsValid())
                {
                    if (!stoneZdo.IsOwner())
                    {
                        stoneZdo.SetOwner(ZDOMan.GetSessionID());
                    }
                    // The new fuel is added to the value stored in the ZDO, not to the local copy,
                    // and the local copy is then overwritten. The earlier optimistic += only
                    // matters when no valid ZDO exists.
                    float currentFuel = stoneZdo.GetFloat(AegisDomeStone.HashFuel, zone.Fuel);
                    float newFuel = currentFuel + amount;
                    stoneZdo.Set(AegisDomeStone.HashFuel, newFuel);
                    zone.Fuel = newFuel;  // Sync local state to authoritative value

                    // Re-activate the stone if it was deactivated due to zero fuel
                    if (!zone.IsActive && (zone.IsNoCost || newFuel > 0f))
                    {
                        zone.IsActive = true;
                        stoneZdo.Set(AegisDomeStone.HashActive, true);
                        UpdateVisualState(zone);
                        RecalculateGlobalBounds();
                    }
                }
            }
        }

        // Unified, reachability-safe character despawn helper
        public static bool TryDespawnHostileCharacter(Character c)
        {
            if (c == null || !IsHostileCharacter(c)) return false;

            if (!IsInsideAnyActiveZone(c.transform.position, out SafeZoneData zone))
            {
                return false;
            }

            // Boss invasion healing logic
            if (IsBoss(c))
            {
                HandleBossInvasion(c, zone);
                // The boss stays alive, but the zone it entered is now off. Later sweeps will not
                // find it inside an active zone unless that zone overlaps another.
                return false; // Do not despawn the boss
            }

            // Spawn visual feedback and credit fuel to the zone
            UnityEngine.Vector3 deathPos = c.transform.position;
            if (AegisDomePlugin.VisualEffectsEnabled)
            {
                SpawnVFX(deathPos);
            }
            // Each removed hostile adds 1800 fuel to the zone it stood in. At a rate of 1 per
            // second that is 1800 seconds, or 30 minutes, of extra runtime. A larger zone gets
            // less time from the same kill, because CalculateFuelRate grows with area.
            AddFuelToZone(zone, 1800f); // Credit 30 minutes (1800s) of additional fuel per kill

            // Explicitly clear trophies/drops on the server/owning client to immediately sync destruction across network
            CharacterDrop drop = c.GetComponent<CharacterDrop>();
            if (drop != null)
            {
                // Drops are cleared and the component disabled before the object is destroyed, so
                // the kill yields no loot.
                drop.m_drops.Clear();
                drop.enabled = false;   // Prevent any drops on native death handler
            }

            // Nullify vanilla achievement flags to preserve world progression trophies
            c.m_defeatSetGlobalKey = "";

            ZNetView view = c.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
            {
                // Ownership is claimed first because ZNetScene destroys networked objects only
                // through their owner.
                view.ClaimOwnership();
                ZNetScene.instance?.Destroy(c.gameObject);
            }
            else
            {
                // Fallback for local physical clients (like single-player world instance)
                UnityEngine.Object.Destroy(c.gameObject);
            }

            return true;
        }

        // Continuous 1.0s over-time creature cleanup inside safe zones (with alternative AABB checks)
        private static void UpdateHostileDespawn()
        {
            if (!s_hasActiveBounds || s_zones.Count == 0) return;

            List<Character> allChars = Character.GetAllCharacters();
            if (allChars == null || allChars.Count == 0) return;

            // Reverse iteration so despawning does not disturb the remaining entries
            for (int i = allChars.Count - 1; i >= 0; i--)
            {
                Character c = allChars[i];
                if (c == null || c.IsDead()) continue;

                // Fast O(1) global bounding box rejection
                Vector3 pos = c.transform.position;
                // Characters outside the union box are skipped cheaply before the per-zone tests
                // in TryDespawnHostileCharacter.
                if (pos.x < s_globalActiveBounds.xMin || pos.x > s_globalActiveBounds.xMax ||
                    pos.z < s_globalActiveBounds.yMin || pos.z > s_globalActiveBounds.yMax)
                {
                    continue;
                }

                TryDespawnHostileCharacter(c);
            }
        }

        /// <summary>
        /// This returns the live dictionary. Any change made through it skips the bounds
        /// recalculation.
        /// </summary>
        public static Dictionary<ZDOID, SafeZoneData> GetAllZones() => s_zones;
    }
}

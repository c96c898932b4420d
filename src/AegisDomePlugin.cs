/*
 * BepInEx plugin entry point that sets up AegisDome when loaded. Awake binds config, loads
 * sprites, creates the status effect, applies each Harmony patch class on its own, and registers
 * the runestone build piece once vanilla prefabs are available. Update hands each frame's delta
 * time to SafeZoneManager. Scene unload and destroy both clear every zone. Static properties
 * expose the instance, logger, sprites, prefab and flags to the other classes.
 */
using BepInEx;
using System.Reflection;
using System.IO;
using BepInEx.Configuration;
using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace AegisDome
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class AegisDomePlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.dalnono.aegisdome";
        public const string PluginName = "AegisDome";
        public const string PluginVersion = "1.5.2";
        /// <summary>
        /// Name of the cloned prefab; the hammer piece and every placed stone use it.
        /// </summary>
        public const string PiecePrefabName = "AegisDome_Runestone";

        private Harmony m_harmony = null!;
        public static AegisDomePlugin Instance { get; private set; } = null!;
        public static BepInEx.Logging.ManualLogSource Log => Instance.Logger;
        /// <summary>
        /// Set only after RegisterAegisDomePiece succeeds, so it stays null if registration fails.
        /// </summary>
        public static UnityEngine.GameObject? AegisDomePrefab { get; set; }
        public static string PieceLocalizedName => T("AegisDome Runestone", "Рунный камень AegisDome", "Рунний камінь AegisDome", "Piedra rúnica AegisDome");

        public static UnityEngine.Sprite? RunestonePinSprite { get; private set; }
        public static UnityEngine.Sprite? PencilSprite { get; private set; }
        public static UnityEngine.Sprite? MenuBgSprite { get; private set; }
        /// <summary>
        /// Runtime-only flag that the console command sets; it is not bound to config and resets to
        /// true on each load.
        /// </summary>
        public static bool VisualEffectsEnabled { get; set; } = true;

        public static BepInEx.Configuration.ConfigEntry<bool>? EnableGlobalMapSyncConfig { get; private set; }
        /// <summary>
        /// Reads true if the config entry has not been bound yet.
        /// </summary>
        public static bool EnableGlobalMapSync => EnableGlobalMapSyncConfig?.Value ?? true;

        public static string T(string english, string russian, string ukrainian, string spanish) => LocalizationHelper.T(english, russian, ukrainian, spanish);

        private void Awake()
        {
            // Must come first, because Log reads Instance.Logger and every later step may log.
            Instance = this;
            EnableGlobalMapSyncConfig = base.Config.Bind("Sync", "EnableGlobalMapSync", true, "Force synchronization of all AegisDome runestones to all clients regardless of sector distance.");
            
            // Sprites load before SE_AegisDome.Init because Init copies RunestonePinSprite into
            // the effect icon.
            RunestonePinSprite = LoadSpriteFromFileOrResource("RUNE_STONE.png");
            PencilSprite = LoadSpriteFromFileOrResource("EDIT_ZONE.png");
            MenuBgSprite = LoadSpriteFromFileOrResource("MENU.png");

            SE_AegisDome.Init();
            
            // Each patch class goes through SafePatch, so one class that fails to patch is logged
            // and the rest still apply.
            m_harmony = new Harmony(PluginGUID);
            SafePatch(typeof(AegisDomeBuildPatches));
            SafePatch(typeof(AegisDomeMinimapPatches));
            SafePatch(typeof(AegisDomeSpawnBlockPatches));
            SafePatch(typeof(AegisDomeRaidPatches));
            SafePatch(typeof(AegisDomeSessionPatches));
            SafePatch(typeof(AegisDomeSyncPatches));
            
            // Registration waits for this event because the clone needs vanilla runestone prefabs
            // to exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterAegisDomePiece;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Log.LogInfo($"AegisDome v{PluginVersion} initialized successfully.");

            CommandManager.Instance.AddConsoleCommand(new AegisDomeConsoleCommand());
        }

        void Update()
        {
            SafeZoneManager.UpdateManager(Time.deltaTime);
        }

        /// <summary>
        /// Unhooks the scene handler and clears zones before removing this plugin's Harmony
        /// patches.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SafeZoneManager.ClearAllZones();
            m_harmony?.UnpatchSelf();
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            SafeZoneManager.ClearAllZones();
        }

        /// <summary>
        /// Catches and logs any exception from patching one class, so Awake carries on.
        /// </summary>
        private void SafePatch(Type patchClass)
        {
            try { m_harmony.CreateClassProcessor(patchClass).Patch(); Log.LogInfo($"[AegisDome] Patch complete: {patchClass.Name}"); } 
            catch (Exception e) { Log.LogError($"[AegisDome] Patch error {patchClass.Name}: {e}"); }
        }


        /// <summary>
        /// Searches four icon folders in order: next to the DLL, plugins/AegisDome/icon,
        /// plugins/icon, then the working directory. The first existing file wins; after that it
        /// looks for embedded resources whose name ends with fileName. If neither is found, or an
        /// exception is thrown, it returns a white placeholder sprite. A file that exists but
        /// cannot be decoded returns null instead of the placeholder.
        /// </summary>
        public static UnityEngine.Sprite? LoadSpriteFromFileOrResource(string fileName)
        {
            try 
            {
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                string[] possiblePaths = new string[]
                {
                    Path.Combine(dllDir, "icon", fileName),
                    Path.Combine(Paths.PluginPath, PluginName, "icon", fileName),
                    Path.Combine(Paths.PluginPath, "icon", fileName),
                    Path.Combine(Directory.GetCurrentDirectory(), "icon", fileName)
                };

                foreach (string fullPath in possiblePaths)
                {
                    if (File.Exists(fullPath))
                    {
                        return CreateSpriteFromDisk(fullPath);
                    }
                }

                var assembly = Assembly.GetExecutingAssembly();
                foreach(var res in assembly.GetManifestResourceNames())
                {
                    // The suffix match ignores case, so a resource named with a namespace prefix,
                    // such as "X.icon.MENU.png", still matches "MENU.png".
                    if (res.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (System.IO.Stream? stream = assembly.GetManifestResourceStream(res))
                        {
                            if (stream != null)
                            {
                                byte[] data = new byte[stream.Length];
                                stream.Read(data, 0, data.Length);
                                // The 2x2 size is only a starting value; LoadImage resizes the
                                // texture to the decoded image.
                                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                                if (ImageConversion.LoadImage(tex, data))
                                {
                                    return PostProcessAndCreateSprite(tex);
                                }
                            }
                        }
                    }
                }
                
                Log.LogWarning($"[AegisDome] Icon {fileName} not found, fallback generated.");
            } catch(Exception ex) { Log.LogError($"[AegisDome] Error loading icon {fileName}: {ex}"); }
            return UnityEngine.Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Decodes a file from disk; it returns null when the bytes are not a readable image.
        /// </summary>
        private static UnityEngine.Sprite? CreateSpriteFromDisk(string fullPath)
        {
            byte[] data = System.IO.File.ReadAllBytes(fullPath);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (ImageConversion.LoadImage(tex, data))
            {
                return PostProcessAndCreateSprite(tex);
            }
            return null;
        }

        /// <summary>
        /// Sets clamp wrapping and bilinear filtering, then clears faint pixels. Any alpha from 1
        /// to 14 becomes fully transparent black, so a pixel with alpha 10 ends as (0,0,0,0) while
        /// alpha 15 is kept. The texture is uploaded again only if a pixel changed.
        /// </summary>
        private static UnityEngine.Sprite? PostProcessAndCreateSprite(Texture2D tex)
        {
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            Color32[] pixels = tex.GetPixels32();
            bool modified = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (pixels[i].a > 0 && pixels[i].a < 15)
                {
                    pixels[i] = new Color32(0, 0, 0, 0);
                    modified = true;
                }
            }
            if (modified)
            {
                tex.SetPixels32(pixels);
                tex.Apply(false);
            }

            // The sprite covers the whole texture, with a centre pivot and 100 pixels per unit.
            return UnityEngine.Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        private void RegisterAegisDomePiece()
        {
            // Unsubscribes first so the piece is registered only once, even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterAegisDomePiece;
            try
            {
                string? baseName = null;
                // The first of these names that exists as a prefab becomes the clone source; if
                // none exist, registration stops with an error.
                string[] possibleBases = { "Runestone_Meadows", "RuneStone", "Runestone_BlackForest", "Runestone_Swamps", "Runestone_Plains", "BossStone_Eikthyr", "Runestone_Boars" };
                foreach (var b in possibleBases) 
                {
                    if (PrefabManager.Instance.GetPrefab(b) != null) { baseName = b; break; }
                }
                
                if (string.IsNullOrEmpty(baseName)) { Log.LogError("Base runestone prefab not found!"); return; }
                
                var prefab = PrefabManager.Instance.CreateClonedPrefab(PiecePrefabName, baseName);
                if (prefab == null) { Log.LogError("Failed CreateClonedPrefab!"); return; }

                // Strips spawning, location and LOD components from the clone so the stone spawns
                // nothing and no LOD group controls its renderers.
                foreach (var sa in prefab.GetComponentsInChildren<SpawnArea>(true)) UnityEngine.Object.DestroyImmediate(sa);
                foreach (var cs in prefab.GetComponentsInChildren<CreatureSpawner>(true)) UnityEngine.Object.DestroyImmediate(cs);
                foreach (var rs in prefab.GetComponentsInChildren<RandomSpawn>(true)) UnityEngine.Object.DestroyImmediate(rs);
                foreach (var loc in prefab.GetComponentsInChildren<Location>(true)) UnityEngine.Object.DestroyImmediate(loc);
                foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) UnityEngine.Object.DestroyImmediate(lod);

                // Keeps AegisDomeStone and the mesh, collider, transform and ZNetView parts. It
                // removes any hover or interact behaviour and any MonoBehaviour whose type name
                // contains "Rune", "Text", "Lore" or "Read".
                var components = prefab.GetComponentsInChildren<Component>(true);
                foreach (var comp in components)
                {
                    if (comp == null) continue;
                    if (comp is AegisDomeStone) continue;
                    if ((comp is Transform) || (comp is MeshFilter) || (comp is MeshRenderer) || (comp is Collider) || (comp is ZNetView)) continue;
                    
                    if (comp is Hoverable || comp is Interactable)
                    {
                        var mb = comp as MonoBehaviour;
                        if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                        continue;
                    }

                    string typeName = comp.GetType().Name;
                    if (typeName.IndexOf("Rune", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        typeName.IndexOf("Text", StringComparison.OrdinalIgnoreCase) >= 0 || 
                        typeName.IndexOf("Lore", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Read", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var mb = comp as MonoBehaviour;
                        if (mb != null) UnityEngine.Object.DestroyImmediate(mb);
                    }
                }
                
                // Reuses the existing network view or adds one, and marks it persistent so placed
                // stones are saved with the world.
                ZNetView zview = prefab.GetComponent<ZNetView>() ?? prefab.AddComponent<ZNetView>();
                zview.m_persistent = true;
                
                Piece piece = prefab.GetComponent<Piece>() ?? prefab.AddComponent<Piece>();
                // Ground-only placement, with the mesh allowed to clip into terrain.
                piece.m_groundPiece = true;
                piece.m_clipGround = true;
                piece.m_groundOnly = true;
                
                var wnt = prefab.GetComponent<WearNTear>() ?? prefab.AddComponent<WearNTear>();
                // Gives the stone 1500 health and stone material in the building damage system.
                wnt.m_health = 1500f;
                wnt.m_materialType = WearNTear.MaterialType.Stone;
                
                int pieceLayer = LayerMask.NameToLayer("piece");
                // Puts the root and every child on the "piece" layer so the whole object is
                // treated as a build piece.
                prefab.layer = pieceLayer;
                foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true)) {
                    t.gameObject.layer = pieceLayer;
                }
                
                foreach (MeshCollider mc in prefab.GetComponentsInChildren<MeshCollider>(true)) {
                    // Every mesh collider in the clone is switched to convex.
                    mc.convex = true;
                }
                
                // Adds a fallback capsule only when no collider exists. With height 2.5 and centre
                // y 1.25, the capsule spans y 0 to 2.5 above the pivot.
                if (prefab.GetComponentInChildren<Collider>(true) == null)
                {
                    CapsuleCollider cap = prefab.AddComponent<CapsuleCollider>();
                    cap.height = 2.5f;
                    cap.radius = 0.6f;
                    cap.center = new Vector3(0, 1.25f, 0);
                }

                foreach (Renderer rend in prefab.GetComponentsInChildren<Renderer>(true))
                {
                    // Forces every renderer and its object on, in case the base prefab had parts
                    // disabled.
                    rend.enabled = true;
                    rend.gameObject.SetActive(true);
                }
                
                var aegisComp = prefab.AddComponent<AegisDomeStone>();
                var config = new PieceConfig 
                { 
                    Name = PieceLocalizedName, 
                    Description = T("Creates a magical rune dome of arbitrary shape, blocking the spawn of darkness.", "Создает магический рунный купол произвольной формы, блокирующий спавн тьмы.", "Створює магічний рунний купол довільної форми, що блокує спавн темряви.", "Crea una cúpula rúnica mágica de forma personalizada que bloquea la aparición de la oscuridad."),
                    PieceTable = PieceTables.Hammer, 
                    Category = PieceCategories.Misc, 
                    Icon = RunestonePinSprite
                };
                
                // The first four materials are returned when the piece is deconstructed; the two
                // trophy requirements (Recover = false) are not.
                config.AddRequirement(new RequirementConfig { Item = "Stone", Amount = 45, Recover = true });
                config.AddRequirement(new RequirementConfig { Item = "Silver", Amount = 20, Recover = true });
                config.AddRequirement(new RequirementConfig { Item = "DragonTear", Amount = 1, Recover = true });
                config.AddRequirement(new RequirementConfig { Item = "Thunderstone", Amount = 1, Recover = true });
                config.AddRequirement(new RequirementConfig { Item = "TrophyCultist", Amount = 3, Recover = false });
                config.AddRequirement(new RequirementConfig { Item = "TrophyGoblinShaman", Amount = 1, Recover = false });
                
                var customPiece = new CustomPiece(prefab, false, config);
                PieceManager.Instance.AddPiece(customPiece);
                
                // Stored only after AddPiece succeeds; any exception above leaves it null and is
                // logged.
                AegisDomePrefab = prefab;
                Log.LogInfo("AegisDome_Runestone added to Hammer -> Misc.");
            }
            catch (Exception ex) { Log.LogError($"Registration error AegisDome: {ex}"); }
        }
    }
}

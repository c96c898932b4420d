// Stand-in for the Valheim game itself: the vanilla content (the Meadows runestone, creatures,
// effects, items, the Hammer's piece table, the army_eikthyr event), login (builds the world's
// objects and the HUD, the player at the last position; the first login of a game fires the
// prefabs-ready hook that Jötunn listens to), logout (destroys them: ZNet.OnDestroy runs and the
// scene unloads, the world's ZDOs stay) and quit (destroys everything, plug-ins too).
using System;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Game
{
    private static readonly Vector3 s_spawnPoint = new Vector3(0f, ZoneSystem.GroundHeight, 0f);
    private static bool s_contentBuilt;
    private static Vector3 s_playerPosition = s_spawnPoint;

    /// <summary>Called after each login with whether it is the game's first; mod libraries hook in here.</summary>
    internal static event Action<bool>? s_onLogin;
    internal static event Action? s_onQuit;

    public static bool IsLoggedIn => ZNet.instance != null;

    public static void Login()
    {
        if (IsLoggedIn) return;
        bool first = !s_contentBuilt;
        if (first)
        {
            ZDOMan.ResetWorld(Random.Shared.NextInt64(1L, 1000000000L));
            BuildVanillaContent();
            s_contentBuilt = true;
        }
        var main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        // Only a Greydwarf spawner is listed; Valheim's spawn system holds lists for many
        // creatures and biomes.
        main.AddComponent<SpawnSystem>().m_spawners.Add(new SpawnSystem.SpawnData { m_name = "Greydwarf", m_prefab = ZNetScene.FindPrefab("Greydwarf".GetStableHashCode()) });
        main.AddComponent<RandEventSystem>().m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "Eikthyr rallies the creatures of the forest", m_endMessage = "The creatures are calming down" });
        WorldGenerator.instance = new WorldGenerator();
        BuildHud();
        var player = new GameObject("Player");
        player.transform.position = s_playerPosition;
        player.AddComponent<Player>().m_name = "Player";
        s_onLogin?.Invoke(first);
        Engine.Frame();
    }

    public static void Logout()
    {
        if (!IsLoggedIn) return;
        if (Player.m_localPlayer != null) s_playerPosition = Player.m_localPlayer.transform.position;
        Engine.DestroyScene(false);
        WorldGenerator.instance = null;
        SceneManager.Unload("main");
    }

    /// <summary>Ends the game: everything is destroyed and the next login starts a new game.</summary>
    public static void Quit()
    {
        Logout();
        Engine.DestroyScene(true);
        s_contentBuilt = false;
        s_playerPosition = s_spawnPoint;
        ZNetScene.ClearPrefabs();
        ObjectDB.ClearItemPrefabs();
        Console.s_commands.Clear();
        // Saved strings are dropped on quit, unlike Unity, whose PlayerPrefs persist between runs.
        PlayerPrefs.s_strings.Clear();
        Localization.instance.SetLanguage("English");
        Input.EndFrame();
        s_onQuit?.Invoke();
    }

    /// <summary>Runs the game for that many seconds of 0.05 s frames.</summary>
    public static void Run(float seconds)
    {
        for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Engine.FrameSeconds)); i++)
        {
            Engine.Frame();
            Input.EndFrame();
        }
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(Engine.PrefabRoot.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static void BuildVanillaContent()
    {
        foreach (string item in new[] { "Stone", "Silver", "DragonTear", "Thunderstone", "Wood", "Hammer", "TrophyCultist", "TrophyGoblinShaman", "TrophyDraugr", "TrophyBoar" })
        {
            GameObject go = Prefab(item, typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = item;
            shared.m_itemType = item.StartsWith("Trophy") ? ItemDrop.ItemData.ItemType.Trophy : item == "Hammer" ? ItemDrop.ItemData.ItemType.Tool : ItemDrop.ItemData.ItemType.Material;
            ObjectDB.AddItemPrefab(go);
            ZNetScene.AddPrefab(go);
        }
        ZNetScene.AddPrefab(Prefab("_HammerPieceTable", typeof(PieceTable)));

        GameObject runestone = Prefab("Runestone_Meadows", typeof(ZNetView), typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider), typeof(RuneStone));
        var mesh = new Mesh { name = "runestone", vertices = new Vector3[24] };
        mesh.RecalculateBounds();
        runestone.GetComponent<MeshFilter>().sharedMesh = mesh;
        runestone.GetComponent<RuneStone>().m_text = "Here the first of the Forsaken fell to the Allfather's chosen.";
        ZNetScene.AddPrefab(runestone);

        Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, typeof(MonsterAI), "Wood");
        Creature("Skeleton", Character.Faction.Undead, 40f, typeof(MonsterAI), "Stone");
        Creature("Deer", Character.Faction.AnimalsVeg, 10f, typeof(AnimalAI), "Wood");
        Character eikthyr = Creature("Eikthyr", Character.Faction.Boss, 500f, typeof(MonsterAI), "TrophyBoar");
        eikthyr.m_boss = true;
        eikthyr.m_defeatSetGlobalKey = "defeated_eikthyr";

        foreach (string sfx in new[] { "sfx_malicious_ice_break", "sfx_charred_death", "sfx_oven_take" })
        {
            ZNetScene.AddPrefab(Prefab(sfx, typeof(AudioSource)));
        }
        ZNetScene.AddPrefab(Prefab("vfx_spawn_small", typeof(ParticleSystem)));
    }

    private static Character Creature(string name, Character.Faction faction, float health, Type ai, string drop)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Humanoid), ai, typeof(CharacterDrop));
        var character = go.GetComponent<Character>();
        character.m_name = name;
        character.m_faction = faction;
        character.m_health = health;
        // Each creature gets a single drop entry of one item; Valheim's creatures mostly drop
        // several items with chances, so a deer gives hide and meat, not wood, and Eikthyr gives
        // its trophy and hard antler, not a boar trophy.
        go.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = ObjectDB.FindItemPrefab(drop) });
        ZNetScene.AddPrefab(go);
        return character;
    }

    private static RectTransform UI(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 size, Vector2 position, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        foreach (Type t in components) go.AddComponent(t);
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>The HUD: message and console panels and the minimap with its two maps and icon rows.</summary>
    private static void BuildHud()
    {
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(MessageHud), typeof(Console));
        var root = (RectTransform)gui.transform;
        root.anchorMin = Vector2.zero;
        root.anchorMax = Vector2.one;
        root.sizeDelta = Vector2.zero;
        Vector2 stretchMin = Vector2.zero, stretchMax = Vector2.one, top = new Vector2(0.5f, 1f), bottom = new Vector2(0.5f, 0f), corner = Vector2.one;

        RectTransform map = UI("Minimap", root, stretchMin, stretchMax, Vector2.zero, Vector2.zero);
        RectTransform small = UI("small", map, corner, corner, new Vector2(256f, 256f), new Vector2(-148f, -148f));
        RectTransform smallImage = UI("map", small, stretchMin, stretchMax, Vector2.zero, Vector2.zero, typeof(RawImage));
        RectTransform large = UI("large", map, stretchMin, stretchMax, Vector2.zero, Vector2.zero);
        RectTransform largeImage = UI("map", large, stretchMin, stretchMax, Vector2.zero, Vector2.zero, typeof(RawImage));
        RectTransform pinRoot = UI("pin_root", largeImage, stretchMin, stretchMax, Vector2.zero, Vector2.zero);
        RectTransform biome = UI("biome", large, top, top, new Vector2(400f, 40f), new Vector2(0f, -40f), typeof(TextMeshProUGUI));
        RectTransform iconPanel = UI("IconPanel", large, bottom, bottom, new Vector2(420f, 70f), new Vector2(0f, 45f), typeof(Image));
        RectTransform icon0 = UI("Icon0", iconPanel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(52f, 52f), new Vector2(40f, 0f));
        RectTransform selected0 = UI("Selected", icon0, stretchMin, stretchMax, Vector2.zero, Vector2.zero, typeof(Image));
        RectTransform bossRow = UI("BossRow", large, bottom, bottom, new Vector2(140f, 70f), new Vector2(0f, 125f), typeof(Image));
        RectTransform iconBoss = UI("IconBoss", bossRow, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(52f, 52f), Vector2.zero);
        RectTransform selectedBoss = UI("Selected", iconBoss, stretchMin, stretchMax, Vector2.zero, Vector2.zero, typeof(Image));

        Minimap minimap = map.gameObject.AddComponent<Minimap>();
        minimap.m_smallRoot = small.gameObject;
        minimap.m_largeRoot = large.gameObject;
        minimap.m_mapImageSmall = smallImage.GetComponent<RawImage>();
        minimap.m_mapImageLarge = largeImage.GetComponent<RawImage>();
        minimap.m_pinRootLarge = pinRoot;
        minimap.m_biomeNameLarge = biome.GetComponent<TextMeshProUGUI>();
        minimap.m_selectedIcon0 = selected0.GetComponent<Image>();
        minimap.m_selectedIconBoss = selectedBoss.GetComponent<Image>();
        large.gameObject.SetActive(false);
    }
}

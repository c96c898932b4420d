// Stand-in for Valheim's world: pieces (Piece, PieceTable, WearNTear whose m_onDestroyed fires when
// broken), the lore RuneStone, the location and spawner components, the hover and interact
// interfaces, biomes by a plain ring rule of our own, flat ground at 30, SpawnSystem's natural spawn
// of a Greydwarf 10 m from the player every 10 s, random events, and the stable string hash.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// WearNTear.Break and ZNetScene.Destroy remove a piece together with its ZDO, whereas objects that
/// only leave the 150 m area keep their ZDO. RandEventSystem runs a clone of the started event, so
/// setting its m_pos leaves the entry in m_events unchanged.
/// </summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite? m_icon;
    public PieceCategory m_category;
    public bool m_groundPiece;
    public bool m_clipGround;
    public bool m_groundOnly;
    public Requirement[] m_resources = Array.Empty<Requirement>();

    public class Requirement
    {
        public ItemDrop? m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        HardWood
    }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public Action? m_onDestroyed;

    /// <summary>The piece breaks: listeners hear of it, then it leaves the world with its ZDO.</summary>
    internal void Break()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance?.Destroy(gameObject);
    }
}

/// <summary>The lore stone of the vanilla runestones.</summary>
public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Runestone";
    public string m_text = "";

    public string GetHoverText() => m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] Read";
    public string GetHoverName() => m_name;

    /// <summary>
    /// Shows the text as a centre message, where the game opens its text viewer instead.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        user.Message(MessageHud.MessageType.Center, m_text);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class SpawnArea : MonoBehaviour
{
}

public class CreatureSpawner : MonoBehaviour
{
}

public class RandomSpawn : MonoBehaviour
{
}

public class Location : MonoBehaviour
{
}

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the UTF-16 code units: the same number for the same string in every run.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261u;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.BiomeAt(point.x, point.z);
}

public class WorldGenerator
{
    public static WorldGenerator? instance;

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored. The ring rule never yields Ocean or Mountain,
    /// which the game's generator can return.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => BiomeAt(wx, wy);

    /// <summary>The far north and south first, then rings around the centre.</summary>
    internal static Heightmap.Biome BiomeAt(float x, float z)
    {
        if (z > 7000f) return Heightmap.Biome.DeepNorth;
        if (z < -7000f) return Heightmap.Biome.AshLands;
        float radius = MathF.Sqrt(x * x + z * z);
        if (radius > 5000f) return Heightmap.Biome.Mistlands;
        if (radius < 1000f) return Heightmap.Biome.Meadows;
        if (radius < 2000f) return Heightmap.Biome.BlackForest;
        return radius < 3000f ? Heightmap.Biome.Swamp : Heightmap.Biome.Plains;
    }
}

public class ZoneSystem : MonoBehaviour
{
    internal const float GroundHeight = 30f;
    public static ZoneSystem? instance;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    /// <summary>
    /// Returns true for every point, whereas the game's call can return false where it finds no
    /// ground.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = GroundHeight;
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    private const float SpawnInterval = 10f;
    private const float SpawnDistance = 10f;
    public List<SpawnData> m_spawners = new List<SpawnData>();
    private float m_timer;

    public class SpawnData
    {
        public string m_name = "";
        public GameObject? m_prefab;
        public int m_maxSpawned = 3;
    }

    private void Update()
    {
        m_timer += Time.deltaTime;
        if (m_timer < SpawnInterval - 0.001f || Player.m_localPlayer == null) return;
        m_timer = 0f;
        Vector3 center = Player.m_localPlayer.transform.position;
        foreach (SpawnData critter in m_spawners)
        {
            int near = Character.GetAllCharacters().FindAll(c => c != null && Utils.GetPrefabName(c.gameObject) == critter.m_prefab!.name && Vector3.Distance(c.transform.position, center) < 50f).Count;
            if (near < critter.m_maxSpawned) Spawn(critter, center + new Vector3(SpawnDistance, 0f, 0f), false);
        }
    }

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        UnityEngine.Object.Instantiate(critter.m_prefab!, spawnPoint, Quaternion.identity);
        System.Console.WriteLine($"[Spawn] {critter.m_name} at ({spawnPoint.x:F1}, {spawnPoint.z:F1})");
    }
}

public class RandomEvent
{
    public string m_name = "";
    public string m_startMessage = "";
    public string m_endMessage = "";
    public float m_duration = 60f;
    public Vector3 m_pos;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem? instance;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent? m_activeEvent;
    private float m_eventTime;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    private void Update()
    {
        if (m_activeEvent == null) return;
        m_eventTime += Time.deltaTime;
        if (m_eventTime >= m_activeEvent.m_duration) SetRandomEvent(null, m_activeEvent.m_pos);
    }

    /// <summary>Starts the event at pos, or ends the running one when ev is null.</summary>
    public void SetRandomEvent(RandomEvent? ev, Vector3 pos)
    {
        if (ev == null)
        {
            if (m_activeEvent != null)
            {
                System.Console.WriteLine($"[Event] {m_activeEvent.m_name} ended");
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, m_activeEvent.m_endMessage);
            }
            m_activeEvent = null;
            return;
        }
        m_activeEvent = ev.Clone();
        m_activeEvent.m_pos = pos;
        m_eventTime = 0f;
        System.Console.WriteLine($"[Event] {ev.m_name} started at ({pos.x:F1}, {pos.z:F1})");
        MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, ev.m_startMessage);
    }
}

// Stand-in for Valheim's characters and items: Character (faction, boss flag, tamed, health, Heal
// printing "[Heal] name +amount"), Humanoid, Player (placing pieces), the AI kinds, CharacterDrop,
// SEMan and StatusEffect, Inventory, ItemDrop and ObjectDB (items and status effects).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        Undead,
        Demon,
        MountainMonsters,
        SeaMonsters,
        PlainsMonsters,
        Boss,
        MistlandsMonsters,
        AshlandsMonsters
    }

    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";
    public Faction m_faction;
    public bool m_boss;
    public bool m_tamed;
    public float m_health = 100f;
    public string m_defeatSetGlobalKey = "";
    [NonSerialized] internal float m_currentHealth;
    [NonSerialized] private SEMan? m_seman;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_currentHealth = m_health;
        m_seman = new SEMan(this);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_currentHealth <= 0f;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public Faction GetFaction() => m_faction;
    public float GetMaxHealth() => m_health;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public SEMan GetSEMan() => m_seman!;

    public void Heal(float hp, bool showText = true)
    {
        m_currentHealth = Mathf.Min(m_currentHealth + hp, m_health);
        // The heal is always printed to the console and showText is ignored; Valheim shows
        // floating heal text only when showText is set.
        System.Console.WriteLine($"[Heal] {Utils.GetPrefabName(gameObject)} +{hp:0}");
    }

    /// <summary>Only the player sees messages.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null)
    {
    }
}

public class Humanoid : Character
{
    [NonSerialized] private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player? m_localPlayer;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public override bool IsPlayer() => true;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite? icon = null)
    {
        MessageHud.instance?.ShowMessage(type, msg);
    }

    /// <summary>Builds the chosen piece prefab at pos.</summary>
    internal void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        // No resources are checked or taken and doAttack is ignored; Valheim's placement consumes
        // the piece's resources.
        UnityEngine.Object.Instantiate(piece.gameObject, pos, rot);
    }
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
}

public class AnimalAI : BaseAI
{
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();

    public class Drop
    {
        public GameObject? m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite? m_icon;
    public string m_tooltip = "";
    public float m_ttl;

    public virtual bool CanAdd(Character character) => true;

    internal int NameHash() => name.GetStableHashCode();
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    internal IReadOnlyList<StatusEffect> GetStatusEffects() => m_statusEffects;

    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Exists(se => se.NameHash() == nameHash);

    public StatusEffect? AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect? existing = m_statusEffects.Find(se => se.NameHash() == statusEffect.NameHash());
        if (existing != null) return existing;
        if (!statusEffect.CanAdd(m_character)) return null;
        // The given object itself is stored and resetTime, itemLevel, skillLevel and variant go
        // unused; Valheim adds a set-up clone and resets an existing effect's time when asked.
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public StatusEffect? AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int variant = -1)
    {
        StatusEffect? effect = ObjectDB.instance?.GetStatusEffect(nameHash);
        return effect != null ? AddStatusEffect(effect, resetTime, itemLevel, skillLevel, variant) : null;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject? m_dropPrefab;

        public enum ItemType
        {
            None,
            Material,
            Trophy,
            Tool
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    internal IReadOnlyList<ItemDrop.ItemData> GetAllItems() => m_inventory;

    internal void AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData? stack = m_inventory.Find(i => i.m_dropPrefab == prefab);
        if (stack == null)
        {
            ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
            stack = new ItemDrop.ItemData { m_shared = template.m_shared, m_stack = 0, m_dropPrefab = prefab };
            m_inventory.Add(stack);
        }
        // Each prefab keeps one stack with no size limit, grid slot or weight, unlike Valheim's
        // inventory.
        stack.m_stack += amount;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB? instance;
    /// <summary>The game's item prefabs, built with the vanilla content.</summary>
    private static readonly List<GameObject> s_itemPrefabs = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    internal static void AddItemPrefab(GameObject prefab) => s_itemPrefabs.Add(prefab);

    internal static void ClearItemPrefabs() => s_itemPrefabs.Clear();

    internal static GameObject? FindItemPrefab(string name) => s_itemPrefabs.Find(p => p.name == name);

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        instance = null;
    }

    public StatusEffect? GetStatusEffect(int nameHash) => m_StatusEffects.Find(se => se.NameHash() == nameHash);
}

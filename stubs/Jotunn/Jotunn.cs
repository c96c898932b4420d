// Stand-in for the Jötunn mod library: its managers (prefabs, pieces, status effects, console
// commands), the entities and configs that the plug-in hands them, and the table and category
// names. Pieces go into the game's prefabs and its Hammer piece table; commands into its console.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        internal readonly List<RequirementConfig> m_requirements = new List<RequirementConfig>();

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string PieceTable { get; set; } = "";
        public string Category { get; set; } = "";
        public Sprite? Icon { get; set; }

        public void AddRequirement(RequirementConfig requirementConfig) => m_requirements.Add(requirementConfig);
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
    }

    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jötunn, true makes the piece's mock references resolve
        /// to the real vanilla objects.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal PieceConfig Config { get; }
    }

    public class CustomStatusEffect
    {
        /// <summary>
        /// fixReference is ignored here too, where Jötunn would resolve the effect's mock
        /// references.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public StatusEffect StatusEffect { get; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// <summary>Fires at the first login of a game, once the vanilla prefabs exist.</summary>
        public static event Action? OnVanillaPrefabsAvailable;

        static PrefabManager()
        {
            Game.s_onLogin += first =>
            {
                if (first) OnVanillaPrefabsAvailable?.Invoke();
            };
            Game.s_onQuit += () => OnVanillaPrefabsAvailable = null;
        }

        public GameObject? GetPrefab(string name)
        {
            GameObject? prefab = ZNetScene.FindPrefab(name.GetStableHashCode());
            return prefab != null ? prefab : ObjectDB.FindItemPrefab(name);
        }

        /// <summary>An inactive copy of a vanilla prefab under a new name, to build a custom one from.</summary>
        public GameObject? CreateClonedPrefab(string name, string baseName)
        {
            GameObject? source = GetPrefab(baseName);
            if (source == null) return null;
            GameObject clone = Engine.Clone(source, Engine.PrefabRoot.transform, null, null);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>Fills the piece from its config and puts it into the game's prefabs and its piece table.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            Piece piece = customPiece.Piece;
            PieceConfig config = customPiece.Config;
            GameObject? table = PrefabManager.Instance.GetPrefab("_" + config.PieceTable + "PieceTable");
            // The table must already exist and the category must name a vanilla PieceCategory, or
            // the piece is refused with false; Jötunn holds pieces until the piece tables load and
            // creates custom categories from unknown names.
            if (piece == null || table == null || !Enum.TryParse(config.Category, out Piece.PieceCategory category)) return false;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_icon = config.Icon;
            piece.m_category = category;
            piece.m_resources = config.m_requirements.ConvertAll(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.FindItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
            ZNetScene.AddPrefab(customPiece.PiecePrefab);
            table.GetComponent<PieceTable>().m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class ItemManager
    {
        private readonly List<CustomStatusEffect> m_statusEffects = new List<CustomStatusEffect>();

        public static ItemManager Instance { get; } = new ItemManager();

        static ItemManager()
        {
            Game.s_onLogin += first => Instance.AddToObjectDB();
            Game.s_onQuit += () => Instance.m_statusEffects.Clear();
        }

        /// <summary>The effect goes into ObjectDB now if it exists, and again at every login.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            m_statusEffects.Add(customStatusEffect);
            AddToObjectDB();
            return true;
        }

        private void AddToObjectDB()
        {
            if (ObjectDB.instance == null) return;
            foreach (CustomStatusEffect custom in m_statusEffects)
            {
                if (!ObjectDB.instance.m_StatusEffects.Contains(custom.StatusEffect)) ObjectDB.instance.m_StatusEffects.Add(custom.StatusEffect);
            }
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) => global::Console.s_commands[cmd.Name] = cmd.Run;
    }
}

/*
 * Defines the AegisDome status effect and creates a single shared instance of it. Init builds that
 * instance once and registers it with Jotunn's ItemManager, and CanAdd limits the effect to
 * players.
 */
using BepInEx;
using HarmonyLib;
using System;
using UnityEngine;

namespace AegisDome
{
    public class SE_AegisDome : StatusEffect
    {
        public const string EffectName = "SE_AegisDome";
        /// <summary>
        /// Stable hash of the effect name, for lookups by hash.
        /// </summary>
        public static readonly int EffectHash = EffectName.GetStableHashCode();

        public static SE_AegisDome Instance { get; private set; }

        public static void Init()
        {
            // Repeated calls return early, so only one instance is ever created and registered.
            if (Instance != null) return;

            Instance = ScriptableObject.CreateInstance<SE_AegisDome>();
            Instance.name = EffectName;
            Instance.m_name = "AegisDome";
            Instance.m_icon = AegisDomePlugin.RunestonePinSprite;
            Instance.m_tooltip = AegisDomePlugin.T("Rune dome protection: blocks the appearance and spawning of enemies.", "Защита рунного купола: блокирует появление и спавн врагов.", "Захист рунного купола: блокує появу та спавн ворогів.", "Protección de la cúpula rúnica: bloquea la aparición y el engendro de enemigos.");
            // A time-to-live of zero; the effect is given no fixed duration.
            Instance.m_ttl = 0f;

            try
            {
                Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(Instance, false));
            }
            catch (Exception ex)
            {
                AegisDomePlugin.Log.LogWarning($"[AegisDome] ItemManager AddStatusEffect: {ex.Message}");
            }
        }

        public override bool CanAdd(Character character) => character is Player;
    }
}

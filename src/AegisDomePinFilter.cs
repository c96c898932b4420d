/*
 * Shows or hides AegisDome minimap pins as a group. It reaches the game's private minimap pin list
 * and dirty flag through Harmony reflection. ToggleVisibility flips a shared static flag, marks
 * the minimap for a pin refresh and then calls ApplyVisibility. ApplyVisibility walks every pin
 * and uses IsAegisDomePin to choose which ones to blank or restore.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AegisDome
{
    public static class AegisDomePinFilter
    {
        /// <summary>
        /// Minimap fields read through reflection; "!" only silences nullable warnings, and each
        /// use still checks the field for null.
        /// </summary>
        private static readonly System.Reflection.FieldInfo s_pinUpdateRequiredField = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired")!;
        private static readonly System.Reflection.FieldInfo s_pinsField = AccessTools.Field(typeof(Minimap), "m_pins")!;
        /// <summary>
        /// Shared flag that ApplyVisibility reads; it starts visible and changes only through
        /// ToggleVisibility.
        /// </summary>
        public static bool IsVisible { get; private set; } = true;

        /// <summary>
        /// A pin matches if it uses the runestone sprite or if its name contains "AegisDome" in any
        /// case. Hiding blanks the name, so after that only the icon check can find the pin again.
        /// </summary>
        public static bool IsAegisDomePin(Minimap.PinData pin)
        {
            if (pin == null) return false;
            if (pin.m_icon == AegisDomePlugin.RunestonePinSprite) return true;
            if (!string.IsNullOrEmpty(pin.m_name) && pin.m_name.IndexOf("AegisDome", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        public static void ToggleVisibility()
        {
            IsVisible = !IsVisible;

            if (Minimap.instance != null && s_pinUpdateRequiredField != null)
            {
                // Raises the minimap's pin-update flag so it rebuilds its pin UI along with the
                // changes made below.
                s_pinUpdateRequiredField.SetValue(Minimap.instance, true);
            }

            ApplyVisibility();
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, IsVisible ? AegisDomePlugin.T("AegisDome pins are shown", "Метки AegisDome отображаются", "Мітки AegisDome відображаються", "Marcadores de AegisDome visibles") : AegisDomePlugin.T("AegisDome pins are hidden", "Метки AegisDome скрыты", "Мітки AegisDome приховані", "Marcadores de AegisDome ocultos"), 0, null);
        }

        /// <summary>
        /// Hides or shows every AegisDome pin to match IsVisible.
        /// </summary>
        public static void ApplyVisibility()
        {
            if (Minimap.instance != null && s_pinsField != null)
            {
                var pinsList = s_pinsField.GetValue(Minimap.instance) as List<Minimap.PinData>;
                if (pinsList != null)
                {
                    foreach (var pin in pinsList)
                    {
                        if (IsAegisDomePin(pin))
                        {
                            // Each write is guarded so that it happens only when the value
                            // differs, which keeps repeated calls from changing anything after the
                            // first.
                            if (!IsVisible)
                            {
                                if (pin.m_name != "") pin.m_name = "";
                                if (pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf) pin.m_uiElement.gameObject.SetActive(false);
                                if (pin.m_NamePinData != null)
                                {
                                    if (pin.m_NamePinData.PinNameGameObject != null && pin.m_NamePinData.PinNameGameObject.activeSelf) pin.m_NamePinData.PinNameGameObject.SetActive(false);
                                    TMP_Text? txt = pin.m_NamePinData.PinNameText;
                                    if (txt != null)
                                    {
                                        if (txt.text != "") txt.text = "";
                                        if (txt.enabled) txt.enabled = false;
                                    }
                                }
                            }
                            else
                            {
                                // Restoring always writes the literal "AegisDome" as the pin name
                                // and label text, whatever the pin was called before it was
                                // hidden.
                                if (pin.m_name != "AegisDome") pin.m_name = "AegisDome";
                                if (pin.m_uiElement != null && !pin.m_uiElement.gameObject.activeSelf) pin.m_uiElement.gameObject.SetActive(true);
                                if (pin.m_NamePinData != null)
                                {
                                    if (pin.m_NamePinData.PinNameGameObject != null && !pin.m_NamePinData.PinNameGameObject.activeSelf) pin.m_NamePinData.PinNameGameObject.SetActive(true);
                                    TMP_Text? txt = pin.m_NamePinData.PinNameText;
                                    if (txt != null)
                                    {
                                        if (txt.text != "AegisDome") txt.text = "AegisDome";
                                        if (!txt.enabled) txt.enabled = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}

/*
 * Chooses one of four hard-coded strings from the game's selected language. The language name is
 * cached and read again at most once every two seconds of unscaled time. Matching uses substrings,
 * so English and native spellings both work, and anything else falls back to English.
 */
using System;
using UnityEngine;

namespace AegisDome
{
    public static class LocalizationHelper
    {
        private static string? s_cachedLang = null;
        /// <summary>
        /// Starts at -10 so that the first call always refreshes, whatever the value of
        /// Time.unscaledTime.
        /// </summary>
        private static float s_lastLangCheck = -10f;

        public static string GetCurrentLanguage()
        {
            if (Time.unscaledTime - s_lastLangCheck > 2f)
            {
                s_lastLangCheck = Time.unscaledTime;
                // Before the game's Localization exists, it falls back to the "language"
                // PlayerPrefs key, with English as the default.
                s_cachedLang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : PlayerPrefs.GetString("language", "English");
            }
            return s_cachedLang ?? "English";
        }

        public static string T(string english, string russian, string ukrainian, string spanish)
        {
            string lang = GetCurrentLanguage();
            if (string.IsNullOrEmpty(lang)) return english;

            // Checked in order Russian, Ukrainian, Spanish, and the first substring match wins.
            if (lang.IndexOf("Russian", StringComparison.OrdinalIgnoreCase) >= 0 || lang.IndexOf("Рус", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return russian;
            }
            if (lang.IndexOf("Ukrainian", StringComparison.OrdinalIgnoreCase) >= 0 || lang.IndexOf("Укр", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return ukrainian;
            }
            if (lang.IndexOf("Spanish", StringComparison.OrdinalIgnoreCase) >= 0 || lang.IndexOf("Español", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return spanish;
            }

            return english;
        }
    }
}

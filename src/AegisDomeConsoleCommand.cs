/*
 * Handles the AegisDome console command, which reads its arguments and then changes stone fuel
 * mode or visual-effect state through SafeZoneManager and AegisDomePlugin. Run skips a leading
 * "AegisDome" token if the arguments still contain the command name, then picks a branch on the
 * subcommand. Each branch parses an optional on/off word and calls into SafeZoneManager. It
 * reports the result through PrintMessage, which writes to both the console and the top-left HUD.
 * Missing or unknown input prints Help or a usage line and changes nothing.
 */
using System;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace AegisDome
{
    public class AegisDomeConsoleCommand : ConsoleCommand
    {
        public override string Name => "AegisDome";
        public override string Help => "AegisDome commands:\n" +
                                       "  AegisDome nocost near <false|true> - Toggle infinite fuel on nearest stone (false = infinite)\n" +
                                       "  AegisDome nocost all <false|true>  - Toggle infinite fuel on all stones (false = infinite)\n" +
                                       "  AegisDome visualEffect <false|true> - Disable/enable visual effects and despawn VFX";

        /// <summary>
        /// Entry point for the command; args holds the console tokens, and any of them past the
        /// ones read here are ignored.
        /// </summary>
        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                PrintMessage(Help);
                return;
            }

            // Handles both calling styles: for "AegisDome nocost all", args[0] may be "AegisDome",
            // which moves startIndex to 1, so the subcommand is read from args[1] either way.
            int startIndex = 0;
            if (args[0].Equals("AegisDome", StringComparison.OrdinalIgnoreCase))
            {
                startIndex = 1;
            }

            if (args.Length <= startIndex)
            {
                PrintMessage(Help);
                return;
            }

            string subcommand = args[startIndex].ToLowerInvariant();
            // "cost" is accepted as an alias and takes exactly the same path as "nocost"; the word
            // does not invert the meaning.
            if (subcommand == "nocost" || subcommand == "cost")
            {
                if (args.Length <= startIndex + 1)
                {
                    PrintMessage("Usage: AegisDome nocost <near|all> [false|true]");
                    return;
                }

                string scope = args[startIndex + 1].ToLowerInvariant();
                // The on/off word is optional; a missing word becomes an empty string and falls
                // through both checks below.
                string boolStr = args.Length > startIndex + 2 ? args[startIndex + 2].ToLowerInvariant() : "";

                // The word is inverted on purpose to match Help: "true/on/1" turns infinite fuel
                // off and "false/off/0" turns it on. A missing or unrecognised word leaves the
                // default, so "nocost all" alone enables infinite fuel.
                bool enableInfinite = true;
                if (boolStr == "true" || boolStr == "on" || boolStr == "1")
                {
                    enableInfinite = false;
                }
                else if (boolStr == "false" || boolStr == "off" || boolStr == "0")
                {
                    enableInfinite = true;
                }

                Player? localPlayer = Player.m_localPlayer;
                // With no local player the position is zero, but only the "all" scope can reach
                // SafeZoneManager in that case, and it takes no position.
                Vector3 playerPos = localPlayer != null ? localPlayer.transform.position : Vector3.zero;

                if (scope == "near")
                {
                    if (localPlayer == null)
                    {
                        PrintMessage("[AegisDome] Player not found.");
                        return;
                    }

                    // Returns false when no stone is found near the player; only then is the "not
                    // found" message shown.
                    bool applied = SafeZoneManager.SetNoCostNear(playerPos, enableInfinite);
                    if (applied)
                    {
                        string modeName = enableInfinite
                            ? AegisDomePlugin.T("AegisDome: Infinite fuel ENABLED (∞) for nearest stone.", "AegisDome: Бесконечное топливо ВКЛЮЧЕНО (∞) для ближайшего камня.", "AegisDome: Безкінечне паливо ВКЛЮЧЕНО (∞) для найближчого каменю.", "AegisDome: Combustible infinito ACTIVADO (∞) para la piedra cercana.")
                            : AegisDomePlugin.T("AegisDome: Infinite fuel DISABLED for nearest stone.", "AegisDome: Бесконечное топливо ВЫКЛЮЧЕНО для ближайшего камня.", "AegisDome: Безкінечне паливо ВИМКНЕНО для найближчого каменю.", "AegisDome: Combustible infinito DESACTIVADO para la piedra cercana.");
                        PrintMessage(modeName);
                    }
                    else
                    {
                        PrintMessage(AegisDomePlugin.T("[AegisDome] No runestones found nearby.", "[AegisDome] Рунный камень поблизости не найден.", "[AegisDome] Рунний камінь поблизу не знайдено.", "[AegisDome] No se encontró ninguna piedra rúnica cerca."));
                    }
                }
                else if (scope == "all")
                {
                    // Works without a player; the count returned by SafeZoneManager is put into
                    // the message as is.
                    int changedCount = SafeZoneManager.SetNoCostAll(enableInfinite);
                    string modeName = enableInfinite
                        ? AegisDomePlugin.T($"AegisDome: Infinite fuel ENABLED (∞) for all stones ({changedCount}).", $"AegisDome: Бесконечное топливо ВКЛЮЧЕНО (∞) для всех камней ({changedCount}).", $"AegisDome: Безкінечне паливо ВКЛЮЧЕНО (∞) для всіх каменів ({changedCount}).", $"AegisDome: Combustible infinito ACTIVADO (∞) para todas las piedras ({changedCount}).")
                        : AegisDomePlugin.T($"AegisDome: Infinite fuel DISABLED for all stones ({changedCount}).", $"AegisDome: Бесконечное топливо ВЫКЛЮЧЕНО для всех камней ({changedCount}).", $"AegisDome: Безкінечне паливо ВИМКНЕНО для всіх каменів ({changedCount}).", $"AegisDome: Combustible infinito DESACTIVADO para todas las piedras ({changedCount}).");
                    PrintMessage(modeName);
                }
                else
                {
                    PrintMessage("Usage: AegisDome nocost <near|all> [false|true]");
                }
            }
            else if (subcommand == "visualeffect" || subcommand == "visualeffects" || subcommand == "visual")
            {
                string boolStr = args.Length > startIndex + 1 ? args[startIndex + 1].ToLowerInvariant() : "";
                // With no argument, or with one it doesn't recognise, the command toggles the
                // current state instead of setting it.
                bool targetValue = !AegisDomePlugin.VisualEffectsEnabled;
                if (boolStr == "false" || boolStr == "off" || boolStr == "0")
                {
                    targetValue = false;
                }
                else if (boolStr == "true" || boolStr == "on" || boolStr == "1")
                {
                    targetValue = true;
                }

                // The flag is set before UpdateAllVisualEffects runs so that the refresh reads the
                // new value.
                AegisDomePlugin.VisualEffectsEnabled = targetValue;
                SafeZoneManager.UpdateAllVisualEffects();

                string message = targetValue
                    ? AegisDomePlugin.T("AegisDome: Visual effects ENABLED.", "AegisDome: Визуальные эффекты ВКЛЮЧЕНЫ.", "AegisDome: Візуальні ефекти ВКЛЮЧЕНО.", "AegisDome: Efectos visuales ACTIVADOS.")
                    : AegisDomePlugin.T("AegisDome: Visual effects DISABLED.", "AegisDome: Визуальные эффекты ОТКЛЮЧЕНЫ.", "AegisDome: Візуальні ефекти ВИМКНЕНО.", "AegisDome: Efectos visuales DESACTIVADOS.");
                PrintMessage(message);
            }
            else
            {
                PrintMessage(Help);
            }
        }

        /// <summary>
        /// Prints only when the console exists, and shows the HUD message only when a local player
        /// exists; with neither, the message is dropped.
        /// </summary>
        private static void PrintMessage(string msg)
        {
            if (Console.instance != null)
            {
                Console.instance.Print(msg);
            }
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
        }
    }
}

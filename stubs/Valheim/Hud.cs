// Stand-in for Valheim's HUD, console, localization and input: MessageHud and Character.Message
// print "[HUD Center] ..." / "[HUD TopLeft] ...", Console.Print prints "[Console] ..." and the
// console runs `spawn`, `event` and Jötunn's commands; Localization keeps the chosen language and
// fills in key names; ZInput reads the keys and pointer that the host sets for one frame.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud? instance;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite? icon = null)
    {
        foreach (string line in Host.Plain(text).Split('\n'))
        {
            System.Console.WriteLine($"[HUD {type}] {line}");
        }
    }
}

public class Console : MonoBehaviour
{
    public static Console? instance;
    /// <summary>Commands that mods register, by name.</summary>
    internal static readonly Dictionary<string, Action<string[]>> s_commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    public void Print(string text)
    {
        foreach (string line in Host.Plain(text).Split('\n'))
        {
            System.Console.WriteLine($"[Console] {line}");
        }
    }

    /// <summary>A typed console line: `spawn PREFAB [N]`, `event NAME`, or a registered command.</summary>
    internal void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] args = words[1..];
        Player? player = Player.m_localPlayer;
        if (words[0] == "spawn" && args.Length > 0 && player != null)
        {
            GameObject? prefab = ZNetScene.instance?.GetPrefab(args[0]);
            if (prefab == null)
            {
                Print("Missing object " + args[0]);
                return;
            }
            int count = args.Length > 1 && int.TryParse(args[1], out int n) ? n : 1;
            Vector3 at = player.transform.position + new Vector3(0f, 0f, 2f);
            for (int i = 0; i < count; i++) UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            Print($"Spawning object {args[0]}");
        }
        else if (words[0] == "event" && args.Length > 0 && player != null && RandEventSystem.instance != null)
        {
            RandomEvent? ev = RandEventSystem.instance.m_events.Find(e => e.m_name == args[0]);
            if (ev == null) Print("Random event not found: " + args[0]);
            else RandEventSystem.instance.SetRandomEvent(ev, player.transform.position);
        }
        else if (s_commands.TryGetValue(words[0], out Action<string[]>? command))
        {
            command(args);
        }
        else
        {
            Print("Unknown command: " + words[0]);
        }
    }
}

public class Localization
{
    public static readonly Localization instance = new Localization();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    internal void SetLanguage(string language)
    {
        m_language = language;
        PlayerPrefs.SetString("language", language);
    }

    /// <summary>Replaces $KEY_ tokens with the key bound to that button.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$KEY_(\w+)", m => ZInput.KeyName(m.Groups[1].Value));
}

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E },
        { "Map", KeyCode.M }
    };

    public static Vector3 pointerPosition => Input.mousePosition;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    internal static string KeyName(string button) => s_buttons.TryGetValue(button, out KeyCode key) ? key.ToString() : button;
}

// The host: a player's actions in the stand-in game as typed commands, one a line (see
// shared/STANDINS.md), and the views that print what the game shows (status, world, screen, pins,
// hover). It knows nothing of any plug-in; anything it does not know is typed into the console.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Host
{
    private const float HoverRange = 5f;
    private const float WorldRange = 200f;

    /// <summary>Reads commands until the input ends or says quit.</summary>
    public static void Run(TextReader input)
    {
        string? line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            System.Console.WriteLine("> " + line);
            if (line == "quit") return;
            Execute(line);
        }
    }

    /// <summary>Text as the player reads it: rich-text tags taken out.</summary>
    internal static string Plain(string text) => Regex.Replace(text ?? "", "</?(b|i|u|s|color|size|alpha|align|mark)(=[^>]*)?>", "");

    private static string At(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1})", p.x, p.z);

    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>One command, then one frame of the game (wait runs as many as it asks for).</summary>
    public static void Execute(string line)
    {
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = w[0].ToLowerInvariant();
        if (cmd == "login")
        {
            Game.Login();
            return;
        }
        if (cmd == "lang" && w.Length > 1)
        {
            Localization.instance.SetLanguage(w[1]);
            return;
        }
        Player? player = Player.m_localPlayer;
        if (!Game.IsLoggedIn || player == null)
        {
            System.Console.WriteLine("Not in a world: type login.");
            return;
        }
        float seconds = Engine.FrameSeconds;
        try
        {
            switch (cmd)
            {
                case "logout": Game.Logout(); return;
                case "walk": player.transform.position = new Vector3(Number(w[1]), ZoneSystem.GroundHeight, Number(w[2])); break;
                case "build": Build(player, w[1], new Vector3(Number(w[2]), ZoneSystem.GroundHeight, Number(w[3]))); break;
                case "pieces": Pieces(); break;
                case "hover": Hover(player); break;
                case "use": (Hovered(player) as Interactable)?.Interact(player, false, false); break;
                case "give": Give(player, w[1], w.Length > 2 ? int.Parse(w[2]) : 1); break;
                case "useitem": UseItem(player, w[1]); break;
                case "destroy": Hovered(player)?.GetComponent<WearNTear>()?.Break(); break;
                case "key": Input.s_keysDown.Add(Enum.Parse<KeyCode>(w[1], true)); break;
                case "click": Click(0, Number(w[1]), Number(w[2])); break;
                case "rclick": Click(1, Number(w[1]), Number(w[2])); break;
                case "press": Press(w[1]); break;
                case "wait": seconds = Number(w[1]); break;
                case "status": Status(player); break;
                case "world": World(player); break;
                case "screen": Screen(); break;
                case "pins": Pins(); break;
                default: Console.instance?.TryRunCommand(line); break;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException or FormatException or ArgumentException)
        {
            System.Console.WriteLine($"Cannot do '{line}': {e.Message}");
        }
        Game.Run(seconds);
    }

    private static List<GameObject> Hammer() => ZNetScene.FindPrefab("_HammerPieceTable".GetStableHashCode())!.GetComponent<PieceTable>().m_pieces;

    private static void Build(Player player, string pieceName, Vector3 at)
    {
        GameObject? piece = Hammer().Find(p => p.name == pieceName);
        if (piece == null) System.Console.WriteLine($"The Hammer has no piece {pieceName}.");
        else player.PlacePiece(piece.GetComponent<Piece>(), at, Quaternion.identity, true);
    }

    private static void Pieces()
    {
        foreach (IGrouping<Piece.PieceCategory, Piece> category in Hammer().Select(p => p.GetComponent<Piece>()).GroupBy(p => p.m_category))
        {
            System.Console.WriteLine($"Hammer -> {category.Key}:");
            foreach (Piece piece in category)
            {
                string needs = string.Join(", ", piece.m_resources.Select(r => $"{(r.m_resItem != null ? r.m_resItem.name : "?")} {r.m_amount}"));
                System.Console.WriteLine($"  {piece.name} \"{piece.m_name}\": {needs}");
            }
        }
    }

    /// <summary>The nearest hoverable object within reach of the player.</summary>
    private static MonoBehaviour? Hovered(Player player)
    {
        Vector3 at = player.transform.position;
        // Hover is the nearest Hoverable within 5 units of the player's position, with no look
        // direction or line of sight; Valheim finds the hovered object by a raycast from the
        // camera.
        return UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .Where(mb => mb is Hoverable && Vector3.Distance(mb.transform.position, at) <= HoverRange)
            .OrderBy(mb => Vector3.Distance(mb.transform.position, at))
            .FirstOrDefault();
    }

    private static void Hover(Player player)
    {
        if (Hovered(player) is not Hoverable hoverable)
        {
            System.Console.WriteLine("Nothing to hover.");
            return;
        }
        System.Console.WriteLine("[Hover] " + Plain(hoverable.GetHoverName()));
        foreach (string line in Plain(Localization.instance.Localize(hoverable.GetHoverText())).Split('\n'))
        {
            System.Console.WriteLine("  " + line);
        }
    }

    private static void Give(Player player, string item, int amount)
    {
        GameObject? prefab = ObjectDB.FindItemPrefab(item);
        if (prefab == null) System.Console.WriteLine($"No item {item}.");
        else player.GetInventory().AddItem(prefab, amount);
    }

    private static void UseItem(Player player, string itemName)
    {
        ItemDrop.ItemData? item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == itemName);
        MonoBehaviour? target = Hovered(player);
        if (item == null) System.Console.WriteLine($"You have no {itemName}.");
        else if (target is not Interactable interactable) System.Console.WriteLine("Nothing to use it on.");
        else if (!interactable.UseItem(player, item)) player.Message(MessageHud.MessageType.Center, $"You can't use {itemName} on {((Hoverable)target).GetHoverName()}");
    }

    /// <summary>Puts the pointer where the world point shows on the open large map and clicks.</summary>
    private static void Click(int button, float x, float z)
    {
        Minimap? map = Minimap.instance;
        if (map == null || map.m_mode != Minimap.MapMode.Large)
        {
            System.Console.WriteLine("The large map is not open.");
            return;
        }
        Vector2 m = map.MapPoint(new Vector3(x, 0f, z));
        Rect uv = map.m_mapImageLarge.uvRect;
        Rect screen = map.m_mapImageLarge.rectTransform.ScreenRect();
        var pointer = new Vector2(screen.x + (m.x - uv.x) / uv.width * screen.width, screen.y + (m.y - uv.y) / uv.height * screen.height);
        if (!screen.Contains(pointer))
        {
            System.Console.WriteLine($"{At(new Vector3(x, 0f, z))} is not on the visible map.");
            return;
        }
        Input.mousePosition = pointer;
        Input.s_mouseDown[button] = true;
    }

    private static void Press(string name)
    {
        GameObject? target = Engine.s_objects.FirstOrDefault(go => go.name == name && go.activeInHierarchy);
        if (target == null)
        {
            System.Console.WriteLine($"No active UI element {name}.");
            return;
        }
        // Every click handler on the first active object of that name is called directly, with no
        // raycast; in Unity a click goes to the topmost raycast target under the pointer.
        foreach (IPointerClickHandler handler in target.GetComponents<IPointerClickHandler>())
        {
            handler.OnPointerClick(new PointerEventData());
        }
    }

    private static void Status(Player player)
    {
        System.Console.WriteLine($"Player at {At(player.transform.position)}, health {player.m_currentHealth:0}/{player.GetMaxHealth():0}");
        System.Console.WriteLine("Status effects: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(se => se.name)));
        System.Console.WriteLine("Inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab!.name} x{i.m_stack}")));
    }

    private static void World(Player player)
    {
        Vector3 center = player.transform.position;
        foreach (GameObject go in Engine.s_objects.ToArray())
        {
            if (go.transform.parent != null || go.transform is RectTransform || !go.activeInHierarchy || go.GetComponent<Player>() != null) continue;
            var parts = new List<string>();
            Vector3 at = go.transform.position;
            if (go.GetComponent<Character>() is Character c)
            {
                parts.Add($"creature {c.m_faction}{(c.IsBoss() ? " boss" : "")}{(c.IsTamed() ? " tamed" : "")}, health {c.m_currentHealth:0}/{c.GetMaxHealth():0}");
            }
            if (go.GetComponent<Piece>() != null) parts.Add("piece");
            foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null) continue;
                parts.Add($"mesh {filter.sharedMesh.vertexCount} vertices");
                // A mesh counts as near when any part of its bounds is.
                Mesh mesh = filter.sharedMesh;
                Vector3 o = filter.transform.position;
                at = new Vector3(o.x + Mathf.Clamp(center.x - o.x, mesh.m_boundsMin.x, mesh.m_boundsMax.x), 0f, o.z + Mathf.Clamp(center.z - o.z, mesh.m_boundsMin.z, mesh.m_boundsMax.z));
            }
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is not ParticleSystemRenderer) parts.Add("renderer " + (r.enabled ? "on" : "off"));
            }
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>())
            {
                parts.Add("particles " + (ps.isPlaying ? "playing" : ps.isPaused ? "paused" : "stopped"));
            }
            if (parts.Count > 0 && Vector2.Distance(new Vector2(at.x, at.z), new Vector2(center.x, center.z)) <= WorldRange)
            {
                System.Console.WriteLine($"{go.name} at {At(go.transform.position)}: {string.Join(", ", parts)}");
            }
        }
    }

    private static void Screen()
    {
        Minimap? map = Minimap.instance;
        System.Console.WriteLine("Map: " + (map != null ? map.m_mode.ToString() : "none"));
        foreach (GameObject go in Engine.s_objects.ToArray())
        {
            if (go.transform is RectTransform && go.transform.parent == null) Describe(go.transform, "");
        }
    }

    private static void Describe(Transform t, string path)
    {
        if (!t.gameObject.activeInHierarchy) return;
        path = path.Length == 0 ? t.name : path + "/" + t.name;
        foreach (Graphic g in t.GetComponents<Graphic>())
        {
            if (!g.enabled) continue;
            if (g is TMP_Text text) System.Console.WriteLine($"  {path}: \"{Plain(text.text).Replace("\n", " | ")}\"");
            else System.Console.WriteLine($"  {path} ({g.GetType().Name}): {g.m_triangleCount} triangles");
        }
        foreach (Transform child in t.m_children.ToArray()) Describe(child, path);
    }

    private static void Pins()
    {
        Minimap? map = Minimap.instance;
        if (map == null || map.Pins.Count == 0)
        {
            System.Console.WriteLine("No pins.");
            return;
        }
        foreach (Minimap.PinData pin in map.Pins)
        {
            string icon = pin.m_icon != null ? $"{pin.m_icon.texture.width}x{pin.m_icon.texture.height}" : "none";
            bool shown = pin.m_uiElement != null && pin.m_uiElement.gameObject.activeSelf;
            System.Console.WriteLine($"Pin \"{pin.m_name}\" at {At(pin.m_pos)}, icon {icon}, {(shown ? "shown" : "hidden")}");
        }
    }
}

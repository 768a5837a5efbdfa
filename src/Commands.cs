/*
 * Adds the "goodtidings" console command and its two subcommands: "visit" starts a visit (host or
 * cheats only) and explains why none started, and "found" rebuilds and prints the trader stock
 * report. The same file holds Cuts, which makes cached copies of materials with their textures
 * recoloured by a Tint, overlaid with a debug colour grid, or given transparent rectangles. Copies
 * are keyed by suit, grid, cuts and tint, and Clear destroys them all with their textures.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GoodTidings;

internal static class Commands
{
    /// Terminal's registry of commands by name (lower case)
    private static readonly AccessTools.FieldRef<Dictionary<string, Terminal.ConsoleCommand>> TerminalCommands =
        AccessTools.StaticFieldRefAccess<Dictionary<string, Terminal.ConsoleCommand>>(
            AccessTools.Field(typeof(Terminal), "commands"));

    private const string Command = "goodtidings";
    private const string Usage =
        "goodtidings visit [trader|bountiful|muninn|dverger|skald] | goodtidings found";

    internal static void Register()
    {
        // Not a cheat command, so anyone can run it; the visit subcommand checks permission
        // itself.
        new Terminal.ConsoleCommand(Command,
            "Good Tidings: goodtidings visit [trader|bountiful|muninn|dverger|skald] | goodtidings found", args =>
        {
            Run(args.Context, args.Args);
        }, isCheat: false);
    }

    internal static void Unregister()
    {
        TerminalCommands.Invoke().Remove(Command);
    }

    private static void Run(Terminal t, string[] a)
    {
        // a[0] is the command name; a missing or unknown subcommand falls through to the usage
        // text.
        var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
        var player = Player.m_localPlayer;
        switch (sub)
        {
            case "visit":
            {
                // Visits spawn for everyone, so only the host or a cheater starts one
                if (ZNet.instance == null || (!ZNet.instance.IsServer() && !Console.instance.IsCheatsEnabled()))
                { t.AddString("Host or devcommands only."); return; }
                // visit <id> makes that one happen; a plain visit is the world's choice
                var only = a.Length > 2 ? a[2].ToLowerInvariant() : null;
                // An unknown id is rejected with the list of every visit id.
                if (only != null && !Visits.All.Any(v => v.Id == only))
                { t.AddString($"No visit called {only}: {string.Join(", ", Visits.All.Select(v => v.Id))}."); return; }
                // Only when TryStart fails does the chain below look for a reason; the first
                // matching one is printed, the base value check first. For example "visit skald"
                // with a skald playing and base value 5 prints the skald message.
                if (Visits.TryStart(only)) t.AddString("Visit started.");
                else if (player != null && player.GetBaseValue() < 3)
                    t.AddString($"Not at a base here (base value {player.GetBaseValue()}, visits need 3): go home first.");
                else if (TraderVisitor.Count > 0 && (only == null || only == "trader")) t.AddString("Dagny is still here: one at a time.");
                else if (MuninnVisitor.Count > 0 && (only == null || only == "muninn")) t.AddString("Muninn is still here (he leaves a few seconds after an answer): try again in a moment.");
                else if (SkaldVisitor.Count > 0 && (only == null || only == "skald")) t.AddString("The skald is still playing here.");
                else if (DvergerVisitor.Count > 0 && (only == null || only == "dverger")) t.AddString("The wounded Dvergr is still here.");
                else if (BountifulSeason.Running && (only == null || only == "bountiful")) t.AddString("A bountiful season is already going on.");
                else if (only != null && !Visits.All.First(v => v.Id == only).Enabled) t.AddString($"{only} is switched off in the settings.");
                else t.AddString("No visit could start here (no open ground near the base?).");
                return;
            }
            case "found":
            {
                // Rebuilt first so the report shows the current stock file and settings.
                Stock.Rebuild();
                var dug = Stock.FoundNow();
                t.AddString($"Stock file: {StockFile.FilePath}{(Plugin.Synced.TextFromServer(StockFile.SyncKey) ? " (the server's applies)" : "")}; " +
                            $"{StockFile.Adds.Count} added, {StockFile.Removed.Count} removed, " +
                            $"finding other mods' items {(StockFile.FindOtherMods ? "on" : "off")}.");
                t.AddString("Always: " + string.Join(", ", Stock.AlwaysNames()));
                t.AddString(dug.Count == 0 ? "No other mods' items found." : $"{dug.Count} other mods' items found:");
                foreach (var f in dug)
                    t.AddString($"  {f.Item} ({Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(f.Item)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "?")}): " +
                                $"{f.Slot} of the {Stock.LandNames[f.Land]}, {f.Stack} for {f.Price}, {f.From}");
                return;
            }
            default:
                t.AddString(Usage);
                return;
        }
    }
}

/// Coloured and cut copies of suit materials, made once per suit, grid and tint
internal static class Cuts
{
    /// Rectangles of each suit's texture that are cut out (made transparent)
    internal static readonly Dictionary<string, List<RectInt>> BySuit = new();

    /// One copy per suit, grid, cuts and tint
    private static readonly Dictionary<string, Material> Made = new();

    /// Cells per side of a coloured grid laid over the texture; 0 for none
    internal static int Grid;

    /// A copy of the material, with its suit's cut-out bits taken out and the rest coloured
    internal static Material MaterialFor(Material source, string suit, Tint tint = null)
    {
        // A suit with no cut list leaves cuts null.
        BySuit.TryGetValue(suit, out var cuts);
        // With no grid, cuts or tint the source itself is returned and nothing is copied or
        // cached.
        if (Grid == 0 && (cuts == null || cuts.Count == 0) && tint == null) return source;
        // The tint's ToString is part of the key, so tints with equal fields share one copy.
        var key = $"{suit}|{Grid}|{string.Join(";", cuts ?? new List<RectInt>())}|{tint}";
        // The Unity bool check makes a destroyed cached copy be rebuilt.
        if (Made.TryGetValue(key, out var made) && made) return made;
        // The texture is copied through the GPU because a source texture may not be readable from
        // the CPU.
        var from = Readable(source.mainTexture);
        if (from == null) return source;
        var pixels = from.GetPixels32();
        int width = from.width, height = from.height;
        // Tint goes first, then the grid, then the suit's cuts. Within the tint, Cut rectangles
        // become transparent, Keep rectangles stay as they are, Black ones turn to grey at 30%
        // brightness, and the rest become grey or take the tint's hue.
        if (tint != null)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    var at = new Vector2Int(x, y);
                    var pixel = pixels[y * width + x];
                    if (tint.Cut.Exists(r => r.Contains(at)))
                    {
                        pixels[y * width + x].a = 0;
                        continue;
                    }
                    if (tint.Keep.Exists(r => r.Contains(at))) continue;
                    Color.RGBToHSV(pixel, out _, out var sat, out var bright);
                    // Brightness is scaled by Value and clamped: brightness 0.5 at Value 1.4 gives
                    // 0.7; saturation is raised to at least the tint's.
                    var rgb = tint.Black.Exists(r => r.Contains(at)) ? Color.HSVToRGB(0f, 0f, bright * 0.3f)
                            : tint.Grey ? Color.HSVToRGB(0f, 0f, Mathf.Clamp01(bright * tint.Value))
                            : Color.HSVToRGB(tint.Hue, Mathf.Max(sat, tint.Saturation), Mathf.Clamp01(bright * tint.Value));
                    pixels[y * width + x] = new Color32((byte)(rgb.r * 255), (byte)(rgb.g * 255), (byte)(rgb.b * 255),
                        pixel.a);
                }
        if (Grid > 0)
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Integer maths picks the cell: Grid 4 on 256×256 puts pixel (200, 70) at row
                    // 1, column 3, index 7, which is black; the index wraps after 16 colours.
                    var col = GridColours[(y * Grid / height * Grid + x * Grid / width) % GridColours.Length];
                    // Each pixel is taken 75% of the way toward its cell's colour, keeping its
                    // alpha.
                    var c = Color.Lerp(pixels[y * width + x], col, 0.75f);
                    pixels[y * width + x] = new Color32((byte)(c.r * 255), (byte)(c.g * 255), (byte)(c.b * 255),
                        pixels[y * width + x].a);
                }
        if (cuts != null)
            foreach (var r in cuts)
                for (var y = Mathf.Max(0, r.yMin); y < Mathf.Min(height, r.yMax); y++)
                    for (var x = Mathf.Max(0, r.xMin); x < Mathf.Min(width, r.xMax); x++)
                        pixels[y * width + x].a = 0;
        from.SetPixels32(pixels);
        from.Apply();
        // The copy keeps the source material's settings with only the name and texture changed.
        return Made[key] = new Material(source) { name = source.name + "_goodtidings", mainTexture = from };
    }

    /// Destroys every copy made, with its texture
    internal static void Clear()
    {
        foreach (var m in Made.Values)
            if (m)
            {
                // Each texture was made by Readable for this copy alone, so it goes with the
                // material.
                Object.Destroy(m.mainTexture);
                Object.Destroy(m);
            }
        Made.Clear();
    }

    internal static Texture2D Readable(Texture source)
    {
        if (source == null) return null;
        // An sRGB temporary of the source's size; it is released again below.
        var tmp = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        Graphics.Blit(source, tmp);
        // The active render texture is swapped so ReadPixels reads the temporary, then restored.
        var prev = RenderTexture.active;
        RenderTexture.active = tmp;
        var copy = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
        // The copy keeps the source's filtering and wrapping
        copy.filterMode = source.filterMode;
        copy.wrapMode = source.wrapMode;
        copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        copy.Apply();
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(tmp);
        return copy;
    }

    /// How to colour a texture: hue, saturation and brightness, and the rectangles kept, blackened or cut out
    internal sealed class Tint
    {
        /// <summary>
        /// Value starts at 1, leaving brightness unchanged unless set.
        /// </summary>
        public float Hue, Saturation, Value = 1f;
        /// Greys instead of colouring
        public bool Grey;
        public List<RectInt> Keep = new(), Black = new(), Cut = new();
        public override string ToString() =>
            $"{Hue:0.00},{Saturation:0.00},{Value:0.00},{Grey},{string.Join("/", Keep)},{string.Join("/", Black)},{string.Join("/", Cut)}";
    }

    /// The colours of the grid's cells, in turn
    internal static readonly Color[] GridColours =
    {
        Color.red, Color.green, Color.blue, Color.yellow, Color.cyan, Color.magenta, Color.white, Color.black,
        new(1f, 0.5f, 0f), new(0.5f, 0f, 1f), new(1f, 0.6f, 0.8f), new(0.45f, 0.25f, 0.1f), Color.grey,
        new(0.6f, 1f, 0.2f), new(0f, 0f, 0.4f), new(0f, 0.5f, 0.5f),
    };
}

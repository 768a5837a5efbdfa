using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Dagny's stock is a `.stock.json` file in `BepInEx/config`.
/// It adds things to her lists ("add": item, slot, land, stack, price) and takes
/// others off ("remove": prefab name), and says whether she is to find the stock other mods'
/// items have ("findOtherMods": true, on by default). Her built-in lists are in the mod's code,
/// so a broken edit of this file falls back to them; the file is looked at again whenever it
/// changes, and the server's copy is everyone's on a server.
/// </summary>
internal static class StockFile
{
    internal sealed class Add { public string Item; public string Slot; public int Land; public int Stack; public int Price; }
    internal static List<Add> Adds = new List<Add>();
    internal static HashSet<string> Removed = new HashSet<string>();
    internal static bool FindOtherMods = true;  // the mod finds the stock other mods' items have

    internal const string SyncKey = "Stock";
    internal static string FilePath => Path.Combine(Paths.ConfigPath, Plugin.Guid + ".stock.json");

    private const string Example =
        "{\r\n" +
        "  \"_help\": [\r\n" +
        "    \"Dagny's stock. Her built-in lists are in the mod; this file changes them. Other mods' items (things gathered or dropped in a land,\",\r\n" +
        "    \"meads fermented from known things) are found by themselves while findOtherMods is true: this file is for fine-tuning.\",\r\n" +
        "    \"add: an item (its prefab name) into a land's goods, meads or rares, or into the lines she always has (slot always).\",\r\n" +
        "    \"  land: 0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North (number or name);\",\r\n" +
        "    \"  she sells a land's things once its boss is beaten (Meadows from the start). stack: how many in one buy; price: coins for it.\",\r\n" +
        "    \"remove: prefab names she should never sell (built-in, added or found).\",\r\n" +
        "    \"On a server, the server's file applies to everyone. Changes apply as soon as the file is saved. Names the game doesn't have are skipped.\",\r\n" +
        "    \"For example: \\\"add\\\": [ { \\\"item\\\": \\\"Resin\\\", \\\"slot\\\": \\\"goods\\\", \\\"land\\\": \\\"Meadows\\\", \\\"stack\\\": 10, \\\"price\\\": 20 } ],\",\r\n" +
        "    \"\\\"remove\\\": [ \\\"FishingRod\\\", \\\"modder_oil_ember\\\" ]. `goodtidings found` in the console lists the other mods' items she found.\"\r\n" +
        "  ],\r\n" +
        "  \"findOtherMods\": true,\r\n" +
        "  \"add\": [\r\n" +
        "  ],\r\n" +
        "  \"remove\": [\r\n" +
        "  ]\r\n" +
        "}\r\n";

    internal static string OwnText()
    {
        try
        {
            // A first run writes the example as a template. On any failure, "" comes back, and Use
            // reads that as the built-in stock with findOtherMods on.
            if (!File.Exists(FilePath)) File.WriteAllText(FilePath, Example);
            return File.ReadAllText(FilePath);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not read " + FilePath + ": " + e.Message); return ""; }
    }

    internal static void Use(string text)
    {
        var adds = new List<Add>();
        var removed = new HashSet<string>();
        var findOtherMods = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                var j = JObject.Parse(text);
                // A missing or null value leaves finding on.
                findOtherMods = (bool?)j["findOtherMods"] ?? true;
                foreach (var t in (j["remove"] as JArray) ?? new JArray())
                {
                    var item = (string)t;
                    // Null and empty names are skipped.
                    if (item is { Length: > 0 }) removed.Add(item);
                }
                foreach (var t in (j["add"] as JArray) ?? new JArray())
                {
                    var item = (string)t["item"];
                    // The slot defaults to goods, and case is ignored.
                    var slot = ((string)t["slot"] ?? "goods").ToLowerInvariant();
                    if (string.IsNullOrEmpty(item)) continue;
                    if (slot != "goods" && slot != "meads" && slot != "rares" && slot != "always")
                    {
                        Plugin.Log.LogWarning("Stock file: \"" + slot + "\" isn't a slot (goods, meads, rares or always)");
                        continue;
                    }
                    var land = LandOf(t["land"]);
                    // Only the always slot may go without a land. Its -1 is stored as 0.
                    if (land < 0 && slot != "always")
                    {
                        Plugin.Log.LogWarning("Stock file: " + item + " has no land she knows");
                        continue;
                    }
                    // Stack and price are at least 1, and default to 1 and 100. A price of 0
                    // becomes 1.
                    adds.Add(new Add { Item = item, Slot = slot, Land = Math.Max(0, land), Stack = Math.Max(1, (int?)t["stack"] ?? 1), Price = Math.Max(1, (int?)t["price"] ?? 100) });
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("The stock file has a mistake (" + e.Message + "): using the built-in stock only"); adds.Clear(); removed.Clear(); }
        // New collections are built aside and swapped in together only after parsing, so Rebuild
        // never sees half a file.
        Adds = adds;
        Removed = removed;
        FindOtherMods = findOtherMods;
        Stock.Rebuild();
    }

    /// <summary>A land by its number (0-7, the order she learns them) or its name, spaces aside.</summary>
    private static int LandOf(JToken t)
    {
        if (t == null) return -1;
        if (t.Type == JTokenType.Integer)
        {
            var i = (int)t;
            // Out-of-range numbers give -1, as unknown names do.
            return i < 0 || i >= Stock.LandNames.Length ? -1 : i;
        }
        // Spaces and case are ignored, so "blackforest" matches "Black Forest".
        var name = ((string)t ?? "").Replace(" ", "").ToLowerInvariant();
        for (var i = 0; i < Stock.LandNames.Length; i++)
            if (Stock.LandNames[i].Replace(" ", "").ToLowerInvariant() == name) return i;
        return -1;
    }

    private static FileSystemWatcher _watcher;
    private static volatile bool _changed;
    private static float _changedAt;

    /// <summary>Notes when the file is saved; Tick passes the change on once the saving has settled.</summary>
    internal static void Watch()
    {
        try
        {
            _watcher = new FileSystemWatcher(Paths.ConfigPath, Path.GetFileName(FilePath))
            {
                // FileName too, so a save that writes a new file or renames one over it is seen.
                NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName
            };
            // Watcher events arrive off the main thread. They only set a volatile flag, and Tick
            // does the work.
            _watcher.Changed += (_, _) => _changed = true;
            _watcher.Created += (_, _) => _changed = true;
            _watcher.Renamed += (_, _) => _changed = true;
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Could not watch the stock file: " + e.Message); }
    }

    internal static void Tick()
    {
        if (!_changed) return;
        // A zero _changedAt means the change has not been stamped yet. The first Tick stamps it
        // and waits.
        if (_changedAt <= 0f) { _changedAt = Time.unscaledTime; return; }
        if (Time.unscaledTime - _changedAt < 1f) return;  // one save can say several things
        // Further events within that second fold into this one pass.
        _changed = false;
        _changedAt = 0f;
        // The change is passed on through the synced text, not applied here.
        Plugin.Synced.TextChanged(SyncKey);
    }

    internal static void Unwatch()
    {
        _watcher?.Dispose();
        _watcher = null;
    }
}

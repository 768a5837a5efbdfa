using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Dagny finds the stock that other mods' items have: materials and food that are gathered or
/// dropped in a land, and any mead that is fermented from a thing she knows. The game's own items
/// and this mod's own are left out.
/// </summary>
internal static class StockDiscovery
{
    internal sealed class Found
    {
        public string Item;
        public string Slot;    // "goods", "meads"
        public string From;    // where it was found
        public int Land;
        public int Stack;
        public int Price;
    }

    private static HashSet<string> _vanilla;

    /// <summary>
    /// The game's own items, and nothing else: taken before any other mod's Awake patch adds its own.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class ObjectDB_Awake
    {
        /// <summary>
        /// Runs ahead of other mods' prefixes on Awake: if one of them added items first, those
        /// items would land in the set and be treated as the game's own.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ObjectDB __instance)
        {
            // The first snapshot is kept for good, so a later Awake, with modded items already in
            // the list, cannot widen it.
            if (_vanilla != null) return;
            _vanilla = new HashSet<string>(__instance.m_items.Where(i => i != null).Select(i => i.name));
        }
    }

    /// <summary>Vanilla items are told by name, or else by `$item_`, the game's own tokens.</summary>
    private static bool IsVanilla(GameObject item)
    {
        // Until the snapshot exists, the `$item_` name token decides, so an item from another mod
        // that uses such a token counts as vanilla here.
        if (_vanilla != null) return _vanilla.Contains(item.name);
        return (item.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "").StartsWith("$item_");
    }

    private static readonly FieldInfo LiveSpawners = AccessTools.Field(typeof(SpawnSystem), "m_instances");

    internal static List<Found> Find(System.Func<int, string, (int, int)> usual, System.Func<string, int> knownLand)
    {
        var found = new List<Found>();
        var odb = ObjectDB.instance;
        var scene = ZNetScene.instance;
        var zones = ZoneSystem.instance;
        if (odb == null || scene == null || zones == null) return found;

        // item -> (the lowest land it comes from, for the log). Learned from what is in the world.
        var land = new Dictionary<string, (int Land, string From)>();
        // Ingredients not seen in the world fall back to knownLand; a negative land means unknown.
        int landOf(Piece.Requirement q) => land.TryGetValue(q.m_resItem.name, out var l) ? l.Land : knownLand(q.m_resItem.name);

        void learn(GameObject item, Heightmap.Biome biome, string from, int atLeast = 0)
        {
            if (item == null) return;
            var l = LandOf(biome);
            if (l < 0) return;
            // A global key can raise the land. Seen in Meadows (0) from a spawn whose key is at
            // index 3 of LandKeys, the drop is learned as land 3.
            l = System.Math.Max(l, atLeast);
            // the lowest land it is seen on
            if (!land.TryGetValue(item.name, out var b) || l < b.Land) land[item.name] = (l, from);
        }

        // what grows already knows where it is
        foreach (var veg in zones.m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null) continue;
            foreach (var drop in Drops(veg.m_prefab)) learn(drop, veg.m_biome, "gathered");
        }

        // what creatures drop: the spawn lists of the zone controller and of every live spawn system
        var lists = new List<SpawnSystemList>();
        var main = scene.GetPrefab("_ZoneCtrl")?.GetComponent<SpawnSystem>();
        if (main != null && main.m_spawnLists != null) lists.AddRange(main.m_spawnLists);
        // The spawner list is a static field, so it is read with a null target. If the field or
        // list is missing, only the zone controller's lists are used.
        foreach (var live in LiveSpawners?.GetValue(null) as List<SpawnSystem> ?? new List<SpawnSystem>())
            if (live != null && live.m_spawnLists != null) lists.AddRange(live.m_spawnLists);

        // The same list can come from both the controller and a live spawn system. Distinct keeps
        // each list to one pass.
        foreach (var list in lists.Where(l => l != null).Distinct())
        foreach (var s in list.m_spawners ?? new List<SpawnSystem.SpawnData>())
        {
            if (s == null || !s.m_enabled || s.m_prefab == null) continue;
            if (!string.IsNullOrEmpty(s.m_requiredPersistentEvent)) continue;  // only during an event
            // Spawns listed for more than five biomes, or for any biome (counted as 32), say
            // nothing of one land.
            if (BiomeCount(s.m_biome) > 5) continue;  // not a spawn of one land
            var character = s.m_prefab.GetComponent<Character>();
            var drops = s.m_prefab.GetComponent<CharacterDrop>();
            if (character == null || drops == null) continue;
            if (character.IsBoss()) continue;
            foreach (var d in drops.m_drops) learn(d.m_prefab, s.m_biome, "dropped by " + s.m_prefab.name, KeyLand(s.m_requiredGlobalKey));
        }

        // goods: other mods' materials and food whose land is known
        foreach (var go in odb.m_items)
        {
            var item = go ? go.GetComponent<ItemDrop>() : null;
            if (item == null || IsVanilla(go) || go.name.StartsWith("goodtidings")) continue;
            var shared = item.m_itemData.m_shared;
            var wanted = shared.m_itemType == ItemDrop.ItemData.ItemType.Material ||
                         (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0);
            if (!wanted) continue;
            // Items whose land was never learned are not sold.
            if (!land.TryGetValue(go.name, out var b)) continue;
            var (stack, price) = usual(b.Land, "goods");
            // The stack never exceeds the item's own max stack and is never below 1. If usual
            // gives 50 and max stack is 20, the stack is 20.
            found.Add(new Found { Item = go.name, Slot = "goods", Land = b.Land, From = b.From, Stack = Mathf.Min(stack, Mathf.Max(1, shared.m_maxStackSize)), Price = price });
        }

        // drinks: every Fermenter conversion of another mod, learned from the bench's own list
        foreach (var go in scene.m_prefabs)
        {
            var fermenter = go ? go.GetComponent<Fermenter>() : null;
            if (fermenter == null) continue;
            foreach (var conversion in fermenter.m_conversion)
            {
                if (conversion.m_to == null || conversion.m_from == null || IsVanilla(conversion.m_to.gameObject)) continue;
                // The recipe that makes the fermenter's input gives the ingredients to judge the
                // mead by.
                var recipe = odb.m_recipes.FirstOrDefault(r => r && r.m_item == conversion.m_from);
                if (recipe == null || recipe.m_resources == null) continue;
                // the mead belongs to the highest land among the ingredients she knows
                var atLeast = recipe.m_resources.Select(q => q.m_resItem ? landOf(q) : -1).DefaultIfEmpty(-1).Max();
                if (atLeast < 0) continue;
                var (stack, price) = usual(atLeast, "meads");
                found.Add(new Found { Item = conversion.m_to.name, Slot = "meads", Land = atLeast, From = "fermented from " + conversion.m_from.name, Stack = stack, Price = price });
            }
        }

        return found;
    }

    /// <summary>What a Valheim object gives out: Pickable, or a rock or tree's drop table.</summary>
    private static IEnumerable<GameObject> Drops(GameObject prefab)
    {
        var pick = prefab.GetComponent<Pickable>();
        if (pick && pick.m_itemPrefab) yield return pick.m_itemPrefab;
        foreach (var table in new[] { prefab.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed,
                                      prefab.GetComponent<MineRock>()?.m_dropItems,
                                      prefab.GetComponent<MineRock5>()?.m_dropItems,
                                      prefab.GetComponent<TreeBase>()?.m_dropWhenDestroyed })
            if (table?.m_drops != null)
                foreach (var d in table.m_drops)
                    if (d.m_item) yield return d.m_item;
    }

    private static int BiomeCount(Heightmap.Biome biomes)
    {
        int n = 0;
        // `b &= b - 1` clears the lowest set bit, so the loop runs once per biome named. For
        // 0b1010 it runs twice.
        for (var b = (int)biomes; b != 0; b &= b - 1) n++;
        // 32 sends a negative mask past the greater-than-five filter in Find.
        return (int)biomes < 0 ? 32 : n;  // negatives mean "any biome"
    }

    private static int KeyLand(string key)
    {
        // No key, or a key not in LandKeys, raises nothing.
        if (string.IsNullOrEmpty(key)) return 0;
        var keys = Stock.LandKeys;
        // A key's index in LandKeys is the land it stands for.
        for (var i = 0; i < keys.Length; i++)
            if (keys[i] == key) return i;
        return 0;
    }

    private static int LandOf(Heightmap.Biome biome)
    {
        // the lowest land among the biomes it names
        var rank = new (Heightmap.Biome Biome, int Land)[]
        {
            (Heightmap.Biome.Meadows, 0), (Heightmap.Biome.BlackForest, 1), (Heightmap.Biome.Swamp, 2),
            (Heightmap.Biome.Mountain, 3), (Heightmap.Biome.Ocean, 3), (Heightmap.Biome.Plains, 4),
            (Heightmap.Biome.Mistlands, 5), (Heightmap.Biome.AshLands, 6), (Heightmap.Biome.DeepNorth, 7)
        };
        var best = -1;
        foreach (var (b, l) in rank)
            if ((biome & b) != 0 && (best < 0 || l < best)) best = l;
        return best;
    }
}

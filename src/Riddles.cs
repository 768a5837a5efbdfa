using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

// Questions the Muninn asks, built from what the player has learned: how to make something, which
// monster drops which material, which workbench makes an item, which trophy a boss leaves, and
// where a plant grows.
internal static class Riddles
{
    /// <summary>
    /// Reads the player's private m_knownStations. Only its keys are used below, compared against a
    /// crafting station's m_name.
    /// </summary>
    private static readonly AccessTools.FieldRef<Player, Dictionary<string, int>> KnownStations =
        AccessTools.FieldRefAccess<Player, Dictionary<string, int>>("m_knownStations");

    // Global key, boss name, trophy prefab.
    private static readonly (string key, string boss, string item)[] Bosses =
    {
        ("defeated_eikthyr", "$enemy_eikthyr", "TrophyEikthyr"),
        ("defeated_gdking", "$enemy_gdking", "TrophyTheElder"),
        ("defeated_bonemass", "$enemy_bonemass", "TrophyBonemass"),
        ("defeated_dragon", "$enemy_dragon", "TrophyDragonQueen"),
        ("defeated_goblinking", "$enemy_goblinking", "TrophyGoblinKing"),
        ("defeated_queen", "$enemy_seekerqueen", "TrophySeekerQueen"),
        ("defeated_fader", "$enemy_fader", "TrophyFader"),
    };

    // The lands a riddle may name.
    private static readonly Heightmap.Biome[] Lands =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.AshLands, Heightmap.Biome.BlackForest,
        Heightmap.Biome.Mistlands, Heightmap.Biome.Mountain, Heightmap.Biome.Ocean,
        Heightmap.Biome.Plains, Heightmap.Biome.Swamp,
    };

    // Buildable riddles, shuffled and tried until one fits what you know.
    internal static Riddle Make(Player p, System.Random rnd)
    {
        // Each generator is drawn at random and removed, so each is tried at most once per call.
        // The result is null only when all five give nothing.
        var generators = new List<System.Func<Player, System.Random, Riddle>>
        {
            Craft, Drop, Station, Boss,
            Grows,
        };
        while (generators.Count > 0)
        {
            var g = generators[rnd.Next(generators.Count)];
            generators.Remove(g);
            Riddle r = null;
            try
            {
                r = g(p, rnd);
            }
            catch (System.Exception e)
            {
                // A generator that throws counts as one with no riddle, and the loop goes on to
                // the next.
                Plugin.Debug("A riddle failed: " + e.Message);
            }
            if (r != null)
            {
                return r;
            }
        }
        return null;
    }

    private static string L(string s)
    {
        return Localization.instance.Localize(s);
    }

    // A name that could really be a name, and not a token the language file has not been given.
    private static bool Named(string localized)
    {
        return !string.IsNullOrEmpty(localized) && !localized.StartsWith("[");
    }

    private static string List(List<string> things)
    {
        if (things.Count >= 2)
        {
            // For example, ["A", "B", "C"] gives "A, B", then the localized joining word, then
            // "C". One item comes back as itself and an empty list as "".
            return string.Join(", ", things.Take(things.Count - 1)) + L("$goodtidings_riddle_and") + things.Last();
        }
        return string.Join("", things);
    }

    // The wrong answers and the right one, put in a random order. Null if there are not enough
    // wrong answers.
    private static Riddle Build(string text, string right, IEnumerable<string> wrongs, System.Random rnd)
    {
        if (!Named(right))
        {
            return null;
        }
        // Wrong answers are compared as localized text. Any that reads the same as the right
        // answer is dropped, and duplicates collapse to one.
        List<string> wrong = wrongs.Where(x => x != right && Named(x)).Distinct()
            .OrderBy(_ => rnd.Next()).Take(Lore.Choices() - 1).ToList();
        // Two wrong answers at the least, so a riddle always offers three or more choices.
        if (wrong.Count < 2)
        {
            return null;
        }
        // The right answer is never among the wrong ones, so after the shuffle IndexOf finds its
        // one place.
        List<string> answers = new List<string>(new[] { right }.Concat(wrong)).OrderBy(_ => rnd.Next()).ToList();
        return new Riddle
        {
            Text = text,
            Answers = answers.ToArray(),
            Correct = answers.IndexOf(right),
        };
    }

    private static IEnumerable<Recipe> KnownRecipes(Player p)
    {
        // The Unity truth tests skip recipes and items that are missing or destroyed. Recipes with
        // no materials are left out, because Craft names the materials.
        return ObjectDB.instance.m_recipes.Where(r =>
            r && r.m_enabled && r.m_item && r.m_resources != null && r.m_resources.Length > 0 &&
            p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name));
    }

    // A recipe you know, asked from its materials and its workbench.
    private static Riddle Craft(Player p, System.Random rnd)
    {
        // Only recipes whose every material you know.
        var craftable = KnownRecipes(p).Where(r => r.m_resources.Length >= 2 && r.m_resources.Length <= 3 &&
            r.m_resources.All(q => q.m_resItem && p.IsMaterialKnown(q.m_resItem.m_itemData.m_shared.m_name))).ToList();
        // With fewer than three such recipes there are too few answers to choose from.
        if (craftable.Count < 3)
        {
            return null;
        }
        var pick = craftable[rnd.Next(craftable.Count)];
        string materials = List(pick.m_resources.Select(q => L(q.m_resItem.m_itemData.m_shared.m_name)).ToList());
        string station = pick.m_craftingStation ? L("$goodtidings_riddle_at").Replace("$1", L(pick.m_craftingStation.m_name)) : L("$goodtidings_riddle_byhand");
        string right = L(pick.m_item.m_itemData.m_shared.m_name);
        // Prefer answers made at the same kind of table, but any known answer does.
        var atSame = craftable.Where(r => r.m_craftingStation == pick.m_craftingStation)
            .Select(r => L(r.m_item.m_itemData.m_shared.m_name)).ToList();
        // The same-table answers are used only when there are at least three distinct names.
        // Otherwise every craftable recipe is a candidate.
        var wrongs = atSame.Distinct().Count() >= 3 ? atSame : craftable.Select(r => L(r.m_item.m_itemData.m_shared.m_name)).ToList();
        return Build(
            L("$goodtidings_riddle_craft").Replace("$1", materials).Replace("$2", station),
            right,
            wrongs,
            rnd);
    }

    // A material you know that only one monster drops.
    private static Riddle Drop(Player p, System.Random rnd)
    {
        // Material to the monsters that drop it, each monster's drop table read from the prefabs.
        var sources = new Dictionary<string, HashSet<string>>();
        var monsters = new HashSet<string>();
        foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
        {
            if (!prefab)
            {
                continue;
            }
            Character c = prefab.GetComponent<Character>();
            CharacterDrop d = prefab.GetComponent<CharacterDrop>();
            // Players and bosses are skipped, as are characters whose name is not a $ token.
            if (!c || !d || c is Player || c.IsBoss() || string.IsNullOrEmpty(c.m_name) || !c.m_name.StartsWith("$"))
            {
                continue;
            }
            // Monsters are keyed by their localized name, so two prefabs that show the same name
            // count as one.
            string who = L(c.m_name);
            bool drops = false;
            foreach (CharacterDrop.Drop drop in d.m_drops)
            {
                ItemDrop item = drop.m_prefab ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                if (!item)
                {
                    continue;
                }
                string mat = item.m_itemData.m_shared.m_name;
                if (!p.IsMaterialKnown(mat))
                {
                    continue;
                }
                drops = true;
                if (!sources.TryGetValue(mat, out var by))
                {
                    sources[mat] = by = new HashSet<string>();
                }
                by.Add(who);
            }
            // Only monsters that drop something you know become wrong answers.
            if (drops)
            {
                monsters.Add(who);
            }
        }
        // Coins are left out.
        var rare = sources.Where(kv => kv.Value.Count == 1 && !kv.Key.Contains("coin")).ToList();
        // The coin test matches the item's name token and is case sensitive. Three monsters are
        // needed so that Build can get two wrong ones.
        if (rare.Count == 0 || monsters.Count < 3)
        {
            return null;
        }
        var pick = rare[rnd.Next(rare.Count)];
        string monster = pick.Value.First();
        return Build(L("$goodtidings_riddle_drop").Replace("$1", L(pick.Key)), monster, monsters, rnd);
    }

    // The workbench that makes an item you know, among the workbenches you know.
    private static Riddle Station(Player p, System.Random rnd)
    {
        var known = KnownStations(p).Keys.ToList();
        if (known.Count < 3)
        {
            return null;
        }
        // Only stations you know are kept, so the right answer is always among the answers taken
        // from known.
        var recipes = KnownRecipes(p).Where(r => r.m_craftingStation && known.Contains(r.m_craftingStation.m_name)).ToList();
        if (recipes.Count == 0)
        {
            return null;
        }
        var pick = recipes[rnd.Next(recipes.Count)];
        return Build(
            L("$goodtidings_riddle_station").Replace("$1", L(pick.m_item.m_itemData.m_shared.m_name)),
            L(pick.m_craftingStation.m_name),
            known.Select(L),
            rnd);
    }

    // A boss you have already beaten and the trophy it left.
    private static Riddle Boss(Player p, System.Random rnd)
    {
        // The trophy must exist in this version of the game.
        var beaten = Bosses.Where(b => ZoneSystem.instance.GetGlobalKey(b.key) && ItemName(b.item) != null).ToList();
        // A beaten boss whose trophy prefab cannot be found is never asked about.
        if (beaten.Count == 0)
        {
            return null;
        }
        var pick = beaten[rnd.Next(beaten.Count)];
        // Every trophy that resolves is a candidate wrong answer, whether its boss is beaten or
        // not.
        var all = Bosses.Select(b => ItemName(b.item)).Where(n => n != null).Select(L);
        return Build(L("$goodtidings_riddle_boss").Replace("$1", L(pick.boss)), L(ItemName(pick.item)), all, rnd);
    }

    // The localized name of a land.
    private static string LandName(Heightmap.Biome b)
    {
        // For example, Biome.BlackForest gives "$biome_blackforest".
        return L("$biome_" + b.ToString().ToLowerInvariant());
    }

    // What grows where, of the things you know, and only where it grows in a single land.
    private static Riddle Grows(Player p, System.Random rnd)
    {
        var lands = new Dictionary<string, Heightmap.Biome>();
        foreach (ZoneSystem.ZoneVegetation v in ZoneSystem.instance.m_vegetation)
        {
            if (!v.m_enable || v.m_prefab == null)
            {
                continue;
            }
            Pickable pick = v.m_prefab.GetComponent<Pickable>();
            ItemDrop item = pick && pick.m_itemPrefab ? pick.m_itemPrefab.GetComponent<ItemDrop>() : null;
            if (item == null)
            {
                continue;
            }
            string name = item.m_itemData.m_shared.m_name;
            // Biome flags are ORed over every vegetation entry that yields the same item. An entry
            // in Meadows and another in Swamp leave both bits set.
            lands[name] = lands.TryGetValue(name, out Heightmap.Biome seen) ? seen | v.m_biome : v.m_biome;
        }
        // Only the bits in Lands are counted, so flags outside that list do not stop an item from
        // qualifying.
        var oneLand = lands.Where(kv => p.IsMaterialKnown(kv.Key) && Lands.Count(l => (kv.Value & l) != 0) == 1).ToList();
        if (oneLand.Count == 0)
        {
            return null;
        }
        var chosen = oneLand[rnd.Next(oneLand.Count)];
        // This is the one land counted above.
        var land = Lands.First(l => (chosen.Value & l) != 0);
        return Build(L("$goodtidings_riddle_grows").Replace("$1", L(chosen.Key)), LandName(land),
            Lands.Where(l => l != Heightmap.Biome.Ocean).Select(LandName), rnd);
    }

    // The item name token of a prefab, null if there is no such item prefab.
    internal static string ItemName(string prefab)
    {
        // Null when there is no such prefab or when it has no ItemDrop.
        return ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name;
    }
}

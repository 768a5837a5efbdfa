/*
 * Builds Dagny's trader stock and the helpers that price it, limit it and hand out rewards from
 * it. Ensure lazily builds the working land lists from the built-in tables, config additions,
 * other mods' items and config removals, and it caches the result for the current ZNetScene until
 * Rebuild is called. Roll turns a seed into the day's lines, and Items turns those lines into
 * trader items using two comma-separated strings held by the caller: one of discounted prefabs and
 * one of "prefab:count" sales. Rare and Reward draw from the same newest-known-land lists without
 * touching the trade state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GoodTidings;

/// <summary>
/// Dagny's stock has three parts: the always-for-sale things, a daily roll of goods and meads
/// from the lands whose boss has been defeated (newer lands weigh more), and a rare from the
/// newest of those lands. The config file can add and remove items, and items from other mods
/// can be found and put into the lands they belong to.
/// </summary>
static class Stock
{
    /// <summary>
    /// One land's sale lists. Every built-in land sets Goods, and Meads and Rares default to empty
    /// arrays, so lands without meads can be concatenated without null checks.
    /// </summary>
    internal sealed class Land
    {
        public string Name;
        public string Key;
        public Good[] Goods;

        /// <summary>
        /// A shallow copy that shares the arrays. Ensure only ever replaces them with new arrays
        /// from Append, ToArray or Purged, so the BuiltIn tables stay unchanged.
        /// </summary>
        internal Land Copy() => new() { Name = Name, Key = Key, Goods = Goods, Meads = Meads, Rares = Rares };
        public Good[] Meads = new Good[0];
        public Good[] Rares = new Good[0];
    }

    /// <summary>
    /// One sale line: the item prefab, how many come in one purchase, and the price that goes into
    /// the trade line. Items may cut that price with Discount.
    /// </summary>
    internal struct Good
    {
        public string Prefab;
        public int Stack;
        public int Price;

        public Good(string prefab, int stack, int price)
        {
            Prefab = prefab;
            Stack = stack;
            Price = price;
        }
    }

    // Always for sale, without a buy limit.
    private static readonly Good[] BuiltInAlways =
    {
        new Good("FishingRod", 1, 350),
        new Good("FishingBait", 20, 10),
        new Good("BarrelRings", 3, 100),
    };

    // The lands in boss order, each with its goods, meads and rares.
    private static readonly Land[] BuiltIn =
    {
        new()
        {
            // An empty Key marks the land as always known. Roll, NewestLand, Rare and Reward all
            // treat it that way, so Meadows is always in the known list.
            Name = "Meadows", Key = "",
            Goods =
            [
                new Good("Raspberry", 10, 15),
                new Good("Honey", 5, 25),
                new Good("DeerHide", 5, 25),
            ],
            Rares = [new Good("QueenBee", 1, 150)],
        },
        new()
        {
            Name = "Black Forest", Key = "defeated_eikthyr",
            Goods =
            [
                new Good("Thistle", 5, 30),
                new Good("Blueberries", 10, 20),
                new Good("CopperOre", 5, 60),
                new Good("TinOre", 5, 40),
            ],
            Meads =
            [
                new Good("MeadHealthMinor", 3, 60),
                new Good("MeadStaminaMinor", 3, 60),
            ],
            Rares = [new Good("SurtlingCore", 2, 120)],
        },
        new()
        {
            Name = "Swamp", Key = "defeated_gdking",
            Goods =
            [
                new Good("Bloodbag", 5, 50),
                new Good("Ooze", 5, 50),
                new Good("Guck", 5, 50),
                new Good("IronScrap", 5, 100),
            ],
            Meads =
            [
                new Good("MeadPoisonResist", 2, 90),
                new Good("MeadBugRepellent", 2, 60),
                new Good("MeadStrength", 2, 90),
            ],
            Rares = [new Good("Chain", 2, 200)],
        },
        new()
        {
            Name = "Mountains", Key = "defeated_bonemass",
            Goods =
            [
                new Good("WolfPelt", 3, 60),
                new Good("Obsidian", 5, 60),
                new Good("SilverOre", 5, 150),
                new Good("WolfClaw", 3, 90),
                new Good("WolfHairBundle", 3, 60),
                new Good("FreezeGland", 3, 60),
            ],
            Meads =
            [
                new Good("MeadFrostResist", 2, 120),
                new Good("MeadHealthMedium", 3, 120),
                new Good("MeadStaminaMedium", 3, 120),
            ],
            Rares = [new Good("Crystal", 5, 150)],
        },
        new()
        {
            Name = "Plains", Key = "defeated_dragon",
            Goods =
            [
                new Good("Tar", 5, 80),
                new Good("Barley", 10, 80),
                new Good("Flax", 10, 80),
                new Good("BlackMetalScrap", 5, 200),
                new Good("LoxPelt", 2, 100),
                new Good("Cloudberry", 10, 50),
            ],
            Meads =
            [
                new Good("MeadTasty", 3, 120),
                new Good("BarleyWine", 2, 150),
            ],
            Rares = [new Good("Needle", 10, 150)],
        },
        new()
        {
            Name = "Mistlands", Key = "defeated_goblinking",
            Goods =
            [
                new Good("RoyalJelly", 5, 100),
                new Good("Sap", 5, 100),
                new Good("Softtissue", 5, 150),
                new Good("MushroomMagecap", 5, 100),
                new Good("MushroomJotunPuffs", 5, 100),
                new Good("Carapace", 5, 150),
                new Good("Mandible", 2, 150),
                new Good("Lantern", 1, 300),
                new Good("DvergrNeedle", 1, 300),
            ],
            Meads =
            [
                new Good("MeadEitrMinor", 3, 150),
                new Good("MeadHealthMajor", 3, 200),
                new Good("MeadStaminaLingering", 2, 150),
                new Good("MeadLightfoot", 2, 150),
            ],
            Rares = [new Good("BlackCore", 1, 400)],
        },
        new()
        {
            Name = "Ashlands", Key = "defeated_queen",
            Goods =
            [
                new Good("FlametalOreNew", 5, 300),
                new Good("SulfurStone", 5, 150),
                new Good("CharredBone", 5, 100),
                new Good("AskHide", 3, 150),
                new Good("AskBladder", 3, 120),
                new Good("MorgenSinew", 2, 250),
                new Good("CelestialFeather", 3, 200),
                new Good("BonemawSerpentScale", 3, 200),
                new Good("GemstoneBlue", 1, 300),
                new Good("GemstoneGreen", 1, 300),
                new Good("GemstoneRed", 1, 300),
            ],
            Meads =
            [
                new Good("MeadHealthLingering", 2, 200),
                new Good("MeadEitrLingering", 2, 200),
            ],
            Rares =
            [
                new Good("MoltenCore", 1, 500),
                new Good("MorgenHeart", 1, 600),
            ],
        },
        new()
        {
            Name = "Deep North", Key = "defeated_fader",
            Goods =
            [
                new Good("Frostwood", 10, 200),
                new Good("SealHide", 3, 200),
                new Good("SealBlubber", 3, 150),
                new Good("FrozenFuel", 5, 250),
                new Good("Ice", 10, 100),
                new Good("Lingonberry", 10, 150),
            ],
            Rares = [new Good("FrostCore", 1, 600), new Good("OrbFrostFire", 1, 500)],
        },
    };

    /// <summary>
    /// These are indexed in BuiltIn order, which is the same index that config adds and found items
    /// use for their Land.
    /// </summary>
    internal static readonly string[] LandNames = BuiltIn.Select(l => l.Name).ToArray();
    internal static readonly string[] LandKeys = BuiltIn.Select(l => l.Key).ToArray();
    /// <summary>
    /// The built state: _lands and _always are filled by Ensure and reused while _builtFor still
    /// matches ZNetScene.instance.
    /// </summary>
    private static Land[] _lands;
    private static Good[] _always;
    private static ZNetScene _builtFor;

    /// <summary>
    /// Replaced, not appended to, on every rebuild.
    /// </summary>
    internal static List<StockDiscovery.Found> Found = new();

    /// <summary>
    /// Roll makes at most this many weighted picks. It adds one more from the newest land and one
    /// rare on top of them.
    /// </summary>
    private const int RandomSlots = 10;
    internal const int MaxBuys = 3;
    internal const int MaxRareBuys = 1;
    /// <summary>
    /// A discounted line costs price * 0.7, rounded, and at least 1; for example 60 becomes 42.
    /// </summary>
    internal const float Discount = 0.3f;

    /// <summary>
    /// Reading Lands or Always always goes through Ensure, so callers never see the unbuilt null.
    /// </summary>
    private static Land[] Lands
    {
        get
        {
            Ensure();
            return _lands;
        }
    }

    private static Good[] Always
    {
        get
        {
            Ensure();
            return _always;
        }
    }

    internal static List<StockDiscovery.Found> FoundNow()
    {
        Ensure();
        return Found;
    }

    internal static IEnumerable<string> AlwaysNames() =>
        Always.Select(g => $"{g.Prefab} {g.Stack} for {g.Price}");

    /// <summary>
    /// Clears only the scene marker, so the next access through Ensure builds everything again.
    /// </summary>
    internal static void Rebuild() => _builtFor = null;

    private static void Ensure()
    {
        // It rebuilds when nothing is built yet, when the scene changed, or when there is no scene
        // at all. In that last case it rebuilds on every access until a scene exists.
        if (_lands != null && _builtFor == ZNetScene.instance && _builtFor != null)
        {
            return;
        }

        _builtFor = ZNetScene.instance;
        var removed = StockFile.Removed;
        // Filters out every prefab named in the config's removals.
        Good[] Purged(IEnumerable<Good> goods) => goods.Where(g => !removed.Contains(g.Prefab)).ToArray();

        // Removals are applied last, so they win over additions.
        var lands = BuiltIn.Select(l => l.Copy()).ToArray();
        // A copy of the list, so config additions never reach the static BuiltInAlways array.
        var always = BuiltInAlways.ToList();
        foreach (var add in StockFile.Adds)
        {
            var good = new Good(add.Item, add.Stack, add.Price);
            // add.Land is used as an index into lands before the slot is checked, so it must be a
            // valid land index even for "always" additions.
            var land = lands[add.Land];
            // Any slot other than "always", "meads" or "rares" puts the item in Goods.
            switch (add.Slot)
            {
                case "always":
                    always.Add(good);
                    break;
                case "meads":
                    land.Meads = land.Meads.Append(good).ToArray();
                    break;
                case "rares":
                    land.Rares = land.Rares.Append(good).ToArray();
                    break;
                default:
                    land.Goods = land.Goods.Append(good).ToArray();
                    break;
            }
        }

        // Next: items from other mods. The ones we already list or that are removed are left alone.
        var found = new List<StockDiscovery.Found>();
        // Other mods' items are looked for only when the option is on and a scene exists.
        if (StockFile.FindOtherMods && _builtFor != null)
        {
            // These are the prefabs already listed after config additions but before removals,
            // including the always-for-sale ones.
            var listed = new HashSet<string>(lands.SelectMany(l => l.Goods.Concat(l.Meads).Concat(l.Rares))
                .Concat(always).Select(g => g.Prefab));
            try
            {
                // Usual and KnownLand are handed to the discovery. If it throws, the warning is
                // logged and found stays empty, so the rest of the build goes on.
                found = StockDiscovery.Find(Usual, KnownLand)
                    .Where(f => !listed.Contains(f.Item) && !removed.Contains(f.Item)).ToList();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Finding other mods' items for Dagny failed: {e}");
            }

            foreach (var f in found)
            {
                var land = lands[f.Land];
                var good = new Good(f.Item, f.Stack, f.Price);
                // Found items go only into Meads or Goods, never into Rares or the always-for-sale
                // list.
                if (f.Slot == "meads") land.Meads = land.Meads.Append(good).ToArray();
                else land.Goods = land.Goods.Append(good).ToArray();
            }

            if (found.Count > 0)
            {
                Plugin.Log.LogInfo(
                    $"Dagny found {found.Count} items from other mods for her stock (`goodtidings found` lists them)");
            }
        }

        // Purging here also strips removed prefabs that a config line added to the same land.
        foreach (var land in lands)
        {
            land.Goods = Purged(land.Goods);
            land.Meads = Purged(land.Meads);
            land.Rares = Purged(land.Rares);
        }

        _always = Purged(always);
        _lands = lands;
        // The item list from this build becomes the one that FoundNow and callers see.
        Found = found;
    }

    // Stack and price for a found item: the middle ones of what we list in that slot of its land,
    // or of the nearest land below it that has any.
    private static (int Stack, int Price) Usual(int land, string slot)
    {
        // This gives the upper middle for an even count. For Black Forest prices 30, 20, 60 and
        // 40, sorted to 20, 30, 40, 60, index 4/2 = 2 gives 40.
        int Middle(IEnumerable<int> xs)
        {
            var sorted = xs.OrderBy(x => x).ToList();
            return sorted[sorted.Count / 2];
        }

        // It walks down from the given land, reading only the built-in tables. A "rares" slot
        // reads Goods. Meads asked for at land 0 find none, since Meadows has no meads, and fall
        // through to (3, 60).
        for (var l = land; l >= 0; l--)
        {
            var goods = slot == "meads" ? BuiltIn[l].Meads : BuiltIn[l].Goods;
            if (goods.Length > 0)
            {
                return (Middle(goods.Select(g => g.Stack)), Middle(goods.Select(g => g.Price)));
            }
        }

        return (3, 60);
    }

    /// <summary>
    /// Returns the index of the first built-in land that lists the prefab in any slot, or -1.
    /// Config additions are not consulted.
    /// </summary>
    private static int KnownLand(string prefab)
    {
        for (var l = 0; l < BuiltIn.Length; l++)
        {
            if (BuiltIn[l].Goods.Concat(BuiltIn[l].Meads).Concat(BuiltIn[l].Rares).Any(g => g.Prefab == prefab))
            {
                return l;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the highest land index whose key is empty or set, without stopping at gaps. With no
    /// ZoneSystem only Meadows counts, so the result is 0.
    /// </summary>
    internal static int NewestLand()
    {
        var land = 0;
        for (var l = 0; l < BuiltIn.Length; l++)
        {
            if (BuiltIn[l].Key == "" || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(BuiltIn[l].Key))
            {
                land = l;
            }
        }

        return land;
    }

    /// <summary>
    /// Today's stock for a seed: the always-for-sale goods, up to ten weighted picks from the goods
    /// and meads of the known lands (newer lands weigh more), one more from the newest land, and a
    /// rare from the newest land.
    /// </summary>
    internal static List<(string Prefab, int Stack, int Price, int Bought)> Roll(int seed)
    {
        // The seeded System.Random makes the same seed give the same lines, as long as the lands
        // and existing items are unchanged.
        var rnd = new Random(seed);
        // This reads ZoneSystem.instance with no null check. Meadows always passes, so known is
        // never empty, and current is the last known land.
        var known = Lands.Where(l => l.Key == "" || ZoneSystem.instance.GetGlobalKey(l.Key)).ToList();
        var current = known[known.Count - 1];
        var lines = new List<(string Prefab, int Stack, int Price, int Bought)>();
        var taken = new HashSet<string>();
        // Put drops items that don't exist and any prefab already taken, so each prefab appears at
        // most once, with the buy limit of its first placement.
        void Put(Good g, int buys)
        {
            if (Exists(g.Prefab) && taken.Add(g.Prefab)) lines.Add((g.Prefab, g.Stack, g.Price, buys));
        }

        foreach (var g in Always)
        {
            // int.MaxValue marks a line with no buy limit; Items and PickDiscount test for exactly
            // that value.
            Put(g, int.MaxValue);
        }

        var pool = new List<(Good Good, float Weight)>();
        for (var i = 0; i < known.Count; i++)
        {
            foreach (var g in known[i].Goods.Concat(known[i].Meads))
            {
                // The weight is the square of the position in known, not the BuiltIn index. With
                // three lands known, their items weigh 1, 4 and 9.
                pool.Add((g, (i + 1) * (i + 1)));
            }
        }

        for (var n = 0; n < RandomSlots; n++)
        {
            // Candidates are recomputed each round without the taken prefabs, and the loop ends
            // early once none are left.
            var candidates = pool.Where(p => !taken.Contains(p.Good.Prefab) && Exists(p.Good.Prefab)).ToList();
            if (candidates.Count == 0) break;
            Put(Weighted(rnd, candidates), MaxBuys);
        }

        var newest = current.Goods.Concat(current.Meads)
            .Where(g => !taken.Contains(g.Prefab) && Exists(g.Prefab)).ToList();
        if (newest.Count > 0) Put(newest[rnd.Next(newest.Count)], MaxBuys);

        // Rares are not pre-filtered by taken, but Put still skips one that is already listed.
        var rares = current.Rares.Where(g => Exists(g.Prefab)).ToList();
        if (rares.Count > 0) Put(rares[rnd.Next(rares.Count)], MaxRareBuys);
        return lines;
    }

    private static Good Weighted(Random rnd, List<(Good Good, float Weight)> pool)
    {
        // r falls in [0, total). With weights 1, 4 and 9 and r = 6.3, subtracting gives 5.3, then
        // 1.3, then -7.7, so the third item is picked.
        var r = rnd.NextDouble() * pool.Sum(p => p.Weight);
        foreach (var pick in pool)
        {
            if ((r -= pick.Weight) <= 0)
            {
                return pick.Good;
            }
        }

        // This is reached only if rounding leaves r above zero after the last subtraction.
        return pool[pool.Count - 1].Good;
    }

    private static readonly HashSet<string> Missing = new();

    /// <summary>
    /// Each prefab that fails is logged only once, through Missing. That includes prefabs checked
    /// while ObjectDB.instance is absent, which stay silent even later.
    /// </summary>
    private static bool Exists(string prefab)
    {
        if (ObjectDB.instance)
        {
            var item = ObjectDB.instance.GetItemPrefab(prefab);
            if (item && item.GetComponent<ItemDrop>())
            {
                return true;
            }
        }

        if (Missing.Add(prefab))
        {
            Plugin.Log.LogWarning($"Dagny can't sell {prefab}: no such item");
        }

        return false;
    }

    internal static List<Trader.TradeItem> Items(int seed, string discounts, string sold)
    {
        var items = new List<Trader.TradeItem>();
        foreach (var line in Roll(seed))
        {
            var prefab = line.Prefab;
            var stack = line.Stack;
            var price = line.Price;
            var cap = line.Bought;
            // For example, with cap 3 and 1 sold, left is 2; that is shown in the tooltip, and the
            // line is dropped once left reaches 0.
            var left = cap - Count(sold, prefab);
            if (cap != int.MaxValue && left <= 0)
            {
                continue;
            }

            // Roll only returns prefabs that passed Exists, so this lookup finds the item.
            var drop = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>();
            var discounted = Has(discounts, prefab);
            var extra = (discounted ? "\n\n<color=yellow>$goodtidings_discounted</color>" : "") +
                        (cap != int.MaxValue
                            ? $"\n<color=#bdb7a9>{Localization.instance.Localize("$goodtidings_left", left.ToString())}</color>"
                            : "");
            items.Add(new Trader.TradeItem
            {
                m_prefab = drop, m_stack = stack,
                m_price = discounted ? UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(price * (1f - Discount))) : price,
                m_requiredGlobalKey = "", m_name = "", m_buyKey = "", m_incrementKey = "",
                m_buyPlayerEffects = new EffectList(),
                m_tooltip = extra.Length > 0 ? drop.m_itemData.GetTooltip(stack) + extra : "",
            });
        }

        return items;
    }

    // A rare from the newest known land; null when it has none for sale.
    internal static (string Prefab, int Stack)? Rare(Random rnd)
    {
        // This uses the same known-land rule as Roll, but with the caller's Random, so it is
        // independent of the day's seed.
        var known = Lands.Where(l => l.Key == "" || ZoneSystem.instance.GetGlobalKey(l.Key)).ToList();
        var rare = known[known.Count - 1].Rares.Where(g => Exists(g.Prefab)).ToList();
        if (rare.Count == 0) return null;
        var pick = rare[rnd.Next(rare.Count)];
        return (pick.Prefab, pick.Stack);
    }

    // Two goods or meads from the newest known land, plus `extra` more, and a rare one when asked
    // for or by a one in four chance.
    internal static List<(string Prefab, int Stack)> Reward(Random rnd, bool rare = false, int extra = 0)
    {
        var known = Lands.Where(l => l.Key == "" || ZoneSystem.instance.GetGlobalKey(l.Key)).ToList();
        var current = known[known.Count - 1];
        // Ordering by random keys shuffles the list. Take returns fewer than 2 + extra items when
        // the land has fewer goods and meads.
        var stock = current.Goods.Concat(current.Meads).Where(g => Exists(g.Prefab)).OrderBy(_ => rnd.Next())
            .Take(2 + extra).ToList();
        // When rare is true, NextDouble is not called, so the rest of the caller's random sequence
        // differs from a draw where rare is false.
        if (rare || rnd.NextDouble() < 0.25)
        {
            var rares = current.Rares.Where(g => Exists(g.Prefab)).ToList();
            if (rares.Count > 0)
            {
                stock.Add(rares[rnd.Next(rares.Count)]);
            }
        }

        return stock.Select(g => (g.Prefab, g.Stack)).ToList();
    }

    /// <summary>
    /// Wrapping both sides in commas matches whole entries only: "Honey" is found in "Tar,Honey"
    /// but not in "HoneyCake". A null list becomes ",,".
    /// </summary>
    private static bool Has(string list, string prefab) => ("," + list + ",").Contains("," + prefab + ",");

    /// <summary>
    /// An empty or null list becomes just the prefab; otherwise the prefab is appended after a
    /// comma.
    /// </summary>
    internal static string AddDiscount(string list, string prefab) =>
        string.IsNullOrEmpty(list) ? prefab : list + "," + prefab;

    // Today's item to put at 30% off: one not yet discounted and not sold out; null when there is none.
    internal static string PickDiscount(int seed, string discounts, string sold)
    {
        // Lines stay eligible when they are unlimited or not yet sold out. The pick uses
        // UnityEngine.Random, so it does not repeat for the same seed.
        var stock = Roll(seed)
            .Where(l => !Has(discounts, l.Prefab) && (l.Bought == int.MaxValue || Count(sold, l.Prefab) < l.Bought))
            .Select(l => l.Prefab).ToList();
        return stock.Count > 0 ? stock[UnityEngine.Random.Range(0, stock.Count)] : null;
    }

    // How many of an item have been sold: `sold` holds comma-separated "prefab:count" pairs.
    internal static int Count(string sold, string prefab)
    {
        foreach (var pair in (sold ?? "").Split(','))
        {
            // Splitting at the last colon keeps prefab names whole, and colon > 0 skips pairs with
            // an empty name. The first matching pair wins, and a missing or unparsable pair gives
            // 0.
            var colon = pair.LastIndexOf(':');
            if (colon > 0 && pair.Substring(0, colon) == prefab && int.TryParse(pair.Substring(colon + 1), out var n))
            {
                return n;
            }
        }

        return 0;
    }

    internal static string AddSold(string sold, string prefab)
    {
        var n = Count(sold, prefab) + 1;
        // Old pairs for the prefab and empty entries are dropped, and the new count goes at the
        // end. For example, "Honey:2,Tar:1" plus Honey gives "Tar:1,Honey:3".
        var rest = (sold ?? "").Split(',').Where(p => p.Length > 0 && !p.StartsWith(prefab + ":")).ToList();
        rest.Add(prefab + ":" + n);
        return string.Join(",", rest);
    }
}

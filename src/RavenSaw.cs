/*
 * Sends a raven that tells players where to go next, split into a routed request and a broadcast
 * reply. Ask sends the asker's position to the server. OnAsk runs only there: it counts the ask,
 * picks locations near that position according to the newest land reached, and broadcasts them.
 * OnTell then runs on each client near that position, marks the first unexplored places on the
 * minimap and announces them, or falls back to Gift when nothing new is left. Both handlers read
 * their packages in exactly the order the senders write them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace GoodTidings
{
    internal static class RavenSaw
    {
        /// <summary>
        /// Ask invokes AskRpc, and OnAsk answers every peer on TellRpc.
        /// </summary>
        internal const string AskRpc = "GoodTidings_RavenAsk";
        internal const string TellRpc = "GoodTidings_RavenSaw";

        // Enough light for the raven to mark on the map; all of it still needs a look.
        private const float Reveal = 150f;
        // Only players this close to where the raven was asked hear what it saw.
        private const float NearMuninn = 40f;
        /// <summary>
        /// Global key name; the count is stored inside the key itself, as this name, a space and
        /// the number.
        /// </summary>
        private const string CountKey = "goodtidings_ravens";

        /// <summary>
        /// Indexed by Stock.NewestLand(), so the altar for newest land n is BossAltars[n].
        /// </summary>
        private static readonly string[] BossAltars =
        {
            "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing",
            "Mistlands_DvergrBossEntrance1", "FaderLocation"
        };

        // The dungeons, ordered like the biomes purchases appear in, so "newest land" means the same here.
        private static readonly string[][] Dungeons =
        {
            new[] { "Crypt2", "Crypt3", "Crypt4" },
            new[] { "SunkenCrypt4" },
            new[] { "MountainCave02" },
            new[] { "GoblinCamp2" },
            new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" },
            new[] { "CharredFortress" },
        };

        /// <summary>
        /// Minimap methods reached by reflection; each is null when not found, and OnTell then
        /// skips the step that uses it.
        /// </summary>
        private static readonly MethodInfo ExploreAt =
            AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(Vector3), typeof(float) });
        private static readonly MethodInfo Explored =
            AccessTools.Method(typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });
        private static readonly MethodInfo SimilarPin =
            AccessTools.Method(typeof(Minimap), "HaveSimilarPin");

        internal static void Ask(Vector3 home, bool lore, bool test = false)
        {
            var p = new ZPackage();
            p.Write(home);
            p.Write(lore);
            // The most places a listener will name; Ask always asks for one.
            p.Write(1);
            p.Write(test);
            ZRoutedRpc.instance?.InvokeRoutedRPC(AskRpc, p);
        }

        // Every third ask the raven also sees the boss and the markets; the rest only the nearest dungeons of the newest lands.
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            // Only the server counts asks and reads the location list, so a call on a client does
            // nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }
            Vector3 home = pkg.ReadVector3();
            bool lore = pkg.ReadBool();
            int max = pkg.ReadInt();
            bool test = pkg.ReadBool();
            int newest = Stock.NewestLand();
            // Test asks leave the counter untouched and are always valuable.
            int raven = test ? 0 : Counted();
            // Counts run 1, 2, 3 and so on, so only every third ask (3, 6, 9) is valuable.
            bool valuable = test || raven % 3 == 0;

            // The boss first, then the markets (and one witch, where there are witches), always within reach.
            var places = new List<(string prefab, Vector3 at)>();
            if (valuable)
            {
                // Past the last altar no boss is added, but markets and dungeons still are.
                if (newest < BossAltars.Length)
                {
                    places.AddRange(Nearest(new[] { BossAltars[newest] }, 3, home));
                }
                var markets = new List<string> { "Vendor_BlackForest", "Hildir_camp" };
                // From newest land 2 onward, the witch camp joins the markets.
                if (newest >= 2)
                {
                    markets.Add("BogWitch_Camp");
                }
                places.AddRange(Nearest(markets, 6, home));
            }
            var unexplored = new List<string>();
            // Dungeons of the newest land and the one before it: newest 2 gives SunkenCrypt4 and
            // MountainCave02, while newest 0 gives only the crypts.
            if (newest > 0 && newest - 1 < Dungeons.Length)
            {
                unexplored.AddRange(Dungeons[newest - 1]);
            }
            if (newest < Dungeons.Length)
            {
                unexplored.AddRange(Dungeons[newest]);
            }
            // Order matters here: OnTell walks this list from front to back, so boss, then
            // markets, then dungeons win when only one place is named.
            places.AddRange(Nearest(unexplored, 12, home));
            // The reply repeats the ask's header so that each client can check its own distance
            // and limit, then lists the places as a count followed by name and position pairs.
            var q = new ZPackage();
            q.Write(home);
            q.Write(lore);
            q.Write(max);
            q.Write(test);
            q.Write(places.Count);
            foreach (var place in places)
            {
                q.Write(place.prefab);
                q.Write(place.at);
            }
            // Sent to every peer; distance filtering happens on the receiving side.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, TellRpc, q);
            Plugin.Log.LogInfo($"What the raven saw (right answer {raven}{(valuable ? ", the valuable one" : "")}): {places.Count} places told " +
                $"({string.Join(", ", places.Select(p => p.prefab).Distinct())})");
        }

        /// <summary>
        /// Up to `take` placed locations with the given prefab names, nearest first by horizontal
        /// distance, or fewer when the world has fewer.
        /// </summary>
        private static List<(string prefab, Vector3 at)> Nearest(IEnumerable<string> kinds, int take, Vector3 home) =>
            ZoneSystem.instance.m_locationInstances.Values
                .Where(l => l.m_location != null && kinds.Contains(l.m_location.m_prefabName))
                .OrderBy(l => Utils.DistanceXZ(l.m_position, home))
                .Take(take)
                .Select(l => (l.m_location.m_prefabName, l.m_position))
                .ToList();

        /// <summary>
        /// Reads the stored count (0 if absent or unparsable), adds one and rewrites the key,
        /// removing the old key first so that only one count key exists.
        /// </summary>
        private static int Counted()
        {
            ZoneSystem zones = ZoneSystem.instance;
            int count = 0;
            if (zones.GetGlobalKey(CountKey, out string raw))
            {
                int.TryParse(raw, out count);
            }
            count++;
            zones.RemoveGlobalKey(CountKey);
            zones.SetGlobalKey(CountKey + " " + count);
            return count;
        }

        internal static void OnTell(long sender, ZPackage pkg)
        {
            Vector3 home = pkg.ReadVector3();
            bool lore = pkg.ReadBool();
            int max = pkg.ReadInt();
            bool all = pkg.ReadBool();
            int n = pkg.ReadInt();
            var places = new List<(string prefab, Vector3 at)>();
            for (int i = 0; i < n; i++)
            {
                places.Add((pkg.ReadString(), pkg.ReadVector3()));
            }

            // Only a local player within 40 m horizontally of the asking spot reacts; everyone
            // else ignores the broadcast.
            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null || Utils.DistanceXZ(player.transform.position, home) > NearMuninn)
            {
                return;
            }
            var named = new List<string>();
            var done = new HashSet<string>();
            foreach (var place in places)
            {
                if (named.Count >= max)
                {
                    break;
                }
                string kind = Kind(place.prefab);
                // One name per kind: crypt variants share a kind, so a second crypt in the list is
                // skipped.
                if (done.Contains(kind))
                {
                    continue;
                }
                // The one dungeon already seen is seen. Nothing new on the map, nothing gets said.
                if (!all && Explored != null && (bool)Explored.Invoke(map, new object[] { place.at }))
                {
                    continue;
                }
                // Reveals a circle of radius Reveal around the place before pinning it.
                ExploreAt?.Invoke(map, new object[] { place.at, Reveal });
                bool boss = BossAltars.Contains(place.prefab);
                string label = "$goodtidings_place_" + kind;
                var type = boss ? Minimap.PinType.Boss : Minimap.PinType.Icon3;
                // A pin is added only when the similar-pin check does not return true; when that
                // check is unavailable, a pin is always added.
                if (!(SimilarPin?.Invoke(map, new object[] { place.at, type, Localization.instance.Localize(label), true }) is bool similar && similar))
                {
                    map.AddPin(place.at, type, Localization.instance.Localize(label),
                        save: true, isChecked: false, ownerID: 0L, new PlatformUserID());
                }
                named.Add(Localization.instance.Localize(label));
                done.Add(kind);
            }
            // When nothing new was named, whether every place was already explored or none were
            // sent, the player gets a gift instead.
            if (named.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance.Localize("$goodtidings_raven_saw",
                        string.Join(", ", named)));
            }
            else
            {
                Gift(player);
            }
            // Lore asks also grant the raven's road effect, whatever was found.
            if (lore)
            {
                RavensRoad.Give(player);
            }
        }

        // Muninn mapped everything and there is nothing left to show. It gives instead: an upgrader
        // for the newest land, and maybe one of the rare purchases.
        internal static void Gift(Player p)
        {
            // The prefab name comes from the newest land and a coin flip: newest 3 gives
            // Upgrader3Weapon or Upgrader3Armor.
            int newest = Stock.NewestLand();
            var gifts = new List<(string prefab, int count)>
            {
                ($"Upgrader{newest}{(UnityEngine.Random.value < 0.5f ? "Weapon" : "Armor")}", 1)
            };
            // A new System.Random, seeded from Unity's random state, is handed to Stock.Rare.
            var rare = Stock.Rare(new System.Random(UnityEngine.Random.Range(0, int.MaxValue)));
            if (rare.HasValue)
            {
                var (prefab, count) = rare.Value;
                if (prefab != null)
                {
                    gifts.Add((prefab, count));
                }
            }
            var named = new List<string>();
            foreach (var (prefab, count) in gifts)
            {
                var go = ObjectDB.instance.GetItemPrefab(prefab);
                var drop = go ? go.GetComponent<ItemDrop>() : null;
                // Names that resolve to no item are skipped and not announced.
                if (drop == null)
                {
                    continue;
                }
                if (p.GetInventory().CanAddItem(go, count))
                {
                    p.GetInventory().AddItem(go, count);
                }
                else
                {
                    // With a full inventory, the item is dropped one unit ahead of the player and
                    // one unit up.
                    ItemDrop.DropItem(drop.m_itemData, count,
                        p.transform.position + (p.transform.forward + Vector3.up), Quaternion.identity);
                }
                named.Add(Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
            }
            p.Message(MessageHud.MessageType.Center,
                Localization.instance.Localize("$goodtidings_raven_gift",
                    string.Join(", ", named)));
            Plugin.Log.LogInfo($"Nothing left on the map to show: Muninn gives {string.Join(", ", named)}");
        }

        /// <summary>
        /// Collapses every dungeon variant to its group's first prefab, which serves both
        /// deduplication and the label key: Crypt4 becomes Crypt2, and other prefabs stay as they
        /// are.
        /// </summary>
        private static string Kind(string prefab)
        {
            foreach (var group in Dungeons)
            {
                if (group.Contains(prefab))
                {
                    return group[0];
                }
            }
            return prefab;
        }
    }
}

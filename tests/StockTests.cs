/*
 * Tests the stock file, a JSON text of added items, removed prefabs and a findOtherMods switch,
 * and how it changes what the store rolls and what "goodtidings found" reports. Most tests hand
 * the text straight to StockFile.Use and capture its log with Output; one writes the file and
 * polls until the game applies it. AddModItems registers items after ObjectDB's Awake together
 * with the vegetation, spawners, recipe and fermenter conversion that give the finder sources from
 * which to place them by land and slot.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using Type = ItemDrop.ItemData.ItemType;

namespace GoodTidings.Tests;

public class StockTests : WorldTest
{
    [Fact]
    public void AnEditedFileChangesWhatFoundReportsAndWhatTheStoreRolls()
    {
        File.WriteAllText(StockFile.FilePath, """
            { "add": [ { "item": "Resin", "land": "Meadows", "stack": 10, "price": 20 }, { "item": "Torch", "slot": "always", "price": 40 } ],
              "remove": [ "FishingRod" ] }
            """);
        // The watcher hears of the save off the game's thread; the game applies it a second later.
        string shown;
        // Polls for at most 10 s of real time, each pass sleeping 100 ms and advancing the game 2
        // s; after the deadline the asserts below report the failure.
        var until = DateTime.Now.AddSeconds(10);
        do { Thread.Sleep(100); shown = Run("wait 2", "goodtidings found"); } while (!shown.Contains("2 added") && DateTime.Now < until);
        Assert.Contains("2 added, 1 removed, finding other mods' items on.", shown);
        // The added Torch follows the built-in always lines.
        Assert.Contains("Always: FishingBait 20 for 10, BarrelRings 3 for 100, Torch 1 for 40", shown);
        var store = Stock.Roll(7);
        // The added Resin keeps its stack of 10 and price of 20, with MaxBuys still open.
        Assert.Contains(("Resin", 10, 20, Stock.MaxBuys), store);
        Assert.DoesNotContain(store, l => l.Prefab == "FishingRod");
    }

    [Fact]
    public void UseTakesSlotsAndLandsByNumberOrNameWithFloorsAndWarnsOfWhatItCannotPlace()
    {
        var log = Output(() => StockFile.Use("""
            { "findOtherMods": false, "remove": [ "FishingRod", "" ], "add": [
              { "item": "Resin", "slot": "MEADS", "land": " black FOREST" }, { "item": "Tar", "slot": "rares", "land": 4, "stack": 0, "price": 0 },
              { "item": "Torch", "slot": "always" }, { "item": "Flint", "slot": "shelf", "land": 0 }, { "item": "Coal", "land": 8 },
              { "item": "Stone" }, { "slot": "goods", "land": 0 } ] }
            """));
        // Traced from the JSON: "MEADS" becomes "meads" and " black FOREST" becomes land 1; Tar's
        // stack and price of 0 are raised to the floor of 1; Torch in always takes land 0 with
        // stack 1 and price 100; Flint, Coal, Stone and the entry without an item are not added.
        Assert.Equal(new[] { ("Resin", "meads", 1, 1, 100), ("Tar", "rares", 4, 1, 1), ("Torch", "always", 0, 1, 100) },
            StockFile.Adds.Select(a => (a.Item, a.Slot, a.Land, a.Stack, a.Price)));
        // The empty removal name is dropped.
        Assert.Equal(new[] { "FishingRod" }, StockFile.Removed);
        Assert.False(StockFile.FindOtherMods);
        Assert.Contains("\"shelf\" isn't a slot", log);
        Assert.Contains("Coal has no land she knows", log);
        Assert.Contains("Stone has no land she knows", log);
    }

    [Fact]
    public void ABrokenFileFallsBackToTheBuiltInStock()
    {
        // A string where the stack number belongs makes the whole file fail, so none of its valid
        // parts apply either.
        var log = Output(() => StockFile.Use("""{ "remove": [ "FishingRod" ], "add": [ { "item": "Resin", "land": 0, "stack": "many" } ] }"""));
        Assert.Contains("The stock file has a mistake", log);
        Assert.Empty(StockFile.Adds);
        Assert.Empty(StockFile.Removed);
        // The built-in always stock is back, led by the fishing rod.
        Assert.StartsWith("FishingRod 1 for 350", Stock.AlwaysNames().First());
    }

    [Fact]
    public void AnotherModsMaterialGoesToItsLowestLandAndItsMeadToItsIngredientsHighest()
    {
        AddModItems();
        // Opens the Black Forest, where the ore's beast drops it.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        var shown = Run("goodtidings found");
        Assert.Contains("2 other mods' items found:", shown);
        // The ore grows in the Mountains but drops from a Black Forest beast, so it goes to the
        // Black Forest as its lowest land.
        Assert.Contains("ModOre (Mod ore): goods of the Black Forest, 5 for 40, dropped by ModBeast", shown);
        // The mead goes to the Mountains, the highest land among its base's three ingredients.
        Assert.Contains("ModMead (Mod mead): meads of the Mountains, 3 for 120, fermented from ModMeadBase", shown);
        Assert.Contains(Stock.Roll(3), l => l.Prefab == "ModOre");
    }

    [Fact]
    public void RemovalsWinOverAdditionsAndFoundItems()
    {
        AddModItems();
        // Resin is both added and removed, so it is absent; the file adds ModMead itself and
        // removes ModOre, so neither is left to be found.
        StockFile.Use("""
            { "add": [ { "item": "Resin", "land": 0 }, { "item": "ModMead", "slot": "meads", "land": 2 } ], "remove": [ "Resin", "Raspberry", "ModOre" ] }
            """);
        var names = Stock.Roll(5).Select(l => l.Prefab).ToList();
        Assert.Contains("Honey", names);
        Assert.DoesNotContain("Resin", names);
        Assert.DoesNotContain("Raspberry", names);
        // ModOre is removed, and ModMead is the file's, not found a second time.
        Assert.Empty(Stock.FoundNow());
    }

    // Another mod's items, added after ObjectDB's Awake as a mod adds them: an ore that grows in the Mountains and drops from a
    // Black Forest beast of a live spawner (a Meadows boss and event spawn drop it too, and say nothing of its land), and a mead
    // fermented from a base of Honey, the ore and Obsidian.
    private static void AddModItems()
    {
        var odb = ObjectDB.instance;
        var ore = StandInWorld.Item("ModOre", "Mod ore", Type.Material, 50, 5);
        var mead = StandInWorld.Item("ModMead", "Mod mead", Type.Consumable, 10, 10);
        var meadBase = StandInWorld.Item("ModMeadBase", "Mod mead base", Type.Consumable, 10, 5);
        odb.m_items.AddRange(new[] { ore.gameObject, mead.gameObject, meadBase.gameObject });
        // A Mountain rock that yields the ore, which places the ore's growing land in the
        // Mountains.
        ZoneSystem.instance.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = StandInWorld.Growing("ModOreRock", "ModOre", Biome.Mountain, "rock"), m_biome = Biome.Mountain });

        // Each beast is a forest monster that always drops one or two of the ore.
        GameObject Beast(string name) => StandInWorld.Creature(name, "$enemy_" + name, Character.Faction.ForestMonsters, 50f, 5f, true, true, 0.4f, 1.8f, ("ModOre", 1, 2, 1f));
        // A spawner on a live object, not a prefab, whose spawn list sets the beast in the Black
        // Forest.
        var live = new GameObject("ModSpawner");
        var list = live.AddComponent<SpawnSystemList>();
        list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = Beast("ModBeast"), m_biome = Biome.BlackForest });
        live.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        var boss = Beast("ModBoss");
        boss.GetComponent<Character>().m_boss = true;
        // The boss and the raider are added to the first spawn list of the zone control prefab.
        var zoneList = ZNetScene.instance.GetPrefab("_ZoneCtrl").GetComponent<SpawnSystem>().m_spawnLists[0].m_spawners;
        zoneList.Add(new SpawnSystem.SpawnData { m_prefab = boss, m_biome = Biome.Meadows });
        zoneList.Add(new SpawnSystem.SpawnData { m_prefab = Beast("ModRaider"), m_biome = Biome.Meadows, m_requiredPersistentEvent = "modraid" });

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = meadBase;
        // The mead base needs one each of Honey, the ore and Obsidian.
        recipe.m_resources = new[] { "Honey", "ModOre", "Obsidian" }.Select(i => new Piece.Requirement { m_resItem = odb.GetItemPrefab(i).GetComponent<ItemDrop>(), m_amount = 1 }).ToArray();
        odb.m_recipes.Add(recipe);
        // The fermenter turns the base into the mead, linking the mead to the base's ingredients.
        ZNetScene.instance.GetPrefab("fermenter").GetComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = meadBase, m_to = mead });
    }
}

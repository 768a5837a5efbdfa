/*
 * Tests the trader visit and the store's rules. TraderVisitTests start her from the console and
 * act as the player through console commands such as look, use, store, buy, drop and wait, then
 * read her ZDO for sold counts, meals, discounts and the roll seed. StockRuleTests call Stock's
 * static roll and list helpers directly. Each trader test must call Arrive first, since the trader
 * field and Zdo depend on it.
 */
using System.Linq;
using GoodTidings.Example;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

public class TraderVisitTests : WorldTest
{
    /// <summary>
    /// Set by Arrive; empty until then.
    /// </summary>
    private TraderVisitor _trader = null!;

    /// <summary>Starts her with the console command and stands the player 4.5 m in front of her.</summary>
    private string Arrive()
    {
        var shown = Run("goodtidings visit trader");
        _trader = Object.FindObjectsOfType<TraderVisitor>().Single();
        var t = _trader.transform;
        Host.Player.transform.position = t.position + t.forward * 4.5f;
        return shown;
    }

    private ZDO Zdo => _trader.GetComponent<ZNetView>().GetZDO();
    private static int Carried(string name) => Host.Player.GetInventory().CountItems(name);

    [Fact]
    public void SheTradesThroughTheUseKeyAndTheStore()
    {
        Assert.Contains("Visit started.", Arrive());
        Assert.Contains("Dagny is still here: one at a time.", Run("goodtidings visit trader"));
        // The head of her reach answers the look with a pet prompt.
        Assert.Contains("Atlas [E] Pet", Run("look goodtidings_reach_head"));
        Assert.Contains("Dagny [E] Trade", Run("look goodtidings_trader"));
        int coins = Carried("$item_coins"), honey = Carried("$item_honey");
        // Use opens her store and store prints its lines with price and count left.
        var store = Run("use", "store");
        Assert.Contains("Honey: Honey x5 for 25; 3 left", store);
        Assert.Contains("FishingRod: Fishing rod x1 for 350\n", store);

        // One buy takes 25 coins, gives 5 Honey and leaves 2 of 3.
        Assert.Contains("Honey: Honey x5 for 25; 2 left", Run("buy Honey", "store"));
        Assert.Equal((coins - 25, honey + 5), (Carried("$item_coins"), Carried("$item_honey")));
        // Sales are kept in her ZDO as name and count pairs.
        Assert.Equal("Honey:1", Zdo.GetString(TraderAI.SoldKey, ""));
        // Two more buys sell out the line, and the third is refused.
        Assert.Contains("The store has no Honey.", Run("buy Honey", "buy Honey", "buy Honey"));
        Assert.Equal("Honey:3", Zdo.GetString(TraderAI.SoldKey, ""));
    }

    [Fact]
    public void AMealPutsOneLineAtThirtyPercentOff()
    {
        Arrive();
        // Looking at her, dropping a Carrot and waiting 10 s counts as one meal.
        Run("look goodtidings_trader", "drop Carrot 1", "wait 10");
        Assert.Equal(1, Zdo.GetInt(TraderAI.MealsKey, 0));
        // The discounted line's name is read from her ZDO.
        var discounted = Zdo.GetString(TraderAI.DiscountsKey, "");
        var line = Run("use", "store").Split('\n').Single(l => l.Contains("30% off: Atlas was fed"));
        Assert.StartsWith("  " + discounted + ":", line);
        // Rolling with the seed stored in her ZDO gives the same lines as her store.
        int price = Stock.Roll(Zdo.GetInt(TraderAI.SeedKey)).Single(l => l.Prefab == discounted).Price;
        // The printed price between " for " and ";" must be within 0.5 of 70% of the full price,
        // so a 25 coin line may show 17 or 18.
        Assert.InRange(int.Parse(line.Split(" for ")[1].Split(';')[0]), price * 0.7f - 0.5f, price * 0.7f + 0.5f);
    }

    [Fact]
    public void SheLeavesAfterStayMinutesAndIsGoneWithinTheGrace()
    {
        // A one-minute stay: after 55 s the store is open, by 61 s she has said a leaving line and
        // closed it.
        Plugin.TraderMinutes.Value = 1f;
        // Counted before she arrives, so her pin is known to be gone afterwards.
        int pins = Minimap.instance.m_pins.Count;
        Arrive();
        // wherever she has wandered, the player walks up to her and presses Use
        string Use() { var t = _trader.transform; Host.Player.transform.position = t.position + t.forward * 4.5f; return Run("look goodtidings_trader", "use", "store"); }
        Run("wait 55");
        Assert.Contains("Dagny's store", Use());
        var said = Run("wait 6");
        Assert.Contains(Enumerable.Range(1, 3), n => said.Contains(Text($"$goodtidings_trader_leaving{n}")));
        Assert.Contains(Text("$goodtidings_trader_closed"), Use());
        Run("wait 150");
        // Unity's overloaded equality is true for a destroyed object, so this proves she was
        // destroyed.
        Assert.True(_trader == null);
        Assert.Equal(pins, Minimap.instance.m_pins.Count);
    }

    [Fact]
    public void VisitorsTakeNoHitNorEffectWhileACreatureDoes()
    {
        Arrive();
        Run("goodtidings visit dverger");
        var greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<Character>();
        var all = new[] { _trader.GetComponent<Character>(), Object.FindObjectsOfType<DvergerVisitor>().Single().GetComponent<Character>(), greydwarf };
        var p = Host.Player.transform;
        // The trader, the dverger and a greydwarf all stand 1.5 m ahead of the player, in reach of
        // the swing.
        foreach (var c in all) c.transform.position = p.position + p.forward * 1.5f;
        var health = all.Select(c => c.GetHealth()).ToList();
        Run("swing");
        var rested = ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested);
        foreach (var c in all) c.GetSEMan().AddStatusEffect(rested);
        // The two visitors keep their health and take no status effect; only the greydwarf is hurt
        // and affected.
        Assert.Equal(health.Take(2), all.Take(2).Select(c => c.GetHealth()));
        Assert.All(all.Take(2), c => Assert.Empty(c.GetSEMan().GetStatusEffects()));
        Assert.True(greydwarf.GetHealth() < health[2]);
        Assert.NotEmpty(greydwarf.GetSEMan().GetStatusEffects());
    }
}

public class StockRuleTests : WorldTest
{
    /// <summary>
    /// Joins a roll's prefab names so two rolls compare as one string.
    /// </summary>
    private static string Prefabs(int seed) => string.Join(",", Stock.Roll(seed).Select(l => l.Prefab));

    [Fact]
    public void TheRollFollowsItsSeedAndTheOpenedLands()
    {
        // The same seed always gives the same roll.
        Assert.Equal(Prefabs(7), Prefabs(7));
        var meadows = Stock.Roll(7);
        // Lines whose Bought is int.MaxValue are the always lines.
        Assert.Equal(new[] { "FishingRod", "FishingBait", "BarrelRings" }, meadows.Where(l => l.Bought == int.MaxValue).Select(l => l.Prefab));
        Assert.Equal("QueenBee", meadows.Last().Prefab);
        // With only the Meadows open, none of these four appear.
        Assert.DoesNotContain(meadows, l => l.Prefab is "Thistle" or "Blueberries" or "CopperOre" or "TinOre");

        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        ZoneSystem.instance.SetGlobalKey("defeated_gdking");
        var swamp = Stock.Roll(7);
        // With both bosses defeated the roll ends with Chain, bought only once.
        Assert.Equal(("Chain", 1), (swamp.Last().Prefab, swamp.Last().Bought));
        Assert.Contains(swamp, l => l.Prefab is "Bloodbag" or "Ooze" or "Guck" or "IronScrap" or "MeadPoisonResist" or "MeadBugRepellent" or "MeadStrength");
        Assert.All(swamp.Where(l => l.Prefab is not ("FishingRod" or "FishingBait" or "BarrelRings" or "Chain")), l => Assert.Equal(Stock.MaxBuys, l.Bought));
    }

    [Fact]
    public void TheSoldAndDiscountListsMatchWholeNames()
    {
        // AddSold raises the count and moves the line to the end; "Mead" does not match
        // "MeadTasty", so it gets its own entry.
        Assert.Equal("Tar:1,Honey:3", Stock.AddSold("Honey:2,Tar:1", "Honey"));
        Assert.Equal("MeadTasty:1,Mead:1", Stock.AddSold("MeadTasty:1", "Mead"));
        // Count matches whole names and gives 0 for a null list.
        Assert.Equal((4, 1, 0), (Stock.Count("Mead:1,MeadTasty:4", "MeadTasty"), Stock.Count("Mead:1,MeadTasty:4", "Mead"), Stock.Count(null!, "Mead")));
        Assert.Equal("Honey,Tar", Stock.AddDiscount(Stock.AddDiscount("", "Honey"), "Tar"));
        // Neither name is Honey, so Honey keeps its price of 25.
        Assert.Equal(25, Stock.Items(7, "Honeycomb,XHoney", "").Single(i => i.m_prefab.name == "Honey").m_price);
    }

    [Fact]
    public void PickDiscountPassesOverSoldOutAndDiscountedLines()
    {
        var lines = Stock.Roll(7);
        var open = lines.First(l => l.Bought == Stock.MaxBuys).Prefab;
        var discounts = string.Join(",", lines.Where(l => l.Bought == int.MaxValue).Select(l => l.Prefab));
        // Every line except the chosen open one is given as sold its full Bought count, so only
        // that one remains eligible.
        var sold = string.Join(",", lines.Where(l => l.Bought != int.MaxValue && l.Prefab != open).Select(l => l.Prefab + ":" + l.Bought));
        // Repeated 20 times, as the pick among eligible lines may be random.
        for (int i = 0; i < 20; i++) Assert.Equal(open, Stock.PickDiscount(7, discounts, sold));
        // Once the open line is discounted too, no line is left and the pick is null.
        Assert.Null(Stock.PickDiscount(7, discounts + "," + open, sold));
    }
}

/*
 * Tests for the Dvergr visitor, driven through console lines sent with Run, whose returned text is
 * searched for messages. State is read back from the visitor's ZDO: its stage, meals and the time
 * keys. Tests move him on by writing those keys directly, such as a past tick count for leaving or
 * calling the band, so nothing waits on real timers. DvergerTest supplies the shared steps:
 * getting him kneeling, waiting for a stage a second at a time, and setting every fire's fuel. The
 * tests check the order in which he picks a resting place, the fire he needs before food counts,
 * the band called on neglect, and the Tempered effect on durability.
 */
using System.Linq;
using GoodTidings.Example;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

public abstract class DvergerTest : WorldTest
{
    /// <summary>
    /// Single() makes any test fail if there is not exactly one visitor in the world, so each test
    /// may start only one visit.
    /// </summary>
    protected static GameObject Visitor => Object.FindObjectsOfType<DvergerVisitor>().Single().gameObject;
    protected static ZDO Zdo => Visitor.GetComponent<ZNetView>().GetZDO();
    protected static int Stage => Zdo.GetInt(DvergerAI.StageKey);
    protected static int Meals => Zdo.GetInt(DvergerAI.MealsKey);
    /// <summary>
    /// Items are counted by their "$item_" token name, lower-cased, so Count("Raspberry") looks up
    /// "$item_raspberry".
    /// </summary>
    protected static int Count(string item) => Host.Player.GetInventory().CountItems("$item_" + item.ToLowerInvariant());

    // Game time passes until he reaches the stage, a second at a time.
    protected void Until(int stage, float seconds)
    {
        // The loop makes at most `seconds` one-second waits and stops as soon as the stage
        // matches. The assert after it turns a timeout into a failure: Until(Resting, 90) fails if
        // he is still walking after 90 waits.
        for (float t = 0; Stage != stage && t < seconds; t++) Run("wait 1");
        Assert.Equal(stage, Stage);
    }

    // A visit whose Dvergr kneels at once, at a spot near the base.
    protected void KneelingAt(Vector3 at)
    {
        Run("goodtidings visit dverger");
        Visitor.transform.position = at;
        // The kneel key is set to the same point the visitor was moved to. Until then gives him at
        // most 2 seconds to slump there.
        Zdo.Set(DvergerAI.KneelAtKey, at);
        Until(DvergerAI.Slumped, 2);
    }

    protected static void Fires(float fuel)
    {
        // Every Fireplace in the world gets the same fuel. Tests use 0 to put the fires out and 3
        // to light them again.
        foreach (var fire in Object.FindObjectsOfType<Fireplace>()) fire.SetFuel(fuel);
    }
}

public class DvergerJobTests : DvergerTest
{
    [Fact]
    public void HelpedAndFedHeHealsAndTempersThePlayer()
    {
        // A raspberry given right after "use", before he rests, must not count. Meals is checked
        // at 0 once he reaches Resting.
        KneelingAt(new Vector3(2f, 0.2f, -12f));
        Assert.Contains("Wounded Dvergr [E] Help him up", Run("look goodtidings_dverger"));
        Run("use", "give Raspberry");
        Until(DvergerAI.Resting, 90);
        Assert.Equal(0, Meals);
        Assert.Contains("(0 of 3 meals)", Run("look goodtidings_dverger"));

        var club = Host.Player.GetCurrentWeapon();
        float before = club.m_durability;
        Run("swing");
        // The wear from one swing before Tempered is the baseline for the halving checked at the
        // end.
        float plain = before - club.m_durability;

        var shown = Run("give Raspberry", "give CookedMeat", "give Carrot");
        Assert.Equal(3, Meals);
        // The text from every wait is collected until he turns Thankful, so the temper message is
        // found whichever second it appears in.
        for (int t = 0; Stage != DvergerAI.Thankful && t < 40; t++) shown += Run("wait 1");
        Assert.Contains(Text("$goodtidings_tempered_start"), shown);
        Assert.All(Host.Player.GetInventory().GetAllItems().Where(i => i.m_shared.m_useDurability), i => Assert.Equal(i.GetMaxDurability(), i.m_durability));
        Assert.True(Tempered.On(Host.Player));
        Run("swing");
        // After tempering, all items are repaired to full, so the club's total wear is that one
        // swing. It must be half the baseline to 3 decimals: a plain wear of 1 must give 0.5.
        Assert.Equal(plain / 2f, club.GetMaxDurability() - club.m_durability, 3);
    }
}

public class DvergerRuleTests : DvergerTest
{
    [Fact]
    public void NeglectCallsTheBandOnceSizedAndScaledByTheNewestLandWithCoinsAndAnEnd()
    {
        Run("devcommands", "setkey defeated_queen", "goodtidings visit dverger");
        // A leave time of tick 1 lies far in the past, so the next 0.05 s wait makes him leave,
        // and his stage becomes Neglected. BandAtKey below works the same way.
        Zdo.Set(DvergerAI.LeaveAtKey, 1L);
        var shown = Run("wait 0.05");
        Assert.Equal(DvergerAI.Neglected, Stage);
        Assert.Contains(Text("$goodtidings_dverger_left"), shown);
        Zdo.Set(DvergerAI.BandAtKey, 1L);
        shown = Run("wait 1");
        Assert.Contains(Text("$goodtidings_dverger_band"), shown);
        // The band's announcement must appear on exactly one line, so the band is called only
        // once.
        Assert.Single(shown.Split('\n'), l => l.Contains("kin come for the base"));

        var band = Character.GetAllCharacters().Where(c => DvergerBand.Is(c, out _)).ToList();
        // Names have "(Clone)" and the Fire or Ice variant removed and are sorted, so any mage
        // variant counts as DvergerMage. The band must be three Dverger and one mage.
        Assert.Equal(new[] { "Dverger", "Dverger", "Dverger", "DvergerMage" },
            band.Select(c => c.name.Replace("(Clone)", "").Replace("Fire", "").Replace("Ice", "")).OrderBy(n => n));
        long now = ZNet.instance.GetTime().Ticks;
        foreach (var kin in band)
        {
            var zdo = kin.GetComponent<ZNetView>().GetZDO();
            // With defeated_queen set, every member is scaled by 1.3. Max health must be the
            // prefab's health times 1.3, so a prefab health h gives 1.3h.
            Assert.Equal(1.3f, zdo.GetFloat(DvergerBand.ScaleKey));
            Assert.Equal(StandInWorld.GetPrefab(kin.name.Replace("(Clone)", "")).GetComponent<Character>().m_health * 1.3f, kin.GetMaxHealth(), 2);
            // The end time is read after the one-second wait that made the band, so between 7.9
            // and 8 minutes of ticks remain.
            Assert.InRange(zdo.GetLong(DvergerBand.UntilKey) - now, System.TimeSpan.FromMinutes(7.9).Ticks, System.TimeSpan.FromMinutes(8).Ticks);
            var drops = kin.GetComponent<CharacterDrop>().GenerateDropList();
            Assert.Equal("Coins", drops.Single().Key.name);
            Assert.InRange(drops.Single().Value, 52, 88);
            // Setting each member's end to tick 1 lets the next short wait send the whole band
            // off, and none must remain.
            zdo.Set(DvergerBand.UntilKey, 1L);
        }
        Assert.Contains("gives up and goes", Run("wait 0.1"));
        Assert.DoesNotContain(Character.GetAllCharacters(), c => DvergerBand.Is(c, out _));
    }

    [Fact]
    public void RestTakesTheBedThenTheSeatThenTheGroundByTheFireThenWhereHeIs()
    {
        var from = new Vector3(0f, 0f, -10f);
        // The local function calls Rest.Find again each time, so every assert sees the place
        // chosen after the latest change to the world.
        Rest.Place Find() { Rest.Find(from, Quaternion.identity, Pathfinding.AgentType.Humanoid, out var place); return place; }
        var bed = Object.FindObjectsOfType<Bed>().Single().m_spawnPoint.position;
        var seat = Object.FindObjectsOfType<Chair>().Single().m_attachPoint.position;

        Assert.Equal(("a bed", bed, DvergerAI.BedPose), (Find().What, Find().Spot, Find().Pose));
        // A player standing on the bed's spawn point makes the bed taken, so the next choice must
        // be the seat.
        Object.Instantiate(StandInWorld.GetPrefab("Player"), bed, Quaternion.identity);
        Assert.Equal(("a seat", seat), (Find().What, Find().Spot));
        Object.Instantiate(StandInWorld.GetPrefab("Player"), seat, Quaternion.identity);
        var ground = Find();
        Assert.Equal("the ground by the fire", ground.What);
        Assert.True(ground.ByFire);
        // The ground choice is 1.8 m from the only fireplace, to 2 decimals.
        Assert.Equal(1.8f, Vector3.Distance(ground.Spot, Object.FindObjectsOfType<Fireplace>().Single().transform.position), 2);
        Fires(0f);
        var none = Find();
        // With the fire out, the result is "the ground (no fire)" at the starting point itself,
        // and ByFire is false.
        Assert.Equal(("the ground (no fire)", from, false), (none.What, none.Spot, none.ByFire));
    }

    [Fact]
    public void WithNoFireHeRestsWhereHeIsAsksForOneRefusesFoodAndGoesToOneOnceItBurns()
    {
        Fires(0f);
        var at = new Vector3(0f, 0.2f, -12f);
        KneelingAt(at);
        var shown = Run("look goodtidings_dverger", "use", "wait 1");
        Assert.Equal(DvergerAI.Resting, Stage);
        Assert.True(Zdo.GetBool(DvergerAI.NoFireKey));
        // With no fire, he rests within 0.5 m of where he knelt instead of walking anywhere.
        Assert.True(Vector3.Distance(at, Visitor.transform.position) < 0.5f);
        Assert.Contains(Text("$goodtidings_dverger_needfire"), Run("look goodtidings_dverger"));
        int berries = Count("Raspberry");
        Assert.Contains(Text("$goodtidings_dverger_needfire"), Run("give Raspberry"));
        // A refused raspberry stays in the inventory, and the meal count stays at 0.
        Assert.Equal((0, berries), (Meals, Count("Raspberry")));

        Fires(3f);
        shown = Run("wait 5");
        Assert.Equal(DvergerAI.Walking, Stage);
        Assert.False(Zdo.GetBool(DvergerAI.NoFireKey));
        // Once a fire burns, the new spot must lie within Rest.NearFire of the origin. The test
        // expects the world's fire to be there.
        Assert.True(Vector3.Distance(Zdo.GetVec3(DvergerAI.SpotKey, at), Vector3.zero) < Rest.NearFire);
        Assert.Contains("sees a fire", shown);
    }

    [Fact]
    public void FoodCountsOnlyWhileHeRestsByTheFireAndNonFoodIsRefused()
    {
        // Kneeling 6 m from the origin, he starts walking right after "use". The raspberry given
        // at that moment is one of the foods that must not count.
        KneelingAt(new Vector3(0f, 0.2f, -6f));
        Run("look goodtidings_dverger", "use", "give Raspberry");
        Assert.Equal(DvergerAI.Walking, Stage);
        Until(DvergerAI.Resting, 60);
        Assert.Equal(0, Meals);
        int wood = Count("Wood");
        // Wood is refused as not food and is not taken.
        Assert.Contains(Text("$goodtidings_dverger_notfood"), Run("look goodtidings_dverger", "give Wood"));
        Assert.Equal((0, wood), (Meals, Count("Wood")));
    }

    [Fact]
    public void TemperedWearsTheWeaponLessGivesArmourBackAndRestoresTheRate()
    {
        var player = Host.Player;
        var armour = player.GetInventory().GetEquippedItems().Where(i => i.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon).ToList();
        float Worn() => armour.Sum(i => i.GetMaxDurability() - i.m_durability);
        void Hit() { var hit = new HitData { m_point = player.GetCenterPoint() }; hit.m_damage.m_damage = 20f; player.Damage(hit); }

        float was = Worn();
        Hit();
        // A 20-damage hit wears the equipped armour by 10 in total before Tempered.
        Assert.Equal(10f, Worn() - was, 3);
        Tempered.OnTemper(0, player.transform.position);
        // OnTemper repairs everything, and the same hit then wears the armour by only 5.
        Assert.Equal(0f, Worn());
        Hit();
        Assert.Equal(5f, Worn(), 3);

        var club = player.GetCurrentWeapon();
        player.DrainEquipedItemDurability(club, 2f);
        // Draining 2 from the club takes only 1 while tempered, and Game.m_durabilityRate must
        // still read 1. The halving therefore must not be left in the global rate.
        Assert.Equal(1f, club.GetMaxDurability() - club.m_durability, 3);
        Assert.Equal(1f, Game.m_durabilityRate);
    }
}

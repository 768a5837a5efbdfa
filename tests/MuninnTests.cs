/*
 * Tests for the raven Muninn, driven through console lines from a player walked up to him. Land
 * sets the chance of an old lore riddle and brings him near the base. Open reads his window and
 * finds which numbered choice holds the right answer. The tests check the outcomes of an answer:
 * the reward, the pin and the Raven's Road for a right one, and the beasts called to the base for
 * a wrong one. They also check that only the first answer counts, how the old riddles cycle, how
 * wisdom changes the choices, how riddles are made, and how often the raven's sighting marks the
 * boss.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GoodTidings.Example;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

public class MuninnTests : WorldTest
{
    private static ZDO Zdo(MuninnVisitor muninn) => muninn.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Matching on the start of the name also counts clones such as "Neck(Clone)".
    /// </summary>
    private static List<Character> Called(string prefab) => Character.GetAllCharacters().Where(c => c.name.StartsWith(prefab)).ToList();

    // Lands him by the base and walks up to him (the window closes past 10 m).
    private MuninnVisitor Land(float loreChance)
    {
        Plugin.MuninnLoreChance.Value = loreChance;
        Run("goodtidings visit muninn", "wait 1");
        var muninn = Object.FindObjectsOfType<MuninnVisitor>().Single();
        // The player is sent to a point 2 m from him, on the line toward the player, well inside
        // the 10 m limit.
        var near = muninn.transform.position + (Host.Player.transform.position - muninn.transform.position).normalized * 2f;
        // Invariant formatting keeps a "." decimal point in the goto coordinates whatever the
        // current culture is.
        Run(System.FormattableString.Invariant($"goto {near.x} {near.z}"));
        return muninn;
    }

    // Opens his window; gives the screen and the number of the old riddle's right answer.
    private string Open(MuninnVisitor muninn, out int right)
    {
        var screen = Run("look goodtidings_muninn", "use", "screen");
        string answer = Text($"$goodtidings_lore{Zdo(muninn).GetInt(MuninnVisitor.LoreKey)}_a");
        // The right answer's text comes from the lore number stored in his ZDO. The multiline
        // pattern finds the screen line "[n] answer" and takes n. Only a single digit is read,
        // which is enough for the five choices that wisdom allows at most.
        right = int.Parse(Regex.Match(screen, @"^\[(\d)\] " + Regex.Escape(answer) + "$", RegexOptions.Multiline).Groups[1].Value);
        return screen;
    }

    [Fact]
    public void ARightAnswerPaysOutAndTellsWhatTheRavenSaw()
    {
        // A lore chance of 100 makes the riddle an old one, so its reward holds the land's rare
        // item.
        var muninn = Land(100f);
        Assert.Contains(Text("$goodtidings_lore_title"), Open(muninn, out int right));
        int pins = Minimap.instance.m_pins.Count;

        var said = Run("click " + right, "wait 1");

        Assert.Contains("answered rightly by Ragnhild", said);
        Assert.Contains(Text("$goodtidings_raven_saw").Replace("$1", Text("$goodtidings_place_Crypt2")), said);
        // Exactly one pin is added, for the place the raven saw.
        Assert.Equal(pins + 1, Minimap.instance.m_pins.Count);
        // an old riddle's reward holds the land's rare, dropped where he stands
        Assert.Contains(Object.FindObjectsOfType<ItemDrop>(), d => d.name.StartsWith("QueenBee") && Utils.DistanceXZ(d.transform.position, muninn.transform.position) < 1f);
        Assert.True(RavensRoad.On(Host.Player));
        Assert.Equal(1, Lore.Wisdom());
        Run("wait 10");
        // The comparison with null uses Unity's test for a destroyed object, so he must be gone
        // after 10 s.
        Assert.True(muninn == null);
    }

    [Fact]
    public void TheRavensRoadTakesOreThroughAPortalOnlyWhileItLasts()
    {
        // With a road of 1 minute, the 60-second wait below ends it.
        Plugin.MuninnRoadMinutes.Value = 1f;
        var muninn = Land(100f);
        Host.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("CopperOre"), 5);
        string blocked = Text("$msg_teleportblocked"), portal = "look portal_wood";
        Assert.Contains(blocked, Run(portal, "use"));
        Open(muninn, out int right);
        Run("click " + right);
        // Ore blocks the portal at first. After a right answer the portal takes the player, who
        // ends up past x = 100.
        Assert.DoesNotContain(blocked, Run(portal, "use"));
        var far = Host.Player.transform.position;
        Assert.True(far.x > 100f);
        Assert.Contains(blocked, Run("wait 60", portal, "use"));
        // Once the road ends, the portal is blocked again and the player is not moved.
        Assert.Equal(far, Host.Player.transform.position);
    }

    [Fact]
    public void AWrongAnswerCallsTheNewestBandsBeastsToTheBase()
    {
        var muninn = Land(100f);
        var home = Zdo(muninn).GetVec3(MuninnVisitor.HomeKey, Vector3.zero);
        Open(muninn, out int right);
        // right % 3 + 1 picks another choice among the three: 1 gives 2, 2 gives 3 and 3 gives 1.
        Assert.Contains("Muninn's cry: 3 Neck come for the base", Run("click " + (right % 3 + 1)));
        var necks = Called("Neck");
        var from = necks.Select(n => Utils.DistanceXZ(n.transform.position, home)).ToList();
        Assert.Equal(3, necks.Count);
        // With no keys set, three Neck come, each 21.5 to 30 m from the base.
        Assert.All(from, d => Assert.InRange(d, 21.5f, 30f));
        Run("wait 3");
        // Each one must be at least 3 m closer after 3 s, compared with its own starting distance.
        Assert.All(necks, n => Assert.True(Utils.DistanceXZ(n.transform.position, home) < from[necks.IndexOf(n)] - 3f));

        // the Plains' band comes four strong
        ZoneSystem.instance.SetGlobalKey("defeated_dragon");
        // Setting defeated_dragon makes the Plains the newest land, whose band is four Goblin.
        MuninnOutcome.CallTheBeasts(home);
        Assert.Equal(4, Called("Goblin").Count);
    }

    [Fact]
    public void TheFirstAnswerWinsAndHeIsTakenAfter()
    {
        var muninn = Land(0f);
        // A lore chance of 0 makes the riddle a made one. The wrong answer given after the right
        // one must change nothing: RightKey stays true and no Neck comes.
        muninn.Answer(true);
        var said = Run("wait 0.05") + Run("look goodtidings_muninn", "use");
        muninn.Answer(false);
        Run("wait 0.05");

        Assert.True(Zdo(muninn).GetBool(MuninnVisitor.RightKey));
        Assert.Empty(Called("Neck"));
        Assert.Contains(Text("$goodtidings_muninn_taken"), said);
        // Once answered he is taken, and his window offers no "[E]" prompt.
        Assert.DoesNotContain("[E]", said);
    }

    [Fact]
    public void EveryOldRiddleIsAskedOnceBeforeTheyStartOver()
    {
        // Lore.Count picks must give each number from 1 to Count once.
        var round = Enumerable.Range(0, Lore.Count).Select(_ => Lore.PickUnasked()).ToList();
        Assert.Equal(Enumerable.Range(1, Lore.Count), round.OrderBy(n => n));

        int next = Lore.PickUnasked();
        // The pick after a full round starts the cycle over, so only its own "goodtidings_lore_n"
        // global key remains set.
        Assert.Equal(new[] { next }, Enumerable.Range(1, Lore.Count).Where(n => ZoneSystem.instance.GetGlobalKey("goodtidings_lore_" + n)));
    }

    [Fact]
    public void WisdomRaisesTheChoicesAndTheExtraReward()
    {
        var seen = new List<(int, int, int)>();
        // Wisdom is read before each add. Up to 4 it gives 3 choices and no extra; from 5 it gives
        // 4 and 1; at 10 it gives 5 and 2. Adding past WisdomMax leaves it at 10.
        for (int i = 0; i <= Lore.WisdomMax + 1; i++)
        {
            seen.Add((Lore.Wisdom(), Lore.Choices(), Lore.ExtraReward()));
            Lore.AddWisdom();
        }
        Assert.Equal((0, 3, 0), seen[0]);
        Assert.Equal((4, 3, 0), seen[4]);
        Assert.Equal((5, 4, 1), seen[5]);
        Assert.Equal((9, 4, 1), seen[9]);
        Assert.Equal((10, 5, 2), seen[10]);
        Assert.Equal((10, 5, 2), seen[11]);
    }

    [Fact]
    public void AMadeRiddleHoldsTheRightAnswerOnceAmongThreeOfEachKind()
    {
        // defeated_eikthyr makes the boss kind possible.
        ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
        var kinds = new[] { "craft", "drop", "station", "boss", "grows" }.ToDictionary(k => k,
            k => new Regex("^" + Regex.Escape(Text("$goodtidings_riddle_" + k)).Replace(@"\$1", ".+").Replace(@"\$2", ".+") + "$"));
        var made = new HashSet<string>();
        var answered = new Dictionary<string, string>();
        for (int seed = 0; seed < 100; seed++)
        {
            var riddle = Riddles.Make(Host.Player, new System.Random(seed));
            string right = riddle.Answers[riddle.Correct];
            Assert.Equal(3, riddle.Answers.Length);
            Assert.Single(riddle.Answers, right);
            // Single makes any riddle that matches no kind, or more than one, fail the test.
            string kind = kinds.Single(k => k.Value.IsMatch(riddle.Text)).Key;
            made.Add(kind);
            // however shuffled, a question keeps its answer (two recipes may share their materials)
            if (kind != "craft") Assert.Equal(answered.TryAdd(riddle.Text, right) ? right : answered[riddle.Text], right);
        }
        // Across the 100 seeds all five kinds must appear.
        Assert.Equal(kinds.Keys.OrderBy(k => k), made.OrderBy(k => k));
        Assert.Equal(Text("$item_trophyeikthyr"), answered[Text("$goodtidings_riddle_boss").Replace("$1", Text("$enemy_eikthyr"))]);
    }

    [Fact]
    public void NothingKnownGivesNoRiddleAndHeSaysSo()
    {
        foreach (var name in new[] { "m_knownRecipes", "m_knownMaterial", "m_knownStations" })
        {
            var field = typeof(Player).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            // Each private known-list on the player is replaced with a new empty instance of its
            // type, so the player knows nothing.
            field.SetValue(Host.Player, System.Activator.CreateInstance(field.FieldType));
        }
        Assert.Null(Riddles.Make(Host.Player, new System.Random(1)));

        Land(0f);
        var said = Run("look goodtidings_muninn", "use", "screen");
        Assert.Contains(Text("$goodtidings_muninn_nothing"), said);
        // With nothing known he says so, and no window opens.
        Assert.Contains("Nothing is open.", said);
    }

    [Fact]
    public void EveryThirdAskTheRavenSeesTheBoss()
    {
        var told = new List<Minimap.PinType>();
        for (int ask = 1; ask <= 3; ask++)
        {
            RavenSaw.Ask(StandInWorld.BasePoint, false);
            told.Add(Minimap.instance.m_pins.Last().m_type);
        }
        var icon = Minimap.PinType.Icon3;
        // The first two asks pin the place the raven saw with Icon3. The third pins the boss at
        // (380, 0, 260).
        Assert.Equal(new[] { icon, icon, Minimap.PinType.Boss }, told);
        Assert.Equal(new Vector3(380f, 0f, 260f), Minimap.instance.m_pins.Single(p => p.m_type == Minimap.PinType.Boss).m_pos);
    }
}

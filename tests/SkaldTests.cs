/*
 * Tests the skald visit through the console helper Run and through direct calls: the skill raise
 * he gives listeners, the Remembered protection on death, loading his songs, choosing where he
 * stands, and how he changes comfort and music volume. The Skald helper starts a visit and writes
 * a stage and two times into his ZDO, so a test can begin at any stage without waiting for him.
 * The skill properties read the host player's skills on every access, so a snapshot must be copied
 * out before later levels are compared with it.
 */
using System.Linq;
using System.Reflection;
using GoodTidings.Example;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

public class SkaldTests : WorldTest
{
    private static Skills Skills => Host.Player.GetSkills();
    /// <summary>
    /// Returns a new array on each call, so a value captured earlier stays fixed while the player's
    /// levels change; Assert.Equal then compares the arrays element by element.
    /// </summary>
    private static float[] Levels => Skills.GetSkillList().Select(s => s.m_level).ToArray();
    /// <summary>
    /// Single fails the test if the skill list lacks this type or holds it more than once.
    /// </summary>
    private static float Level(Skills.SkillType type) => Skills.GetSkillList().Single(s => s.m_info.m_skill == type).m_level;

    // The skald called up and set to a stage, as his owner would, from now.
    private static SkaldVisitor Skald(int stage)
    {
        // TryStart must succeed, or no skald exists to find; Single also fails if a skald from an
        // earlier start is still in the scene.
        Assert.True(Visits.TryStart("skald"));
        var skald = Object.FindObjectsOfType<SkaldVisitor>().Single();
        var zdo = skald.GetComponent<ZNetView>().GetZDO();
        // Both times are set to this same network tick, so the stage counts from now and his next
        // song is due at once.
        var now = ZNet.instance.GetTime().Ticks;
        zdo.Set(SkaldVisitor.StageKey, stage);
        zdo.Set(SkaldVisitor.StageAtKey, now);
        zdo.Set(SkaldVisitor.PlayAtKey, now);
        return skald;
    }

    [Fact]
    public void AListenerIsRaisedOnceAndRememberedAndHisDeathDrainsNothing()
    {
        Assert.Contains("The skald rises at", Run("goodtidings visit skald"));
        // One minute of game time lets him play and raise every skill; the Clubs level is then
        // checked at 21 within three decimals.
        var heard = Run("wait 60");
        Assert.Contains("all your skills grow", heard);
        Assert.Contains("7 skills raised by 5%", heard);
        Assert.Equal(21f, Level(Skills.SkillType.Clubs), 3);
        var raised = Levels;
        // A second wait raises nothing and leaves the levels unchanged, so a listener is raised
        // only once.
        Assert.DoesNotContain("skills raised", Run("wait 30"));
        Assert.Equal(raised, Levels);
        Assert.True(Remembered.On(Host.Player));
        // Dying while Remembered leaves every level at its raised value.
        Assert.Contains("A death while Remembered in Song: no skills drained", Run("die", "wait 1"));
        Assert.Equal(raised, Levels);
    }

    [Fact]
    public void HisSongsPlayAfterASkaldWentWhileTheyLoaded()
    {
        // The songs are loaded once a game: this one starts with none loaded yet.
        typeof(SkaldLook).GetField("_loaded", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        // The first skald starts Playing, which begins loading the songs; he is destroyed a tenth
        // of a second later, before the load reports.
        var first = Skald(SkaldVisitor.Playing);
        Run("wait 0.1");
        ZNetScene.instance.Destroy(first.gameObject);
        // The destroyed skald must not report the songs once the load finishes.
        Assert.DoesNotContain("The skald knows", Run("wait 1"));
        var skald = Skald(SkaldVisitor.Playing);
        // A new skald started after the load reports the songs and plays them.
        Assert.Contains("The skald knows 3 songs", Run("wait 1"));
        Assert.True(skald.GetComponent<AudioSource>().isPlaying);
    }

    [Fact]
    public void TheSpotGoesByComfortThenDistance()
    {
        // From the open side of the shelter, the sheltered spot by the fire wins over nearer ones.
        var home = new Vector3(3f, 0f, -3f);
        // FindSpot returns whether a spot was found, with the spot and its comfort level.
        Assert.True(SkaldVisit.FindSpot(home, out var at, out var comfort));
        Cover.GetCoverForPoint(home + Vector3.up, out var cover, out var roof);
        // The home point counts as sheltered only with cover of at least 0.8 under a roof, as in
        // this call; the chosen spot must still be more comfortable.
        Assert.True(comfort > SE_Rested.CalculateComfortLevel(cover >= 0.8f && roof, home));
        // The chosen spot lies within 4 m of the origin on both x and z.
        Assert.True(Mathf.Abs(at.x) < 4f && Mathf.Abs(at.z) < 4f);
        // On open ground, all alike, he takes the nearest: the point itself.
        var open = new Vector3(0f, 0f, -100f);
        Assert.True(SkaldVisit.FindSpot(open, out at, out _));
        Assert.True(Vector3.Distance(open, at) < 0.01f);
    }

    [Fact]
    public void ThereIsNoSpotUnderALowRoofOrOnWater()
    {
        var open = new Vector3(0f, 0f, -100f);
        // Over the ground and under his head: not a floor to stand on, and no headroom below.
        StandInWorld.Place("wood_roof", open + Vector3.up * 1.7f);
        Assert.True(SkaldVisit.FindSpot(open, out var at, out _));
        // The spot found lies more than 4.65 m from the point along x or z, so it is clear of the
        // roof.
        Assert.True(Mathf.Max(Mathf.Abs(at.x - open.x), Mathf.Abs(at.z - open.z)) > 4.2f + 0.45f);
        // With the water level at the ground's height of 0, no spot is found at all.
        ZoneSystem.instance.m_waterLevel = 0f;
        Assert.False(SkaldVisit.FindSpot(open, out _, out _));
    }

    [Fact]
    public void TheRaiseIsAtLeastHalfALevelStopsAt100AndNeedsTheListenerInRange()
    {
        // A listen of 5 s means each 6 s wait below covers one full listen.
        Plugin.SkaldListenSeconds.Value = 5f;
        Skills.SetSkillLevel(Skills.SkillType.Axes, 1f);
        Skills.SetSkillLevel(Skills.SkillType.Clubs, 40f);
        Skills.SetSkillLevel(Skills.SkillType.Run, 99f);
        Skills.SetSkillLevel(Skills.SkillType.Blocking, 100f);
        var skald = Skald(SkaldVisitor.Playing);
        var player = Host.Player;
        // One metre beyond ListenRange: the wait that follows must raise nothing.
        player.transform.position = skald.transform.position + Vector3.forward * (SkaldVisitor.ListenRange + 1f);
        Run("wait 6");
        Assert.Equal(40f, Level(Skills.SkillType.Clubs));
        player.transform.position = skald.transform.position + Vector3.forward * 2f;
        // At 2 m the listen completes and raises skills.
        Assert.Contains("6 skills raised", Run("wait 6"));
        // Worked through: Axes at 1 would gain 5% or 0.05, so the floor of half a level gives 1.5;
        // Clubs at 40 gains 5% to 42; Run at 99 would reach 103.95 and is held at 100; Blocking is
        // already at 100.
        Assert.Equal(1.5f, Level(Skills.SkillType.Axes), 3);
        Assert.Equal(42f, Level(Skills.SkillType.Clubs), 3);
        Assert.Equal(100f, Level(Skills.SkillType.Run));
        Assert.Equal(100f, Level(Skills.SkillType.Blocking));
    }

    [Fact]
    public void ComfortIsHigherOnlyWithin10mWhileHeIsUp()
    {
        // Comfort is measured 9.5 m and 10.5 m away while he is Rising, then again after his stage
        // is set to Sinking.
        var skald = Skald(SkaldVisitor.Rising);
        Vector3 near = skald.transform.position + Vector3.back * 9.5f, far = skald.transform.position + Vector3.back * 10.5f;
        int upNear = SE_Rested.CalculateComfortLevel(false, near), upFar = SE_Rested.CalculateComfortLevel(false, far);
        skald.GetComponent<ZNetView>().GetZDO().Set(SkaldVisitor.StageKey, SkaldVisitor.Sinking);
        // Within 10 m his presence adds 2 to comfort; beyond it he adds nothing.
        Assert.Equal(2, upNear - SE_Rested.CalculateComfortLevel(false, near));
        Assert.Equal(0, upFar - SE_Rested.CalculateComfortLevel(false, far));
    }

    [Fact]
    public void TheMusicDucksWhileHePlaysFrom25mIn()
    {
        // While Wandering he leaves the music at full volume; only the Playing stage ducks it.
        var skald = Skald(SkaldVisitor.Wandering);
        float At(float distance)
        {
            Host.Player.transform.position = skald.transform.position + Vector3.back * distance;
            // UpdateProximityVolumes returns the volume factor for the player's position just set.
            return MusicVolume.UpdateProximityVolumes();
        }
        Assert.Equal(1f, At(5f));
        skald.GetComponent<ZNetView>().GetZDO().Set(SkaldVisitor.StageKey, SkaldVisitor.Playing);
        // Playing: 0.2 up to 10 m, rising linearly to 1 at 25 m; at 17.5 m it is 0.2 + 0.8 × 7.5 /
        // 15 = 0.6.
        Assert.Equal(0.2f, At(5f), 3);
        Assert.Equal(0.2f, At(10f), 3);
        Assert.Equal(0.6f, At(17.5f), 3);
        Assert.Equal(1f, At(25f), 3);
    }
}

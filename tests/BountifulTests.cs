/*
 * Runs the bountiful season through the example host's command lines and measures how far each
 * kind of work has got, using the ZDO stamps and cooking progress the season shifts. SeasonTest
 * turns a stored tick stamp into seconds of work with Since, and Progress gathers one figure for
 * each kind. End stops the season, so the next world starts with none running. Each test reads
 * Progress before and after running the world, then checks the gain against the configured speed,
 * head start or length.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

/// <summary>The base's pieces as the season finds them, read from the ZDO fields it moves.</summary>
public abstract class SeasonTest : WorldTest
{
    // Ends this test's season the plugin's way, so that no later world finds its flag up.
    protected void End()
    {
        BountifulSeason.Stop();
        Assert.DoesNotContain("The bountiful season is over.", Run("wait 1.1"));
        Assert.False(BountifulSeason.Running);
    }

    protected static double Now => ZNet.instance.GetTimeSeconds();
    protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Ticks are 100 ns, so dividing by 1e7 gives seconds, and a stamp the season moves back reads
    /// as more work done.
    /// </summary>
    protected static double Since(Component c, int field) => (ZNet.instance.GetTime().Ticks - Zdo(c).GetLong(field)) / 1e7;
    protected static T One<T>() where T : Component => Object.FindObjectsOfType<T>().First();
    protected static Fermenter Fermenter(bool full) => Object.FindObjectsOfType<Fermenter>().First(f => (f.GetContent() != "") == full);

    // Seconds of work each kind has done: crop, hive, full fermenter, smelter, cooking slot.
    protected static double[] Progress() =>
    [
        Since(One<Plant>(), ZDOVars.s_plantTime), Since(One<Beehive>(), ZDOVars.s_lastTime),
        Since(Fermenter(true), ZDOVars.s_startTime), Since(One<Smelter>(), ZDOVars.s_startTime), Zdo(One<CookingStation>()).GetFloat("slot0"),
    ];
}

public class BountifulTests : SeasonTest
{
    [Fact]
    public void TheSeasonMovesEachKindsTimerByItsSpeed()
    {
        var (before, start) = (Progress(), Now);
        Assert.Contains("Visit started.", Run("goodtidings visit bountiful", "wait 20"));
        var (after, elapsed) = (Progress(), Now - start);
        // Growing Speed 20 for the crop and the hive, Speed 8 for the rest; passes come each second.
        double[] speeds = [20, 20, 8, 8, 8];
        for (var i = 0; i < speeds.Length; i++)
            Assert.InRange(after[i] - before[i], speeds[i] * (elapsed - 1), speeds[i] * elapsed + 0.1);
        Assert.Contains("EventArea", Run("pins"));
        End();
    }
}

public class BountifulRuleTests : SeasonTest
{
    [Fact]
    public void HeadStartOnceEmptyFermenterUntouchedCookingHeldShort()
    {
        Plugin.BountifulHeadStart.Value = 10f;
        Plugin.BountifulGrowSpeed.Value = 1f;
        var cooking = One<CookingStation>();
        var cookTime = cooking.m_conversion[0].m_cookTime;
        // The slot is three seconds short of done, so the run would finish it.
        Zdo(cooking).Set("slot0", cookTime - 3f);
        var (plant, hive, start) = (Progress()[0], Progress()[1], Now);
        Run("goodtidings visit bountiful");
        var held = 0f;
        // 12 s: three scans find the crop and the hive again.
        for (var i = 0; i < 240; i++)
        {
            Engine.Frame(Example.Host.FrameTime);
            if (Zdo(cooking).GetString("slot0") == "RawMeat") held = Mathf.Max(held, Zdo(cooking).GetFloat("slot0"));
        }
        var elapsed = Now - start;
        // A head start of 10 adds 600 s once, on top of the elapsed time, even though later scans
        // find the crop again; speed 1 adds nothing more.
        Assert.InRange(Progress()[0] - plant, elapsed + 599.9, elapsed + 600.1);
        Assert.InRange(Progress()[1] - hive, elapsed + 599.9, elapsed + 600.1);
        Assert.Equal(0L, Zdo(Fermenter(false)).GetLong(ZDOVars.s_startTime));
        // While the meat is still raw, its progress peaks one 0.05 s frame short of done (12 s
        // over 240 frames), and then it cooks by itself.
        Assert.Equal(cookTime - 0.05f, held, 3);
        Assert.Equal("CookedMeat", Zdo(cooking).GetString("slot0"));
        End();
    }

    [Fact]
    public void OneSeasonAtATimeUntilItsMinutesEnd()
    {
        Plugin.BountifulMinutes.Value = 1f;
        Run("goodtidings visit bountiful");
        Assert.Contains("A bountiful season is already going on.", Run("goodtidings visit bountiful"));
        Assert.False(Visits.TryStart("bountiful", Vector3.zero));
        Assert.Contains("The bountiful season is over.", Run("wait 61"));
        var (before, start) = (Progress()[0], Now);
        Run("wait 5");
        // Once the season is over, the crop's timer gains only real time again.
        Assert.Equal(Now - start, Progress()[0] - before, 2);
        Assert.Contains("Visit started.", Run("goodtidings visit bountiful"));
        End();
    }
}

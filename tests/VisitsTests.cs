/*
 * Tests when visits may start: a raid timer that sends a visit instead, the reasons the command
 * gives for refusing, and a server's settings applied on a client. Join replaces the network with
 * one that is not a server, then advances one frame. The last test boots a second folder as the
 * client, delivers the package the server last sent, and checks that the client's own config files
 * are untouched until the sync is disposed.
 */
using System.IO;
using System.Linq;
using GoodTidings.Example;
using UnityEngine;
using Xunit;

namespace GoodTidings.Tests;

public class VisitsTests : WorldTest
{
    private static string Raid => Localization.instance.Localize("$event_army_start");
    private static string RaidEnd => Localization.instance.Localize("$event_army_end");

    // This machine as a client of a server elsewhere: its network is made again, as no server.
    private static void Join()
    {
        Object.DestroyImmediate(ZNet.instance.gameObject);
        var net = new GameObject("_ZNet");
        // Made inactive so the component's Awake runs only after m_isServer is set.
        net.SetActive(false);
        net.AddComponent<ZNet>().m_isServer = false;
        net.SetActive(true);
        Host.Run(Host.FrameTime);
    }

    [Fact]
    public void TheRaidTimerSendsAVisitInsteadUnlessTheChanceOrTheVisitsSayNo()
    {
        // Only the trader is left switched on.
        foreach (var visit in new[] { Plugin.BountifulEnabled, Plugin.MuninnEnabled, Plugin.DvergerEnabled, Plugin.SkaldEnabled }) visit.Value = false;
        Plugin.VisitChance.Value = 100f;
        // At 100% chance the random event becomes the trader's arrival and no raid.
        var shown = Run("devcommands", "randomevent");
        Assert.Contains(Localization.instance.Localize("$goodtidings_trader_arrives"), shown);
        Assert.DoesNotContain(Raid, shown);
        // No raid is going on: ending one shows nothing.
        Assert.Equal("", Run("stopevent").Trim());
        Assert.Equal(1, TraderVisitor.Count);

        // At 0% chance the raid comes as usual.
        Plugin.VisitChance.Value = 0f;
        Assert.Contains(Raid, Run("randomevent"));
        Assert.Contains(RaidEnd, Run("stopevent"));

        // The only visit switched on is here already: none can start, and the raid comes.
        Plugin.VisitChance.Value = 100f;
        // The trader is still here, so no visit can start and the raid comes instead.
        Assert.Contains(Raid, Run("randomevent"));
        Assert.Equal(1, TraderVisitor.Count);
    }

    [Fact]
    public void TheCommandSaysWhyNoVisitStarts()
    {
        Plugin.SkaldEnabled.Value = false;
        Assert.Contains("Visit started.", Run("goodtidings visit trader"));
        Assert.Contains("Dagny is still here: one at a time.", Run("goodtidings visit trader"));
        // A visit switched off is refused by name.
        Assert.Contains("skald is switched off in the settings.", Run("goodtidings visit skald"));
        Join();
        // A client without devcommands may not start a visit.
        Assert.Contains("Host or devcommands only.", Run("goodtidings visit"));
        Terminal.m_cheat = true;  // an admin's devcommands on a server
        Host.Player.transform.position = new Vector3(300f, 0f, 300f);
        // Far from any base the base value is 0, below the 3 a visit needs.
        Assert.Contains("Not at a base here (base value 0, visits need 3): go home first.", Run("goodtidings visit"));
    }

    [Fact]
    public void AServersSettingsApplyOnAClientUntilItLeaves()
    {
        // The server: its own stock file, and a change of its values that it sends to everyone.
        File.WriteAllText(StockFile.FilePath, "{ \"findOtherMods\": false }");
        Plugin.VisitChance.Value = 55f;
        // The last settings package the server sent, kept to deliver to the client later.
        var package = (ZPackage)ZRoutedRpc.instance.m_sent.Last(s => s.method == Plugin.Guid + "_ServerSettings").parameters[0];

        var client = Path.Combine(Folder, "client");
        Host.Boot(client, echo: false);
        Join();
        var files = Directory.GetFiles(Path.Combine(client, "BepInEx", "config")).Select(File.ReadAllText).ToList();
        // A client that joins asks the server for its settings.
        Assert.Contains(ZRoutedRpc.instance.m_sent, s => s.method == Plugin.Guid + "_AskServerSettings");
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Plugin.Guid + "_ServerSettings", package);

        Assert.Equal(55f, Plugin.VisitChance.Value);
        Assert.False(StockFile.FindOtherMods);
        // The stock text in force now came from the server.
        Assert.True(Plugin.Synced.TextFromServer("Stock"));
        Assert.Contains("(the server's applies)", Run("goodtidings found"));
        // A local change while synced must not be written to the client's files.
        Plugin.SkaldVolume.Value = 50f;  // his own setting, changed meanwhile
        Assert.Equal(files, Directory.GetFiles(Path.Combine(client, "BepInEx", "config")).Select(File.ReadAllText).ToList());

        Plugin.Synced.Dispose();
        // Disposing the sync restores the client's own values, and the file then holds them along
        // with his own later change.
        Assert.Equal(30f, Plugin.VisitChance.Value);
        Assert.True(StockFile.FindOtherMods);
        Assert.False(Plugin.Synced.TextFromServer("Stock"));
        var cfg = File.ReadAllText(Path.Combine(client, "BepInEx", "config", Plugin.Guid + ".cfg"));
        Assert.Contains("Visit Chance = 30" + System.Environment.NewLine, cfg);
        Assert.Contains("Song Volume = 50" + System.Environment.NewLine, cfg);
    }
}

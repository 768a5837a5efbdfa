/*
 * Checks what loading leaves on disk and what the console command answers with no arguments or an
 * unknown visit. The settings are found by reflection over Plugin's private static fields, so
 * adding or removing a setting changes the expected count of 26.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace GoodTidings.Tests;

public class StartTests : WorldTest
{
    [Fact]
    public void LoadingWritesEverySettingAndTheStockExample()
    {
        var config = File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg"));
        var entries = typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>().ToList();
        Assert.Equal(26, entries.Count);
        foreach (var entry in entries)
        {
            Assert.Contains($"[{entry.Definition.Section}]", config);
            // Only the first line of a multi-line description is matched.
            Assert.Contains("## " + entry.Description.Description.Split('\n')[0], config);
            Assert.Contains($"{entry.Definition.Key} = {entry.GetSerializedValue()}", config);
        }
        // The stock file is written on load with findOtherMods switched on.
        Assert.Contains("\"findOtherMods\": true", File.ReadAllText(StockFile.FilePath));
    }

    [Fact]
    public void TheCommandAnswersItsUsageAndTheVisitsThereAre()
    {
        Assert.Contains("goodtidings visit [trader|bountiful|muninn|dverger|skald] | goodtidings found", Run("goodtidings"));
        Assert.Contains("No visit called nosuch: trader, bountiful, muninn, dverger, skald.", Run("goodtidings visit nosuch"));
    }
}

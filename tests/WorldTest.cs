using System;
using System.IO;
using System.Linq;
using GoodTidings.Example;
using Xunit;

// The plugin, its Harmony patches and the stand-in world are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GoodTidings.Tests;

/// <summary>
/// A fresh world in a folder of its own, with the plugin loaded as the example loads it. A test
/// fails when anything in it threw or logged an error.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "goodtidings-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _output = new();
    private readonly TextWriter _out = System.Console.Out, _error = System.Console.Error;

    protected WorldTest()
    {
        Directory.CreateDirectory(Folder);
        System.Console.SetOut(_output);
        System.Console.SetError(_output);
        Host.Boot(Folder, echo: false);
    }

    /// <summary>Runs the player's lines; gives back what the game showed and logged meanwhile.</summary>
    protected string Run(params string[] lines) => Output(() => { foreach (var line in lines) Host.Line(line); });

    /// <summary>A token in the game's words.</summary>
    protected static string Text(string token) => Localization.instance.Localize(token);

    /// <summary>Does something; gives back what the game showed and logged meanwhile.</summary>
    protected string Output(Action act)
    {
        int shown = Host.Shown.Count, logged = _output.ToString().Length;
        act();
        return string.Join("\n", Host.Shown.Skip(shown)) + "\n" + _output.ToString().Substring(logged);
    }

    public void Dispose()
    {
        UnityEngine.Engine.Reset();
        System.Console.SetOut(_out);
        System.Console.SetError(_error);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
        var output = _output.ToString();
        Assert.DoesNotContain("Exception", output);
        Assert.DoesNotContain("[Error", output);
    }
}

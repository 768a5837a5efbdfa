using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace Nick.Shared;

/// <summary>
/// A plugin's words, embedded as assets/translations/&lt;language&gt;.json, added to the game's
/// Localization for the game's language; English fills in what that language lacks.
/// </summary>
internal static class Translations
{
    private static readonly List<string> Added = new();

    internal static void Load(BaseUnityPlugin plugin)
    {
        var words = Read(plugin, "English");
        var language = Localization.instance.GetSelectedLanguage();
        if (language != "English")
            foreach (var word in Read(plugin, language)) words[word.Key] = word.Value;
        foreach (var word in words)
        {
            Localization.instance.AddWord(word.Key, word.Value);
            Added.Add(word.Key);
        }
    }

    /// <summary>The words of one language, none when the plugin doesn't have it.</summary>
    private static Dictionary<string, string> Read(BaseUnityPlugin plugin, string language)
    {
        var assembly = plugin.GetType().Assembly;
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(r => r.EndsWith(".translations." + language + ".json"));
        if (resource == null) return new Dictionary<string, string>();
        using var reader = new StreamReader(assembly.GetManifestResourceStream(resource));
        return JObject.Parse(reader.ReadToEnd()).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
    }

    internal static void Unload()
    {
        // The game has no call to take a word back, so they come out of its table.
        if (Localization.instance != null && AccessTools.Field(typeof(Localization), "m_translations")?.GetValue(Localization.instance) is Dictionary<string, string> table)
            foreach (var key in Added) table.Remove(key);
        Added.Clear();
    }
}

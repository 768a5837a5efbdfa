using System.Collections.Generic;
using System.Linq;

namespace GoodTidings;

/// <summary>
/// The stock of old riddles. Each holds its question and three answers in its
/// own $keys. Wisdom is the count of riddles banked as world keys, up to ten;
/// it raises the choices offered and the extra reward.
/// </summary>
static class Lore
{
    private const string WisdomKey = "goodtidings_wisdom_";
    internal const int WisdomMax = 10;

    internal const int Count = 26;
    private const string AskedKey = "goodtidings_lore_";

    /// <summary>Riddles banked in this world, up to ten.</summary>
    internal static int Wisdom()
    {
        ZoneSystem zones = ZoneSystem.instance;
        // This counts every wisdom key set from 1 to 10 rather than reading the highest one.
        // AddWisdom fills them in order.
        return zones == null ? 0 : Enumerable.Range(1, WisdomMax).Count(n => zones.GetGlobalKey(WisdomKey + n));
    }

    /// <summary>Banks one riddle, until Wisdom is full.</summary>
    internal static void AddWisdom()
    {
        int has = Wisdom();
        // With 3 banked, this sets goodtidings_wisdom_4. Once all ten are set, nothing changes.
        if (has < WisdomMax) ZoneSystem.instance.SetGlobalKey(WisdomKey + (has + 1));
    }

    /// <summary>How many choices to offer: three, four from five wisdom, five at full wisdom.</summary>
    internal static int Choices() => Wisdom() >= WisdomMax ? 5 : Wisdom() < 5 ? 3 : 4;

    /// <summary>The extra reward for the wisdom reached: one per five, at most two.</summary>
    internal static int ExtraReward() => System.Math.Min(2, Wisdom() / 5);

    /// <summary>
    /// The next riddle to offer, or -1 without a world. Each riddle is asked
    /// once before the pool starts over.
    /// </summary>
    internal static int PickUnasked()
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return -1;
        // Asked riddles are stored as world keys, so the pool belongs to the world rather than to
        // one player.
        List<int> left = Enumerable.Range(1, Count).Where(n => !zones.GetGlobalKey(AskedKey + n)).ToList();
        if (left.Count == 0)
        {
            // When all 26 have been asked, every key is cleared. The pick is then marked again, so
            // the new round starts with one riddle already asked.
            for (int n = 1; n <= Count; n++) zones.RemoveGlobalKey(AskedKey + n);
            left = Enumerable.Range(1, Count).ToList();
        }
        int pick = left[UnityEngine.Random.Range(0, left.Count)];
        zones.SetGlobalKey(AskedKey + pick);
        return pick;
    }

    /// <summary>
    /// The riddle's question with its three answers in a random order, the
    /// true one among them.
    /// </summary>
    internal static Riddle Riddle(int n, System.Random rnd)
    {
        // "_a" always holds the true answer; "_b" and "_c" are the wrong ones.
        string Localized(string k) => Localization.instance.Localize("$goodtidings_lore" + n + "_" + k);
        string real = Localized("a");
        // Sorting on random numbers from the caller's rnd shuffles the answers, so the same seed
        // gives the same order.
        List<string> order = new List<string> { real, Localized("b"), Localized("c") }.OrderBy(_ => rnd.Next()).ToList();
        return new Riddle { Text = Localized("q"), Answers = order.ToArray(), Correct = order.IndexOf(real), IsLore = true };
    }
}

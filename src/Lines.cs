/*
 * Turns a moment key into a $ token for the game's localisation, and picks one numbered variant at
 * random when Counts knows the key.
 */
using System.Collections.Generic;

namespace GoodTidings;

/// <summary>
/// Random lines for moments said over and over: each key here has that many
/// numbered variants, and any other key is used as it is.
/// </summary>
static class Lines
{
    /// <summary>
    /// Each value is how many variants Pick chooses among, numbered from 1.
    /// </summary>
    static readonly Dictionary<string, int> Counts = new()
    {
        { "goodtidings_trader_greet", 5 },
        { "goodtidings_trader_hello", 5 },
        { "goodtidings_trader_bought", 5 },
        { "goodtidings_trader_sold", 4 },
        { "goodtidings_trader_goodbye", 4 },
        { "goodtidings_trader_leaving", 3 },
        { "goodtidings_trader_talk", 10 },
        { "goodtidings_atlas_munch", 3 },
        { "goodtidings_atlas_fed", 3 },
        { "goodtidings_atlas_full", 2 },
        { "goodtidings_bountiful", 3 },
        { "goodtidings_muninn_right", 3 },
        { "goodtidings_muninn_wrong", 3 },
        { "goodtidings_dverger_helped", 3 },
        { "goodtidings_dverger_nofire", 2 },
        { "goodtidings_dverger_rest", 2 },
        { "goodtidings_dverger_fed", 3 },
        { "goodtidings_dverger_full", 2 },
        { "goodtidings_dverger_thanks", 3 },
        { "goodtidings_dverger_done", 2 },
        { "goodtidings_skald_risen", 3 },
        { "goodtidings_skald_begin", 3 },
        { "goodtidings_skald_between", 3 },
        { "goodtidings_skald_bow", 3 },
        { "goodtidings_dverger_neglected", 3 },
        { "goodtidings_dverger_cold", 2 },
        { "goodtidings_dverger_firefound", 2 },
    };

    internal static string Pick(string moment)
    {
        // Random.Range with ints leaves out its upper bound, so n + 1 gives 1 to n:
        // goodtidings_trader_sold yields $goodtidings_trader_sold1 to 4. An unknown key yields
        // just $ and the key.
        return Counts.TryGetValue(moment, out int n) ? "$" + moment + UnityEngine.Random.Range(1, n + 1) : "$" + moment;
    }
}

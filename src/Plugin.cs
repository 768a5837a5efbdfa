/*
 * The BepInEx entry point. Awake binds the options: most go through ServerSettings so a server's
 * values reach its clients, while song volume, music near the skald and debug logging stay local.
 * It then adds the synced stock file, applies the Harmony patches, registers the prefabs if a
 * scene already exists, and sets up commands, map pins and networking. Update drives the per-frame
 * ticks of the synced settings, riddle window, stock file and Dvergr band. OnDestroy undoes this
 * setup, unpatching first, then clears each system's static state.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HeaveHo.Shared;
using Nick.Shared;

namespace GoodTidings;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "modauthor.GoodTidings";
    public const string Name = "GoodTidings";
    public const string Version = "1.0.0";

    internal static Plugin Instance;
    internal static ManualLogSource Log;
    /// <summary>
    /// Created in Awake before any synced Bind; Update and OnDestroy null-check it.
    /// </summary>
    internal static ServerSettings Synced;

    internal static ConfigEntry<bool> Enabled;

    // 01
    internal static ConfigEntry<float> VisitChance;
    // 02
    internal static ConfigEntry<bool> TraderEnabled;
    internal static ConfigEntry<float> TraderMinutes;
    // 03
    internal static ConfigEntry<bool> BountifulEnabled;
    internal static ConfigEntry<float> BountifulMinutes, BountifulSpeed, BountifulHeadStart, BountifulGrowSpeed;
    // 04
    internal static ConfigEntry<bool> MuninnEnabled;
    /// <summary>
    /// Bound below with the ranges BepInEx holds them to: 1–30 minutes of stay, 0–100 percent for
    /// old riddles, 0–60 minutes of road.
    /// </summary>
    internal static ConfigEntry<float> MuninnMinutes, MuninnLoreChance, MuninnRoadMinutes;
    // 05
    internal static ConfigEntry<bool> DvergerEnabled;
    internal static ConfigEntry<float> DvergerMinutes, TemperedMinutes, TemperedWear;
    internal static ConfigEntry<int> DvergerMeals;
    // 06
    internal static ConfigEntry<bool> SkaldEnabled;
    internal static ConfigEntry<float> SkaldSkillGain, SkaldListenSeconds, SkaldNoDrainMinutes, SkaldVolume, SkaldMusicDuck;
    internal static ConfigEntry<int> SkaldComfort;
    // 09
    internal static ConfigEntry<bool> DebugLogging;

    private Harmony _harmony;

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        Translations.Load(this);

        // Saving is held off while the entries are bound, then turned back on, so the config file
        // is written once at the end.
        Config.SaveOnConfigSet = false;
        Synced = new ServerSettings(Guid, Config, Logger);

        Enabled = Synced.Bind("01 - General", "Enabled", true, "Good visits can take the place of a raid.");

        // A percent; AcceptableValueRange keeps it between 0 and 100.
        VisitChance = Synced.Bind("01 - General", "Visit Chance", 30f,
            "When the game's raid timer picks a raid, the percent chance it is a good visit instead (0 = never, 100 = only visits).",
            new AcceptableValueRange<float>(0f, 100f));

        TraderEnabled = Synced.Bind("02 - Wandering Trader", "Enabled", true, "A travelling trader can stop by your base.");
        TraderMinutes = Synced.Bind("02 - Wandering Trader", "Stay Minutes", 6f, "How long the trader stays before moving on.",
            new AcceptableValueRange<float>(1f, 30f));

        BountifulEnabled = Synced.Bind("03 - Bountiful Season", "Enabled", true,
            "A warm season can come over the base: for a while crops grow, beehives fill, and fermenters, smelters, kilns and cooking stations work much faster.");
        BountifulMinutes = Synced.Bind("03 - Bountiful Season", "Minutes", 5f, "How long it lasts.", new AcceptableValueRange<float>(1f, 20f));
        BountifulSpeed = Synced.Bind("03 - Bountiful Season", "Speed", 8f, "How much faster things work meanwhile (8: eight times as fast).",
            new AcceptableValueRange<float>(1f, 30f));
        BountifulGrowSpeed = Synced.Bind("03 - Bountiful Season", "Growing Speed", 20f,
            "Crops, saplings and beehives take far longer than the rest: how much faster they go meanwhile (20: twenty times as fast).",
            new AcceptableValueRange<float>(1f, 60f));
        // A head start of 0 adds no extra growing time.
        BountifulHeadStart = Synced.Bind("03 - Bountiful Season", "Head Start Minutes", 0f,
            "Crops, saplings and beehives take far longer than the rest: this much growing time at once when the season first reaches them.",
            new AcceptableValueRange<float>(0f, 120f));

        MuninnEnabled = Synced.Bind("04 - Muninn Riddle", "Enabled", true,
            "Odin's raven of memory can land at the base with one riddle: a reward for the right answer, the land's beasts for a wrong one.");
        MuninnMinutes = Synced.Bind("04 - Muninn Riddle", "Stay Minutes", 5f, "How long he waits for an answer.", new AcceptableValueRange<float>(1f, 30f));
        MuninnLoreChance = Synced.Bind("04 - Muninn Riddle", "Old Riddle Chance", 35f,
            "The percent chance he asks one of the old riddles (from the Eddas and Valheim's story, none repeated until all are asked) instead of one made from what the player remembers. A right answer also opens the raven's road.",
            new AcceptableValueRange<float>(0f, 100f));
        MuninnRoadMinutes = Synced.Bind("04 - Muninn Riddle", "Ravens Road Minutes", 10f,
            "After an old riddle answered rightly: how long portals take everything (metals and ores too) for those near him.",
            new AcceptableValueRange<float>(0f, 60f));

        DvergerEnabled = Synced.Bind("05 - Wounded Dvergr", "Enabled", true,
            "A wounded Dvergr can be found near the base: help him up, and he rests by a fire; feed him in time and he mends and tempers everyone's gear, leave him and his kin come for the base.");
        DvergerMinutes = Synced.Bind("05 - Wounded Dvergr", "Stay Minutes", 10f,
            "How long there is to help and feed him before he limps off.", new AcceptableValueRange<float>(3f, 30f));
        // An int range: 1 to 10 meals.
        DvergerMeals = Synced.Bind("05 - Wounded Dvergr", "Meals", 3, "How many meals he needs.", new AcceptableValueRange<int>(1, 10));
        TemperedMinutes = Synced.Bind("05 - Wounded Dvergr", "Tempered Minutes", 30f, "How long gear stays tempered after he's healed.",
            new AcceptableValueRange<float>(1f, 180f));
        TemperedWear = Synced.Bind("05 - Wounded Dvergr", "Tempered Wear", 50f, "The percent of the usual wear tempered gear takes.",
            new AcceptableValueRange<float>(0f, 100f));

        SkaldEnabled = Synced.Bind("06 - Skald", "Enabled", true,
            "A long-dead skald can rise at the most comfortable spot in the base and play: comfort near him is higher, and listening to him raises every skill a little, once a visit.");
        // Worked from the description: at skill level 40 and a 5% gain the rise is 2 levels, while
        // at level 4 it is the half-level minimum.
        SkaldSkillGain = Synced.Bind("06 - Skald", "Skill Gain", 5f,
            "Each skill rises by this percent of its level (at least half a level) for a player who listens (a death takes 25%).",
            new AcceptableValueRange<float>(0f, 25f));
        SkaldListenSeconds = Synced.Bind("06 - Skald", "Listen Seconds", 30f, "How long a player must stay near him for the skill-ups.",
            new AcceptableValueRange<float>(5f, 300f));
        SkaldNoDrainMinutes = Synced.Bind("06 - Skald", "No Skill Drain Minutes", 30f, "How long a listener's next death drains no skills (\"Remembered in Song\").",
            new AcceptableValueRange<float>(0f, 240f));
        SkaldComfort = Synced.Bind("06 - Skald", "Comfort", 2, "How much comfort he adds near him while he plays.", new AcceptableValueRange<int>(0, 5));
        // Bound with Config rather than Synced, so each player keeps their own value whatever the
        // server sets.
        SkaldVolume = Config.Bind("06 - Skald", "Song Volume", 80f, new ConfigDescription(
            "How loud his song is for you (your own setting; the game's sound effects volume applies too).", new AcceptableValueRange<float>(0f, 100f)));
        SkaldMusicDuck = Config.Bind("06 - Skald", "Music Near Skald", 20f, new ConfigDescription(
            "How loud the game's own music is when you're near him (percent of its usual volume: 0 silences it; your own setting). It fades down within 25 m and is lowest within 10 m.",
            new AcceptableValueRange<float>(0f, 100f)));

        // Local only; Debug reads it, so Debug must not be called before Awake has bound it.
        DebugLogging = Config.Bind("09 - Testing", "Debug Logging", false, "Log why a visit did or didn't happen.");

        // The stock file is a synced option: a server's own file decides what everyone
        // is given; offline, the file in your game folder is yours.
        Synced.AddText(StockFile.SyncKey, StockFile.OwnText, StockFile.Use);
        // Paired with StockFile.Unwatch in OnDestroy.
        StockFile.Watch();

        Config.SaveOnConfigSet = true;
        Config.Save();

        _harmony = new Harmony(Guid);
        // PatchAll applies every Harmony patch in this assembly, including the ZNet.Awake postfix
        // in Net.
        _harmony.PatchAll(typeof(Plugin).Assembly);
        // When no ZNetScene exists yet, no prefab is registered here.
        if (ZNetScene.instance)
        {
            TraderPrefab.Register(ZNetScene.instance);
            MuninnPrefab.Register(ZNetScene.instance);
            DvergerPrefab.Register(ZNetScene.instance);
            SkaldPrefab.Register(ZNetScene.instance);
        }

        Commands.Register();
        MapPins.CleanUp();
        // Does nothing while no routed RPC exists; the ZNet.Awake postfix registers once a network
        // starts.
        Net.Register();
        Log.LogInfo($"{Name} {Version} loaded");
    }

    private void Update()
    {
        // Synced may be null if Awake threw before it was created.
        Synced?.Update();
        RiddleWindow.Tick();
        StockFile.Tick();
        DvergerBand.Tick();
    }

    private void OnDestroy()
    {
        // Unpatching first keeps patched methods from calling into the systems cleared below.
        _harmony?.UnpatchAll(Guid);
        Commands.Unregister();
        Net.Unregister();
        BountifulSeason.Stop();
        MapPins.CleanUp();
        TraderPrefab.Unregister();
        MuninnPrefab.Unregister();
        DvergerPrefab.Unregister();
        SkaldPrefab.Unregister();
        SaddleBag.Clear();
        Tempered.Unload();
        DvergerBand.Unload();
        Remembered.Unload();
        RavensRoad.Unload();
        RiddleWindow.Close();
        GameUi.Destroy();
        StockFile.Unwatch();
        // Disposed near the end, after the systems that read its settings are stopped.
        Synced?.Dispose();
        Translations.Unload();
    }

    internal static void Debug(string msg)
    {
        // Debug messages go out at info level, and only while the local Debug Logging option is
        // on.
        if (DebugLogging.Value) Log.LogInfo(msg);
    }
}

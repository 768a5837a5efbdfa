// Stand-in for the game's Localization: English words for the $tokens the game and the stand-in world use, and words plugins add.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    private static readonly Regex Token = new Regex(@"\$([A-Za-z_][A-Za-z0-9_]*)");

    // Word by token, without the $.
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Fills only the fixed English table below; the game loads its words for the chosen language,
    /// so a game token missing from this table comes out as [token] here.
    /// </summary>
    private Localization()
    {
        foreach (var pair in GameWords) m_translations[pair.Key] = pair.Value;
    }

    /// <summary>
    /// Always English, whatever the setting, unlike the game, which reports the language the player
    /// chose.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string value) => m_translations[key] = value;

    // Every $token replaced by its word; a token without a word becomes [token]. $1 and the like stay.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
    }

    // The text localized, then $1, $2 ... filled with the words, each localized too.
    public string Localize(string text, params string[] words)
    {
        var result = Localize(text);
        for (int i = words.Length; i >= 1; i--) result = result.Replace("$" + i, Localize(words[i - 1]));
        return result;
    }

    // The game's own words for what the stand-in shows.
    private static readonly Dictionary<string, string> GameWords = new Dictionary<string, string>
    {
        { "KEY_Use", "E" },
        { "menu_yes", "Yes" }, { "menu_no", "No" },
        { "msg_cantuseon", "That can't be used there" },
        { "msg_skills_lowered", "Your skills have weakened" },
        { "msg_youdied", "You died" },
        { "msg_bought", "Bought $1" },
        { "msg_sold", "Sold $1 for $2 coins" },
        { "msg_notenoughcoins", "Not enough coins" },
        { "msg_inventoryfull", "Your inventory is full" },
        { "msg_nothingtosell", "You have nothing the trader wants" },
        { "msg_added", "Added" }, { "msg_spawnpointset", "You will wake here" },
        { "msg_doorlocked", "It's locked" },
        { "msg_teleportblocked", "Some of what you carry may not pass through a portal" }, { "msg_repaired", "mended" },
        { "piece_portal", "Portal" },
        { "hud_empty", "Empty" }, { "hud_ready", "Ready" }, { "hud_fuel", "Fuel" },
        { "piece_use", "Use" }, { "piece_sleep", "Sleep" }, { "piece_sit", "Sit" },
        { "piece_door_open", "Open" }, { "piece_door_close", "Close" },
        { "piece_plant_growing", "Growing" }, { "piece_plant_healthy", "Healthy" },
        { "piece_beehive_honey", "Honey" }, { "piece_fermenter_fermenting", "Fermenting" },
        { "piece_smelter_ore", "Ore" }, { "piece_smelter_bars", "Bars ready" },
        { "piece_cooking", "Cooking" }, { "piece_cooked", "Cooked" },
        { "piece_fire", "Campfire" }, { "piece_bed", "Bed" }, { "piece_chair", "Chair" },
        { "piece_workbench", "Workbench" }, { "piece_forge", "Forge" }, { "piece_cauldron", "Cauldron" },
        { "piece_stonecutter", "Stonecutter" }, { "piece_artisanstation", "Artisan table" },
        { "piece_door", "Wood door" }, { "piece_roof", "Wood roof" }, { "piece_wall", "Wood wall" },
        { "piece_beehive", "Beehive" }, { "piece_fermenter", "Fermenter" }, { "piece_smelter", "Smelter" },
        { "piece_cookingstation", "Cooking station" }, { "piece_sapling_carrot", "Carrot seedling" },
        { "piece_pot", "Clay pot" }, { "piece_lanternpole", "Dvergr lantern pole" }, { "piece_irongrate", "Iron grate" },
        { "biome_meadows", "Meadows" }, { "biome_blackforest", "Black Forest" }, { "biome_swamp", "Swamp" },
        { "biome_mountain", "Mountain" }, { "biome_plains", "Plains" }, { "biome_mistlands", "Mistlands" },
        { "biome_ashlands", "Ashlands" }, { "biome_deepnorth", "Deep North" }, { "biome_ocean", "Ocean" },
        { "enemy_eikthyr", "Eikthyr" }, { "enemy_gdking", "The Elder" }, { "enemy_bonemass", "Bonemass" },
        { "enemy_dragon", "Moder" }, { "enemy_goblinking", "Yagluth" }, { "enemy_seekerqueen", "The Queen" },
        { "enemy_fader", "Fader" },
        { "enemy_lox", "Lox" }, { "enemy_dverger", "Dvergr rogue" }, { "enemy_dvergermage", "Dvergr mage" },
        { "enemy_neck", "Neck" }, { "enemy_greydwarf", "Greydwarf" }, { "enemy_draugr", "Draugr" },
        { "enemy_wolf", "Wolf" }, { "enemy_goblin", "Fuling" }, { "enemy_seeker", "Seeker" },
        { "enemy_charred", "Charred warrior" }, { "enemy_skeleton", "Skeleton" }, { "enemy_boar", "Boar" },
        { "enemy_deer", "Deer" }, { "npc_hildir", "Hildir" }, { "npc_player", "Viking" },
        { "se_rested", "Rested" }, { "se_softdeath", "Corpse run" }, { "se_wet", "Wet" },
        { "skill_swords", "Swords" }, { "skill_clubs", "Clubs" }, { "skill_axes", "Axes" }, { "skill_bows", "Bows" },
        { "skill_blocking", "Blocking" }, { "skill_run", "Run" }, { "skill_jump", "Jump" }, { "skill_cooking", "Cooking" },
        { "skill_farming", "Farming" }, { "skill_crafting", "Crafting" }, { "skill_woodcutting", "Woodcutting" },
        { "skill_pickaxes", "Pickaxes" },
        { "event_army_start", "The woods rise against your home" }, { "event_army_end", "The woods fall quiet again" },
        { "event_wolves_start", "Wolves have your scent" }, { "event_wolves_end", "The wolves have gone" },
        { "event_skeletons_start", "Bones rattle in the dark" }, { "event_skeletons_end", "The bones lie still" },
        { "event_trolls_start", "Heavy steps come closer" }, { "event_trolls_end", "The heavy steps fade" },
    };
}

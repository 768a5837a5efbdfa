using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// Kin of the Dvergr sent at a base: a band that hunts the player for a while, its strength
/// and the coins it drops growing with how far the world has got.
internal static class DvergerBand
{
    internal const string BandKey = "GoodTidings.Band";
    internal const string UntilKey = "GoodTidings.BandUntil";
    internal const string ScaleKey = "GoodTidings.BandScale";
    internal const string HomeKey = "GoodTidings.BandHome";
    /// How far into the world the band came from - what decides the coins it drops.
    internal const string LandKey = "GoodTidings.BandLand";
    internal const string GoldKey = "GoodTidings.BandGold";

    /// Minutes the band stays out.
    private const float BandMinutes = 8f;

    /// Coins each kin drops, by the furthest land reached, give or take a quarter.
    private static readonly int[] Gold = { 10, 15, 20, 30, 40, 55, 70, 85 };

    /// The band's strength by the furthest land reached.
    private static readonly float[] Scale = { 0.25f, 0.35f, 0.5f, 0.65f, 0.8f, 1f, 1.3f, 1.6f };

    /// Sends the band at the base at home: two fighters, a mage from the fourth land on (fire
    /// or ice from the sixth), and a third fighter from the seventh, set down nearly thirty
    /// metres out.
    internal static void Call(Vector3 home)
    {
        int land = Stock.NewestLand();
        var kin = new List<string> { "Dverger", "Dverger" };
        // Land counts from 0. At land 5 that makes three kin: two fighters and a fire or ice mage.
        if (land >= 3)
            kin.Add(land >= 5 ? (UnityEngine.Random.value < 0.5f ? "DvergerMageFire" : "DvergerMageIce") : "DvergerMage");
        if (land >= 6)
            kin.Add("Dverger");
        float scale = Scale[Mathf.Clamp(land, 0, Scale.Length - 1)];

        // One post 26 to 32 m from home in a random direction. Each kin lands within 3 m of it on
        // each axis.
        Vector3 post = home + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward
            * UnityEngine.Random.Range(26f, 32f);
        int spawned = 0;
        foreach (string name in kin)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            // A missing prefab is skipped; the log counts only the kin actually made.
            if (prefab == null) continue;
            Vector3 p = post + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
            // Half a metre above solid ground. With no ground found he keeps the height of home.
            if (ZoneSystem.instance.GetSolidHeight(p, out float h)) p.y = h + 0.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(Vector3.ProjectOnPlane(home - p, Vector3.up)));
            Mark(go, home, BandMinutes, scale, land, true);
            Character c = go.GetComponent<Character>();
            // Health is set after the level, so the scale alone decides it. At 0.5 a kin has half
            // the prefab's health.
            c.SetLevel(1);
            c.SetMaxHealth(c.m_health * scale);
            c.SetHealth(c.m_health * scale);
            BaseAI ai = go.GetComponent<BaseAI>();
            if (ai)
            {
                // Angry and hunting from the start, without being struck first.
                ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
                ai.SetHuntPlayer(true);
            }
            spawned++;
        }
        Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_dverger_band");
        Plugin.Log.LogInfo($"The Dvergr's kin come for the base at {home}: {spawned} of them at {scale:0.##} strength");
    }

    /// Marks go as one of the band until minutes have passed, with its home, strength, land
    /// and whether it drops coins.
    internal static void Mark(GameObject go, Vector3 home, float minutes, float scale, int land, bool gold)
    {
        ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
        zdo.Set(BandKey, true);
        // In ticks of network time, so the deadline holds across clients.
        zdo.Set(UntilKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromMinutes(minutes).Ticks);
        zdo.Set(ScaleKey, scale);
        zdo.Set(HomeKey, home);
        zdo.Set(LandKey, land);
        zdo.Set(GoldKey, gold);
        Character c = go.GetComponent<Character>();
        // Kin loaded later are added back from their ZDO flag when they start.
        if (c != null) Band.Add(c);
    }

    private static readonly HashSet<Character> Band = new HashSet<Character>();

    /// Whether c is one of the band, and its strength.
    internal static bool Is(Character c, out float scale)
    {
        scale = 1f;
        if (c == null || !Band.Contains(c)) return false;
        // Read from the ZDO on each call; 1 when it is missing.
        scale = c.GetComponent<ZNetView>()?.GetZDO()?.GetFloat(ScaleKey, 1f) ?? 1f;
        return true;
    }

    /// One pin at the home of the first kin still loaded, taken away when there is none.
    private static readonly MapPins Pins = new MapPins();
    private static bool _shown;

    internal static void Tick()
    {
        Character any = null;
        foreach (Character c in Band)
            if (c) { any = c; break; }
        ZDO zdo = any ? any.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo == null)
        {
            // The pin is removed once when the last kin goes, not on every tick.
            if (_shown) { Pins.Remove(); _shown = false; }
            return;
        }
        Vector3 home = zdo.GetVec3(HomeKey, any.transform.position);
        Pins.Update(home, home, "", false, MapPins.Range, null, MapPins.Raid);
        _shown = true;
    }

    /// Takes the pin away.
    internal static void Unload()
    {
        Pins.Remove();
        _shown = false;
    }

    [HarmonyPatch(typeof(Character), "Start")]
    private static class Character_Start
    {
        private static void Postfix(Character __instance)
        {
            if (__instance is Player) return;
            if (__instance.GetComponent<ZNetView>()?.GetZDO()?.GetBool(BandKey) == true)
                Band.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDestroy))]
    private static class Character_OnDestroy
    {
        private static void Postfix(Character __instance) => Band.Remove(__instance);
    }

    [HarmonyPatch(typeof(Attack), "GetLevelDamageFactor")]
    private static class Attack_GetLevelDamageFactor
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> Owner =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

        private static void Postfix(Attack __instance, ref float __result)
        {
            // Every attack by a kin is scaled by its strength.
            if (Is(Owner(__instance), out float scale)) __result *= scale;
        }
    }

    /// Kin marked for gold drop coins instead of their own loot, by land, give or take a quarter.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class CharacterDrop_GenerateDropList
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character self = __instance.GetComponent<Character>();
            // Kin without the gold flag keep their own loot.
            if (!Is(self, out _) || self.GetComponent<ZNetView>()?.GetZDO()?.GetBool(GoldKey) != true) return;
            __result.Clear();
            int land = Mathf.Clamp(self.GetComponent<ZNetView>()?.GetZDO()?.GetInt(LandKey) ?? 0, 0, Gold.Length - 1);
            GameObject coins = ObjectDB.instance?.GetItemPrefab("Coins");
            int gold = Mathf.RoundToInt(Gold[land] * UnityEngine.Random.Range(0.75f, 1.25f));
            // With no coin prefab, or a count of zero, they drop nothing.
            if (coins && gold > 0) __result.Add(new KeyValuePair<GameObject, int>(coins, gold));
        }
    }

    /// Kin whose time is up are taken away by their owner.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
    private static class MonsterAI_UpdateAI
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> Of =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");

        private static bool Prefix(MonsterAI __instance)
        {
            Character c = Of(__instance);
            // Returns early for most monsters, which are not in the band.
            if (Band.Count == 0 || !Is(c, out _)) return true;
            ZNetView nview = c.GetComponent<ZNetView>();
            // Only the owner removes them. Kin with no deadline get long.MaxValue and never
            // expire.
            if (!nview.IsOwner() || ZNet.instance.GetTime().Ticks < nview.GetZDO().GetLong(UntilKey, long.MaxValue)) return true;
            Plugin.Log.LogInfo("One of the Dvergr's kin gives up and goes");
            ZNetScene.instance.Destroy(c.gameObject);
            // The destroyed kin skips its own AI update.
            return false;
        }
    }
}

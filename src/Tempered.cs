using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// What a mead or a rare can be: everything you're carrying is mended, and for a while
/// it wears at a slower rate. The slower wear is a status effect on the local player.
/// </summary>
internal static class Tempered
{
    internal const string Name = "GoodTidings_Tempered";  // a status effect: its id is the hash of its name
    internal const string Rpc = "GoodTidings_Temper";
    private const float Reach = 30f;

    private static SE_Stats _effect;

    private static SE_Stats Effect()
    {
        // Unity's check treats a destroyed effect as missing, so it is rebuilt.
        if (_effect) return _effect;
        _effect = ScriptableObject.CreateInstance<SE_Stats>();
        _effect.name = Name;
        _effect.m_name = "$goodtidings_tempered";
        _effect.m_tooltip = "$goodtidings_tempered_tip";
        // The icon is null while ObjectDB isn't ready.
        _effect.m_icon = ObjectDB.instance?.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
        return _effect;
    }

    internal static void Unload()
    {
        if (_effect) Object.Destroy(_effect);
        _effect = null;
    }

    /// <summary>Asks the world to mend things and slow their wear: every client does it to itself, if it's near.</summary>
    internal static void SendTemper(Vector3 at) =>
        ZRoutedRpc.instance?.InvokeRoutedRPC(0, Rpc, at);

    internal static void OnTemper(long sender, Vector3 at)
    {
        var p = Player.m_localPlayer;
        // Only a local player within 30 m of the point is affected.
        if (p == null || Vector3.Distance(p.transform.position, at) > Reach) return;

        var mended = 0;  // everything in the player's inventory
        foreach (var it in p.GetInventory().GetAllItems())
        {
            if (!it.m_shared.m_useDurability) continue;
            // Items already at full durability are left out of the count.
            if (it.m_durability >= it.GetMaxDurability()) continue;
            it.m_durability = it.GetMaxDurability();
            mended++;
        }

        var se = Effect();
        // The length is read from config on every drink, so a new drink uses the current setting.
        se.m_ttl = Plugin.TemperedMinutes.Value * 60f;
        p.GetSEMan().AddStatusEffect(se, true, 0, 0f, -1);
        p.Message(MessageHud.MessageType.Center, "$goodtidings_tempered_start");
        Plugin.Log.LogInfo($"Tempered: {mended} items mended, slower wear for {Plugin.TemperedMinutes.Value} minutes");
    }

    /// <summary>
    /// Only the local player can be tempered: other characters never are.
    /// </summary>
    internal static bool On(Character c) => c && c == Player.m_localPlayer &&
        c.GetSEMan().HaveStatusEffect(Name.GetStableHashCode());  // a status effect id is its name's hash

    /// <summary>What share of the wear gets through while you're tempered, from config.</summary>
    internal static float Wear => Mathf.Clamp01(Plugin.TemperedWear.Value / 100f);
}

/// <summary>
/// Slower wear for tools, weapons and shields: while the local player is tempered, Game.m_durabilityRate
/// is lowered for the methods that wear an item, and put back afterwards.
/// </summary>
[HarmonyPatch]
internal static class Tempered_Wear
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");  // equipped items, as they are used
        yield return AccessTools.Method(typeof(Humanoid), "BlockAttack");                 // the shield, when blocking
        yield return AccessTools.Method(typeof(Player), "UpdatePlacement");               // the tool, when building
        yield return AccessTools.Method(typeof(Player), "Repair");                        // the tool, when repairing
        foreach (var m in new[] { "ProjectileAttackTriggered", "DoNonAttack", "DoAreaAttack", "DoMeleeAttack" })
            yield return AccessTools.Method(typeof(Attack), m);                           // a weapon, by the attack
    }

    private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackCharacter =
        AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");

    private static void Prefix(object __instance, out float __state)
    {
        // The rate is saved before any change, so Finalizer restores exactly what was there,
        // tempered or not.
        __state = Game.m_durabilityRate;
        // Attack methods reach the wielder through m_character; Humanoid and Player instances are
        // the character themselves.
        Character c = __instance is Character ch ? ch : __instance is Attack attack ? AttackCharacter(attack) : null;
        // At a rate of 1 and a wear of 0.25, the call wears items at 0.25.
        if (Tempered.On(c)) Game.m_durabilityRate *= Tempered.Wear;
    }

    /// <summary>The rate is put back even when the wrapped method threw: a rate left lowered would be
    /// slower wear ever after.</summary>
    private static System.Exception Finalizer(System.Exception __exception, float __state)
    {
        Game.m_durabilityRate = __state;
        return __exception;
    }
}

/// <summary>
/// Armour on a hit: while you're tempered, part of the wear DamageArmorDurability took from each
/// equipped item is given back.
/// </summary>
[HarmonyPatch(typeof(Player), "DamageArmorDurability")]
internal static class Tempered_Armour
{
    private static void Prefix(Player __instance, out List<(ItemDrop.ItemData i, float was)> __state)
    {
        // A null state means not tempered, and Postfix does nothing.
        __state = null;
        if (!Tempered.On(__instance)) return;
        // Durability before the hit, for each equipped item that wears.
        __state = __instance.GetInventory().GetEquippedItems().Where(i => i.m_shared.m_useDurability).Select(i => (i, i.m_durability)).ToList();
    }

    private static void Postfix(List<(ItemDrop.ItemData i, float was)> __state)
    {
        if (__state == null) return;
        foreach (var (i, was) in __state)
            if (i.m_durability < was)
                i.m_durability += (was - i.m_durability) * (1f - Tempered.Wear);
    }
}

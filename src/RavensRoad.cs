/*
 * Grants a timed status effect and, through a Harmony postfix on Humanoid.IsTeleportable, lets any
 * player who has that effect teleport.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GoodTidings
{
    // A lasting freedom now -- the ability to come home when you want.
    internal static class RavensRoad
    {
        internal const string Name = "GoodTidings_RavensRoad";
        private static SE_Stats _effect;

        /// <summary>
        /// The effect object is built once and reused; each grant refreshes its duration from the
        /// configured minutes and restarts its timer.
        /// </summary>
        internal static void Give(Player p)
        {
            if (_effect == null)
            {
                _effect = ScriptableObject.CreateInstance<SE_Stats>();
                _effect.name = Name;
                _effect.m_name = "$goodtidings_ravenroad";
                _effect.m_tooltip = "$goodtidings_ravenroad_tip";
                _effect.m_icon = ObjectDB.instance?
                    .GetItemPrefab("Feathers")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
            }
            _effect.m_ttl = Plugin.MuninnRoadMinutes.Value * 60f;
            p.GetSEMan().AddStatusEffect(_effect, resetTime: true);
            p.Message(MessageHud.MessageType.TopLeft, "$goodtidings_ravenroad_start");
        }

        /// <summary>
        /// Looks the effect up by the stable hash of Name, which is also the effect's object name.
        /// </summary>
        internal static bool On(Player p) =>
            p != null && p.GetSEMan().HaveStatusEffect(Name.GetStableHashCode());

        internal static void Unload()
        {
            if (_effect)
            {
                Object.Destroy(_effect);
            }
            _effect = null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
    internal static class Humanoid_IsTeleportable
    {
        /// <summary>
        /// Only lifts a refusal for players who have the effect; it never turns an allowed teleport
        /// into a refused one.
        /// </summary>
        private static void Postfix(Humanoid __instance, ref bool __result)
        {
            if (!__result && __instance is Player p && RavensRoad.On(p))
            {
                __result = true;
            }
        }
    }
}

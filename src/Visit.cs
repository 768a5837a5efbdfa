using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// One kind of visit.
    /// </summary>
    internal abstract class Visit
    {
        /// <summary>
        /// Each kind supplies its own Id and Enabled. When Start returns false, no visit began.
        /// </summary>
        public abstract string Id { get; }
        public abstract bool Enabled { get; }

        /// <summary>
        /// Starts the visit around the given point; returns whether it started.
        /// </summary>
        public abstract bool Start(Vector3 basePoint);
    }

    /// <summary>
    /// Every kind of visit, in the order the command's usage line names them.
    /// </summary>
    internal static class Visits
    {
        internal static readonly Visit[] All =
            { new TraderVisit(), new BountifulSeason(), new MuninnVisit(), new DvergerVisit(), new SkaldVisit() };

        /// <summary>
        /// At the base of a player there (the local one first), the visit named by only, or else
        /// the enabled ones in a random order until one starts.
        /// </summary>
        internal static bool TryStart(string only)
        {
            // A base is a player's spot with base value 3 or more.
            var player = Player.m_localPlayer && Player.m_localPlayer.GetBaseValue() >= 3 ? Player.m_localPlayer
                : Player.GetAllPlayers().FirstOrDefault(p => p && p.GetBaseValue() >= 3);
            if (player == null)
            {
                Plugin.Debug("No visit: no player is at a base (base value 3 or more)");
                return false;
            }
            return TryStart(only, player.transform.position);
        }

        internal static bool TryStart(string only, Vector3 basePoint)
        {
            // A visit switched off in the settings never starts, even when named.
            foreach (var visit in All.Where(v => v.Enabled && (only == null || v.Id == only)).OrderBy(_ => Random.value))
            {
                if (visit.Start(basePoint))
                {
                    Plugin.Debug($"Visit {visit.Id} started at {basePoint}");
                    return true;
                }
                Plugin.Debug($"Visit {visit.Id} couldn't start at {basePoint}");
            }
            Plugin.Debug($"No visit{(only == null ? "" : " " + only)} started at {basePoint}");
            return false;
        }
    }

    /// <summary>
    /// When the game's raid timer picks a raid for a base, the server may send a good visit
    /// there instead; when none can start, the raid goes ahead.
    /// </summary>
    [HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.SetRandomEvent))]
    internal static class RandEventSystem_SetRandomEvent
    {
        private static bool Prefix(RandomEvent ev, Vector3 pos)
        {
            // Ending an event (a null one) is never touched, and only the server decides.
            if (ev == null || ZNet.instance == null || !ZNet.instance.IsServer() || !Plugin.Enabled.Value) return true;
            // Random.value runs from 0 to 1, both included: 100 always sends a visit and 0 never does.
            if (Plugin.VisitChance.Value < 100f && Random.value * 100f >= Plugin.VisitChance.Value) return true;
            if (Visits.TryStart(null, pos))
            {
                Plugin.Debug($"A good visit came instead of the raid {ev.m_name}");
                return false;
            }
            Plugin.Debug($"No visit could start: the raid {ev.m_name} goes ahead");
            return true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

// Where a dvergr rests: by the nearest burning fire if there is one, on a free bed or seat near
// it if allowed, otherwise on the ground beside it; with no fire, on the ground where he is.
internal static class Rest
{
    internal const float FireSearch = 60f;
    internal const float NearFire = 6f;

    // Layers of the solid world, looked up once.
    private static int _solidMask;

    // The game's register of effect areas.
    private static readonly FieldInfo AllAreasField = AccessTools.Field(typeof(EffectArea), "s_allAreas");

    /// <summary>
    /// Null if the field is absent, in which case Fires sees no areas.
    /// </summary>
    private static List<EffectArea> AllAreas() => AllAreasField?.GetValue(null) as List<EffectArea>;

    // Every burning fireplace with a heat area within range.
    internal static IEnumerable<Fireplace> Fires(Vector3 near, float range) =>
        (AllAreas() ?? new List<EffectArea>())
            .Where(e => e && e.isActiveAndEnabled && (e.m_type & EffectArea.Type.Heat) != 0)
            .Select(e => e.GetComponentInParent<Fireplace>())
            .Where(f => f != null && f.IsBurning() && Vector3.Distance(f.transform.position, near) < range)
            .Distinct();

    internal struct Place
    {
        public Vector3 Spot;     // where the body is held
        public Vector3 Approach; // the ground to walk to first (== Spot for the ground)
        public Quaternion Rotation;
        public string Pose;
        public string What;     // for the log line
        public bool ByFire;
    }

    // With furniture allowed, the nearest free bed, then the nearest free seat, within a few metres
    // of the fire and reachable from beside it; otherwise the ground 1.8 m from the fire on his
    // side of it, turned in steps of 45 degrees until a clear and reachable spot is found, facing the fire.
    internal static void Find(Vector3 from, Quaternion facing, Pathfinding.AgentType agent, out Place place, bool furniture = true)
    {
        // The nearest burning fire within 60 m.
        Fireplace fire = Fires(from, FireSearch).OrderBy(f => Vector3.Distance(f.transform.position, from)).FirstOrDefault();
        if (fire == null)
        {
            // ByFire false later sets NoFire, which Fed checks before counting a meal.
            place = new Place { Spot = from, Approach = from, Rotation = facing, Pose = DvergerAI.GroundPose, What = "the ground (no fire)", ByFire = false };
            return;
        }
        Vector3 fireAt = fire.transform.position;
        if (furniture)
        {
            // Pieces around the fire, nearest first.
            List<GameObject> around = Physics.OverlapSphere(fireAt, 8f, ~0, QueryTriggerInteraction.Collide)
                .Select(c => c.GetComponentInParent<ZNetView>()).Where(v => v != null).Distinct().Select(v => v.gameObject).ToList();
            foreach (Bed bed in around.Select(g => g.GetComponent<Bed>()).Where(b => b != null && b.m_spawnPoint && Vector3.Distance(b.transform.position, fireAt) < NearFire && Free(b.m_spawnPoint.position)).OrderBy(b => Vector3.Distance(b.transform.position, fireAt)))
            {
                if (Beside(bed.m_spawnPoint.position, from, agent, out Vector3 approach))
                {
                    place = new Place { Spot = bed.m_spawnPoint.position, Rotation = bed.m_spawnPoint.rotation, Pose = DvergerAI.BedPose, What = "a bed", Approach = approach, ByFire = true };
                    return;
                }
            }
            // A piece may hold several seats. Seats aboard a ship are skipped.
            foreach (Chair seat in around.SelectMany(g => g.GetComponentsInChildren<Chair>()).Where(c => c != null && !c.m_inShip && c.m_attachPoint && Vector3.Distance(c.transform.position, fireAt) < NearFire && Free(c.m_attachPoint.position)).OrderBy(c => Vector3.Distance(c.transform.position, fireAt)))
            {
                if (Beside(seat.m_attachPoint.position, from, agent, out Vector3 approach))
                {
                    Transform at = seat.m_attachPoint;
                    place = new Place { Spot = at.position, Rotation = at.rotation, What = "a seat", ByFire = true, Approach = approach, Pose = seat.m_attachAnimation == "attach_throne" ? "Sit_Throne_Idle" : "Player_Sit_Chair" };
                    return;
                }
            }
        }
        // On the ground, on his side of the fire.
        Vector3 away = from - fireAt;
        away.y = 0;
        // When he stands on the fire's own spot, any direction will do.
        if (away.sqrMagnitude < 0.01f)
        {
            away = Vector3.forward;
        }
        // If none of the eight spots below is clear and reachable, this spot is kept even though
        // it is blocked.
        Vector3 spot = Ground(fireAt + away.normalized * 1.8f);
        Vector3 dir = away.normalized;
        for (int i = 0; i < 8; i++)
        {
            // The angles are tried in this order: 0, -45, +45, -90, +90, -135, +135, -180 degrees,
            // so the first spot found lies as close to his side as possible.
            Vector3 sway = Quaternion.Euler(0, (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 45f, 0) * away.normalized;
            Vector3 at = Ground(fireAt + sway * 1.8f);
            if (Clear(at) && PathLength(from, at, agent) >= 0)
            {
                spot = at;
                dir = sway;
                break;
            }
        }
        // Looking along -dir faces the fire.
        place = new Place { Spot = spot, Approach = spot, Rotation = Quaternion.LookRotation(-dir), Pose = DvergerAI.GroundPose, What = "the ground by the fire", ByFire = true };
    }

    // Free when no player stands within 0.8 m of the point.
    private static bool Free(Vector3 at) => !Player.GetAllPlayers().Any(p => Vector3.Distance(p.transform.position, at) < 0.8f);

    // Terrain and the placed world.
    private static int ActiveSolidMask()
    {
        // Zero means not yet looked up. If none of these layers exists, the mask is looked up
        // again on every call.
        if (_solidMask == 0)
        {
            _solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        return _solidMask;
    }

    // The clear spot around the point, on two rings of eight, at about the point's height and with
    // the shortest path from where he is. If none is found the point itself is given back and
    // false returned.
    private static bool Beside(Vector3 at, Vector3 from, Pathfinding.AgentType agent, out Vector3 best)
    {
        best = at;
        float length = float.MaxValue;
        foreach (float reach in new[] { 0.9f, 1.3f })
        {
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0, i * 45f, 0) * Vector3.forward;
                Vector3 spot = Ground(at + dir * reach);
                // Ground more than 0.3 m above or 1.5 m below the furniture point is skipped.
                if (spot.y > at.y + 0.3f || spot.y < at.y - 1.5f || !Clear(spot))
                {
                    continue;
                }
                float trip = PathLength(from, spot, agent);
                if (trip >= 0 && trip < length)
                {
                    best = spot;
                    length = trip;
                }
            }
        }
        // True only when at least one spot had a path.
        return length < float.MaxValue;
    }

    // Room for a body standing here: no solid other than terrain in a capsule above the feet.
    private static bool Clear(Vector3 feet) =>
        !Physics.CheckCapsule(feet + Vector3.up * 0.6f, feet + Vector3.up * 1.5f, 0.3f, ActiveSolidMask() & ~LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore);

    // The path's length as the agent sees it, or -1 for no path at all.
    private static readonly List<Vector3> Path = new List<Vector3>();
    private static float PathLength(Vector3 from, Vector3 to, Pathfinding.AgentType agent)
    {
        if (Pathfinding.instance == null || !Pathfinding.instance.GetPath(from, to, Path, agent, true))
        {
            // Callers test for >= 0, so a path of zero length still counts as reachable.
            return -1;
        }
        float length = 0;
        for (int i = 1; i < Path.Count; i++)
        {
            length += Vector3.Distance(Path[i - 1], Path[i]);
        }
        return length;
    }

    private static Vector3 Ground(Vector3 p)
    {
        // The solid ground below the point, if there is any within reach.
        if (Physics.Raycast(p + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 3f, ActiveSolidMask(), QueryTriggerInteraction.Ignore))
        {
            p.y = hit.point.y;
        }
        return p;
    }
}

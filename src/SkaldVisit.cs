using System;
using UnityEngine;

namespace GoodTidings
{
    /*
     * The skald. He comes to the most comfortable free spot within 20 metres of the base, and
     * only one at a time: if one is already here the visit does not start.
     */
    internal sealed class SkaldVisit : Visit
    {
        public override string Id => "skald";

        public override bool Enabled => Plugin.SkaldEnabled.Value;

        // Layer mask for solid ground and obstacles, built on first use.
        private static int _solid;

        public override bool Start(Vector3 basePoint)
        {
            // Only one skald at a time. Returning false leaves the running one untouched.
            if (SkaldVisitor.Count > 0)
            {
                Plugin.Debug("The skald is already here");
                return false;
            }

            var prefab = ZNetScene.instance.GetPrefab(SkaldPrefab.Name);
            // FindSpot is not called when the prefab is missing, and `at` is only used after it
            // succeeded.
            if (prefab == null || !FindSpot(basePoint, out var at, out var comfort))
            {
                Plugin.Debug($"No room for the skald near {basePoint}");
                return false;
            }

            Spawn(prefab, at, Quaternion.LookRotation(SkaldVisitor.OpenWay(at, basePoint)), basePoint);
            Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_skald_arrives");
            Plugin.Log.LogInfo($"The skald rises at {at} (comfort {comfort}), by the base at {basePoint}");
            return true;
        }

        // Arrival time, stage time, spot and home are written onto the ZDO.
        private static void Spawn(GameObject prefab, Vector3 at, Quaternion facing, Vector3 basePoint)
        {
            var go = UnityEngine.Object.Instantiate(prefab, at, facing);
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            // Arrival and first stage share one tick value, so the first stage starts on arrival.
            var now = ZNet.instance.GetTime().Ticks;
            zdo.Set(SkaldVisitor.ArrivedKey, now);
            zdo.Set(SkaldVisitor.StageAtKey, now);
            zdo.Set(SkaldVisitor.SpotKey, at);
            zdo.Set(SkaldVisitor.HomeKey, basePoint);
        }

        // Every other metre within 20m of the base: a level, dry spot to stand on, and headroom over it.
        // Comfort decides, distance settles a tie.
        internal static bool FindSpot(Vector3 home, out Vector3 at, out int comfort)
        {
            // Zero means not yet built.
            if (_solid == 0)
            {
                _solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            // Terrain is left out of the headroom test, so only pieces and objects block a spot.
            // The capsule reaches from 0.05 to 2.25 m above the ground.
            var free = _solid & ~LayerMask.GetMask("terrain");
            at = home;
            comfort = -1;
            var best = float.MaxValue;
            // A 21 by 21 grid, 441 probes. Corners such as (20, 20), at 28.3 m, are dropped by the
            // distance test.
            for (float x = -20f; x <= 20f; x += 2f)
            {
                for (float z = -20f; z <= 20f; z += 2f)
                {
                    var probe = home + new Vector3(x, 0f, z);
                    var dist = Utils.DistanceXZ(probe, home);
                    // The ray starts 1.6 m above the base height and runs 4 m, so ground from 1.6
                    // m above to 2.4 m below is found. A normal y of 0.8 allows slopes up to about
                    // 37°. The ground must be at least 0.3 m above water.
                    if (dist > 20f ||
                        !Physics.Raycast(probe + Vector3.up * 1.6f, Vector3.down, out var ground, 4f, _solid, QueryTriggerInteraction.Ignore) ||
                        ground.normal.y < 0.8f || ground.point.y < ZoneSystem.instance.m_waterLevel + 0.3f)
                    {
                        continue;
                    }
                    var point = ground.point;
                    if (Physics.CheckCapsule(point + Vector3.up * 0.5f, point + Vector3.up * 1.8f, 0.45f, free, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }
                    Cover.GetCoverForPoint(point + Vector3.up, out var cover, out var headCovered, 0.5f);
                    // Counts as sheltered only with cover of at least 0.8 and a covered head.
                    var score = SE_Rested.CalculateComfortLevel(cover >= 0.8f && headCovered, point);
                    // comfort starts at -1, so the first spot that passes is always taken. On
                    // equal comfort, only a nearer spot replaces it.
                    if (score > comfort || (score == comfort && dist < best))
                    {
                        comfort = score;
                        best = dist;
                        at = point;
                    }
                }
            }
            // If no probe passed, `at` stays at home and this is false.
            return comfort >= 0;
        }
    }
}

using UnityEngine;

namespace GoodTidings;

/// <summary>
/// The raven's visit: Muninn lands on a clear spot near the base, stays for a
/// set time, and may bring a riddle.
///
/// A landing is a random spot a few metres out, on solid ground above the
/// water, with nothing overhead and room to stand.
/// </summary>
sealed class MuninnVisit : Visit
{
    public override string Id => "muninn";
    public override bool Enabled => Plugin.MuninnEnabled.Value;

    /// <summary>Lands it at a clear spot near the base, and sets its clock and its riddle.</summary>
    public override bool Start(Vector3 basePoint)
    {
        // Only one raven may be present at a time.
        if (MuninnVisitor.Count > 0) return false;
        GameObject prefab = ZNetScene.instance.GetPrefab(MuninnPrefab.Name);
        if (prefab == null || !FindLanding(basePoint, out Vector3 at)) return false;

        GameObject muninn = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        ZDO zdo = muninn.GetComponent<ZNetView>().GetZDO();
        // The leave time is stored in network-time ticks of 100 ns on the ZDO. For example, 10
        // minutes adds 6,000,000,000 ticks.
        zdo.Set(MuninnVisitor.LeaveAtKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromMinutes(Plugin.MuninnMinutes.Value).Ticks);
        zdo.Set(MuninnVisitor.HomeKey, basePoint);
        // The chance is a percentage. -1 means no riddle, which is also what PickUnasked returns
        // without a world.
        zdo.Set(MuninnVisitor.LoreKey, Random.value * 100f < Plugin.MuninnLoreChance.Value ? Lore.PickUnasked() : -1);
        Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_muninn_arrives");
        Plugin.Log.LogInfo($"Muninn lands at {at}, by the base at {basePoint}");
        return true;
    }

    private static bool FindLanding(Vector3 home, out Vector3 at)
    {
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
        // After 60 failed tries Start gives up and returns false.
        for (int j = 0; j < 60; j++)
        {
            // The direction is normalised and then scaled, so the spot lies 6 to 16 m from home.
            Vector2 dir = Random.insideUnitCircle.normalized * Random.Range(6f, 16f);
            Vector3 spot = home + new Vector3(dir.x, 0f, dir.y);
            if (!ZoneSystem.instance.GetSolidHeight(spot, out float ground)) continue;
            if (ground < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
            spot.y = ground;
            // The ray starts 0.5 m up so it does not hit the ground under the spot, and it needs
            // 25 m clear overhead.
            if (Physics.Raycast(spot + Vector3.up * 0.5f, Vector3.up, 25f, mask)) continue;
            // The sphere covers roughly 0.3 to 2.9 m above the ground. Triggers do not count.
            if (Physics.CheckSphere(spot + Vector3.up * 1.6f, 1.3f, mask, QueryTriggerInteraction.Ignore)) continue;
            at = spot;
            return true;
        }
        at = Vector3.zero;
        return false;
    }
}

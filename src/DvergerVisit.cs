/*
 * Starts the Dvergr visit: it picks a kneeling spot near the base and a farther starting spot,
 * spawns the prefab at the start facing the kneel spot, saves the leave time and the kneel spot in
 * its ZDO, sets its home and tells everyone. FindGround picks random level, dry, unblocked spots
 * in a ring around a point.
 */
using UnityEngine;

namespace GoodTidings;

/// A wounded Dvergr walks in to kneel near the base, and leaves after a while
internal sealed class DvergerVisit : Visit
{
    public override string Id => "dverger";
    public override bool Enabled => Plugin.DvergerEnabled.Value;

    public override bool Start(Vector3 basePoint)
    {
        // Only one wounded Dvergr at a time.
        if (DvergerVisitor.Count > 0)
        {
            Plugin.Debug("A wounded Dvergr is already here");
            return false;
        }
        var prefab = ZNetScene.instance.GetPrefab(DvergerPrefab.Name);
        // Kneels 10 to 18 from the base and walks in from 35 to 45; with either spot missing
        // nothing spawns.
        if (prefab == null || !FindGround(basePoint, 10f, 18f, out var kneel) ||
            !FindGround(basePoint, 35f, 45f, out var from)) return false;

        var facing = kneel - from;
        facing.y = 0;
        // Faces horizontally toward the kneel spot; spots almost on top of each other fall back to
        // no rotation.
        var dverger = Object.Instantiate(prefab, from, facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
        var zdo = dverger.GetComponent<ZNetView>().GetZDO();
        // The leave time is an absolute network time in ticks, the setting's minutes from now.
        zdo.Set(DvergerAI.LeaveAtKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromMinutes(Plugin.DvergerMinutes.Value).Ticks);
        zdo.Set(DvergerAI.KneelAtKey, kneel);
        dverger.GetComponent<DvergerAI>().SetHome(basePoint);
        Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_dverger_arrives");
        Plugin.Log.LogInfo($"A wounded Dvergr staggers in from {from} to {kneel}, by the base at {basePoint}");
        return true;
    }

    private static int _blockMask;

    /// Somewhere level, above the water, with room to stand.
    internal static bool FindGround(Vector3 home, float min, float max, out Vector3 at)
    {
        // The layer mask is built on first use and kept.
        if (_blockMask == 0)
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character");
        for (var i = 0; i < 60; i++)
        {
            // A random direction at a random distance in the ring.
            var a = Random.insideUnitCircle.normalized * Random.Range(min, max);
            var p = home + new Vector3(a.x, 0, a.y);
            if (!ZoneSystem.instance.GetSolidHeight(p, out var h, 1000) || h < ZoneSystem.instance.m_waterLevel + 0.3f) continue;
            // Rejects points where the solid height and ground height differ by more than 0.3.
            if (Mathf.Abs(h - ZoneSystem.instance.GetGroundHeight(p)) > 0.3f) continue;
            p.y = h;
            // A 1-radius sphere 1.2 above the ground must touch nothing on the blocking layers.
            if (Physics.CheckSphere(p + Vector3.up * 1.2f, 1f, _blockMask, QueryTriggerInteraction.Ignore)) continue;
            at = p + Vector3.up * 0.2f;
            return true;
        }
        // After 60 failed tries it gives up with a zero vector.
        at = Vector3.zero;
        return false;
    }
}

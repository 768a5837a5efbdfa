using UnityEngine;

namespace GoodTidings;

/// Dagny and Atlas stop a little way from the base, facing it, and trade for a while
internal sealed class TraderVisit : Visit
{
    public override string Id => "trader";
    public override bool Enabled => Plugin.TraderEnabled.Value;

    public override bool Start(Vector3 basePoint)
    {
        // One trader at a time.
        if (TraderVisitor.Count > 0)
        {
            Plugin.Debug("The trader is already here");
            return false;
        }
        var prefab = ZNetScene.instance.GetPrefab(TraderPrefab.Name);
        // Clear, level and dry ground 12 to 20 m from the base.
        if (prefab == null || !DvergerVisit.FindGround(basePoint, 12f, 20f, out var at)) return false;

        var facing = basePoint - at;
        facing.y = 0;
        var trader = Object.Instantiate(prefab, at, facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
        // Read back in TraderVisitor.Start, so every client dresses her the same way.
        trader.GetComponent<ZNetView>().GetZDO().Set(TraderAI.HoodedKey, Random.value < 0.5f);
        trader.GetComponent<TraderAI>().SetHome(basePoint);
        // The base stays her home, which she leaves from; she wanders and rests around her stop.
        trader.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnPoint, at);
        Net.MessageAll(MessageHud.MessageType.Center, "$goodtidings_trader_arrives");
        Plugin.Log.LogInfo($"The wandering trader stops at {at}, by the base at {basePoint}");
        return true;
    }
}

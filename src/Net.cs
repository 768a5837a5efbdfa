/*
 * Registers the mod's four routed RPCs on the current ZRoutedRpc and remembers which instance it
 * used, so repeat calls on the same instance do nothing. A Harmony postfix on ZNet.Awake registers
 * again whenever a new network comes up. Unregister removes the same names from ZRoutedRpc's
 * private function table by their stable hash, then forgets the instance so a later Register works
 * again.
 */
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// <summary>Registration of the mod's routed RPCs on every machine.</summary>
internal static class Net
{
    internal const string Bountiful = "GoodTidings_Bountiful";
    /// <summary>
    /// Target 0L sends through the game's ShowMessage RPC to every peer; without a routed RPC
    /// instance the call is skipped.
    /// </summary>
    internal static void MessageAll(MessageHud.MessageType type, string text) =>
        ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "ShowMessage", (int)type, text);

    private static ZRoutedRpc _registeredOn;

    internal static void Register()
    {
        if (ZRoutedRpc.instance is null || _registeredOn == ZRoutedRpc.instance) return;
        _registeredOn = ZRoutedRpc.instance;
        try
        {
            ZRoutedRpc.instance.Register<ZPackage>(Bountiful, BountifulSeason.OnRpc);
            ZRoutedRpc.instance.Register<Vector3>(Tempered.Rpc, Tempered.OnTemper);
            ZRoutedRpc.instance.Register<ZPackage>(RavenSaw.AskRpc, RavenSaw.OnAsk);
            ZRoutedRpc.instance.Register<ZPackage>(RavenSaw.TellRpc, RavenSaw.OnTell);
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't set up networking ({e.Message})."); }
    }

    /// <summary>
    /// Must name the same RPCs as Register, since Unregister removes only these.
    /// </summary>
    private static readonly string[] All =
        [Bountiful, Tempered.Rpc, RavenSaw.AskRpc, RavenSaw.TellRpc];

    internal static void Unregister()
    {
        try
        {
            // The function table is read by reflection; if the field is missing, nothing is
            // removed.
            if (_registeredOn is { } zrpc && AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(zrpc) is System.Collections.IDictionary functions)
                foreach (string method in All) functions.Remove(method.GetStableHashCode());
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Couldn't let go of the network ({e.Message})."); }
        _registeredOn = null;
    }

    // A new network is up: register on it.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    private static class ZNet_Awake { private static void Postfix() => Register(); }
}

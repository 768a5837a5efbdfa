using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Spawns a game effect as a local copy only: its timed destruction, transform
/// sync and network view are stripped, and its camera shake too unless asked for.
/// </summary>
static class LocalFx
{
    /// <param name="life">Seconds until the copy is destroyed, 0 to keep it.</param>
    /// <param name="shake">Keeps the effect's camera shake.</param>
    internal static GameObject Spawn(string prefab, Vector3 at, Quaternion rotation, Transform parent = null, float life = 8f, bool shake = false)
    {
        GameObject source = ZNetScene.instance?.GetPrefab(prefab);
        if (source == null) { Plugin.Log.LogWarning("No effect " + prefab); return null; }
        // This flag stops the copy's ZNetView from setting itself up on the network during
        // Instantiate. The finally block clears it even if Instantiate throws, so later spawns are
        // not affected.
        ZNetView.m_forceDisableInit = true;
        GameObject made;
        try { made = parent ? Object.Instantiate(source, at, rotation, parent) : Object.Instantiate(source, at, rotation); }
        finally { ZNetView.m_forceDisableInit = false; }
        // With TimedDestruction removed, only life decides how long the copy lasts. With life 0 it
        // stays until its parent or the caller destroys it.
        foreach (TimedDestruction kill in made.GetComponentsInChildren<TimedDestruction>(true)) Object.DestroyImmediate(kill);
        if (!shake) foreach (CamShaker shaker in made.GetComponentsInChildren<CamShaker>(true)) Object.DestroyImmediate(shaker);
        foreach (ZSyncTransform sync in made.GetComponentsInChildren<ZSyncTransform>(true)) Object.DestroyImmediate(sync);
        foreach (ZNetView net in made.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(net);
        if (life > 0f) Object.Destroy(made, life);
        return made;
    }
}

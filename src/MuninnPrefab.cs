/*
 * Builds Muninn's networked prefab once, at runtime, and puts it in each ZNetScene's prefab list
 * and name-hash table so the scene can find it by name. Unregister takes it out and destroys it,
 * so the next Register builds it again.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Muninn's network prefab, built at runtime, persistent, and registered with
/// the scene each time it wakes.
/// </summary>
static class MuninnPrefab
{
    internal const string Name = "goodtidings_muninn";

    /// <summary>
    /// The scene's private table from a name's stable hash to its prefab.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

    private static GameObject _holder;
    private static GameObject _prefab;

    internal static void Register(ZNetScene scene)
    {
        if (scene == null) return;
        if (_prefab == null) Build();
        // Drops empty entries and stale copies first.
        scene.m_prefabs.RemoveAll(p => p == null || (p.name == Name && p != _prefab));
        // Adds the prefab only if it is absent, so repeated wakes don't stack copies.
        if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
        NamedPrefabs(scene)[Name.GetStableHashCode()] = _prefab;
    }

    internal static void Unregister()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null && _prefab != null)
        {
            scene.m_prefabs.Remove(_prefab);
            Dictionary<int, GameObject> named = NamedPrefabs(scene);
            // Removes the hash entry only while it still points at our prefab.
            if (named.TryGetValue(Name.GetStableHashCode(), out GameObject found) && found == _prefab) named.Remove(Name.GetStableHashCode());
        }
        if (_holder) Object.Destroy(_holder);
        _prefab = null;
        _holder = null;
    }

    private static void Build()
    {
        _holder = new GameObject("goodtidings_prefabs_muninn");
        // The holder is inactive, so the prefab under it does not wake its ZNetView or
        // MuninnVisitor, while copies made from it by Instantiate are active.
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        var prefab = new GameObject(Name);
        prefab.transform.SetParent(_holder.transform, false);
        prefab.layer = LayerMask.NameToLayer("piece_nonsolid");
        var net = prefab.AddComponent<ZNetView>();
        net.m_persistent = true;
        CapsuleCollider pad = prefab.AddComponent<CapsuleCollider>();
        pad.isTrigger = true;
        pad.center = new Vector3(0f, 1.2f, 0f);
        pad.radius = 0.9f;
        // The trigger runs from 0.1 m below the root to 2.5 m above it: centre 1.2, height 2.6.
        pad.height = 2.6f;
        prefab.AddComponent<MuninnVisitor>();
        _prefab = prefab;
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake
    {
        private static void Postfix(ZNetScene __instance) => Register(__instance);
    }
}

/*
 * Builds the skald prefab in code and makes ZNetScene find it by name. A Harmony postfix on
 * ZNetScene.Awake calls Register, which builds the template once and adds it to both the prefab
 * list and the name-hash dictionary. Unregister takes it out of a live scene, destroys the holder
 * and clears the shared static fields, so the next Register builds a fresh one.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings
{
    /*
     * The skald's prefab, built rather than fetched: a networked object with a trigger volume.
     */
    internal static class SkaldPrefab
    {
        internal const string Name = "goodtidings_skald";

        private static GameObject _holder;
        private static GameObject _prefab;

        /// <summary>
        /// Opens ZNetScene's private dictionary, which is keyed by a name's stable hash, so
        /// GetPrefab can find the prefab by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                Register(__instance);
            }
        }

        internal static void Register(ZNetScene scene)
        {
            if (scene == null)
            {
                return;
            }
            if (_prefab == null)
            {
                Build();
            }
            // Drops null entries and any other object with this name, so no duplicate stays beside
            // the current prefab.
            scene.m_prefabs.RemoveAll(p => p == null || (p.name == Name && p != _prefab));
            if (!scene.m_prefabs.Contains(_prefab))
            {
                scene.m_prefabs.Add(_prefab);
            }
            // The indexer replaces an existing entry for this hash, where Add would throw on the
            // duplicate key.
            NamedPrefabs(scene)[Name.GetStableHashCode()] = _prefab;
        }

        internal static void Unregister()
        {
            var scene = ZNetScene.instance;
            if (scene != null && _prefab != null)
            {
                scene.m_prefabs.Remove(_prefab);
                var named = NamedPrefabs(scene);
                // Removes the entry only while it still points at this prefab, so an entry that
                // other code stored under the same hash is kept.
                if (named.TryGetValue(Name.GetStableHashCode(), out var existing) && existing == _prefab)
                {
                    named.Remove(Name.GetStableHashCode());
                }
            }
            if (_holder)
            {
                UnityEngine.Object.Destroy(_holder);
            }
            _prefab = null;
            _holder = null;
        }

        // Kept under an inactive holder so the template itself never wakes up.
        private static void Build()
        {
            _holder = new GameObject("goodtidings_prefabs_skald");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);

            var go = new GameObject(Name);
            // The object joins the inactive holder before any component is added, so the
            // components below do not wake up when they are added.
            go.transform.SetParent(_holder.transform, false);
            go.layer = LayerMask.NameToLayer("piece_nonsolid");

            var view = go.AddComponent<ZNetView>();
            view.m_persistent = true;
            var sync = go.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;

            var trigger = go.AddComponent<CapsuleCollider>();
            trigger.isTrigger = true;
            trigger.center = new Vector3(0f, 0.95f, 0f);
            trigger.radius = 0.45f;
            trigger.height = 1.9f;

            go.AddComponent<SkaldVisitor>();
            _prefab = go;
        }
    }
}

/*
 * Builds the wandering trader's prefab once, from a copy of the game's Lox prefab, and registers
 * it with ZNetScene so the network scene can spawn it by name. Register runs after every
 * ZNetScene.Awake and calls Build only while no prefab is held. The built prefab and its inactive
 * holder stay in static fields across worlds until Unregister takes the prefab out of the scene
 * and destroys the holder. Build swaps the MonsterAI for a TraderAI carrying the same public
 * settings, strips the taming, breeding, drops and run damage, and adds trigger capsules for
 * hovering and aiming.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// The wandering trader's prefab: a copy of the Lox whose MonsterAI is replaced by a TraderAI with the same settings,
    /// with the taming, breeding, drops and run damage taken off, and a TraderVisitor added.
    /// </summary>
    internal static class TraderPrefab
    {
        internal const string Name = "goodtidings_trader";
        /// <summary>
        /// Name given to the trigger copy of the second capsule; TraderVisitor.AtHead finds that
        /// collider by this name.
        /// </summary>
        internal const string HeadReach = "goodtidings_reach_head";

        /// <summary>m_namedPrefabs, which ZNetScene.GetPrefab reads.</summary>
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        /// <summary>An inactive holder, so the prefab copy beneath it never runs.</summary>
        private static GameObject _holder;
        private static GameObject _prefab;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake
        {
            private static void Postfix(ZNetScene __instance) => Register(__instance);
        }

        /// <summary>
        /// Can run once per world: each later call reuses the prefab built by the first call.
        /// </summary>
        internal static void Register(ZNetScene? scene)
        {
            if (scene == null) return;
            if (_prefab == null) Build(scene);
            // Still null only when Build found no Lox, so nothing is registered.
            if (_prefab == null) return;
            scene.m_prefabs.RemoveAll(p => p == null || (p.name == Name && p != _prefab)); // stale copies from a previous world
            if (!scene.m_prefabs.Contains(_prefab)) scene.m_prefabs.Add(_prefab);
            // Keyed by the stable hash of the name, the key that GetPrefab looks up.
            NamedPrefabs(scene)[Name.GetStableHashCode()] = _prefab;
        }

        internal static void Unregister()
        {
            var scene = ZNetScene.instance;
            if (scene != null && _prefab != null)
            {
                scene.m_prefabs.Remove(_prefab);
                var named = NamedPrefabs(scene);
                // Removes the entry only while it still points at this prefab, so another prefab
                // registered under the same hash stays.
                if (named.TryGetValue(Name.GetStableHashCode(), out var hit) && hit == _prefab) named.Remove(Name.GetStableHashCode());
            }
            if (_holder) Object.Destroy(_holder);
            _prefab = null;
            _holder = null;
        }

        private static void Build(ZNetScene scene)
        {
            var lox = scene.GetPrefab("Lox");
            if (lox == null) { Plugin.Log.LogError("No Lox prefab: the wandering trader can't be made"); return; }

            _holder = new GameObject("goodtidings_prefabs");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
            var prefab = Object.Instantiate(lox, _holder.transform, false);
            prefab.name = Name;

            var ai = prefab.GetComponent<MonsterAI>();
            var trader = prefab.AddComponent<TraderAI>();
            // Must run before the MonsterAI is destroyed below, since every value is read from it.
            foreach (var field in typeof(BaseAI).GetFields(BindingFlags.Instance | BindingFlags.Public)) field.SetValue(trader, field.GetValue(ai));
            trader.m_randomMoveRange = 9f; // stays close to where he stopped
            trader.m_randomMoveInterval = 7f;
            trader.m_spawnMessage = "";
            // A new list, so adding the foods leaves the Lox prefab's own list unchanged.
            trader.m_consumeItems = new List<ItemDrop>(ai.m_consumeItems);
            foreach (var food in new[] { "Raspberry", "Blueberries", "Carrot", "Turnip", "Onion" })
            {
                var drop = scene.GetPrefab(food)?.GetComponent<ItemDrop>();
                if (drop && !trader.m_consumeItems.Contains(drop)) trader.m_consumeItems.Add(drop);
            }
            Object.DestroyImmediate(ai); // one AI per character

            var visitor = prefab.AddComponent<TraderVisitor>();
            var tame = prefab.GetComponent<Tameable>();
            // Taken before the loop below destroys the Tameable.
            if (tame) visitor.m_petEffect = tame.m_petEffect;
            foreach (var type in new[] { typeof(Tameable), typeof(Procreation), typeof(CharacterDrop), typeof(MovementDamage) })
            {
                var unwanted = prefab.GetComponent(type);
                if (unwanted) Object.DestroyImmediate(unwanted);
            }
            // the saddle stays as a visual only
            var sadle = Utils.FindChild(prefab.transform, "Sadel");
            if (sadle)
            {
                var sit = sadle.GetComponent<Sadle>();
                if (sit) Object.DestroyImmediate(sit);
                sadle.gameObject.SetActive(true);
            }
            var damager = Utils.FindChild(prefab.transform, "RunHitDamager");
            if (damager) Object.DestroyImmediate(damager.gameObject);

            prefab.GetComponent<Humanoid>().m_name = "$goodtidings_atlas";
            prefab.GetComponent<Humanoid>().m_hoverOffset = 2.5f;
            var nonsolid = LayerMask.NameToLayer("piece_nonsolid");
            // Each pair maps a capsule child's name to the name its trigger copy gets; a missing
            // child, or one without a CapsuleCollider, is skipped.
            foreach (var (capsule, shape) in new[] { ("Capsule", "goodtidings_reach_body"), ("Capsule (1)", HeadReach) })
            {
                var source = Utils.FindChild(prefab.transform, capsule);
                if (source == null || source.GetComponent<CapsuleCollider>() == null) continue;
                // a trigger copy of the capsule, for hovering and aiming
                var extra = Object.Instantiate(source.gameObject, source.parent, false);
                extra.name = shape;
                extra.layer = nonsolid;
                extra.GetComponent<CapsuleCollider>().isTrigger = true;
            }
            // Set only at the end, so Register sees a prefab only once every step above has run.
            _prefab = prefab;
        }
    }
}

/*
 * Builds, once, a disabled copy of the game's Dverger prefab in which the monster AI is replaced
 * by DvergerAI, and enters it in the scene's prefab list and name-hash lookup so it can be spawned
 * by name. The ZNetScene Awake postfix calls Register for each scene, and Register builds the copy
 * only while none is held. The copy and its holder live in static fields across scene loads.
 * Unregister takes both out of the current scene and destroys them, so the next Register builds
 * anew.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

// The wounded dvergr's prefab: a clone of the game's Dverger with its MonsterAI replaced by
// DvergerAI, without loot or trade, unarmed and slow, registered with the scene under its own name.
internal static class DvergerPrefab
{
    internal const string Name = "goodtidings_dverger";
    private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
        AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

    private static GameObject _holder;
    private static GameObject _prefab;

    internal static void Register(ZNetScene scene)
    {
        if (scene == null)
        {
            return;
        }
        if (_prefab == null)
        {
            Build(scene);
        }
        if (_prefab == null)
        {
            return;
        }
        // Drops null entries and any other prefab of the same name, so the name resolves only to
        // this copy.
        scene.m_prefabs.RemoveAll(p => p == null || (p.name == Name && p != _prefab));
        if (!scene.m_prefabs.Contains(_prefab))
        {
            scene.m_prefabs.Add(_prefab);
        }
        // Awake has already filled this private dictionary from m_prefabs before the postfix runs,
        // so the entry under the name's stable hash is written here directly.
        NamedPrefabs(scene)[Name.GetStableHashCode()] = _prefab;
    }

    internal static void Unregister()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene != null && _prefab != null)
        {
            scene.m_prefabs.Remove(_prefab);
            Dictionary<int, GameObject> named = NamedPrefabs(scene);
            // The entry is removed only while it still points at this copy, so another prefab
            // registered under the same hash is left in place.
            if (named.TryGetValue(Name.GetStableHashCode(), out GameObject p) && p == _prefab)
            {
                named.Remove(Name.GetStableHashCode());
            }
        }
        if (_holder)
        {
            Object.Destroy(_holder);
        }
        // Cleared so that a later Register builds a fresh copy.
        _prefab = null;
        _holder = null;
    }

    // Registered with every scene as it wakes.
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class ZNetScene_Awake
    {
        private static void Postfix(ZNetScene __instance) => Register(__instance);
    }

    // Cloned under an inactive holder that survives scene loads.
    private static void Build(ZNetScene scene)
    {
        GameObject Item(string name) => scene.GetPrefab(name);

        GameObject source = scene.GetPrefab("Dverger");
        if (source == null)
        {
            Plugin.Log.LogError("No Dverger prefab: the wounded Dvergr can't be made");
            return;
        }
        _holder = new GameObject("goodtidings_prefabs_dverger");
        // The holder is inactive before the clone is made, so the clone under it stays inactive
        // and does not come alive in the world.
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        GameObject prefab = Object.Instantiate(source, _holder.transform, false);
        prefab.name = Name;

        // The public settings of the original AI are copied onto the new one before it is removed.
        MonsterAI ai = prefab.GetComponent<MonsterAI>();
        DvergerAI dverger = prefab.AddComponent<DvergerAI>();
        // Only the public instance fields visible on BaseAI are carried over; settings found only
        // on MonsterAI are lost.
        foreach (FieldInfo field in typeof(BaseAI).GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            field.SetValue(dverger, field.GetValue(ai));
        }
        dverger.m_aggravatable = false;
        dverger.m_randomMoveRange = 12;
        dverger.m_randomMoveInterval = 6f;
        dverger.m_spawnMessage = "";
        // DestroyImmediate removes the old AI at once rather than at the end of the frame, before
        // the prefab is stored and used.
        Object.DestroyImmediate(ai);

        // No loot and no talk.
        foreach (System.Type t in new[] { typeof(CharacterDrop), typeof(NpcTalk) })
        {
            Component c = prefab.GetComponent(t);
            if (c != null)
            {
                Object.DestroyImmediate(c);
            }
        }
        Humanoid humanoid = prefab.GetComponent<Humanoid>();
        humanoid.m_name = "$goodtidings_dverger";
        humanoid.m_defaultItems = new GameObject[0];
        humanoid.m_randomWeapon = new GameObject[0];
        // If that item prefab is missing, the filter leaves an empty array rather than a null
        // entry.
        humanoid.m_randomShield = new[] { Item("DvergerHairMale_Redbeard") }.Where(x => x).ToArray();
        humanoid.m_randomSets = new Humanoid.ItemSet[0];
        humanoid.m_walkSpeed = 1.1f;
        humanoid.m_speed = 1.1f;
        humanoid.m_runSpeed = 1.4f;
        prefab.AddComponent<DvergerVisitor>();

        _prefab = prefab;
    }
}

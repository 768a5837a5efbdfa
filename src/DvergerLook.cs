using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GoodTidings;

/// <summary>Look construction from the game's own humanoid visuals: copies of a prefab's rig, renderers and
/// materials with their behaviours stripped, dressed with item meshes mapped onto the copied bones.</summary>
internal static class DvergerLook
{
    /// <summary>Which meshes to keep when building a look: everything, the whole model without its head, or just
    /// the head.</summary>
    internal enum Keep
    {
        All,
        NoHead,
        HeadOnly
    }

    /// <summary>The Dverger's visual: its rig, meshes and materials, stripped of behaviours.</summary>
    internal static GameObject Body(Transform parent) => Body(parent, "Dverger", "Visual");

    /// <summary>The Lox's visual with its saddle shown and every collider removed. <paramref name="hsv"/> tints
    /// the body if given.</summary>
    internal static GameObject Lox(Transform parent, Vector3? hsv = null)
    {
        var go = Body(parent, "Lox", "Visual");
        if (hsv.HasValue) TraderLook.Tint(go, hsv.Value);
        var saddle = Utils.FindChild(go.transform, "Sadel");
        if (saddle)
        {
            foreach (var c in saddle.GetComponents<Component>())
                if (c is Collider or MonoBehaviour) Object.Destroy(c);
            saddle.gameObject.SetActive(true);
        }
        foreach (var col in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
        return go;
    }

    /// <summary>Plain model for build pieces: a prefab's transforms, renderers, mesh filters, LOD groups, lights
    /// and particle systems only, child of <paramref name="parent"/> at its origin.</summary>
    internal static GameObject Model(string prefab, Transform parent)
    {
        // The holder stays inactive so the copy is never enabled while it still carries the
        // prefab's behaviours, and none of their Awake or OnEnable code runs.
        var holder = new GameObject("goodtidings_build");
        holder.SetActive(false);
        var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), holder.transform);
        foreach (var c in go.GetComponentsInChildren<Component>(true))
            if (c is MonoBehaviour or Collider or Rigidbody) Object.DestroyImmediate(c);
        foreach (var c in go.GetComponentsInChildren<Component>(true))
            if (c is not Transform and not Renderer and not MeshFilter and not LODGroup and not Light
                && c.GetType().Name != "ParticleSystem")
                Object.DestroyImmediate(c);
        go.name = "goodtidings_" + prefab;
        // The copy is moved out before the holder is destroyed; otherwise it would be destroyed
        // along with the holder.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        Object.Destroy(holder);
        return go;
    }

    /// <summary>Like Body, but from any prefab's named visual child.</summary>
    internal static GameObject BodyOf(string prefab, string visualName, Transform parent)
        => Body(parent, prefab, visualName);

    /// <summary>
    /// Throws if the prefab or its visual child is missing. Behaviours are stripped while the copy
    /// sits under the inactive holder, so none of them ever runs on it.
    /// </summary>
    private static GameObject Body(Transform parent, string prefab, string visualName)
    {
        var visual = ZNetScene.instance.GetPrefab(prefab).transform.Find(visualName);
        var holder = new GameObject("goodtidings_build");
        holder.SetActive(false);
        var go = Object.Instantiate(visual.gameObject, holder.transform);
        go.name = "goodtidings_dverger";
        foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
        go.transform.SetParent(parent, false);
        Object.Destroy(holder);
        return go;
    }

    /// <summary>An item's attach_skin worn on the body: its meshes mapped onto the body's bones and their
    /// materials passed through <paramref name="tint"/>. <paramref name="keep"/> hides the head or everything
    /// but it; <paramref name="headScale"/> grows the head.</summary>
    internal static GameObject Outfit(GameObject body, string suitPrefab, Keep keep, float headScale = 1f, Cuts.Tint tint = null)
    {
        var bodyMesh = BodyMesh(body);
        var attach = ObjectDB.instance.GetItemPrefab(suitPrefab)?.transform.Find("attach_skin");
        if (attach == null)
        {
            Plugin.Log.LogWarning($"No outfit {suitPrefab}");
            return null;
        }
        // It is placed beside the body mesh so that it shares the rig's space at the same origin.
        var go = Object.Instantiate(attach.gameObject, bodyMesh.transform.parent);
        go.name = "goodtidings_" + suitPrefab;
        go.transform.localPosition = Vector3.zero;
        go.transform.localRotation = Quaternion.identity;
        go.SetActive(true);
        foreach (var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            skin.sharedMaterial = Cuts.MaterialFor(skin.sharedMaterial, suitPrefab, tint);
            var bones = MapBones(skin, bodyMesh);
            skin.rootBone = bodyMesh.rootBone;
            // Hiding comes before scaling. A head that has already been collapsed has no "head"
            // bone left, so ScaleHead leaves it unchanged.
            bones = keep == Keep.All ? bones : HideBones(bones, keep);
            if (headScale != 1f) bones = ScaleHead(bones, headScale);
            skin.bones = bones;
        }
        return go;
    }

    /// <summary>The head of another prefab's visual grafted onto the body: a copy of its head bones under the
    /// body's head bone carries the borrowed head, its other parts collapse out of sight, and the body's own
    /// head is hidden.</summary>
    internal static GameObject Face(GameObject body, string prefab, string visualName)
    {
        var bodyMesh = BodyMesh(body);
        // The visual must hold a SkinnedMeshRenderer named "dvergr", or First throws.
        var attach = ZNetScene.instance.GetPrefab(prefab).transform.Find(visualName)
            .GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "dvergr");
        var go = Object.Instantiate(attach.gameObject, bodyMesh.transform.parent);
        go.name = "goodtidings_face_" + prefab;
        var skin = go.GetComponent<SkinnedMeshRenderer>();
        foreach (var c in go.GetComponents<Component>())
            if (c is not Transform and not SkinnedMeshRenderer) Object.Destroy(c);
        // A copy of the visual's head bones under the body's head bone, so the borrowed head follows it.
        var headBone = bodyMesh.bones.First(b => b.name == "head");
        var head = attach.bones.First(b => b.name == "head");
        var newHead = Object.Instantiate(head.gameObject, headBone, false).transform;
        newHead.name = "goodtidings_head_" + prefab;
        newHead.localPosition = Vector3.zero;
        newHead.localRotation = Quaternion.identity;
        newHead.localScale = Vector3.one;
        // Only the bone hierarchy is wanted, so any renderers or behaviours under the copied head
        // are dropped.
        foreach (var c in newHead.GetComponentsInChildren<Component>(true)) if (c is not Transform) Object.Destroy(c);
        // Hair bones and head bones missing from the copy collapse at a point under the new head; the neck rides
        // the body's neck and every other bone collapses at a point under it.
        var headAt = Point(headBone.parent);
        var hairAt = Point(newHead);
        var bones = new Transform[attach.bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var orig = attach.bones[i];
            // Hair is tested first, so hair bones collapse even though they lie under the head.
            if (orig.name.StartsWith("Hair")) { bones[i] = hairAt; continue; }
            bones[i] = orig == head ? newHead
                : orig.IsChildOf(head) ? Utils.FindChild(newHead, orig.name) ?? hairAt
                : orig.name == "neck" ? headBone.parent
                : headAt;
        }
        skin.bones = bones;
        skin.rootBone = bodyMesh.rootBone;
        bodyMesh.bones = HideBones(bodyMesh.bones, Keep.NoHead);
        return go;
    }

    /// <summary>Hair on the body, either from the item's attach_skin (only the named mesh parts if any are
    /// given, bones mapped) or from its attach object placed on the head bone.</summary>
    internal static GameObject Hair(GameObject body, string hairPrefab, params string[] parts)
    {
        var item = ObjectDB.instance.GetItemPrefab(hairPrefab);
        if (item == null)
        {
            Plugin.Log.LogWarning($"No hair {hairPrefab}");
            return null;
        }
        var attachSkin = item.transform.Find("attach_skin");
        if (attachSkin != null)
        {
            var bodyMesh = BodyMesh(body);
            var go = Object.Instantiate(attachSkin.gameObject, bodyMesh.transform.parent);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(true);
            foreach (var skin in go.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (parts.Length > 0 && !parts.Contains(skin.name)) { Object.Destroy(skin.gameObject); continue; }
                skin.bones = MapBones(skin, bodyMesh);
                skin.rootBone = bodyMesh.rootBone;
            }
            return go;
        }
        var attach = item.transform.Find("attach");
        var head = Utils.FindChild(body.transform, "head");
        if (attach == null || head == null) { Plugin.Log.LogWarning($"Can't attach hair {hairPrefab}"); return null; }
        var piece = Object.Instantiate(attach.gameObject, head, false);
        piece.transform.localPosition = Vector3.zero;
        piece.transform.localRotation = Quaternion.identity;
        foreach (var c in piece.GetComponentsInChildren<Collider>()) Object.Destroy(c);
        piece.SetActive(true);
        return piece;
    }

    /// <summary>
    /// Every body built here must contain a renderer named "dvergr", or First throws.
    /// </summary>
    private static SkinnedMeshRenderer BodyMesh(GameObject body)
        => body.GetComponentsInChildren<SkinnedMeshRenderer>(true).First(r => r.name == "dvergr");

    /// <summary>A zero-scaled point under <paramref name="under"/>: meshes weighted to it collapse out of
    /// sight.</summary>
    private static Transform Point(Transform under)
    {
        var point = new GameObject("goodtidings_hidden").transform;
        point.SetParent(under, false);
        point.localScale = Vector3.zero;
        return point;
    }

    /// <summary>Maps an attach mesh's bones onto the body's by name, walking up for bones the body doesn't
    /// share (e.g. CapeTorso) to the nearest ancestor it does, else the body root.</summary>
    private static Transform[] MapBones(SkinnedMeshRenderer r, SkinnedMeshRenderer bodyMesh)
    {
        var byName = new Dictionary<string, Transform>();
        foreach (var t in bodyMesh.rootBone.GetComponentsInChildren<Transform>(true))
            if (!byName.ContainsKey(t.name)) byName[t.name] = t;
        var bones = r.bones;
        // An attach mesh with unset bones takes the body's bone array as it stands, which assumes
        // that the two share the same bone order.
        if (bones == null || bones.Length == 0 || bones.Any(b => b == null)) return bodyMesh.bones;
        var mapped = new Transform[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var bone = bones[i];
            while (bone != null && !byName.ContainsKey(bone.name)) bone = bone.parent;
            mapped[i] = bone != null ? byName[bone.name] : bodyMesh.rootBone;
        }
        return mapped;
    }

    /// <summary>Replaces the head bone and the bones below it with scaled pivots, one per bone, so meshes weighted
    /// to them grow about the head bone. Collapsed hidden points are left alone.</summary>
    private static Transform[] ScaleHead(Transform[] bones, float scale)
    {
        var head = bones.FirstOrDefault(b => b.name == "head");
        if (head == null) return bones;
        // Scales about the head bone's origin in world space: from world into head space, scale,
        // then back to world.
        var chain = head.localToWorldMatrix * Matrix4x4.Scale(Vector3.one * scale) * head.worldToLocalMatrix;
        var pivots = new Dictionary<Transform, Transform>();
        var scaled = (Transform[])bones.Clone();
        for (int i = 0; i < scaled.Length; i++)
        {
            var bone = scaled[i];
            if (bone == null) continue;
            if (bone != head && !bone.IsChildOf(head)) continue;
            if (bone.name == "goodtidings_hidden") continue;
            // One pivot per bone, even when a bone appears several times in the array.
            if (!pivots.TryGetValue(bone, out var pivot))
            {
                // Gives the bone's frame after that scaling, expressed in the bone's own space.
                // For example, at scale 2 a bone sitting 0.1 from the head origin gets its pivot
                // 0.1 further out, and its mesh is doubled.
                var local = bone.worldToLocalMatrix * chain * bone.localToWorldMatrix;
                pivot = new GameObject("goodtidings_scaled").transform;
                // The pivot is a child of the bone, so it keeps following the animated bone after
                // this offset is baked from the current pose.
                pivot.SetParent(bone, false);
                pivot.localPosition = local.GetColumn(3);
                pivot.localRotation = local.rotation;
                pivot.localScale = Vector3.one * scale;
                pivots[bone] = pivot;
            }
            scaled[i] = pivot;
        }
        return scaled;
    }

    /// <summary>Collapses the head bones (Keep.NoHead) or all the others (Keep.HeadOnly) onto a zero-scaled
    /// point, so meshes weighted to them vanish.</summary>
    private static Transform[] HideBones(Transform[] bones, Keep keep)
    {
        var head = bones.FirstOrDefault(b => b.name.ToLowerInvariant() == "head");
        if (head == null) return bones;
        // For HeadOnly, the point sits under the head's parent, so the dropped parts collapse at
        // the neck.
        var hidden = Point(keep == Keep.NoHead ? head : head.parent);
        var mapped = new Transform[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var isHead = ReferenceEquals(bones[i], head) || bones[i].IsChildOf(head);
            // This reads as (keep == NoHead) == isHead: NoHead hides head bones, HeadOnly hides
            // all other bones.
            mapped[i] = keep == Keep.NoHead == isHead ? hidden : bones[i];
        }
        return mapped;
    }
}

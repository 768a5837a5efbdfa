using System.Collections.Generic;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Borrows the body of the game's own skeleton creature: its meshes are re-bound to the player's bones,
/// sized to fit the player's frame, with its eyes and particle effects copied over. The player's own body
/// is hidden and the copies move exactly as he does.
/// </summary>
internal static class SkaldBones
{
    /// <summary>
    /// Every object, mesh and effect built here is named with this prefix.
    /// </summary>
    internal const string PartPrefix = "goodtidings_skald_";

    /// <summary>The whole point: vanilla's free skeleton, no asset needed.</summary>
    private const string Creature = "Skeleton";

    // The skull's size on the player's head, and its offset from his head bone in hundredths of a unit.
    private const float SkullSize = 0.81f;
    /// <summary>
    /// These are added in character space after the skull is turned, and scaled by 0.01. So -2.982
    /// is about -0.03 units.
    /// </summary>
    private const float SkullHeight = -2.982f;
    private const float SkullForward = 5.527f;
    private const float SkullSide = 0.405f;
    private const float EyeSize = 1f;

    /// <summary>
    /// The shoulders alone widen; the upper arms lean out with them.
    /// </summary>
    private const float ShoulderWidth = 1.1f;

    /// <summary>
    /// Layers the borrowed frame onto <paramref name="body"/>, sized to fit the player. Everything built
    /// is returned so it can be taken down again.
    /// </summary>
    internal static List<Object> Build(Transform character, SkinnedMeshRenderer body, Transform visual)
    {
        List<Object> made = [];
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Creature) : null;
        if (body == null || body.sharedMesh == null || prefab == null)
        {
            Plugin.Log.LogWarning(prefab == null
                ? $"No \"{Creature}\" creature in the game to borrow a body from"
                : "The player has no body to fit a skeleton to");
            return made;
        }

        RestPose mine = new(character, body);
        Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> skinnedFor = [];
        RestPose theirHead = null;
        foreach (SkinnedMeshRenderer skin in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin.sharedMesh == null)
            {
                continue;
            }

            // The creature's rest pose is read in its prefab's space, the counterpart of the
            // player's character space.
            RestPose theirs = new(prefab.transform, skin);
            SkinnedMeshRenderer smr = AddRenderer(body, made);
            smr.sharedMaterials = skin.sharedMaterials;
            Fit(skin, theirs, mine, smr, made);
            skinnedFor[skin] = smr;
            // The eyes are fitted from the first skin whose rig has a head.
            if (theirHead == null && theirs.Has("Head"))
            {
                theirHead = theirs;
            }
        }

        // Nothing was made only if every creature skin lacked a mesh.
        if (made.Count == 0)
        {
            Plugin.Log.LogWarning($"The \"{Creature}\" creature has no body to borrow");
            return made;
        }

        // The creature's particle effects, emitting from the borrowed skins.
        AddEffects(prefab, visual, skinnedFor, made);
        if (theirHead != null)
        {
            // The skeleton's eyes, carried onto the player's head.
            AddEyes(theirHead, mine, body.gameObject.layer, made);
        }

        // This only stops drawing. The body's bones still animate, and the borrowed skins are
        // bound to them.
        body.forceRenderingOff = true;
        return made;
    }

    /// <summary>
    /// Copies the eye meshes under the skeleton's head onto the player's head bone, where the fitted skull puts them.
    /// </summary>
    private static void AddEyes(RestPose theirs, RestPose mine, int layer, List<Object> made)
    {
        Transform theirHead = theirs.Bone("Head");
        Transform myHead = mine.Bone("Head");
        // Bulk is the ratio of hips-to-head heights. A player height of 0.9 over a skeleton height
        // of 0.75 gives 1.2. The floor keeps a zero height from dividing by zero.
        float bulk = Height(mine) / Mathf.Max(Height(theirs), 0.0001f);
        Matrix4x4 lay = Lay("Head", theirs, mine, bulk);
        int copied = 0;
        foreach (Transform eye in theirHead)
        {
            MeshFilter filter = eye.GetComponent<MeshFilter>();
            MeshRenderer renderer = eye.GetComponent<MeshRenderer>();
            if (!eye.name.StartsWith("eye") || filter == null || renderer == null)
            {
                continue;
            }

            // Only position and rotation are taken from this. The copy's scale is set on its own
            // below.
            Matrix4x4 place = mine.CharToBone(myHead) * lay * theirs.BoneToChar("Head")
                * Matrix4x4.TRS(eye.localPosition, eye.localRotation, Vector3.one);
            GameObject copy = new(PartPrefix + eye.name) { layer = layer };
            copy.transform.SetParent(myHead, false);
            copy.transform.localPosition = place.GetColumn(3);
            copy.transform.localRotation = place.rotation;
            // This gives the copy a world x-scale of 0.01, whatever scale the head bone carries.
            copy.transform.localScale = Vector3.one * (0.01f / Mathf.Max(myHead.lossyScale.x, 0.0001f));
            copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            made.Add(copy);
            copied++;
        }

        if (copied == 0)
        {
            Plugin.Log.LogWarning("This skeleton has no eyes to copy");
        }
    }

    /// <summary>
    /// Copies the particle effects under the creature's "Visual" onto the player's, emitting from the borrowed skins.
    /// </summary>
    private static void AddEffects(GameObject prefab, Transform myVisual, Dictionary<SkinnedMeshRenderer, SkinnedMeshRenderer> skins, List<Object> made)
    {
        Transform visual = prefab.transform.Find("Visual");
        if (visual == null || myVisual == null)
        {
            return;
        }

        foreach (Transform child in visual)
        {
            if (child.GetComponent<ParticleSystem>() == null)
            {
                continue;
            }

            GameObject copy = Object.Instantiate(child.gameObject, myVisual, false);
            copy.name = PartPrefix + child.name;
            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                // ShapeModule writes through to its system, so setting a field on this copy
                // changes the effect.
                ParticleSystem.ShapeModule shape = system.shape;
                // The instantiated effects still point at the creature prefab's renderers. That is
                // why the map is keyed by those. Shapes bound to anything else are left alone.
                if (shape.skinnedMeshRenderer != null && skins.TryGetValue(shape.skinnedMeshRenderer, out SkinnedMeshRenderer borrowed))
                {
                    shape.skinnedMeshRenderer = borrowed;
                }
            }

            made.Add(copy);
        }
    }

    private static SkinnedMeshRenderer AddRenderer(SkinnedMeshRenderer body, List<Object> made)
    {
        // The holder matches the hidden body's parent, transform, bounds and quality, so the new
        // skin draws in the same space.
        GameObject holder = new(PartPrefix + "body") { layer = body.gameObject.layer };
        holder.transform.SetParent(body.transform.parent, false);
        holder.transform.localPosition = body.transform.localPosition;
        holder.transform.localRotation = body.transform.localRotation;
        holder.transform.localScale = body.transform.localScale;
        SkinnedMeshRenderer smr = holder.AddComponent<SkinnedMeshRenderer>();
        smr.rootBone = body.rootBone;
        smr.localBounds = body.localBounds;
        smr.updateWhenOffscreen = body.updateWhenOffscreen;
        smr.quality = body.quality;
        made.Add(holder);
        return smr;
    }

    /// <summary>
    /// Binds a copy of <paramref name="source"/>'s mesh to the player's bones: each of its bones goes to the
    /// nearest one the player has, and the bind poses carry each vert from its bone to the player's.
    /// </summary>
    private static void Fit(SkinnedMeshRenderer source, RestPose theirs, RestPose mine, SkinnedMeshRenderer smr, List<Object> made)
    {
        Mesh mesh = source.sharedMesh;
        float bulk = Height(mine) / Mathf.Max(Height(theirs), 0.0001f);
        Transform[] bones = new Transform[source.bones.Length];
        Matrix4x4[] bindposes = new Matrix4x4[bones.Length];
        Dictionary<string, Matrix4x4> lays = [];
        for (int i = 0; i < bones.Length; i++)
        {
            Transform match = source.bones[i];
            // Each creature bone climbs its parents until it finds a name the player has.
            while (match != null && !mine.Has(match.name))
            {
                match = match.parent;
            }

            bones[i] = match != null ? mine.Bone(match.name) : mine.Bone("Hips");
            // Everything under the head takes the head's lay, so skull parts move as one. Bones
            // listed in RidesWith take their partner's lay. Bones with no match take the hips'
            // lay.
            string layBone = match == null ? "Hips"
                : IsUnder(match, "Head") ? "Head"
                : RidesWith.TryGetValue(match.name, out string rider) ? rider
                : match.name;
            // Lays are built once per bone name and reused across that mesh's bones.
            if (!lays.TryGetValue(layBone, out Matrix4x4 lay))
            {
                lays[layBone] = lay = Lay(layBone, theirs, mine, bulk);
            }

            // The bind pose carries a vertex from the creature's mesh space into its character
            // space, through the lay onto the player's frame, then into the chosen player bone's
            // space. With the player's bone at rest, the vertex lands where the lay puts it.
            bindposes[i] = mine.CharToBone(bones[i]) * lay * theirs.MeshToChar;
        }

        // The bind poses go on a copy, so the creature's shared mesh is left untouched.
        if (mesh.isReadable)
        {
            mesh = Object.Instantiate(mesh);
            mesh.name = PartPrefix + source.sharedMesh.name;
            mesh.bindposes = bindposes;
            made.Add(mesh);
        }
        else
        {
            Plugin.Log.LogWarning($"The {source.sharedMesh.name} mesh can't be read; it goes on as it is, at the skeleton's own sizes");
        }

        // An unreadable mesh keeps the creature's own bind poses, but it is still driven by the
        // player's bones.
        smr.sharedMesh = mesh;
        smr.bones = bones;
    }

    /// <summary>
    /// Where the skeleton's <paramref name="bone"/> lands on the player, in character space: grown by
    /// <paramref name="bulk"/>, stretched along the bone to the player's length, turned and moved onto the
    /// player's bone. The skull is resized and set in place; the shoulders widen and the upper arms follow.
    /// </summary>
    private static Matrix4x4 Lay(string bone, RestPose theirs, RestPose mine, float bulk)
    {
        if (!theirs.Has(bone) || !mine.Has(bone))
        {
            return Matrix4x4.Scale(Vector3.one * bulk);
        }

        Matrix4x4 theirBone = theirs.BoneToChar(bone);
        Matrix4x4 myBone = mine.BoneToChar(bone);
        Vector3 theirStart = theirBone.MultiplyPoint3x4(Vector3.zero);
        Vector3 myStart = myBone.MultiplyPoint3x4(Vector3.zero);
        Matrix4x4 scale = Matrix4x4.Scale(Vector3.one * bulk);
        string next = NextOf(bone);
        if (next != null && theirs.Has(next) && mine.Has(next))
        {
            Vector3 theirLength = theirs.BoneToChar(next).MultiplyPoint3x4(Vector3.zero) - theirStart;
            float theirSpan = theirLength.magnitude;
            if (theirSpan > 0.0001f)
            {
                float mySpan = Vector3.Distance(mine.BoneToChar(next).MultiplyPoint3x4(Vector3.zero), myStart);
                // The stretch is kept within half to twice the bulk. With bulk 1.2, a span ratio
                // of 3 gives 2.4.
                float stretch = Mathf.Clamp(mySpan / theirSpan, 0.5f * bulk, 2f * bulk);
                Vector3 along = theirLength / theirSpan;
                for (int row = 0; row < 3; row++)
                {
                    for (int column = 0; column < 3; column++)
                    {
                        // This makes the scale bulk across the bone and stretch along it. For
                        // example, with along (0,1,0), bulk 1.1 and stretch 1.5, the 3x3 becomes
                        // diag(1.1, 1.5, 1.1).
                        scale[row, column] += (stretch - bulk) * along[row] * along[column];
                    }
                }
            }
        }

        if (bone == "Head")
        {
            scale = Matrix4x4.Scale(Vector3.one * SkullSize) * scale;
        }

        Matrix4x4 turn = Matrix4x4.Rotate(myBone.rotation * Quaternion.Inverse(theirBone.rotation));
        Vector3 offset = bone == "Head" ? new Vector3(SkullSide, SkullHeight, SkullForward) * 0.01f : Vector3.zero;
        // Order matters: the creature's bone start goes to the origin, then it is sized, turned,
        // and set on the player's bone start. The skull offset is added after the turn, so it is
        // in character space, not head-bone space.
        Matrix4x4 laid = Matrix4x4.Translate(myStart + offset) * turn * scale * Matrix4x4.Translate(-theirStart);
        if (Broad.Contains(bone))
        {
            // This widens along character x about the centre line, after the lay. A point at x 0.2
            // goes to 0.22.
            return Matrix4x4.Scale(new Vector3(ShoulderWidth, 1f, 1f)) * laid;
        }

        if (bone == "LeftArm" || bone == "RightArm")
        {
            if (next != null && mine.Has(next))
            {
                // The upper arm's start is shifted by what the shoulder widening added there (0.2
                // becomes 0.22, so the shift is 0.02). The shift fades to nothing at the forearm,
                // so the elbow stays put.
                return Lean(myStart, mine.BoneToChar(next).MultiplyPoint3x4(Vector3.zero), new Vector3((ShoulderWidth - 1f) * myStart.x, 0f, 0f)) * laid;
            }
        }

        return laid;
    }

    /// <summary>
    /// Moves points by <paramref name="shift"/> at <paramref name="start"/>, fading to no move at <paramref name="end"/>.
    /// </summary>
    private static Matrix4x4 Lean(Vector3 start, Vector3 end, Vector3 shift)
    {
        Matrix4x4 lean = Matrix4x4.identity;
        float length = Vector3.Distance(start, end);
        if (length < 0.0001f || shift == Vector3.zero)
        {
            return lean;
        }

        Vector3 along = (end - start) / length;
        float startAlong = Vector3.Dot(along, start) / length;
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                lean[row, column] -= shift[row] * along[column] / length;
            }

            // For a point p, the result is p + shift * (1 - along·(p - start) / length). That is
            // the full shift at start and none at end. Past the end the fade is unclamped and the
            // point moves the other way.
            lean[row, 3] += shift[row] * (1f + startAlong);
        }

        return lean;
    }

    /// <summary>
    /// Puts the item's worn look on the body: a skinned piece is bound to the body's bones, anything else
    /// is attached at the helmet socket or the head.
    /// </summary>
    internal static GameObject Wear(SkinnedMeshRenderer body, string item, List<Object> made)
    {
        GameObject prefab = ObjectDB.instance?.GetItemPrefab(item);
        if (prefab == null)
        {
            Plugin.Log.LogWarning($"No item {item}");
            return null;
        }

        Dictionary<string, Transform> bones = [];
        // Where bone names repeat, the first found under the root wins.
        foreach (Transform bone in body.rootBone.GetComponentsInChildren<Transform>(true))
        {
            if (!bones.ContainsKey(bone.name))
            {
                bones[bone.name] = bone;
            }
        }

        Transform skinned = prefab.transform.Find("attach_skin");
        if (skinned != null)
        {
            GameObject skinnedCopy = Object.Instantiate(skinned.gameObject, body.transform.parent);
            skinnedCopy.name = PartPrefix + item;
            skinnedCopy.transform.localPosition = Vector3.zero;
            skinnedCopy.transform.localRotation = Quaternion.identity;
            skinnedCopy.SetActive(true);
            foreach (SkinnedMeshRenderer skin in skinnedCopy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Transform[] mapped = new Transform[skin.bones.Length];
                for (int i = 0; i < mapped.Length; i++)
                {
                    Transform match = skin.bones[i];
                    while (match != null && !bones.ContainsKey(match.name))
                    {
                        match = match.parent;
                    }

                    // Item bones with no named match anywhere up their chain go to the body's root
                    // bone.
                    mapped[i] = match != null ? bones[match.name] : body.rootBone;
                }

                // Only the bones are rebound. The item keeps its own bind poses.
                skin.bones = mapped;
                skin.rootBone = body.rootBone;
            }

            made.Add(skinnedCopy);
            return skinnedCopy;
        }

        Transform attach = prefab.transform.Find("attach");
        // The helmet socket is used first, falling back to the head.
        if (attach == null || (!bones.TryGetValue("Helmet_attach", out Transform socket) && !bones.TryGetValue("Head", out socket)))
        {
            Plugin.Log.LogWarning($"{item} has nothing to wear");
            return null;
        }

        GameObject attached = Object.Instantiate(attach.gameObject, socket, false);
        attached.name = PartPrefix + item;
        attached.transform.localPosition = Vector3.zero;
        attached.transform.localRotation = Quaternion.identity;
        // Only the look is worn. Destroy takes effect at the end of the frame.
        foreach (Collider collider in attached.GetComponentsInChildren<Collider>(true))
        {
            Object.Destroy(collider);
        }

        attached.SetActive(true);
        made.Add(attached);
        return attached;
    }

    /// <summary>The distance from the hips to the head, in character space.</summary>
    private static float Height(RestPose rig)
    {
        if (rig.Has("Hips") && rig.Has("Head"))
        {
            return Vector3.Distance(rig.BoneToChar("Hips").MultiplyPoint3x4(Vector3.zero), rig.BoneToChar("Head").MultiplyPoint3x4(Vector3.zero));
        }

        // Without both bones the height is 1, so bulk uses a neutral size for that rig.
        return 1f;
    }

    /// <summary>The bone that ends <paramref name="bone"/>, or null past the end of a chain.</summary>
    private static string NextOf(string bone)
    {
        if (Next.TryGetValue(bone, out string next))
        {
            return next;
        }

        if (bone.EndsWith("_end"))
        {
            return null;
        }

        // Numbered chains count up to 3 and then end: "X1" becomes "X2", "X3" becomes "X3_end".
        // Names ending in anything else, or in 4 to 9, also get "_end".
        char last = bone[bone.Length - 1];
        if (!char.IsDigit(last) || last >= '3')
        {
            return bone + "_end";
        }

        return bone.Substring(0, bone.Length - 1) + (char)(last + 1);
    }

    private static bool IsUnder(Transform t, string name)
    {
        for (Transform parent = t.parent; parent != null; parent = parent.parent)
        {
            if (parent.name == name)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The hips lead to Spine1, skipping Spine, which is laid with the hips.
    /// </summary>
    private static readonly Dictionary<string, string> Next = new()
    {
        { "Hips", "Spine1" },
        { "Spine", "Spine1" },
        { "Spine1", "Spine2" },
        { "Spine2", "Neck" },
        { "Neck", "Head" },
        { "LeftShoulder", "LeftArm" },
        { "LeftArm", "LeftForeArm" },
        { "LeftForeArm", "LeftHand" },
        { "LeftHand", "LeftHandMiddle1" },
        { "RightShoulder", "RightArm" },
        { "RightArm", "RightForeArm" },
        { "RightForeArm", "RightHand" },
        { "RightHand", "RightHandMiddle1" },
        { "LeftUpLeg", "LeftLeg" },
        { "LeftLeg", "LeftFoot" },
        { "LeftFoot", "LeftToeBase" },
        { "LeftToeBase", "LeftToeBase_end" },
        { "RightUpLeg", "RightLeg" },
        { "RightLeg", "RightFoot" },
        { "RightFoot", "RightToeBase" },
        { "RightToeBase", "RightToeBase_end" },
    };

    /// <summary>Bones laid as another bone is.</summary>
    private static readonly Dictionary<string, string> RidesWith = new()
    {
        { "Spine", "Hips" },
    };

    /// <summary>The bones that widen with the shoulders.</summary>
    private static readonly HashSet<string> Broad = ["Spine2", "LeftShoulder", "RightShoulder"];

    /// <summary>
    /// A skinned mesh's bones at rest, read from its bind poses, in the space of its character.
    /// </summary>
    private class RestPose
    {
        private readonly Matrix4x4[] _bind;

        public Matrix4x4 MeshToChar { get; }

        private readonly Dictionary<string, Transform> _bones = [];
        private readonly Dictionary<Transform, int> _skinned = [];

        public RestPose(Transform character, SkinnedMeshRenderer smr)
        {
            // With no root bone, the renderer's parent is searched instead.
            Transform root = smr.rootBone != null ? smr.rootBone : smr.transform.parent;
            foreach (Transform bone in root.GetComponentsInChildren<Transform>(true))
            {
                // Where bone names repeat, the first one found wins.
                if (!_bones.ContainsKey(bone.name))
                {
                    _bones[bone.name] = bone;
                }
            }

            for (int i = 0; i < smr.bones.Length; i++)
            {
                if (smr.bones[i] != null)
                {
                    _skinned[smr.bones[i]] = i;
                }
            }

            _bind = smr.sharedMesh.bindposes;
            // This is read from the transforms as they stand when the pose is made.
            MeshToChar = character.worldToLocalMatrix * smr.transform.localToWorldMatrix;
        }

        public bool Has(string bone)
        {
            return _bones.ContainsKey(bone);
        }

        public Transform Bone(string bone)
        {
            return _bones[bone];
        }

        public Matrix4x4 BoneToChar(string bone)
        {
            return MeshToChar * BoneToMesh(_bones[bone]);
        }

        public Matrix4x4 CharToBone(Transform bone)
        {
            return (MeshToChar * BoneToMesh(bone)).inverse;
        }

        private Matrix4x4 BoneToMesh(Transform t)
        {
            // Skinned bones take their rest place from the bind pose. The index check guards
            // against a bind-pose array shorter than the bone list.
            if (_skinned.TryGetValue(t, out int index) && index < _bind.Length)
            {
                return _bind[index].inverse;
            }

            if (t.parent == null)
            {
                return Matrix4x4.identity;
            }

            // Unskinned bones stack their current local transform on the nearest skinned
            // ancestor's rest place. A parentless, unskinned bone is taken as the mesh origin.
            return BoneToMesh(t.parent) * Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale);
        }
    }
}

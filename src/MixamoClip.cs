/*
 * Loads baked skeletal clips from JSON resources embedded in the mod assembly and replays them on
 * any humanoid Animator. MixamoClip.Get finds a resource by name suffix, parses bone names, parent
 * indices, rest transforms and per-frame rotations once, and caches the result. MixamoPlayer.Play
 * attaches a component that rebuilds the clip's skeleton as hidden GameObjects and gives that
 * skeleton a humanoid Avatar of its own. Each LateUpdate then samples the clip onto that skeleton,
 * reads it back as a muscle pose and writes the pose onto the target. BlendFrom and FadeOut wrap
 * playback in timed crossfades, and OnDestroy releases the hidden skeleton, the avatar and the
 * pose handlers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// The per-bone arrays share one index: Names, Parents, RestPos and RestRot hold one entry per
    /// bone, and each Rot frame holds one rotation per bone in that same order, while Hips holds
    /// one position per frame.
    /// </summary>
    internal sealed class MixamoClip
    {
        internal string[] Names;
        /// <summary>
        /// Index of each bone's parent in these arrays, or a negative value for a root; Setup needs
        /// every parent to come before its child.
        /// </summary>
        internal int[] Parents;
        internal Vector3[] RestPos;
        internal Quaternion[] RestRot;
        internal Vector3[] Hips;
        internal Quaternion[][] Rot;
        internal float Fps;
        /// <summary>
        /// Seconds of animation, taken as frame count over rate: 60 frames at 30 fps give 2
        /// seconds.
        /// </summary>
        internal float Length => Rot.Length / Fps;

        /// <summary>
        /// Keyed by the requested name and holding null for clips that were not found, so a missing
        /// clip is looked up and warned about only once.
        /// </summary>
        private static readonly Dictionary<string, MixamoClip> Loaded = new();

        internal static MixamoClip Get(string name)
        {
            if (Loaded.TryGetValue(name, out var hit))
            {
                return hit;
            }
            // Takes the first embedded resource whose name ends in the clip name plus .json, so
            // the resource's namespace prefix need not be known.
            string resource = typeof(MixamoClip).Assembly.GetManifestResourceNames()
                .FirstOrDefault(r => r.EndsWith(name + ".json"));
            if (resource == null)
            {
                Plugin.Log.LogWarning($"No animation {name} in the mod");
                return Loaded[name] = null;
            }
            using Stream s = typeof(MixamoClip).Assembly.GetManifestResourceStream(resource);
            using var r = new StreamReader(s);
            return Loaded[name] = Parse(JObject.Parse(r.ReadToEnd()));
        }

        private static MixamoClip Parse(JObject root)
        {
            var bones = (JArray)root["bones"];
            var frames = (JArray)root["frames"];
            // An absent fps field falls back to 30 frames per second.
            return new MixamoClip
            {
                Fps = (float?)root["fps"] ?? 30f,
                Names = bones.Select(b => (string)b["name"]).ToArray(),
                Parents = bones.Select(b => (int)b["parent"]).ToArray(),
                RestPos = bones.Select(b => ReadVector(b["pos"])).ToArray(),
                RestRot = bones.Select(b => ReadQuaternion(b["rot"])).ToArray(),
                Hips = frames.Select(f => ReadVector(f["hips"])).ToArray(),
                Rot = frames.Select(f => ((JArray)f["rot"]).Select(ReadQuaternion).ToArray()).ToArray(),
            };
        }

        /// <summary>
        /// Reads a JSON array of three numbers as x, y, z; ReadQuaternion likewise reads four
        /// numbers as x, y, z, w.
        /// </summary>
        internal static Vector3 ReadVector(JToken t) => new Vector3((float)t[0], (float)t[1], (float)t[2]);
        internal static Quaternion ReadQuaternion(JToken t) => new Quaternion((float)t[0], (float)t[1], (float)t[2], (float)t[3]);
    }

    // Plays a clip from the mod's resources on a humanoid Animator. The clip's skeleton gets a
    // humanoid avatar of its own, and HumanPoseHandler carries its body pose onto the target's rig
    // muscle for muscle, so the two rigs can be built differently. PoseOf reads a pose; Blend
    // blends per muscle, inside each one's own range.
    internal sealed class MixamoPlayer : MonoBehaviour
    {
        private MixamoClip _clip;
        private GameObject _source;
        private Avatar _avatar;
        private Transform[] _bones;
        private HumanPoseHandler _from, _to;
        private HumanPose _pose;
        private float _time;
        private bool _loop = true;
        /// <summary>
        /// Scales how much clip time passes each frame; 2 plays twice as fast.
        /// </summary>
        internal float Speed = 1f;
        // Called after each frame's pose has been written.
        internal System.Action Posed;
        private HumanPose _blendFrom;
        /// <summary>
        /// -1 means no blend-in is running; BlendFrom sets it to 0 and LateUpdate then counts it up
        /// in seconds.
        /// </summary>
        private float _blendIn = -1f;
        /// <summary>
        /// The pose written on the most recent frame, which is where a fade-out starts.
        /// </summary>
        private HumanPose _last;
        /// <summary>
        /// -1 while playing normally; once FadeOut sets it to 0, LateUpdate stops sampling the clip
        /// and only fades.
        /// </summary>
        private float _fade = -1f;
        private HumanPose _under;
        private float _blendInTime, _fadeTime;

        /// <summary>
        /// Maps the clip's bone names to Unity humanoid bone names; only clip bones found in this
        /// map become human bones of the built avatar.
        /// </summary>
        private static readonly Dictionary<string, string> Human = MakeHuman();

        private static Dictionary<string, string> MakeHuman()
        {
            var map = new Dictionary<string, string>
            {
                { "Hips", "Hips" }, { "Spine", "Spine" }, { "Spine1", "Chest" },
                { "Spine2", "UpperChest" }, { "Neck", "Neck" }, { "Head", "Head" },
            };
            foreach (var side in new[] { "Left", "Right" })
            {
                map[side + "Shoulder"] = side + "Shoulder";
                map[side + "Arm"] = side + "UpperArm";
                map[side + "ForeArm"] = side + "LowerArm";
                map[side + "Hand"] = side + "Hand";
                map[side + "UpLeg"] = side + "UpperLeg";
                map[side + "Leg"] = side + "LowerLeg";
                map[side + "Foot"] = side + "Foot";
                map[side + "ToeBase"] = side + "Toes";
                foreach (var (f, h) in new[] { ("Thumb", "Thumb"), ("Index", "Index"), ("Middle", "Middle"),
                         ("Ring", "Ring"), ("Pinky", "Little") })
                {
                    // Finger joints 1 to 3 become Proximal, Intermediate and Distal, and Pinky
                    // becomes Little, so LeftHandIndex1 maps to Left Index Proximal.
                    map[side + "Hand" + f + "1"] = side + " " + h + " Proximal";
                    map[side + "Hand" + f + "2"] = side + " " + h + " Intermediate";
                    map[side + "Hand" + f + "3"] = side + " " + h + " Distal";
                }
            }
            return map;
        }

        /// <summary>
        /// Returns null without adding anything when the clip is missing or the animator has no
        /// humanoid avatar; when the clip's skeleton cannot form a humanoid avatar, the component
        /// is added and then destroyed again.
        /// </summary>
        internal static MixamoPlayer Play(Animator animator, string clip, bool loop = true)
        {
            var c = MixamoClip.Get(clip);
            if (c == null || animator == null || animator.avatar == null || !animator.avatar.isHuman)
            {
                return null;
            }
            var m = animator.gameObject.AddComponent<MixamoPlayer>();
            if (!m.Setup(c, animator))
            {
                Destroy(m);
                return null;
            }
            m._loop = loop;
            return m;
        }

        private bool Setup(MixamoClip clip, Animator animator)
        {
            _clip = clip;
            _source = new GameObject("goodtidings_mixamo_source");
            _source.hideFlags = HideFlags.HideAndDontSave;
            _bones = new Transform[clip.Names.Length];
            for (int i = 0; i < _bones.Length; i++)
            {
                _bones[i] = new GameObject(clip.Names[i]).transform;
                // Bones are created in array order, so a bone's parent must already exist when the
                // bone is made; root bones hang under the hidden source object.
                _bones[i].SetParent(clip.Parents[i] >= 0 ? _bones[clip.Parents[i]] : _source.transform,
                    worldPositionStays: false);
                _bones[i].localPosition = clip.RestPos[i];
                _bones[i].localRotation = clip.RestRot[i];
            }
            // The skeleton list starts with the source object at identity, followed by every
            // bone's rest transform, which the avatar builder takes as the reference pose;
            // translation degrees of freedom are off, so only rotations drive the muscles.
            var desc = new HumanDescription
            {
                human = clip.Names.Where(Human.ContainsKey).Select(n => new HumanBone
                {
                    boneName = n, humanName = Human[n], limit = new HumanLimit { useDefaultValues = true },
                }).ToArray(),
                skeleton = new[] { new SkeletonBone
                    { name = _source.name, position = Vector3.zero, rotation = Quaternion.identity,
                      scale = Vector3.one } }
                    .Concat(_bones.Select(b => new SkeletonBone
                        { name = b.name, position = b.localPosition, rotation = b.localRotation,
                          scale = Vector3.one })).ToArray(),
                upperArmTwist = .5f, lowerArmTwist = .5f, upperLegTwist = .5f, lowerLegTwist = .5f,
                armStretch = .05f, legStretch = .05f, feetSpacing = 0f, hasTranslationDoF = false,
            };
            Avatar avatar = AvatarBuilder.BuildHumanAvatar(_source, desc);
            if (avatar == null || !avatar.isValid || !avatar.isHuman)
            {
                Plugin.Log.LogWarning("The animation's skeleton isn't a valid humanoid");
                return false;
            }
            // Keeps the runtime avatar from being freed by an unused-asset sweep during playback;
            // OnDestroy destroys it explicitly.
            avatar.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _avatar = avatar;
            // _from reads muscles off the hidden clip skeleton and _to writes them onto the
            // animator's rig; retargeting happens between these two handlers.
            _from = new HumanPoseHandler(avatar, _source.transform);
            _to = new HumanPoseHandler(animator.avatar, animator.transform);
            return true;
        }

        // Over `seconds`, start from the monster's own pose instead of cutting to the clip.
        internal void BlendFrom(HumanPose from, float seconds)
        {
            // Copied so that later changes to the caller's muscle array do not leak into the
            // blend.
            _blendFrom = Copy(from);
            _blendIn = 0f;
            // The 0.01-second floor keeps the blend fraction from dividing by zero; FadeOut uses
            // the same floor.
            _blendInTime = Mathf.Max(0.01f, seconds);
        }

        // Hand the pose back to the Animator over `seconds`, then remove this component.
        internal void FadeOut(float seconds)
        {
            _fade = 0f;
            _fadeTime = Mathf.Max(0.01f, seconds);
            // Posed listeners are dropped, so nothing reacts to the faded frames.
            Posed = null;
        }

        /// <summary>
        /// Reads an animator's current humanoid pose with a throwaway handler; the result is the
        /// kind of pose BlendFrom expects.
        /// </summary>
        internal static HumanPose PoseOf(Animator animator)
        {
            var p = new HumanPose();
            using var h = new HumanPoseHandler(animator.avatar, animator.transform);
            h.GetHumanPose(ref p);
            return p;
        }

        private static HumanPose Copy(HumanPose p) => new HumanPose
        { bodyPosition = p.bodyPosition, bodyRotation = p.bodyRotation, muscles = (float[])p.muscles?.Clone() };

        // Between two poses of one humanoid: muscle for muscle, so the blend lands in each one's own
        // range and never part-way between a limit and zero.
        internal static HumanPose Blend(HumanPose a, HumanPose b, float w)
        {
            var r = new HumanPose
            {
                bodyPosition = Vector3.Lerp(a.bodyPosition, b.bodyPosition, w),
                bodyRotation = Quaternion.Slerp(a.bodyRotation, b.bodyRotation, w),
                muscles = (float[])b.muscles.Clone(),
            };
            // When a has no muscles yet, as happens for a fade started before any frame was posed,
            // the result takes b's muscles unchanged; b must always carry muscles.
            if (a.muscles != null)
            {
                for (int j = 0; j < r.muscles.Length && j < a.muscles.Length; j++)
                {
                    r.muscles[j] = Mathf.Lerp(a.muscles[j], b.muscles[j], w);
                }
            }
            return r;
        }

        /// <summary>
        /// Clamps t into 0..1 and applies smoothstep, so blends start and end with zero slope: t
        /// 0.5 gives 0.5, and t 0.25 gives about 0.156.
        /// </summary>
        private static float Ease(float t) => Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t));

        /// <summary>
        /// Runs in LateUpdate so that the written pose replaces whatever the Animator evaluated
        /// this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (_clip == null || _from == null)
            {
                return;
            }
            if (_fade >= 0f)
            {
                _fade += Time.deltaTime;
                // Toward the Animator's fresh pose, read every frame, so the fade follows wherever it moves on.
                _to.GetHumanPose(ref _under);
                var faded = Blend(_last, _under, Ease(_fade / _fadeTime));
                _to.SetHumanPose(ref faded);
                if (_fade >= _fadeTime)
                {
                    Destroy(this);
                }
                return;
            }
            // Looping wraps time by the clip length; otherwise time stops at the start of the last
            // frame, which is Length minus one frame: 60 frames at 30 fps hold at 59/30, about
            // 1.967 s, so frame 59 is shown unblended.
            _time = _loop
                ? (_time + Time.deltaTime * Speed) % _clip.Length
                : Mathf.Min(_time + Time.deltaTime * Speed, _clip.Length - 1f / _clip.Fps);
            float frame = _time * _clip.Fps;
            // Picks adjacent frames plus the fraction between them, with i1 wrapping to 0: at 1.99
            // s in a 60-frame, 30 fps clip, frame 59.7 blends frame 59 toward frame 0 by 0.7.
            int i0 = Mathf.FloorToInt(frame) % _clip.Rot.Length, i1 = (i0 + 1) % _clip.Rot.Length;
            float f = frame - Mathf.Floor(frame);
            for (int n = 0; n < _bones.Length; n++)
            {
                _bones[n].localRotation = Quaternion.Slerp(_clip.Rot[i0][n], _clip.Rot[i1][n], f);
            }
            // Bone 0 is taken as the hips and gets the per-frame root position; the other bones
            // keep their rest offsets.
            _bones[0].localPosition = Vector3.Lerp(_clip.Hips[i0], _clip.Hips[i1], f);
            _from.GetHumanPose(ref _pose);
            HumanPose pose = _pose;
            if (_blendIn >= 0f)
            {
                _blendIn += Time.deltaTime;
                // Eases from the saved starting pose to the sampled clip pose; once the time is
                // up, the blend switches off and the raw clip pose is used.
                pose = Blend(_blendFrom, _pose, Ease(_blendIn / _blendInTime));
                if (_blendIn >= _blendInTime)
                {
                    _blendIn = -1f;
                }
            }
            _to.SetHumanPose(ref pose);
            // Stored as a copy so that a later fade starts from exactly this frame's output.
            _last = Copy(pose);
            Posed?.Invoke();
        }

        /// <summary>
        /// Also runs when a fade finishes or Setup fails; destroying the source object takes every
        /// bone under it along.
        /// </summary>
        private void OnDestroy()
        {
            _from?.Dispose();
            _to?.Dispose();
            if (_source)
            {
                Destroy(_source);
            }
            if (_avatar)
            {
                Destroy(_avatar);
            }
        }
    }
}

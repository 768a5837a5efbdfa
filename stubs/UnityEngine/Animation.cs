// Stand-in for Unity's animation types: the Animator keeps its parameters and triggers, avatars and human poses keep their data; nothing animates.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate }
    public enum AnimatorUpdateMode { Normal }
    public enum AvatarMaskBodyPart { Head = 2, LeftArm = 5, RightArm, LeftFingers, RightFingers, LastBodyPart = 13 }

    public sealed class AnimationClip : Object
    {
        private AnimationEvent[] _events = new AnimationEvent[0];
        // Stand-in: settable, as a clip here has no curves to measure.
        public float length { get; set; }
        public AnimationEvent[] events { get => (AnimationEvent[])_events.Clone(); set => _events = value == null ? new AnimationEvent[0] : (AnimationEvent[])value.Clone(); }
    }

    /// <summary>
    /// Empty here; Unity's AnimationEvent carries an event's time, function name and parameters.
    /// </summary>
    public sealed class AnimationEvent
    {
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] _clips = new AnimationClip[0];
        // Stand-in: settable, since there is no editor to build a controller from its states.
        public AnimationClip[] animationClips { get => (AnimationClip[])_clips.Clone(); set => _clips = value == null ? new AnimationClip[0] : (AnimationClip[])value.Clone(); }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>(), _velocity = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool applyRootMotion { get; set; }

        // A stable hash of a parameter's name.
        public static int StringToHash(string name)
        {
            uint h = 2166136261;
            foreach (char c in name ?? "") h = (h ^ c) * 16777619;
            return (int)h;
        }
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        /// <summary>
        /// This stub keeps a trigger as a true flag in the bool table and never clears it; Unity
        /// resets a trigger once a transition uses it. Any name is accepted here, while Unity warns
        /// about a parameter its controller lacks.
        /// </summary>
        public void SetTrigger(int id) => _bools[id] = true;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
        public void SetFloat(int id, float value, float dampTime, float deltaTime)
        {
            _velocity.TryGetValue(id, out var v);
            _floats[id] = Mathf.SmoothDamp(GetFloat(id), value, ref v, dampTime, Mathf.Infinity, deltaTime);
            _velocity[id] = v;
        }
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
    }

    public sealed class Avatar : Object
    {
        internal Avatar() { }
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }
    }

    public struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
    }
    public struct HumanBone
    {
        public string boneName { get; set; }
        public string humanName { get; set; }
        public HumanLimit limit;
    }
    public struct SkeletonBone
    {
        public string name;
        public Vector3 position, scale;
        public Quaternion rotation;
    }
    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
        public bool hasTranslationDoF;
    }
    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    public static class HumanTrait
    {
        public const int MuscleCount = 95;
        // The bones a humanoid must map.
        internal static readonly string[] Required =
        {
            "Hips", "Spine", "Head", "LeftUpperArm", "LeftLowerArm", "LeftHand", "RightUpperArm", "RightLowerArm", "RightHand",
            "LeftUpperLeg", "LeftLowerLeg", "LeftFoot", "RightUpperLeg", "RightLowerLeg", "RightFoot"
        };
    }

    public static class AvatarBuilder
    {
        // Human when every required bone is mapped to a transform found under the root.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var names = new HashSet<string>(go.GetComponentsInChildren<Transform>(true).Select(t => t.name));
            var mapped = (humanDescription.human ?? new HumanBone[0]).Where(b => b.boneName != null && names.Contains(b.boneName)).Select(b => b.humanName);
            bool ok = !HumanTrait.Required.Except(mapped).Any();
            return new Avatar { name = go.name, isValid = ok, isHuman = ok, humanDescription = humanDescription };
        }
    }

    // Keeps the pose last set on a root, so a later handler on the same root reads it back.
    public sealed class HumanPoseHandler : IDisposable
    {
        private static readonly ConditionalWeakTable<Transform, float[]> Muscles = new ConditionalWeakTable<Transform, float[]>();
        private static readonly ConditionalWeakTable<Transform, object> Bodies = new ConditionalWeakTable<Transform, object>();
        private readonly Transform _root;
        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar is null || !avatar.isHuman) throw new ArgumentException("The avatar is not a valid human avatar");
            _root = root;
        }
        /// <summary>
        /// Unity computes the pose from the bones' transforms. Here it only reads back what
        /// SetHumanPose stored, and a root never set gives zero muscles with the body at
        /// Vector3.up.
        /// </summary>
        public void GetHumanPose(ref HumanPose humanPose)
        {
            var m = Muscles.GetValue(_root, _ => new float[HumanTrait.MuscleCount]);
            humanPose.muscles = (float[])m.Clone();
            if (Bodies.TryGetValue(_root, out var body)) (humanPose.bodyPosition, humanPose.bodyRotation) = ((Vector3, Quaternion))body;
            else { humanPose.bodyPosition = Vector3.up; humanPose.bodyRotation = Quaternion.identity; }
        }
        /// <summary>
        /// Moves no transform, unlike Unity, which poses the skeleton to match.
        /// </summary>
        public void SetHumanPose(ref HumanPose humanPose)
        {
            var m = Muscles.GetValue(_root, _ => new float[HumanTrait.MuscleCount]);
            if (humanPose.muscles != null) Array.Copy(humanPose.muscles, m, Math.Min(m.Length, humanPose.muscles.Length));
            Bodies.Remove(_root);
            Bodies.Add(_root, (humanPose.bodyPosition, humanPose.bodyRotation));
        }
        /// <summary>
        /// Empty here; Unity's Dispose frees the handler's native memory.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class AvatarMask : Object
    {
        private readonly bool[] _parts = Enumerable.Repeat(true, (int)AvatarMaskBodyPart.LastBodyPart).ToArray();
        public void SetHumanoidBodyPartActive(AvatarMaskBodyPart index, bool value) => _parts[(int)index] = value;
    }
}

/*
 * Builds a PlayableGraph on the trader's Animator: a two-layer mixer whose base layer blends three
 * riding clips from the Player prefab by mount speed, and whose second layer, masked to the upper
 * body, fades one Hildir clip in and out. Begin creates and wires everything and returns null when
 * the Animator or any riding clip is missing. Update sets the blend weights, LateUpdate then turns
 * head and spine toward LookTarget and copies the face bones, and OnDestroy releases the graph and
 * the hidden rig.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace GoodTidings
{
  // Drives the trader's riding animation, upper-body gestures, head turning and copied facial bones.
  internal sealed class TraderAnim : MonoBehaviour
  {
    /// <summary>
    /// Seconds over which Update ramps the gesture layer weight up and down.
    /// </summary>
    private const float FadeIn = 0.25f;
    private const float FadeOut = 0.4f;
    /// <summary>
    /// Each name is searched under both the rig's head and his own head; names missing on either
    /// side are skipped.
    /// </summary>
    private static readonly string[] FaceBones = { "jaw", "l.brow", "r.brow", "l.cheek", "r.cheek", "l.mouth", "r.mouth" };
    /// <summary>
    /// Order matters: each index is a _ride input, and Pace weights input 0 as idle, 1 as walk, 2
    /// as canter.
    /// </summary>
    private static readonly string[] RideClips = { "Riding_Idle", "Riding_Walk", "Riding_Canter" };

    private PlayableGraph _graph;
    private AnimationLayerMixerPlayable _layers; // 0 the base — riding — 1 gestures he plays
    private AnimationMixerPlayable _ride;        // 0 idle — 1 walk — 2 canter
    private Character _mount;
    private float _pace;
    private const float WalkSpeed = 2f;   // his ground run
    private const float CanterSpeed = 7f; // his sprint
    private AnimationClipPlayable _gesture;
    /// <summary>
    /// Negative means no gesture is being faded.
    /// </summary>
    private float _gestureStart = -1f;
    private Dictionary<string, AnimationClip> _hildirClips;
    private float _gestureLength;
    // Face bones copied each LateUpdate from a hidden, animated rig onto his head.
    private readonly List<(Transform source, Transform dest)> _face = new List<(Transform, Transform)>();
    private GameObject _faceRig;
    private Animator _faceAnimator;
    // Where his head turns to; eased towards with a smoothed look point.
    internal Vector3? LookTarget;
    /// <summary>
    /// Ramps between 0 and 1 so the head turn eases in and out.
    /// </summary>
    private float _lookWeight;
    private Vector3 _lookPoint, _lookVel;
    private Transform _head, _spine;

    internal static TraderAnim Begin(GameObject body)
    {
      var animator = body.GetComponent<Animator>();
      // The riding clips come from the Player prefab's own AnimatorController.
      Animator player = ZNetScene.instance.GetPrefab("Player")?.GetComponentInChildren<Animator>(true);
      // A name not found yields null, which the check below treats as failure.
      AnimationClip[] clips = RideClips.Select(n => player?.runtimeAnimatorController?.animationClips.FirstOrDefault(c => c.name == n)).ToArray();
      if (animator == null || clips.Any(c => c == null))
      {
        Plugin.Log.LogWarning("No riding animation for the trader");
        return null;
      }
      var animation = body.AddComponent<TraderAnim>();
      animation._graph = PlayableGraph.Create("goodtidings_rider");
      // The graph advances with game time.
      animation._graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
      animation._layers = AnimationLayerMixerPlayable.Create(animation._graph, 2);
      animation._ride = AnimationMixerPlayable.Create(animation._graph, clips.Length);
      for (int i = 0; i < clips.Length; i++)
      {
        animation._graph.Connect(AnimationClipPlayable.Create(animation._graph, clips[i]), 0, animation._ride, i);
        // Idle starts at full weight until Pace adjusts the blend.
        animation._ride.SetInputWeight(i, i == 0 ? 1f : 0f);
      }
      animation._graph.Connect(animation._ride, 0, animation._layers, 0);
      // Without a Character in the parents, Pace returns early and idle stays at full weight.
      animation._mount = body.GetComponentInParent<Character>();
      animation._layers.SetInputWeight(0, 1f);
      animation._layers.SetLayerMaskFromAvatarMask(1u, UpperBody());
      // The gesture layer stays silent until Gesture connects a clip.
      animation._layers.SetInputWeight(1, 0f);
      AnimationPlayableOutput.Create(animation._graph, "anim", animator).SetSourcePlayable(animation._layers);
      animation._graph.Play();
      Animator hildir = ZNetScene.instance.GetPrefab("Hildir")?.GetComponentInChildren<Animator>(true);
      // Grouping by name keeps the first clip of any duplicate so ToDictionary cannot throw; a
      // missing prefab leaves an empty dictionary, so no gesture plays.
      animation._hildirClips = hildir?.runtimeAnimatorController?.animationClips.GroupBy(c => c.name).ToDictionary(g => g.Key, g => g.First()) ?? new Dictionary<string, AnimationClip>();
      animation.MakeFaceRig(body.transform);
      return animation;
    }

    // The gesture layer drives the head, the arms and the fingers; the body and the legs stay with the ride.
    private static AvatarMask UpperBody()
    {
      var mask = new AvatarMask();
      // Every body part is visited and only the listed ones are left active.
      for (AvatarMaskBodyPart p = 0; p < AvatarMaskBodyPart.LastBodyPart; p++)
      {
        mask.SetHumanoidBodyPartActive(p, p == AvatarMaskBodyPart.Head || p == AvatarMaskBodyPart.LeftArm ||
          p == AvatarMaskBodyPart.RightArm || p == AvatarMaskBodyPart.LeftFingers || p == AvatarMaskBodyPart.RightFingers);
      }
      return mask;
    }

    // Builds a hidden Hildir body whose animated face bones are copied onto his head.
    private void MakeFaceRig(Transform body)
    {
      Transform host = Utils.FindChild(body, "goodtidings_head_Hildir", Utils.IterativeSearchType.DepthFirst);
      // Without that child no rig is built, _face stays empty and _faceAnimator stays null.
      if (host == null)
      {
        return;
      }
      _faceRig = DvergerLook.BodyOf("Hildir", "Hildir", transform);
      _faceRig.name = "goodtidings_facerig";
      // The rig is only here to drive the bones, so nothing of it is drawn.
      foreach (Renderer r in _faceRig.GetComponentsInChildren<Renderer>(true))
      {
        Destroy(r);
      }
      foreach (LODGroup l in _faceRig.GetComponentsInChildren<LODGroup>(true))
      {
        Destroy(l);
      }
      // The cloth simulation is not needed on a hidden rig.
      foreach (Component cloth in _faceRig.GetComponentsInChildren<Component>(true))
      {
        // Matched by type name, so no reference to the cloth type is needed.
        if (cloth.GetType().Name == "MagicaCloth")
        {
          Destroy(cloth);
        }
      }
      _faceAnimator = _faceRig.GetComponent<Animator>();
      _faceAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate; // so the copy still follows it when the body is not drawn
      _faceAnimator.SetBool("Stand", true);
      Transform rigHead = Utils.FindChild(_faceRig.transform, "head", Utils.IterativeSearchType.DepthFirst);
      foreach (string bone in FaceBones)
      {
        // If the rig has no head bone, every pair is skipped.
        Transform src = rigHead ? Utils.FindChild(rigHead, bone, Utils.IterativeSearchType.DepthFirst) : null;
        Transform dst = Utils.FindChild(host, bone, Utils.IterativeSearchType.DepthFirst);
        if (src && dst)
        {
          _face.Add((src, dst));
        }
      }
    }

    // Plays a Hildir clip by name on the gesture layer, and triggers it on the face rig.
    internal void Gesture(string name)
    {
      // The face trigger fires even when the body has no clip of that name.
      if (_faceAnimator)
      {
        _faceAnimator.SetTrigger(name);
      }
      if (!_graph.IsValid() || !_hildirClips.TryGetValue(name, out AnimationClip clip))
      {
        return;
      }
      // Only one gesture exists at a time: the previous clip is disconnected from input 1 and
      // destroyed before the new one takes its place.
      if (_gesture.IsValid())
      {
        _graph.Disconnect(_layers, 1);
        _gesture.Destroy();
      }
      _gesture = AnimationClipPlayable.Create(_graph, clip);
      _gesture.SetTime(0);
      _graph.Connect(_gesture, 0, _layers, 1);
      _gestureStart = Time.time;
      _gestureLength = clip.length;
      // Keeps the current weight if a gesture was already showing, else starts just above zero;
      // Update then sets it from the elapsed time.
      _layers.SetInputWeight(1, Mathf.Max(_layers.GetInputWeight(1), 0.01f));
    }

    private void Update()
    {
      Pace();
      if (_gestureStart < 0f || !_layers.IsValid())
      {
        return;
      }
      float t = Time.time - _gestureStart;
      // For a 2-second clip: at 0.1 s the weight is 0.4, at 1 s it is 1, at 1.8 s it is 0.5, and
      // at 2 s it is 0.
      float weight = t < FadeIn ? t / FadeIn : t > _gestureLength - FadeOut ? (_gestureLength - t) / FadeOut : 1f;
      _layers.SetInputWeight(1, Mathf.Clamp01(weight));
      if (t >= _gestureLength)
      {
        // At the end the weight is clamped to zero and left there; the clip stays connected until
        // the next gesture.
        _gestureStart = -1f;
      }
    }

    // The mount's speed blends standing / walking / cantering.
    private void Pace()
    {
      if (!_ride.IsValid() || _mount == null)
      {
        return;
      }
      Vector3 velocity = _mount.GetVelocity();
      velocity.y = 0;
      // The pace eases by at most 6 units per second each second, so the blend does not jump.
      _pace = Mathf.MoveTowards(_pace, velocity.magnitude, Time.deltaTime * 6f);
      float walking = Mathf.Clamp01(_pace / WalkSpeed);
      // At pace 4.5, walking is 1 and cantering 0.5, giving weights 0, 0.5, 0.5; at pace 1 they
      // are 0.5, 0.5, 0; the three always sum to 1.
      float cantering = Mathf.Clamp01((_pace - WalkSpeed) / (CanterSpeed - WalkSpeed));
      _ride.SetInputWeight(0, 1f - walking);
      _ride.SetInputWeight(1, walking * (1f - cantering));
      _ride.SetInputWeight(2, walking * cantering);
    }

    /// <summary>
    /// Looks the bones up lazily under Armature, retrying every frame until a head is found.
    /// </summary>
    private void Look()
    {
      if (_head == null)
      {
        Transform armature = transform.Find("Armature");
        _head = armature ? Utils.FindChild(armature, "head", Utils.IterativeSearchType.DepthFirst) : null;
        _spine = armature ? Utils.FindChild(armature, "spine3", Utils.IterativeSearchType.DepthFirst) : null;
        if (_head == null)
        {
          return;
        }
      }
      if (LookTarget.HasValue)
      {
        var target = LookTarget.Value;
        // When the turn has faded out, the look point jumps to the new target instead of gliding
        // from a stale one.
        if (_lookWeight <= 0.001f)
        {
          _lookPoint = target;
        }
        _lookPoint = Vector3.SmoothDamp(_lookPoint, target, ref _lookVel, 0.5f);
      }
      // At 1.5 per second a full fade takes about two thirds of a second.
      _lookWeight = Mathf.MoveTowards(_lookWeight, LookTarget.HasValue ? 1f : 0f, Time.deltaTime * 1.5f);
      if (_lookWeight <= 0f)
      {
        return;
      }
      Vector3 forward = transform.forward;
      Vector3 toward = _lookPoint - _head.position;
      // Full weight up to 80 degrees off his facing, none beyond 120; at 100 degrees it is halved.
      float weight = _lookWeight * Mathf.InverseLerp(120f, 80f, Vector3.Angle(forward, toward));
      if (weight <= 0f)
      {
        return;
      }
      // The turn is limited to 70 degrees, split between spine and head.
      Quaternion full = Quaternion.RotateTowards(Quaternion.identity, Quaternion.FromToRotation(forward, toward), 70f);
      if (_spine)
      {
        // At full weight a 70-degree turn gives the spine 7 degrees and the head 63, each applied
        // on top of the animated pose.
        _spine.rotation = Quaternion.Slerp(Quaternion.identity, full, 0.1f * weight) * _spine.rotation;
      }
      _head.rotation = Quaternion.Slerp(Quaternion.identity, full, 0.9f * weight) * _head.rotation;
    }

    private void LateUpdate()
    {
      Look();
      // Runs after animation each frame so the copied face pose is not overwritten; pairs with a
      // destroyed bone are skipped.
      foreach ((Transform source, Transform dest) in _face)
      {
        if (source && dest)
        {
          dest.localRotation = source.localRotation;
          dest.localPosition = source.localPosition;
        }
      }
    }

    private void OnDestroy()
    {
      // A PlayableGraph is not released with its component, so it is destroyed here along with the
      // hidden rig.
      if (_graph.IsValid())
      {
        _graph.Destroy();
      }
      if (_faceRig)
      {
        Destroy(_faceRig);
      }
    }
  }
}

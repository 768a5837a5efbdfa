using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using Object = UnityEngine.Object;

namespace GoodTidings;

/// Plays the wounded Dvergr's animations through a playable graph over two of the player's
/// own clips, with the walk's pace matched to the ground he actually covers.
internal sealed class DvergerMotion
{
    /// <summary>
    /// Shared by all visitors. The copies carry no events, so the player's clips fire no callbacks
    /// on him.
    /// </summary>
    private static readonly Dictionary<string, AnimationClip> QuietClips = new Dictionary<string, AnimationClip>();

    private PlayableGraph _graph;
    private AnimationMixerPlayable _mix;
    private AnimationClipPlayable _a, _b;
    private string _key;

    /// Which of Walk, Then or Hold built the graph, and the pace the walk clip was made for.
    private int _mode;              // 1 = walking, 2 = one clip then the other, 3 = holding
    private float _naturalSpeed;

    private float _speed;
    private Vector3 _last;
    private bool _hasLast;

    /// Walking, blended into the idle as he slows to a stand.
    internal void Walk(Animator anim, string walk, string idle, float naturalSpeed)
    {
        // Mode and pace are set only when a graph is built; repeated calls leave them as they are.
        if (Build(anim, "walk:" + walk, walk, idle)) { _mode = 1; _naturalSpeed = naturalSpeed; }
    }

    /// One clip, then the other; the first skipped when he was not seen starting it.
    internal void Then(Animator anim, string first, string then, bool seenStart)
    {
        if (!Build(anim, "then:" + first, first, then)) return;
        _mode = 2;
        // Jumping to the end of the first clip leaves him straight in the second.
        if (!seenStart) _a.SetTime(_a.GetAnimationClip().length);
    }

    internal void Hold(Animator anim, string clip)
    {
        if (Build(anim, "hold:" + clip, clip, clip)) _mode = 3;
    }

    internal void Update(Vector3 position, float dt)
    {
        // A zero or negative dt, as when paused, is skipped; the speed below divides by it.
        if (!_graph.IsValid() || dt <= 0f) return;
        float shown;
        switch (_mode)
        {
            case 1:
                // His speed over the ground, smoothed.
                Vector3 step = _hasLast ? position - _last : Vector3.zero;
                step.y = 0f;
                _last = position; _hasLast = true;
                // Capped at 4 m/s and smoothed at a rate of 6 per second. At 60 fps each frame
                // moves about 9.5% of the way.
                _speed = Mathf.Lerp(_speed, Mathf.Min(step.magnitude / dt, 4f), 1f - Mathf.Exp(-dt * 6f));
                // Full walk from 0.5 m/s. At 0.25 m/s the walk and idle are mixed half and half.
                shown = Mathf.Clamp01(_speed / 0.5f);
                // The walk played at his pace against the one it was made for, within bounds.
                _a.SetSpeed(Mathf.Clamp(_speed / _naturalSpeed, 0.6f, 1.4f));
                break;
            case 2:
                // The first clip until it is nearly done, then the second.
                shown = _a.GetTime() < _a.GetAnimationClip().length - 0.15f ? 1f : 0f;
                break;
            default:
                shown = 1f;
                break;
        }
        _mix.SetInputWeight(0, shown);
        _mix.SetInputWeight(1, 1f - shown);
    }

    internal void Stop()
    {
        if (_graph.IsValid()) _graph.Destroy();
        _key = null;
    }

    /// (Re)builds the graph over two clips; false when that graph is already running, or when
    /// a clip is missing.
    private bool Build(Animator anim, string key, string a, string b)
    {
        // The same key on a live graph is left alone, so calling this every frame is cheap.
        if (key == _key && _graph.IsValid()) return false;
        // When a clip is missing there is no graph and no key afterwards, so the next call tries
        // again.
        Stop();
        AnimationClip ca = Quiet(a), cb = Quiet(b);
        if (ca == null || cb == null)
        {
            Plugin.Log.LogWarning("No " + a + " or " + b + " animation for the wounded Dvergr");
            return false;
        }
        _key = key;
        _graph = PlayableGraph.Create("goodtidings_dverger");
        // Game time, so the animation stops when the game is paused.
        _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
        _mix = AnimationMixerPlayable.Create(_graph, 2);
        _a = AnimationClipPlayable.Create(_graph, ca);
        _b = AnimationClipPlayable.Create(_graph, cb);
        _graph.Connect(_a, 0, _mix, 0);
        _graph.Connect(_b, 0, _mix, 1);
        _mix.SetInputWeight(0, 1f);
        AnimationPlayableOutput.Create(_graph, "anim", anim).SetSourcePlayable(_mix);
        _graph.Play();
        // A new graph starts from standing, with no previous position.
        _hasLast = false;
        _speed = 0f;
        return true;
    }

    /// A copy of the player's clip of that name with its events taken out, kept for reuse.
    /// null when there is no clip of that name.
    private static AnimationClip Quiet(string name)
    {
        // A destroyed copy tests false and is made again.
        if (QuietClips.TryGetValue(name, out AnimationClip kept) && kept) return kept;
        AnimationClip original = ZNetScene.instance.GetPrefab("Player")
            ?.GetComponentInChildren<Animator>(true)?.runtimeAnimatorController
            ?.animationClips.FirstOrDefault(c => c.name == name);
        if (original == null) return null;
        kept = Object.Instantiate(original);
        // Instantiate adds "(Clone)" to the name; the original name is restored.
        kept.name = original.name;
        kept.events = new AnimationEvent[0];
        QuietClips[name] = kept;
        return kept;
    }
}

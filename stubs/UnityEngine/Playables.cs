// Stand-in for Unity's playable graphs and animation playables: handles into a graph that keeps its nodes, weights and times; times advance with the engine's frames while the graph plays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Animations;

namespace UnityEngine.Playables
{
    /// <summary>
    /// Unity's DirectorUpdateMode also has DSPClock, which this stub lacks.
    /// </summary>
    public enum DirectorUpdateMode { GameTime = 1, UnscaledGameTime, Manual }

    internal sealed class Node
    {
        public Graph Graph;
        public bool Valid = true;
        public bool Playing = true;
        public double Time, Speed = 1;
        public AnimationClip Clip;
        public readonly List<Node> Inputs = new List<Node>();
        public readonly List<float> Weights = new List<float>();
        public readonly Dictionary<uint, AvatarMask> Masks = new Dictionary<uint, AvatarMask>();
        public int Outputs;
        public bool Live => Valid && Graph.Valid;
        public void SetInputCount(int n)
        {
            while (Inputs.Count < n) { Inputs.Add(null); Weights.Add(0f); }
            if (Inputs.Count > n) { Inputs.RemoveRange(n, Inputs.Count - n); Weights.RemoveRange(n, Weights.Count - n); }
        }
    }

    internal sealed class Graph
    {
        public static readonly List<Graph> All = new List<Graph>();
        public string Name;
        public bool Valid = true, Playing;
        public DirectorUpdateMode Mode = DirectorUpdateMode.GameTime;
        public readonly List<Node> Nodes = new List<Node>();
        public readonly List<(string name, Animator target, Node source)> Outputs = new List<(string, Animator, Node)>();
        static Graph()
        {
            Engine.Ticked += (dt, unscaled) =>
            {
                foreach (var g in All.ToArray())
                    if (g.Playing && g.Mode != DirectorUpdateMode.Manual) g.Advance(g.Mode == DirectorUpdateMode.UnscaledGameTime ? unscaled : dt);
            };
            Engine.Cleared += () => { foreach (var g in All) g.Valid = false; All.Clear(); };
        }
        /// <summary>
        /// Every valid, playing node of the graph gains dt times its speed, whether or not anything
        /// connects it to an output, unlike Unity, which advances only playables reached from an
        /// output.
        /// </summary>
        public void Advance(float dt)
        {
            foreach (var n in Nodes)
                if (n.Valid && n.Playing)
                    n.Time += dt * n.Speed;
        }
    }

    public struct PlayableHandle
    {
        internal Node _node;
    }

    public interface IPlayable { PlayableHandle GetHandle(); }
    public interface IPlayableOutput { }

    public struct PlayableGraph
    {
        internal Graph _g;
        public static PlayableGraph Create(string name)
        {
            var g = new Graph { Name = name };
            Graph.All.Add(g);
            return new PlayableGraph { _g = g };
        }
        internal Node Add(int inputs, AnimationClip clip)
        {
            if (!IsValid()) throw new InvalidOperationException("The PlayableGraph is invalid");
            var n = new Node { Graph = _g, Clip = clip };
            n.SetInputCount(inputs);
            _g.Nodes.Add(n);
            return n;
        }
        public bool IsValid() => _g != null && _g.Valid;
        public void Destroy()
        {
            if (!IsValid()) return;
            _g.Valid = false;
            Graph.All.Remove(_g);
        }
        public void Play() { if (IsValid()) _g.Playing = true; }
        public void SetTimeUpdateMode(DirectorUpdateMode value) { if (IsValid()) _g.Mode = value; }
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            Node s = source.GetHandle()._node, d = destination.GetHandle()._node;
            if (s == null || d == null || !s.Live || !d.Live || s.Graph != _g || d.Graph != _g) return false;
            if (destinationInputPort >= d.Inputs.Count) d.SetInputCount(destinationInputPort + 1);
            if (d.Inputs[destinationInputPort] != null) return false;
            d.Inputs[destinationInputPort] = s;
            s.Outputs++;
            return true;
        }
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable
        {
            var d = input.GetHandle()._node;
            if (d == null || inputPort < 0 || inputPort >= d.Inputs.Count || d.Inputs[inputPort] == null) return;
            d.Inputs[inputPort].Outputs--;
            d.Inputs[inputPort] = null;
        }
    }

    public static class PlayableExtensions
    {
        private static Node N<U>(U p) where U : struct, IPlayable { var n = p.GetHandle()._node; return n != null && n.Live ? n : null; }
        public static bool IsValid<U>(this U playable) where U : struct, IPlayable => N(playable) != null;
        // The node leaves its graph's connections as it goes.
        public static void Destroy<U>(this U playable) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n == null) return;
            n.Valid = false;
            foreach (var other in n.Graph.Nodes)
                for (int i = 0; i < other.Inputs.Count; i++) if (other.Inputs[i] == n) other.Inputs[i] = null;
        }
        public static void SetTime<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Time = value; }
        public static double GetTime<U>(this U playable) where U : struct, IPlayable => N(playable)?.Time ?? 0;
        public static void SetSpeed<U>(this U playable, double value) where U : struct, IPlayable { var n = N(playable); if (n != null) n.Speed = value; }
        public static void SetInputWeight<U>(this U playable, int inputIndex, float weight) where U : struct, IPlayable
        {
            var n = N(playable);
            if (n != null && inputIndex >= 0 && inputIndex < n.Weights.Count) n.Weights[inputIndex] = weight;
        }
        public static float GetInputWeight<U>(this U playable, int inputIndex) where U : struct, IPlayable
        {
            var n = N(playable);
            return n != null && inputIndex >= 0 && inputIndex < n.Weights.Count ? n.Weights[inputIndex] : 0f;
        }
    }

    public static class AnimationPlayableUtilities
    {
        public static AnimationClipPlayable PlayClip(Animator animator, AnimationClip clip, out PlayableGraph graph)
        {
            graph = PlayableGraph.Create("PlayClip");
            var playable = AnimationClipPlayable.Create(graph, clip);
            AnimationPlayableOutput.Create(graph, "Animation", animator).SetSourcePlayable(playable);
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            graph.Play();
            return playable;
        }
    }
}

namespace UnityEngine.Animations
{
    using UnityEngine.Playables;

    public struct AnimationClipPlayable : IPlayable
    {
        internal Node _node;
        public PlayableHandle GetHandle() => new PlayableHandle { _node = _node };
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { _node = graph.Add(0, clip) };
        public AnimationClip GetAnimationClip() => _node?.Clip;
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        internal Node _node;
        public PlayableHandle GetHandle() => new PlayableHandle { _node = _node };
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { _node = graph.Add(inputCount, null) };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        internal Node _node;
        public PlayableHandle GetHandle() => new PlayableHandle { _node = _node };
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { _node = graph.Add(inputCount, null) };
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask)
        {
            if (_node == null || layerIndex >= _node.Inputs.Count) throw new ArgumentOutOfRangeException(nameof(layerIndex));
            _node.Masks[layerIndex] = mask;
        }
    }

    public struct AnimationPlayableOutput : IPlayableOutput
    {
        private Graph _g;
        private int _index;
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target)
        {
            graph._g.Outputs.Add((name, target, null));
            return new AnimationPlayableOutput { _g = graph._g, _index = graph._g.Outputs.Count - 1 };
        }
        /// <summary>
        /// The port argument is ignored here, so the output always takes the playable's node,
        /// whereas in Unity it picks which output port of the source feeds this output.
        /// </summary>
        public void SetSourcePlayable<V>(V value, int port = 0) where V : struct, IPlayable
        {
            var o = _g.Outputs[_index];
            _g.Outputs[_index] = (o.name, o.target, value.GetHandle()._node);
        }
    }
}

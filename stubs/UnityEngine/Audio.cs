// Stand-in for Unity's audio: sources keep their settings and play position, clips their length; nothing is heard.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Each Engine frame moves every playing source on by scaled time times pitch, wrapping looped
    /// clips and stopping others at the clip's end.
    /// </summary>
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Linear = 1 }
    public enum AudioType { OGGVORBIS = 14 }

    public sealed class AudioClip : Object
    {
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        private static readonly List<AudioSource> Playing = new List<AudioSource>();
        // The play position moves with the engine's frames while the source plays.
        static AudioSource()
        {
            Engine.Ticked += (dt, unscaled) =>
            {
                foreach (var s in Playing.ToArray())
                {
                    if (!s.isActiveAndEnabled || !s.clip) { s.Stop(); continue; }
                    if (s._paused) continue;
                    s._time += dt * s.pitch;
                    float len = s.clip.length;
                    if (len > 0f && s._time >= len) { if (s.loop) s._time %= len; else s.Stop(); }
                }
            };
            Engine.Cleared += () => Playing.Clear();
        }
        private float _time;
        private bool _paused;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float time { get => _time; set => _time = Mathf.Max(0f, value); }
        public bool isPlaying => Playing.Contains(this) && !_paused;
        /// <summary>
        /// Calling Play on a source already playing keeps its position here, while Unity restarts
        /// the clip.
        /// </summary>
        public void Play()
        {
            if (!clip || !isActiveAndEnabled) return;
            _paused = false;
            if (!Playing.Contains(this)) Playing.Add(this);
        }
        public void Stop() { Playing.Remove(this); _paused = false; _time = 0f; }
    }
}

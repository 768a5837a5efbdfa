// Stand-in for Unity's small services: Time, Random, Debug, Application, SystemInfo, LayerMask, Cursor and input enums.
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // The clock follows Engine.Frame alone.
    public sealed class Time
    {
        public static float time { get; private set; }
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : _delta;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static bool inFixedTimeStep { get; internal set; }
        private static float _delta;
        internal static float _fixedLeft;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            _delta = seconds * timeScale;
            time += _delta;
            frameCount++;
        }
        internal static void Reset()
        {
            // As in Unity, the clocks run on from the process's start: a new world does not turn them back.
            unscaledDeltaTime = _delta = _fixedLeft = 0f;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    // One seeded System.Random behind every call.
    public static class Random
    {
        private static System.Random _rng = new System.Random();
        public static float value => (float)_rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive < maxExclusive ? _rng.Next(minInclusive, maxExclusive) : minInclusive > maxExclusive ? maxExclusive + 1 + _rng.Next(minInclusive - maxExclusive) : minInclusive;
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * (float)_rng.NextDouble();
        public static Vector2 insideUnitCircle
        {
            get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
        public static Vector3 onUnitSphere
        {
            get { float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z); return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z); }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
    }

    public static class Debug
    {
        /// <summary>
        /// Writes straight to standard error, unlike Unity, which sends the message to its own log
        /// and console.
        /// </summary>
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }


    public static class SystemInfo
    {
        /// <summary>
        /// Always reports Vulkan, unlike Unity, which reports the graphics API actually in use.
        /// </summary>
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Vulkan;
    }

    public struct LayerMask
    {
        // The game's layer names; the rest are unnamed.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain", "item", "ghost",
            "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon",
            "blocker", "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "smoke", "", ""
        };
        /// <summary>
        /// Looks names up in the fixed table above, unlike Unity, which takes layer names from the
        /// project's settings.
        /// </summary>
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) mask |= 1 << l; }
            return mask;
        }
    }

    public enum CursorLockMode { None, Locked }

    public enum KeyCode
    {
        Escape = 27
    }
}

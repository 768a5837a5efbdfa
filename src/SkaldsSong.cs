/*
 * Builds the skald's instrument and glow, and plays his songs in step with the network clock. Lyre
 * reads a mesh and texture from embedded resources; if that read fails it builds Lute, a lute made
 * of tinted primitives. Both use the wood material cached by Wood. OnBack hangs the instrument on
 * a back bone, while Holder places it in front of the body each frame and aims its neck at the
 * learned left-hand position; Glide and Holder's own glide ease between the two poses. Play adds
 * an AudioSource and a SongPlayer, which loads the embedded songs once for all players, shuffles
 * them by seed and seeks to the point given by elapsed ticks, and a Harmony postfix scales game
 * music by MusicDuck.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace GoodTidings
{
    /// <summary>
    /// How the skald looks and plays: his lyre, held while he sings and slung on his back otherwise, the motes around him and the songs he plays.
    /// </summary>
    internal static class SkaldLook
    {
        internal const float HoldForward = 0.123f;
        internal const float HoldSide = 0.08f;
        internal const float HoldUp = 0.3f;
        internal const float HoldTilt = 44.563f;
        internal const float Size = 0.9f;
        internal const float Grain = 4f;

        /// <summary>
        /// Added to the learned neck vector in Holder.Place, with its x, y and z taken along the
        /// root's forward, right and up axes.
        /// </summary>
        internal static readonly Vector3 FretOffset = new Vector3(0f, 0.053f, 0.03f);
        /// <summary>
        /// Local pose on the back bone; OnBack divides the offset by the bone's lossy scale so it
        /// keeps these values in world units.
        /// </summary>
        internal static readonly Vector3 BackOffset = new Vector3(-0.013f, -0.028f, -0.131f);
        internal static readonly Vector3 BackTurn = new Vector3(83.99f, 17.243f, 26.075f);
        /// <summary>
        /// Summed by AllSongs; SongPlayer times playback from the loaded clips' own lengths
        /// instead.
        /// </summary>
        internal static readonly float[] SongLengths = new float[] { 120f, 110f, 120f };

        /// <summary>
        /// Filled by SongPlayer.Load and read by every SongPlayer; _loaded and _loading ensure only
        /// one load runs at a time.
        /// </summary>
        private static readonly List<AudioClip> Songs = new List<AudioClip>();
        private static Mesh _lyreMesh;
        private static Material _lyreMaterial;
        private static Material _wood;
        /// <summary>
        /// Lute materials cached by colour, shared by every lute built.
        /// </summary>
        private static readonly Dictionary<Color, Material> Tints = new Dictionary<Color, Material>();
        private static bool _loaded;
        private static bool _loading;

        /// <summary>
        /// While the mesh is null, each call retries LoadLyre, so a failed read is tried again on
        /// the next call and returns a lute meanwhile. Size scales only the child model, which
        /// leaves the returned root at unit scale.
        /// </summary>
        internal static GameObject Lyre(int layer)
        {
            if (_lyreMesh == null && !LoadLyre())
            {
                return Lute(layer);
            }
            GameObject lyre = new GameObject("goodtidings_lyre") { layer = layer };
            GameObject model = new GameObject("goodtidings_lyre_model") { layer = layer };
            model.transform.SetParent(lyre.transform, false);
            model.transform.localScale = Vector3.one * Size;
            model.AddComponent<MeshFilter>().sharedMesh = _lyreMesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = _lyreMaterial;
            return lyre;
        }

        /// <summary>
        /// Expected layout: the four chars LYR1, a vertex count, then eight floats per vertex
        /// (position, normal, uv), then an index count and that many indices. A missing resource
        /// makes the BinaryReader constructor throw, which lands in the catch below.
        /// </summary>
        private static bool LoadLyre()
        {
            try
            {
                Assembly assembly = typeof(SkaldLook).Assembly;
                using (Stream stream = assembly.GetManifestResourceStream("GoodTidings.assets.skald_lyre.bin"))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (new string(reader.ReadChars(4)) != "LYR1")
                    {
                        throw new InvalidDataException("not a lyre");
                    }
                    int count = reader.ReadInt32();
                    Vector3[] vertices = new Vector3[count];
                    Vector3[] normals = new Vector3[count];
                    Vector2[] uvs = new Vector2[count];
                    for (int v = 0; v < count; v++)
                    {
                        vertices[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        normals[v] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                        uvs[v] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                    }
                    int[] triangles = new int[reader.ReadInt32()];
                    for (int t = 0; t < triangles.Length; t++)
                    {
                        triangles[t] = reader.ReadInt32();
                    }
                    _lyreMesh = new Mesh { name = "goodtidings_lyre" };
                    // Vertices past 65535 can't be addressed with 16-bit indices, so the 32-bit
                    // format has to be set before triangles are assigned.
                    if (count > 65000)
                    {
                        _lyreMesh.indexFormat = IndexFormat.UInt32;
                    }
                    _lyreMesh.vertices = vertices;
                    _lyreMesh.normals = normals;
                    _lyreMesh.uv = uvs;
                    _lyreMesh.triangles = triangles;
                    _lyreMesh.RecalculateBounds();
                    _lyreMesh.RecalculateTangents();
                }
                // Starts at 2x2 with mipmaps, and LoadImage resizes it to the PNG. ImageConversion
                // is found by reflection; if the type or method is not found, the null-conditional
                // chain skips the call without throwing and the texture keeps its first size.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "goodtidings_lyre" };
                using (Stream stream = assembly.GetManifestResourceStream("GoodTidings.assets.skald_lyre.png"))
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    Type conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    conversion?.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) })?.Invoke(null, new object[] { texture, buffer.ToArray() });
                }
                // A copy, so the shared wood material is left unchanged. White colour and unit
                // tiling show the lyre texture untinted and once across the UVs.
                Material material = new Material(Wood());
                material.name = "goodtidings_lyre";
                material.mainTexture = texture;
                material.color = Color.white;
                material.mainTextureScale = Vector2.one;
                _lyreMaterial = material;
                // Any bump or metallic map carried over from the copied wood material is cleared
                // so it is not laid over the lyre texture.
                if (_lyreMaterial.HasProperty("_BumpMap"))
                {
                    _lyreMaterial.SetTexture("_BumpMap", null);
                }
                if (_lyreMaterial.HasProperty("_MetallicGlossMap"))
                {
                    _lyreMaterial.SetTexture("_MetallicGlossMap", null);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any error, including one after the mesh was built, discards the mesh so that
                // Lyre falls back now and retries later.
                Plugin.Log.LogWarning("The skald's lyre couldn't be read (" + ex.Message + "): he plays the old lute");
                _lyreMesh = null;
                return false;
            }
        }

        /// <summary>
        /// Each call builds a new set of collider-free parts under a fresh root; only the materials
        /// are shared, through Tints.
        /// </summary>
        internal static GameObject Lute(int layer)
        {
            Material wood = Wood();
            GameObject lute = new GameObject("goodtidings_lute") { layer = layer };

            // Each tint is made once and shared by every lute.
            Material Tint(Color colour)
            {
                // The Unity bool check treats a destroyed cached material as absent, so it gets
                // rebuilt.
                if (Tints.TryGetValue(colour, out Material made) && made)
                {
                    return made;
                }
                Material material = new Material(wood);
                material.name = "goodtidings_lute_" + colour.ToString();
                material.color = colour;
                // With Grain 4 the scale is 0.25, so a quarter of the wood texture is stretched
                // across each part, giving a coarser grain.
                material.mainTextureScale = Vector2.one / Grain;
                return Tints[colour] = material;
            }

            void Part(PrimitiveType type, Material material, Vector3 at, Vector3 size, Vector3 turn = default(Vector3))
            {
                GameObject part = GameObject.CreatePrimitive(type);
                // DestroyImmediate removes the collider within the same frame, so the parts never
                // take part in physics.
                UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
                part.name = "goodtidings_lute_part";
                part.layer = layer;
                part.transform.SetParent(lute.transform, false);
                part.transform.localPosition = at;
                part.transform.localRotation = Quaternion.Euler(turn);
                part.transform.localScale = size;
                part.GetComponent<MeshRenderer>().sharedMaterial = material;
            }

            Material body = Tint(new Color(0.55f, 0.36f, 0.22f));
            Material face = Tint(new Color(0.92f, 0.78f, 0.55f));
            Material dark = Tint(new Color(0.18f, 0.12f, 0.08f));
            Material strings = Tint(new Color(0.95f, 0.92f, 0.82f));
            // Parts are in the lute's local space with +y running up the neck; the order only sets
            // creation order, not layering.
            Part(PrimitiveType.Sphere, body, new Vector3(0f, 0f, -0.035f), new Vector3(0.3f, 0.38f, 0.15f));
            Part(PrimitiveType.Cylinder, face, new Vector3(0f, 0f, 0.035f), new Vector3(0.3f, 0.005f, 0.38f), new Vector3(90f, 0f, 0f));
            Part(PrimitiveType.Cylinder, dark, new Vector3(0f, 0.06f, 0.04f), new Vector3(0.07f, 0.002f, 0.07f), new Vector3(90f, 0f, 0f));
            Part(PrimitiveType.Cube, dark, new Vector3(0f, -0.1f, 0.045f), new Vector3(0.08f, 0.012f, 0.015f));
            Part(PrimitiveType.Cube, body, new Vector3(0f, 0.33f, 0.02f), new Vector3(0.045f, 0.32f, 0.025f));
            Part(PrimitiveType.Cube, dark, new Vector3(0f, 0.53f, -0.01f), new Vector3(0.05f, 0.12f, 0.02f), new Vector3(-35f, 0f, 0f));
            // Four strings 0.006 apart, each centred at y 0.195 and 0.59 long, so they run from y
            // -0.1 (the dark bar there) to 0.49.
            foreach (float x in new float[] { -0.009f, -0.003f, 0.003f, 0.009f })
            {
                Part(PrimitiveType.Cube, strings, new Vector3(x, 0.195f, 0.05f), new Vector3(0.002f, 0.59f, 0.002f));
            }
            return lute;
        }

        /// <summary>
        /// The first of three item prefabs that has a mesh renderer and material under "attach"
        /// supplies the wood. If none does, for example before ObjectDB exists, a plain Standard
        /// material is cached and used from then on while it lives.
        /// </summary>
        private static Material Wood()
        {
            // The test uses Unity's object check, so a destroyed material counts as missing.
            if (_wood)
            {
                return _wood;
            }
            foreach (string prefab in new string[] { "Club", "ShieldWood", "Bow" })
            {
                Renderer renderer = ObjectDB.instance?.GetItemPrefab(prefab)?.transform.Find("attach")?.GetComponentInChildren<MeshRenderer>(true);
                if (renderer && renderer.sharedMaterial)
                {
                    return _wood = renderer.sharedMaterial;
                }
            }
            return _wood = new Material(Shader.Find("Standard"));
        }

        /// <summary>
        /// The world pose is captured before reparenting so a glide can start from where the
        /// instrument was. The bone is searched first as BackShield_attach, then as Spine2 if that
        /// search returns null.
        /// </summary>
        internal static void OnBack(GameObject lute, Transform body, bool glide = false)
        {
            Vector3 fromPos = lute.transform.position;
            Quaternion fromRot = lute.transform.rotation;
            Transform back = Utils.FindChild(body, "BackShield_attach", Utils.IterativeSearchType.DepthFirst) ?? Utils.FindChild(body, "Spine2", Utils.IterativeSearchType.DepthFirst);
            lute.transform.SetParent(back, false);
            Vector3 scale = back.lossyScale;
            // Undoes the bone's world scale: with lossy scale 0.5 the factor is 2, so offset and
            // scale are doubled and the instrument keeps its own size. The 0.0001 floor avoids
            // dividing by zero.
            Vector3 undo = new Vector3(1f / Mathf.Max(scale.x, 0.0001f), 1f / Mathf.Max(scale.y, 0.0001f), 1f / Mathf.Max(scale.z, 0.0001f));
            lute.transform.localPosition = Vector3.Scale(BackOffset, undo);
            lute.transform.localRotation = Quaternion.Euler(BackTurn);
            lute.transform.localScale = undo;
            if (glide)
            {
                Glide.Start(lute.transform, fromPos, fromRot);
            }
        }

        /// <summary>
        /// The emitter sits at local (0, 1.1, 0.15) on the skald and is stopped and cleared as soon
        /// as it is added, so it comes back not emitting.
        /// </summary>
        internal static ParticleSystem Motes(Transform skald)
        {
            GameObject motes = new GameObject("goodtidings_skald_motes");
            motes.transform.SetParent(skald, false);
            motes.transform.localPosition = new Vector3(0f, 1.1f, 0.15f);
            ParticleSystem system = motes.AddComponent<ParticleSystem>();
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.82f, 0.4f), new Color(1f, 0.95f, 0.7f));
            main.gravityModifier = -0.04f;
            // World space leaves emitted motes behind as the skald moves, rather than dragging
            // them along.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 8 per second and at most 4 seconds each, about 32 motes are alive at once, well
            // under the cap of 80.
            main.maxParticles = 80;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 8f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.45f;
            ParticleSystem.NoiseModule noise = system.noise;
            noise.enabled = true;
            noise.strength = 0.25f;
            noise.frequency = 0.5f;
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime;
            colour.enabled = true;
            Gradient fade = new Gradient();
            // Alpha rises from 0 to full over the first quarter of life, eases to 0.8 by 70% and
            // fades out by the end.
            fade.SetKeys(new GradientColorKey[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            }, new GradientAlphaKey[] {
                new GradientAlphaKey(0f, 0f),
                new GradientAlphaKey(1f, 0.25f),
                new GradientAlphaKey(0.8f, 0.7f),
                new GradientAlphaKey(0f, 1f)
            });
            colour.color = fade;
            ParticleSystemRenderer renderer = motes.GetComponent<ParticleSystemRenderer>();
            // The material is taken from a game effect prefab; if any lookup fails it stays null.
            renderer.sharedMaterial = ZNetScene.instance?.GetPrefab("vfx_prespawn")?.GetComponentInChildren<ParticleSystemRenderer>(true)?.sharedMaterial;
            Light light = new GameObject("goodtidings_skald_light").AddComponent<Light>();
            light.transform.SetParent(motes.transform, false);
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.5f);
            light.intensity = 0.8f;
            light.range = 3.5f;
            return system;
        }

        /// <summary>
        /// Configured percent over 100, clamped: 80 (the default when no config entry exists) gives
        /// 0.8, 150 gives 1.
        /// </summary>
        internal static float Volume => Mathf.Clamp01((Plugin.SkaldVolume?.Value ?? 80f) / 100f);

        internal static float AllSongs => SongLengths.Sum();

        /// <summary>
        /// Fully 3D with linear rolloff, loudest within 3 m and silent at 35 m, with no pitch shift
        /// from motion. Looping is off because SongPlayer picks each clip and its start time
        /// itself.
        /// </summary>
        internal static AudioSource Play(GameObject on, int seed, long began)
        {
            AudioSource source = on.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 3f;
            source.maxDistance = 35f;
            source.volume = Volume;
            source.loop = false;
            source.dopplerLevel = 0f;
            source.outputAudioMixerGroup = MixerGroup();
            SongPlayer player = on.AddComponent<SongPlayer>();
            player.Source = source;
            player.Seed = seed;
            player.Began = began;
            return source;
        }

        /// <summary>
        /// The mixer group is borrowed from a game sound; null if any lookup fails.
        /// </summary>
        private static AudioMixerGroup MixerGroup()
        {
            return ZNetScene.instance?.GetPrefab("sfx_skeleton_idle")?.GetComponentInChildren<AudioSource>(true)?.outputAudioMixerGroup;
        }

        /// <summary>
        /// Factor applied to game music. With the default duck of 20 it is 0.2 within 10 m of the
        /// nearest playing skald, 0.6 at 17.5 m, and 1 from 25 m or with no skald or local player.
        /// </summary>
        internal static float MusicDuck()
        {
            Player player = Player.m_localPlayer;
            if (player == null || SkaldVisitor.Count == 0)
            {
                return 1f;
            }
            float distance = SkaldVisitor.NearestPlaying(player.transform.position);
            if (distance >= 25f)
            {
                return 1f;
            }
            float duck = Mathf.Clamp01((Plugin.SkaldMusicDuck?.Value ?? 20f) / 100f);
            return Mathf.Lerp(duck, 1f, Mathf.InverseLerp(10f, 25f, distance));
        }

        /// <summary>
        /// Eases a transform's local pose from a given world pose to the local pose it held when
        /// Start was called, over 0.8 s with smoothstep, then removes itself.
        /// </summary>
        internal sealed class Glide : MonoBehaviour
        {
            private Vector3 _fromPos;
            private Vector3 _toPos;
            private Quaternion _fromRot;
            private Quaternion _toRot;
            private float _time;

            /// <summary>
            /// Call after the transform is already at its target pose: that pose becomes the goal,
            /// and the world pose passed in is turned into the parent's space as the start.
            /// </summary>
            internal static void Start(Transform t, Vector3 worldPos, Quaternion worldRot)
            {
                foreach (Glide old in t.GetComponents<Glide>())
                {
                    UnityEngine.Object.Destroy(old);
                }
                Glide glide = t.gameObject.AddComponent<Glide>();
                glide._toPos = t.localPosition;
                glide._toRot = t.localRotation;
                Transform parent = t.parent;
                glide._fromPos = parent ? parent.InverseTransformPoint(worldPos) : worldPos;
                // Inverse parent rotation times world rotation gives the local rotation; without a
                // parent the world values already are local.
                glide._fromRot = parent ? Quaternion.Inverse(parent.rotation) * worldRot : worldRot;
                t.localPosition = glide._fromPos;
                t.localRotation = glide._fromRot;
            }

            private void LateUpdate()
            {
                _time += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_time / 0.8f));
                transform.localPosition = Vector3.Lerp(_fromPos, _toPos, k);
                transform.localRotation = Quaternion.Slerp(_fromRot, _toRot, k);
                if (k >= 1f)
                {
                    UnityEngine.Object.Destroy(this);
                }
            }
        }

        /// <summary>
        /// Holds the instrument in front of the body, following the spine and aiming the neck at
        /// the left hand. The constructor reparents to the root keeping the world pose, and Spine
        /// falls back to Hips when not found.
        /// </summary>
        internal sealed class Holder
        {
            private const float GlideTime = 0.8f;

            private readonly GameObject _lute;
            private readonly Transform _root;
            private readonly Transform _spine;
            private readonly Transform _hips;
            private readonly Transform _left;
            /// <summary>
            /// Seconds, at least 1, during which left-hand positions are averaged to fix the neck
            /// direction.
            /// </summary>
            private readonly float _learn;
            private Vector3 _handSum;
            private Vector3 _anchor;
            private Vector3 _face;
            private Vector3 _neck;
            private int _handCount;
            /// <summary>
            /// Hold constants used for the current anchor; a change in them, or a zero anchor,
            /// makes Place compute it again.
            /// </summary>
            private (float, float, float, float) _fit;
            private (Vector3 pos, Quaternion rot) _glideFrom;
            /// <summary>
            /// -1 in either field means not yet started or no glide running.
            /// </summary>
            private float _started = -1f;
            private float _glide = -1f;

            internal Holder(GameObject lute, Transform root, Transform body, float loop)
            {
                _lute = lute;
                _root = root;
                _hips = Utils.FindChild(body, "Hips", Utils.IterativeSearchType.DepthFirst);
                _spine = Utils.FindChild(body, "Spine", Utils.IterativeSearchType.DepthFirst) ?? _hips;
                _left = Utils.FindChild(body, "LeftHand", Utils.IterativeSearchType.DepthFirst);
                _learn = Mathf.Max(1f, loop);
                lute.transform.SetParent(root, true);
            }

            /// <summary>
            /// Meant to run every frame, since the glide advances by Time.deltaTime; it does
            /// nothing when the instrument or any of the three bones is missing.
            /// </summary>
            internal void Place()
            {
                if (_lute == null || _spine == null || _hips == null || _left == null)
                {
                    return;
                }
                // A different parent means the instrument was hung elsewhere, for instance on the
                // back. Its world pose is saved for the glide, Glide components are removed so
                // they can't fight this one, and the scale set by OnBack is reset.
                if (_lute.transform.parent != _root)
                {
                    _glideFrom = (_lute.transform.position, _lute.transform.rotation);
                    _glide = 0f;
                    foreach (Glide old in _lute.GetComponents<Glide>())
                    {
                        UnityEngine.Object.Destroy(old);
                    }
                    _lute.transform.SetParent(_root, false);
                    _lute.transform.localScale = Vector3.one;
                }
                if (_started < 0f)
                {
                    _started = Time.time;
                }
                (float, float, float, float) fit = (HoldForward, HoldSide, HoldUp, HoldTilt);
                // Anchor: a point offset from the hips along the root's axes, stored in spine
                // space so it follows the spine as it bends.
                if (fit.Item1 != _fit.Item1 || fit.Item2 != _fit.Item2 || fit.Item3 != _fit.Item3 || fit.Item4 != _fit.Item4 || _anchor == Vector3.zero)
                {
                    _fit = fit;
                    Vector3 hold = _hips.position + _root.forward * HoldForward + _root.right * HoldSide + _root.up * HoldUp;
                    _anchor = _spine.InverseTransformPoint(hold);
                    _face = _spine.InverseTransformDirection(_root.forward);
                }
                Vector3 hand = _spine.InverseTransformPoint(_left.position);
                // Within the learn window the neck tracks the live hand while samples build up;
                // afterwards it uses their average, which holds the neck steady.
                if (Time.time - _started < _learn)
                {
                    _handSum += hand;
                    _handCount++;
                    _neck = hand - _anchor;
                }
                else if (_handCount > 0)
                {
                    _neck = _handSum / _handCount - _anchor;
                }
                Vector3 fret = FretOffset;
                // up is the neck direction in world space. The stored facing is projected onto the
                // plane across it so LookRotation gets perpendicular axes, and the result is then
                // turned HoldTilt degrees about the neck.
                Vector3 neck = _neck + _spine.InverseTransformVector(_root.forward * fret.x + _root.right * fret.y + _root.up * fret.z);
                Vector3 up = _spine.TransformDirection(neck).normalized;
                Vector3 forward = Vector3.ProjectOnPlane(_spine.TransformDirection(_face), up).normalized;
                Vector3 position = _spine.TransformPoint(_anchor);
                Quaternion rotation = Quaternion.AngleAxis(HoldTilt, up) * Quaternion.LookRotation(forward, up);
                // Blends from the saved world pose to the held pose over 0.8 s, then marks the
                // glide ended.
                if (_glide >= 0f)
                {
                    _glide += Time.deltaTime;
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_glide / GlideTime));
                    position = Vector3.Lerp(_glideFrom.pos, position, k);
                    rotation = Quaternion.Slerp(_glideFrom.rot, rotation, k);
                    if (_glide >= GlideTime)
                    {
                        _glide = -1f;
                    }
                }
                _lute.transform.SetPositionAndRotation(position, rotation);
            }
        }

        /// <summary>
        /// One per Play call. It waits out any running load, loads if nothing has loaded yet, then
        /// shuffles song indices with System.Random(Seed), so an equal seed and song count give an
        /// equal order.
        /// </summary>
        private sealed class SongPlayer : MonoBehaviour
        {
            internal AudioSource Source;
            internal int Seed;
            internal long Began;
            private int[] _order;
            private int _playing = -1;
            private bool _loads;

            private IEnumerator Start()
            {
                // Another player's load is running; checking again each frame avoids a second
                // concurrent load.
                while (_loading)
                {
                    yield return null;
                }
                if (!_loaded)
                {
                    _loads = true;
                    yield return Load();
                }
                // With no songs, _order stays null and Update does nothing.
                if (Songs.Count == 0)
                {
                    yield break;
                }
                System.Random rnd = new System.Random(Seed);
                _order = Enumerable.Range(0, Songs.Count).OrderBy(_ => rnd.Next()).ToArray();
            }

            // A player that goes before its load is done (cut off, or stopped by a throw) leaves the
            // load to the next player.
            private void OnDestroy()
            {
                if (_loads && !_loaded)
                {
                    _loading = false;
                }
            }

            private void Update()
            {
                if (_order == null || Source == null || ZNet.instance == null)
                {
                    return;
                }
                float total = _order.Sum(i => Songs[i].length);
                if (total <= 0f)
                {
                    return;
                }
                // Ticks count 100 ns, so dividing by 1e7 gives seconds since Began on the same
                // clock.
                double elapsed = (ZNet.instance.GetTime().Ticks - Began) / 1e7;
                // Outside the span of all songs, or before it starts, the source is silenced.
                if (elapsed >= total || elapsed < 0d)
                {
                    if (Source.isPlaying)
                    {
                        Source.Stop();
                    }
                    return;
                }
                float into = (float)elapsed;
                int song = 0;
                // Walks the shuffled list: with lengths 120, 110, 120 and 250 s elapsed, 250-120 =
                // 130 is still at least 110, so 20 s into the third song. The last song takes
                // whatever is left.
                while (song < _order.Length - 1 && into >= Songs[_order[song]].length)
                {
                    into -= Songs[_order[song]].length;
                    song++;
                }
                // Playback restarts only when the song changes or the source has stopped, and then
                // seeks to the current spot.
                if (song == _playing && Source.isPlaying)
                {
                    return;
                }
                _playing = song;
                Source.clip = Songs[_order[song]];
                // Keeping the seek 0.05 s short of the end stays inside the clip.
                Source.time = Mathf.Clamp(into, 0f, Source.clip.length - 0.05f);
                Source.Play();
            }

            /// <summary>
            /// Each embedded .ogg whose name contains skald_song is copied to the cache folder and
            /// read back as an audio clip through a file URL. Names are sorted so the index order,
            /// which the shuffle works on, stays the same between loads.
            /// </summary>
            private static IEnumerator Load()
            {
                _loading = true;
                // Songs an earlier, cut-off load had added are loaded anew.
                Songs.Clear();
                Assembly asm = typeof(SkaldLook).Assembly;
                foreach (string resource in asm.GetManifestResourceNames()
                    .Where(r => r.Contains("skald_song") && r.EndsWith(".ogg"))
                    .OrderBy(r => r))
                {
                    // Drops .ogg and everything up to the last dot: a.b.skald_song_one.ogg gives
                    // skald_song_one.
                    string name = resource.Substring(0, resource.Length - 4);
                    name = name.Substring(name.LastIndexOf('.') + 1);
                    string path = Path.Combine(BepInEx.Paths.CachePath, "goodtidings_" + name + ".ogg");
                    try
                    {
                        using (Stream stream = asm.GetManifestResourceStream(resource))
                        using (FileStream file = File.Create(path))
                        {
                            stream.CopyTo(file);
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("A skald's song couldn't be written out: " + ex.Message);
                        continue;
                    }
                    using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip("file:///" + path.Replace(Path.DirectorySeparatorChar, '/'), AudioType.OGGVORBIS))
                    {
                        yield return req.SendWebRequest();
                        // A song that fails to write or load is skipped, and the rest still load.
                        if (req.result != UnityWebRequest.Result.Success)
                        {
                            Plugin.Log.LogWarning("A skald's song couldn't be loaded: " + req.error);
                            continue;
                        }
                        AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                        clip.name = "goodtidings_" + name;
                        Songs.Add(clip);
                    }
                }
                Plugin.Log.LogInfo(string.Format("The skald knows {0} songs", Songs.Count));
                // Set only after every song has been tried; a load cut off earlier leaves _loaded
                // false and relies on OnDestroy to release _loading.
                _loaded = true;
                _loading = false;
            }
        }
    }

    [HarmonyPatch(typeof(MusicVolume), "UpdateProximityVolumes")]
    internal static class MusicVolume_UpdateProximityVolumes
    {
        /// <summary>
        /// Multiplies the game's computed music volume by the skald duck, which is 1 when no skald
        /// is playing nearby.
        /// </summary>
        private static void Postfix(ref float __result)
        {
            __result *= SkaldLook.MusicDuck();
        }
    }
}

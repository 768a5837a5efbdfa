using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GoodTidings
{
    /// <summary>
    /// The wandering trader's look: a Dvergr rider on a recoloured Lox, with the goods loaded on the saddle.
    /// </summary>
    internal static class TraderLook
    {
        /// <summary>
        /// The Ashlands suit is worn for the body, and the brown suit supplies only the head piece
        /// when hooded.
        /// </summary>
        internal const string Ashlands = "DvergerSuitArbalest_Ashlands";
        internal const string Brown = "DvergerSuitArbalest";

        /// <summary>Hue, saturation and value shift applied to the Lox's materials.</summary>
        internal static readonly Vector3 Golden = new Vector3(0.05f, 0.3f, 0.12f);

        /// <summary>Height of the rider's seat above the saddle point, and its step back.</summary>
        internal const float RiderUp = 0.1f;
        internal const float RiderBack = 0.2f;

        /// <summary>Scale of the hood outfit over the head.</summary>
        internal const float HoodSize = 1.1f;

        /// <summary>The rider: a Dvergr body in the tinted Ashlands suit, with the brown suit's head piece over it when hooded.</summary>
        internal static GameObject Rider(Transform parent, bool hooded, float hood = HoodSize)
        {
            // The cloth area is kept out of the tint. The wool area is either blacked out (hooded)
            // or cut away.
            var cloth = new RectInt(108, 0, 20, 20);
            var wool = new RectInt(64, 96, 64, 32);
            var tint = new Cuts.Tint { Hue = 0.11f, Saturation = 0.55f, Value = 1.2f, Keep = { cloth } };
            if (hooded) tint.Black.Add(wool);
            else tint.Cut.Add(wool);
            // The face, outfits and hair all go onto this one body, which is what gets returned.
            var body = DvergerLook.Body(parent);
            DvergerLook.Face(body, "Hildir", "Hildir");
            DvergerLook.Outfit(body, Ashlands, DvergerLook.Keep.NoHead, 1f, tint);
            if (hooded) DvergerLook.Outfit(body, Brown, DvergerLook.Keep.HeadOnly, hood, new Cuts.Tint { Grey = true, Value = 0.35f });
            DvergerLook.Hair(body, "DvergerHairFemale");
            return body;
        }

        /// <summary>
        /// Seats the rider on the Lox's attach point and loads the goods; the seat and the goods join the Lox's LODGroup.
        /// </summary>
        internal static GameObject Mount(Transform lox, bool hooded, List<GameObject> made, Transform? under = null)
        {
            // Without the attach point there is nowhere to seat him, so nothing is made and the
            // caller gets null.
            var saddle = Utils.FindChild(lox, "attachpoint");
            if (saddle == null) { Plugin.Log.LogWarning("The Lox has no seat (attachpoint)"); return null; }

            var seat = new GameObject("goodtidings_rider");
            // Parenting the seat under the trader means it is destroyed along with him.
            if (under) seat.transform.SetParent(under, false);
            var spot = seat.AddComponent<Follow>();
            spot.Target = saddle;
            spot.Frame = lox;
            spot.Up = RiderUp;
            spot.Back = RiderBack;
            seat.transform.SetPositionAndRotation(saddle.position, saddle.rotation);
            made.Add(seat);

            var body = Rider(seat.transform, hooded);
            // This is the index of the seat just added. The range given to JoinLods starts there
            // and covers everything Goods.Load appends, so it must be taken before Load and after
            // the seat.
            var from = made.Count - 1;
            Goods.Load(lox, saddle, made, under);
            TraderAnim.Begin(body);
            JoinLods(lox, made.GetRange(from, made.Count - from));
            return body;
        }

        /// <summary>
        /// The parts' own LODGroups are removed, leaving only the renderers of their nearest level on, and those renderers are added
        /// to every level of the Lox's LODGroup so they cull together with it.
        /// </summary>
        internal static void JoinLods(Transform lox, IEnumerable<GameObject> parts)
        {
            var spec = lox.GetComponentInChildren<LODGroup>();
            var extra = new List<Renderer>();
            foreach (var part in parts.Where(p => p != null))
                foreach (var group in part.GetComponentsInChildren<LODGroup>(true))
                {
                    var all = group.GetLODs();
                    if (all.Length > 1)
                    {
                        // A renderer that sits in the nearest level and also in a farther one
                        // stays on. Only renderers found solely in farther levels are switched
                        // off.
                        var near = new HashSet<Renderer>(all[0].renderers.Where(r => r));
                        for (var i = 1; i < all.Length; i++)
                            foreach (var r in all[i].renderers)
                                if (r && !near.Contains(r)) r.enabled = false;
                    }
                    // The group is removed at once, so only the Lox's LODGroup governs these
                    // renderers from now on.
                    Object.DestroyImmediate(group);
                }

            // Only renderers still enabled are joined, which leaves out the far-level ones
            // switched off above. Particle renderers are left out by type name.
            extra.AddRange(parts.Where(p => p != null)
                .SelectMany(p => p.GetComponentsInChildren<Renderer>(true))
                .Where(r => r.enabled && r.GetType().Name != "ParticleSystemRenderer"));

            // With no LODGroup on the Lox, the parts' own groups are still gone, and their
            // renderers are never culled by distance.
            if (spec == null) return;
            var lods = spec.GetLODs();
            // Every level gets the extras, so they show wherever the Lox shows and cull when it
            // culls.
            for (var i = 0; i < lods.Length; i++) lods[i].renderers = lods[i].renderers.Concat(extra).ToArray();
            spec.SetLODs(lods);
        }

        /// <summary>Sets hue, saturation and value on the material instances of every renderer except the saddle's.</summary>
        internal static void Tint(GameObject lox, Vector3 hsv)
        {
            foreach (var r in lox.GetComponentsInChildren<Renderer>(true))
            {
                // The saddle keeps its own colours.
                if (r.name == "Sadel") continue;
                var mats = r.materials; // instances: never the shared material
                foreach (var m in mats)
                {
                    m.SetFloat("_Hue", hsv.x);
                    m.SetFloat("_Saturation", hsv.y);
                    m.SetFloat("_Value", hsv.z);
                }
                r.materials = mats;
            }
        }
    }
}

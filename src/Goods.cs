/*
 * Hangs Dvergr props on a Lox so they ride along with it. Load walks the fixed Defs table and
 * makes one holder per def and side. It binds each holder through a Follow to the seat and, when
 * the Lox prefab has the bones, to its Hip bone. It then builds the model under the holder and
 * lets Place set its offset, scale and turn. Each holder goes into the caller's made list, and
 * each piece is also kept in Shown.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// Dvergr goods loaded on the Lox, each placed by an offset from its seat.
/// Lox local: X right, Y up, Z back along the spine.
/// </summary>
static class Goods
{
    /// <summary>
    /// This is not a game prefab: for this name Load builds the bags itself with SaddleBag.Build
    /// and skips the scene lookup.
    /// </summary>
    private const string SaddleBagPrefab = "goodtidings_saddlebag";

    private sealed class Def
    {
        public string Key, Prefab, Note;
        public float Right, Up, Back, Yaw, Pitch, Roll, Size;
        public bool Mirrored, FacesOut;
    }

    private sealed class Placed
    {
        public Def Def;
        public int Side;
        public Follow Follow;
        public Transform Model;
    }

    /// <summary>
    /// Right, Yaw and Roll are given for the right side; a Mirrored entry is also placed on the
    /// left, and Place flips them there.
    /// </summary>
    static readonly Def[] Defs =
    {
        new() { Key = "Rune Crate", Prefab = "dvergrprops_crate_long", Note = "the long rune crate across the rump",
            Right = -0.035f, Up = -0.385f, Back = 1.244f, Size = 1.0f },
        new() { Key = "Small Crate", Prefab = "dvergrprops_crate", Note = "a small crate on it",
            Right = 0.114f, Up = 0.132f, Back = 1.263f, Yaw = 15f, Size = 0.42f },
        new() { Key = "Keg", Prefab = "dvergrprops_barrel", Note = "a keg beside it",
            Right = -0.360f, Up = 0.147f, Back = 1.294f, Yaw = -8.636f, Size = 0.30f },
        new() { Key = "Pelt", Prefab = "LoxPelt", Note = "a rolled pelt behind",
            Right = 0f, Up = -0.561f, Back = 1.721f, Yaw = 82.43f, Roll = 7.864f, Size = 0.491f },
        new() { Key = "Lantern Pole", Prefab = "piece_dvergr_lantern_pole", Note = "a lantern on a pole over the load",
            Right = -0.728f, Up = 1.267f, Back = 1.188f, Yaw = 75.146f, Pitch = -8.832f, Roll = -6.308f, Size = 0.528f },
        new() { Key = "Pots", Prefab = "piece_pot1", Note = "clay pots tied on, both sides",
            Right = 0.942f, Up = -0.480f, Back = 0.825f, Yaw = -5.047f, Pitch = 6.505f, Roll = 12.523f, Size = 0.441f, Mirrored = true },
        new() { Key = "Saddle Bags", Prefab = SaddleBagPrefab,
            Note = "our own leather bags, both sides; Roll leans their tops in against the Lox",
            Right = 1.267f, Up = -0.525f, Back = 0.790f, Roll = 31.879f, Size = 1.804f, Mirrored = true, FacesOut = true },
    };

    static readonly List<Placed> Shown = new();
    /// <summary>
    /// When false, Load makes nothing at all.
    /// </summary>
    internal static bool Enabled = true;

    internal static void Load(Transform lox, Transform seat, List<GameObject> made, Transform under = null)
    {
        if (!Enabled) return;
        foreach (Def g in Defs)
        {
            // The loop runs side 1 only, or side 1 then -1 when the def is mirrored, because the
            // limit is 1 or -1.
            for (int side = 1; side >= (g.Mirrored ? -1 : 1); side -= 2)
            {
                // A missing game prefab skips just this side, so a mirrored def warns twice.
                if (g.Prefab != SaddleBagPrefab && ZNetScene.instance.GetPrefab(g.Prefab) == null)
                {
                    Plugin.Log.LogWarning("No prop " + g.Prefab);
                    continue;
                }
                var holder = new GameObject("goodtidings_goods");
                if (under) holder.transform.SetParent(under, false);
                var follow = holder.AddComponent<Follow>();
                follow.Target = seat;
                follow.Frame = lox;
                follow.FrameRotation = true;
                StrapToHip(follow, lox);
                // The holder starts at the seat, turned with the Lox, before the model is built
                // under it.
                holder.transform.SetPositionAndRotation(seat.position, lox.rotation);
                GameObject model = g.Prefab == SaddleBagPrefab ? SaddleBag.Build(holder.transform) : DvergerLook.Model(g.Prefab, holder.transform);
                var placed = new Placed { Def = g, Side = side, Follow = follow, Model = model.transform };
                Shown.Add(placed);
                Place(placed);
                made.Add(holder);
            }
        }
    }

    /// <summary>
    /// Binds a holder to the Lox's Hip bone, with the seat and the bone's rest
    /// pose read from the Lox prefab.
    /// </summary>
    private static void StrapToHip(Follow f, Transform lox)
    {
        // Reads the live Hip bone, and from the Lox prefab's Visual its Hip and attachpoint; if
        // any one is missing, the Follow is left without a bone.
        Transform hip = Utils.FindChild(lox, "Hip"), visual = ZNetScene.instance.GetPrefab("Lox")?.transform.Find("Visual");
        Transform hipV = visual ? Utils.FindChild(visual, "Hip") : null, seat = visual ? Utils.FindChild(visual, "attachpoint") : null;
        if (hip == null || hipV == null || seat == null) return;
        f.Bone = hip;
        // Rest positions are taken in Visual's local space, so they hold wherever the prefab
        // itself lies.
        f.RestSeat = visual.InverseTransformPoint(seat.position);
        f.RestBone = visual.InverseTransformPoint(hipV.position);
        f.RestBoneTurn = Quaternion.Inverse(visual.rotation) * hipV.rotation;
    }

    private static void Place(Placed p)
    {
        Def g = p.Def;
        p.Follow.Right = p.Side * g.Right;
        p.Follow.Up = g.Up;
        p.Follow.Back = g.Back;
        p.Model.localScale = Vector3.one * g.Size;
        // For the pots on the left side, Right 0.942 becomes -0.942, Yaw -5.047 becomes 5.047 and
        // Roll 12.523 becomes -12.523, while Pitch stays. A FacesOut def is instead turned 180°
        // about Y on the left and keeps its own angles.
        p.Model.localRotation = g.FacesOut
            ? Quaternion.Euler(0f, p.Side < 0 ? 180f : 0f, 0f) * Quaternion.Euler(g.Pitch, g.Yaw, g.Roll)
            : Quaternion.Euler(g.Pitch, p.Side * g.Yaw, p.Side * g.Roll);
    }
}

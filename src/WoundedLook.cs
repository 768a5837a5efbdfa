using UnityEngine;

namespace GoodTidings;

/// What the wounded Dvergr wears: an Ashlands arbalest suit over his own head, toned grey.
internal static class WoundedLook
{
    /// <summary>
    /// Shared default for Tint and Dress, so both give the same tone.
    /// </summary>
    internal const float Brightness = 1.05f;

    /// A grey tint at the given brightness, with one square kept in its own colours and one
    /// cut away.
    internal static Cuts.Tint Tint(float value = Brightness)
    {
        var tint = new Cuts.Tint { Grey = true, Value = value };
        tint.Keep.Add(new RectInt(108, 0, 20, 20));
        tint.Cut.Add(new RectInt(64, 96, 64, 32));
        return tint;
    }

    internal static void Dress(GameObject body, float value = Brightness) =>
        DvergerLook.Outfit(body, TraderLook.Ashlands, DvergerLook.Keep.NoHead, 1f, Tint(value));
}

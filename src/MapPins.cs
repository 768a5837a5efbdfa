using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

/// <summary>
/// A pair of map pins: a coloured area circle around a home and, optionally,
/// an icon with a name at a place. The pins are unsaved, so they are ours
/// alone, and they move at most twice a second.
/// </summary>
sealed class MapPins
{
    /// <summary>
    /// These are HSV hues from 0 to 1 passed to Area; 0 is red.
    /// </summary>
    internal const float Good = 0.58f;
    internal const float Neutral = 0.14f;
    internal const float Raid = 0f;

    internal const float Range = 96f;
    private const float AreaRadius = 96f;

    private static readonly Dictionary<float, Sprite> Areas = new();

    private Minimap.PinData _area, _icon;
    private float _moved;

    /// <summary>
    /// Refreshes the home circle at `home` and, when `withIcon`, the place at
    /// `at` with its name under it.
    /// </summary>
    internal void Update(Vector3 home, Vector3 at, string name, bool withIcon = true, float radius = Range, Sprite icon = null, float circle = Good)
    {
        Minimap map = Minimap.instance;
        if (map == null) return;
        if (_area == null)
        {
            // An unsaved pin is not written to the player's map data. Its default area icon is the
            // source that Area recolours.
            _area = map.AddPin(home, Minimap.PinType.EventArea, "", false, false, 0L, default);
            // m_worldSize is a diameter, made 10% smaller than the radius implies: a radius of 96
            // gives 172.8.
            _area.m_worldSize = radius * 2f * 0.9f;
            Sprite coloured = Area(_area.m_icon, circle);
            if (coloured) _area.m_icon = coloured;
        }
        if (_icon == null && withIcon)
        {
            _icon = map.AddPin(at, Minimap.PinType.RandomEvent, name, false, false, 0L, default);
            Sprite mark = icon ? icon : HaldorIcon(map);
            if (mark) _icon.m_icon = mark;
        }
        // New pins appear at once, but moves are limited to one every half second.
        if (Time.time - _moved < 0.5f) return;
        _moved = Time.time;
        // The radius and colour are fixed when the circle is created, so later radius or circle
        // arguments do not change them.
        _area.m_pos = home;
        if (_icon != null) _icon.m_pos = at;
    }

    internal void Remove()
    {
        Minimap map = Minimap.instance;
        if (map != null)
        {
            if (_area != null) map.RemovePin(_area);
            if (_icon != null) map.RemovePin(_icon);
        }
        // References are cleared even without a minimap, so the next Update creates fresh pins.
        _area = _icon = null;
    }

    /// <summary>
    /// Sweeps our unsaved pins off the map: those with our recoloured sprites,
    /// and event pins showing the vendor or mystery icon. Saved pins are left alone.
    /// </summary>
    internal static void CleanUp()
    {
        Minimap map = Minimap.instance;
        if (map == null) return;
        Sprite haldor = HaldorIcon(map);
        // Iterates over a copy because RemovePin changes the list.
        foreach (Minimap.PinData pin in Pins(map).ToArray())
        {
            if (pin.m_save || pin.m_icon == null) continue;
            string name = pin.m_icon.name;
            // Matching is by sprite, so this also removes pins no MapPins still holds, including
            // any unsaved event pin showing these icons.
            if (name.StartsWith("goodtidings_") || (pin.m_type == Minimap.PinType.RandomEvent && (pin.m_icon == haldor || pin.m_icon == Mystery())))
                map.RemovePin(pin);
        }
    }

    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

    private static Sprite _mystery;

    /// <summary>The mystery icon, found once among the loaded sprites.</summary>
    internal static Sprite Mystery()
    {
        // Unity's null check treats a destroyed sprite as missing, so the search runs again. A
        // failed search is not cached.
        if (_mystery) return _mystery;
        foreach (Sprite s in Resources.FindObjectsOfTypeAll<Sprite>()) if (s.name == "mapicon_hildir1") return _mystery = s;
        return null;
    }

    /// <summary>The game's map icon for the Black Forest vendor.</summary>
    private static Sprite HaldorIcon(Minimap map)
    {
        foreach (Minimap.LocationSpriteData entry in map.m_locationIcons)
            if (entry.m_name == "Vendor_BlackForest") return entry.m_icon;
        return null;
    }

    /// <summary>
    /// The area sprite repainted to the given hue, keeping each pixel's own
    /// saturation, value and alpha. Cached per hue.
    /// </summary>
    private static Sprite Area(Sprite red, float hue)
    {
        // The second check catches a cached sprite that has since been destroyed.
        if (Areas.TryGetValue(hue, out Sprite cached) && cached) return cached;
        if (red == null) return null;
        Texture2D src = Cuts.Readable(red.texture);
        Rect at = red.textureRect;
        int x = (int)at.x, y = (int)at.y, w = (int)at.width, h = (int)at.height;
        Color[] pixels = src.GetPixels(x, y, w, h);
        // The readable copy is no longer needed once its pixels have been read.
        Object.Destroy(src);
        for (int i = 0; i < pixels.Length; i++)
        {
            // Only the hue is replaced; saturation and value are kept.
            Color.RGBToHSV(pixels[i], out float _, out float s, out float v);
            Color c = Color.HSVToRGB(hue, s, v);
            c.a = pixels[i].a;
            pixels[i] = c;
        }
        Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        tex.SetPixels(pixels);
        tex.Apply();
        // Matching pixelsPerUnit keeps the recoloured sprite the same size as the source.
        Sprite made = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), red.pixelsPerUnit);
        // The "goodtidings_" prefix is what CleanUp uses to recognise these sprites.
        made.name = "goodtidings_area";
        return Areas[hue] = made;
    }
}

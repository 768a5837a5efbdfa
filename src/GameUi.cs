using System;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GoodTidings;

/// <summary>
/// What our panels are built from: a canvas of our own over the game's HUD, and windows,
/// labels, braids and buttons in the game's colours and fonts.
/// </summary>
internal static class GameUi
{
    /// <summary>
    /// Closed until a panel points this at itself on opening.
    /// </summary>
    internal static Func<bool> IsOpen = () => false;

    /// <summary>A text field on our canvas has the keyboard.</summary>
    internal static bool Typing => _canvas && _canvas.GetComponentsInChildren<TMP_InputField>().Any(f => f.isFocused);

    internal static readonly Color Warm = new(1f, 0.76f, 0.37f);
    internal static readonly Color Dim = new(0.72f, 0.69f, 0.62f);
    internal static readonly Color Text = new(0.93f, 0.9f, 0.83f);

    /// <summary>The game's own fonts, found by name once its GUI has loaded them.</summary>
    internal static TMP_FontAsset Norse, Serif;

    private static Canvas _canvas;

    /// <summary>
    /// Finds the fonts and makes the canvas on first use; false while the game's GUI isn't up.
    /// </summary>
    internal static bool Ready()
    {
        if (_canvas) return true;
        foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
        {
            if (font.name == "Valheim-Norse") Norse = font;
            else if (font.name == "Valheim-AveriaSerifLibre") Serif = font;
        }
        if (Norse == null || Serif == null)
        {
            Plugin.Log.LogWarning("The game's fonts aren't loaded: no panel yet");
            return false;
        }
        var go = new GameObject("GoodTidings_Gui", typeof(RectTransform));
        Object.DontDestroyOnLoad(go);
        _canvas = go.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Over the game's HUD and menus.
        _canvas.sortingOrder = 100;
        var scaler = go.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        go.AddComponent<GraphicRaycaster>();
        return true;
    }

    /// <summary>A dark panel of the given size in the middle of the screen.</summary>
    internal static RectTransform Window(string name, Vector2 size)
    {
        var window = Rect(name, _canvas.transform, new Vector2(0.5f, 0.5f), Vector2.zero, size, new Vector2(0.5f, 0.5f));
        var back = window.gameObject.AddComponent<Image>();
        back.color = new Color(0.09f, 0.07f, 0.05f, 0.94f);
        return window;
    }

    /// <summary>
    /// Text placed from the parent's top left, or from the given anchor, which is its pivot too.
    /// </summary>
    internal static TextMeshProUGUI Label(RectTransform parent, string text, Vector2 at, Vector2 size, float fontSize,
        Color color, TMP_FontAsset font, TextAlignmentOptions align, Vector2? anchor = null)
    {
        var corner = anchor ?? new Vector2(0f, 1f);
        var label = Rect("Label", parent, corner, at, size, corner).gameObject.AddComponent<TextMeshProUGUI>();
        label.font = font;
        label.fontSize = fontSize;
        label.color = color;
        label.alignment = align;
        label.enableWordWrapping = true;
        label.raycastTarget = false;
        label.text = text;
        return label;
    }

    /// <summary>A thin warm rule across the window, centred on x.</summary>
    internal static Image Braid(RectTransform parent, Vector2 at, float width)
    {
        var braid = Rect("Braid", parent, new Vector2(0.5f, 1f), at, new Vector2(width, 3f), new Vector2(0.5f, 0.5f)).gameObject.AddComponent<Image>();
        braid.color = new Color(Warm.r, Warm.g, Warm.b, 0.6f);
        braid.raycastTarget = false;
        return braid;
    }

    /// <summary>A button placed from the parent's top left; wrap lets a long text run onto more lines.</summary>
    internal static Button Button(RectTransform parent, string text, Vector2 at, Vector2 size, Action click, bool wrap, float fontSize)
    {
        var rect = Rect("Button", parent, new Vector2(0f, 1f), at, size, new Vector2(0f, 1f));
        var back = rect.gameObject.AddComponent<Image>();
        back.color = new Color(0.25f, 0.18f, 0.11f, 0.95f);
        var button = rect.gameObject.AddComponent<UnityEngine.UI.Button>();
        button.targetGraphic = back;
        button.onClick.AddListener(() => click());
        var label = Label(rect, text, new Vector2(10f, 0f), new Vector2(size.x - 20f, size.y), fontSize, Text, Serif, TextAlignmentOptions.Center);
        label.enableWordWrapping = wrap;
        return button;
    }

    internal static void Destroy()
    {
        if (_canvas) Object.Destroy(_canvas.gameObject);
        _canvas = null;
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 anchor, Vector2 at, Vector2 size, Vector2 pivot)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = pivot;
        rect.anchoredPosition = at;
        rect.sizeDelta = size;
        return rect;
    }
}

/// <summary>
/// While a panel is open the game still thinks we are playing: your character
/// walks forward, the mouse turns the camera, the scroll wheel zooms, a stray
/// key opens a chest or draws a weapon. These patches keep that input quiet.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "TakeInput")]
static class GameUi_PlayerControllerTakeInput
{
    /// <summary>
    /// Returning false from TakeInput stops the character acting on movement and action input while
    /// a panel is open.
    /// </summary>
    static void Postfix(ref bool __result)
    {
        if (GameUi.IsOpen()) __result = false;
    }
}

[HarmonyPatch(typeof(Player), "TakeInput")]
static class GameUi_PlayerTakeInput
{
    static void Postfix(ref bool __result)
    {
        if (GameUi.IsOpen()) __result = false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
static class GameUi_UpdateMouseCapture
{
    static bool Prefix()
    {
        if (!GameUi.IsOpen()) return true;
        // Skipping the game's capture leaves the cursor free and visible, so the mouse can work
        // the panel instead of turning the camera.
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
        return false;
    }
}

[HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
static class GameUi_ScrollWheel
{
    static void Postfix(ref float __result)
    {
        if (GameUi.IsOpen()) __result = 0f;
    }
}

/// <summary>
/// Escape or the second controller button asks our panel to close rather than
/// opening the pause menu behind it.
/// </summary>
[HarmonyPatch(typeof(Menu), "Update")]
static class GameUi_EscapeCloses
{
    /// <summary>
    /// Defaults to doing nothing, so Escape is still swallowed while a panel is open even before a
    /// close action has been set.
    /// </summary>
    internal static Action Close = () => { };

    static bool Prefix()
    {
        if (!GameUi.IsOpen()) return true;
        if (!ZInput.GetKeyDown(KeyCode.Escape) && !ZInput.GetButtonDown("JoyMenu")) return true;
        Close();
        // Skipping Menu.Update for this frame is what keeps the pause menu from opening behind the
        // panel.
        return false;
    }
}

/// <summary>
/// While our panel is open the game is told text is being typed, so its own
/// hotkeys stay quiet.
/// </summary>
[HarmonyPatch(typeof(Minimap), "InTextInput")]
static class GameUi_InTextInput
{
    static void Postfix(ref bool __result)
    {
        if (GameUi.IsOpen()) __result = true;
    }
}

/// <summary>
/// The inventory key would open the inventory on top of our panel. While the
/// panel is open and nothing is being typed, it closes the panel instead, so
/// the next press can reach the inventory.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Update")]
static class GameUi_InventoryKey
{
    static void Prefix()
    {
        if (!GameUi.IsOpen() || (!ZInput.GetButtonDown("Inventory") && !ZInput.GetButtonDown("JoyButtonY"))) return;
        bool wasTyping = GameUi.Typing;
        // Both buttons are reset even while typing, so InventoryGui.Update, which runs after this
        // prefix, never sees the press.
        ZInput.ResetButtonStatus("Inventory");
        ZInput.ResetButtonStatus("JoyButtonY");
        if (!wasTyping) GameUi_EscapeCloses.Close();
    }
}

using System;
using HarmonyLib;
using UnityEngine;

namespace GoodTidings;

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

using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace GoodTidings;

// The riddle window, built with GameUi.
internal static class RiddleWindow
{
    private static RectTransform _window;
    /// <summary>
    /// Starting at -1 keeps JustClosed false at startup.
    /// </summary>
    private static float _closedAt = -1f;
    private static MuninnVisitor _raven;
    private static Riddle _riddle;
    private static int _chosen = -1;

    private static float _openedAt;

    internal static bool IsOpen => _window != null;

    // Closed a moment ago. Escape also opens the menu, so the close must not reopen it.
    internal static bool JustClosed => Time.unscaledTime < _closedAt + 0.25f;

    // The Use key that opened the window may still be down, so for a moment it does not close it.
    internal static void Open(MuninnVisitor raven, Riddle riddle)
    {
        if (!GameUi.Ready())
        {
            return;
        }
        // GameUi and the escape hook are pointed at this window on every open.
        GameUi.IsOpen = () => IsOpen;
        GameUi_EscapeCloses.Close = Close;
        if (InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        _raven = raven;
        _riddle = riddle;
        // Clears any choice left over from the previous riddle.
        _chosen = -1;
        _openedAt = Time.unscaledTime;
        Build();
    }

    public static void Close()
    {
        if (_window != null)
        {
            UnityEngine.Object.Destroy(_window.gameObject);
        }
        _window = null;
        _raven = null;
        _closedAt = Time.unscaledTime;
    }

    // Death, the menu, the Use key and walking away close it. A chosen answer goes to the raven.
    internal static void Tick()
    {
        if (_window == null)
        {
            return;
        }
        Player p = Player.m_localPlayer;
        bool usePressed = Time.unscaledTime > _openedAt + 0.2f && ZInput.GetButtonDown("Use");
        // Use is ignored for 0.2 seconds after opening. Walking more than 10 units from the raven
        // also closes the window.
        if (p == null || p.IsDead() || Menu.IsVisible() || usePressed || _raven == null ||
            Vector3.Distance(p.transform.position, _raven.transform.position) > 10f)
        {
            Close();
            return;
        }
        if (_raven.Answered)
        {
            // The raven was dealt with by someone else while this window was open. Say so rather
            // than leaving a riddle that does nothing.
            Close();
            p.Message(MessageHud.MessageType.Center, "$goodtidings_muninn_taken", 0, null);
            return;
        }
        if (_chosen >= 0)
        {
            // Kept here because Close sets _raven to null.
            var raven = _raven;
            bool right = _chosen == _riddle.Correct;
            // The window is shut first, because the answer can throw it away.
            Close();
            raven.Answer(right);
        }
    }

    private static void Build()
    {
        _window = GameUi.Window("GoodTidingsRiddle", new Vector2(640, 470));
        GameUi.Label(_window, Localization.instance.Localize("$goodtidings_muninn"), new Vector2(0, -18), new Vector2(640, 50), 34, GameUi.Warm, GameUi.Norse, TextAlignmentOptions.Top, new Vector2(0.5f, 1f));
        GameUi.Braid(_window, new Vector2(0, -72), 560f);
        if (_riddle.IsLore) {
            GameUi.Label(_window, Localization.instance.Localize("$goodtidings_lore_title"), new Vector2(0, -82),
                new Vector2(640, 26), 16, GameUi.Dim, GameUi.Serif, TextAlignmentOptions.Top, new Vector2(0.5f, 1f));
        }
        GameUi.Label(_window, _riddle.Text, new Vector2(40, -100), new Vector2(560, 140), 22, GameUi.Text, GameUi.Serif, TextAlignmentOptions.Center);
        for (int i = 0; i < _riddle.Answers.Length; i++)
        {
            // A copy of the index for each iteration, so each button's lambda records its own
            // answer rather than the loop's final value.
            int n = i;
            // Buttons step down by 62 from -260. Four answers reach -446 in a window 470 tall.
            GameUi.Button(_window, _riddle.Answers[i], new Vector2(70, -260 - i * 62), new Vector2(500, 50), () => _chosen = n, true, 20f);
        }
    }
}

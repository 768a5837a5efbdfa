// Stand-in for the game's small shared helpers: the stable string hash, Utils, Vector2i, Hoverable/Interactable, Game, ZInput, ZCursor, Splatform.PlatformUserID.
using System.Collections.Generic;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same text on every machine and run (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }
}

public struct Vector2i : System.IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => $"({x}, {y})";
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x, z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (searchType == IterativeSearchType.DepthFirst)
        {
            foreach (Transform child in aParent)
            {
                if (child.name == aName) return child;
                var found = FindChild(child, aName, searchType);
                if (found != null) return found;
            }
            return null;
        }
        var queue = new Queue<Transform>();
        foreach (Transform child in aParent) queue.Enqueue(child);
        while (queue.Count > 0)
        {
            var t = queue.Dequeue();
            if (t.name == aName) return t;
            foreach (Transform child in t) queue.Enqueue(child);
        }
        return null;
    }

    // Text without rich-text tags, as the stand-in host prints it.
    public static string StripTags(string text) => System.Text.RegularExpressions.Regex.Replace(text ?? "", "<[^>]*>", "");
}

// The game's clock keeper: wear rate, and the end of each frame's input.
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_durabilityRate = 1f;
    // The game's music volume as the proximity volumes set it this frame.
    public float m_musicVolume = 1f;

    protected virtual void Awake() => instance = this;
    private void Update() => m_musicVolume = MusicVolume.UpdateProximityVolumes();
    private void LateUpdate() => ZInput.EndFrame();
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Buttons and keys pressed for one frame by the host (ZInput.Press); every Update sees them, LateUpdate clears them.
public static class ZInput
{
    private static readonly HashSet<string> Down = new HashSet<string>();
    private static float _scroll;

    public static void Press(string button) => Down.Add(button);
    public static void EndFrame() { Down.Clear(); _scroll = 0f; }

    public static bool GetButtonDown(string name) => Down.Contains(name);
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key.ToString());
    public static void ResetButtonStatus(string name) => Down.Remove(name);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => _scroll;
}

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.Locked;
    public static bool Visible;
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public override string ToString() => m_userID ?? "";
    }
}

// Stand-in for the game's GUI that draws nothing: StoreGui and Trader (buying and selling with coins), Minimap (pins, explored cells), Hud, InventoryGui, Menu, EnemyHud, GameCamera.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

/// <summary>
/// Opening a trader shows the store with the trader's items that have a prefab and whose global key
/// is unset or reached. Buying or selling moves coins through the local player's inventory, plays
/// effects and refills the list. The store hides once the player is farther than its hide distance.
/// The map marks explored cells around the player after every four metres moved and keeps a list of
/// pins. The inventory and menu flip a flag on their buttons, the enemy hud gathers nearby
/// non-player characters each frame, and the camera follows the player's eye point and look
/// direction. Each component sets itself as the static instance on Awake and clears it when
/// destroyed.
/// </summary>
public class Trader : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public string m_name = "";
        public string m_buyKey = "";
        public string m_incrementKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
        public string m_tooltip = "";
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();
    public EffectList m_randomTalkFX = new EffectList();
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomBuyFX = new EffectList();
    public EffectList m_randomSellFX = new EffectList();

    public List<TradeItem> GetAvailableItems() => m_items.Where(i => i.m_prefab &&
        (string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey))).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBought(TradeItem item) => m_randomBuyFX.Create(transform.position, Quaternion.identity);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSold() => m_randomSellFX.Create(transform.position, Quaternion.identity);

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + PieceTime.Use("Trade"));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || StoreGui.instance == null) return false;
        StoreGui.instance.Show(this);
        m_randomStartTradeFX.Create(transform.position, Quaternion.identity);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// The store window: the trader's lines, bought with coins; anything with a value sold for it. It closes past m_hideDistance.
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public GameObject m_rootPanel;
    public float m_hideDistance = 5f;
    public ItemDrop m_coinPrefab;
    public EffectList m_buyEffects = new EffectList();
    public EffectList m_sellEffects = new EffectList();
    // The lines shown, in order.
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    private Trader m_trader;
    private Trader.TradeItem m_selectedItem;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_rootPanel && instance.m_rootPanel.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_rootPanel.SetActive(true);
        FillList();
    }

    public void Hide()
    {
        m_trader = null;
        m_rootPanel.SetActive(false);
    }

    private void Update()
    {
        if (!IsVisible()) return;
        var player = Player.m_localPlayer;
        if (m_trader == null || player == null || Vector3.Distance(m_trader.transform.position, player.transform.position) > m_hideDistance) Hide();
    }

    private void FillList()
    {
        m_itemList = m_trader ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        if (!m_itemList.Contains(m_selectedItem)) m_selectedItem = null;
    }

    public Trader GetTrader() => m_trader;
    public string CoinName => m_coinPrefab ? m_coinPrefab.m_itemData.m_shared.m_name : "$item_coins";
    public int GetPlayerCoins() => Player.m_localPlayer ? Player.m_localPlayer.GetInventory().CountItems(CoinName) : 0;
    public void SelectItem(Trader.TradeItem item) => m_selectedItem = item;

    public void BuyItem()
    {
        var player = Player.m_localPlayer;
        var item = m_selectedItem;
        if (player == null || item == null || m_trader == null) return;
        if (GetPlayerCoins() < item.m_price) { player.Message(MessageHud.MessageType.Center, "$msg_notenoughcoins"); return; }
        if (!player.GetInventory().CanAddItem(item.m_prefab.gameObject, item.m_stack)) { player.Message(MessageHud.MessageType.Center, "$msg_inventoryfull"); return; }
        player.GetInventory().RemoveItem(CoinName, item.m_price);
        var bought = player.GetInventory().AddItem(item.m_prefab.gameObject, item.m_stack);
        if (bought != null) player.AddKnownItem(bought);
        if (!string.IsNullOrEmpty(item.m_buyKey) && ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(item.m_buyKey);
        item.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        m_buyEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_bought", item.m_prefab.m_itemData.m_shared.m_name), item.m_stack);
        m_trader.OnBought(item);
        FillList();
    }

    public void SellItem(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (player == null || m_trader == null || item == null) return;
        int value = item.m_shared.m_value * item.m_stack;
        if (value <= 0 || item.m_equipped) { player.Message(MessageHud.MessageType.Center, "$msg_nothingtosell"); return; }
        player.GetInventory().RemoveItem(item);
        if (m_coinPrefab) player.GetInventory().AddItem(m_coinPrefab.gameObject, value);
        m_sellEffects.Create(player.transform.position, Quaternion.identity);
        player.Message(MessageHud.MessageType.TopLeft, Localization.instance.Localize("$msg_sold", item.m_shared.m_name, value.ToString()));
        m_trader.OnSold();
        FillList();
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3 = 3, Boss = 9, RandomEvent = 11, EventArea = 13 }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Sprite m_icon;
        public Vector3 m_pos;
        public bool m_save;
        public long m_ownerID;
        public PlatformUserID m_author;
        public bool m_checked;
        public float m_worldSize;
    }

    [Serializable]
    public class SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name = "";
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<SpriteData> m_icons = new List<SpriteData>();
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
    public List<PinData> m_pins = new List<PinData>();
    public float m_exploreRadius = 100f;
    // The map is seen in cells this wide.
    public float m_exploreCell = 16f;
    private readonly HashSet<Vector2i> m_explored = new HashSet<Vector2i>();
    private Vector3 m_exploredAt = Vector3.one * float.MaxValue;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null || Vector3.Distance(player.transform.position, m_exploredAt) < 4f) return;
        m_exploredAt = player.transform.position;
        Explore(m_exploredAt, m_exploreRadius);
    }

    /// <summary>
    /// Always false in this stub, whereas the game reports true while the map's pin name field has
    /// focus.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool InTextInput() => false;

    private Vector2i CellOf(Vector3 p) => new Vector2i(Mathf.FloorToInt(p.x / m_exploreCell), Mathf.FloorToInt(p.z / m_exploreCell));

    private bool Explore(Vector3 p, float radius)
    {
        bool any = false;
        int r = Mathf.CeilToInt(radius / m_exploreCell);
        var center = CellOf(p);
        for (int x = -r; x <= r; x++)
            for (int y = -r; y <= r; y++)
            {
                var cell = new Vector2i(center.x + x, center.y + y);
                var mid = new Vector3((cell.x + 0.5f) * m_exploreCell, 0f, (cell.y + 0.5f) * m_exploreCell);
                if (Utils.DistanceXZ(mid, p) <= radius) any |= m_explored.Add(cell);
            }
        return any;
    }

    private bool IsExplored(Vector3 worldPos) => m_explored.Contains(CellOf(worldPos));

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        var pin = new PinData
        {
            m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked, m_ownerID = ownerID, m_author = author,
            m_icon = m_icons.FirstOrDefault(i => i.m_name == type)?.m_icon,
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);

    private bool HaveSimilarPin(Vector3 pos, PinType type, string name, bool save) =>
        m_pins.Any(p => p.m_name == name && p.m_type == type && p.m_save == save && Utils.DistanceXZ(p.m_pos, pos) < 1f);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")) m_visible = !m_visible;
    }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool m_visible;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu")) m_visible = !m_visible;
    }
}

// Health bars over the creatures near the player: those it is shown for this frame.
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    public readonly HashSet<Character> m_huds = new HashSet<Character>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        m_huds.Clear();
        var player = Player.m_localPlayer;
        if (player == null) return;
        foreach (var c in Character.GetAllCharacters().ToList())
            if (c && !(c is Player) && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance) ShowHud(c, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ShowHud(Character c, bool isMount) => m_huds.Add(c);
}

// The camera at the local player's eyes, looking where he looks.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        UpdateMouseCapture();
        m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel(), 0f, 6f);
        var player = Player.m_localPlayer;
        if (player == null) return;
        var look = player.GetLookDir();
        transform.SetPositionAndRotation(player.GetEyePoint() - look * m_distance, Quaternion.LookRotation(look));
    }

    /// <summary>
    /// This stub always locks and hides the cursor, even while the inventory or menu is open, where
    /// the game releases it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Hide();
    }
}

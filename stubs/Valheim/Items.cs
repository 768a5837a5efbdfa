// Stand-in for the game's items: ItemDrop and ItemData, Inventory, ObjectDB, Recipe, Piece, CraftingStation, EffectList, drop tables and the things that give items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material = 1, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Trophy = 11,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_armor;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new Attack();
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        // A copy of this stack; the shared data stays shared.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public bool IsEquipable() => m_shared.m_itemType is ItemType.OneHandedWeapon or ItemType.TwoHandedWeapon or ItemType.Bow or ItemType.Shield
            or ItemType.Helmet or ItemType.Chest or ItemType.Legs or ItemType.Shoulder or ItemType.Tool or ItemType.Torch or ItemType.Utility;

        /// <summary>
        /// Gives only the description, food values and durability, and stackOverride is never read;
        /// the game's tooltip lists many more of the item's stats.
        /// </summary>
        public string GetTooltip(int stackOverride = -1)
        {
            var text = Localization.instance.Localize(m_shared.m_description);
            if (m_shared.m_food > 0f) text += "\n" + "Health: " + m_shared.m_food + ", stamina: " + m_shared.m_foodStamina;
            if (m_shared.m_useDurability) text += "\nDurability: " + Mathf.RoundToInt(m_durability) + "/" + Mathf.RoundToInt(GetMaxDurability());
            return text.Trim();
        }
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // The live copy's own stack, apart from the prefab's.
        m_itemData = m_itemData.Clone();
    }

    // A dropped item rests on whatever is below it.
    private void Start()
    {
        if (transform.parent != null) return;
        var mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        if (Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out var hit, 100f, mask, QueryTriggerInteraction.Ignore))
            transform.position = hit.point + Vector3.up * 0.1f;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var prefab = item.m_dropPrefab ? item.m_dropPrefab : ObjectDB.instance?.m_items.FirstOrDefault(i => i && i.GetComponent<ItemDrop>().m_itemData.m_shared == item.m_shared);
        if (prefab == null) return null;
        var drop = Instantiate(prefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = prefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0) drop.m_itemData.m_stack = amount;
        return drop;
    }

    // One eaten or taken: the last one takes the object with it.
    public bool RemoveOne()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return false;
        if (m_itemData.m_stack > 1) { m_itemData.m_stack--; return true; }
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_itemData.m_shared.m_name);

    public string GetHoverText() => GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") +
        Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user == null) return false;
        if (!user.GetInventory().AddItem(m_itemData.Clone()))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_inventoryfull");
            return false;
        }
        user.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, m_itemData.m_stack);
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemData item) => false;
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name;
    private readonly int m_width, m_height;
    public Action m_onChanged;

    /// <summary>
    /// The background sprite is dropped and items get no grid position: width and height only give
    /// a count of slots, where the game's inventory puts each item on a cell of its grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetEquippedItems() => m_inventory.Where(i => i.m_equipped).ToList();
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);
    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);

    private int Room(ItemDrop.ItemData item) =>
        GetEmptySlots() * item.m_shared.m_maxStackSize +
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality)
            .Sum(i => Mathf.Max(0, i.m_shared.m_maxStackSize - i.m_stack));

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData;
        return Room(item) >= (stack < 0 ? item.m_stack : stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? m_inventory.LastOrDefault(i => i.m_shared.m_name == item.m_shared.m_name) : null;
    }

    // Fills the stacks of the same item first, then new slots; what fits in one new slot goes in as it is.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var same in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int take = Mathf.Min(left, same.m_shared.m_maxStackSize - same.m_stack);
            if (take <= 0) continue;
            same.m_stack += take;
            left -= take;
        }
        while (left > 0)
        {
            var stack = left == item.m_stack && left <= item.m_shared.m_maxStackSize ? item : item.Clone();
            stack.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            stack.m_equipped = false;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        m_onChanged?.Invoke();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) item.m_stack--;
        else m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item)
    {
        m_inventory.Remove(item);
        m_onChanged?.Invoke();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        m_onChanged?.Invoke();
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        m_onChanged?.Invoke();
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    // The items are already in m_items when it wakes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var item in m_items.Where(i => i))
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            var drop = item.GetComponent<ItemDrop>();
            if (drop) drop.m_itemData.m_dropPrefab = item;
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    // Items added to m_items since waking are found too.
    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var item) && item) return item;
        item = m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
        if (item) m_itemByHash[hash] = item;
        return item;
    }

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se && se.NameHash() == nameHash);
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum ComfortGroup { None, Fire, Bed, Chair = 4 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "";
    public int m_comfort;
    public ComfortGroup m_comfortGroup;

    private void Awake() => s_allPieces.Add(this);
    private void OnDestroy() => s_allPieces.Remove(this);
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";
    public EffectList m_craftItemEffects = new EffectList();
    public EffectList m_craftItemDoneEffects = new EffectList();

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    // Using a station makes it known to the player.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Only records the station as known to the player; the game's station also opens the
        // crafting window for the player.
        if (hold || !(user is Player player)) return false;
        player.AddKnownStation(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// variant is never read and EffectData has no variant of its own, so every enabled effect is
    /// made; in the game an effect can be kept to one variant.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null) continue;
            var go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale) go.transform.localScale = Vector3.one * scale;
            if (effect.m_attach && baseParent) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    private float m_time;

    private void Update()
    {
        m_time += Time.deltaTime;
        if (m_time < m_timeout) return;
        if (GetComponent<ZNetView>() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

/// <summary>
/// Empty here, so nothing shakes; the game's component shakes the camera of players nearby.
/// </summary>
public class CamShaker : MonoBehaviour
{
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    /// <summary>
    /// Holds only the list; there is no minimum, maximum or chance of drops and nothing rolls the
    /// table, where the game's drop table picks a list of items from it.
    /// </summary>
    public List<DropData> m_drops = new List<DropData>();
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;

    public string GetHoverName() => m_itemPrefab ? Localization.instance.Localize(m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name) : name;
    public string GetHoverText() => GetHoverName() + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Pick");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_itemPrefab == null || !user.GetInventory().CanAddItem(m_itemPrefab, m_amount)) return false;
        user.GetInventory().AddItem(m_itemPrefab, m_amount);
        if (user is Player p) p.AddKnownItem(m_itemPrefab.GetComponent<ItemDrop>().m_itemData);
        // The object is gone for good once picked; the game's pickables can grow back after a
        // respawn time.
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

/// <summary>
/// This class and the three below only hold a drop table and react to neither damage nor
/// destruction, while the game's versions drop the table's items when they break or are destroyed.
/// </summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

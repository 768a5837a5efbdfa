// Stand-in for the game's base pieces: EffectArea, Fireplace, Bed, Chair, Door, Cover, Plant, Beehive, Fermenter, Smelter, CookingStation and MusicVolume; each timer lives in its ZDO and shows in the hover text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Simplified game pieces keep their timers and counts in the piece's ZDO, and only the owner of
/// that ZDO advances them in Update; every other client only reads those values for hover text and
/// interaction. Growth, honey, fermenting and smelting are measured from stored network-time ticks,
/// so the owner can catch up several units in one frame, while fire fuel and cooking advance by
/// frame time instead. Interact takes finished output and UseItem feeds an item in.
/// </summary>
public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4 }

    public Type m_type = Type.None;
    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();
    private Collider m_collider;

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    private void OnDestroy() => s_allAreas.Remove(this);

    public bool IsPointInside(Vector3 point) => m_collider is SphereCollider s
        ? Vector3.Distance(transform.TransformPoint(s.center), point) <= s.radius * transform.lossyScale.x
        : m_collider && m_collider.bounds.Contains(point);

    // How many pieces' player-base areas reach the point.
    public static int GetBaseValue(Vector3 point) =>
        s_allAreas.Count(a => a && a.isActiveAndEnabled && (a.m_type & Type.PlayerBase) != 0 && a.IsPointInside(point));
}

internal static class PieceTime
{
    public static long Now => ZNet.instance ? ZNet.instance.GetTime().Ticks : 0;
    public static double Seconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;
    public static long Ticks(double seconds) => (long)(seconds * TimeSpan.TicksPerSecond);

    public static string Left(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return (t.TotalHours >= 1 ? (int)t.TotalHours + "h " : "") + t.Minutes + "m " + t.Seconds + "s left";
    }

    public static string Progress(double done, double total) => Mathf.FloorToInt((float)(100 * Math.Min(1, done / total))) + "%, " + Left(total - done);
    public static string Use(string what) => "\n[<color=yellow><b>$KEY_Use</b></color>] " + what;
    public static string Name(ItemDrop item) => item ? item.m_itemData.m_shared.m_name : "";
}

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3000f;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview.GetZDO();
        if (zdo != null && zdo.GetFloat(ZDOVars.s_fuel, -1f) < 0f) zdo.Set(ZDOVars.s_fuel, m_startFuel);
    }

    private void Update()
    {
        if (!m_nview.IsValid()) return;
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject && m_enabledObject.activeSelf != IsBurning()) m_enabledObject.SetActive(IsBurning());
    }

    public float GetFuel() => m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
    public bool IsBurning() => GetFuel() > 0f;
    public void SetFuel(float fuel) => m_nview.GetZDO()?.Set(ZDOVars.s_fuel, Mathf.Clamp(fuel, 0f, m_maxFuel));

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( $hud_fuel {Mathf.CeilToInt(GetFuel())}/{m_maxFuel} )" +
        PieceTime.Use("Add " + PieceTime.Name(m_fuelItem)));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var fuel = m_fuelItem ? user.GetInventory().GetItem(m_fuelItem.m_itemData.m_shared.m_name) : null;
        return !hold && fuel != null && UseItem(user, fuel);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_fuelItem == null || item.m_shared.m_name != m_fuelItem.m_itemData.m_shared.m_name || GetFuel() > m_maxFuel - 1f) return false;
        user.GetInventory().RemoveOneItem(item);
        SetFuel(GetFuel() + 1f);
        return true;
    }
}

public class Bed : MonoBehaviour, Hoverable, Interactable
{
    public static readonly List<Bed> s_allBeds = new List<Bed>();
    public Transform m_spawnPoint;

    private void Awake() => s_allBeds.Add(this);
    private void OnDestroy() => s_allBeds.Remove(this);

    public string GetHoverName() => Localization.instance.Localize("$piece_bed");
    public string GetHoverText() => Localization.instance.Localize("$piece_bed" + PieceTime.Use("$piece_sleep"));
    // Sleeping here: he wakes here after a death, and rested.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Sleeping here only shows the message and adds the rested effect, with no spawn point
        // stored and no check for fire, roof or enemies, unlike the game's bed, which makes those
        // checks before the player may sleep.
        if (hold) return false;
        user.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
        user.GetSEMan().AddStatusEffect(SEMan.s_statusEffectRested, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// A portal: it takes a player to the other one with the same tag, unless he carries what may not go through.
public class TeleportWorld : MonoBehaviour, Hoverable, Interactable
{
    public string m_tag = "home";

    public string GetHoverName() => Localization.instance.Localize("$piece_portal");
    public string GetHoverText() => Localization.instance.Localize($"$piece_portal \"{m_tag}\"" + PieceTime.Use("Travel"));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (!user.IsTeleportable())
        {
            user.Message(MessageHud.MessageType.Center, "$msg_teleportblocked");
            return true;
        }
        // The destination is any other portal in the scene with the same tag, and the player is
        // moved at once, unlike the game, where a pair of portals is linked through network data
        // and the player teleports through a loading step.
        var other = FindObjectsOfType<TeleportWorld>().FirstOrDefault(t => t != this && t.m_tag == m_tag);
        if (other == null) return false;
        user.transform.position = other.transform.position + other.transform.forward * 1.5f;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Chair : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_chair";
    public bool m_inShip;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + PieceTime.Use("$piece_sit"));
    /// <summary>
    /// Sitting does nothing in this stub, unlike the game's chair, which attaches the player at its
    /// attach point.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

// Closed at state 0, open to either side at 1 or -1; an open door's leaf is out of the way.
public class Door : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_door";
    public ItemDrop m_keyItem;
    public GameObject m_doorObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO() != null) m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    private void Update()
    {
        if (!m_nview.IsValid() || m_doorObject == null) return;
        var state = m_nview.GetZDO().GetInt(ZDOVars.s_state);
        m_doorObject.transform.localRotation = Quaternion.Euler(0f, state * 90f, 0f);
        foreach (var c in m_doorObject.GetComponentsInChildren<Collider>()) c.enabled = state == 0;
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize(m_name + PieceTime.Use(m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0 ? "$piece_door_close" : "$piece_door_open"));

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_keyItem && user.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_doorlocked");
            return true;
        }
        m_nview.InvokeRPC("UseDoor", Vector3.Dot(transform.forward, user.transform.position - transform.position) < 0f);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public static class Cover
{
    private static Vector3[] s_rays;

    // Rays all round and overhead: the share that meet something, and whether the one straight up does.
    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float offset = 0.5f)
    {
        if (s_rays == null)
        {
            var rays = new List<Vector3>();
            foreach (var pitch in new[] { 0f, 30f, 60f })
                for (int yaw = 0; yaw < 360; yaw += 30) rays.Add(Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward);
            rays.Add(Vector3.up);
            s_rays = rays.ToArray();
        }
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        int hits = s_rays.Count(d => Physics.Raycast(startPos + d * offset, d, 30f, mask, QueryTriggerInteraction.Ignore));
        coverPercentage = hits / (float)s_rays.Length;
        underRoof = Physics.Raycast(startPos + Vector3.up * offset, Vector3.up, 30f, mask, QueryTriggerInteraction.Ignore);
    }
}

public class Plant : MonoBehaviour, Hoverable
{
    public string m_name = "";
    public float m_growTime = 4000f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var zdo = m_nview.GetZDO();
        if (zdo != null && zdo.GetLong(ZDOVars.s_plantTime) == 0) zdo.Set(ZDOVars.s_plantTime, PieceTime.Now);
    }

    public double TimeSincePlanted() => PieceTime.Seconds(PieceTime.Now - m_nview.GetZDO().GetLong(ZDOVars.s_plantTime, PieceTime.Now));

    // Grown: the crop takes the seedling's place.
    private void Update()
    {
        // Growth here depends only on time and always gives the first grown prefab, unlike the
        // game's plant, which also checks biome, roof and room to grow and picks one of its grown
        // prefabs at random.
        if (!m_nview.IsOwner() || TimeSincePlanted() < m_growTime) return;
        if (m_grownPrefabs.Length > 0 && m_grownPrefabs[0]) Instantiate(m_grownPrefabs[0], transform.position, transform.rotation);
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public string GetHoverText() => Localization.instance.Localize($"{m_name} ( $piece_plant_healthy, $piece_plant_growing {(m_nview.IsValid() ? PieceTime.Progress(TimeSincePlanted(), m_growTime) : "")} )");
}

public class Beehive : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "$piece_beehive";
    public float m_secPerUnit = 1200f;
    public int m_maxHoney = 4;
    public ItemDrop m_honeyItem;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // A unit of honey for each m_secPerUnit since the last, until full.
    private void Update()
    {
        // Honey comes with time alone in this stub, unlike the game's hive, which also checks its
        // biome and cover before it produces.
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        long now = PieceTime.Now, last = zdo.GetLong(ZDOVars.s_lastTime);
        int level = zdo.GetInt(ZDOVars.s_level);
        if (last == 0 || level >= m_maxHoney) { zdo.Set(ZDOVars.s_lastTime, now); return; }
        long unit = PieceTime.Ticks(m_secPerUnit);
        while (now - last >= unit && level < m_maxHoney) { level++; last += unit; }
        zdo.Set(ZDOVars.s_level, level);
        zdo.Set(ZDOVars.s_lastTime, last);
    }

    public int GetHoneyLevel() => m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return GetHoverName();
        double since = PieceTime.Seconds(PieceTime.Now - m_nview.GetZDO().GetLong(ZDOVars.s_lastTime, PieceTime.Now));
        var next = GetHoneyLevel() >= m_maxHoney ? "full" : "next " + PieceTime.Progress(since, m_secPerUnit);
        return Localization.instance.Localize($"{m_name} ( $piece_beehive_honey {GetHoneyLevel()}/{m_maxHoney}, {next} )" + PieceTime.Use("Extract"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        int level = GetHoneyLevel();
        if (hold || level == 0 || m_honeyItem == null) return false;
        user.GetInventory().AddItem(m_honeyItem.gameObject, level);
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Fermenter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public int m_producedItems = 6;
    }

    public string m_name = "$piece_fermenter";
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public string GetContent() => m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_content) : "";
    private ItemConversion Conversion(string from) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == from);
    public double Fermented() => PieceTime.Seconds(PieceTime.Now - m_nview.GetZDO().GetLong(ZDOVars.s_startTime, PieceTime.Now));

    // Filled: the start time is set, and the time since tells the progress. Empty has none.
    public bool AddItem(string prefab)
    {
        // Filling and fermenting need no cover in this stub, unlike the game's fermenter, which
        // does not ferment while exposed.
        if (GetContent() != "" || Conversion(prefab) == null) return false;
        m_nview.GetZDO().Set(ZDOVars.s_content, prefab);
        m_nview.GetZDO().Set(ZDOVars.s_startTime, PieceTime.Now);
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        var content = GetContent();
        var conversion = Conversion(content);
        if (conversion == null) return Localization.instance.Localize($"{m_name} ( $hud_empty )" + PieceTime.Use("Add"));
        if (Fermented() >= m_fermentationDuration) return Localization.instance.Localize($"{m_name} ( {PieceTime.Name(conversion.m_to)}, $hud_ready )" + PieceTime.Use("Tap"));
        return Localization.instance.Localize($"{m_name} ( {PieceTime.Name(conversion.m_from)}, $piece_fermenter_fermenting {PieceTime.Progress(Fermented(), m_fermentationDuration)} )");
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var conversion = Conversion(GetContent());
        if (hold || conversion == null || Fermented() < m_fermentationDuration) return false;
        user.GetInventory().AddItem(conversion.m_to.gameObject, conversion.m_producedItems);
        m_nview.GetZDO().Set(ZDOVars.s_content, "");
        m_nview.GetZDO().Set(ZDOVars.s_startTime, 0L);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (!AddItem(prefab)) return false;
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

public class Smelter : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_smelter";
    public float m_secPerProduct = 300f;
    public int m_maxOre = 10;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // One bar for each m_secPerProduct since the start time while ore waits; idle, the clock waits too.
    private void Update()
    {
        // Smelting uses no fuel in this stub, unlike the game's smelter, which must also burn fuel
        // for each product.
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        long now = PieceTime.Now, start = zdo.GetLong(ZDOVars.s_startTime);
        int queued = zdo.GetInt(ZDOVars.s_queued), bars = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (queued <= 0 || start == 0) { zdo.Set(ZDOVars.s_startTime, now); return; }
        long each = PieceTime.Ticks(m_secPerProduct);
        while (now - start >= each && queued > 0) { queued--; bars++; start += each; }
        zdo.Set(ZDOVars.s_queued, queued);
        zdo.Set(ZDOVars.s_spawnAmount, bars);
        zdo.Set(ZDOVars.s_startTime, queued > 0 ? start : now);
    }

    public bool AddOre(string prefab, int count = 1)
    {
        var zdo = m_nview.GetZDO();
        var had = zdo.GetString(ZDOVars.s_content);
        if (m_conversion.All(c => !c.m_from || c.m_from.name != prefab) || had != "" && had != prefab && zdo.GetInt(ZDOVars.s_queued) > 0) return false;
        if (zdo.GetInt(ZDOVars.s_queued) + count > m_maxOre) return false;
        zdo.Set(ZDOVars.s_content, prefab);
        zdo.Set(ZDOVars.s_queued, zdo.GetInt(ZDOVars.s_queued) + count);
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return GetHoverName();
        var zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued), bars = zdo.GetInt(ZDOVars.s_spawnAmount);
        var ore = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == zdo.GetString(ZDOVars.s_content));
        var working = queued > 0 ? $"{PieceTime.Name(ore?.m_from)} {queued} queued, next bar {PieceTime.Progress(PieceTime.Seconds(PieceTime.Now - zdo.GetLong(ZDOVars.s_startTime, PieceTime.Now)), m_secPerProduct)}" : "$hud_empty";
        return Localization.instance.Localize($"{m_name} ( {working}; $piece_smelter_bars: {bars} )" + PieceTime.Use("Take the bars"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var zdo = m_nview.GetZDO();
        var ore = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == zdo.GetString(ZDOVars.s_content));
        int bars = zdo.GetInt(ZDOVars.s_spawnAmount);
        if (hold || bars == 0 || ore == null) return false;
        user.GetInventory().AddItem(ore.m_to.gameObject, bars);
        zdo.Set(ZDOVars.s_spawnAmount, 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (item.m_dropPrefab == null || !AddOre(item.m_dropPrefab.name)) return false;
        user.GetInventory().RemoveOneItem(item);
        return true;
    }
}

// Each slot holds an item name ("slot"+i, a string) and how long it has cooked ("slot"+i, a float).
public class CookingStation : MonoBehaviour, Hoverable, Interactable
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public string m_name = "$piece_cookingstation";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private ItemConversion Conversion(string from) => m_conversion.FirstOrDefault(c => c.m_from && c.m_from.name == from);

    private void Update()
    {
        // Food here never overcooks and needs no fire, unlike the game's cooking station, which
        // cooks only over a fire and turns food left on too long into a burnt item.
        if (!m_nview.IsOwner()) return;
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            var conversion = Conversion(zdo.GetString("slot" + i));
            if (conversion == null) continue;
            float cooked = zdo.GetFloat("slot" + i) + Time.deltaTime;
            if (cooked < conversion.m_cookTime) { zdo.Set("slot" + i, cooked); continue; }
            zdo.Set("slot" + i, conversion.m_to.name);
            zdo.Set("slot" + i, 0f);
        }
    }

    public bool SetSlot(int slot, string prefab)
    {
        if (slot < 0 || slot >= m_slots.Length || m_nview.GetZDO().GetString("slot" + slot) != "") return false;
        m_nview.GetZDO().Set("slot" + slot, prefab);
        m_nview.GetZDO().Set("slot" + slot, 0f);
        return true;
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);

    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return GetHoverName();
        var zdo = m_nview.GetZDO();
        var slots = new List<string>();
        for (int i = 0; i < m_slots.Length; i++)
        {
            var item = zdo.GetString("slot" + i);
            var conversion = Conversion(item);
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>() : null;
            slots.Add(item == "" ? "$hud_empty" : conversion != null
                ? $"{PieceTime.Name(conversion.m_from)} $piece_cooking {PieceTime.Progress(zdo.GetFloat("slot" + i), conversion.m_cookTime)}"
                : $"{(prefab ? PieceTime.Name(prefab) : item)} $piece_cooked");
        }
        return Localization.instance.Localize($"{m_name} ( {string.Join("; ", slots)} )" + PieceTime.Use("Take"));
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        var zdo = m_nview.GetZDO();
        for (int i = 0; i < m_slots.Length; i++)
        {
            var item = zdo.GetString("slot" + i);
            var prefab = item == "" || Conversion(item) != null ? null : ObjectDB.instance.GetItemPrefab(item);
            if (hold || prefab == null) continue;
            user.GetInventory().AddItem(prefab, 1);
            zdo.Set("slot" + i, "");
            return true;
        }
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        if (Conversion(prefab) == null) return false;
        for (int i = 0; i < m_slots.Length; i++)
            if (SetSlot(i, prefab)) { user.GetInventory().RemoveOneItem(item); return true; }
        return false;
    }
}

// Music that swells near a place; the music's volume at the local player comes out of all of them.
public class MusicVolume : MonoBehaviour
{
    private static readonly List<MusicVolume> s_volumes = new List<MusicVolume>();
    public float m_radius = 20f;
    public float m_fadeRange = 10f;
    public float m_volume = 1f;

    private void Awake() => s_volumes.Add(this);
    private void OnDestroy() => s_volumes.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float UpdateProximityVolumes()
    {
        var player = Player.m_localPlayer;
        float volume = 1f;
        if (player == null) return volume;
        foreach (var v in s_volumes.Where(v => v && v.isActiveAndEnabled))
        {
            float d = Vector3.Distance(v.transform.position, player.transform.position);
            volume = Mathf.Max(volume, v.m_volume * Mathf.Clamp01(1f - (d - v.m_radius) / v.m_fadeRange));
        }
        return volume;
    }
}

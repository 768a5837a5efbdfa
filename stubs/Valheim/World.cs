// Stand-in for the game's world systems: ZoneSystem (global keys, heights from the physics, water, vegetation, locations), Heightmap's biomes, SpawnSystem, RandEventSystem's raids, Tutorial's ravens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Heightmap holds only the Biome flags in this stub, with none of the game's terrain heights.
/// Heights here come from physics raycasts in ZoneSystem.
/// </summary>
public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "";
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName = "";
        public Heightmap.Biome m_biome;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    // Global keys by lower-case name, each with its value ("" for a plain key).
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private static (string name, string value) Split(string key)
    {
        key = key.Trim().ToLowerInvariant();
        int space = key.IndexOf(' ');
        return space < 0 ? (key, "") : (key.Substring(0, space), key.Substring(space + 1).Trim());
    }

    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(Split(name).name);
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(Split(name).name, out value);
    public void SetGlobalKey(string name) { var (key, value) = Split(name); m_globalKeys[key] = value; }
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(Split(name).name);
    public List<string> GetGlobalKeys() => m_globalKeys.Select(k => k.Value == "" ? k.Key : k.Key + " " + k.Value).ToList();

    public void AddLocation(string prefabName, Vector3 position, Heightmap.Biome biome)
    {
        var location = m_locations.FirstOrDefault(l => l.m_prefabName == prefabName);
        if (location == null) m_locations.Add(location = new ZoneLocation { m_prefabName = prefabName, m_biome = biome });
        var zone = new Vector2i(Mathf.FloorToInt(position.x / 64f), Mathf.FloorToInt(position.z / 64f));
        while (m_locationInstances.ContainsKey(zone)) zone.y += 1000;
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = position, m_placed = true };
    }

    private static int SolidMask => LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    // The terrain under the point, found by a ray from far above.
    public float GetGroundHeight(Vector3 p) => GetGroundHeight(p, out var height) ? height : m_waterLevel;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        if (!Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out var hit, 20000f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;
        height = hit.point.y;
        return true;
    }

    // The top of whatever is solid there, from heightMargin above the point down.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = p.y;
        if (!Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out var hit, heightMargin * 2f + 1000f, SolidMask, QueryTriggerInteraction.Ignore)) return false;
        height = hit.point.y;
        return true;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
        public string m_requiredPersistentEvent = "";
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
    private static readonly List<SpawnSystem> m_instances = new List<SpawnSystem>();

    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

[Serializable]
public class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true;
    public bool m_random = true;
    public float m_duration = 60f;
    public List<string> m_requiredGlobalKeys = new List<string>();
    public List<string> m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "";
    public string m_endMessage = "";
    public Vector3 m_pos;
    public float m_time;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

// Raids: every m_eventIntervalMin minutes, on m_eventChance percent, a raid at the base of a player whose base value is 3 or more.
public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public float m_eventIntervalMin = 46f;
    public float m_eventChance = 20f;
    public float m_randomEventRange = 200f;
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private float m_eventTimer;
    private RandomEvent m_activeEvent;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (m_activeEvent != null && (m_activeEvent.m_time += Time.deltaTime) > m_activeEvent.m_duration) SetRandomEvent(null, Vector3.zero);
        m_eventTimer += Time.deltaTime;
        if (m_eventTimer < m_eventIntervalMin * 60f) return;
        m_eventTimer = 0f;
        if (UnityEngine.Random.Range(0f, 100f) <= m_eventChance) StartRandomEvent();
    }

    // The timer's pick: a base and a raid the world's keys allow. False when nobody is at a base.
    public bool StartRandomEvent()
    {
        var bases = Player.GetAllPlayers().Where(p => p && p.GetBaseValue() >= 3).ToList();
        var keys = ZoneSystem.instance;
        var events = m_events.Where(e => e.m_enabled && e.m_random &&
            e.m_requiredGlobalKeys.All(k => keys && keys.GetGlobalKey(k)) && !e.m_notRequiredGlobalKeys.Any(k => keys && keys.GetGlobalKey(k))).ToList();
        if (bases.Count == 0 || events.Count == 0) return false;
        var at = bases[UnityEngine.Random.Range(0, bases.Count)].transform.position;
        SetRandomEvent(events[UnityEngine.Random.Range(0, events.Count)], at);
        return true;
    }

    // A raid starts at pos, or with null the raid going on ends.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (m_activeEvent != null)
        {
            Player.MessageAllInRange(m_activeEvent.m_pos, m_randomEventRange, MessageHud.MessageType.Center, m_activeEvent.m_endMessage);
            m_activeEvent = null;
        }
        if (ev == null) return;
        m_activeEvent = ev.Clone();
        m_activeEvent.m_pos = pos;
        m_activeEvent.m_time = 0f;
        Player.MessageAllInRange(pos, m_randomEventRange, MessageHud.MessageType.Center, ev.m_startMessage);
    }
}

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>
/// Raven only holds fields in this stub and does nothing, unlike the game's raven, which appears
/// and speaks its tutorial text.
/// </summary>
public class Raven : MonoBehaviour
{
    public bool m_isMunin;
    public GameObject m_exclamation;
    public GameObject m_visual;
}

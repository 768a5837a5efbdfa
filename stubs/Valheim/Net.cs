// Stand-in for the game's network layer on one machine: ZNet, ZDO, ZNetView, ZRoutedRpc, ZPackage, ZNetScene and the sync components.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set before the object wakes: a server, or a client of one.
    public bool m_isServer = true;
    private long m_uid;
    private float m_startedAt;
    // World time at start, in seconds: a morning of the world's third day.
    public double m_netTimeStart = 2 * 1800 + 400;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_uid = ((long)UnityEngine.Random.Range(1, int.MaxValue) << 16) + UnityEngine.Random.Range(1, 65535);
        m_startedAt = Time.time;
        new ZRoutedRpc(m_isServer).SetUID(m_uid);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public double GetTimeSeconds() => m_netTimeStart + (Time.time - m_startedAt);
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddTicks((long)(GetTimeSeconds() * TimeSpan.TicksPerSecond));
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 397);
    public override string ToString() => UserID + ":" + ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// A networked object's data: values kept by the stable hash of their name, one table per type.
public class ZDO
{
    private static uint s_next;
    public ZDOID m_uid;
    public int m_prefab;
    public bool m_persistent;
    public bool m_destroyed;
    private long m_owner;
    private Vector3 m_position;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public ZDO(long owner, int prefab)
    {
        m_uid = new ZDOID(owner, ++s_next);
        m_owner = owner;
        m_prefab = prefab;
    }

    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public bool IsOwner() => ZNet.instance != null && m_owner == ZNet.instance.GetUID();
    public void SetPosition(Vector3 pos) => m_position = pos;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(int hash, Vector3 value) => m_vec3[hash] = value;
    public void Set(int hash, Quaternion value) => m_quats[hash] = value;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(int hash, bool value) => m_ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_strings[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3.TryGetValue(hash, out var v) ? v : defaultValue;
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
}

// The names of the game's ZDO values.
public static class ZDOVars
{
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_huntPlayer = "huntplayer".GetStableHashCode();
}

// A byte buffer that RPC arguments travel in.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ulong data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(double data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(byte[] array) { m_writer.Write(array.Length); m_writer.Write(array); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector3 v3) { m_writer.Write(v3.x); m_writer.Write(v3.y); m_writer.Write(v3.z); }
    public void Write(Quaternion q) { m_writer.Write(q.x); m_writer.Write(q.y); m_writer.Write(q.z); m_writer.Write(q.w); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ulong ReadULong() => m_reader.ReadUInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());

    // An RPC argument by its type, as the game's RPCs carry them.
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case ulong v: Write(v); break;
            case float v: Write(v); break;
            case double v: Write(v); break;
            case bool v: Write(v); break;
            case byte v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v); break;
            case Vector3 v: Write(v); break;
            case Quaternion v: Write(v); break;
            case ZDOID v: Write(v); break;
            case HitData v: v.Serialize(this); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            default: throw new ArgumentException("An RPC can't carry " + (o?.GetType().Name ?? "null"));
        }
    }

    internal object ReadObject(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(ulong)) return ReadULong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(byte)) return ReadByte();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(HitData)) return HitData.Deserialize(this);
        if (t.IsEnum) return Enum.ToObject(t, ReadInt());
        throw new ArgumentException("An RPC can't carry " + t.Name);
    }
}

// A registered RPC handler: its arguments are read back from the package by their types.
public class RoutedMethod
{
    private readonly Delegate m_action;
    private readonly Type[] m_types;

    public RoutedMethod(Delegate action)
    {
        m_action = action;
        m_types = action.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
    }

    public void Invoke(long sender, ZPackage pkg)
    {
        var args = new object[m_types.Length + 1];
        args[0] = sender;
        for (int i = 0; i < m_types.Length; i++) args[i + 1] = pkg.ReadObject(m_types[i]);
        try { m_action.DynamicInvoke(args); }
        catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    internal static ZPackage Pack(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (var p in parameters ?? new object[0]) pkg.WriteObject(p);
        return pkg;
    }
}

// Routed RPCs by the stable hash of their name. This machine is the only peer: a call to everybody,
// to the server (when it is one) or to its own id is handled here, each handler with a fresh package.
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    private long m_id;
    private readonly bool m_server;
    private readonly Dictionary<int, RoutedMethod> m_functions = new Dictionary<int, RoutedMethod>();
    // What was sent, in order: target, method and arguments.
    public readonly List<(long target, string method, object[] parameters)> m_sent = new List<(long, string, object[])>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;
    /// <summary>
    /// A client here gets -1, so the overload without a target records the call in m_sent and
    /// handles it nowhere; in the game that call reaches the server peer.
    /// </summary>
    public long GetServerPeerID() => m_server ? m_id : -1;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, parameters));
        var data = RoutedMethod.Pack(parameters).GetArray();
        // A call to any other peer ends here, recorded in m_sent but sent nowhere, where the game
        // passes it over the network to that peer.
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var method)) method.Invoke(m_id, new ZPackage(data));
    }
}

// A networked object: a ZDO for every live one unless m_forceDisableInit, and its own RPCs.
public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;
    private bool m_awake;
    private Dictionary<int, RoutedMethod> m_functions;

    private void Awake()
    {
        if (m_awake) return;
        m_awake = true;
        m_functions ??= new Dictionary<int, RoutedMethod>();
        if (m_forceDisableInit || ZNetScene.instance == null || ZNet.instance == null) return;
        // Every ZDO is made with this machine as its owner, so IsOwner holds for all of them; in
        // the game a ZDO can belong to another peer.
        m_zdo = new ZDO(ZNet.instance.GetUID(), GetPrefabName().GetStableHashCode()) { m_persistent = m_persistent };
        m_zdo.SetPosition(transform.position);
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public string GetPrefabName() => name.Replace("(Clone)", "").Trim();

    // Components that wake before this one still find their ZDO.
    public ZDO GetZDO()
    {
        if (!m_awake && gameObject.activeInHierarchy) Awake();
        return m_zdo;
    }

    public bool IsValid() => GetZDO() != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    private void Add(string name, Delegate f) => (m_functions ??= new Dictionary<int, RoutedMethod>())[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);

    // To the owner, which is this machine.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo?.GetOwner() ?? 0, method, parameters);

    /// <summary>
    /// targetID is never read: the handler always runs here with this machine as sender, where the
    /// game sends the call to the target peer, which need not be this one.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || m_functions == null) return;
        var data = RoutedMethod.Pack(parameters).GetArray();
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f.Invoke(ZNet.instance.GetUID(), new ZPackage(data));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
            if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) && p ? p : null;
    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        foreach (var pair in m_instances)
            if (pair.Key.m_uid == id && pair.Value) return pair.Value.gameObject;
        return null;
    }

    // Gone from the network and the world.
    public void Destroy(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            view.GetZDO().m_destroyed = true;
            m_instances.Remove(view.GetZDO());
        }
        if (go) UnityEngine.Object.Destroy(go);
    }
}

/// <summary>
/// Only the two flags; nothing is written to the ZDO or read back, unlike the game's component,
/// which keeps position and rotation in step across peers.
/// </summary>
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

// Animation parameters passed on to the animator below.
public class ZSyncAnimation : MonoBehaviour
{
    private Animator Animator => GetComponentInChildren<Animator>(true);
    /// <summary>
    /// The trigger is set on the local animator only; the game's component also passes it on to the
    /// other peers.
    /// </summary>
    public void SetTrigger(string name) { if (Animator) Animator.SetTrigger(name); }
}

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace HeaveHo.Shared;

/// <summary>
/// Settings the server decides. Each is bound in the player's own config file; while he is
/// connected to a server the server's values apply, and his file keeps his own. Texts (a whole
/// file, say) are synced the same way. The server sends all of them in one package: when a
/// client asks, and again whenever one of its values or texts changes.
/// </summary>
internal sealed class ServerSettings : IDisposable
{
    private sealed class Text
    {
        public Func<string> Own;
        public Action<string> Use;
        /// <summary>The server's text; null while the own one applies.</summary>
        public string Server;
    }

    private readonly ConfigFile _config;
    private readonly ManualLogSource _log;
    private readonly string _send, _ask;
    private readonly List<ConfigEntryBase> _entries = new();
    private readonly Dictionary<string, Text> _texts = new();
    /// <summary>The player's own values, kept aside while the server's apply.</summary>
    private Dictionary<ConfigEntryBase, string> _own;
    /// <summary>Whether his file is saved on each change; held off while the server's values apply.</summary>
    private bool _saveOwn;
    private ZRoutedRpc _registeredOn;
    private bool _asked;

    public ServerSettings(string id, ConfigFile config, ManualLogSource log)
    {
        _config = config;
        _log = log;
        // The routed RPCs are named after the id, so two plugins never share them.
        _send = id + "_ServerSettings";
        _ask = id + "_AskServerSettings";
        _config.SettingChanged += OnSettingChanged;
    }

    private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

    public ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase acceptable = null)
    {
        var entry = _config.Bind(section, key, value, new ConfigDescription(description, acceptable));
        _entries.Add(entry);
        return entry;
    }

    /// <summary>A synced text: its own, read by own, until a server sends its own; use takes whichever applies.</summary>
    public void AddText(string name, Func<string> own, Action<string> use)
    {
        _texts[name] = new Text { Own = own, Use = use };
        use(own());
    }

    public bool TextFromServer(string name) => _texts.TryGetValue(name, out var text) && text.Server != null;

    /// <summary>The own text changed: it is read again and used, and sent to the clients, unless a server's applies.</summary>
    public void TextChanged(string name)
    {
        if (!_texts.TryGetValue(name, out var text) || text.Server != null) return;
        text.Use(text.Own());
        if (IsServer && _registeredOn != null) SendAll(ZRoutedRpc.Everybody);
    }

    /// <summary>Each frame: registers on a new network, and a client asks the server for its values once.</summary>
    public void Update()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc != _registeredOn)
        {
            // A network gone, or a new one: the own values apply until a server sends its own.
            PutOwnBack();
            _registeredOn = rpc;
            _asked = false;
            if (rpc == null) return;
            rpc.Register<ZPackage>(_send, OnServerValues);
            rpc.Register<ZPackage>(_ask, OnAsked);
        }
        if (rpc == null || _asked || ZNet.instance == null || ZNet.instance.IsServer()) return;
        _asked = true;
        rpc.InvokeRoutedRPC(_ask, new ZPackage());
    }

    public void Dispose()
    {
        _config.SettingChanged -= OnSettingChanged;
        // Handlers are taken out of the network's table by the stable hash of their names.
        if (_registeredOn != null && AccessTools.Field(typeof(ZRoutedRpc), "m_functions")?.GetValue(_registeredOn) is System.Collections.IDictionary functions)
            foreach (var name in new[] { _send, _ask }) functions.Remove(name.GetStableHashCode());
        _registeredOn = null;
        PutOwnBack();
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs args)
    {
        // A server's own change reaches its clients; a client's values are never sent.
        if (IsServer && _registeredOn != null && _entries.Contains(args.ChangedSetting)) SendAll(ZRoutedRpc.Everybody);
    }

    private void OnAsked(long sender, ZPackage _)
    {
        if (IsServer) SendAll(sender);
    }

    private void SendAll(long target)
    {
        var pkg = new ZPackage();
        pkg.Write(_entries.Count);
        foreach (var entry in _entries)
        {
            pkg.Write(entry.Definition.Section);
            pkg.Write(entry.Definition.Key);
            pkg.Write(entry.GetSerializedValue());
        }
        pkg.Write(_texts.Count);
        foreach (var text in _texts)
        {
            pkg.Write(text.Key);
            pkg.Write(text.Value.Own());
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(target, _send, pkg);
    }

    private void OnServerValues(long sender, ZPackage pkg)
    {
        // A server hears its own package too, and keeps its own values.
        if (IsServer) return;
        if (_own == null)
        {
            _own = _entries.ToDictionary(e => e, e => e.GetSerializedValue());
            _saveOwn = _config.SaveOnConfigSet;
            _config.SaveOnConfigSet = false;
            _log.LogInfo("Connected to a server: its settings apply");
        }
        Quietly(() =>
        {
            for (var n = pkg.ReadInt(); n > 0; n--)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key)?.SetSerializedValue(value);
            }
        });
        for (var n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString(), value = pkg.ReadString();
            if (!_texts.TryGetValue(name, out var text)) continue;
            text.Server = value;
            text.Use(value);
        }
    }

    private void PutOwnBack()
    {
        if (_own != null)
        {
            var own = _own;
            _own = null;
            Quietly(() => { foreach (var pair in own) pair.Key.SetSerializedValue(pair.Value); });
            // His own values, with any change he made to a local setting meanwhile.
            _config.SaveOnConfigSet = _saveOwn;
            if (_saveOwn) _config.Save();
            _log.LogInfo("Off the server: your own settings apply again");
        }
        foreach (var text in _texts.Values.Where(t => t.Server != null))
        {
            text.Server = null;
            text.Use(text.Own());
        }
    }

    /// <summary>Sets values without saving them, so the player's file keeps his own.</summary>
    private void Quietly(Action set)
    {
        var save = _config.SaveOnConfigSet;
        _config.SaveOnConfigSet = false;
        try { set(); }
        finally { _config.SaveOnConfigSet = save; }
    }
}

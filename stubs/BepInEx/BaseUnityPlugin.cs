// Stand-in for BepInEx's plugin base: BepInPlugin, PluginInfo and BaseUnityPlugin with its Config and Logger.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : null;
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        /// <summary>
        /// This stub builds Info on first use and throws only then if BepInPlugin is missing.
        /// BepInEx builds Info, Config and Logger in the plugin's constructor.
        /// </summary>
        public PluginInfo Info => _info ??= new PluginInfo
        {
            Metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException(GetType() + " has no BepInPlugin attribute"),
            Instance = this,
            Location = GetType().Assembly.Location,
        };

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);

        protected ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}

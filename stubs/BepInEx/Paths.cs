// Stand-in for BepInEx's Paths: the game folder and the BepInEx folders under it, made when missing.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string _root;

        public static string GameRootPath
        {
            get
            {
                if (_root == null) SetGameRoot(Directory.GetCurrentDirectory());
                return _root;
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        // Stand-in only: the host points the game folder here before loading plugins.
        public static void SetGameRoot(string folder)
        {
            _root = Path.GetFullPath(folder);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(CachePath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

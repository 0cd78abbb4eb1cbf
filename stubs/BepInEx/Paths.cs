// Stand-in for BepInEx 5's folder table (BepInEx.Paths). Every path is settable by the host; an
// unset path is derived from BepInExRootPath, which defaults to <working directory>/BepInEx.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string s_rootPath;
        private static string s_configPath;
        private static string s_pluginPath;

        public static string BepInExRootPath
        {
            get => s_rootPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => s_rootPath = value;
        }

        public static string ConfigPath
        {
            get => s_configPath ?? Path.Combine(BepInExRootPath, "config");
            set => s_configPath = value;
        }

        public static string PluginPath
        {
            get => s_pluginPath ?? Path.Combine(BepInExRootPath, "plugins");
            set => s_pluginPath = value;
        }
    }
}

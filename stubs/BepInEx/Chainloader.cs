// Stand-in for BepInEx 5's plugin loader (BepInEx.Bootstrap.Chainloader, BepInEx.PluginInfo): only
// the table of loaded plugins, which the host fills (e.g. with Jotunn's GUID to mark it loaded).
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }

        public override string ToString() => Metadata == null ? "(unknown plugin)" : $"{Metadata.Name} {Metadata.Version}";
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID. The host adds and removes entries.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Host helper: lists a plugin that has no real instance, e.g. a soft dependency.</summary>
        public static PluginInfo RegisterPlugin(string guid, string name = null, string version = "1.0.0")
        {
            var info = new PluginInfo(new BepInPlugin(guid, name ?? guid, version));
            PluginInfos[guid] = info;
            return info;
        }
    }
}

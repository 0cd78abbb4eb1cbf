// Stand-in for BepInEx 5's plugin base class (BepInEx.BaseUnityPlugin): on construction it reads the
// subclass's [BepInPlugin] and creates its Logger and its Config file under Paths.ConfigPath.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), false);
            if (metadata == null)
            {
                throw new InvalidOperationException($"Plugin type {GetType().FullName} has no [BepInPlugin] attribute.");
            }

            Info = new PluginInfo(metadata);
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true, metadata);
        }

        /// <summary>This plugin's entry for Chainloader.PluginInfos (the host decides whether to list it).</summary>
        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}

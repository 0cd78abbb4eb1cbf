// Stand-in for Jotunn (the Valheim modding library): its plugin GUID and the configuration
// synchronisation event, which the host raises after it has applied server values to the settings.
using System;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
        }
    }

    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>
        /// Host API: call after the synced setting values have been applied (e.g. by setting
        /// ConfigEntry.Value), as a server sync would, to notify the subscribers.
        /// </summary>
        public static void RaiseConfigurationSynchronized(bool initial = false)
        {
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs(initial));
        }
    }
}

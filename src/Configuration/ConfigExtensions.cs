using BepInEx.Configuration;

namespace VikingClimate.Configuration
{
    /// <summary>
    /// Extension methods for BepInEx ConfigFile to streamline config binding.
    /// </summary>
    internal static class ConfigExtensions
    {
        /// <summary>
        /// Bind a config entry with automatic ConfigurationManager attributes
        /// for synchronized multiplayer visibility. Defaults to IsAdminOnly = true,
        /// meaning only server hosts can modify this config value and it's synced across all players.
        /// </summary>
        /// <typeparam name="T">The type of the configuration value.</typeparam>
        /// <param name="config">The configuration file instance.</param>
        /// <param name="section">The configuration section (e.g., "01 - General").</param>
        /// <param name="key">The unique configuration key.</param>
        /// <param name="defaultValue">The default fallback value.</param>
        /// <param name="description">A short description of what this option does.</param>
        /// <param name="order">Order priority in the configuration UI. Defaults to 0.</param>
        /// <param name="acceptableValues">Optional acceptable values constraint.</param>
        /// <param name="isAdminOnly">If true, marked read-only for clients and synced from server. Defaults to true.</param>
        /// <returns>The bound ConfigEntry.</returns>
        public static ConfigEntry<T> BindSynced<T>(this ConfigFile config, string section, string key, T defaultValue, string description, int order = 0, AcceptableValueBase acceptableValues = null, bool isAdminOnly = true)
        {
            // Only IsAdminOnly and Order are set here. Category, ReadOnly and the other fields
            // stay null.
            var configurationManagerAttributes = new ConfigurationManagerAttributes
            {
                IsAdminOnly = isAdminOnly,
                Order = order
            };

            // The attributes instance travels as a tag on the description. A null acceptableValues
            // means the value is unconstrained.
            var configDescription = new ConfigDescription(
                description,
                acceptableValues,
                configurationManagerAttributes);

            return config.Bind(section, key, defaultValue, configDescription);
        }
    }
}

// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): a setting's description text,
// optional value constraint; free-form tags (e.g. configuration-manager attributes) are accepted and dropped.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }
}

/*
 * Holds optional settings for the BepInEx configuration manager; every field is nullable, so any
 * option can be left unspecified.
 */
namespace VikingClimate.Configuration
{
    /// <summary>
    /// Attributes for BepInEx configuration manager.
    /// </summary>
    public class ConfigurationManagerAttributes
    {
        public bool? Browsable;
        public string? Category;
        /// <summary>
        /// Typed bool?, so only a boolean default fits here.
        /// </summary>
        public bool? DefaultValue;
        public bool? HideDefaultButton;
        public bool? HideSettingName;
        public string? Description;
        public int? Order;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public bool? IsAdminOnly;
    }
}

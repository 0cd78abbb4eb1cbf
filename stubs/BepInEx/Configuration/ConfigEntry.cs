// Stand-in for BepInEx 5's configuration (BepInEx.Configuration): one bound setting. Setting Value
// clamps it through the description's AcceptableValues, and a real change raises the entry's
// SettingChanged, then the file's SettingChanged (which saves when SaveOnConfigSet is on).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            {
                throw new ArgumentException($"AcceptableValues is for {Description.AcceptableValues.ValueType.Name}, but the setting {definition} is {settingType.Name}.", nameof(configDescription));
            }
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);

        /// <summary>Sets the value from its .cfg text; text that does not parse leaves the value as it is.</summary>
        public bool SetSerializedValue(string value)
        {
            // Unlike BepInEx, whose SetSerializedValue returns nothing and logs a warning when the
            // text cannot be parsed, this stub reports the outcome as a bool and logs nothing.
            if (ConfigValueText.TryFromText(value, SettingType, out object parsed))
            {
                BoxedValue = parsed;
                return true;
            }
            return false;
        }

        protected object ClampBoxed(object value)
        {
            AcceptableValueBase acceptable = Description.AcceptableValues;
            return acceptable == null ? value : acceptable.Clamp(value);
        }

        /// <summary>Writes this setting's comments and "Key = Value" line in .cfg format.</summary>
        public void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
            {
                foreach (string line in Description.Description.Replace("\r", "").Split('\n'))
                {
                    writer.WriteLine("## " + line);
                }
            }
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + ConfigValueText.ToText(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                IEnumerable<string> names = Enum.GetNames(SettingType);
                writer.WriteLine("# Acceptable values: " + string.Join(", ", names));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                {
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. " + string.Join(", ", names.Take(2)) + ")");
                }
            }
        }

        protected void OnSettingChanged(object sender)
        {
            RaiseEntryChanged(sender);
            ConfigFile.OnSettingChanged(this);
        }

        private protected abstract void RaiseEntryChanged(object sender);

        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampBoxed(defaultValue);
        }

        /// <summary>Raised after Value changed to a different value.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                T clamped = (T)ClampBoxed(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, clamped))
                {
                    return;
                }
                _typedValue = clamped;
                OnSettingChanged(this);
            }
        }

        /// <summary>Sets the value (clamped) without raising any event; used when binding a stored value.</summary>
        internal void SetWithoutEvents(T value)
        {
            _typedValue = (T)ClampBoxed(value);
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private protected override void RaiseEntryChanged(object sender)
        {
            SettingChanged?.Invoke(sender, EventArgs.Empty);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The argument is dropped, and the stub has no ChangedSetting property, unlike BepInEx,
        /// whose constructor stores the changed entry there for handlers to read.
        /// </summary>
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
        }
    }
}

// Stand-in for BepInEx's ConfigEntryBase, ConfigEntry<T> and SettingChangedEventArgs: one bound
// setting. Setting Value clamps it to the acceptable values; a different value raises the entry's
// SettingChanged, then its file's SettingChanged, then saves the file when SaveOnConfigSet is on.
using System;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            if (!TomlTypeConverter.CanConvert(settingType))
                throw new ArgumentException("Type " + settingType + " cannot be written to a config file", nameof(settingType));
            if (configDescription?.AcceptableValues != null && !settingType.IsAssignableFrom(configDescription.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + configDescription.AcceptableValues.ValueType + ", the setting is " + settingType);
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            DefaultValue = ClampValue(defaultValue);
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        }

        // Text that does not read as the type is ignored with a warning, as BepInEx does with a
        // bad line in the file; the value stays as it was.
        public void SetSerializedValue(string value)
        {
            if (TryParse(value, out var parsed)) BoxedValue = parsed;
        }

        // The same without raising any change: a value read from the file at Bind.
        internal void LoadSerializedValue(string value)
        {
            if (TryParse(value, out var parsed)) SetQuietly(parsed);
        }

        internal abstract void SetQuietly(object value);

        private bool TryParse(string value, out object parsed)
        {
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
                return true;
            }
            catch (Exception e)
            {
                ConfigFile.Log.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
                parsed = null;
                return false;
            }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected T ClampValue<T>(T value) => (T)ClampValue((object)value);

        // The lines above "Key = value" in the .cfg.
        public virtual void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                writer.WriteLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(sender, this);
        }

        public override string ToString() => Definition + " = " + GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)DefaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                RaiseChanged();
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal override void SetQuietly(object value)
        {
            _value = ClampValue((T)value);
        }

        // Each handler runs on its own: one that throws is logged and the rest still run, and the
        // file is still told and saved.
        private void RaiseChanged()
        {
            var handlers = SettingChanged;
            if (handlers != null)
            {
                foreach (EventHandler h in handlers.GetInvocationList())
                {
                    try { h(this, EventArgs.Empty); }
                    catch (Exception e) { ConfigFile.Log.LogError("SettingChanged handler of " + Definition + " failed: " + e); }
                }
            }
            OnSettingChanged(this);
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
        }
    }
}

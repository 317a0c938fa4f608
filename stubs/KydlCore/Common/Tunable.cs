// Replacement for KydlCore's Tunable<T>: a setting held in memory (not in a .cfg), with a default,
// an optional min/max that Value is clamped to, and SettingChanged when the value changes. Every
// tunable is listed in Tunable.All, so a host or a config tool can find and set it by section/key.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace KydlCore.Common
{
    public abstract class Tunable
    {
        private static readonly List<Tunable> Registry = new List<Tunable>();

        public static IEnumerable<Tunable> All
        {
            get { lock (Registry) return Registry.ToArray(); }
        }

        public static Tunable Find(string section, string key)
        {
            foreach (var t in All)
                if (string.Equals(t.Section, section, StringComparison.OrdinalIgnoreCase) && string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase))
                    return t;
            return null;
        }

        public string Section { get; }
        public string Key { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected Tunable(string section, string key, string description)
        {
            Section = section;
            Key = key;
            lock (Registry) Registry.Add(this);
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // False (value unchanged) when the text does not read as the tunable's type.
        public bool SetSerializedValue(string text)
        {
            object parsed;
            try { parsed = TomlTypeConverter.ConvertToValue(text, SettingType); }
            catch (FormatException) { return false; }
            BoxedValue = parsed;
            return true;
        }

        public override string ToString() => "[" + Section + "] " + Key + " = " + GetSerializedValue();
    }

    public class Tunable<T> : Tunable
    {
        private T _value;
        private readonly bool _ranged;

        public T DefaultValue { get; }
        public T Min { get; }
        public T Max { get; }
        public event EventHandler SettingChanged;

        public Tunable(string section, string key, T defaultValue, string description)
            : base(section, key, description)
        {
            DefaultValue = defaultValue;
            _value = defaultValue;
        }

        public Tunable(string section, string key, T defaultValue, T min, T max, string description)
            : base(section, key, description)
        {
            if (Comparer<T>.Default.Compare(min, max) > 0) throw new ArgumentException("min is above max for " + section + "/" + key);
            _ranged = true;
            Min = min;
            Max = max;
            DefaultValue = Clamp(defaultValue);
            _value = DefaultValue;
        }

        public override Type SettingType => typeof(T);

        public T Value
        {
            get { return _value; }
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                var handlers = SettingChanged;
                if (handlers == null) return;
                // Every handler runs even if one throws.
                foreach (EventHandler h in handlers.GetInvocationList())
                {
                    try { h(this, EventArgs.Empty); }
                    catch (Exception e) { ModLog.Error("Tunable " + Section + "/" + Key + ": a SettingChanged handler failed: " + e); }
                }
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        private T Clamp(T v)
        {
            if (!_ranged) return v;
            if (Comparer<T>.Default.Compare(v, Min) < 0) return Min;
            if (Comparer<T>.Default.Compare(v, Max) > 0) return Max;
            return v;
        }
    }
}

// Stands in for BepInEx 5's configuration (BepInEx.Configuration): the settings file BepInEx/config/<GUID>.cfg and its entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<(string, string), string> _savedValues = new Dictionary<(string, string), string>();
        private readonly List<(string Section, string Key, string Description, Func<object> Value)> _entries =
            new List<(string, string, string, Func<object>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path)) {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    section = line.Substring(1, line.Length - 2);
                } else if (!line.StartsWith("#") && equals > 0) {
                    _savedValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            T value = defaultValue;
            if (_savedValues.TryGetValue((section, key), out string text)) {
                try {
                    // Only a bare KeyCode name and types Convert.ChangeType handles are read back
                    // here; BepInEx's converter also reads enums and shortcuts with modifier keys.
                    value = typeof(T) == typeof(KeyboardShortcut)
                        ? (T)(object)new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text))
                        : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                } catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) {
                    // An unreadable value falls back to the default, as BepInEx does.
                }
            }

            var entry = new ConfigEntry<T>(this, configDescription.AcceptableValues, value);
            // Binding the same section and key twice adds a second entry here, written twice to
            // the file, where BepInEx returns the entry already bound.
            _entries.Add((section, key, configDescription.Description, () => entry.Value));
            OnSettingChanged();
            return entry;
        }

        internal void OnSettingChanged()
        {
            if (!SaveOnConfigSet) return;

            var lines = new List<string>();
            foreach (var section in _entries.GroupBy(entry => entry.Section)) {
                lines.Add($"[{section.Key}]");
                foreach (var entry in section) {
                    lines.Add("");
                    lines.Add("## " + entry.Description);
                    lines.Add($"{entry.Key} = {Convert.ToString(entry.Value(), CultureInfo.InvariantCulture)}");
                }
                lines.Add("");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private readonly AcceptableValueBase _acceptableValues;
        private T _value;

        internal ConfigEntry(ConfigFile file, AcceptableValueBase acceptableValues, T value)
        {
            _file = file;
            _acceptableValues = acceptableValues;
            _value = Clamp(value);
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = Clamp(value);
                // The file is rewritten even when the value is unchanged, where BepInEx ignores a
                // set to the same value and raises SettingChanged otherwise.
                _file.OnSettingChanged();
            }
        }

        private T Clamp(T value) => _acceptableValues == null ? value : (T)_acceptableValues.Clamp(value);
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _minValue;
        private readonly T _maxValue;

        /// <summary>
        /// No check that the minimum is below the maximum here, unlike BepInEx, which throws an
        /// ArgumentException.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_minValue.CompareTo(value) > 0) return _minValue;
            if (_maxValue.CompareTo(value) < 0) return _maxValue;
            return value;
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode _mainKey;

        public KeyboardShortcut(KeyCode mainKey)
        {
            _mainKey = mainKey;
        }

        /// <summary>
        /// Only the main key is checked here; BepInEx also requires any modifier keys to be held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(_mainKey);

        public override string ToString() => _mainKey.ToString();
    }
}

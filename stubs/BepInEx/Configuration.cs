// Stands in for BepInEx's configuration API (BepInEx.Configuration): a stand-in written for this
// project's callers. A ConfigFile binds typed entries, lists them in bind order, and saves them to
// and reloads them from a text file of "[Section]" and "Key = value" lines.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>A config file: entries bound by section and key, kept in bind order.</summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly List<ConfigEntryBase> _entries = new();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _byDefinition = new();
        // Values read from the file, as text, by definition. Those not yet bound are saved as they
        // were, so a value isn't lost because nothing has bound it yet.
        private Dictionary<ConfigDefinition, string> _read = new();
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (string.IsNullOrEmpty(configPath)) throw new ArgumentException("No config path", nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) _read = ReadFile(ConfigFilePath);
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Whether setting an entry to a different value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description ?? ""));

        /// <summary>
        /// Binds an entry, or returns the one already bound under this section and key. A value for
        /// it in the file is taken over the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue,
            ConfigDescription? configDescription = null)
        {
            if (!ValueText.Supports(typeof(T)))
                throw new ArgumentException($"Config entries of type {typeof(T)} are not supported", nameof(T));
            var definition = new ConfigDefinition(section, key);
            if (_byDefinition.TryGetValue(definition, out var existing))
                return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                    $"{definition} is already bound with type {existing.SettingType}, not {typeof(T)}");

            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            if (_read.TryGetValue(definition, out var text)) entry.LoadText(text);
            _entries.Add(entry);
            _byDefinition.Add(definition, entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Writes every entry, bound or only read, to the file; creates its folder.</summary>
        public void Save()
        {
            // Sections in the order they are first bound; values read but not bound come last.
            var sections = new List<string>();
            var lines = new Dictionary<string, StringBuilder>();
            StringBuilder SectionText(string section)
            {
                if (!lines.TryGetValue(section, out var sb)) { lines[section] = sb = new(); sections.Add(section); }
                return sb;
            }
            foreach (var e in _entries)
            {
                var sb = SectionText(e.Definition.Section);
                foreach (var line in e.Description.Description.Replace("\r\n", "\n").Split('\n'))
                    if (line.Length > 0) sb.Append("## ").Append(line).Append('\n');
                sb.Append("# Default value: ").Append(ValueText.Write(e.DefaultValue, e.SettingType)).Append('\n');
                if (e.Description.AcceptableValues?.ToDescriptionString() is { Length: > 0 } allowed)
                    sb.Append(allowed).Append('\n');
                sb.Append(e.Definition.Key).Append(" = ").Append(e.GetText()).Append("\n\n");
            }
            foreach (var kv in _read)
                if (!_byDefinition.ContainsKey(kv.Key))
                    SectionText(kv.Key.Section).Append(kv.Key.Key).Append(" = ").Append(kv.Value).Append("\n\n");

            var file = new StringBuilder();
            foreach (var section in sections)
                file.Append('[').Append(section).Append("]\n\n").Append(lines[section]);
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, file.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Re-reads the file and sets each bound entry found in it; an entry whose value changes
        /// raises SettingChanged. Entries missing from the file keep their values.
        /// </summary>
        public void Reload()
        {
            _read = File.Exists(ConfigFilePath) ? ReadFile(ConfigFilePath) : new();
            _reloading = true;
            try
            {
                foreach (var e in _entries.ToArray())
                    if (_read.TryGetValue(e.Definition, out var text)) e.SetText(text);
            }
            finally { _reloading = false; }
        }

        // Called by an entry whose value changed.
        internal void OnEntryChanged()
        {
            if (SaveOnConfigSet && !_reloading) Save();
        }

        // "[Section]" starts a section; "Key = value" sets a key in it; '#' lines are comments.
        private static Dictionary<ConfigDefinition, string> ReadFile(string path)
        {
            var values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                if (key.Length == 0) continue;
                values[new ConfigDefinition(section, key)] = line[(eq + 1)..].Trim();
            }
            return values;
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
            => _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e))
                       .ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An entry's place in its file: a section and a key, equal when both are.</summary>
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition? other)
            => other is not null && Section == other.Section && Key == other.Key;
        public override bool Equals(object? obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    /// <summary>What an entry is for: a description, the values it accepts, and free-form tags.</summary>
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase? acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase? AcceptableValues { get; }
        public object[] Tags { get; }
    }

    /// <summary>A bound setting, seen without its type.</summary>
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object? defaultValue, ConfigDescription? description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
            if (Description.AcceptableValues is { } av && av.ValueType != settingType)
                throw new ArgumentException(
                    $"{definition}: acceptable values of type {av.ValueType} don't fit a {settingType} setting");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object? DefaultValue { get; }

        /// <summary>The value, boxed. Setting it goes through the typed setter (clamped, events, save).</summary>
        public abstract object? BoxedValue { get; set; }

        // The value as written to the file.
        internal string GetText() => ValueText.Write(BoxedValue, SettingType);

        // Sets the value from the file's text; text that doesn't parse leaves the value as it is.
        internal void SetText(string text)
        {
            if (ValueText.TryRead(text, SettingType, out var value)) BoxedValue = value;
        }

        // Same, while binding: no events, no save.
        internal abstract void LoadText(string text);
    }

    /// <summary>A bound setting of type <typeparamref name="T"/>.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue,
            ConfigDescription? description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Raised after the value changes to a different one.</summary>
        public event EventHandler? SettingChanged;

        /// <summary>
        /// Values outside the acceptable values are brought inside them first. Setting a different
        /// value saves the file (when SaveOnConfigSet) and raises SettingChanged.
        /// </summary>
        public T Value
        {
            get => _value;
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, _value)) return;
                _value = v;
                ConfigFile.OnEntryChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object? BoxedValue
        {
            get => _value;
            set => Value = value is T t ? t
                : value is null && default(T) is null ? default!
                : throw new ArgumentException($"{Definition}: a {value?.GetType().Name ?? "null"} isn't a {typeof(T).Name}");
        }

        internal override void LoadText(string text)
        {
            if (ValueText.TryRead(text, typeof(T), out var value)) _value = Clamp((T)value!);
        }

        private T Clamp(T value)
            => Description.AcceptableValues is { } av ? (T)av.Clamp(value)! : value;
    }

    /// <summary>The values a setting accepts.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value to <paramref name="value"/>.</summary>
        public abstract object? Clamp(object? value);

        /// <summary>A comment line for the file describing the accepted values, or null.</summary>
        public virtual string? ToDescriptionString() => null;
    }

    /// <summary>Values from MinValue to MaxValue; others are clamped to the nearer end.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue.CompareTo(maxValue) > 0)
                throw new ArgumentException("MinValue is greater than MaxValue", nameof(minValue));
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object? Clamp(object? value)
        {
            if (value is not T v) return MinValue;
            if (MinValue.CompareTo(v) > 0) return MinValue;   // NaN falls here too
            if (MaxValue.CompareTo(v) < 0) return MaxValue;
            return v;
        }

        public override string ToDescriptionString()
            => $"# Acceptable value range: From {ValueText.Write(MinValue, typeof(T))} to {ValueText.Write(MaxValue, typeof(T))}";
    }

    /// <summary>A fixed list of values; any other value becomes the first in the list.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            if (acceptableValues == null || acceptableValues.Length == 0)
                throw new ArgumentException("At least one acceptable value is needed", nameof(acceptableValues));
            AcceptableValues = acceptableValues;
        }

        public T[] AcceptableValues { get; }

        public override object? Clamp(object? value)
            => value is T v && AcceptableValues.Any(a => a != null && a.Equals(v)) ? value : AcceptableValues[0];

        public override string ToDescriptionString()
            => "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => ValueText.Write(v, typeof(T))));
    }

    // Values as text in the file: invariant culture, bools as true/false, enums by name.
    internal static class ValueText
    {
        public static bool Supports(Type t)
            => t == typeof(string) || t.IsEnum || t == typeof(decimal)
            || (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr));

        public static string Write(object? value, Type type) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        public static bool TryRead(string text, Type type, out object? value)
        {
            try
            {
                value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text, ignoreCase: true)
                    : type == typeof(bool) ? bool.Parse(text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or InvalidCastException)
            {
                value = null;
                return false;
            }
        }
    }
}

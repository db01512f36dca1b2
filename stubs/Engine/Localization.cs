// Stand-in for Unity's Localization package: locales, the selected locale, string tables per
// table collection and locale with entries by key and by id, localized-string references and the
// LocalizeStringEvent component that carries one, written for this project's callers. The host's
// part sets HasSettings and SelectedLocale and fills the tables (StringDatabase.AddTable,
// StringTable.AddEntry).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    /// <summary>A locale code such as "de-AT", "zh-TW" or "pt".</summary>
    [Serializable]
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;
        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }

        /// <summary>Host side: a locale for the code, named after it.</summary>
        public static Locale CreateLocale(string code) => new() { Identifier = new LocaleIdentifier(code), name = code };
    }

    /// <summary>A reference to one entry of one table collection.</summary>
    [Serializable]
    public class LocalizedString
    {
        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference)
        {
            TableReference = tableReference;
            TableEntryReference = entryReference;
        }

        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        /// <summary>True once the game's settings exist; the host's part sets it.</summary>
        public static bool HasSettings { get; set; }
        /// <summary>The current locale; the host's part changes it.</summary>
        public static Locale? SelectedLocale { get; set; }
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }

    /// <summary>The string tables of every table collection, one per locale code.</summary>
    public class LocalizedStringDatabase
    {
        private readonly List<StringTable> _tables = new();

        /// <summary>The collection's table for the locale, or for the selected locale when none is given; null when there is none.</summary>
        public StringTable? GetTable(TableReference tableReference, Locale? locale = null)
        {
            var code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code;
            if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(tableReference.TableCollectionName)) return null;
            return Find(tableReference.TableCollectionName, code);
        }

        /// <summary>Host side: the collection's table for the locale code, made empty if it isn't there yet.</summary>
        public StringTable AddTable(string tableCollectionName, string localeCode)
        {
            var table = Find(tableCollectionName, localeCode);
            if (table != null) return table;
            table = new StringTable { TableCollectionName = tableCollectionName, LocaleIdentifier = new LocaleIdentifier(localeCode) };
            table.name = tableCollectionName + "_" + localeCode;
            _tables.Add(table);
            return table;
        }

        private StringTable? Find(string collection, string code) => _tables.FirstOrDefault(t =>
            t.TableCollectionName == collection && string.Equals(t.LocaleIdentifier.Code, code, StringComparison.OrdinalIgnoreCase));
    }
}

namespace UnityEngine.Localization.Tables
{
    /// <summary>Which table collection: made from its name.</summary>
    [Serializable]
    public struct TableReference
    {
        public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string tableCollectionName) => new() { TableCollectionName = tableCollectionName };
    }

    /// <summary>Which entry: made from a key. KeyId is there for callers that read it; it stays 0.</summary>
    [Serializable]
    public struct TableEntryReference
    {
        public string? Key { get; private set; }
        public long KeyId { get; private set; }
        public static implicit operator TableEntryReference(string key) => new() { Key = key };
    }

    /// <summary>One collection's strings in one locale.</summary>
    public class StringTable : ScriptableObject
    {
        private readonly List<StringTableEntry> _entries = new();

        public string TableCollectionName { get; internal set; } = "";
        public LocaleIdentifier LocaleIdentifier { get; internal set; }

        public StringTableEntry? GetEntry(string key) => string.IsNullOrEmpty(key) ? null : _entries.FirstOrDefault(e => e.Key == key);
        public StringTableEntry? GetEntry(long keyId) => keyId == 0 ? null : _entries.FirstOrDefault(e => e.KeyId == keyId);

        /// <summary>Host side: adds an entry, or replaces the value of the one with that key or id.</summary>
        public StringTableEntry AddEntry(string key, long id, string value)
        {
            var entry = _entries.FirstOrDefault(e => e.Key == key || (id != 0 && e.KeyId == id));
            if (entry == null) _entries.Add(entry = new StringTableEntry(key, id));
            entry.Value = value;
            return entry;
        }
    }

    public class StringTableEntry : Il2CppObjectBase
    {
        internal StringTableEntry(string key, long keyId)
        {
            Key = key;
            KeyId = keyId;
        }

        public string Key { get; }
        public long KeyId { get; }
        public string Value { get; set; } = "";
    }
}

namespace UnityEngine.Localization.Components
{
    /// <summary>Carries the reference of the text it localizes.</summary>
    public class LocalizeStringEvent : MonoBehaviour
    {
        public LocalizedString StringReference { get; set; } = new();
    }
}

// Unity engine stand-in for BrasaVia: Localization string tables and the references that name a table and
// an entry. One StringTable holds one locale's values of a table collection (a JSON file of the game's data).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference : IEquatable<TableReference>
    {
        public enum Type { Empty, Guid, Name }

        [SerializeField] private string m_TableCollectionName;

        /// <summary>
        /// ReferenceType is only ever Empty or Name, because the struct keeps just a name. Unity's
        /// TableReference can also refer to a table collection by GUID.
        /// </summary>
        public Type ReferenceType => string.IsNullOrEmpty(m_TableCollectionName) ? Type.Empty : Type.Name;
        public string TableCollectionName => m_TableCollectionName ?? "";

        public static implicit operator TableReference(string tableCollectionName)
            => new TableReference { m_TableCollectionName = tableCollectionName };

        public bool Equals(TableReference other) => TableCollectionName == other.TableCollectionName;
        public override bool Equals(object obj) => obj is TableReference o && Equals(o);
        public override int GetHashCode() => TableCollectionName.GetHashCode();
        public override string ToString() => ReferenceType == Type.Empty ? "TableReference(Empty)" : $"TableReference({TableCollectionName})";
    }

    [Serializable]
    public struct TableEntryReference : IEquatable<TableEntryReference>
    {
        public enum Type { Empty, Name, Id }

        [SerializeField] private string m_Key;

        /// <summary>
        /// Only keys are kept, so ReferenceType is never Id. Unity also lets an entry be named by
        /// its numeric key id.
        /// </summary>
        public Type ReferenceType => string.IsNullOrEmpty(m_Key) ? Type.Empty : Type.Name;
        public string Key => m_Key ?? "";

        public static implicit operator TableEntryReference(string key) => new TableEntryReference { m_Key = key };

        public bool Equals(TableEntryReference other) => Key == other.Key;
        public override bool Equals(object obj) => obj is TableEntryReference o && Equals(o);
        public override int GetHashCode() => Key.GetHashCode();
        public override string ToString() => ReferenceType == Type.Empty ? "TableEntryReference(Empty)" : $"TableEntryReference({Key})";
    }

    public class StringTableEntry
    {
        internal StringTableEntry(StringTable table, string key, string value) { Table = table; Key = key; Value = value; }

        public StringTable Table { get; }
        public string Key { get; }
        public string Value { get; set; }
        public bool IsSmart { get; set; }

        /// <summary>The value as shown: with arguments formatted in, if any are given.</summary>
        public string LocalizedValue => GetLocalizedString();

        public string GetLocalizedString() => Value ?? "";

        public string GetLocalizedString(params object[] args) => Format(Value, args);

        /// <summary>
        /// IsSmart is not consulted here, so every entry goes through string.Format. Unity formats
        /// entries marked smart with Smart Format instead.
        /// </summary>
        internal static string Format(string value, IList<object> args)
        {
            if (value == null) return "";
            if (args == null || args.Count == 0) return value;
            try { return string.Format(value, args.ToArray()); }
            catch (FormatException) { return value; }
        }

        public override string ToString() => $"{Key}: {Value}";
    }

    /// <summary>A locale's strings of one table collection.</summary>
    public class StringTable : ScriptableObject
    {
        private readonly Dictionary<string, StringTableEntry> _entries = new Dictionary<string, StringTableEntry>();

        public string TableCollectionName { get; internal set; }
        public LocaleIdentifier LocaleIdentifier { get; internal set; }
        public IReadOnlyDictionary<string, StringTableEntry> Values => _entries;
        public int Count => _entries.Count;

        /// <summary>The entry for the key, or null if the table has none.</summary>
        public StringTableEntry GetEntry(string key)
            => key != null && _entries.TryGetValue(key, out var e) ? e : null;

        public StringTableEntry GetEntry(TableEntryReference entryReference) => GetEntry(entryReference.Key);

        public StringTableEntry AddEntry(string key, string localized)
        {
            var e = new StringTableEntry(this, key, localized);
            _entries[key] = e;
            return e;
        }

        public bool RemoveEntry(string key) => _entries.Remove(key);

        public override string ToString() => $"{TableCollectionName}({LocaleIdentifier.Code})";
    }
}

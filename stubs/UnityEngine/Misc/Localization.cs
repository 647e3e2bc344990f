// Stand-in for the Unity Localization package (UnityEngine.Localization): string references to a table entry.
using System.Collections.Generic;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public enum Type { Empty = 0, Name = 2 }

        public Type ReferenceType { get; private set; }
        public string TableCollectionName { get; private set; }

        public static implicit operator TableReference(string tableCollectionName) => string.IsNullOrEmpty(tableCollectionName)
            ? default : new TableReference { ReferenceType = Type.Name, TableCollectionName = tableCollectionName };
    }

    public struct TableEntryReference
    {
        public enum Type { Empty = 0, Name = 1, Id = 2 }

        public Type ReferenceType { get; private set; }
        public long KeyId { get; private set; }
        public string Key { get; private set; }

        public static implicit operator TableEntryReference(string key) => string.IsNullOrEmpty(key)
            ? default : new TableEntryReference { ReferenceType = Type.Name, Key = key };
        public static implicit operator TableEntryReference(long keyId) => new TableEntryReference { ReferenceType = Type.Id, KeyId = keyId };
    }
}

namespace UnityEngine.Localization
{
    public abstract class LocalizedReference
    {
        public TableReference TableReference { get; set; }
        public TableEntryReference TableEntryReference { get; set; }
        public bool IsEmpty => TableReference.ReferenceType == TableReference.Type.Empty || TableEntryReference.ReferenceType == TableEntryReference.Type.Empty;

        public void SetReference(TableReference table, TableEntryReference entry)
        {
            TableReference = table;
            TableEntryReference = entry;
        }
    }

    public class LocalizedString : LocalizedReference
    {
        private static readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

        public LocalizedString() { }

        private static string Key(TableReference table, TableEntryReference entry)
            => table.TableCollectionName + "\n" + (entry.ReferenceType == TableEntryReference.Type.Id ? entry.KeyId.ToString() : entry.Key);

        // Stand-in-only: the string table's text for an entry (the game's localization tables).
        public static void RegisterEntry(string table, long keyId, string text) => Entries[Key(table, keyId)] = text;

        /// <summary>
        /// The text comes only from entries added through RegisterEntry, keyed by the collection
        /// name plus the key or the id, while Unity reads it from the string tables of the selected
        /// locale; an entry referenced by name never matches text that was registered by id.
        /// </summary>
        public string GetLocalizedString()
        {
            if (IsEmpty) return "";
            return Entries.TryGetValue(Key(TableReference, TableEntryReference), out string text)
                ? text : $"No translation found for '{TableEntryReference.Key ?? TableEntryReference.KeyId.ToString()}' in {TableReference.TableCollectionName}";
        }
    }
}

// Stand-in for Unity's Localization package (locales, string tables, the table provider hook),
// the parts of Addressables' ResourceManager it goes through, and TextMesh Pro's font settings.
// Operations complete at once. String tables the game ships are added by the host with
// LocalizationSettings.StringDatabase.AddTable and served when no provider answers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Localization.Metadata;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public string Code { get; }
        public LocaleIdentifier(string code) { Code = code; }
        public static implicit operator LocaleIdentifier(string code) => new(code);
        public override string ToString() => Code;
    }

    public sealed class MetadataCollection
    {
        private readonly List<IMetadata> items = new();
        public void AddMetadata(IMetadata metadata) => items.Add(metadata);
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get; set; }
        public MetadataCollection Metadata { get; } = new();
        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            locale.LocaleName = identifier.Code;
            locale.name = identifier.Code;
            return locale;
        }
    }
}

namespace UnityEngine.Localization.Metadata
{
    public interface IMetadata { }

    public sealed class FallbackLocale : IMetadata
    {
        public Locale Locale { get; set; }
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableReference
    {
        public string TableCollectionName { get; }
        private TableReference(string name) { TableCollectionName = name; }
        public static implicit operator TableReference(string name) => new(name);
    }

    public sealed class SharedTableEntry
    {
        public long Id;
        public string Key;
    }

    public sealed class SharedTableData : ScriptableObject
    {
        public string TableCollectionName;
        public List<SharedTableEntry> Entries = new();
        public SharedTableEntry AddKey(string key, long id)
        {
            var entry = new SharedTableEntry { Id = id, Key = key };
            Entries.Add(entry);
            return entry;
        }
    }

    public class LocalizationTable : ScriptableObject
    {
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public SharedTableData SharedData { get; set; }
        public string TableCollectionName => SharedData?.TableCollectionName;
    }

    public sealed class StringTableEntry
    {
        public long KeyId { get; internal set; }
        public string Value { get; set; }
        public bool IsSmart { get; set; }
    }

    public sealed class StringTable : LocalizationTable
    {
        private readonly Dictionary<long, StringTableEntry> entries = new();
        public ICollection<StringTableEntry> Values => entries.Values;
        /// <summary>
        /// Each call builds a new entry and puts it in place of any earlier one with the same id.
        /// An entry returned earlier then no longer belongs to the table, and IsSmart starts false
        /// again. Unity's AddEntry keeps an existing entry and only sets its Value.
        /// </summary>
        public StringTableEntry AddEntry(long keyId, string localized)
        {
            var entry = new StringTableEntry { KeyId = keyId, Value = localized };
            entries[keyId] = entry;
            return entry;
        }
        public StringTableEntry GetEntry(long keyId) => entries.TryGetValue(keyId, out var entry) ? entry : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public interface ITableProvider
    {
        AsyncOperationHandle<TTable> ProvideTableAsync<TTable>(string tableCollectionName, Locale locale) where TTable : LocalizationTable;
    }

    public sealed class LocalesProvider
    {
        public List<Locale> Locales { get; } = new();
        public Locale GetLocale(LocaleIdentifier id) => Locales.FirstOrDefault(l => l.Identifier.Code == id.Code);
        public void AddLocale(Locale locale)
        {
            if (!Locales.Contains(locale)) Locales.Add(locale);
        }
    }

    public sealed class LocalizedStringDatabase
    {
        private readonly Dictionary<(string, string), StringTable> shipped = new();
        public ITableProvider TableProvider { get; set; }

        /// <summary>Host part: a table the game ships, found by its collection name and locale.</summary>
        public void AddTable(StringTable table) => shipped[(table.TableCollectionName, table.LocaleIdentifier.Code)] = table;

        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference table, Locale locale = null)
        {
            locale ??= LocalizationSettings.SelectedLocale;
            var handle = TableProvider != null
                ? TableProvider.ProvideTableAsync<StringTable>(table.TableCollectionName, locale)
                : default;
            if (handle.IsValid()) return handle;
            shipped.TryGetValue((table.TableCollectionName, locale?.Identifier.Code), out var found);
            return ResourceManagement.ResourceManager.Completed(found, found == null ? "No table " + table.TableCollectionName : null);
        }
    }

    public static class LocalizationSettings
    {
        public static LocalesProvider AvailableLocales { get; private set; } = new();
        public static LocalizedStringDatabase StringDatabase { get; private set; } = new();
        public static Locale SelectedLocale { get; set; }

        /// <summary>Host part: a fresh settings asset, as at game start.</summary>
        public static void Reset()
        {
            AvailableLocales = new LocalesProvider();
            StringDatabase = new LocalizedStringDatabase();
            SelectedLocale = null;
            // Unlike the Localization settings in Unity, this host reset also empties the TextMesh
            // Pro fallback font list, so fonts added in one run do not carry into the next.
            TMPro.TMP_Settings.fallbackFontAssets = new List<TMPro.TMP_FontAsset>();
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        private readonly bool valid;
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        /// <summary>
        /// Holds the error text passed in as a string, where Unity's handle gives a
        /// System.Exception here.
        /// </summary>
        public string OperationException { get; }
        public bool IsValid() => valid;
        internal AsyncOperationHandle(TObject result, string error)
        {
            valid = true;
            Result = result;
            OperationException = error;
            Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        }
    }
}

namespace UnityEngine.ResourceManagement
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public sealed class ResourceManager
    {
        internal static AsyncOperationHandle<T> Completed<T>(T result, string error) => new(result, error);

        public AsyncOperationHandle<TObject> CreateCompletedOperation<TObject>(TObject result, string errorMsg) => new(result, errorMsg);

        /// <summary>
        /// Runs the callback at once on dependentOp and returns the callback's handle unchanged.
        /// Unity's ResourceManager waits for dependentOp to complete before calling it and hands
        /// back a chain handle of its own.
        /// </summary>
        public AsyncOperationHandle<TObject> CreateChainOperation<TObject, TObjectDependency>(
            AsyncOperationHandle<TObjectDependency> dependentOp,
            Func<AsyncOperationHandle<TObjectDependency>, AsyncOperationHandle<TObject>> callback)
            => callback(dependentOp);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static ResourceManagement.ResourceManager ResourceManager { get; } = new();
    }
}

namespace TMPro
{
    using UnityEngine;

    public sealed class TMP_FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            var asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            asset.name = font.name;
            return asset;
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; set; } = new();
    }
}

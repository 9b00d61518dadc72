// Unity engine stand-in for BrasaVia: LocalizationSettings — the available and selected locale and the string
// database. Locales and string tables are the game's data, loaded on first use from
// AppContext.BaseDirectory/Localization: Locales.json ({"default":"de","locales":[{"code":"de","name":"Deutsch"},…]})
// and one JSON file per string table ({"table":"UI_Dropdowns","entries":{"key":{"de":"…","en":"…"}}}).
// EngineLoop.Reset selects the default locale again and drops the SelectedLocaleChanged subscribers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization.Settings
{
    public interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
    }

    public class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id)
            => Locales.FirstOrDefault(l => l.Identifier == id)
               ?? Locales.FirstOrDefault(l => l.Identifier.Code.Split('-')[0].Equals(id.Code.Split('-')[0], StringComparison.OrdinalIgnoreCase));

        public Locale GetLocale(string code) => GetLocale(new LocaleIdentifier(code));
        public void AddLocale(Locale locale) { if (locale != null && !Locales.Contains(locale)) Locales.Add(locale); }
        public bool RemoveLocale(Locale locale) => Locales.Remove(locale);
    }

    public class LocalizationSettings : ScriptableObject
    {
        /// <summary>Folder of the game's localization data beside the program.</summary>
        internal static string DataFolder => Path.Combine(AppContext.BaseDirectory, "Localization");

        private static LocalizationSettings _instance;
        private static LocalesProvider _locales;
        private static Locale _default, _selected;
        private static LocalizedStringDatabase _stringDatabase;
        private static AsyncOperationHandle<LocalizationSettings> _init;
        private static bool _loaded;

        static LocalizationSettings() => EngineLoop.ResetHooks += ResetForTests;

        /// <summary>Raised after the selected locale changed.</summary>
        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>LocalizedString instances follow the locale through this (before SelectedLocaleChanged).</summary>
        internal static event Action LocaleChangedInternal;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation { get { EnsureLoaded(); return _init; } }
        public static ILocalesProvider AvailableLocales { get { EnsureLoaded(); return _locales; } }
        public static LocalizedStringDatabase StringDatabase { get { EnsureLoaded(); return _stringDatabase; } }

        public static Locale SelectedLocale
        {
            get { EnsureLoaded(); return _selected; }
            set
            {
                EnsureLoaded();
                if (value == null || value == _selected) return;
                _selected = value;
                LocaleChangedInternal?.Invoke();
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        // ── Loading the game's data ──────────────────────────────────────────
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            _instance = CreateInstance<LocalizationSettings>();
            _instance.name = "LocalizationSettings";
            _locales = new LocalesProvider();
            _stringDatabase = new LocalizedStringDatabase();
            LoadLocales();
            _stringDatabase.LoadTables(DataFolder, _locales.Locales);
            _selected = _default;
            // The initialization handle is already finished when it is handed out. In Unity,
            // InitializationOperation can still be running when it is first read, so code that
            // yields it here goes on without waiting a frame.
            _init = AsyncOperationHandle<LocalizationSettings>.Done(_instance);
        }

        private static void LoadLocales()
        {
            string file = Path.Combine(DataFolder, "Locales.json");
            if (!File.Exists(file))
            {
                Debug.LogWarning($"[LocalizationSettings] Keine Sprachdaten gefunden ({file}).");
                return;
            }
            var root = JObject.Parse(File.ReadAllText(file));
            foreach (var entry in (root["locales"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string code = (string)entry["code"];
                if (string.IsNullOrEmpty(code)) continue;
                var locale = Locale.CreateLocale(code);
                locale.LocaleName = (string)entry["name"] ?? code;
                locale.SortOrder = _locales.Locales.Count;
                _locales.AddLocale(locale);
            }
            string defaultCode = (string)root["default"];
            _default = (defaultCode != null ? _locales.GetLocale(defaultCode) : null) ?? _locales.Locales.FirstOrDefault();
        }

        private static void ResetForTests()
        {
            SelectedLocaleChanged = null;
            LocaleChangedInternal = null;
            _loaded = false;       // the data is read again on next use; the default locale is selected
            _instance = null;
            _locales = null;
            _default = _selected = null;
            _stringDatabase = null;
        }
    }

    /// <summary>The string tables of every locale, by table collection name.</summary>
    public class LocalizedStringDatabase
    {
        private readonly Dictionary<(string table, string locale), StringTable> _tables
            = new Dictionary<(string, string), StringTable>();

        internal void LoadTables(string folder, List<Locale> locales)
        {
            if (!Directory.Exists(folder)) return;
            foreach (var file in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (Path.GetFileName(file).Equals("Locales.json", StringComparison.OrdinalIgnoreCase)) continue;
                JObject root;
                try { root = JObject.Parse(File.ReadAllText(file)); }
                catch (Exception ex) { Debug.LogWarning($"[LocalizationSettings] Tabelle '{file}' nicht lesbar: {ex.Message}"); continue; }
                string tableName = (string)root["table"] ?? Path.GetFileNameWithoutExtension(file);
                var entries = root["entries"] as JObject ?? new JObject();
                foreach (var locale in locales)
                {
                    var table = ScriptableObject.CreateInstance<StringTable>();
                    table.TableCollectionName = tableName;
                    table.LocaleIdentifier = locale.Identifier;
                    table.name = $"{tableName}_{locale.Identifier.Code}";
                    foreach (var prop in entries.Properties())
                    {
                        string value = prop.Value is JObject values ? (string)values[locale.Identifier.Code] : null;
                        if (value != null) table.AddEntry(prop.Name, value);
                    }
                    _tables[(tableName, locale.Identifier.Code)] = table;
                }
            }
        }

        /// <summary>The locale's table of that collection, or null if the game has no such table.</summary>
        public StringTable GetTable(TableReference tableReference, Locale locale = null)
        {
            locale = locale ?? LocalizationSettings.SelectedLocale;
            if (locale == null || tableReference.ReferenceType == TableReference.Type.Empty) return null;
            return _tables.TryGetValue((tableReference.TableCollectionName, locale.Identifier.Code), out var t) ? t : null;
        }

        /// <summary>
        /// Returns an already finished handle that holds the table, or null. Unity's GetTableAsync
        /// loads the table through Addressables and can hand back a handle that is still pending.
        /// </summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(TableReference tableReference, Locale locale = null)
            => AsyncOperationHandle<StringTable>.Done(GetTable(tableReference, locale));

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, params object[] arguments)
            => GetLocalizedString(tableReference, tableEntryReference, (IList<object>)arguments, null);

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, Locale locale, params object[] arguments)
            => GetLocalizedString(tableReference, tableEntryReference, (IList<object>)arguments, locale);

        public string GetLocalizedString(TableReference tableReference, TableEntryReference tableEntryReference, IList<object> arguments, Locale locale = null)
        {
            var entry = GetTable(tableReference, locale)?.GetEntry(tableEntryReference.Key);
            if (entry == null || string.IsNullOrEmpty(entry.Value))
                return MissingTranslation(tableReference, tableEntryReference);
            return StringTableEntry.Format(entry.Value, arguments);
        }

        /// <summary>What Unity shows for an entry that has no value in the selected locale.</summary>
        internal static string MissingTranslation(TableReference table, TableEntryReference entry)
            => $"No translation found for '{entry.Key}' in {table.TableCollectionName}";
    }
}

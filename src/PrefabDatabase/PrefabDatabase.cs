/*
 * Maps backend object keys to Unity prefabs through a ScriptableObject asset whose two lists are
 * filled in the Inspector. Initialize copies both lists into lookup dictionaries, and GetPrefab,
 * HasKey and GetAllKeys read only those dictionaries, so Initialize must run first. Before that,
 * GetPrefab logs an error and returns null, HasKey reports false and GetAllKeys yields nothing.
 * GetPrefab tries the exact key, then the object type, then gives up with null. GetByCategory
 * filters the raw entries list instead, so it works without Initialize.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SpaceCluster.Core
{
    /// <summary>
    /// Zentrales Prefab-Register für Sektor-Objekte.
    /// Verwaltet Mapping: object_key (Backend) → Unity Prefab
    /// 
    /// Erstellung im Unity Editor:
    ///   Rechtsklick → Create → SpaceCluster → Prefab Database
    ///   Einträge manuell in Inspector hinzufügen.
    /// </summary>
    [CreateAssetMenu(fileName = "PrefabDatabase", menuName = "SpaceCluster/Prefab Database")]
    public class PrefabDatabase : ScriptableObject
    {
        [Header("Prefab-Einträge")]
        [SerializeField] private List<PrefabEntry> entries = new List<PrefabEntry>();

        [Header("Typ-Fallbacks (objectType → generisches Prefab)")]
        [Tooltip("Wird genutzt wenn kein spezifischer objectKey gefunden wurde.\n" +
                 "Key = objectType aus Backend (z.B. 'enemy_spawn', 'asteroid_field').\n" +
                 "Metadata konfiguriert das Verhalten zur Laufzeit.")]
        [SerializeField] private List<PrefabEntry> typeFallbacks = new List<PrefabEntry>();

        // ── Runtime Cache ─────────────────────────────────────────
        private Dictionary<string, GameObject> _prefabCache;
        private Dictionary<string, GameObject> _typeCache;

        /// <summary>
        /// Initialisiert den Cache (muss einmalig beim Start aufgerufen werden)
        /// </summary>
        public void Initialize()
        {
            // New dictionaries are created on every call, so calling Initialize again drops old
            // mappings and picks up edits to the lists.
            _prefabCache = new Dictionary<string, GameObject>();
            _typeCache = new Dictionary<string, GameObject>();

            foreach (var entry in entries)
            {
                // Entries with an empty key or no prefab are skipped without any warning, so they
                // never reach the cache.
                if (string.IsNullOrEmpty(entry.key) || entry.prefab == null)
                {
                    continue;
                }

                // TryAdd keeps the first entry for a key. If two entries are both keyed
                // 'station_a', the earlier one in the list wins and the later one only produces
                // this warning.
                if (!_prefabCache.TryAdd(entry.key, entry.prefab))
                {
                    Debug.LogWarning($"[PrefabDatabase] Doppelter Key '{entry.key}' ignoriert!");
                }
            }

            // Type fallbacks go into their own dictionary, so a type key may equal an object key
            // without a clash.
            foreach (var entry in typeFallbacks)
            {
                if (string.IsNullOrEmpty(entry.key) || entry.prefab == null)
                {
                    continue;
                }

                if (!_typeCache.TryAdd(entry.key, entry.prefab))
                {
                    Debug.LogWarning($"[PrefabDatabase] Doppelter Typ-Key '{entry.key}' ignoriert!");
                }
            }

            Debug.Log($"[PrefabDatabase] {_prefabCache.Count} spezifische Keys, {_typeCache.Count} Typ-Fallbacks geladen.");
        }

        /// <summary>
        /// Holt Prefab für einen Object-Key und optionalen Object-Type.
        /// Reihenfolge: 
        /// 1. objectKey (spezifisch, z.B. "anomaly_crystal_canyon")
        /// 2. objectType (generisch, z.B. "anomaly" – via typeFallbacks)
        /// 3. null (Caller erstellt Platzhalter selbst)
        /// </summary>
        public GameObject GetPrefab(string objectKey, string objectType = null)
        {
            // A null objectKey passes this check and then throws ArgumentNullException from
            // TryGetValue. An empty objectKey never matches, because empty keys are skipped in
            // Initialize.
            if (_prefabCache == null)
            {
                Debug.LogError("[PrefabDatabase] Cache nicht initialisiert! Rufe Initialize() auf.");
                return null;
            }

            // 1. Spezifischer Key
            if (_prefabCache.TryGetValue(objectKey, out var prefab))
            {
                return prefab;
            }

            // 2. Typ-Fallback
            if (!string.IsNullOrEmpty(objectType)
                && _typeCache.TryGetValue(objectType, out var typePrefab))
            {
                // This log fires on every lookup that reaches the fallback. For example, objectKey
                // 'anomaly_x' with objectType 'anomaly' returns the 'anomaly' fallback and logs
                // each time.
                Debug.Log($"[PrefabDatabase] '{objectKey}' nicht gefunden → Typ-Fallback '{objectType}'");
                return typePrefab;
            }

            // Null means neither table matched. A null or empty objectType skips the fallback step
            // entirely.
            return null;
        }

        /// <summary>
        /// Holt alle Prefabs einer bestimmten Kategorie
        /// </summary>
        public List<PrefabEntry> GetByCategory(ObjectCategory category)
        {
            // Reads the serialized list rather than the cache, so the result includes entries that
            // Initialize skipped (empty key, missing prefab, duplicates) and never includes type
            // fallbacks. A new list is built on each call.
            return entries.Where(e => e.category == category).ToList();
        }

        /// <summary>
        /// Prüft ob ein Key existiert
        /// </summary>
        public bool HasKey(string key)
        {
            // Checks only specific keys, not type fallbacks, so this can be false while GetPrefab
            // still returns a fallback prefab.
            return _prefabCache != null && _prefabCache.ContainsKey(key);
        }

        /// <summary>
        /// Gibt alle registrierten Keys zurück
        /// </summary>
        public IEnumerable<string> GetAllKeys()
        {
            // Returns the dictionary's live key collection rather than a copy.
            return _prefabCache?.Keys ?? Enumerable.Empty<string>();
        }

        /// <summary>
        /// Einzelner Prefab-Eintrag
        /// </summary>
        [System.Serializable]
        public class PrefabEntry
        {
            /// <summary>
            /// Duplicates within one list are resolved by Initialize. The same class is used for
            /// typeFallbacks, where this key holds an objectType.
            /// </summary>
            [Tooltip("Eindeutiger Schlüssel aus Backend (object_key)")]
            public string key;

            [Tooltip("Zugeordnetes Unity Prefab")]
            public GameObject prefab;

            [Tooltip("Kategorie für Organisation")]
            public ObjectCategory category;

            [Tooltip("Anzeigename im Editor")]
            public string displayName;
        }

        /// <summary>
        /// Unity serializes enum fields as integers, so inserting or reordering members changes the
        /// category of entries already saved in assets.
        /// </summary>
        public enum ObjectCategory
        {
            AsteroidField,
            Station,
            JumpGate,
            Wreck,
            ResourceNode,
            EnemySpawn,
            POI,
            Other
        }
    }
}

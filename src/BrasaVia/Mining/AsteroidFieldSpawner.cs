/*
 * Reads a flat JSON-like metadata string and turns it into the settings for one asteroid field:
 * count, radius, resource type, amount and respawn delay, with fallbacks. In Start it instantiates
 * that many asteroids as children scattered around this object. InitFromServer or
 * SetMetadataDirectly only store the string, so they must run before Start or the default "{}"
 * makes the field use the inspector fallbacks. Each asteroid gets a layer, a collider if it lacks
 * one, an AsteroidContent and a radar marker. Callers report removals through OnAsteroidDestroyed,
 * and once the tracked list is empty a coroutine waits the respawn delay and spawns the whole
 * field again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrasaVia.Core;
using BrasaVia.Environment;
using BrasaVia.UI;

namespace BrasaVia.Mining
{
    /// <summary>
    /// DEPRECATED: Nutze SectorAsteroidSpawner stattdessen.
    /// </summary>
    [Obsolete("DEPRECATED: Nutze SectorAsteroidSpawner stattdessen. Siehe Docs/asteroid-spawner-migration.md")]
    [RequireComponent(typeof(SectorObject))]
    public class AsteroidFieldSpawner : MonoBehaviour, IServerInitializable
    {
        /// <summary>
        /// One prefab is picked at random for every asteroid; if the list is empty at spawn time,
        /// SpawnField tries to fill it from Resources.
        /// </summary>
        [Header("Asteroiden Prefabs (generisch)")]
        [Tooltip("Kleine Auswahl Asteroiden-Prefabs – werden zufällig gewählt.")]
        [SerializeField] private List<GameObject> asteroidPrefabs = new List<GameObject>();
        /// <summary>
        /// Used by UseDefaults when the metadata is empty, is "{}", or lacks a valid count or
        /// resource_type.
        /// </summary>
        [Header("Fallback-Werte (wenn Metadata fehlt)")]
        [SerializeField] private int   fallbackCount = 10;
        [SerializeField] private float fallbackRadius = 150f;
        [SerializeField] private float fallbackBaseAmount = 50f;
        [SerializeField] private AsteroidResourceType fallbackResourceType = AsteroidResourceType.Tylium;
        private SectorObject _so;
        /// <summary>
        /// Holds the asteroids of the current field. OnAsteroidDestroyed removes entries, and an
        /// empty list is what triggers the respawn.
        /// </summary>
        private List<GameObject> _spawnedAsteroids = new List<GameObject>();
        /// <summary>
        /// Non-null while a respawn is waiting, which keeps OnAsteroidDestroyed from starting a
        /// second one.
        /// </summary>
        private Coroutine   _respawnCoroutine;
        // Metadata-Werte
        private int _count;
        /// <summary>
        /// The values below are set either by ReadMetadata or by UseDefaults before SpawnField
        /// reads them.
        /// </summary>
        private float _radius;
        private float _baseAmount;
        private float _amountMultiplier;
        private int  _respawnSec;
        private AsteroidResourceType _resourceType;
        /// <summary>
        /// Raw text scanned by the Parse helpers. The "{}" default makes ReadMetadata fall back to
        /// defaults if no data was set before Start.
        /// </summary>
        private string _directMetadata = "{}";

        /// <summary>
        /// Interface entry point; parsing is deferred to Start through ReadMetadata.
        /// </summary>
        public void InitFromServer(string metadata)
        {
            SetMetadataDirectly(metadata);
        }

        /// <summary>
        /// Direkte Methode um Metadata zu setzen.
        /// </summary>
        public void SetMetadataDirectly(string metadata)
        {
            // Nothing is validated here. A null string is stored as-is and later treated like an
            // empty one by ReadMetadata.
            _directMetadata = metadata;
            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name} SetMetadataDirectly: '{metadata}' (Länge: {metadata?.Length ?? 0})");
        }
        private void Start()
        {
            _so = GetComponent<SectorObject>();
            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name} Start() - DirectMetadata='{_directMetadata}' (Länge: {_directMetadata?.Length ?? 0})");
            // The order matters: ReadMetadata must fill _count, _radius and the amount fields
            // before SpawnField uses them.
            ReadMetadata();
            SpawnField();
        }

        private void OnDestroy()
        {
            // Stops a respawn that is still waiting, so that it cannot call SpawnField on this
            // object afterwards.
            if (_respawnCoroutine != null)
                StopCoroutine(_respawnCoroutine);
        }

        // -----------------------------------------------------------------
        // Metadata lesen
        // -----------------------------------------------------------------

        private void ReadMetadata()
        {
            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name} ReadMetadata() - DirectMetadata: '{_directMetadata}'");
            
            // Only an empty string or exactly "{}" counts as missing data; anything else, even "{
            // }", goes through the key scans below.
            if (string.IsNullOrEmpty(_directMetadata) || _directMetadata == "{}")
            {
                Debug.LogWarning($"[AsteroidFieldSpawner] {gameObject.name}: Keine spawn_data, nutze Fallback-Werte.");
                UseDefaults();
                return;
            }

            // Pflichtfelder
            _count = ParseInt("count", 0);
            // Count is required. A missing, non-numeric or non-positive value aborts to
            // UseDefaults, which overwrites every value set so far.
            if (_count <= 0)
            {
                Debug.LogError($"[AsteroidFieldSpawner] {gameObject.name}: 'count' fehlt oder ungültig in spawn_data!");
                UseDefaults();
                return;
            }

            // spawn_radius oder density (density wird zu Radius gemappt)
            float radiusFromData = ParseFloat("spawn_radius", 0f);
            // An explicit positive spawn_radius wins; zero, a negative value or a missing key
            // falls through to density.
            if (radiusFromData > 0)
            {
                _radius = radiusFromData;
            }
            else
            {
                // density: 0.0 (sparse, 80m) - 1.0 (dense, 300m)
                float density = ParseFloat("density", 0.5f);
                // Density is clamped to 0..1 and mapped onto 80..300 m. For example, 0.5 (also the
                // value used when the key is missing) gives 80 + 0.5 * 220 = 190 m, and 2.0 gives
                // 300 m.
                _radius = Mathf.Lerp(80f, 300f, Mathf.Clamp01(density));
            }

            // resource_type (String wie "tylium", "titanium", "tylonite", "voidcrystal")
            string resourceTypeStr = ParseString("resource_type").ToLower();
            // ParseString returns "" when the key is missing or its value is not a quoted string,
            // so a numeric resource_type also ends up in the defaults here.
            if (string.IsNullOrEmpty(resourceTypeStr))
            {
                Debug.LogError($"[AsteroidFieldSpawner] {gameObject.name}: 'resource_type' fehlt in spawn_data!");
                UseDefaults();
                return;
            }

            // base_amount
            _baseAmount = ParseFloat("base_amount", 0f);
            // A missing or non-positive base_amount takes a per-resource default. Names not
            // listed, including the aliases "tylonit" and "void" accepted further down, get 50.
            if (_baseAmount <= 0)
            {
                // Fallback-Default pro Ressource
                switch (resourceTypeStr)
                {
                    case "tylium":    _baseAmount = 50f;  break;
                    case "ferro":     _baseAmount = 50f;  break; // Legacy: ferro = tylium
                    case "titanium":  _baseAmount = 60f;  break;
                    case "tylonite":  _baseAmount = 80f;  break;
                    case "voidcrystal": _baseAmount = 120f; break;
                    default:          _baseAmount = 50f; break;
                }
            }

            // amount_multiplier (multiplikative Variation)
            _amountMultiplier = ParseFloat("amount_multiplier", 0f);
            // A missing or non-positive multiplier becomes 1, so the final amount equals the base
            // amount.
            if (_amountMultiplier <= 0)
                _amountMultiplier = 1f;

            _respawnSec = ParseInt("respawn_sec", 0);
            // A missing or non-positive respawn_sec becomes 300 seconds.
            if (_respawnSec <= 0)
                _respawnSec = 300; // 5 Minuten Default

            // resource_type von Server → AsteroidResourceType Enum
            switch (resourceTypeStr)
            {
                case "ferro":   // Legacy: Ferro-Erz = Tylium
                case "tylium":  _resourceType = AsteroidResourceType.Tylium; break;
                case "titanium": _resourceType = AsteroidResourceType.Titanium; break;
                case "tylonite": case "tylonit": _resourceType = AsteroidResourceType.Tylonite; break;
                case "voidcrystal": case "void": _resourceType = AsteroidResourceType.VoidCrystal; break;
                // An unrecognised name maps to the inspector's fallbackResourceType, while its
                // base amount default above stays 50.
                default: _resourceType = fallbackResourceType; break;
            }

            // The density shown in this log is parsed again only for display; the radius has
            // already been derived.
            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name} @ {transform.position} geladen: " +
                     $"{_count}x {_resourceType} ({(radiusFromData > 0 ? "spawn_radius" : $"density={ParseFloat("density", 0.5f):F1}")}, radius={_radius:F0}m, " +
                     $"amount={_baseAmount*_amountMultiplier:F0}, respawn={_respawnSec}s)");
        }

        /// <summary>
        /// Overwrites all six values together, so partially read metadata is never mixed with
        /// fallbacks.
        /// </summary>
        private void UseDefaults()
        {
            _count            = fallbackCount;
            _radius           = fallbackRadius;
            _baseAmount       = fallbackBaseAmount;
            _amountMultiplier = 1f;
            _respawnSec       = 300; // Fallback: 5 Minuten
            _resourceType     = fallbackResourceType;
        }

        // -----------------------------------------------------------------
        // Asteroiden generieren
        // -----------------------------------------------------------------

        private void SpawnField()
        {
            // The loaded prefab is added to the serialized list, so later respawns reuse it
            // without loading it again.
            if (asteroidPrefabs == null || asteroidPrefabs.Count == 0)
            {
                GameObject generic = Resources.Load<GameObject>("SectorObjects/default_asteroid");
                if (generic != null) asteroidPrefabs.Add(generic);
                else
                {
                    Debug.LogError("[AsteroidFieldSpawner] Keine Asteroiden-Prefabs! Lege ein Prefab unter Resources/SectorObjects/default_asteroid ab.");
                    return;
                }
            }

            // Only the tracking list is cleared. A respawn runs only after the list has emptied,
            // so normally nothing is still being tracked.
            _spawnedAsteroids.Clear();

            for (int i = 0; i < _count; i++)
            {
                // The integer Random.Range excludes the upper bound, giving indices 0..Count-1.
                // Null entries are skipped, so fewer than _count asteroids can spawn.
                GameObject prefab = asteroidPrefabs[UnityEngine.Random.Range(0, asteroidPrefabs.Count)];
                if (prefab == null) continue;

                // A point inside a sphere of _radius; scaling y by 0.2 flattens it into a belt, so
                // a 150 m radius gives at most ±30 m of vertical spread.
                Vector3 offset    = UnityEngine.Random.insideUnitSphere * _radius;
                offset.y *= 0.2f;
                Vector3 spawnPos  = transform.position + offset;
                Quaternion rot    = UnityEngine.Random.rotation;

                // Parented to this transform, so the asteroids follow the spawner and are
                // destroyed along with it.
                GameObject ast    = Instantiate(prefab, spawnPos, rot, transform);
                // A uniform scale of 6–14 replaces the prefab's scale. The collider radius of 5
                // added below is in local units, so at scale 10 it covers about 50 m.
                ast.transform.localScale = Vector3.one * UnityEngine.Random.Range(6f, 14f);

                // === LAYER ===
                // Asteroid-Layer (falls vorhanden), sonst Enemy
                int asteroidLayer = LayerMask.NameToLayer("Asteroid");
                // NameToLayer returns -1 for an undefined name. If neither layer exists, the
                // prefab keeps its own layer.
                if (asteroidLayer == -1) asteroidLayer = LayerMask.NameToLayer("Enemy"); // Fallback
                if (asteroidLayer != -1) ast.layer = asteroidLayer;

                // === KOLLIDER hinzufuegen ===
                if (ast.GetComponent<Collider>() == null)
                {
                    // Added only when the prefab has no collider of any kind.
                    SphereCollider col = ast.AddComponent<SphereCollider>();
                    col.radius = 5f;
                    Debug.LogWarning($"[AsteroidFieldSpawner] Asteroid-Prefab hat keinen Collider - SphereCollider hinzugefügt!");
                }

                // === RESSOURCEN-FELD ===
                // AsteroidContent ist die Mining-Ressourcen-Komponente.
                AsteroidContent ac = ast.GetComponent<AsteroidContent>();
                // An existing AsteroidContent is reused. Initialize receives base times
                // multiplier, for example 80 * 1.5 = 120.
                if (ac == null) ac = ast.AddComponent<AsteroidContent>();
                ac.Initialize(_resourceType, _baseAmount * _amountMultiplier);

                // === RADAR-Marker ===
                RadarBlipMarker rbm = ast.GetComponent<RadarBlipMarker>();
                if (rbm == null) rbm = ast.AddComponent<RadarBlipMarker>();
                rbm.blipType = RadarBlipType.Asteroid;

                _spawnedAsteroids.Add(ast);
            }

            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name}: " +
                     $"{_spawnedAsteroids.Count} Asteroiden gespawnt.");
        }

        // -----------------------------------------------------------------
        // Respawn-Logik (vom Mining-System aufgerufen)
        // -----------------------------------------------------------------

        /// <summary>Vom Mining-System aufrufen wenn ein Asteroid abgebaut wird.</summary>
        public void OnAsteroidDestroyed(GameObject asteroid)
        {
            // Removing an object that isn't tracked changes nothing, but the emptiness check still
            // runs.
            _spawnedAsteroids.Remove(asteroid);

            // The respawn is scheduled only once the field is fully mined and no respawn is
            // already pending.
            if (_spawnedAsteroids.Count == 0 && _respawnCoroutine == null)
            {
                Debug.Log($"[AsteroidFieldSpawner] {gameObject.name}: Alle Asteroiden abgebaut. " +
                         $"Respawn in {_respawnSec}s.");
                _respawnCoroutine = StartCoroutine(RespawnAfterDelay());
            }
        }

        private IEnumerator RespawnAfterDelay()
        {
            // WaitForSeconds counts scaled game time.
            yield return new WaitForSeconds(_respawnSec);
            Debug.Log($"[AsteroidFieldSpawner] {gameObject.name}: Respawn!");
            SpawnField();
            // Cleared after spawning, so the next full depletion can schedule another respawn.
            _respawnCoroutine = null;
        }

        // -----------------------------------------------------------------
        // Simple JSON helper (für einfache Dictionaries)
        // -----------------------------------------------------------------

        private string ParseString(string key)
        {
            // Matches "key":" with no whitespace after the colon, and the value runs up to the
            // next double quote; for example {"resource_type":"Tylium"} gives "Tylium".
            string searchKey = "\"" + key + "\":\"";
            int start = _directMetadata.IndexOf(searchKey, StringComparison.Ordinal);
            // Returns "" rather than null, so the caller's ToLower always receives a string.
            if (start < 0) return "";
            
            int valueStart = start + searchKey.Length;
            int valueEnd = _directMetadata.IndexOf('"', valueStart);
            if (valueEnd < 0) return "";
            
            return _directMetadata.Substring(valueStart, valueEnd - valueStart);
        }

        private int ParseInt(string key, int defaultValue = 0)
        {
            // The first occurrence wins. The surrounding quotes keep "count" from matching inside
            // another key such as "amount".
            string searchKey = "\"" + key + "\":";
            int start = _directMetadata.IndexOf(searchKey, StringComparison.Ordinal);
            if (start < 0) return defaultValue;
            
            int valueStart = start + searchKey.Length;
            int valueEnd = valueStart;
            
            // Ziffern
            while (valueEnd < _directMetadata.Length && (char.IsDigit(_directMetadata[valueEnd]) || _directMetadata[valueEnd] == '-'))
                valueEnd++;
            
            if (valueEnd == valueStart) return defaultValue;
            
            return int.TryParse(_directMetadata.Substring(valueStart, valueEnd - valueStart), out int result) ? result : defaultValue;
        }

        private float ParseFloat(string key, float defaultValue = 0f)
        {
            string searchKey = "\"" + key + "\":";
            int start = _directMetadata.IndexOf(searchKey, StringComparison.Ordinal);
            if (start < 0) return defaultValue;
            
            int valueStart = start + searchKey.Length;
            int valueEnd = valueStart;
            
            // Ziffern und Dezimalpunkt
            while (valueEnd < _directMetadata.Length && (char.IsDigit(_directMetadata[valueEnd]) || _directMetadata[valueEnd] == '.' || _directMetadata[valueEnd] == '-'))
                valueEnd++;
            
            if (valueEnd == valueStart) return defaultValue;
            
            return float.TryParse(_directMetadata.Substring(valueStart, valueEnd - valueStart), 
                                  System.Globalization.NumberStyles.Float, 
                                  System.Globalization.CultureInfo.InvariantCulture, 
                                  out float result) ? result : defaultValue;
        }
    }
}

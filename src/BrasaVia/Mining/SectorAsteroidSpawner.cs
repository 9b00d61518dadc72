/*
 * Fetches a sector's spawn list from a backend over HTTP and keeps only the "asteroid_field"
 * entries. Each entry's spawn_data text becomes an AsteroidFieldEntry with defaults applied, and
 * unless the sector is server-managed, each field's asteroids are instantiated in world space.
 * Start chooses the sector key from the inspector or PlayerPrefs and runs LoadAndSpawn as a
 * coroutine. BuildEntry reads count, radius or density, resource type, amounts and the respawn
 * time through SpawnDataHelper, a small parser for flat key/value objects. Spawned objects get
 * content, a kinematic rigidbody, a collider, a radar marker and a layer, and are recorded per
 * entry in spawnedAsteroids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using BrasaVia.Network;
using BrasaVia.Environment;
using BrasaVia.UI;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Asteroid-Spawner fuer SECTOR-SCALE Mining.
    ///
    /// Liest beim Start alle spawn_type="asteroid_field" Eintraege von
    /// der Server-API und generiert die konfigurierten Asteroiden-Felder.
    ///
    /// spawn_data (JSON):
    ///   { "count": int, "spawn_radius": float, "resource_type": "string",
    ///     "base_amount": float, "amount_multiplier": float, "respawn_sec": int }
    ///
    /// Layout: Mehrere Felder pro Sektor, jedes mit eigener Konfiguration.
    /// </summary>
    public class SectorAsteroidSpawner : MonoBehaviour
    {
        [Header("Konfiguration")]
        [Tooltip("Sektorschlüssel -- leer = aus PlayerPrefs")]
        public string sectorKey = "";
        [Tooltip("Generische Asteroiden-Prefabs (werden zufällig gewählt)")]
        public List<GameObject> asteroidPrefabs = new List<GameObject>();
        [Tooltip("Optionales manuelles Mapping: PrefabName -> Prefab (für schnelles Testen ohne Resources/)")]
        public PrefabMapping[] asteroidPrefabOverrides = Array.Empty<PrefabMapping>();

        [System.Serializable]
        public struct PrefabMapping
        {
            public string prefabName;
            public GameObject prefab;
        }
        [Header("Fallback-Werte (wenn Metadata fehlt)")]
        [SerializeField] private int   fallbackCount   = 10;
        [SerializeField] private float fallbackBaseAmount = 50f;
        [SerializeField] private AsteroidResourceType fallbackResourceType = AsteroidResourceType.Tylium;

        /// <summary>
        /// Rebuilt from scratch on every successful LoadAndSpawn.
        /// </summary>
        private readonly List<AsteroidFieldEntry> _fields = new List<AsteroidFieldEntry>();
        /// <summary>
        /// Set only after the response parsed, even if it held no asteroid fields. A network or
        /// JSON failure leaves it false.
        /// </summary>
        private bool _loaded;

        private void Start()
        {
            string key = !string.IsNullOrEmpty(sectorKey)
                ? sectorKey
                : PlayerPrefs.GetString("sc_current_sector", "alpha-prime");
            StartCoroutine(LoadAndSpawn(key));
        }

        // -----------------------------------------------------------------
        // Network: Spawns laden von Server
        // -----------------------------------------------------------------

        private IEnumerator LoadAndSpawn(string key)
        {
            // The base address comes from PlayerPrefs with a built-in default. The escaped sector
            // key keeps spaces or slashes from changing the path.
            string authUrl = PlayerPrefs.GetString("sc_auth_url", "https://auth.sector-backend.example");
            string url     = $"{authUrl}/sectors/{Uri.EscapeDataString(key)}/spawns";
            string token   = BackendAPI.AuthToken;

            Debug.Log($"[SectorAsteroidSpawner] Lade Spawns: {url}");

            using var uwr = UnityWebRequest.Get(url);
            // The bearer header is sent only when a token exists; otherwise the request goes out
            // without authorization.
            if (!string.IsNullOrEmpty(token))
                uwr.SetRequestHeader("Authorization", $"Bearer {token}");

            // The coroutine is suspended here until the request finishes.
            yield return uwr.SendWebRequest();

            // Any non-success result ends the load with nothing spawned and _loaded still false.
            if (uwr.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"[SectorAsteroidSpawner] Fehler: {uwr.error}");
                yield break;
            }

            SpawnResponseWrapper wrapper = new SpawnResponseWrapper();
            // JsonUtility does not parse a top-level array, so the response text is wrapped as
            // {"items": ...} to fit SpawnResponseWrapper. A null result becomes an empty wrapper.
            try { wrapper = JsonUtility.FromJson<SpawnResponseWrapper>("{\"items\":" + uwr.downloadHandler.text + "}") ?? new SpawnResponseWrapper(); }
            catch (Exception ex)
            {
                Debug.LogWarning($"[SectorAsteroidSpawner] JSON-Fehler: {ex.Message}");
                yield break;
            }

            // Alte Felder entfernen
            _fields.Clear();

            // Nur asteroid_field Spawns verarbeiten
            foreach (SpawnDto dto in wrapper.items)
            {
                // Both an empty spawnType and any other type are skipped.
                if (string.IsNullOrEmpty(dto.spawnType)) continue;
                if (dto.spawnType != "asteroid_field") continue;

                // BuildEntry returns null when count or resource_type is invalid, so such entries
                // are dropped rather than filled with fallbacks.
                AsteroidFieldEntry field = BuildEntry(dto);
                if (field != null)
                    _fields.Add(field);
            }

            _loaded = true;
            Debug.Log($"[SectorAsteroidSpawner] {_fields.Count} Asteroid-Felder für Sektor '{key}'");

            // Server-verwalteter Sektor: lokales Spawnen ueberspringen, der Server repliziert die Welt.
            // Sonst: lokal spawnen.
            if (BrasaVia.Network.WorldEntityManager.IsServerManagedSector(key))
            {
                Debug.Log($"[SectorAsteroidSpawner] Sektor '{key}' ist server-verwaltet — lokales Asteroiden-Spawnen uebersprungen (Server repliziert die Welt).");
            }
            else
            {
                foreach (AsteroidFieldEntry field in _fields)
                    SpawnField(field);
            }
        }

        // -----------------------------------------------------------------
        // Spawn-Logik
        // -----------------------------------------------------------------

        private void SpawnField(AsteroidFieldEntry entry)
        {
            // Prefabs are loaded lazily on the first field, and an empty result aborts every
            // field.
            if (asteroidPrefabs.Count == 0)
            {
                foreach (GameObject go in Resources.LoadAll<GameObject>("Asteroids"))
                    if (go.name.StartsWith("Rock")) asteroidPrefabs.Add(go);

                if (asteroidPrefabs.Count == 0)
                {
                    Debug.LogError("[SectorAsteroidSpawner] Keine Asteroiden-Prefabs unter Resources/Asteroids/ gefunden!");
                    return;
                }
                Debug.Log($"[SectorAsteroidSpawner] [OK] {asteroidPrefabs.Count} Asteroid-Prefabs geladen (Auto-Load)");
            }

            Debug.Log($"[SectorAsteroidSpawner] Spawne Feld '{entry.displayLabel ?? entry.resourceType.ToString()}': " +
                     $"{entry.count}x {entry.resourceType} @ {entry.center} (Radius {entry.radius:F0}m, " +
                     $"Amount {entry.finalAmount:F0}, Respawn {entry.respawnSec}s)");

            for (int i = 0; i < entry.count; i++)
            {
                GameObject prefab = asteroidPrefabs[UnityEngine.Random.Range(0, asteroidPrefabs.Count)];
                if (prefab == null) continue;

                // With a 190 m radius, the flattening gives at most ±38 m of vertical spread.
                Vector3 offset = UnityEngine.Random.insideUnitSphere * entry.radius;
                offset.y *= 0.2f; // Flacher Gürtel
                Vector3 pos = entry.center + offset;
                Quaternion rot = UnityEngine.Random.rotation;

                // Not parented: each asteroid sits in world space at the field centre plus the
                // offset.
                GameObject go = Instantiate(prefab, pos, rot);
                // Uses the label or the resource name plus the loop index, for example
                // "Tylium_Asteroid_3"; prefabs skipped as null leave gaps in the numbering.
                go.name = $"{entry.displayLabel ?? entry.resourceType.ToString()}_Asteroid_{i}";

                // === RESSOURCEN-FELD ===
                AsteroidContent ac = go.GetComponent<AsteroidContent>();
                if (ac == null) ac = go.AddComponent<AsteroidContent>();
                // Every asteroid in a field receives the same precomputed finalAmount.
                ac.Initialize(entry.resourceType, entry.finalAmount);

                // === KINEMATISCHER RIGIDBODY ===
                if (go.GetComponent<Rigidbody>() == null)
                {
                    // Gravity off and kinematic, so physics neither drops nor pushes the asteroid
                    // while its collider still takes part in contacts.
                    Rigidbody rb = go.AddComponent<Rigidbody>();
                    rb.useGravity = false;
                    rb.isKinematic = true;
                }

                // === COLLIDER falls nicht vorhanden ===
                if (go.GetComponent<Collider>() == null)
                {
                    // Added only when the prefab has no collider. No scale is applied here, so the
                    // radius stays 5 units times the prefab's own scale.
                    SphereCollider col = go.AddComponent<SphereCollider>();
                    col.radius = 5f;
                    col.isTrigger = false;
                }

                // === RADAR-Marker ===
                RadarBlipMarker rbm = go.GetComponent<RadarBlipMarker>();
                if (rbm == null) rbm = go.AddComponent<RadarBlipMarker>();
                rbm.blipType = RadarBlipType.Asteroid;

                // Layer setzen
                int asteroidLayer = LayerMask.NameToLayer("Asteroid");
                // Set only if an "Asteroid" layer is defined; there is no fallback layer.
                if (asteroidLayer >= 0) go.layer = asteroidLayer;

                // Appended on every SpawnField call for this entry.
                entry.spawnedAsteroids.Add(go);
            }

            Debug.Log($"[SectorAsteroidSpawner] Feld '{entry.displayLabel ?? entry.resourceType.ToString()}' " +
                     $"gespawnt: {entry.spawnedAsteroids.Count} Asteroiden");
        }

        private AsteroidFieldEntry BuildEntry(SpawnDto dto)
        {
            SpawnDataHelper data = ParseSpawnData(dto.spawnData);

            // Pflichtfelder
            int count = data.GetInt("count", 0);
            // Count is required; a missing or non-positive value rejects the whole entry.
            if (count <= 0)
            {
                Debug.LogError($"[SectorAsteroidSpawner] Spawn-ID {dto.id}: 'count' fehlt oder ungültig in spawn_data!");
                return null;
            }

            // GetString with "" as fallback keeps ToLower from ever seeing null.
            string resourceTypeStr = data.GetString("resource_type", "").ToLower();
            if (string.IsNullOrEmpty(resourceTypeStr))
            {
                Debug.LogError($"[SectorAsteroidSpawner] Spawn-ID {dto.id}: 'resource_type' fehlt in spawn_data!");
                return null;
            }

            // spawn_radius oder abgeleitet aus density (falls vorhanden)
            float radiusFromData = data.GetFloat("spawn_radius", 0f);
            float r;
            if (radiusFromData > 0)
            {
                r = radiusFromData;
            }
            else
            {
                // density: 0.0 (sparse, 80m) - 1.0 (dense, 300m)
                float density = data.GetFloat("density", 0.5f);
                r = Mathf.Lerp(80f, 300f, Mathf.Clamp01(density));
            }

            // base_amount
            float baseAmount = data.GetFloat("base_amount", 0f);
            if (baseAmount <= 0)
            {
                switch (resourceTypeStr)
                {
                    case "tylium":    baseAmount = 50f;  break;
                    case "ferro":     baseAmount = 50f;  break; // Legacy: ferro = tylium
                    case "titanium":  baseAmount = 60f;  break;
                    case "tylonite":  baseAmount = 80f;  break;
                    case "voidcrystal": baseAmount = 120f; break;
                    // Unlisted names use the inspector's fallbackBaseAmount here, not a fixed 50.
                    default:          baseAmount = fallbackBaseAmount; break;
                }
            }

            // amount_multiplier
            float amountMultiplier = data.GetFloat("amount_multiplier", 1f);
            if (amountMultiplier <= 0)
                amountMultiplier = 1f;

            // A missing, zero or negative value all end up as 300 seconds.
            int     respawn = data.GetInt("respawn_sec", 300);
            if (respawn <= 0) respawn = 300; // 5 Minuten Default

            // resource_type von Server → AsteroidResourceType Enum
            AsteroidResourceType res;
            switch (resourceTypeStr)
            {
                case "ferro":   // Legacy: ferro = tylium
                case "tylium":  res = AsteroidResourceType.Tylium; break;
                case "titanium":   res = AsteroidResourceType.Titanium; break;
                case "tylonite":  case "tylonit":   res = AsteroidResourceType.Tylonite; break;
                case "voidcrystal": case "void":   res = AsteroidResourceType.VoidCrystal; break;
                // An unknown name maps to the inspector's fallback type.
                default:        res = fallbackResourceType; break;
            }

            // finalAmount is precomputed, for example titanium with no base_amount and a
            // multiplier of 2 gives 60 * 2 = 120.
            return new AsteroidFieldEntry
            {
                id               = dto.id,
                center           = new Vector3(dto.posX, dto.posY, dto.posZ),
                radius           = r,
                count            = count,
                resourceType     = res,
                baseAmount       = baseAmount,
                amountMultiplier = amountMultiplier,
                finalAmount      = baseAmount * amountMultiplier,
                respawnSec       = respawn,
                displayLabel     = dto.displayLabel,
            };
        }

        // -----------------------------------------------------------------
        // JSON helper
        // -----------------------------------------------------------------

        private static SpawnDataHelper ParseSpawnData(string json)
        {
            // An empty string or "{}" yields a helper with no keys, so every getter returns its
            // fallback and BuildEntry then rejects the entry for count.
            if (string.IsNullOrEmpty(json) || json == "{}")
                return new SpawnDataHelper("{}");
            return new SpawnDataHelper(json);
        }

        // -----------------------------------------------------------------
        // DTOs
        // -----------------------------------------------------------------

        [Serializable]
        private class SpawnResponseWrapper
        {
            /// <summary>
            /// Starts as an empty array instead of null.
            /// </summary>
            public SpawnDto[] items = Array.Empty<SpawnDto>();
        }

        /// <summary>
        /// JsonUtility matches public field names to JSON keys exactly, so these names fix the
        /// expected response shape. spawnData holds JSON text as a plain string.
        /// </summary>
        [Serializable]
        private class SpawnDto
        {
            public int    id;
            public string sectorKey;
            public string spawnType;
            public float  posX;
            public float  posY;
            public float  posZ;
            public float  radius;
            public string displayLabel;
            public string spawnData;
        }

        /// <summary>
        /// The parsed, defaulted settings of one field, plus the objects spawned for it.
        /// </summary>
        private class AsteroidFieldEntry
        {
            public int    id;
            public Vector3 center;
            public float  radius;
            public int    count;
            public AsteroidResourceType resourceType;
            public float  baseAmount;
            public float  amountMultiplier;
            public float  finalAmount;
            public int    respawnSec;
            public string displayLabel;
            /// <summary>
            /// The reference is readonly, but SpawnField keeps adding to the list.
            /// </summary>
            public readonly List<GameObject> spawnedAsteroids = new List<GameObject>();
        }

        /// <summary>
        /// Simple JSON Helper für flache Schlüssel-Wert-Objekte.
        /// </summary>
        private class SpawnDataHelper
        {
            /// <summary>
            /// Each value is stored as an int, a float or a string, depending on which conversion
            /// succeeds first.
            /// </summary>
            private readonly Dictionary<string, object> _data = new Dictionary<string, object>();

            public SpawnDataHelper(string json)
            {
                try
                {
                    json = json.Trim();
                    // Only input wrapped in braces is read; anything else leaves the dictionary
                    // empty.
                    if (json.StartsWith("{") && json.EndsWith("}"))
                    {
                        json = json.Substring(1, json.Length - 2); // Entferne {}
                        
                        // Einfaches Parsen: teile nach Komma und erste Doppelpunkt
                        string[] pairs = json.Split(',');
                        foreach (string pair in pairs)
                        {
                            // Split only at the first colon, so the value part can itself contain
                            // colons.
                            string[] parts = pair.Split(new char[] { ':' }, 2);
                            if (parts.Length == 2)
                            {
                                // For the pair "count": 12 this gives the key count and the value
                                // "12", with whitespace and quotes stripped from both ends.
                                string key = parts[0].Trim().Trim('"');
                                string value = parts[1].Trim().Trim('"');
                                
                                // Versuche zu Typen zu konvertieren
                                if (int.TryParse(value, out int intVal))
                                    _data[key] = intVal;
                                else if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float floatVal))
                                    _data[key] = floatVal;
                                else
                                    _data[key] = value;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Pairs stored before the exception remain available to the getters.
                    Debug.LogWarning($"[SpawnDataHelper] JSON-Parse-Fehler: {ex.Message}");
                }
            }

            public string GetString(string key, string fallback = "")
            {
                return _data.TryGetValue(key, out object val) ? val.ToString() : fallback;
            }

            public int GetInt(string key, int fallback = 0)
            {
                if (_data.TryGetValue(key, out object val))
                {
                    if (val is int intVal) return intVal;
                    // A value stored as a float, such as 12.5, fails both checks and returns the
                    // fallback, so a fractional count rejects the entry.
                    if (int.TryParse(val.ToString(), out int parsed)) return parsed;
                }
                return fallback;
            }

            public float GetFloat(string key, float fallback = 0f)
            {
                if (_data.TryGetValue(key, out object val))
                {
                    if (val is float floatVal) return floatVal;
                    // Stored ints are widened, so "spawn_radius": 200 still reads as 200f.
                    if (val is int intVal) return intVal;
                    if (float.TryParse(val.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float parsed)) return parsed;
                }
                return fallback;
            }
        }
    }
}

/*
 * Keeps one radar blip per nearby target transform around the player ship. PlayerSpawner's
 * ship-ready and despawn events start and stop tracking. While a ship is tracked, Update runs
 * UpdateRadar at most once per updateInterval. Each run gathers targets from the Enemy and
 * Asteroid physics layers, the Station tag and every RadarBlipMarker within radarRange. Blips
 * whose target left that set or was destroyed are removed, and each new target gets a
 * type-specific prefab with a RadarBlip attached. _blips and _blipCache hold the same blips and
 * are changed together. Start separately wires the two map buttons to toggle the sector and galaxy
 * maps.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// Radar-Anzeige im Cockpit-HUD (Star Citizen-Style).
    /// Zeigt Blips für Schiffe, Stationen, JumpGates, Asteroiden relativ zum Spieler.
    /// 
    /// Setup:
    /// 1. Canvas → RadarContainer (RectTransform, rund mit Image + Mask)
    /// 2. RadarUI MonoBehaviour am RadarContainer
    /// 3. Blip-Prefabs erstellen (Icon + Color)
    /// 4. Blips werden dynamischi erstellt/gelöscht je nach Nähe
    /// </summary>
    public class RadarUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Radar-Container (rundes Image mit Mask)")]
        public RectTransform radarContainer;

        [Tooltip("Radar-Background (rundes Bild)")]
        public Image radarBackground;

        [Tooltip("Spieler-Schiff Icon in Radar-Mitte")]
        public Image playerShipIcon;

        [Header("Radar Settings")]
        [Tooltip("Radar-Radius in Unity-Units (liest aus GameSession.RadarRange)")]
        public float radarRange = 1000f;

        [Tooltip("UI-Skalierung (Radar-Radius in Pixeln)")]
        public float radarUIRadius = 150f;

        [Tooltip("Update-Frequenz (Sekunden)")]
        public float updateInterval = 0.2f;

        [Header("Radar Blip Prefabs")]
        [Tooltip("Prefab für feindliche Schiffe (rotes Dreieck)")]
        public GameObject enemyBlipPrefab;

        [Tooltip("Prefab für freundliche Schiffe (grünes Dreieck)")]
        public GameObject friendlyBlipPrefab;

        [Tooltip("Prefab für Stationen (blaues Quadrat)")]
        public GameObject stationBlipPrefab;

        [Tooltip("Prefab für Asteroiden (grauer Kreis)")]
        public GameObject asteroidBlipPrefab;

        [Tooltip("Prefab für Items/Drops (orange Raute)")]
        public GameObject itemBlipPrefab;

        [Tooltip("Prefab für Wracks (gelbes Kreuz) — optional, leer = Asteroid-Blip als Fallback")]
        public GameObject wreckBlipPrefab;

        [Header("Map Buttons")]
        [Tooltip("Button: Sektormap öffnen (N-Taste)")]
        public Button sectorMapButton;

        [Tooltip("Button: Galaxymap öffnen (M-Taste)")]
        public Button galaxyMapButton;

        private MouseSteering _playerShip;
        private List<RadarBlip> _blips = new List<RadarBlip>();
        /// <summary>
        /// Maps each target transform to its blip, so a target found again on the next sweep keeps
        /// its existing blip instead of getting a new one.
        /// </summary>
        private Dictionary<Transform, RadarBlip> _blipCache = new Dictionary<Transform, RadarBlip>(); // Für Stabilität
        private float _lastUpdateTime = 0f;
        
        // Wiederverwendbare Puffer (vermeidet GC-Alloc pro Frame)
        private Collider[] _enemyBuffer = new Collider[100];
        /// <summary>
        /// Both buffers hold 100 entries. OverlapSphereNonAlloc fills at most that many colliders
        /// per layer per sweep and leaves any further hits out.
        /// </summary>
        private Collider[] _asteroidBuffer = new Collider[100];

        private void OnEnable()
        {
            PlayerSpawner.OnPlayerShipReady += OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned += OnShipDespawned;
        }

        private void OnDisable()
        {
            PlayerSpawner.OnPlayerShipReady -= OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned -= OnShipDespawned;
            _playerShip = null;
            // Destroys every blip so that a disabled radar shows no icons and starts from an empty
            // cache when re-enabled.
            ClearBlips();
        }

        private void OnShipReady(GameObject ship)
        {
            // Tracking only starts for a ship that has a MouseSteering somewhere in its hierarchy.
            // Otherwise the radar stays idle.
            var steering = ship.GetComponentInChildren<MouseSteering>();
            if (steering != null)
                Initialize(steering);
        }

        private void OnShipDespawned()
        {
            _playerShip = null;
            ClearBlips();
        }

        private void Start()
        {
            // === Map-Button Listeners ===
            if (sectorMapButton != null)
            {
                // The lambda looks up SectorMapController.Instance at click time, so a controller
                // created after Start is still found.
                sectorMapButton.onClick.AddListener(() =>
                {
                    var controller = SectorMapController.Instance;
                    if (controller != null)
                        controller.Toggle();
                    else
                        Debug.LogWarning("[RadarUI] SectorMapController nicht gefunden!");
                });
            }

            if (galaxyMapButton != null)
            {
                galaxyMapButton.onClick.AddListener(() =>
                {
                    var mapController = MapController.Instance;
                    if (mapController != null)
                        mapController.Toggle();
                    else
                        Debug.LogWarning("[RadarUI] MapController (GalaxyMap) nicht gefunden!");
                });
            }
        }

        private void Initialize(MouseSteering playerShip)
        {
            _playerShip = playerShip;
            
            // === Setze radarRange auf Standardwert, wenn GameSession vorhanden ===
            if (GameSession.Instance != null)
            {
                radarRange = 1000f;
            }

            // === Sicherstelle Mask auf Radar-Background (Kreis-Figur) ===
            if (radarBackground != null)
            {
                var mask = radarBackground.GetComponent<Mask>();
                // The Mask is added only if one is missing, so repeated ship spawns don't stack
                // components. showMaskGraphic keeps the round background visible while it clips.
                if (mask == null)
                {
                    var maskComponent = radarBackground.gameObject.AddComponent<Mask>();
                    maskComponent.showMaskGraphic = true;
                }
            }
        }

        private void Update()
        {
            if (_playerShip == null) return;

            // === Throttle Updates (Performance) ===
            if (Time.time - _lastUpdateTime < updateInterval) return;
            // The time is stamped only when a sweep runs. With updateInterval 0.2, a sweep at time
            // 3.00 makes every frame before 3.20 return early.
            _lastUpdateTime = Time.time;

            UpdateRadar();
        }

        private void UpdateRadar()
        {
            // === Sammle alle Objekte im Radar-Radius ===
            Vector3 playerPos = _playerShip.transform.position;
            // Rebuilt on each sweep. Being a set, it merges an object found by several sources,
            // such as a Station-tagged object that also has a RadarBlipMarker, into one entry.
            HashSet<Transform> detectedObjects = new HashSet<Transform>();

            // === Physics.OverlapSphereNonAlloc: Enemies ===
            int enemyCount = Physics.OverlapSphereNonAlloc(playerPos, radarRange, _enemyBuffer, LayerMask.GetMask("Enemy"));
            for (int i = 0; i < enemyCount; i++)
                detectedObjects.Add(_enemyBuffer[i].transform);

            // === Physics.OverlapSphereNonAlloc: Asteroiden ===
            try
            {
                int asteroidCount = Physics.OverlapSphereNonAlloc(playerPos, radarRange, _asteroidBuffer, LayerMask.GetMask("Asteroid"));
                for (int i = 0; i < asteroidCount; i++)
                    detectedObjects.Add(_asteroidBuffer[i].transform);
            }
            catch (System.Exception)
            {
                // Layer existiert nicht → ignoriere
            }

            // === Stationen im Radar (via Tag) ===
            try
            {
                var stations = GameObject.FindGameObjectsWithTag("Station");
                foreach (var station in stations)
                {
                    // Tagged stations are filtered by pivot distance, whereas the physics queries
                    // count any collider that touches the sphere.
                    if (Vector3.Distance(playerPos, station.transform.position) <= radarRange)
                        detectedObjects.Add(station.transform);
                }
            }
            catch (UnityException)
            {
                // Tag existiert nicht → ignoriere
            }

            // === Optional: Radar-Marker im Radar-Radius ===
            var radarMarkers = FindObjectsByType<RadarBlipMarker>(FindObjectsSortMode.None);
            // Scans every RadarBlipMarker in the scene on each sweep and keeps those whose pivot
            // lies within radarRange.
            foreach (var marker in radarMarkers)
            {
                if (Vector3.Distance(playerPos, marker.transform.position) <= radarRange)
                    detectedObjects.Add(marker.transform);
            }

            // === Lösche Blips für Objekte außerhalb Radar ===
            List<Transform> toRemove = new List<Transform>();
            foreach (var kvp in _blipCache)
            {
                // Unity's == null is true for a destroyed target, so blips of destroyed objects
                // are dropped here as well as those out of range.
                if (kvp.Key == null || !detectedObjects.Contains(kvp.Key))
                {
                    if (kvp.Value != null && kvp.Value.gameObject != null)
                    {
                        Destroy(kvp.Value.gameObject);
                        _blips.Remove(kvp.Value);
                    }
                    // Keys are collected and removed after the loop because a Dictionary cannot be
                    // modified while it is being enumerated.
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var key in toRemove)
                _blipCache.Remove(key);

            // === Erstelle Blips für neue Objekte ===
            foreach (var obj in detectedObjects)
            {
                if (!_blipCache.ContainsKey(obj))
                {
                    // === Bestimme Blip-Type (Component ODER Layer) ===
                    RadarBlipType blipType;

                    // A RadarBlipMarker on this exact transform takes precedence over layer and
                    // tag. Markers on parent objects are not searched.
                    var markerComponent = obj.GetComponent<RadarBlipMarker>();
                    if (markerComponent != null)
                    {
                        blipType = markerComponent.blipType;
                    }
                    else
                    {
                        // === Fallback: Bestimme Typ per Layer ===
                        int layer = obj.gameObject.layer;
                        // The checks run in a fixed order: Enemy layer, then Asteroid layer, then
                        // Station tag. An object that matches none of them gets the Enemy type.
                        if (layer == LayerMask.NameToLayer("Enemy"))
                            blipType = RadarBlipType.Enemy;
                        else if (layer == LayerMask.NameToLayer("Asteroid"))
                            blipType = RadarBlipType.Asteroid;
                        else if (obj.CompareTag("Station"))
                            blipType = RadarBlipType.Station;
                        else
                            blipType = RadarBlipType.Enemy; // Default für Onboarding
                    }

                    // If CreateBlip finds no container or prefab, it returns without caching. The
                    // same object is then tried again, with another error log, on every sweep.
                    CreateBlip(obj, blipType);
                }
            }
        }

        private void CreateBlip(Transform target, RadarBlipType type)
        {
            if (radarContainer == null)
            {
                Debug.LogError("[RadarUI] radarContainer ist NULL!");
                return;
            }

            var prefab = GetBlipPrefab(type);
            if (prefab == null)
            {
                Debug.LogError($"[RadarUI] Kein Prefab für Type {type} gefunden!");
                return;
            }

            // Parent: Radar-Background (für korrekten Mask-Shape in Kugel-Form)
            Transform parent = radarBackground != null ? radarBackground.transform : radarContainer;
            // Parenting under the background places the blip inside the Mask from Initialize, so
            // blips beyond the circle are clipped.
            var blipGameObject = Instantiate(prefab, parent);
            var blip = blipGameObject.AddComponent<RadarBlip>();

            blip.Initialize(target, _playerShip.transform, radarUIRadius, radarRange);
            
            // Speichere in Cache für Stabilität (kein Flackern/Duplikate mehr)
            _blipCache[target] = blip;
            _blips.Add(blip);
        }

        private void ClearBlips()
        {
            foreach (var blip in _blips)
            {
                if (blip != null && blip.gameObject != null)
                    Destroy(blip.gameObject);
            }
            _blips.Clear();
            _blipCache.Clear();
        }

        private GameObject GetBlipPrefab(RadarBlipType type)
        {
            switch (type)
            {
                case RadarBlipType.Enemy: return enemyBlipPrefab;
                case RadarBlipType.Friendly: return friendlyBlipPrefab;
                case RadarBlipType.Station: return stationBlipPrefab;
                case RadarBlipType.Asteroid: return asteroidBlipPrefab;
                case RadarBlipType.Item: return itemBlipPrefab;
                case RadarBlipType.Wreck: return wreckBlipPrefab != null ? wreckBlipPrefab : asteroidBlipPrefab;
                // Any other type value yields null, which makes CreateBlip log an error and skip
                // the target.
                default: return null;
            }
        }
    }
}

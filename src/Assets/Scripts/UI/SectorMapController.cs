/*
 * Shows a top-down map of the current scene inside a UI panel, with the player's ship at the
 * center and icons for stations, radar-marked objects and enemies placed around it. Open finds the
 * player through a MouseSteering component and calls RefreshMap, which destroys and rebuilds every
 * icon. While the panel is open, Update repositions icons every updateInterval and rebuilds them
 * every rescanInterval. The scroll wheel or slider scales the container, and a middle-mouse drag
 * shifts it by _panOffset. Clicking an icon fills the info panel through SelectIcon, and the
 * Target button passes that icon's transform to the TargetingSystem and closes the map.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;
using System.Collections.Generic;
using BrasaVia.Core;
using BrasaVia.Environment;
using BrasaVia.Enemys;
using BrasaVia.Weapons;

namespace BrasaVia.UI
{
    /// <summary>
    /// Sector Map Controller - Zoomable sector map with player/station/enemy icons
    /// Click icons for details and navigation/targeting.
    /// </summary>
    public class SectorMapController : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance in Awake. A later duplicate removes its own component and
        /// leaves this reference unchanged.
        /// </summary>
        public static SectorMapController Instance { get; private set; }

        [Header("UI References")]
        [Tooltip("Haupt-Panel (wird ein-/ausgeblendet)")]
        public GameObject mapPanel;
        
        [Tooltip("Map Container (RectTransform für Zoom/Pan)")]
        public RectTransform mapContainer;
        
        [Tooltip("Background Image (Sektor-Hintergrund)")]
        public Image mapBackground;
        
        [Tooltip("Grid Overlay (optional)")]
        public Image gridOverlay;
        
        [Tooltip("Sektor-Name Label (oben)")]
        public TMP_Text sectorNameLabel;
        
        [Tooltip("Objekt-Info Panel (unten links)")]
        public GameObject objectInfoPanel;
        
        [Tooltip("Objekt-Name Label")]
        public TMP_Text objectNameLabel;
        
        [Tooltip("Objekt-Typ Label")]
        public TMP_Text objectTypeLabel;
        
        [Tooltip("Distanz Label")]
        public TMP_Text distanceLabel;
        
        [Tooltip("Target Button (Objekt anvisieren)")]
        public Button targetButton;
        
        [Tooltip("Navigate Button (zu Objekt fliegen)")]
        public Button navigateButton;
        
        [Tooltip("Close Button (X)")]
        public Button closeButton;
        
        [Tooltip("Zoom Slider (optional)")]
        public Slider zoomSlider;
        
        [Header("Icon Prefabs")]
        [Tooltip("Spieler-Icon (blaues Dreieck)")]
        public GameObject playerIconPrefab;
        
        [Tooltip("Icon für ANDERE Spieler (optional, leer = playerIconPrefab)")]
        public GameObject friendlyIconPrefab;
        
        [Tooltip("Station-Icon (grünes Quadrat)")]
        public GameObject stationIconPrefab;
        
        [Tooltip("Feind-Icon (rotes Dreieck)")]
        public GameObject enemyIconPrefab;
        
        [Tooltip("Asteroid-Icon (grauer Kreis)")]
        public GameObject asteroidIconPrefab;
        
        [Tooltip("Item-Icon (oranges Diamant)")]
        public GameObject itemIconPrefab;
        
        [Tooltip("Wrack-Icon (gelbes Kreuz)")]
        public GameObject wreckIconPrefab;
        
        [Header("Settings")]
        [Tooltip("Map-Skalierung (Unity-Units → UI-Pixel)")]
        public float mapScale = 0.1f;
        
        [Tooltip("Zoom-Range (Min-Max)")]
        public Vector2 zoomRange = new Vector2(0.5f, 3f);
        
        [Tooltip("Update-Frequenz (Sekunden)")]
        public float updateInterval = 0.5f;

        [Tooltip("Voll-Rescan-Intervall (Sekunden) — findet NEUE Entities (Loot-Drops, Respawns, Spieler-Joins) während die Karte offen ist")]
        public float rescanInterval = 3f;

        [Tooltip("Auto-Center auf Spieler")]
        public bool autoCenterPlayer = true;
        
        // Map state
        private List<MapIcon> _icons = new();
        /// <summary>
        /// Assigned only in Open. It keeps its previous value if no MouseSteering is found, and
        /// while it is null UpdateIcons does nothing and no player icon is added.
        /// </summary>
        private Transform _playerTransform;
        /// <summary>
        /// The Target button acts on this entry. A rebuild clears it and then restores it by
        /// matching the same target transform.
        /// </summary>
        private MapIcon _selectedIcon;
        private float _currentZoom = 1f;
        /// <summary>
        /// Accumulated in container-local units by HandlePanning. Close does not reset it, so the
        /// pan carries over to the next opening.
        /// </summary>
        private Vector2 _panOffset = Vector2.zero;
        
        // Input
        private Vector2 _lastMousePos;
        /// <summary>
        /// True from a middle-button press until its release, or until Close.
        /// </summary>
        private bool _isDragging = false;
        
        // Public Properties
        public bool IsOpen => mapPanel != null && mapPanel.activeSelf;
        
        // ========================================
        // LIFECYCLE
        // ========================================
        
        void Awake()
        {
            // The check keeps the singleton pointing at the first instance that ran Awake.
            if (Instance != null && Instance != this)
            {
                // Zweite Kopie im Scene (typisch: manueller GameObject statt Prefab-Instance,
                // doppelter Merge nach Re-Import). Bricht die UI-Referenzen (targetButton/
                // navigateButton/mapPanel fehlen hier). Loeschen, statt blind zu ueberschreiben.
                Debug.LogWarning($"[SectorMapController] Doppelte Instanz auf '{gameObject.name}' — Komponente wird entfernt. Alte Kopie im Editor loeschen!", gameObject);
                // Destroying `this` removes only this component; the GameObject and its other
                // components stay.
                Destroy(this);
                return;
            }
            Instance = this;

            // Listeners are added once here, so each click invokes each handler once.
            if (closeButton != null) closeButton.onClick.AddListener(Close);
            if (targetButton != null)
            {
                targetButton.onClick.AddListener(OnTargetButtonClicked);
                // The action buttons stay disabled until SelectIcon enables them for a non-player
                // icon.
                targetButton.interactable = false;
            }
            if (navigateButton != null)
            {
                navigateButton.onClick.AddListener(OnNavigateButtonClicked);
                navigateButton.interactable = false;
            }
            
            if (zoomSlider != null)
            {
                zoomSlider.minValue = zoomRange.x;
                zoomSlider.maxValue = zoomRange.y;
                zoomSlider.value = _currentZoom;
                // Slider movements reach the map through OnZoomChanged.
                zoomSlider.onValueChanged.AddListener(OnZoomChanged);
            }
            
            // Starting hidden keeps IsOpen false, so Update does no work until Open runs.
            if (mapPanel != null) mapPanel.SetActive(false);
            if (objectInfoPanel != null) objectInfoPanel.SetActive(false);
        }
        
        void Update()
        {
            // All input handling and refreshing is skipped while the map is closed.
            if (!IsOpen) return;
            
            // SCROLLWHEEL = ZOOM
            float scroll = Mouse.current?.scroll.ReadValue().y ?? 0f;
            if (scroll != 0f && mapContainer != null)
            {
                // Each scroll unit adds 0.001 to the zoom. A delta of 120 raises 1.0 to 1.12, and
                // from 2.95 the result clamps to 3 with the default range.
                _currentZoom = Mathf.Clamp(_currentZoom + scroll * 0.001f, zoomRange.x, zoomRange.y);
                // A uniform container scale enlarges icon spacing and icon size together; anchored
                // positions stay unchanged.
                mapContainer.localScale = Vector3.one * _currentZoom;
                
                // Setting the slider value fires onValueChanged, so OnZoomChanged runs and
                // reassigns the same zoom.
                if (zoomSlider != null)
                    zoomSlider.value = _currentZoom;
            }
            
            // MITTELTASTE gedrückt = PANNING
            HandlePanning();
            
            // Update player icon position (jede updateInterval — billig, nur Transforms)
            if (Time.time - _lastUpdateTime > updateInterval)
            {
                // Runs on the first open frame as well, because _lastUpdateTime may be far in the
                // past.
                UpdateIcons();
                _lastUpdateTime = Time.time;
            }

            // Voll-Rescan in niedrigerer Frequenz — findet Neuzugaenge (Loot-Drops,
            // Respawns, Spieler-Joins) ohne teure FindObjectsByType bei jedem Frame.
            if (Time.time - _lastRescanTime > rescanInterval)
            {
                // Rebuilding destroys and recreates every icon object, which is why this runs less
                // often than the reposition step.
                RefreshMap();
                _lastRescanTime = Time.time;
            }
        }
        
        /// <summary>
        /// Both timers compare against Time.time. Open resets only _lastRescanTime, because Open
        /// has just rebuilt the map itself.
        /// </summary>
        private float _lastUpdateTime;
        private float _lastRescanTime;
        
        // ========================================
        // PUBLIC API
        // ========================================
        
        public void Toggle()
        {
            if (IsOpen)
                Close();
            else
                Open();
        }
        
        public void Open()
        {
            // Without a panel the map cannot show, so the cursor and the player lookup stay
            // untouched.
            if (mapPanel == null) return;
            
            mapPanel.SetActive(true);
            
            // Frees the cursor so map icons and buttons can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            
            // Uses the first MouseSteering found as the player ship. If none exists, the previous
            // _playerTransform is kept.
            var mouseSteering = Object.FindFirstObjectByType<MouseSteering>();
            if (mouseSteering != null)
                _playerTransform = mouseSteering.transform;
            
            if (sectorNameLabel != null)
            {
                // Falls back to "Unknown" when there is no GameSession or its key is null.
                string sectorName = GameSession.Instance?.CurrentSectorKey ?? "Unknown";
                sectorNameLabel.text = $"<b>Sektor:</b> {sectorName}";
            }
            
            // Builds the icons right away, then restarts the rescan timer so Update's next rebuild
            // comes one full rescanInterval later.
            RefreshMap();
            _lastRescanTime = Time.time;

            Debug.Log("[SectorMapController] Karte geöffnet.");
        }
        
        public void Close()
        {
            // Icons are destroyed on close, so each opening starts from a fresh scene scan.
            foreach (var icon in _icons)
            {
                if (icon.iconObject != null)
                    Destroy(icon.iconObject);
            }
            _icons.Clear();
            // Clearing the selection and drag state keeps a stale target or a held pan from
            // carrying into the next opening.
            _selectedIcon = null;
            _isDragging = false;
            if (objectInfoPanel != null) objectInfoPanel.SetActive(false);
            
            if (mapPanel != null) mapPanel.SetActive(false);
            
            // The cursor is locked again only when the GameSession condition below holds.
            // Otherwise it stays free, as Open left it.
            var gameSession = GameSession.Instance;
            if (gameSession != null && gameSession.CurrentSectorKey != "")
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = true;
            }
            
            Debug.Log("[SectorMapController] Karte geschlossen.");
        }
        
        // ========================================
        // MAP GENERATION
        // ========================================
        
        private void RefreshMap()
        {
            // The selection is kept by world transform because every MapIcon object is replaced
            // below.
            Transform previousTarget = _selectedIcon?.target;

            foreach (var icon in _icons)
            {
                if (icon.iconObject != null) Destroy(icon.iconObject);
            }
            _icons.Clear();
            _selectedIcon = null;
            
            // With no container, no icons can be created, so the map stays empty and the previous
            // selection is dropped.
            if (mapContainer == null) return;

            // Gemeinsames Guard gegen Doppel-Icons: ein Objekt erhaelt nur EIN Icon,
            // priorisiert nach Reihenfolge — Player zuerst, dann Stationen/Radar-Entries,
            // dann Enemies.
            var added = new HashSet<Transform>();

            if (_playerTransform != null)
            {
                // Registering the player first means no later pass can give the ship a second
                // icon.
                added.Add(_playerTransform);
                AddIcon(playerIconPrefab, _playerTransform, MapIconType.Player, "Du", null, clickable: false);
            }

            var stations = Object.FindObjectsByType<DockingZone>(FindObjectsSortMode.None);
            foreach (var s in stations)
            {
                // HashSet.Add returns false for a transform already registered, so each object
                // gets at most one icon.
                if (!added.Add(s.transform)) continue;
                // A null stationName falls back to "Station".
                AddIcon(stationIconPrefab, s.transform, MapIconType.Station, s.stationName ?? "Station", s.gameObject);
            }

            // Ein Rescan der RadarBlipMarker faengt NEUE Loot-Drops, Respawns und
            // Spieler-Joins ein, solange die Karte offen ist.
            var blips = Object.FindObjectsByType<RadarBlipMarker>(FindObjectsSortMode.None);
            foreach (var blip in blips)
            {
                // Inactive blips are skipped here. If they become active later, they appear at the
                // next rescan.
                if (!blip.gameObject.activeInHierarchy) continue;
                // Eigenes Schiff ist via Parent-Chain bereits vom Player-Icon abgedeckt.
                if (_playerTransform != null && blip.transform.IsChildOf(_playerTransform)) continue;
                // A blip on the same transform as a DockingZone is dropped, so that station keeps
                // the DockingZone icon and its stationName label.
                if (!added.Add(blip.transform)) continue;

                // The transform is already in `added` before this switch. A blip type without a
                // case, or a missing prefab in AddIcon, therefore yields no icon and also blocks
                // the EnemyAI fallback for that object.
                switch (blip.blipType)
                {
                    case RadarBlipType.Enemy:
                        AddIcon(enemyIconPrefab, blip.transform, MapIconType.Enemy, blip.gameObject.name, blip.gameObject);
                        break;
                    case RadarBlipType.Friendly:
                        // Other players use the player prefab when no separate friendly prefab is
                        // assigned.
                        var friendlyPrefab = friendlyIconPrefab != null
                            ? friendlyIconPrefab
                            : playerIconPrefab;
                        AddIcon(friendlyPrefab, blip.transform, MapIconType.Friendly, blip.gameObject.name, blip.gameObject);
                        break;
                    case RadarBlipType.Station:
                        // Stationen mit RadarBlipMarker aber ohne DockingZone (z.B. Derelict-
                        // Stationsruinen) — Icon + Info-Panel-Zeile erscheinen auf der Karte.
                        AddIcon(stationIconPrefab, blip.transform, MapIconType.Station, blip.gameObject.name, blip.gameObject);
                        break;
                    case RadarBlipType.Asteroid:
                        // Asteroids are not clickable and share one generic label, so they can
                        // never become the selection.
                        AddIcon(asteroidIconPrefab, blip.transform, MapIconType.Asteroid, "Asteroid", blip.gameObject, clickable: false);
                        break;
                    case RadarBlipType.Item:
                        AddIcon(itemIconPrefab, blip.transform, MapIconType.Item, blip.gameObject.name, blip.gameObject);
                        break;
                    case RadarBlipType.Wreck:
                        AddIcon(wreckIconPrefab, blip.transform, MapIconType.Wreck, blip.gameObject.name, blip.gameObject);
                        break;
                }
            }

            // EnemyAI-Fallback: Feinde OHNE RadarBlipMarker. `added` filtert bereits
            // abgedeckte Feinde auf den selben Transform raus.
            var enemies = Object.FindObjectsByType<EnemyAI>(FindObjectsSortMode.None);
            // Catches enemies that have no RadarBlipMarker on their own transform. Their label is
            // the GameObject name.
            foreach (var enemy in enemies)
            {
                if (!enemy.gameObject.activeInHierarchy) continue;
                if (!added.Add(enemy.transform)) continue; // schon vom Default-Pass abgedeckt
                AddIcon(enemyIconPrefab, enemy.transform, MapIconType.Enemy, enemy.name, enemy.gameObject);
            }

            // Vorher ausgewaehltes Objekt wiederfinden (falls es noch existiert), damit die
            // Auswahl beim Refresh erhalten bleibt.
            if (previousTarget != null)
            {
                // If the old target no longer has an icon, _selectedIcon stays null and the Target
                // button does nothing.
                foreach (var icon in _icons)
                {
                    if (icon.target == previousTarget)
                    {
                        _selectedIcon = icon;
                        break;
                    }
                }
            }

            // Positions the new icons at once, so they do not sit at the prefab's default position
            // until the next interval.
            UpdateIcons();
        }
        
        /// <summary>
        /// Creates one icon object under the map container and records it in _icons. A missing
        /// prefab or container produces nothing and adds no entry.
        /// </summary>
        private void AddIcon(GameObject prefab, Transform target, MapIconType type, string displayName, GameObject targetable, bool clickable = true)
        {
            if (prefab == null || mapContainer == null) return;
            
            var iconObj = Instantiate(prefab, mapContainer);
            var icon = new MapIcon
            {
                target = target,
                iconObject = iconObj,
                iconType = type,
                displayName = displayName,
                targetableObject = targetable
            };
            
            _icons.Add(icon);
            
            if (clickable)
            {
                var button = iconObj.GetComponent<Button>();
                if (button == null)
                    button = iconObj.AddComponent<Button>();
                
                // The lambda captures this specific MapIcon, so a click selects exactly this
                // entry. The listener is destroyed along with the icon object.
                button.onClick.AddListener(() => SelectIcon(icon));
            }
        }
        
        // ========================================
        // UPDATE LOOPS
        // ========================================
        
        private void UpdateIcons()
        {
            // Without a player reference there is no origin, so no icon moves.
            if (_playerTransform == null || mapContainer == null) return;
            
            Vector3 playerPos = _playerTransform.position;
            
            // Rückwärts iterieren: destroyte Einträge sofort entfernen,
            // statt sie in jedem Update wieder neu zu ueberspringen.
            for (int i = _icons.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets RemoveAt run without shifting entries that have not
                // been visited yet.
                var icon = _icons[i];
                // Unity's null check is true for destroyed objects, so this catches targets that
                // were killed, collected or unloaded.
                if (icon.target == null)
                {
                    if (icon.iconObject != null) Destroy(icon.iconObject);
                    if (_selectedIcon == icon) _selectedIcon = null;
                    _icons.RemoveAt(i);
                    continue;
                }

                // Covers icon objects destroyed outside this controller; the stale entry is
                // dropped.
                if (icon.iconObject == null)
                {
                    _icons.RemoveAt(i);
                    continue;
                }

                // INACTIVE Targets (z.B. Wreck deaktiviert nach Aufsammeln des letzten Items)
                // → Icon ausblenden, aber Eintrag + Object behalten falls sie re-spawnen.
                bool targetActive = icon.target.gameObject.activeInHierarchy;
                // The icon is toggled only on a change, to avoid calling SetActive every pass.
                if (icon.iconObject.activeSelf != targetActive)
                    icon.iconObject.SetActive(targetActive);
                if (!targetActive) continue;

                Vector3 worldPos = icon.target.position;
                // World X maps to UI x and world Z to UI y; height is ignored. With the player at
                // (100,0,200), a target at (150,10,120) and a scale of 0.1, the result is (5,-8)
                // before panning.
                Vector2 uiPos = new Vector2(
                    (worldPos.x - playerPos.x) * mapScale,
                    (worldPos.z - playerPos.z) * mapScale
                );

                // Spieler-Icon zeigt IMMER auf die Container-Mitte (0,0) damit's im Center
                // bleibt — andere Icons werden RELATIV zum Spieler gehalten + Pan-Offset.
                if (autoCenterPlayer && icon.iconType != MapIconType.Player)
                    uiPos += _panOffset;
                else if (icon.iconType == MapIconType.Player && autoCenterPlayer)
                    uiPos = _panOffset; // = (0,0) wenn nicht gepannt

                // An icon without a RectTransform stays in the list but is never placed.
                var rect = icon.iconObject.GetComponent<RectTransform>();
                if (rect == null) continue;
                
                rect.anchoredPosition = uiPos;
                
                // Icon-Rotation nach Schiffs-Ausrichtung
                switch (icon.iconType)
                {
                    case MapIconType.Player:
                    case MapIconType.Enemy:
                    case MapIconType.Friendly:
                        float shipRotationY = icon.target.eulerAngles.y;
                        // Yaw is negated because a positive UI Z rotation turns counterclockwise,
                        // while Unity yaw turns clockwise seen from above. A yaw of 90 gives -90,
                        // so an icon drawn pointing up points right.
                        rect.localRotation = Quaternion.Euler(0f, 0f, -shipRotationY);
                        break;
                }
            }
        }
        
        private void SelectIcon(MapIcon icon)
        {
            // Ignores clicks on icons whose target has been destroyed since the last refresh.
            if (icon.target == null) return;
            _selectedIcon = icon;
            
            if (objectInfoPanel != null)
                objectInfoPanel.SetActive(true);
            
            if (objectNameLabel != null)
                objectNameLabel.text = $"<b>{icon.displayName}</b>";
            
            if (objectTypeLabel != null)
                objectTypeLabel.text = $"Typ: {icon.iconType}";
            
            if (distanceLabel != null && _playerTransform != null)
            {
                // A full 3D distance, including height, measured once at selection and not updated
                // while the panel stays open.
                float dist = Vector3.Distance(_playerTransform.position, icon.target.position);
                // F0 rounds to whole metres, so 1234.6 shows as "1235m".
                distanceLabel.text = $"Distanz: {dist:F0}m";
            }
            
            // The buttons are disabled for the player icon. Because that icon is added without a
            // click listener, selection comes only from other icons.
            if (targetButton != null)
                targetButton.interactable = icon.iconType != MapIconType.Player;
            
            if (navigateButton != null)
                navigateButton.interactable = icon.iconType != MapIconType.Player;
            
            Debug.Log($"[SectorMapController] Ausgewählt: {icon.displayName}");
        }
        
        private void OnTargetButtonClicked()
        {
            if (_selectedIcon == null || _selectedIcon.target == null) return;
            
            // Uses the first TargetingSystem found. If there is none, nothing is targeted and the
            // map stays open.
            var targetingSystem = Object.FindFirstObjectByType<TargetingSystem>();
            if (targetingSystem != null)
            {
                targetingSystem.SetTarget(_selectedIcon.target);
                Debug.Log($"[SectorMapController] Target gesetzt: {_selectedIcon.displayName}");
                // Closing returns the cursor to the locked flight state once the target is set.
                Close();
            }
        }
        
        private void OnNavigateButtonClicked()
        {
            if (_selectedIcon == null) return;
            
            Debug.Log($"[SectorMapController] Navigation zu: {_selectedIcon.displayName} (AutoPilot noch nicht implementiert)");
            Close();
        }
        
        private void OnZoomChanged(float value)
        {
            // Slider values are already within zoomRange, because Awake copied that range into the
            // slider limits.
            _currentZoom = value;
            if (mapContainer != null)
                mapContainer.localScale = Vector3.one * _currentZoom;
        }
        
        private void HandlePanning()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            
            // The press position is stored so the first drag frame has a starting point and
            // produces no jump.
            if (mouse.middleButton.wasPressedThisFrame)
            {
                _isDragging = true;
                _lastMousePos = mouse.position.ReadValue();
            }
            else if (mouse.middleButton.wasReleasedThisFrame)
            {
                _isDragging = false;
            }
            
            if (_isDragging)
            {
                Vector2 currentMousePos = mouse.position.ReadValue();
                Vector2 mouseDelta = currentMousePos - _lastMousePos;
                
                // The map moves at half the mouse speed: a 40-pixel drag adds 20 container units,
                // which the zoom and canvas scale then enlarge on screen.
                _panOffset += mouseDelta * 0.5f;
                _lastMousePos = currentMousePos;
            }
        }
        
        // ========================================
        // DATA CLASSES
        // ========================================
        
        private class MapIcon
        {
            /// <summary>
            /// The world object whose position and yaw the icon follows. Once it is destroyed,
            /// UpdateIcons removes the entry.
            /// </summary>
            public Transform target;
            /// <summary>
            /// The instance created under mapContainer. This controller destroys it on rebuild,
            /// close or loss of the target.
            /// </summary>
            public GameObject iconObject;
            public MapIconType iconType;
            public GameObject targetableObject;
            /// <summary>
            /// Shown in bold in the info panel and written to the selection log.
            /// </summary>
            public string displayName = "";
        }
        
        /// <summary>
        /// The declaration order does not affect icon priority; RefreshMap's pass order decides
        /// that. The value's name becomes the "Typ:" label text, such as "Typ: Enemy".
        /// </summary>
        private enum MapIconType
        {
            Player,
            Friendly,
            Station,
            Enemy,
            Asteroid,
            Item,
            Wreck
        }
    }
}

/*
 * Runs the hangar scene. Start switches the game state to Docked, links the main camera to the
 * canvases, starts looping audio, shows the undock panel and the main menu, fills the station
 * labels from GameSession, and puts a frozen, scaled copy of the current ship on the podium, which
 * Update then turns. Menu buttons switch between local panels (main, repair, trade) or open tabs
 * of the persistent FullscreenMenuPanel, and these switches never hide the undock panel. Undock
 * starts a single coroutine that saves the position, walks the game state through Playing,
 * Transitioning and LoadingSector, and loads the sector the player came from.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;
using BrasaVia.Data;
using BrasaVia.Managers;

namespace BrasaVia.UI
{
    /// <summary>
    /// Hangar-Szene: Zeigt Spieler-Schiff auf Podest, ermöglicht Flugzeug-Anpassung.
    /// Hierarchische Menüstruktur + permanentes Abdock-Panel.
    /// </summary>
    public class HangarManager : MonoBehaviour
    {
        // ─── Singleton + Lifecycle ─────────────────────────────────────────────

        public static HangarManager Instance { get; private set; }

        /// <summary>
        /// Keeps one instance: a second HangarManager destroys its whole GameObject and returns
        /// before it can overwrite Instance, so Instance still points at the first one.
        /// </summary>
        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        // ─── Inspector-Felder ─────────────────────────────────────────────────

        [Header("UI Canvas")]
        [Tooltip("Hangar-spezifisches Canvas (Screen Space - Camera) mit lokalen Panels")]
        [SerializeField] private Canvas    hangarCanvas;

        [Header("World Space Display Boards")]
        [Tooltip("World Space Canvas für 3D Info-Board an der Wand (optional)")]
        [SerializeField] private Canvas    stationInfoBoard;
        [Tooltip("TMP-Text auf dem 3D Display-Board für Stationsnamen")]
        [SerializeField] private TextMeshProUGUI boardStationNameLabel;
        [Tooltip("TMP-Text auf dem 3D Display-Board für Willkommensnachricht")]
        [SerializeField] private TextMeshProUGUI boardWelcomeLabel;
        [Tooltip("TMP-Text auf dem 3D Display-Board für Zusatz-Info (Sektor, Fraktion etc.)")]
        [SerializeField] private TextMeshProUGUI boardInfoLabel;

        [Header("Screen Space UI (optional, falls du normales 2D-UI auch willst)")]
        [Tooltip("TMP-Text für Stationsnamen im Screen Space UI")]
        [SerializeField] private TextMeshProUGUI stationNameLabel;
        [Tooltip("TMP-Text für Begrüßung im Screen Space UI")]
        [SerializeField] private TextMeshProUGUI welcomeLabel;

        [Header("3D-Environment")]
        [Tooltip("Ankerpunkt für das Schiffs-Display-Modell auf dem Podest (optional)")]
        [SerializeField] private Transform shipDisplayPoint;
        [Tooltip("Langsame Y-Rotation des Schiffs auf dem Podest (Grad/Sekunde, 0 = aus)")]
        [SerializeField] private float shipRotationSpeed = 15f;
        [Tooltip("Skalierung des Display-Schiffs (Standard: 0.1 = 10% Größe)")]
        [SerializeField] private Vector3 displayShipScale = new Vector3(0.1f, 0.1f, 0.1f);

        [Header("Ship Database")]
        [Tooltip("Ship Database für Hologramm-Spawning (Assets/_Project/Data/ShipDatabase.asset)")]
        [SerializeField] private ShipDatabase shipDatabase;

        [Header("Audio")]
        [Tooltip("Hangar-Musik AudioClip (Loop, optional) – ziehe Audio-Datei (.mp3, .wav, .ogg) hier rein")]
        [SerializeField] private AudioClip hangarMusicClip;
        [Tooltip("Hangar-Ambiente AudioClip (Loop, optional) – ziehe Audio-Datei (.mp3, .wav, .ogg) hier rein")]
        [SerializeField] private AudioClip hangarAmbienceClip;
        [Tooltip("Musik-Lautstärke (0-1)")]
        [SerializeField, Range(0f, 1f)] private float musicVolume    = 0.4f;
        [Tooltip("Ambiente-Lautstärke (0-1)")]
        [SerializeField, Range(0f, 1f)] private float ambienceVolume = 0.6f;

        /// <summary>
        /// Created in StartAudio only when the matching clip is assigned, so either source can stay
        /// null.
        /// </summary>
        private AudioSource _musicSource;
        private AudioSource _ambienceSource;
        /// <summary>
        /// Stays null when SpawnDisplayShip returns early, and Update checks for that before
        /// rotating.
        /// </summary>
        private GameObject  _displayShip;
        /// <summary>
        /// Set to true by Undock and never reset in this class, so undocking can start only once
        /// per hangar instance.
        /// </summary>
        private bool        _isUndocking;

        [Header("Lokale Hangar-Panels")]
        [Tooltip("Hauptmenü mit den Aktions-Buttons (lokal)")]
        [SerializeField] private GameObject mainMenuPanel;
        [Tooltip("Reparatur-Bestätigung (lokal – kleiner Dialog)")]
        [SerializeField] private GameObject repairPanel;
        [Tooltip("Händler-Panel (lokal, Platzhalter bis PersistentUI-Tab existiert)")]
        [SerializeField] private GameObject tradePanel;

        [Header("Permanente UI-Elemente")]
        [Tooltip("Abdock-Panel (IMMER sichtbar – Exit-Button für Station)")]
        [SerializeField] private GameObject undockPanel;

        [Header("Docking Zone")]
        [Tooltip("DockingZone der Station (für Undock-Spawn-Punkt) – automatisch aus Szene gesucht")]
        [SerializeField] private BrasaVia.Environment.DockingZone dockingZone;

        [Header("Persistent UI Tabs (werden automatisch gefunden)")]
        [Tooltip("Tab-Index im FullscreenMenuPanel für Schiff/Ausrüstung (Standard: 0)")]
        [SerializeField] private int outfitTabIndex = 0;
        [Tooltip("Tab-Index im FullscreenMenuPanel für Inventar (Standard: 1)")]
        [SerializeField] private int inventoryTabIndex = 1;

        // ─── Unity-Lifecycle ───────────────────────────────────────────────────

        void Start()
        {
            // Hangar aktivieren: GameState → Docked
            BrasaVia.Core.GameStateManager.Instance?.TransitionTo(
                BrasaVia.Core.GameStateManager.GameState.Docked,
                "Hangar entered");

            // The order matters: the local panels are hidden before the undock panel is shown, and
            // ShowMainMenu runs last, so the main menu is the only local panel visible after
            // setup.
            SetupHangarCamera();
            StartAudio();
            HideLocalPanels();
            ShowPermanentUI();            // Abdock-Panel sofort sichtbar
            UpdateStationLabels();
            SpawnDisplayShip();
            ShowMainMenu();

            // DockingZone finden falls nicht zugewiesen
            if (dockingZone == null)
            {
                // The scene search runs only when the Inspector field is empty, and it runs after
                // the menus are built because only UndockCoroutine uses the zone.
                dockingZone = FindFirstObjectByType<BrasaVia.Environment.DockingZone>();
                if (dockingZone != null)
                    Debug.Log($"[HangarManager] DockingZone automatisch gefunden: {dockingZone.stationName}");
                else
                    Debug.LogWarning("[HangarManager] ⚠️ Keine DockingZone in Szene gefunden - Undock-Spawn nutzt Fallback-Position!");
            }

            // SOFORT-SAVE beim Hangar-Eintritt (damit Position NACH Docking gespeichert wird!)
            SaveOnHangarEntry();
        }

        /// <summary>
        /// Stops only the sources this component added. The AudioSource components are on this
        /// GameObject and go away with it.
        /// </summary>
        void OnDestroy()
        {
            StopAudio();
        }

        void Update()
        {
            // Turns by speed times frame time each frame. At 15 degrees per second and 0.02 s per
            // frame, that is 0.3 degrees per frame, so the spin speed does not depend on the frame
            // rate.
            if (_displayShip != null && shipRotationSpeed != 0f)
                _displayShip.transform.Rotate(Vector3.up, shipRotationSpeed * Time.deltaTime);
        }

        // ─── Navigation (lokale Hangar-Panels) ────────────────────────────────

        public void ShowMainMenu()
        {
            // Vollbild-Panel schließen falls offen
            FullscreenMenuPanel.Instance?.Close();
            // The fullscreen panel is closed first so it cannot cover the main menu being shown.
            HideLocalPanels();
            SetActive(mainMenuPanel, true);
        }

        /// <summary>
        /// Öffnet das Schiff/Ausrüstung-Tab im PersistentUI-FullscreenMenuPanel.
        /// Fallback: Warnung wenn FullscreenMenuPanel nicht gefunden.
        /// </summary>
        public void ShowOutfit()
        {
            // Hides the main menu as well, so if no FullscreenMenuPanel exists, no local panel
            // stays visible and only the undock panel remains.
            HideLocalPanels();
            if (FullscreenMenuPanel.Instance != null)
                FullscreenMenuPanel.Instance.Open(outfitTabIndex);
            else
                Debug.LogWarning("[HangarManager] FullscreenMenuPanel nicht gefunden – PersistentUI geladen?");
        }

        /// <summary>
        /// Öffnet das Inventar-Tab im PersistentUI-FullscreenMenuPanel.
        /// </summary>
        public void ShowInventory()
        {
            HideLocalPanels();
            if (FullscreenMenuPanel.Instance != null)
                FullscreenMenuPanel.Instance.Open(inventoryTabIndex);
            else
                Debug.LogWarning("[HangarManager] FullscreenMenuPanel nicht gefunden – PersistentUI geladen?");
        }

        /// <summary>
        /// Closes the fullscreen panel and then leaves the trade panel as the only visible local
        /// panel.
        /// </summary>
        public void ShowTrade()
        {
            FullscreenMenuPanel.Instance?.Close();
            HideLocalPanels();
            SetActive(tradePanel, true);
        }

        /// <summary>
        /// Works like ShowTrade, but shows the repair confirmation instead.
        /// </summary>
        public void ShowRepair()
        {
            FullscreenMenuPanel.Instance?.Close();
            HideLocalPanels();
            SetActive(repairPanel, true);
        }

        /// <summary>
        /// Button-Handler für Abdock-Button (von DockButtonUI aufgerufen).
        /// </summary>
        public void Undock()
        {
            Debug.Log("[HangarManager] Undock() aufgerufen - Button wurde geklickt!");
            // Repeated clicks while the coroutine runs or the scene loads do nothing.
            if (_isUndocking) return;
            _isUndocking = true;
            StartCoroutine(UndockCoroutine());
        }

        /// <summary>
        /// Einfacher Test-Button-Handler.
        /// </summary>
        public void TestButton()
        {
            Debug.Log("[HangarManager] TEST BUTTON CLICKED!");
        }

        /// <summary>
        /// If GameSession is missing, the whole session block is skipped, but the cooldown, save,
        /// state changes and scene load still run. In that case targetSector ends up as an empty
        /// string.
        /// </summary>
        private System.Collections.IEnumerator UndockCoroutine()
        {
            // Vollbild-Panel schließen
            FullscreenMenuPanel.Instance?.Close();

            // IsDocked zurücksetzen (für Undock-Button-Logik)
            if (BrasaVia.Core.GameSession.Instance != null)
            {
                // The docked flag is cleared before the zone server is told and before the spawn
                // position is chosen.
                BrasaVia.Core.GameSession.Instance.IsDocked = false;
                Debug.Log("[HangarManager] IsDocked = false gesetzt.");

                // Undock-Nachricht an Zone-Server senden
                BrasaVia.Network.ZoneClient.Instance?.SendPlayerUndocked();

                // Undock-Spawn-Position setzen (NUR DockingZone + undockSpawnPoint!)
                if (dockingZone != null)
                {
                    // Spawn position priority: the explicit undockSpawnPoint first, then an offset
                    // from dockPoint. If neither exists, UndockPosition is left as it was.
                    if (dockingZone.undockSpawnPoint != null)
                    {
                        // ✅ BEVORZUGT: Expliziter undockSpawnPoint (schützt dockPoint während Animation)
                        BrasaVia.Core.GameSession.Instance.UndockPosition = dockingZone.undockSpawnPoint.position;
                        Debug.Log($"[HangarManager] 🚀 Undock-Spawn (explicit): {dockingZone.undockSpawnPoint.position}");
                    }
                    else if (dockingZone.dockPoint != null)
                    {
                        // FALLBACK: dockPoint + 400m forward (Notlösung falls undockSpawnPoint fehlt)
                        Vector3 offsetPosition = dockingZone.dockPoint.position + dockingZone.dockPoint.forward * 400f;
                        // Example: a dockPoint at (0, 0, 0) facing +Z gives (0, 0, 400), which is
                        // 400 units along the dock's forward axis.
                        BrasaVia.Core.GameSession.Instance.UndockPosition = offsetPosition;
                        Debug.LogWarning($"[HangarManager] ⚠️ undockSpawnPoint fehlt - Auto-Offset: {offsetPosition} (dockPoint + 400m forward)");
                        Debug.LogWarning($"[HangarManager] → Tipp: Erstelle 'UndockSpawn' GameObject außerhalb der DockingZone!");
                    }
                    else
                    {
                        Debug.LogWarning($"[HangarManager] ⚠️ DockingZone hat keinen dockPoint - Undock nutzt LastPosition!");
                    }
                }
                else
                {
                    Debug.LogWarning($"[HangarManager] ⚠️ Keine DockingZone - Undock nutzt LastPosition!");
                }
            }

            // Undock-Cooldown für DockButtonUI setzen (verhindert sofortiges Re-Docking)
            BrasaVia.UI.DockButtonUI.SetUndockCooldown();

            // Position speichern VOR Undock (damit StationPosition beim Dock-Button-Klick gesetzt ist)
            if (BrasaVia.Managers.StatTracker.Instance != null)
            {
                Debug.Log("[HangarManager] Speichere Position...");
                var saveTask = BrasaVia.Managers.StatTracker.Instance.SavePositionNow();
                // The coroutine checks the task once per frame and continues once it reports
                // completion. It does not check whether the save succeeded, so a failed save does
                // not stop the undock.
                yield return new WaitUntil(() => saveTask.IsCompleted);
            }

            // Sektor vor dem letzten Docking (nicht CurrentSectorKey, da dieser im Hangar = "Hangar" ist!)
            string targetSector = BrasaVia.Core.GameSession.Instance?.LastSectorBeforeDocking;
            // Example fallback: if LastSectorBeforeDocking is empty and CurrentSectorKey equals
            // SceneLoader.Hangar, SpawnSectorId is used. If that is null too, an empty string is
            // passed on.
            if (string.IsNullOrEmpty(targetSector))
            {
                targetSector = BrasaVia.Core.GameSession.Instance?.CurrentSectorKey;
                if (string.IsNullOrEmpty(targetSector) || targetSector == BrasaVia.Core.SceneLoader.Hangar)
                    targetSector = BrasaVia.Core.GameSession.Instance?.SpawnSectorId ?? "";
                Debug.LogWarning($"[HangarManager] ⚠️ LastSectorBeforeDocking leer - nutze Fallback: '{targetSector}'");
            }
            else
            {
                Debug.Log($"[HangarManager] Undock zurück zu Sektor: '{targetSector}' (vor Docking)");
            }

            // GameState-Transition mit Playing-Zwischenschritt (Docked → Transitioning nicht erlaubt)
            var gsm = BrasaVia.Core.GameStateManager.Instance;
            // Each call uses a null-conditional, so the sector still loads when there is no
            // GameStateManager.
            gsm?.TransitionTo(BrasaVia.Core.GameStateManager.GameState.Playing, "Undock");
            gsm?.TransitionTo(BrasaVia.Core.GameStateManager.GameState.Transitioning, "Undock");
            gsm?.TransitionTo(BrasaVia.Core.GameStateManager.GameState.LoadingSector, "Undock");

            Debug.Log($"[HangarManager] Lade Sektor: '{targetSector}'");
            // Runs only after the position save has completed, so the saved data reflects the
            // state before the scene change.
            BrasaVia.Core.SceneLoader.LoadSector(targetSector);
        }

        // ─── Hilfsmethoden ────────────────────────────────────────────────────

        private void UpdateStationLabels()
        {
            // Daten direkt aus der GameSession
            if (BrasaVia.Core.GameSession.Instance == null) return;

            // A null Username is inserted as empty text, giving a greeting with no name.
            string stationName = BrasaVia.Core.GameSession.Instance.DockedStationName;
            string playerName  = BrasaVia.Core.GameSession.Instance.Username;
            // The ?? operator only skips null. An empty LastSectorBeforeDocking is shown as empty
            // and does not fall back to CurrentSectorKey.
            string sectorKey   = BrasaVia.Core.GameSession.Instance.LastSectorBeforeDocking ?? BrasaVia.Core.GameSession.Instance.CurrentSectorKey ?? "Unbekannt";

            // Null or empty station names are shown as the generic default.
            if (string.IsNullOrEmpty(stationName))
                stationName = "Raumstation";

            // Screen Space UI (optional)
            if (stationNameLabel != null)
                stationNameLabel.text = stationName;

            if (welcomeLabel != null)
                welcomeLabel.text = $"Willkommen, {playerName}";

            // World Space Display Board (3D Wand-Anzeige)
            if (boardStationNameLabel != null)
                boardStationNameLabel.text = stationName;

            if (boardWelcomeLabel != null)
                boardWelcomeLabel.text = $"Willkommen, Pilot {playerName}";

            if (boardInfoLabel != null)
                boardInfoLabel.text = $"Sektor: {sectorKey}\nStatus: Angedockt\nDienste: Reparatur • Handel • Ausrüstung";

            // World Camera für World Space Canvas setzen
            if (stationInfoBoard != null)
            {
                // A World Space canvas uses worldCamera as its event camera, so the board gets the
                // main camera, found by the MainCamera tag.
                Camera mainCam = Camera.main;
                if (mainCam != null)
                    stationInfoBoard.worldCamera = mainCam;
            }
        }

        /// <summary>
        /// Every early return leaves _displayShip null, so the podium stays empty and Update skips
        /// the rotation.
        /// </summary>
        private void SpawnDisplayShip()
        {
            if (shipDisplayPoint == null)
            {
                Debug.LogWarning("[HangarManager] Kein shipDisplayPoint zugewiesen – Display-Podest bleibt leer.");
                return;
            }

            if (BrasaVia.Core.GameSession.Instance == null)
            {
                Debug.LogWarning("[HangarManager] Keine GameSession – kann Schiff nicht spawnen.");
                return;
            }

            // ShipDatabase-basierte Spawn-Logik
            if (shipDatabase == null)
            {
                Debug.LogError("[HangarManager] Keine ShipDatabase zugewiesen! Bitte im Inspector zuweisen (Assets/_Project/Data/ShipDatabase.asset)");
                return;
            }

            string shipClass = BrasaVia.Core.GameSession.Instance.CurrentShipClass;
            // The class lookup is tried first. If it returns null, the database's default prefab
            // is used, and only if that is null too does the method give up.
            GameObject shipPrefab = shipDatabase.GetShipByClass(shipClass);

            // Fallback: Wenn Schiff-Klasse nicht gefunden, nutze defaultShipPrefab
            if (shipPrefab == null)
            {
                shipPrefab = shipDatabase.defaultShipPrefab;
            }

            if (shipPrefab == null)
            {
                Debug.LogWarning($"[HangarManager] Kein Schiff-Prefab für Klasse '{shipClass}' gefunden – Display-Podest bleibt leer.");
                return;
            }

            // Spawned at the display point's position and rotation with no parent, so
            // displayShipScale becomes its world scale.
            _displayShip = Instantiate(
                shipPrefab,
                shipDisplayPoint.position,
                shipDisplayPoint.rotation);
            // The loops below make every Rigidbody kinematic so physics cannot move the ship, turn
            // off colliders and turn off scripts, which leaves only the rotation from Update.
            // GetComponentsInChildren also covers the root but skips components on inactive
            // children.
            _displayShip.name = "ShipDisplay";

            // Skalierung für Diorama-Ansicht (Standard: 10% Größe)
            _displayShip.transform.localScale = displayShipScale;

            // Alle Rigidbodies deaktivieren – Schiff soll auf dem Podest ruhig stehen
            foreach (var rb in _displayShip.GetComponentsInChildren<Rigidbody>())
                rb.isKinematic = true;

            // Alle Kollider deaktivieren (Praktischheit: kein Kamera-Blocker im Diorama)
            foreach (var col in _displayShip.GetComponentsInChildren<Collider>())
                col.enabled = false;

            // Alle MonoBehaviours außer dem eigenen deaktivieren (kein Warp, keine KI)
            foreach (var comp in _displayShip.GetComponentsInChildren<MonoBehaviour>())
            {
                if (comp != this)
                    comp.enabled = false;
            }

            Debug.Log($"[HangarManager] Display-Schiff gespawnt: {shipPrefab.name} (Klasse: '{shipClass}')");
        }

        /// <summary>
        /// Unassigned panels are skipped by SetActive, so any subset of them can be left empty in
        /// the Inspector.
        /// </summary>
        private void HideLocalPanels()
        {
            SetActive(mainMenuPanel, false);
            SetActive(repairPanel,   false);
            SetActive(tradePanel,    false);
            // NICHT undockPanel verstecken – das ist permanente UI
        }

        /// <summary>
        /// Zeigt permanente UI-Elemente (Abdock-Panel).
        /// Diese bleiben sichtbar egal welches Sub-Panel offen ist.
        /// </summary>
        private void ShowPermanentUI()
        {
            SetActive(undockPanel, true);
        }

        /// <summary>
        /// Start does not wait for this. The save runs alongside the rest of the hangar setup, and
        /// the second log line appears only once the save has finished.
        /// </summary>
        private async void SaveOnHangarEntry()
        {
            if (BrasaVia.Managers.StatTracker.Instance != null)
            {
                Debug.Log("[HangarManager] Sofort-Save beim Hangar-Eintritt...");
                await BrasaVia.Managers.StatTracker.Instance.SavePositionNow();
                Debug.Log("[HangarManager] ✓ Sofort-Save abgeschlossen.");
            }
        }

        /// <summary>
        /// Does nothing when the canvas is unassigned but a camera exists. It warns only when there
        /// is no camera.
        /// </summary>
        private void SetupHangarCamera()
        {
            Camera mainCam = Camera.main;
            if (mainCam != null && hangarCanvas != null)
            {
                hangarCanvas.worldCamera = mainCam;
                Debug.Log($"[HangarManager] Hangar-Canvas auf Main Camera '{mainCam.name}' verknüpft.");
            }
            else if (mainCam == null)
            {
                Debug.LogWarning("[HangarManager] Keine Main Camera gefunden - Canvas-Interaktion funktioniert möglicherweise nicht!");
            }
        }

        private void StartAudio()
        {
            // Musik
            if (hangarMusicClip != null)
            {
                // The volume is read once here, so changing musicVolume later does not affect a
                // source that is already playing.
                _musicSource = gameObject.AddComponent<AudioSource>();
                _musicSource.clip   = hangarMusicClip;
                _musicSource.volume = musicVolume;
                _musicSource.loop   = true;
                _musicSource.playOnAwake = false;
                _musicSource.Play();
                Debug.Log($"[HangarManager] Hangar-Musik gestartet: {hangarMusicClip.name}");
            }

            // Ambiente
            if (hangarAmbienceClip != null)
            {
                // A second, separate AudioSource, so ambience loops and sets its volume
                // independently of the music.
                _ambienceSource = gameObject.AddComponent<AudioSource>();
                _ambienceSource.clip   = hangarAmbienceClip;
                _ambienceSource.volume = ambienceVolume;
                _ambienceSource.loop   = true;
                _ambienceSource.playOnAwake = false;
                _ambienceSource.Play();
                Debug.Log($"[HangarManager] Hangar-Ambiente gestartet: {hangarAmbienceClip.name}");
            }
        }

        private void StopAudio()
        {
            // Checks both for null and for playing, because either source may never have been
            // created.
            if (_musicSource != null && _musicSource.isPlaying)
                _musicSource.Stop();
            if (_ambienceSource != null && _ambienceSource.isPlaying)
                _ambienceSource.Stop();
        }

        /// <summary>
        /// Accepts null so that callers can pass unassigned Inspector fields without checking them
        /// first.
        /// </summary>
        private static void SetActive(GameObject go, bool state)
        {
            if (go != null) go.SetActive(state);
        }
    }
}

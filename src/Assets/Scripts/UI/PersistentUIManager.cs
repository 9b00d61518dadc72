using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using BrasaVia.Core;
using BrasaVia.Data;
using BrasaVia.Networking;
using BrasaVia.Weapons;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zentraler Manager für alle persistenten HUD-Komponenten.
    /// Hängt an einem GameObject mit DontDestroyOnLoad (PersistentUIManager).
    /// Zeigt/Versteckt Canvases je nach Szene/State.
    /// 
    /// Canvas-Hierarchie (nur im PersistentUI-Prefab):
    /// - combatCanvas: Health, Radar, Fuel, Waffen (aktiv in Tutorial + Game)
    /// - topBarCanvas: Menu-Icons, XP, Buffs (aktiv in Game + Hangar)
    /// - gameplayCanvas: Quest, Ticker (aktiv in Tutorial + Game)
    /// - socialCanvas: Chat (aktiv in Game + Hangar, NICHT Tutorial)
    /// - notificationsCanvas: Toasts (aktiv überall außer Boot/Login)
    /// - debugCanvas: FPS, Ping (optional)
    /// 
    /// Event-System (MissionManager, DialogueManager)
    /// - OnObjectiveActivated → QuestTrackerUI
    /// - OnMissionsUpdated → QuestTrackerUI
    /// - OnDialogueStarted / OnDialogueFinished → QuestTrackerUI
    /// </summary>
    public class PersistentUIManager : MonoBehaviour
    {
        #region Inspector References

        [Header("Persistent Canvases")]
        [Tooltip("Combat-HUD Canvas (Health, Radar, Fuel, Waffen - aktiv in Tutorial+Game)")]
        public Canvas combatCanvas;

        [Tooltip("TopBar Canvas (Menü-Icons, XP, Buffs - aktiv in Game+Hangar)")]
        public Canvas topBarCanvas;

        [Tooltip("Gameplay Canvas (QuestTracker, StatusTicker - aktiv in Tutorial+Game)")]
        public Canvas gameplayCanvas;

        [Tooltip("Social Canvas (Chat - aktiv in Game+Hangar, NICHT Tutorial)")]
        public Canvas socialCanvas;

        [Tooltip("Notifications Canvas (Toasts - aktiv überall außer Boot/Login)")]
        public Canvas notificationsCanvas;

        [Tooltip("Debug Canvas (FPS, Ping, NetworkStats - optional)")]
        public Canvas debugCanvas;

        [Tooltip("Indicators Canvas (OnScreen/OffScreen HUD-Indikatoren - aktiv in Tutorial+Game)")]
        public Canvas indicatorsCanvas;

        [Header("Combat HUD Components (in combatCanvas)")]
        [Tooltip("Player Info Panel (Name, Level, HP/Energy)")]
        public PlayerInfoPanel playerInfoPanel;

        [Tooltip("Radar UI (Rundes Radar-Display)")]
        public RadarUI radarUI;

        [Tooltip("Fuel Bar UI (Treibstoff + Boost)")]
        public FuelBarUI fuelBarUI;

        [Tooltip("Weapon Slots UI (Ammo-Display)")]
        public WeaponSlotsUI weaponSlotsUI;

        [Tooltip("Ship Hotbar (1,2,3... Tasten)")]
        public ShipHotbar shipHotbar;

        [Tooltip("Steering Indicator (RMB-Hold Crosshair)")]
        public SteeringIndicatorUI steeringIndicatorUI;

        [Tooltip("Throttle Slider (Schub)")]
        public ThrottleSliderUI throttleSliderUI;

        [Tooltip("Boost Indicator")]
        public BoostIndicatorUI boostIndicatorUI;

        [Header("Targeting")]
        [Tooltip("Targeting System (wird per Szene aktiviert/deaktiviert)")]
        public TargetingSystem targetingSystem;

        [Tooltip("Sector Map Controller (N-Taste - taktische Karte des aktuellen Sektors)")]
        public BrasaVia.UI.SectorMapController sectorMapController;

        [Tooltip("Galaxy Map Controller (M-Taste - Sektoruebersicht/FTL). Anker-Slot fuer den GalaxyContainer.")]
        public BrasaVia.UI.MapController galaxyMapController;

        [Header("TopBar Components (in topBarCanvas)")]
        [Tooltip("Top Menu Bar (Icon-Buttons)")]
        public TopMenuBarUI topMenuBarUI;

        [Tooltip("Fullscreen Menu Panel (enthält alle Tabs: Schiff, Inventar, Skills, etc.)")]
        public FullscreenMenuPanel fullscreenMenu;

        [Tooltip("Neues dynamisches Fullscreen-Menü (MenuButton-basiert) — Anker-Slot, damit das Menü in PersistentGameUI verdrahtet werden kann.")]
        public FullScreenMenuControllerDynamic fullscreenMenuDynamic;

        [Tooltip("XP Bar (Fortschrittsbalken)")]
        public XPBarUI xpBarUI;

        [Tooltip("Passive Buffs Panel (aktive Boni)")]
        public PassiveBuffsPanel passiveBuffsPanel;

        [Header("Gameplay Components (in gameplayCanvas)")]
        [Tooltip("Quest Tracker (rechts)")]
        public QuestTrackerUI questTrackerUI;

        [Tooltip("Status Ticker (Nachrichten unten)")]
        public StatusTickerUI statusTickerUI;

        [Header("Social Components (in socialCanvas)")]
        [Tooltip("Chat Window")]
        public ChatWindow chatWindow;

        [Header("Notification Components (in notificationsCanvas)")]
        [Tooltip("Notification Toast Manager")]
        public NotificationToast notificationToast;

        [Tooltip("LevelUp-Popup Prefab (wird zur Laufzeit instanziiert)")]
        public GameObject levelUpPopupPrefab;

        [Tooltip("JumpDrive-Popup Prefab (eigenes Canvas; wird zur Laufzeit im Root der PersistentUI-Szene instanziiert, falls keine Szenen-Instanz existiert)")]
        public GameObject jumpDrivePopupPrefab;

        [Tooltip("ExitGame-Popup Prefab (Assets/_Project/Prefabs/UI/Popups/ExitGamePopup.prefab); wird wie das JumpDrive-Popup zur Laufzeit im Root der PersistentUI-Szene instanziiert)")]
        public GameObject exitGamePopupPrefab;

        [Header("Docking Components (in combatCanvas)")]
        [Tooltip("Dock Button UI (erscheint wenn in Reichweite einer Station)")]
        public DockButtonUI dockButtonUI;

        /// <summary>
        /// Only used when Camera.main is null at Awake or at a scene load.
        /// </summary>
        [Header("Persistent Camera (in PersistentUI.unity)")]
        [Tooltip("Fallback-Kamera wenn keine Game-Kamera aktiv ist (Scene-Transitions). Depth=-10, CullingMask=Nothing.")]
        public Camera persistentCamera;

        /// <summary>
        /// Overwritten by EnsureEventSystem in Awake and on every scene load, so an Inspector value
        /// does not persist.
        /// </summary>
        [Header("Event System (DO NOT ASSIGN - Auto-Setup)")]
        [Tooltip("Wird automatisch in Awake() erstellt/gefunden")]
        public UnityEngine.EventSystems.EventSystem eventSystem;

        /// <summary>
        /// Searched for, and created if missing, only in Awake.
        /// </summary>
        [Header("Target Bracket (Auto-Setup)")]
        [Tooltip("Wird automatisch erstellt falls nicht vorhanden")]
        public TargetBracket targetBracket;

        #endregion

        #region Settings

        /// <summary>
        /// Applied once in Awake; after that only ToggleDebugOverlay changes the debug canvas.
        /// </summary>
        [Header("Settings")]
        [Tooltip("Debug-Canvas initial sichtbar? (für Development)")]
        public bool showDebugOnStart = true;

        #endregion

        #region Singleton

        /// <summary>
        /// Set in Awake by the first instance and never cleared in this class.
        /// </summary>
        public static PersistentUIManager Instance { get; private set; }

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards against double subscription, since Start, OnEnable and the wait coroutine all try
        /// to subscribe.
        /// </summary>
        private bool _gameStateSubscribed = false;
        private bool _missionManagerSubscribed = false;

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// A second instance destroys itself and returns before DontDestroyOnLoad and the setup
        /// calls. Only the first instance configures the canvases and the auto-created helpers.
        /// </summary>
        private void Awake()
        {
            // Singleton-Pattern mit DontDestroyOnLoad
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // This must run before EnsureEventSystem. That method keeps only EventSystems in the
            // scene named "DontDestroyOnLoad" and parents a new one here, so this object has to be
            // in that scene already.
            DontDestroyOnLoad(gameObject);

            UnityEngine.Debug.Log("[PersistentUIManager] Initialisiert (DontDestroyOnLoad).");

            EnsureEventSystem();
            EnsureTargetingSystem();
            EnsureTargetBracket();
            EnsureGraphicRaycastersOnCanvases();
            // Runs here and on every scene load. A camera that appears later is only picked up at
            // the next load.
            UpdateCanvasCameras();

            // Debug-Canvas initialisieren
            if (debugCanvas != null)
            {
                debugCanvas.gameObject.SetActive(showDebugOnStart);
            }
        }

        private void Start()
        {
            // FALLBACK: Wenn OnEnable zu früh lief (script execution order wie bei SteeringIndicatorUI),
            // Subscription HIER nachholen.
            if (!_gameStateSubscribed)
            {
                if (GameStateManager.Instance != null)
                {
                    GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
                    _gameStateSubscribed = true;
                    UnityEngine.Debug.Log("[PersistentUIManager] GameState-Subscription in Start() nachgeholt.");
                    var currentState = GameStateManager.Instance.CurrentState;
                    // The current state is replayed with old and new equal, so the handler applies
                    // a state reached before this subscription. Initializing is skipped because
                    // the handler has no case for it.
                    if (currentState != GameStateManager.GameState.Initializing)
                        OnGameStateChanged(currentState, currentState);
                }
                else
                {
                    // Auch wenn Start() zu früh lief: Coroutine als letzter Fallback
                    StartCoroutine(WaitForGameStateManager());
                }
            }
            // MissionManager may not exist yet during OnEnable. The call does nothing if a
            // subscription already exists.
            TrySubscribeToMissionManager();
            // Runs in Start, after the Awake calls of objects loaded with this scene, so a scene
            // popup that registered its Instance in Awake is already visible here.
            EnsureJumpDrivePopup();
            EnsureExitGamePopup();
        }

        /// <summary>
        /// Spawnt das FTLJumpPopup-Prefab einmalig im Root der PersistentUI-Szene, falls es noch
        /// nicht in der Szene vorhanden ist. Ist FTLJumpPopup.Instance bereits gesetzt
        /// (Scene-Instanz), ist das hier ein No-Op.
        /// </summary>
        private void EnsureJumpDrivePopup()
        {
            if (jumpDrivePopupPrefab == null) return;
            if (FTLJumpPopup.Instance != null) return; // bereits vorhanden (Scene-Instanz oder vorheriger Instantiate)

            // Instantiate without a parent yields a root object, which MoveGameObjectToScene
            // requires. The target is this object's scene, which is the DontDestroyOnLoad scene
            // after Awake, so the popup survives scene loads and keeps the prefab name without
            // "(Clone)".
            var popupGO = Instantiate(jumpDrivePopupPrefab);
            popupGO.name = jumpDrivePopupPrefab.name;
            SceneManager.MoveGameObjectToScene(popupGO, gameObject.scene);
            UnityEngine.Debug.Log("[PersistentUIManager] JumpDrivePopup zur Laufzeit instanziiert (PersistentUI-Root).");
        }

        /// <summary>
        /// Spawnt das ExitGamePopup-Prefab einmalig im Root der PersistentUI-Szene,
        /// falls ExitGamePopup.Instance noch nicht gesetzt ist.
        /// </summary>
        private void EnsureExitGamePopup()
        {
            if (exitGamePopupPrefab == null) return;
            if (ExitGamePopup.Instance != null) return;

            var popupGO = Instantiate(exitGamePopupPrefab);
            popupGO.name = exitGamePopupPrefab.name;
            SceneManager.MoveGameObjectToScene(popupGO, gameObject.scene);
            UnityEngine.Debug.Log("[PersistentUIManager] ExitGamePopup zur Laufzeit instanziiert (PersistentUI-Root).");
        }

        /// <summary>
        /// Letzter Fallback: wartet, bis der GameStateManager existiert, und subscribed dann.
        /// </summary>
        private IEnumerator WaitForGameStateManager()
        {
            UnityEngine.Debug.Log("[PersistentUIManager] Warte auf GameStateManager...");
            // Polls once per frame with no timeout. The coroutine ends when this GameObject is
            // deactivated or destroyed.
            while (GameStateManager.Instance == null)
            {
                yield return null;
            }
            GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
            _gameStateSubscribed = true;
            UnityEngine.Debug.Log("[PersistentUIManager] GameState-Subscription über Coroutine (späte Init).");

            // WICHTIG: Initial-State aus dem Manager ziehen. GameStateManager.Initialize() feuert
            // seinen ERSTEN OnStateChanged in der Regel, BEVOR wir subscriben — sonst sehen wir
            // den Login / Boot-State nie und das ganze HUD bleibt unsichtbar.
            var currentState = GameStateManager.Instance.CurrentState;
            if (currentState != GameStateManager.GameState.Initializing)
                OnGameStateChanged(currentState, currentState);
        }

        private void OnEnable()
        {
            // These are static or cross-scene events. Every += here has a matching -= in
            // OnDisable, so a destroyed manager is not invoked after later scene loads.
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Dialogue-Events — Quest-Tracker muss ausgeblendet werden wenn Dialog startet,
            // damit er nicht über dem Dialog-Panel schwebt.
            BrasaVia.Dialogue.DialogueManager.OnDialogueStarted  += OnDialogueStarted;
            BrasaVia.Dialogue.DialogueManager.OnDialogueFinished += OnDialogueFinished;
            GameSession.OnLevelUp += HandleLevelUp;

            // GameStateManager-Subscription, falls die Instanz schon verfügbar ist.
            if (!_gameStateSubscribed && GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged += OnGameStateChanged;
                _gameStateSubscribed = true;
                UnityEngine.Debug.Log("[PersistentUIManager] GameState-Subscription in OnEnable().");
                var currentState = GameStateManager.Instance.CurrentState;
                if (currentState != GameStateManager.GameState.Initializing)
                    OnGameStateChanged(currentState, currentState);
            }
            TrySubscribeToMissionManager();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            BrasaVia.Dialogue.DialogueManager.OnDialogueStarted  -= OnDialogueStarted;
            BrasaVia.Dialogue.DialogueManager.OnDialogueFinished -= OnDialogueFinished;
            GameSession.OnLevelUp -= HandleLevelUp;

            // Resetting the flag lets the next OnEnable subscribe again.
            if (_gameStateSubscribed && GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
                _gameStateSubscribed = false;
            }

            if (_missionManagerSubscribed && MissionManager.Instance != null)
            {
                MissionManager.Instance.OnObjectiveActivated -= OnAnyObjectiveActivated;
                MissionManager.Instance.OnMissionsUpdated    -= RefreshQuestTracker;
                _missionManagerSubscribed = false;
            }
        }
        #endregion

        #region Mission / Objective / Dialogue Handling

        /// <summary>
        /// LevelUp-Popup an den PersistentUI-Canvas spawnen. Wir nutzen notificationsCanvas,
        /// da es bei PersistentUI.unity aktiv ist und der Notifications-Layer ohnehin für
        /// "ich bin gerade wichtig"-Overlays gedacht ist.
        /// </summary>
        private void HandleLevelUp(GameSession.LevelUpData data)
        {
            if (levelUpPopupPrefab == null)
            {
                UnityEngine.Debug.LogWarning("[PersistentUIManager] levelUpPopupPrefab nicht zugewiesen — Level-Up-Popup kann nicht angezeigt werden.");
                return;
            }

            Canvas parent = notificationsCanvas;
            if (parent == null)
            {
                UnityEngine.Debug.LogWarning("[PersistentUIManager] notificationsCanvas ist null — Popup wird nicht gespawnt.");
                return;
            }

            // worldPositionStays false keeps the prefab's local layout relative to the canvas
            // instead of its world position.
            var go = Instantiate(levelUpPopupPrefab, parent.transform, false);
            // GetComponentInChildren: Popup-Script kann auf dem Root ODER einem Unterelement
            // sitzen (z.B. Popup-Panel-Child).
            LevelUpPopup popup = go.GetComponentInChildren<LevelUpPopup>(true);
            if (popup == null)
            {
                Debug.LogError("[PersistentUIManager] levelUpPopupPrefab hat keine LevelUpPopup-Komponente (auch nicht auf Kindern)! Script auf dem Prefab-Root anbringen + UI-Referenzen zuweisen.");
                // The instance is removed again so that a prefab without the script leaves no
                // stray object on the canvas.
                Destroy(go);
                return;
            }
            popup.Init(data.FromLevel, data.ToLevel, data.RewardCredits, data.UnlockKey, data.Label);
        }

        private void TrySubscribeToMissionManager()
        {
            // The flag makes repeated calls harmless, so Start, OnEnable and ShowTutorialHUD can
            // all call this while MissionManager may appear later.
            if (_missionManagerSubscribed) return;
            var mm = MissionManager.Instance;
            if (mm == null) return;
            mm.OnObjectiveActivated += OnAnyObjectiveActivated;
            mm.OnMissionsUpdated    += RefreshQuestTracker;
            _missionManagerSubscribed = true;
        }

        /// <summary>
        /// Neues Objective aktiviert → Quest-Tracker einblenden (aber NICHT waehrend
        /// Dialog, sonst ueberdeckt er das Dialog-Panel, siehe OnDialogueStarted).
        /// </summary>
        private void OnAnyObjectiveActivated(MissionManager.ObjectiveData _)
        {
            // The == true comparison also treats a missing DialogueManager as not busy.
            if (BrasaVia.Dialogue.DialogueManager.Instance?.IsBusy == true) return;
            if (questTrackerUI != null) questTrackerUI.gameObject.SetActive(true);
        }

        /// <summary>Wird bei MissionManager.OnMissionsUpdated aufgerufen:
        /// zeigt/versteckt Tracker basierend auf 'irgendein aktives Objective'
        /// (ausser waehrend eines Dialogs).</summary>
        private void RefreshQuestTracker()
        {
            if (questTrackerUI == null) return;
            if (BrasaVia.Dialogue.DialogueManager.Instance?.IsBusy == true) return;
            // This is false when no MissionManager exists, which hides the tracker.
            bool hasObjective = MissionManager.Instance?.GetCurrentObjective() != null;
            questTrackerUI.gameObject.SetActive(hasObjective);
        }

        /// <summary>Dialog startet: Quest-Tracker sofort ausblenden damit er nicht ueber dem
        /// Dialog-Panel schwebt.</summary>
        private void OnDialogueStarted()
        {
            if (questTrackerUI != null) questTrackerUI.gameObject.SetActive(false);
        }

        /// <summary>Dialog zu Ende: Quest-Tracker auf den aktuellen Objective-Stand zuruecksetzen.</summary>
        private void OnDialogueFinished()
        {
            RefreshQuestTracker();
        }
        #endregion

        #region Scene-based Visibility

        /// <summary>
        /// Nach jedem Szenenwechsel EventSystem, AudioListener und Canvas-Kameras pruefen
        /// und die Canvases je nach Szene ein- oder ausblenden.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // These checks run before the visibility switch on every load, additive ones included.
            // Mode is not read, so an additively loaded scene with an unlisted name falls to
            // default and shows everything.
            EnsureEventSystem();
            EnsureAudioListener();
            UpdateCanvasCameras();

            // Names are matched exactly and case-sensitively.
            switch (scene.name)
            {
                case "Boot":
                    HideAll();
                    // The cursor is released only in Boot and the menu scenes; the gameplay cases
                    // leave it as it is.
                    BrasaVia.Utility.CursorController.Release();
                    SetTargetingActive(false);
                    break;

                case "Login":
                case "MainMenu":
                    HideAll();
                    SetCanvasActive(indicatorsCanvas, false);
                    BrasaVia.Utility.CursorController.Release();
                    SetTargetingActive(false);
                    break;

                case "Tutorial":
                case "TutorialSektor":
                    HideAll();
                    // The tutorial starts with only indicators visible. ShowTutorialHUD turns on
                    // the rest when it is called.
                    SetCanvasActive(indicatorsCanvas, true);
                    SetTargetingActive(false);
                    break;

                case "Game":
                    ShowAll();
                    SetTargetingActive(true);
                    break;

                // Sektor-Instanzen mit Gameplay-HUD.
                // VoidNexus / CorsairHaven — neue Spieler-Startorte, brauchen das Combat-HUD.
                case "AlphaPrime":
                case "VoidNexus":
                case "CorsairHaven":
                    ShowAll();
                    SetTargetingActive(true);
                    break;

                case "Hangar":
                    // Hangar keeps the top bar, chat and toasts but no combat HUD, indicators or
                    // quest area. debugCanvas is left untouched.
                    SetCanvasActive(combatCanvas, false);
                    SetCanvasActive(indicatorsCanvas, false);
                    SetCanvasActive(topBarCanvas, true);
                    SetCanvasActive(gameplayCanvas, false);
                    SetCanvasActive(socialCanvas, true);
                    SetCanvasActive(notificationsCanvas, true);
                    SetTargetingActive(false);
                    break;

                // Persistent-Szenen und alte UI-Szenen: nichts veraendern.
                // Der GameStateManager.OnStateChanged schaltet die Canvases.
                case "PersistentUI":
                case "MainMenuUI":
                case "TutorialUI":
                    break;

                default:
                    // Im Zweifel: alles anzeigen (Sektor-Szenen heißen oft wie der Sektor).
                    ShowAll();
                    SetTargetingActive(true);
                    break;
            }
        }

        private void OnGameStateChanged(GameStateManager.GameState oldState, GameStateManager.GameState newState)
        {
            UnityEngine.Debug.Log($"[PUM] State: {oldState}→{newState}");

            // States without a case, such as Initializing, change nothing.
            switch (newState)
            {
                case GameStateManager.GameState.WaitingForLogin:
                    HideAll();
                    break;

                case GameStateManager.GameState.Playing:
                    // WICHTIG: Events/Quests neu rechnen wenn wir in eine Spielsektor-Szene kommen.
                    // Der Presenter des neuen Sektors hat ggf. einen neuen Objective-Satz, und
                    // GameSession.Instance wird über die Szenen-Grenzen gehalten — wir triggern
                    // explizit damit das HUD aktuell ist.
                    GameSession.Instance?.RefreshAllEvents();

                    // Im Tutorial uebernimmt die Scene selbst die Canvas-Verwaltung
                    // (TutorialStompManager.SetCanvasesForPhase) - hier nicht ueberschreiben
                    bool isTutorial = SceneManager.GetActiveScene().name == "TutorialSektor";
                    // Only the active scene name "TutorialSektor" counts as tutorial here, so a
                    // scene named "Tutorial" still gets ShowAll.
                    if (!isTutorial)
                    {
                        ShowAll();
                        SetTargetingActive(true);
                    }
                    break;

                case GameStateManager.GameState.Docked:
                    // Only the combat HUD and indicators are hidden. The top bar, gameplay, social
                    // and notification canvases keep whatever state they had.
                    SetCanvasActive(combatCanvas, false);
                    SetCanvasActive(indicatorsCanvas, false);
                    break;

                case GameStateManager.GameState.LoadingSector:
                case GameStateManager.GameState.Paused:
                case GameStateManager.GameState.Transitioning:
                case GameStateManager.GameState.Docking:
                    // Übergangs-States — nichts verändern
                    break;
            }
        }
        #endregion

        #region Canvas Management

        /// <summary>
        /// Stellt sicher, dass alle Canvases einen GraphicRaycaster haben.
        /// Ohne GraphicRaycaster können keine UI-Events ausgelöst werden.
        /// </summary>
        private void EnsureGraphicRaycastersOnCanvases()
        {
            // Same canvas set as UpdateCanvasCameras. Unassigned slots are skipped.
            Canvas[] canvases = { combatCanvas, topBarCanvas, gameplayCanvas, socialCanvas, notificationsCanvas, debugCanvas, indicatorsCanvas };
            int added = 0;
            foreach (var canvas in canvases)
            {
                if (canvas == null) continue;
                if (canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null)
                {
                    canvas.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                    added++;
                }
            }
            if (added > 0)
                DebugLog($"[PersistentUIManager] {added} fehlende GraphicRaycaster nachgerüstet.");
        }

        /// <summary>
        /// Stellt sicher dass TargetingSystem existiert.
        /// Wird gebraucht um Targets zu verfolgen (TargetBracket, Radar).
        /// Ohne TargetingSystem werden fremde Schiffe nicht erkannt.
        /// </summary>
        private void EnsureTargetingSystem()
        {
            // Lookup order: serialized field, then the TargetingSystem singleton, then any scene
            // instance including inactive ones, and only then a new object.
            if (targetingSystem == null)
            {
                targetingSystem = TargetingSystem.Instance;
            }

            if (targetingSystem == null)
            {
                targetingSystem = FindFirstObjectByType<TargetingSystem>(FindObjectsInactive.Include);
            }

            if (targetingSystem == null)
            {
                // Kein TargetingSystem in der Szene -> Fallback unter diesem (DontDestroyOnLoad-)Objekt erstellen
                GameObject targetingGO = new GameObject("TargetingSystem");
                // Parented under this DontDestroyOnLoad object so the fallback survives scene
                // loads.
                targetingGO.transform.SetParent(transform);
                targetingSystem = targetingGO.AddComponent<TargetingSystem>();
                DebugWarning("[PersistentUIManager] Kein TargetingSystem in der Szene gefunden. Singleton-Fallback erstellt.");
            }
        }

        /// <summary>
        /// Stellt sicher, dass TargetBracket existiert.
        /// Das TargetBracket zeigt Markierungen um anvisierte Ziele im Raum (Welt-Space).
        /// Sucht auch inaktive Objekte; sonst wird eins unter diesem Objekt erstellt.
        /// </summary>
        private void EnsureTargetBracket()
        {
            if (targetBracket == null)
            {
                targetBracket = FindFirstObjectByType<TargetBracket>(FindObjectsInactive.Include);
            }

            if (targetBracket == null)
            {
                // Kein TargetBracket gefunden - leeres GameObject erstellen und Komponente hinzufugen
                GameObject bracketGO = new GameObject("TargetBracket");
                // Parented here for the same reason as the TargetingSystem fallback: it persists
                // across scene loads.
                bracketGO.transform.SetParent(transform);
                targetBracket = bracketGO.AddComponent<TargetBracket>();
                DebugWarning("[PersistentUIManager] Kein TargetBracket in Scene gefunden. Programmatisch erstellt.");
            }
        }

        /// <summary>
        /// Stellt sicher, dass genau ein EventSystem aktiv ist.
        /// Unity's UI-System (inkl. TextMeshPro-Buttons) benötigt ein aktives EventSystem,
        /// damit OnClick-Events ausgelöst werden können.
        /// Setzt explizit InputSystemUIInputModule —
        /// sonst fallen alle UI-Buttons im PersistentUI stillschweigend durch.
        /// </summary>
        private void EnsureEventSystem()
        {
            // The default search skips EventSystems on inactive GameObjects. One created further
            // down is not part of this array.
            var allEventSystems = FindObjectsByType<UnityEngine.EventSystems.EventSystem>(FindObjectsSortMode.None);

            // Immer das EventSystem im DontDestroyOnLoad-Baum bevorzugen.
            // Innerhalb dieses Baums: das erste finden und den Rest deaktivieren.
            UnityEngine.EventSystems.EventSystem keeper = null;
            foreach (var es in allEventSystems)
            {
                // Objects under DontDestroyOnLoad report this scene name. Only the first such
                // EventSystem is kept.
                if (es.gameObject.scene.name == "DontDestroyOnLoad")
                {
                    keeper = es;
                    EnsureInputSystemModule(es.gameObject);

                    // Alle anderen (lokale Szene) deaktivieren statt zerstoeren
                    // (andere Subsysteme koennen deren Referenz cachen)
                    foreach (var other in allEventSystems)
                    {
                        if (other != keeper && other.enabled)
                        {
                            // Only the component is disabled; the GameObject and any input module
                            // on it stay in place.
                            other.enabled = false;
                            DebugLog($"[PersistentUIManager] Szenen-EventSystem '{other.gameObject.name}' deaktiviert.");
                        }
                    }
                    break;
                }
            }

            if (keeper != null)
            {
                eventSystem = keeper;
                return;
            }

            // Kein EventSystem im DontDestroyOnLoad-Baum → neues anlegen
            GameObject esGO = new GameObject("EventSystem");
            // Parented here so the new EventSystem lives in the DontDestroyOnLoad scene and is
            // found as keeper on later calls.
            esGO.transform.SetParent(transform);
            eventSystem = esGO.AddComponent<UnityEngine.EventSystems.EventSystem>();
            esGO.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();

            // Fremde EventSysteme deaktivieren
            foreach (var es in allEventSystems)
            {
                if (es != eventSystem)
                {
                    es.enabled = false;
                    DebugLog($"[PersistentUIManager] Zusätzliches EventSystem '{es.gameObject.name}' deaktiviert (neues EventSystem verwenden).");
                }
            }
            DebugLog("[PersistentUIManager] Neues EventSystem mit InputSystemUIInputModule erstellt.");
        }

        /// <summary>
        /// Stellt sicher, dass das EventSystem ein InputSystemUIInputModule hat.
        /// Wenn das alte Legacy-Modul gefunden wird, wird es durch das neue ersetzt
        /// (notwendig wenn der Projekt-InputHandling-Modus auf "Input System" steht).
        /// </summary>
        private void EnsureInputSystemModule(GameObject esGO)
        {
            // Bereits vorhanden?
            if (esGO.GetComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>() != null)
                return;

            // Altes StandaloneInputModule entfernen
            var legacy = esGO.GetComponent<UnityEngine.EventSystems.StandaloneInputModule>();
            if (legacy != null)
            {
                // Destroy takes effect at the end of the frame, so the legacy module is still
                // attached when the new module is added below.
                Destroy(legacy);
                DebugLog($"[PersistentUIManager] Legacy StandaloneInputModule von '{esGO.name}' entfernt.");
            }

            esGO.AddComponent<UnityEngine.InputSystem.UI.InputSystemUIInputModule>();
            DebugLog($"[PersistentUIManager] InputSystemUIInputModule ergänzt auf '{esGO.name}'.");
        }

        /// <summary>
        /// Stellt sicher, dass genau ein AudioListener aktiv ist: der am PersistentUI-Root.
        /// Alle anderen (auch auf inaktiven Objekten) werden deaktiviert.
        /// </summary>
        private void EnsureAudioListener()
        {
            // Bevorzugt den AudioListener am PersistentUI-Root (DontDestroyOnLoad)
            AudioListener keeper = GetComponent<AudioListener>();
            // The listener on this object is always the one kept, and it is added on first use.
            // Listeners on scene cameras are switched off.
            if (keeper == null)
                keeper = gameObject.AddComponent<AudioListener>();
            keeper.enabled = true;

            // Inactive objects are included so that a listener on a currently hidden camera is
            // already off when it becomes active.
            AudioListener[] all = FindObjectsByType<AudioListener>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (var al in all)
            {
                if (al == keeper) continue;
                if (al.enabled)
                {
                    al.enabled = false;
                    DebugLog($"[PersistentUIManager] Zweiter AudioListener auf '{al.gameObject.name}' deaktiviert.");
                }
            }
        }

        /// <summary>
        /// Kameras fuer Canvases setzen:
        /// Alle Canvases auf ScreenSpaceCamera mit Camera.main (oder persistentCamera als Fallback),
        /// planeDistance 1 und Sorting Order nach GetCanvasSortingOrder.
        /// </summary>
        private void UpdateCanvasCameras()
        {
            // Camera.main needs an enabled camera tagged MainCamera, and persistentCamera is the
            // fallback. With neither, the canvases keep their previous camera and sort order.
            Camera mainCam = Camera.main;
            if (mainCam == null) mainCam = persistentCamera;
            UnityEngine.Debug.Log($"[PUM] UpdateCanvasCameras — cam={mainCam?.name ?? "NULL"}");
            if (mainCam == null) return;

            Canvas[] canvases = { combatCanvas, topBarCanvas, gameplayCanvas, socialCanvas, notificationsCanvas, debugCanvas, indicatorsCanvas };
            int camSet = 0;
            foreach (var canvas in canvases)
            {
                if (canvas == null) continue;

                // Sicherstellen dass Canvas-Kameras auf ScreenSpaceCamera stehen
                if (canvas.renderMode != RenderMode.ScreenSpaceCamera)
                {
                    // worldCamera and planeDistance only take effect in ScreenSpaceCamera mode.
                    canvas.renderMode = RenderMode.ScreenSpaceCamera;
                }

                if (canvas.worldCamera != mainCam)
                {
                    canvas.worldCamera = mainCam;
                    camSet++;
                }
                if (canvas.planeDistance != 1f)
                {
                    // Places the canvases one unit in front of the camera. This has to stay beyond
                    // the camera's near clip plane, or the UI is clipped.
                    canvas.planeDistance = 1f;
                }

                // Sorting Order nach Priorität setzen (höher = weiter vorne)
                int targetOrder = GetCanvasSortingOrder(canvas);
                if (canvas.sortingOrder != targetOrder)
                {
                    canvas.sortingOrder = targetOrder;
                }
            }
        }

        /// <summary>
        /// Sorting Order für jeden Canvas - höher = weiter vorne gerendert.
        /// Reihenfolge: Debug > TopBar > Social > Notifications > Combat > Gameplay > Indicators
        /// </summary>
        private int GetCanvasSortingOrder(Canvas canvas)
        {
            // A null or unlisted canvas gets 0, below every listed one when they share a camera
            // and sorting layer.
            if (canvas == null) return 0;

            // Debug immer ganz oben
            if (canvas == debugCanvas) return 1000;

            // TopBar (Menü-Icons) über allem am Bildschirmrand
            if (canvas == topBarCanvas) return 200;

            // Social (Chat) über Combat-HUD
            if (canvas == socialCanvas) return 190;

            // Notifications (Toasts) über Combat-HUD
            if (canvas == notificationsCanvas) return 180;

            // Combat-HUD über Gameplay-Elementen
            if (canvas == combatCanvas) return 100;

            // Gameplay (QuestTracker, Ticker)
            if (canvas == gameplayCanvas) return 90;

            // Indicators hinter UI, aber vor Welt
            if (canvas == indicatorsCanvas) return 50;

            return 0;
        }

        /// <summary>
        /// Tutorial HUD: Combat-, Indicator-, TopBar-, Gameplay- und Notifications-Canvas an,
        /// Social-Canvas aus. Dock-Button ausgeblendet, Quest-Tracker nach aktuellem Objective-Stand.
        /// </summary>
        public void ShowTutorialHUD()
        {
            UnityEngine.Debug.Log($"[PUM] ShowTutorialHUD — combat={combatCanvas != null}, topBar={topBarCanvas != null}, gameplay={gameplayCanvas != null}, cam={combatCanvas?.worldCamera?.name ?? "NULL"}");

            // Combat-Hints (Tastatur-Belegung 1/2/3, Boost) bewusst auch im Tutorial sichtbar.
            SetCanvasActive(combatCanvas, true);
            SetCanvasActive(indicatorsCanvas, true);
            SetCanvasActive(topBarCanvas, true);          // Menu-Buttons (Exit/Pause) sichtbar zum Herausspringen
            SetCanvasActive(gameplayCanvas, true);         // QuestTracker — zeigt aktives Objective im Tutorial (z.B. M-Menue-Schulung)
            SetCanvasActive(socialCanvas, false);
            SetCanvasActive(notificationsCanvas, true);

            SetTargetingActive(true);
            // The dock button is hidden every time this runs, whatever the station range.
            if (dockButtonUI != null) dockButtonUI.gameObject.SetActive(false);
            // Hidden first and then re-evaluated by RefreshQuestTracker below, so the tracker ends
            // visible only with a current objective and no dialogue running.
            if (questTrackerUI != null) questTrackerUI.gameObject.SetActive(false);

            // Mission-Manager-Subscription + Frischer Zustand
            TrySubscribeToMissionManager();
            RefreshQuestTracker();

            UnityEngine.Debug.Log("[PUM] ShowTutorialHUD abgeschlossen.");
        }

        /// <summary>
        /// Alle Canvases anzeigen
        /// </summary>
        public void ShowAll()
        {
            // debugCanvas is never touched here or in HideAll. It follows showDebugOnStart and
            // ToggleDebugOverlay only.
            SetCanvasActive(combatCanvas, true);
            SetCanvasActive(indicatorsCanvas, true);
            SetCanvasActive(topBarCanvas, true);
            SetCanvasActive(gameplayCanvas, true);
            SetCanvasActive(socialCanvas, true);
            SetCanvasActive(notificationsCanvas, true);
        }

        /// <summary>
        /// Targeting-System aktivieren ODER deaktivieren.
        /// </summary>
        public void SetTargetingActive(bool active)
        {
            if (targetingSystem != null)
            {
                // Disabling the component stops its Update, LateUpdate and FixedUpdate callbacks.
                targetingSystem.enabled = active;
            }
        }

        /// <summary>
        /// Alle Canvases ausblenden (außer Debug)
        /// </summary>
        public void HideAll()
        {
            SetCanvasActive(combatCanvas, false);
            SetCanvasActive(indicatorsCanvas, false);
            SetCanvasActive(topBarCanvas, false);
            SetCanvasActive(gameplayCanvas, false);
            SetCanvasActive(socialCanvas, false);
            SetCanvasActive(notificationsCanvas, false);
        }
        #endregion

        #region Notification API

        /// <summary>
        /// Zeigt eine Benachrichtigung an (für andere Scripts)
        /// </summary>
        public void ShowNotification(string message, NotificationType type = NotificationType.Info, float duration = 3f)
        {
            // Without a toast manager the message is dropped without a log.
            if (notificationToast != null)
            {
                notificationToast.Show(message, type, duration);
            }
        }
        #endregion

        #region State Refresh

        /// <summary>
        /// Erzwingt einen Refresh des Player Info Panels, indem es kurz deaktiviert
        /// und wieder aktiviert wird.
        /// Wird z.B. nach Login oder Player-Switch aufgerufen.
        /// </summary>
        public void RefreshPlayerInfo()
        {
            if (playerInfoPanel != null)
            {
                // The disable and enable pair only runs the panel's OnDisable and OnEnable while
                // its GameObject is active. On an inactive object it has no visible effect.
                playerInfoPanel.enabled = false;
                playerInfoPanel.enabled = true;
            }
        }
        #endregion

        #region Debug Overlay
        /// <summary>
        /// Toggle Debug-Canvas (für Keyboard-Shortcuts)
        /// </summary>
        public void ToggleDebugOverlay()
        {
            if (debugCanvas != null)
            {
                // Uses activeSelf, so the toggle flips the canvas's own flag even while a parent
                // is inactive.
                bool isActive = !debugCanvas.gameObject.activeSelf;
                debugCanvas.gameObject.SetActive(isActive);
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Setzt Canvas-Active null-sicher
        /// </summary>
        private void SetCanvasActive(Canvas canvas, bool active)
        {
            if (canvas != null)
            {
                canvas.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Debug-Log (nur im Editor)
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugLog(string message)
        {
            Debug.Log(message);
        }

        /// <summary>
        /// As with DebugLog, the Conditional attribute removes every call, including building its
        /// interpolated argument, when UNITY_EDITOR is not defined. The direct
        /// UnityEngine.Debug.Log calls in this class still run in builds.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugWarning(string message)
        {
            Debug.LogWarning(message);
        }

        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void DebugError(string message)
        {
            Debug.LogError(message);
        }
        #endregion
    }
}

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Environment;

namespace BrasaVia.UI
{
    /// <summary>
    /// Dock button UI that appears when player approaches station
    /// Shows station name + "Andocken" button with distance
    /// </summary>
    public class DockButtonUI : MonoBehaviour
    {
        [Header("UI-Referenzen")]
        [Tooltip("Panel das ein- und ausgeblendet wird")]
        [SerializeField] private GameObject dockPanel;
        
        [Tooltip("Der Andocken-Button")]
        [SerializeField] private Button dockButton;
        
        [Tooltip("Text: Stationsname")]
        [SerializeField] private TextMeshProUGUI stationLabel;
        
        [Tooltip("Text: Entfernung")]
        [SerializeField] private TextMeshProUGUI distanceLabel;
        
        [Tooltip("Text im Button (z.B. 'Andocken [F]')")]
        [SerializeField] private TextMeshProUGUI buttonLabel;
        
        [Header("Einstellungen")]
        [Tooltip("Tastatur-Shortcut zum Andocken")]
        [SerializeField] private UnityEngine.InputSystem.Key dockKey = UnityEngine.InputSystem.Key.F;
        
        /// <summary>
        /// Set by the first instance to run Awake. Any later duplicate destroys its own GameObject
        /// and leaves this reference unchanged.
        /// </summary>
        public static DockButtonUI Instance { get; private set; }
        
        private DockingZone _nearbyZone;
        private Transform _playerTrans;
        /// <summary>
        /// Visibility is switched through this group (alpha, interactable, raycasts), so dockPanel
        /// itself stays active.
        /// </summary>
        private CanvasGroup _panelGroup;  // CanvasGroup am Panel (von Editor gesetzt)
        
        // Statischer Undock-Cooldown (überlebt Scene-Reloads)
        private static float _lastUndockTime = -999f;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the cooldown keeps running while
        /// Time.timeScale is 0. Because _lastUndockTime starts at -999, the first check sees a gap
        /// of at least 999 s and passes.
        /// </summary>
        private const float UndockCooldown = 15f; // Sekunden
        
        void Awake()
        {
            // Singleton
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[DockButtonUI] Duplikat erkannt - wird zerstört!");
                // Return right away so the duplicate neither claims Instance nor touches the
                // panel.
                Destroy(gameObject);
                return;
            }
            Instance = this;
            
            // CanvasGroup vom Editor holen oder automatisch hinzufügen (Fallback)
            _panelGroup = dockPanel != null ? dockPanel.GetComponent<CanvasGroup>() : null;
            
            // Fallback: Wenn kein CanvasGroup gefunden, füge einen hinzu
            if (_panelGroup == null && dockPanel != null)
            {
                // Added at runtime so SetPanelVisible can use the CanvasGroup path even when the
                // prefab has none.
                _panelGroup = dockPanel.AddComponent<CanvasGroup>();
                Debug.Log("[DockButtonUI] CanvasGroup wurde automatisch erstellt.");
            }
            
            // Initial
            SetPanelVisible(false);
            
            Debug.Log("[DockButtonUI] Awake - Panel initial versteckt (CanvasGroup).");
        }
        
        /// <summary>
        /// Every subscription here must be removed in OnDisable. The static events hold the
        /// delegate, so a missing removal would keep calling into a disabled or destroyed object.
        /// </summary>
        void OnEnable()
        {
            // Subscribe an Events
            DockingZone.OnPlayerEnterRange += HandleEnterRange;
            DockingZone.OnPlayerExitRange += HandleExitRange;
            
            // Subscribe to state changes to find player
            if (GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged += OnStateChanged;
                // If the state is already Playing, no change event will come, so the handler is
                // called directly to look up the player now.
                if (GameStateManager.Instance.CurrentState == GameStateManager.GameState.Playing)
                    OnStateChanged(GameStateManager.GameState.Playing, GameStateManager.GameState.Playing);
            }
            
            // Fallback: Wenn Scene neu geladen wird (z.B. nach Cruiser-Destroy), 
            // stelle sicher dass Panel versteckt ist
            if (_panelGroup != null)
            {
                SetPanelVisible(false);
                Debug.Log("[DockButtonUI] OnEnable - Panel versteckt.");
            }
            
            Debug.Log("[DockButtonUI] OnEnable - Events subscribed.");
        }
        
        /// <summary>
        /// Setzt den Undock-Cooldown - Button wird NICHT angezeigt für 15 Sekunden nach Undock.
        /// WICHTIG: Verwendet realtimeSinceStartup statt time, da Time.timeScale = 0 in Stations-Szenen.
        /// </summary>
        public static void SetUndockCooldown()
        {
            // realtimeSinceStartup ignores timeScale and keeps counting across scene loads, so the
            // value stays valid in the next scene as well.
            _lastUndockTime = Time.realtimeSinceStartup;
            Debug.Log($"[DockButtonUI] Undock-Cooldown aktiviert (5s, realtimeSinceStartup={_lastUndockTime:F1})");
        }
        
        void OnDisable()
        {
            // Wichtig: Events IMMER unsubscriben!
            DockingZone.OnPlayerEnterRange -= HandleEnterRange;
            DockingZone.OnPlayerExitRange -= HandleExitRange;
            
            // Unsubscribe from state changes
            if (GameStateManager.Instance != null)
            {
                // Must mirror the subscription in OnEnable.
                GameStateManager.Instance.OnStateChanged -= OnStateChanged;
            }
            
            // Reset cached player reference
            _playerTrans = null;
            
            Debug.Log("[DockButtonUI] OnDisable - Events unsubscribed.");
        }
        
        private void OnStateChanged(GameStateManager.GameState from, GameStateManager.GameState to)
        {
            // When returning to Playing state, find the player
            if (to == GameStateManager.GameState.Playing)
            {
                // The scene search runs only when entering Playing, not every frame. If no
                // MouseSteering exists, _playerTrans stays null and the distance text is not
                // updated.
                var player = Object.FindFirstObjectByType<MouseSteering>();
                _playerTrans = player != null ? player.transform : null;
            }
        }
        void Start()
        {
            Debug.Log("[DockButtonUI] Start wird ausgeführt...");
            
            // Panel sofort verstecken - KEINE Coroutine nötig
            SetPanelVisible(false);
            
            // Prüfe ob der Cooldown noch aktiv ist (Scene kann AFTER Undock-Cooldown geladen werden)
            if (Time.realtimeSinceStartup - _lastUndockTime < UndockCooldown)
            {
                // Example: undock at 100 s, scene start at 106 s, so 15 - 6 = 9 s remain.
                float remainingTime = UndockCooldown - (Time.realtimeSinceStartup - _lastUndockTime);
                Debug.Log($"[DockButtonUI] Scene geladen während Undock-Cooldown aktiv ({remainingTime:F1}s verbleibend) - Panel bleibt versteckt.");
            }
            
            // WICHTIG: dockPanel MUSS im Inspektor zugewiesen sein!
            if (dockPanel == null)
            {
                Debug.LogError("[DockButtonUI] ❌ dockPanel nicht zugewiesen!");
            }
            
            // Button-Listener setup
            if (dockButton != null)
            {
                // Start runs once per component, so the listener is added only once.
                dockButton.onClick.AddListener(OnDockButtonClicked);
            }
            else
            {
                Debug.LogError("[DockButtonUI] ❌ dockButton nicht zugewiesen!");
            }
            
            // Button-Label aktualisieren
            if (buttonLabel != null)
            {
                // The enum name of dockKey is shown, e.g. "Andocken  [F]".
                buttonLabel.text = $"Andocken  [{dockKey}]";
            }
            
            // Ensure panel is hidden at start
            HidePanel();
            
            Debug.Log("[DockButtonUI] ✅ Initialisiert und bereit. Panel initial versteckt.");
        }

        /// <summary>
        /// _nearbyZone is only set when the panel is shown, so the key shortcut and the distance
        /// update are active only while the button is visible.
        /// </summary>
        void Update()
        {
            // Nur prüfen wenn in Zone
            if (_nearbyZone == null) return;

            // Tastatur-Shortcut
            if (Keyboard.current != null && Keyboard.current[dockKey].wasPressedThisFrame)
            {
                // Key and button share one path, including its null guard.
                OnDockButtonClicked();
            }

            // Entfernung aktualisieren
            if (distanceLabel != null && _playerTrans != null)
            {
                // Measured to the zone's transform position, not to the trigger's edge.
                float dist = Vector3.Distance(_playerTrans.position, _nearbyZone.transform.position);
                // F0 rounds to whole metres, e.g. 12.6 becomes "13 m".
                distanceLabel.text = $"{dist:F0} m";
            }
        }
        
        // ── Event-Handler ───────────────────────────────────────────
        
        private void HandleEnterRange(DockingZone zone)
        {
            // Update UI mit Stationsname
            if (stationLabel != null)
                stationLabel.text = zone.stationName;
            
            // CHECK: Wurde der Player gerade gespawnt? (letzte 2 Sekunden)
            // Wenn ja: Panel NICHT anzeigen (weil Player innerhalb der DockTrigger-Box gespawnt ist)
            if (Time.time - PlayerSpawner.LastSpawnTime < 2f)
            {
                // The station label has already been updated at this point, but the panel stays
                // hidden.
                Debug.Log($"[DockButtonUI] Player gerade gespawnt ({Time.time - PlayerSpawner.LastSpawnTime:F1}s ago) - Panel nicht anzeigen.");
                // Returns before _nearbyZone is set, so neither the key nor the distance update
                // reacts until a later enter event.
                return;
            }
            
            // CHECK: Befindet sich der Player noch im Undock-Cooldown?
            // (Unterstützt Scene-Reloads während Cooldown - OnTriggerEnter feuert nur bei Bewegung!)
            // WICHTIG: realtimeSinceStartup statt time, da Time.timeScale = 0 in Stations-Szenen!
            if (Time.realtimeSinceStartup - _lastUndockTime < UndockCooldown)
            {
                // Same as the spawn check: the zone is not stored, so this entry is ignored for
                // the rest of the stay.
                Debug.Log($"[DockButtonUI] Undock-Cooldown aktiv ({UndockCooldown - (Time.realtimeSinceStartup - _lastUndockTime):F1}s verbleibend) - Panel nicht anzeigen.");
                return;
            }
            
            Debug.Log($"[DockButtonUI] Docking-Zone betreten: {zone.stationName} - zeige Button.");
            // Stored before the panel is shown so that Update handles the key from the next frame
            // on.
            _nearbyZone = zone;
            ShowPanel();
        }

        private void HandleExitRange()
        {
            Debug.Log("[DockButtonUI] Docking-Zone verlassen - verstecke Button.");
            // Clearing the zone stops the key shortcut and the distance updates in Update.
            _nearbyZone = null;
            HidePanel();
        }

        // ── Button-Click ────────────────────────────────────────────

        private void OnDockButtonClicked()
        {
            // Guards clicks that arrive after the zone was left.
            if (_nearbyZone == null) return;
            
            // Trigger Minigame oder Auto-Dock
            _nearbyZone.RequestDock();
        }

        // ── UI-Methoden ─────────────────────────────────────────────

        private void ShowPanel()
        {
            Debug.Log("[DockButtonUI] 🔔 ShowPanel()");
            SetPanelVisible(true);
        }

        private void HidePanel()
        {
            Debug.Log("[DockButtonUI] 🔕 HidePanel()");
            SetPanelVisible(false);
        }

        private void SetPanelVisible(bool visible)
        {
            // Primär: CanvasGroup (von Editor gesetzt)
            if (_panelGroup != null)
            {
                // Alpha 0 alone would leave the button clickable, so interactable and
                // blocksRaycasts are switched together with it.
                _panelGroup.alpha = visible ? 1f : 0f;
                _panelGroup.interactable = visible;
                _panelGroup.blocksRaycasts = visible;
                Debug.Log($"[DockButtonUI] SetPanelVisible({visible}) - CanvasGroup alpha={_panelGroup.alpha}");
            }
            // Fallback: SetActive (falls kein CanvasGroup vorhanden - NIEMALS sollte das passieren)
            else if (dockPanel != null)
            {
                // Without a CanvasGroup the whole panel GameObject is toggled instead.
                dockPanel.SetActive(visible);
                Debug.LogWarning($"[DockButtonUI] SetPanelVisible({visible}) - Fallback: SetActive (kein CanvasGroup!)");
            }
            else
            {
                Debug.LogError("[DockButtonUI] SetPanelVisible() - FEHLER: Kein dockPanel zugewiesen!");
            }
        }
    }
}

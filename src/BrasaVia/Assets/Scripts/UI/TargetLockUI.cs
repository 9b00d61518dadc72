/*
 * Drives a HUD panel for one locked target: its name, a health bar and text, an optional energy
 * bar and text, and its distance to the player ship. SetTarget caches the target's Health and
 * RemotePlayerShip components, subscribes to Health.OnHealthChanged and refreshes at once.
 * LateUpdate then re-reads everything every updateInterval seconds, and the health event moves the
 * bar between those refreshes. ClearTarget unsubscribes, drops the cached components and hides the
 * panel; LateUpdate also hides it whenever the target reference compares equal to null. The static
 * Instance points to the last instance whose Awake ran.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Weapons;
using BrasaVia.Network;

namespace BrasaVia.UI
{
    /// <summary>
    /// Target Lock UI - Zeigt aktuelles Ziel (Name, HP, Energie, Distanz)
    /// </summary>
    public class TargetLockUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Panel-Container (wird ein-/ausgeblendet)")]
        public GameObject targetPanel;
        
        [Tooltip("Name des Ziels (TextMeshPro)")]
        public TextMeshProUGUI targetNameText;
        
        [Tooltip("Health Bar des Ziels (Filled Image)")]
        public Image targetHealthBar;
        
        [Tooltip("Health Text (z.B. '850/1000')")]
        public TextMeshProUGUI targetHealthText;
        
        [Tooltip("Energy Bar des Ziels (Filled Image)")]
        public Image targetEnergyBar;

        [Tooltip("Energy Text (z.B. '450/600')")]
        public TextMeshProUGUI targetEnergyText;

        [Tooltip("Level-Anzeige des Ziels (optional)")]
        public TextMeshProUGUI targetLevelText;
        
        [Tooltip("Distanz-Anzeige (in Metern)")]
        public TextMeshProUGUI distanceText;
        
        /// <summary>
        /// updateInterval throttles only the full refresh in LateUpdate; health events are applied
        /// right away. With 0.1 and a refresh at t = 2.00, a frame at 2.05 skips, and the next
        /// refresh happens on the first frame with t &gt;= 2.10.
        /// </summary>
        [Header("Settings")]
        [Tooltip("Update-Frequenz (Sekunden)")]
        public float updateInterval = 0.1f;
        
        // State
        private GameObject _currentTarget;
        /// <summary>
        /// Cached by SetTarget so the periodic refresh does not search for components. It also
        /// holds the event subscription that SetTarget, ClearTarget and OnDestroy remove.
        /// </summary>
        private Health _targetHealth;
        /// <summary>
        /// The source of energy values. Only targets with a RemotePlayerShip can supply them, so
        /// for any other target the energy section stays hidden.
        /// </summary>
        private RemotePlayerShip _targetRemote;
        /// <summary>
        /// Taken from the first MouseSteering object found. Until one is found, the distance text
        /// is not updated.
        /// </summary>
        private Transform _playerTransform;
        /// <summary>
        /// Time.time of the last full refresh, compared against updateInterval in LateUpdate.
        /// </summary>
        private float _lastUpdateTime;
        
        /// <summary>
        /// Singleton für einfachen Zugriff
        /// </summary>
        public static TargetLockUI Instance { get; private set; }
        
        void Awake()
        {
            // Each Awake overwrites Instance, so with several instances the last one to wake wins.
            // Nothing here resets it on destroy.
            Instance = this;
        }
        
        void OnDestroy()
        {
            // Unsubscribe um Memory Leaks zu vermeiden
            if (_targetHealth != null)
            {
                _targetHealth.OnHealthChanged -= OnTargetHealthChanged;
            }
        }
        
        /// <summary>
        /// Start ends with ClearTarget, so the panel starts hidden, and any SetTarget issued
        /// between Awake and Start is undone.
        /// </summary>
        void Start()
        {
            // Setze Health Bar als Filled Image
            if (targetHealthBar != null)
            {
                // Forcing Filled and Horizontal at runtime makes fillAmount act as a 0–1 bar,
                // whatever the Inspector setup was. Both bars start empty.
                targetHealthBar.fillAmount = 0f;
                targetHealthBar.type = Image.Type.Filled;
                targetHealthBar.fillMethod = Image.FillMethod.Horizontal;
            }

            if (targetEnergyBar != null)
            {
                targetEnergyBar.fillAmount = 0f;
                targetEnergyBar.type = Image.Type.Filled;
                targetEnergyBar.fillMethod = Image.FillMethod.Horizontal;
            }

            // Finde Player für Distanz-Berechnung
            MouseSteering player = FindFirstObjectByType<MouseSteering>();
            if (player != null)
            {
                _playerTransform = player.transform;
            }
            
            // Starte unsichtbar
            ClearTarget();
        }
        
        void LateUpdate()
        {
            // Versuche Player zu finden falls noch nicht gefunden
            if (_playerTransform == null)
            {
                // Retries the player search every frame until a MouseSteering object exists, for
                // example when the ship spawns after this UI.
                MouseSteering player = FindFirstObjectByType<MouseSteering>();
                if (player != null)
                {
                    _playerTransform = player.transform;
                }
            }
            
            // Wenn kein Ziel gesetzt ist, sicherstellen dass Panel aus ist
            if (_currentTarget == null)
            {
                // Unity's null comparison also treats a destroyed GameObject as null, so a target
                // that gets destroyed hides the panel here without anyone calling ClearTarget.
                if (targetPanel != null && targetPanel.activeSelf)
                {
                    Debug.Log($"[TargetLockUI] LateUpdate() versteckt Panel - _currentTarget ist NULL");
                    targetPanel.SetActive(false);
                }
                return;
            }
            
            // Update mit konfigurierbarer Frequenz
            if (Time.time - _lastUpdateTime < updateInterval)
            {
                return;
            }
            
            // The throttle timestamp is advanced before refreshing, and only when a target exists.
            _lastUpdateTime = Time.time;
            UpdateTargetInfo();
        }
        
        /// <summary>
        /// Setzt neues Ziel
        /// </summary>
        public void SetTarget(GameObject target)
        {
            Debug.Log($"[TargetLockUI] SetTarget aufgerufen mit: {(target != null ? target.name : "NULL")}");
            
            // Unsubscribe vom alten Ziel
            if (_targetHealth != null)
            {
                // Detaching from the previous target first keeps a single subscription; otherwise
                // the old target's health changes would still move this bar.
                _targetHealth.OnHealthChanged -= OnTargetHealthChanged;
            }
            
            _currentTarget = target;
            // Health may sit on the target itself or on any child. The ?. lets a null target
            // through, leaving every cache null.
            _targetHealth = target?.GetComponentInChildren<Health>();
            _targetRemote = null;
            if (target != null)
            {
                // RemotePlayerShip is looked up on the parents first and then on the children, so
                // either a child object or the ship root can be passed in.
                _targetRemote = target.GetComponentInParent<RemotePlayerShip>();
                if (_targetRemote == null)
                {
                    _targetRemote = target.GetComponentInChildren<RemotePlayerShip>();
                }
            }
            
            // Subscribe zu Health Events für Echtzeit-Updates
            if (_targetHealth != null)
            {
                _targetHealth.OnHealthChanged += OnTargetHealthChanged;
                Debug.Log($"[TargetLockUI] Health-Komponente gefunden für {target.name} → HP: {_targetHealth.CurrentHealth}/{_targetHealth.MaxHealth}");
            }
            else if (target != null)
            {
                Debug.LogWarning($"[TargetLockUI] Keine Health-Komponente gefunden für {target.name}");
            }
            
            // Zeige Panel
            if (targetPanel != null)
            {
                Debug.Log($"[TargetLockUI] Panel aktivieren: {target != null} | Panel war: {targetPanel.activeSelf}");
                // Passing null to SetTarget hides the panel but, unlike ClearTarget, leaves the
                // previous name text in place.
                targetPanel.SetActive(target != null);
                
                // Forciere Canvas Rebuild falls Panel aktiviert wird
                if (target != null)
                {
                    // Rebuilds canvas layouts immediately so the freshly activated panel is laid
                    // out correctly in this frame.
                    Canvas.ForceUpdateCanvases();
                }
            }
            else
            {
                Debug.LogError("[TargetLockUI] ⚠️ targetPanel ist NULL! Inspector prüfen!");
            }

            if (target != null)
            {
                // An immediate refresh so the panel does not show stale values until the next
                // throttled tick.
                UpdateTargetInfo();
            }
        }
        
        /// <summary>
        /// Versteckt Target Lock UI
        /// </summary>
        public void ClearTarget()
        {
            if (_targetHealth != null)
            {
                _targetHealth.OnHealthChanged -= OnTargetHealthChanged;
            }
            
            _currentTarget = null;
            _targetHealth = null;
            _targetRemote = null;
            
            if (targetNameText != null)
            {
                // Only the name and level are cleared. The health, energy and distance texts keep
                // their values but sit inside the hidden panel.
                targetNameText.text = "";
            }

            if (targetLevelText != null)
            {
                targetLevelText.text = "";
            }
            
            if (targetPanel != null)
            {
                targetPanel.SetActive(false);
            }
        }
        
        /// <summary>
        /// Aktualisiert Anzeige (regelmäßig aufgerufen)
        /// </summary>
        void UpdateTargetInfo()
        {
            if (_currentTarget == null)
            {
                Debug.LogWarning($"[TargetLockUI] UpdateTargetInfo() aufgerufen aber _currentTarget ist NULL!");
                return;
            }

            // Name
            if (targetNameText != null)
            {
                // The target's GameObject name is shown as it is.
                targetNameText.text = _currentTarget.name;
            }
            
            // Level wird hier nicht angezeigt
            if (targetLevelText != null)
            {
                targetLevelText.text = "";
            }
            
            // Health Status
            if (_targetHealth != null)
            {
                // The energy section needs a remote ship with EnergyMax above zero; that condition
                // also keeps the energy division below from dividing by zero.
                bool hasEnergySection = _targetRemote != null && _targetRemote.EnergyMax > 0;

                // CurrentHealth
                if (targetHealthBar != null)
                {
                    // The bar's parent is treated as its section, so toggling it shows or hides
                    // the bar together with its siblings, such as a label or the text.
                    var healthSection = targetHealthBar.transform.parent;
                    healthSection?.gameObject.SetActive(true);
                    // A MaxHealth of 0 yields 0 instead of a division, and the ratio is clamped
                    // into 0..1 before it reaches the bar.
                    float healthPercent = _targetHealth.MaxHealth > 0 ? _targetHealth.CurrentHealth / _targetHealth.MaxHealth : 0f;
                    targetHealthBar.fillAmount = Mathf.Clamp01(healthPercent);
                }

                if (targetHealthText != null)
                {
                    targetHealthText.text = $"{_targetHealth.CurrentHealth:F0}/{_targetHealth.MaxHealth:F0}";
                }

                if (targetEnergyBar != null)
                {
                    var energySection = targetEnergyBar.transform.parent;
                    energySection?.gameObject.SetActive(hasEnergySection);

                    if (hasEnergySection)
                    {
                        // The float cast makes this a fractional division; for example, 450 of 600
                        // gives 0.75.
                        float energyPercent = (float)_targetRemote.EnergyCurrent / _targetRemote.EnergyMax;
                        targetEnergyBar.fillAmount = Mathf.Clamp01(energyPercent);
                    }
                }

                if (targetEnergyText != null)
                {
                    // Shows text such as "450/600" while the energy section is visible, and empty
                    // text otherwise.
                    targetEnergyText.text = hasEnergySection
                        ? $"{_targetRemote.EnergyCurrent}/{_targetRemote.EnergyMax}"
                        : "";
                }
            }
            else
            {
                // Keine Health-Daten: Balken unsichtbar machen
                if (targetHealthBar != null)
                {
                    // Without a Health component both sections are hidden and both texts emptied;
                    // the name and distance keep updating.
                    targetHealthBar.transform.parent?.gameObject.SetActive(false);
                }
                if (targetEnergyBar != null)
                {
                    targetEnergyBar.transform.parent.gameObject.SetActive(false);
                }
                if (targetHealthText != null)
                {
                    targetHealthText.text = "";
                }
                if (targetEnergyText != null)
                {
                    targetEnergyText.text = "";
                }
            }
            
            // Distance
            if (distanceText != null && _playerTransform != null)
            {
                // Straight-line distance between the two world positions, rounded by F0, so 123.6
                // shows as "124m". Without a player transform the old text stays.
                float distance = Vector3.Distance(_playerTransform.position, _currentTarget.transform.position);
                distanceText.text = $"{distance:F0}m";
            }
        }
        
        /// <summary>
        /// Event-Handler für Health-Änderungen
        /// </summary>
        void OnTargetHealthChanged(float healthPercent)
        {
            if (targetHealthBar != null)
            {
                // The bar takes the event's percentage as given, and the text reads current values
                // from the cached Health. The next periodic refresh overwrites the bar with the
                // clamped ratio.
                targetHealthBar.fillAmount = healthPercent;
            }
            
            if (targetHealthText != null && _targetHealth != null)
            {
                targetHealthText.text = $"{_targetHealth.CurrentHealth:F0}/{_targetHealth.MaxHealth:F0}";
            }
        }
    }
}

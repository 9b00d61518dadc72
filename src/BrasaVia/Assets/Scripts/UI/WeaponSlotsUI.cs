/*
 * Builds one UI slot per equipped weapon from GameSession when the game enters the Playing state,
 * and keeps the slots in step with the loadout data. It subscribes to
 * GameStateManager.OnStateChanged, trying from both OnEnable and Start, and calls TryInitialize on
 * entering Playing, or immediately if already Playing. Digit keys 1–9 and slot clicks go through
 * ToggleWeaponSlot, which writes the enabled flag to the loadout entry, the session list and the
 * player ship's WeaponSystem. Each frame RefreshSlots redraws ammo and colours, and WeaponSlot
 * instances keep a reference back to WeaponSlotsUI for its colours and for toggling.
 */
using UnityEngine;
using System.Collections.Generic;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    public class WeaponSlotsUI : MonoBehaviour
    {
        [Header("UI References")]
        [Tooltip("Container für Weapon Slots (Vertical Layout Group)")]
        public Transform weaponSlotsContainer;

        [Tooltip("Prefab für einzelnen Weapon Slot (hexagonales Design)")]
        public GameObject weaponSlotPrefab;

        [Header("Visual Settings")]
        [Tooltip("Farbe für aktive Waffen (leuchtend)")]
        public Color activeColor = new Color(1f, 0.8f, 0.2f);

        [Tooltip("Farbe für inaktive Waffen (gedimmt)")]
        public Color inactiveColor = new Color(0.3f, 0.3f, 0.3f);

        [Tooltip("Farbe für leere Munition (Warnung)")]
        public Color emptyAmmoColor = new Color(0.9f, 0.2f, 0.2f);

        /// <summary>
        /// Slot components in creation order; position i is paired with _weapons[i].
        /// </summary>
        private List<WeaponSlot> _weaponSlots = new List<WeaponSlot>();
        /// <summary>
        /// The list passed to Initialize; RefreshSlots and ToggleWeaponSlot both index into it.
        /// </summary>
        private List<GameSession.WeaponLoadout> _weapons;
        /// <summary>
        /// Guards against adding the handler twice, since both OnEnable and Start try to subscribe.
        /// </summary>
        private bool _stateSubscribed;

        void OnEnable()
        {
            // On the first enable the manager may not have its Instance yet, so Start tries again.
            TrySubscribeToStateManager();
        }

        void Start()
        {
            TrySubscribeToStateManager();
        }

        void OnDisable()
        {
            // Unsubscribes and resets the flag so a later OnEnable subscribes again; if the game
            // is already Playing then, that re-enable rebuilds the slots.
            if (_stateSubscribed && GameStateManager.Instance != null)
            {
                GameStateManager.Instance.OnStateChanged -= OnGameStateChanged;
                _stateSubscribed = false;
            }
        }

        void TrySubscribeToStateManager()
        {
            if (_stateSubscribed)
            {
                return;
            }

            GameStateManager gsm = GameStateManager.Instance;
            if (gsm == null)
            {
                return;
            }

            gsm.OnStateChanged += OnGameStateChanged;
            _stateSubscribed = true;

            // Covers the case where Playing was entered before subscribing, because no
            // state-change event would arrive for it.
            if (gsm.CurrentState == GameStateManager.GameState.Playing)
            {
                TryInitialize();
            }
        }

        void OnGameStateChanged(GameStateManager.GameState _, GameStateManager.GameState next)
        {
            // The previous state is ignored, so every entry into Playing rebuilds all slots from
            // scratch.
            if (next == GameStateManager.GameState.Playing)
            {
                TryInitialize();
            }
        }

        void TryInitialize()
        {
            GameSession session = GameSession.Instance;
            // Without a session or with an empty loadout nothing is built, and any existing slots
            // stay as they are.
            if (session == null || session.EquippedWeapons == null || session.EquippedWeapons.Count == 0)
            {
                Debug.LogWarning("[WeaponSlotsUI] GameSession oder EquippedWeapons nicht verfügbar beim Playing-State.");
                return;
            }

            Initialize(session.EquippedWeapons);
        }

        /// <summary>
        /// Initialize die Waffen-Slots mit Daten aus GameSession
        /// </summary>
        void Initialize(List<GameSession.WeaponLoadout> weapons)
        {
            _weapons = weapons;
            if (weapons == null || weapons.Count == 0)
            {
                Debug.LogWarning("[WeaponSlotsUI] Keine Waffen in GameSession gefunden!");
                return;
            }

            // Destroy takes effect at the end of the frame, so old slot objects remain in the
            // container this frame while the new ones are appended. The list is emptied at once,
            // so only the new slots are refreshed.
            ClearSlots();

            // Erstelle Slot für jede Waffe
            for (int i = 0; i < weapons.Count; i++)
            {
                CreateWeaponSlot(weapons[i], i);
            }

            Debug.Log($"[WeaponSlotsUI] {weapons.Count} Waffen-Slots initialisiert.");
        }

        void CreateWeaponSlot(GameSession.WeaponLoadout weapon, int index)
        {
            if (weaponSlotPrefab == null || weaponSlotsContainer == null)
            {
                Debug.LogError("[WeaponSlotsUI] Prefab oder Container nicht zugewiesen!");
                return;
            }

            // The slot is created as a child of the container, whose layout positions it. A
            // missing WeaponSlot component is added so a prefab without the script still gets the
            // name-based lookups.
            GameObject slotObj = Instantiate(weaponSlotPrefab, weaponSlotsContainer);
            WeaponSlot slot = slotObj.GetComponent<WeaponSlot>();

            if (slot == null)
            {
                slot = slotObj.AddComponent<WeaponSlot>();
            }

            // The index is the position in the weapon list; it drives the key label and the click
            // toggle.
            slot.Initialize(weapon, index, this);
            _weaponSlots.Add(slot);
        }

        void ClearSlots()
        {
            if (weaponSlotsContainer != null)
            {
                foreach (Transform child in weaponSlotsContainer)
                {
                    Destroy(child.gameObject);
                }
            }
            _weaponSlots.Clear();
        }

        /// <summary>
        /// Update Waffen-Anzeige (Munition, Status)
        /// </summary>
        void RefreshSlots()
        {
            if (_weapons == null)
            {
                return;
            }

            // Slot i is paired with weapon i, and anything beyond the shorter of the two lists is
            // skipped.
            for (int i = 0; i < _weaponSlots.Count; i++)
            {
                if (i < _weapons.Count)
                {
                    _weaponSlots[i].UpdateDisplay(_weapons[i]);
                }
            }
        }

        /// <summary>
        /// Toggle Waffe On/Off (z.B. bei Klick auf Slot oder Taste 1-9)
        /// </summary>
        public void ToggleWeaponSlot(int slotIndex)
        {
            // Out-of-range indices are ignored; with three weapons, key 7 (index 6) does nothing.
            if (_weapons == null || slotIndex < 0 || slotIndex >= _weapons.Count)
            {
                return;
            }

            GameSession.WeaponLoadout weapon = _weapons[slotIndex];
            // Flips the flag on the loadout entry; the slot colour follows on the next
            // RefreshSlots.
            weapon.IsEnabled = !weapon.IsEnabled;

            // Speichere in GameSession
            GameSession gs = GameSession.Instance;
            if (gs != null && gs.EquippedWeapons != null)
            {
                // Writes the same flag into the session's list at the same position.
                gs.EquippedWeapons[slotIndex].IsEnabled = weapon.IsEnabled;
            }

            // Auch am WeaponSystem des Spielerschiffs (dessen Slot-Liste per SlotIndex zuordnen)
            var ws = PlayerSpawner.CurrentPlayerShip != null ? PlayerSpawner.CurrentPlayerShip.GetComponent<BrasaVia.Weapons.WeaponSystem>() : null;
            // WeaponSystem slots are matched by the loadout's SlotIndex, not by UI position, and
            // every slot that reports that SlotIndex gets the flag. Without a player ship or a
            // WeaponSystem, the loop does not run.
            for (int i = 0; ws != null && i < ws.SlotCount; i++)
                if (ws.GetSlotIndex(i) == weapon.SlotIndex) ws.SetSlotEnabled(i, weapon.IsEnabled);

            Debug.Log($"[WeaponSlotsUI] Slot {slotIndex + 1}: {(weapon.IsEnabled ? "AKTIVIERT" : "DEAKTIVIERT")}");
        }

        /// <summary>
        /// Input-Handling für Waffenslots (Digit-Tasten 1-9)
        /// </summary>
        void Update()
        {
            // Unterstütze Digit-Tasten (1, 2, 3, ..., 9) zum Toggling
            UnityEngine.InputSystem.Keyboard kb = UnityEngine.InputSystem.Keyboard.current;
            // Without a keyboard device the method returns before the refresh at its end, so slot
            // displays are not updated that frame. Otherwise the refresh runs every frame in any
            // game state and does nothing until Initialize has stored a weapon list.
            if (kb == null)
            {
                return;
            }

            // Each key is checked on its own, so two keys pressed in the same frame both toggle.
            // Keys 1..9 map to indices 0..8.
            if (kb.digit1Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(0);
            }
            if (kb.digit2Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(1);
            }
            if (kb.digit3Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(2);
            }
            if (kb.digit4Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(3);
            }
            if (kb.digit5Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(4);
            }
            if (kb.digit6Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(5);
            }
            if (kb.digit7Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(6);
            }
            if (kb.digit8Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(7);
            }
            if (kb.digit9Key.wasPressedThisFrame)
            {
                ToggleWeaponSlot(8);
            }

            // Update Display während des Fluges
            RefreshSlots();
        }
    }

    /// <summary>
    /// Einzelner Waffen-Slot in der UI (hexagonales Design: Hintergrund + Name + Ammo + KeyBind)
    /// </summary>
    public class WeaponSlot : MonoBehaviour
    {
        /// <summary>
        /// Fields left empty in the prefab are filled in by Initialize from children named BG,
        /// AmmoLabel and KeyLabel, and from a Button on the slot itself.
        /// </summary>
        [Header("UI Components (Auto-assigned)")]
        public UnityEngine.UI.Image backgroundImage;       // Hexagonaler Hintergrund (mit "Active State" Farbe)
        public UnityEngine.UI.Image weaponIconImage;       // Optional: Waffen-Icon
        public TMPro.TextMeshProUGUI ammoText;             // Munition (z.B. 100/100)
        public TMPro.TextMeshProUGUI keyBindText;          // Taste (z.B. 1, 2, 3)
        public UnityEngine.UI.Button slotButton;           // Optional: Klick zum Toggle

        /// <summary>
        /// Set in Initialize. _parentUI must be set before UpdateDisplay runs, because
        /// UpdateDisplay reads the colours from it.
        /// </summary>
        private GameSession.WeaponLoadout _weapon;
        private int _slotIndex;
        private WeaponSlotsUI _parentUI;

        /// <summary>
        /// Initialize Slot mit Waffe
        /// </summary>
        public void Initialize(GameSession.WeaponLoadout weapon, int index, WeaponSlotsUI parentUI)
        {
            _weapon = weapon;
            _slotIndex = index;
            _parentUI = parentUI;

            // Auto-assign known components by name if not already assigned
            if (backgroundImage == null)
            {
                Transform bgTransform = transform.Find("BG");
                // transform.Find searches by name below this transform. Without a BG child, the
                // background falls back to the Image on the slot root.
                backgroundImage = bgTransform?.GetComponent<UnityEngine.UI.Image>() ?? GetComponent<UnityEngine.UI.Image>();
            }

            if (ammoText == null)
            {
                Transform ammoTransform = transform.Find("AmmoLabel");
                ammoText = ammoTransform?.GetComponent<TMPro.TextMeshProUGUI>();
            }

            if (keyBindText == null)
            {
                Transform keyTransform = transform.Find("KeyLabel");
                keyBindText = keyTransform?.GetComponent<TMPro.TextMeshProUGUI>();
            }

            if (slotButton == null)
            {
                slotButton = GetComponent<UnityEngine.UI.Button>();
            }

            // Find name label if exists in prefab
            Transform nameTransform = transform.Find("NameLabel");
            if (nameTransform != null)
            {
                TMPro.TextMeshProUGUI nameText = nameTransform.GetComponent<TMPro.TextMeshProUGUI>();
                if (nameText != null)
                {
                    // The name label is written only here; UpdateDisplay does not change it.
                    nameText.text = weapon.DisplayName;
                }
            }

            // Setup Click Handler
            if (slotButton != null)
            {
                // A click goes back through the parent, the same path the digit keys use.
                slotButton.onClick.AddListener(OnSlotClicked);
            }

            // Setup Key Bind (z.B. "1", "2", "3")
            if (keyBindText != null)
            {
                // Index 0 shows "1", matching digit key 1 in WeaponSlotsUI.Update.
                keyBindText.text = (index + 1).ToString();
            }

            // Draws the initial ammo and colour state straight away, before the first per-frame
            // refresh.
            UpdateDisplay(weapon);
        }

        /// <summary>
        /// Update Slot-Anzeige (Munition, Status)
        /// </summary>
        public void UpdateDisplay(GameSession.WeaponLoadout weapon)
        {
            if (ammoText != null)
            {
                // For example, 37 rounds of 100 show as "37 / 100".
                ammoText.text = $"{weapon.AmmoCurrent} / {weapon.AmmoMax}";

                // Farbe je nach Status: leer/niedrig/normal
                if (weapon.AmmoCurrent == 0)
                {
                    // With AmmoMax 100: 0 gets emptyAmmoColor, 1 to 24 are below 25 and turn
                    // yellow, and 25 or more stay white.
                    ammoText.color = _parentUI.emptyAmmoColor;
                }
                else if (weapon.AmmoCurrent < weapon.AmmoMax * 0.25f)
                {
                    ammoText.color = Color.yellow;
                }
                else
                {
                    ammoText.color = Color.white;
                }
            }

            // Background-Farbe: aktiv/inaktiv
            if (backgroundImage != null)
            {
                // The background shows the enabled flag, so a toggle becomes visible on the next
                // refresh.
                backgroundImage.color = weapon.IsEnabled ? _parentUI.activeColor : _parentUI.inactiveColor;
            }
        }

        /// <summary>
        /// Klick-Handler: Toggle Waffe
        /// </summary>
        void OnSlotClicked()
        {
            // Uses the list position stored at Initialize, so it toggles the same entry as the
            // matching digit key.
            _parentUI.ToggleWeaponSlot(_slotIndex);
        }
    }
}

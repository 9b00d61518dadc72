/*
 * Lists the bindings of an InputActionAsset as rows spawned from a prefab and lets the player
 * rebind or reset each one interactively. Saved overrides are loaded from the PlayerPrefs key
 * settings_keybinds whenever the panel is enabled, and then the rows are rebuilt; each row's
 * buttons capture their action and binding index in closures. Rebinding or resetting changes the
 * asset's overrides in memory right away, but only Apply serializes them back to PlayerPrefs.
 * RestoreDefaults removes every override and the stored key. A dirty flag, reported through
 * OnDirtyChanged on each transition, marks changes that Apply has not yet saved.
 */
using System.Collections.Generic;
using BrasaVia.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using TMPro;
using UnityEngine.UI;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das Keybinds-Panel.
    /// Zeigt die Bindings der Action-Maps an und erlaubt dem Spieler,
    /// jede Taste neu zu belegen. Die Änderungen werden als Binding-Overrides
    /// in PlayerPrefs gespeichert.
    ///
    /// UNITY-SETUP:
    /// ─────────────
    ///  • Verwendet das Input System (PlayerInputActions .inputactions).
    ///  • Für jede Binding wird eine KeybindRow-Prefab-Instanz gespawnt.
    ///  • "Click to rebind" → startet eine interaktive Rebind-Session.
    ///  • "Reset" → entfernt den Override der einzelnen Binding.
    ///  • RestoreDefaults() entfernt alle Overrides.
    /// </summary>
    public class KeybindsPanelController : MonoBehaviour, ISettingsPanel
    {
        // ════════════════════════════════════════
        //  INSPECTOR REFERENCES
        // ════════════════════════════════════════

        [Header("Input")]
        [Tooltip("PlayerInputActions Asset (mit allen Action-Maps)")]
        public InputActionAsset inputActions;

        [Header("UI")]
        [Tooltip("Transform in dem die Keybind-Zeilen gespawnt werden")]
        public Transform keybindListContainer;
        /// <summary>
        /// Row children are looked up by the names ActionLabel, BindingLabel, RebindButton and
        /// ResetButton; a missing child just leaves that part of the row unset.
        /// </summary>
        [Tooltip("Prefab für eine Keybind-Zeile (benötigt: actionLabel, bindingLabel, rebindButton, resetButton)")]
        public GameObject keybindRowPrefab;
        /// <summary>
        /// Made visible when a rebind starts and hidden again by FinishRebind, on both completion
        /// and cancel.
        /// </summary>
        [Tooltip("Overlay-Panel das während dem Rebinden angezeigt wird")]
        public GameObject rebindOverlay;
        [Tooltip("Text im Overlay ('Drücke eine Taste...')")]
        public TMP_Text rebindPromptText;

        /// <summary>
        /// Map names are compared case-insensitively; null or empty shows every action map.
        /// </summary>
        [Tooltip("Nur diese Action-Map anzeigen (leer = alle)")]
        public string actionMapFilter = "Player";

        // ════════════════════════════════════════
        //  STATE
        // ════════════════════════════════════════

        private bool _isDirty;
        /// <summary>
        /// Spawned row instances, destroyed and cleared before each rebuild so rows do not pile up.
        /// </summary>
        private readonly List<GameObject> _rows = new List<GameObject>();
        /// <summary>
        /// The running interactive rebind, or null; kept so OnDisable can cancel it and
        /// FinishRebind can dispose it.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation _activeRebind;

        public bool HasUnsavedChanges => _isDirty;
        public event System.Action<bool> OnDirtyChanged;

        // ════════════════════════════════════════
        //  ISettingsPanel
        // ════════════════════════════════════════

        public void Apply()
        {
            // Without an asset nothing is saved, but the dirty flag is still cleared.
            if (inputActions != null)
            {
                // Serializes only overridden bindings, so the stored JSON holds the differences
                // from the asset's defaults.
                string overrides = inputActions.SaveBindingOverridesAsJson();
                PlayerPrefs.SetString("settings_keybinds", overrides);
                PlayerPrefs.Save();
            }
            ClearDirty();
        }

        public void RestoreDefaults()
        {
            inputActions?.RemoveAllBindingOverrides();
            PlayerPrefs.DeleteKey("settings_keybinds");
            PlayerPrefs.Save();

            // UI neu aufbauen
            RefreshUI();
            ClearDirty();
        }

        // ════════════════════════════════════════
        //  LIFECYCLE
        // ════════════════════════════════════════

        private void OnEnable()
        {
            // Overrides are loaded before the rows are built so the labels show the effective,
            // possibly rebound, paths.
            LoadOverrides();
            BuildUI();
        }

        private void OnDisable()
        {
            // A rebind still waiting for input is canceled when the panel closes; the OnCancel
            // callback set in StartRebind re-enables the action and hides the overlay.
            _activeRebind?.Cancel();
            _activeRebind?.Dispose();
            _activeRebind = null;
        }

        // ════════════════════════════════════════
        //  PRIVATE
        // ════════════════════════════════════════

        private void LoadOverrides()
        {
            if (inputActions == null) return;

            // The empty default means nothing is loaded when the key has never been written.
            string json = PlayerPrefs.GetString("settings_keybinds", "");
            if (!string.IsNullOrEmpty(json))
                inputActions.LoadBindingOverridesFromJson(json);
        }

        private void BuildUI()
        {
            if (inputActions == null || keybindListContainer == null || keybindRowPrefab == null)
                return;

            // Bestehende Zeilen löschen
            foreach (var row in _rows)
                Destroy(row);
            // Destroy only takes effect at the end of the frame, so the list is cleared at once to
            // track only the new rows.
            _rows.Clear();

            foreach (InputActionMap map in inputActions.actionMaps)
            {
                if (!string.IsNullOrEmpty(actionMapFilter) &&
                    !map.name.Equals(actionMapFilter, System.StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (InputAction action in map.actions)
                {
                    for (int bindingIndex = 0; bindingIndex < action.bindings.Count; bindingIndex++)
                    {
                        InputBinding binding = action.bindings[bindingIndex];
                        // Composite headers, such as a 2D-vector binding, are skipped while their
                        // part bindings still get rows; a composite with four parts yields four
                        // rows.
                        if (binding.isComposite) continue;

                        GameObject row = Instantiate(keybindRowPrefab, keybindListContainer);
                        _rows.Add(row);

                        // The for-loop variable is shared by all iterations, so each row's
                        // closures need their own copy; without it every button would use the
                        // final index.
                        int capturedIndex = bindingIndex;

                        // Labels
                        TMP_Text actionLabel = row.transform.Find("ActionLabel")?.GetComponent<TMP_Text>();
                        TMP_Text bindingLabel = row.transform.Find("BindingLabel")?.GetComponent<TMP_Text>();

                        if (actionLabel != null) actionLabel.text = action.name;
                        // effectivePath includes any override, and OmitDevice drops the device
                        // prefix, so <Keyboard>/space reads as Space.
                        if (bindingLabel != null)
                            bindingLabel.text = InputControlPath.ToHumanReadableString(
                                binding.effectivePath,
                                InputControlPath.HumanReadableStringOptions.OmitDevice);

                        // Rebind-Button
                        Button rebindBtn = row.transform.Find("RebindButton")?.GetComponent<Button>();
                        if (rebindBtn != null)
                        {
                            rebindBtn.onClick.AddListener(() =>
                                StartRebind(action, capturedIndex, bindingLabel));
                        }

                        // Reset-Button
                        Button resetBtn = row.transform.Find("ResetButton")?.GetComponent<Button>();
                        if (resetBtn != null)
                        {
                            resetBtn.onClick.AddListener(() =>
                            {
                                // Reverts this binding to its default path in memory; PlayerPrefs
                                // still holds the old override until Apply, hence the dirty flag.
                                action.RemoveBindingOverride(capturedIndex);
                                if (bindingLabel != null)
                                    bindingLabel.text = InputControlPath.ToHumanReadableString(
                                        action.bindings[capturedIndex].effectivePath,
                                        InputControlPath.HumanReadableStringOptions.OmitDevice);
                                SetDirty();
                            });
                        }
                    }
                }
            }
        }

        private void RefreshUI()
        {
            foreach (var row in _rows) Destroy(row);
            _rows.Clear();
            BuildUI();
        }

        private void StartRebind(InputAction action, int bindingIndex, TMP_Text label)
        {
            // Overlay anzeigen
            if (rebindOverlay != null) rebindOverlay.SetActive(true);
            if (rebindPromptText != null)
                rebindPromptText.text = "Taste drücken für: " + action.name;

            // The Input System refuses interactive rebinding on an enabled action, so it is
            // disabled here and re-enabled in both callbacks.
            action.Disable();

            // Escape cancels; otherwise the control the player actuates becomes the override for
            // this binding index.
            _activeRebind = action.PerformInteractiveRebinding(bindingIndex)
                .WithCancelingThrough("<Keyboard>/escape")
                .OnComplete(op =>
                {
                    if (label != null)
                        label.text = InputControlPath.ToHumanReadableString(
                            action.bindings[bindingIndex].effectivePath,
                            InputControlPath.HumanReadableStringOptions.OmitDevice);

                    action.Enable();
                    FinishRebind();
                    // Only a completed rebind marks the panel dirty; a canceled one changes
                    // nothing.
                    SetDirty();
                })
                .OnCancel(op =>
                {
                    action.Enable();
                    FinishRebind();
                })
                .Start();
        }

        private void FinishRebind()
        {
            // Called from inside the operation's own callbacks; disposing and clearing the field
            // leaves no stale operation for OnDisable.
            _activeRebind?.Dispose();
            _activeRebind = null;
            if (rebindOverlay != null) rebindOverlay.SetActive(false);
        }

        private void SetDirty()
        {
            // The event fires only on a transition, so repeated edits raise it once.
            if (_isDirty) return;
            _isDirty = true;
            OnDirtyChanged?.Invoke(true);
        }

        private void ClearDirty()
        {
            if (!_isDirty) return;
            _isDirty = false;
            OnDirtyChanged?.Invoke(false);
        }
    }
}

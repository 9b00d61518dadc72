/*
 * Builds a settings panel that lists each gamepad binding of the chosen action maps as a row, lets
 * the player rebind or reset each one interactively, and toggles controller vibration. On enable
 * it loads binding overrides saved as JSON in PlayerPrefs into the shared InputActionAsset,
 * rebuilds the rows and subscribes to the vibration toggle. Rebinds and resets change the asset's
 * overrides at once and mark the panel dirty. Apply writes the overrides and the vibration flag to
 * PlayerPrefs and clears the flag, while RestoreDefaults drops all overrides and the saved binds.
 * OnDirtyChanged fires only when the dirty state flips.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using TMPro;
using BrasaVia.UI;
using static UnityEngine.InputSystem.InputActionRebindingExtensions;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Controller-Panel: Rebinding + Gamepad-Spezifische Optionen.
    /// </summary>
    public class ControllerPanelController : MonoBehaviour, ISettingsPanel
    {
        [Header("Input")]
        [Tooltip("PlayerInputActions Asset")]
        public InputActionAsset inputActions;

        /// <summary>
        /// Compared case-insensitively against map names in BuildUI, so "player" also matches the
        /// Player map; an empty or null string shows every map.
        /// </summary>
        [Tooltip("Nur diese Action-Map anzeigen (leer = alle)")]
        public string actionMapFilter = "Player";

        [Header("UI")]
        public Transform  controllerListContainer;
        /// <summary>
        /// Instantiated once per listed binding; BuildUI looks up children named ActionLabel,
        /// BindingLabel, RebindButton and ResetButton, and a missing child just leaves that part
        /// unwired.
        /// </summary>
        public GameObject keybindRowPrefab;
        /// <summary>
        /// Shown while an interactive rebind waits for input and hidden again by FinishRebind.
        /// </summary>
        public GameObject rebindOverlay;
        public TMP_Text   rebindPromptText;

        [Header("Gamepad-Optionen")]
        [Tooltip("Gamepad-Vibration aktivieren")]
        public ToggleButtonPair vibrationToggle;

        // ----------------------------------------------------------------
        // Dirty-Tracking
        // ----------------------------------------------------------------
        public bool HasUnsavedChanges => _isDirty;
        /// <summary>
        /// Raised with true on the first change after a clean state and with false when Apply or
        /// RestoreDefaults clear it; repeated changes do not raise it again.
        /// </summary>
        public event Action<bool> OnDirtyChanged;

        private bool _isDirty;

        public void Apply()
        {
            if (inputActions != null)
            {
                // The JSON holds only overrides, not the asset's default bindings, so
                // LoadOverrides later restores exactly the player's changes.
                string overridesJson = inputActions.SaveBindingOverridesAsJson();
                PlayerPrefs.SetString("settings_controller_binds", overridesJson);
            }

            // A missing toggle is stored as 0 (off), although OnEnable falls back to 1 when the
            // key is absent.
            bool vibration = vibrationToggle?.value ?? false;
            PlayerPrefs.SetInt("settings_vibration", vibration ? 1 : 0);
            PlayerPrefs.Save();
            ClearDirty();
        }

        public void RestoreDefaults()
        {
            // Removes overrides from every action in the asset, not only the gamepad bindings
            // listed here.
            inputActions?.RemoveAllBindingOverrides();
            PlayerPrefs.DeleteKey("settings_controller_binds");
            vibrationToggle?.SetValue(true);
            PlayerPrefs.Save();
            // Rows are rebuilt so their labels show the default paths again.
            RefreshUI();
            ClearDirty();
        }

        // ----------------------------------------------------------------

        private readonly List<GameObject> _rows = new List<GameObject>();
        /// <summary>
        /// Kept so OnDisable can cancel a rebind that is still waiting when the panel closes; null
        /// when no rebind runs.
        /// </summary>
        private InputActionRebindingExtensions.RebindingOperation _activeRebind;

        private void OnEnable()
        {
            // Overrides must be loaded before BuildUI, because the row labels read each binding's
            // effectivePath, which includes overrides.
            LoadOverrides();
            BuildUI();

            if (vibrationToggle != null)
            {
                vibrationToggle.SetValue(PlayerPrefs.GetInt("settings_vibration", 1) == 1);
                // Subscribed after SetValue so any change event from restoring the saved value
                // does not reach OnVibrationChanged; removed in OnDisable so re-enabling does not
                // stack handlers.
                vibrationToggle.OnValueChanged += OnVibrationChanged;
            }
        }

        private void OnDisable()
        {
            if (vibrationToggle != null) vibrationToggle.OnValueChanged -= OnVibrationChanged;
            // Cancelling stops a pending rebind before the operation is disposed and the field
            // cleared.
            _activeRebind?.Cancel();
            _activeRebind?.Dispose();
            _activeRebind = null;
        }

        private void LoadOverrides()
        {
            if (inputActions == null) return;
            // An empty string is the fallback for a missing key; then nothing is loaded and the
            // asset keeps its current bindings.
            string json = PlayerPrefs.GetString("settings_controller_binds", "");
            if (!string.IsNullOrEmpty(json))
                inputActions.LoadBindingOverridesFromJson(json);
        }

        // ----------------------------------------------------------------
        // UI-Aufbau
        // ----------------------------------------------------------------
        private void BuildUI()
        {
            if (inputActions == null || controllerListContainer == null || keybindRowPrefab == null) return;

            // Destroy takes effect at the end of the frame, so old rows may exist briefly beside
            // new ones; clearing the list keeps only new rows tracked.
            foreach (var row in _rows) Destroy(row);
            _rows.Clear();

            foreach (var map in inputActions.actionMaps)
            {
                if (!string.IsNullOrEmpty(actionMapFilter) &&
                    !map.name.Equals(actionMapFilter, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (var action in map.actions)
                {
                    for (int b = 0; b < action.bindings.Count; b++)
                    {
                        var binding = action.bindings[b];
                        // Composite heads such as a 2D vector have no control path of their own;
                        // their part bindings are still visited as separate entries and listed if
                        // they point at a gamepad.
                        if (binding.isComposite) continue;
                        // Filtering on effectivePath means the check follows the current override,
                        // not the asset's default path.
                        if (!binding.effectivePath.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var row = Instantiate(keybindRowPrefab, controllerListContainer);
                        _rows.Add(row);

                        // A copy of the loop counter is needed because lambdas capture the
                        // variable itself; capturing b would give every row's buttons its final
                        // value, action.bindings.Count, which is out of range.
                        int bindingIndex                = b;

                        var actionLabel  = row.transform.Find("ActionLabel")?.GetComponent<TMP_Text>();
                        var bindingLabel = row.transform.Find("BindingLabel")?.GetComponent<TMP_Text>();
                        if (actionLabel  != null) actionLabel.text  = action.name;
                        // OmitDevice drops the device part of the path, so the label shows only
                        // the control.
                        if (bindingLabel != null)
                            bindingLabel.text = InputControlPath.ToHumanReadableString(
                                binding.effectivePath,
                                InputControlPath.HumanReadableStringOptions.OmitDevice);

                        var rebindBtn = row.transform.Find("RebindButton")?.GetComponent<Button>();
                        if (rebindBtn != null)
                            rebindBtn.onClick.AddListener(() => StartRebind(action, bindingIndex, bindingLabel));

                        var resetBtn = row.transform.Find("ResetButton")?.GetComponent<Button>();
                        if (resetBtn != null)
                            resetBtn.onClick.AddListener(() =>
                            {
                                // Removes only this binding's override; the label is then read
                                // back from effectivePath so it shows the default path again.
                                action.RemoveBindingOverride(bindingIndex);
                                if (bindingLabel != null)
                                    bindingLabel.text = InputControlPath.ToHumanReadableString(
                                        action.bindings[bindingIndex].effectivePath,
                                        InputControlPath.HumanReadableStringOptions.OmitDevice);
                                SetDirty();
                            });
                    }
                }
            }
        }

        // ----------------------------------------------------------------
        // Rebinding
        // ----------------------------------------------------------------
        private void RefreshUI()
        {
            foreach (var row in _rows) Destroy(row);
            _rows.Clear();
            BuildUI();
        }

        private void StartRebind(InputAction action, int bindingIndex, TMP_Text label)
        {
            if (rebindOverlay   != null) rebindOverlay.SetActive(true);
            if (rebindPromptText != null) rebindPromptText.text = "Taste / Stick drücken für: " + action.name;

            // The Input System needs the action disabled while an interactive rebind runs; both
            // OnComplete and OnCancel enable it again.
            action.Disable();

            // Keyboard and mouse controls are excluded so only gamepad input can become the new
            // binding, and pressing the gamepad start button cancels instead of being bound.
            _activeRebind = action.PerformInteractiveRebinding(bindingIndex)
                .WithControlsExcluding("<Keyboard>")
                .WithControlsExcluding("<Mouse>")
                .WithCancelingThrough("<Gamepad>/start")
                .OnComplete(op =>
                {
                    // By the time OnComplete runs the override has been applied, so effectivePath
                    // already holds the new control.
                    if (label != null)
                        label.text = InputControlPath.ToHumanReadableString(
                            action.bindings[bindingIndex].effectivePath,
                            InputControlPath.HumanReadableStringOptions.OmitDevice);
                    action.Enable();
                    FinishRebind();
                    // Only a completed rebind marks the panel dirty; a cancelled one leaves the
                    // state as it was.
                    SetDirty();
                })
                .OnCancel(op => { action.Enable(); FinishRebind(); })
                .Start();
        }

        private void FinishRebind()
        {
            // Disposing releases the resources held by the operation; clearing the field tells
            // OnDisable there is nothing left to cancel.
            _activeRebind?.Dispose();
            _activeRebind = null;
            if (rebindOverlay != null) rebindOverlay.SetActive(false);
        }

        // ----------------------------------------------------------------
        // Dirty-Tracking intern
        // ----------------------------------------------------------------
        private void OnVibrationChanged(bool _) => SetDirty();

        private void SetDirty()
        {
            // The guard raises OnDirtyChanged only on the clean-to-dirty transition, not on every
            // change.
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

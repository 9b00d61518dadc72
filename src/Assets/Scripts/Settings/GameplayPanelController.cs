/*
 * Settings panel for mouse sensitivity, auto-targeting and camera shake that loads saved values
 * from PlayerPrefs each time it is enabled and writes them back on Apply. Change events from the
 * three controls mark the panel dirty, except while LoadSettings fills them in, and OnDirtyChanged
 * fires only when the dirty state flips.
 */
using System;
using UnityEngine;
using BrasaVia.UI;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Gameplay-Panel: Steuerung, Kamera.
    /// Referenz für ein neues Panel:
    ///   HasUnsavedChanges, OnDirtyChanged, SetDirty(), LoadSettings(), SaveSettings(), ResetToSaved()
    /// </summary>
    public class GameplayPanelController : MonoBehaviour, ISettingsPanel
    {
        [Header("Steuerung")]
        [Tooltip("Slider: 0.1 – 3.0")]
        public SliderWithValue mouseSensitivitySlider;

        [Header("Gameplay")]
        public ToggleButtonPair autoTargetToggle;
        public ToggleButtonPair cameraShakeToggle;

        // ----------------------------------------------------------------
        // Dirty-Tracking
        // ----------------------------------------------------------------
        public bool HasUnsavedChanges => _isDirty;
        public event Action<bool> OnDirtyChanged;

        private bool _isDirty;
        private bool _suppressDirty;

        public void Apply() => SaveSettings();
        /// <summary>
        /// Reloads the last saved values rather than built-in defaults, which only appear for keys
        /// never saved.
        /// </summary>
        public void RestoreDefaults() => ResetToSaved();

        /// <summary>
        /// Handlers are added once in Awake, not in OnEnable, so toggling the panel does not stack
        /// duplicate subscriptions.
        /// </summary>
        private void Awake()
        {
            if (mouseSensitivitySlider != null)
                mouseSensitivitySlider.OnValueChanged += _ => SetDirty();
            if (autoTargetToggle != null)
                autoTargetToggle.OnValueChanged += _ => SetDirty();
            if (cameraShakeToggle != null)
                cameraShakeToggle.OnValueChanged += _ => SetDirty();
        }

        private void OnEnable() => LoadSettings();

        private void LoadSettings()
        {
            // While this flag is set, SetDirty ignores any change events the controls raise from
            // these SetValue calls.
            _suppressDirty = true;
            mouseSensitivitySlider?.SetValue(PlayerPrefs.GetFloat("settings_mouseSensitivity", 1f));
            autoTargetToggle?.SetValue(PlayerPrefs.GetInt("settings_autoTarget",    1) == 1);
            cameraShakeToggle?.SetValue(PlayerPrefs.GetInt("settings_cameraShake",  1) == 1);
            _suppressDirty = false;
            // Clears a dirty state left from unsaved edits, since the controls now show saved
            // values again.
            ClearDirty();
        }

        private void SaveSettings()
        {
            PlayerPrefs.SetFloat("settings_mouseSensitivity", mouseSensitivitySlider?.GetValue() ?? 1f);
            // ?? binds tighter than ?:, so this reads (value ?? false) ? 1 : 0 and a missing
            // toggle saves 0.
            PlayerPrefs.SetInt("settings_autoTarget",    autoTargetToggle?.value    ?? false ? 1 : 0);
            PlayerPrefs.SetInt("settings_cameraShake",   cameraShakeToggle?.value   ?? false ? 1 : 0);
            PlayerPrefs.Save();
            ClearDirty();
        }

        private void ResetToSaved() => LoadSettings();

        // ----------------------------------------------------------------
        // Dirty-Tracking intern
        // ----------------------------------------------------------------
        private void SetDirty()
        {
            if (_suppressDirty || _isDirty) return;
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

/*
 * Binds three HUD toggles and a HUD scale slider to PlayerPrefs and reports unsaved edits through
 * OnDirtyChanged. Each enable reloads the stored values with dirty tracking suppressed. Edits only
 * mark the panel dirty; nothing is applied live. Apply writes all four values and flushes
 * PlayerPrefs, and RestoreDefaults rereads them.
 */
using BrasaVia.UI;
using UnityEngine;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das "Benutzeroberfläche"-Panel.
    /// Enthält: HUD-Elemente, HUD-Größe.
    /// </summary>
    public class InterfacePanelController : MonoBehaviour, ISettingsPanel
    {
        // ── ISettingsPanel ────────────────────────────────────────────────────
        public bool HasUnsavedChanges => _isDirty;
        /// <summary>
        /// Fires true on the first edit after a load or save and false when one of those clears it.
        /// </summary>
        public event System.Action<bool> OnDirtyChanged;

        public void Apply() => SaveSettings();
        /// <summary>
        /// Rereads PlayerPrefs, so it returns to the last saved values rather than to the code
        /// defaults.
        /// </summary>
        public void RestoreDefaults() => ResetToSaved();

        // ── Sektion: HUD-Elemente ─────────────────────────────────────────────

        [Header("HUD-Elemente")]
        public ToggleButtonPair damageNumbersToggle;
        public ToggleButtonPair healthBarsToggle;
        public ToggleButtonPair minimapToggle;

        // ── Sektion: HUD-Größe ────────────────────────────────────────────────

        [Header("HUD-Größe")]
        [Tooltip("Slider: 50 – 150 (%)")]
        public SliderWithValue hudScaleSlider;

        // ── ISettingsPanel State ──────────────────────────────────────────────

        private bool _isDirty;
        /// <summary>
        /// Set only during LoadSettings so that the SetValue calls there do not mark the panel
        /// dirty.
        /// </summary>
        private bool _suppressDirty;

        private void Awake()
        {
            // Every widget here only marks the panel dirty; its value is read in SaveSettings.
            if (damageNumbersToggle != null) damageNumbersToggle.OnValueChanged += _ => SetDirty();
            if (healthBarsToggle    != null) healthBarsToggle.   OnValueChanged += _ => SetDirty();
            if (minimapToggle       != null) minimapToggle.      OnValueChanged += _ => SetDirty();
            if (hudScaleSlider      != null) hudScaleSlider.     OnValueChanged += _ => SetDirty();
        }

        private void OnEnable() => LoadSettings();

        // ── Laden & Speichern ─────────────────────────────────────────────────

        private void LoadSettings()
        {
            _suppressDirty = true;
            // All three toggles default to on when no key exists yet.
            damageNumbersToggle?.SetValue(PlayerPrefs.GetInt  ("settings_damageNumbers", 1)   == 1);
            healthBarsToggle?.SetValue(   PlayerPrefs.GetInt  ("settings_healthBars",    1)   == 1);
            minimapToggle?.SetValue(      PlayerPrefs.GetInt  ("settings_minimap",       1)   == 1);
            // 100 means 100 %, inside the tooltip's 50–150 range.
            hudScaleSlider?.SetValue(     PlayerPrefs.GetFloat("settings_hudScale",      100f));
            _suppressDirty = false;
            ClearDirty();
        }

        private void SaveSettings()
        {
            // Parses as (value ?? false) ? 1 : 0, so a missing toggle stores 0.
            PlayerPrefs.SetInt  ("settings_damageNumbers", damageNumbersToggle?.value ?? false ? 1 : 0);
            PlayerPrefs.SetInt  ("settings_healthBars",    healthBarsToggle?.value    ?? false ? 1 : 0);
            PlayerPrefs.SetInt  ("settings_minimap",       minimapToggle?.value       ?? false ? 1 : 0);
            PlayerPrefs.SetFloat("settings_hudScale",      hudScaleSlider?.GetValue() ?? 100f);
            // Flushes the four keys to storage before the dirty flag is cleared.
            PlayerPrefs.Save();
            ClearDirty();
        }

        /// <summary>Setzt alle Felder auf den zuletzt gespeicherten Zustand zurück.</summary>
        private void ResetToSaved() => LoadSettings();

        // ── Intern ────────────────────────────────────────────────────────────

        private void SetDirty()
        {
            // Notifies only when the panel goes from clean to dirty.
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

/*
 * Binds a mute toggle and five volume sliders on a 0–100 scale to PlayerPrefs keys, loading them
 * each time the panel is enabled and writing them on Apply. Mute and general volume take effect at
 * once through AudioListener.volume as a live preview; the other four sliders are only stored and
 * mark the panel dirty. While values are loaded, _suppressDirty keeps the controls' change events
 * from marking the panel dirty or reapplying the volume. RestoreDefaults reloads the last saved
 * values, which also undoes the live preview.
 */
using BrasaVia.UI;
using UnityEngine;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das Sound-Panel.
    /// Controls: ToggleButtonPair "Stumm schalten" + 5 SliderWithValue-Waagen.
    ///
    /// UNITY-SETUP:
    /// ─────────────
    ///  • UI-Felder im Inspector zuweisen (MuteToggle, 5 Slider).
    ///  • Beim Apply wird AudioListener.volume angewendet (mit Mute-Override).
    /// </summary>
    public class SoundPanelController : MonoBehaviour, ISettingsPanel
    {
        // ════════════════════════════════════════
        //  INSPECTOR REFERENCES
        // ════════════════════════════════════════

        [Header("Stummschalten")]
        public ToggleButtonPair muteToggle;

        [Header("Lautstärke-Slider (0–100)")]
        public SliderWithValue generalVolumeSlider;
        public SliderWithValue backgroundMusicSlider;
        public SliderWithValue soundsSlider;
        public SliderWithValue dialogSoundSlider;
        public SliderWithValue stationSoundsSlider;

        // ════════════════════════════════════════
        //  STATE
        // ════════════════════════════════════════

        private bool _isDirty;
        /// <summary>
        /// Raised while LoadSettings writes control values, so the change events this may trigger
        /// neither mark the panel dirty nor reapply the volume.
        /// </summary>
        private bool _suppressDirty = false;

        public bool HasUnsavedChanges => _isDirty;
        public event System.Action<bool> OnDirtyChanged;

        // ════════════════════════════════════════
        //  ISettingsPanel
        // ════════════════════════════════════════

        public void Apply() => SaveSettings();
        /// <summary>
        /// Restoring returns to the last saved values, not to the load defaults.
        /// </summary>
        public void RestoreDefaults() => ResetToSaved();

        // ════════════════════════════════════════
        //  LIFECYCLE
        // ════════════════════════════════════════

        private void Awake()
        {
            // Handlers are attached in Awake, which runs before OnEnable's load, so any change
            // events from the load's SetValue calls reach them; that is why suppression is needed.
            if (muteToggle != null)              muteToggle.OnValueChanged              += OnMuteChanged;
            if (generalVolumeSlider != null)     generalVolumeSlider.OnValueChanged     += OnGeneralVolumeChanged;

            // Übrige Slider setzen nur den Dirty-Status
            if (backgroundMusicSlider != null)   backgroundMusicSlider.OnValueChanged   += _ => SetDirty();
            // These lambdas rely on SetDirty's own suppression check; the mute and general
            // handlers check it themselves so that they also skip the volume preview.
            if (soundsSlider != null)            soundsSlider.OnValueChanged            += _ => SetDirty();
            if (dialogSoundSlider != null)       dialogSoundSlider.OnValueChanged       += _ => SetDirty();
            if (stationSoundsSlider != null)     stationSoundsSlider.OnValueChanged     += _ => SetDirty();
        }

        /// <summary>
        /// Reloading on every enable shows the stored values and drops edits that were never
        /// applied.
        /// </summary>
        private void OnEnable() => LoadSettings();

        private void OnMuteChanged(bool muted)
        {
            if (_suppressDirty) return;
            // The live preview uses the current general volume, or 100 when that slider is
            // missing.
            ApplyAudioListenerVolume(muted, generalVolumeSlider?.GetValue() ?? 100f);
            SetDirty();
        }

        private void OnGeneralVolumeChanged(float value)
        {
            if (_suppressDirty) return;
            // Example: slider 75 with mute off sets AudioListener.volume to 0.75, and 150 would
            // clamp to 1; mute on gives 0 for any slider value.
            ApplyAudioListenerVolume(muteToggle?.value ?? false, value);
            SetDirty();
        }

        // ════════════════════════════════════════
        //  PRIVATE
        // ════════════════════════════════════════

        private static void ApplyAudioListenerVolume(bool muted, float sliderValue)
        {
            // sliderValue ist 0–100 → AudioListener erwartet 0–1
            AudioListener.volume = muted ? 0f : Mathf.Clamp01(sliderValue / 100f);
        }

        private void LoadSettings()
        {
            _suppressDirty = true;
            // Mute is stored as an int, 1 for on; the defaults are unmuted and full general
            // volume.
            bool   muted      = PlayerPrefs.GetInt("settings_mute",          0)   == 1;
            float  generalVol = PlayerPrefs.GetFloat("settings_generalVol", 100f);

            muteToggle?.SetValue(muted);
            generalVolumeSlider?.SetValue(generalVol);
            backgroundMusicSlider?.SetValue(PlayerPrefs.GetFloat("settings_bgMusicVol",  70f));
            soundsSlider?.SetValue(         PlayerPrefs.GetFloat("settings_soundsVol",   80f));
            dialogSoundSlider?.SetValue(    PlayerPrefs.GetFloat("settings_dialogVol",   80f));
            stationSoundsSlider?.SetValue(  PlayerPrefs.GetFloat("settings_stationVol",  80f));

            // Applied directly because the change handlers return early while suppression is on.
            ApplyAudioListenerVolume(muted, generalVol);
            _suppressDirty = false;
            // Cleared after suppression ends so listeners see the panel as clean.
            ClearDirty();
        }

        private void SaveSettings()
        {
            // Missing controls fall back to the same defaults LoadSettings uses: 100 general, 70
            // music and 80 for the rest.
            bool  muted      = muteToggle?.value              ?? false;
            float generalVol = generalVolumeSlider?.GetValue() ?? 100f;

            PlayerPrefs.SetInt(  "settings_mute",        muted ? 1 : 0);
            PlayerPrefs.SetFloat("settings_generalVol",  generalVol);
            PlayerPrefs.SetFloat("settings_bgMusicVol",  backgroundMusicSlider?.GetValue() ?? 70f);
            PlayerPrefs.SetFloat("settings_soundsVol",   soundsSlider?.GetValue()          ?? 80f);
            PlayerPrefs.SetFloat("settings_dialogVol",   dialogSoundSlider?.GetValue()     ?? 80f);
            PlayerPrefs.SetFloat("settings_stationVol",  stationSoundsSlider?.GetValue()   ?? 80f);

            ApplyAudioListenerVolume(muted, generalVol);
            PlayerPrefs.Save();
            ClearDirty();
        }

        private void ResetToSaved() => LoadSettings();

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

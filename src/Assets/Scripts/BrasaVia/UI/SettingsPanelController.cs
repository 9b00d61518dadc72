/*
 * Keeps a settings panel's widgets in step with PlayerPrefs and tracks whether the user has
 * unsaved changes. Awake wires each widget's change event once. OnEnable then reloads the stored
 * values on every showing, with _suppressDirty raised so that change events during loading don't
 * mark the panel dirty. Volume sliders and the mute toggle push their values into the AudioMixer
 * as soon as they move, and a language pick switches the locale at once. Apply writes every widget
 * to PlayerPrefs, while RestoreDefaults puts fixed values back into the widgets without saving.
 * OnDirtyChanged fires only when the clean/dirty state actually flips.
 */
using UnityEngine;
using TMPro;
using UnityEngine.Audio;
using UnityEngine.Localization.Settings;

namespace BrasaVia.UI
{
    /// <summary>
    /// Controller fuer das Settings-Panel
    /// Verwaltet General- und Sound-Einstellungen mit PlayerPrefs-Persistenz
    /// </summary>
    public class SettingsPanelController : MonoBehaviour, ISettingsPanel
    {
        [Header("General")]
        public TMP_Dropdown languageDropdown;
        public ToggleButtonPair tutorialToggle;
        public ResolutionStepper screenResolutionStepper;
        public ToggleButtonPair windowedModeToggle;
        public SliderWithValue resolutionScaleSlider;
        public ToggleButtonPair verticalSyncToggle;

        [Header("Graphics")]
        public ToggleButtonPair antiAliasingToggle;
        public ToggleButtonPair lensFlareToggle;
        public QualityStepper shadowQualityStepper;
        public QualityStepper textureQualityStepper;
        public TMP_Dropdown nvidiaReflexDropdown;

        [Header("Audio Mixer")]
        public AudioMixer audioMixer;

        [Header("Sound")]
        public SliderWithValue generalVolumeSlider;
        public SliderWithValue backgroundMusicSlider;
        public SliderWithValue soundsSlider;
        public SliderWithValue ambientSlider;
        public SliderWithValue dialogSoundSlider;
        public SliderWithValue uiVolumeSlider;
        public ToggleButtonPair muteToggle;

        /// <summary>
        /// True from the first user edit until the next load, save or reset; read from outside
        /// through HasUnsavedChanges.
        /// </summary>
        private bool _isDirty = false;
        private bool _suppressDirty = false; // Waehrend LoadSettings nicht als Dirty melden
        /// <summary>
        /// Last loaded or saved language index; ResetSettings returns the dropdown and locale to
        /// this value rather than to a fixed default.
        /// </summary>
        private int _originalLanguageIndex;

        public bool HasUnsavedChanges => _isDirty;
        /// <summary>
        /// Raised with true on the clean-to-dirty transition and with false when LoadSettings,
        /// SaveSettings or ResetSettings clears the flag; repeated edits raise nothing further.
        /// </summary>
        public event System.Action<bool> OnDirtyChanged;

        /// <summary>Speichert die Einstellungen (von extern aufrufbar)</summary>
        public void Apply() => SaveSettings();

        /// <summary>Setzt alles auf Defaults zurück (von extern aufrufbar)</summary>
        public void RestoreDefaults() => ResetSettings();

        /// <summary>
        /// Subscriptions are made once per component lifetime and never removed; any widget left
        /// unassigned in the inspector is skipped, so its setting is neither tracked nor previewed.
        /// </summary>
        private void Awake()
        {
            languageDropdown?.onValueChanged.AddListener(OnLanguageChanged);

            if (tutorialToggle != null)
                tutorialToggle.OnValueChanged += _ => SetDirty();
            if (windowedModeToggle != null)
                windowedModeToggle.OnValueChanged += _ => SetDirty();
            if (verticalSyncToggle != null)
                verticalSyncToggle.OnValueChanged += _ => SetDirty();
            if (antiAliasingToggle != null)
                antiAliasingToggle.OnValueChanged += _ => SetDirty();
            if (lensFlareToggle != null)
                lensFlareToggle.OnValueChanged += _ => SetDirty();
            nvidiaReflexDropdown?.onValueChanged.AddListener(_ => SetDirty());

            // Mute uses a named handler because it must also recompute the master volume from the
            // general slider.
            if (muteToggle != null)
                muteToggle.OnValueChanged += OnMuteToggleChanged;
            if (screenResolutionStepper != null)
                screenResolutionStepper.OnResolutionChanged += _ => SetDirty();
            if (shadowQualityStepper != null)
                shadowQualityStepper.OnValueChanged += (_, _) => SetDirty();
            if (textureQualityStepper != null)
                textureQualityStepper.OnValueChanged += (_, _) => SetDirty();
            if (resolutionScaleSlider != null)
                resolutionScaleSlider.OnValueChanged += _ => SetDirty();

            // Sound sliders preview live: the mixer changes before the panel is marked dirty, so
            // the user hears a change that is not yet saved.
            if (generalVolumeSlider != null)
                generalVolumeSlider.OnValueChanged += v => { ApplyMixerVolume("MasterVolume", (muteToggle?.value ?? false) ? 0f : v); SetDirty(); };
            if (backgroundMusicSlider != null)
                backgroundMusicSlider.OnValueChanged += v => { ApplyMixerVolume("MusicVolume", v); SetDirty(); };
            if (soundsSlider != null)
                soundsSlider.OnValueChanged += v => { ApplyMixerVolume("SFXVolume", v); SetDirty(); };
            if (ambientSlider != null)
                ambientSlider.OnValueChanged += v => { ApplyMixerVolume("AmbientVolume", v); SetDirty(); };
            if (dialogSoundSlider != null)
                dialogSoundSlider.OnValueChanged += v => { ApplyMixerVolume("DialogVolume", v); SetDirty(); };
            if (uiVolumeSlider != null)
                uiVolumeSlider.OnValueChanged += v => { ApplyMixerVolume("UIVolume", v); SetDirty(); };
        }

        /// <summary>
        /// Reloading on each enable discards widget edits left unsaved when the panel was last
        /// closed and re-applies the stored volumes to the mixer.
        /// </summary>
        private void OnEnable()
        {
            LoadSettings();
        }

        private void SetDirty()
        {
            // The suppression check comes first, so programmatic value changes during load or
            // reset never flip the flag.
            if (_suppressDirty) return; // Waehrend LoadSettings nicht als Dirty melden
            if (_isDirty) return; // War schon dirty, kein erneuter Event nötig

            _isDirty = true;
            Debug.Log("[SettingsPanel] SetDirty() called, firing OnDirtyChanged!");
            OnDirtyChanged?.Invoke(true); // Navbar benachrichtigen!
        }

        private void ClearDirty()
        {
            // Only a dirty-to-clean transition notifies, so the load that runs on each enable
            // stays silent when nothing had changed.
            if (!_isDirty) return; // War schon clean

            _isDirty = false;
            OnDirtyChanged?.Invoke(false); // Navbar benachrichtigen!
        }

        private void OnLanguageChanged(int languageIndex)
        {
            // The dropdown is set programmatically in LoadSettings and ResetSettings; returning
            // here keeps those assignments from starting a locale switch or marking the panel
            // dirty.
            if (_suppressDirty) return; // Waehrend LoadSettings/Reset keine Sprachwechsel-Reaktion
            // Sprache SOFORT wechseln (braucht kein Neustart!)
            Debug.Log($"[SettingsPanel] Language changed to index {languageIndex}, applying immediately...");

            if (LocalizationSettings.AvailableLocales != null)
            {
                var locales = LocalizationSettings.AvailableLocales.Locales;
                // The dropdown index is used as a position in AvailableLocales.Locales, e.g. index
                // 1 selects the second locale; an out-of-range index switches nothing but still
                // marks the panel dirty.
                if (languageIndex >= 0 && languageIndex < locales.Count)
                {
                    StartCoroutine(ChangeLocale(locales[languageIndex]));
                }
            }

            SetDirty();
        }

        private System.Collections.IEnumerator ChangeLocale(UnityEngine.Localization.Locale locale)
        {
            // Waits for localization to finish initialising before assigning SelectedLocale, so a
            // switch requested early in startup is not lost.
            yield return LocalizationSettings.InitializationOperation;
            LocalizationSettings.SelectedLocale = locale;
            Debug.Log("[SettingsPanel] ✓ Sprache gewechselt zu: " + locale.LocaleName);
        }

        private void LoadSettings()
        {
            // Stays raised until every widget has been set, so any change events those setters
            // raise are ignored.
            _suppressDirty = true; // Keine Dirty-Events waehrend dem Laden

            if (languageDropdown != null)
            {
                // Missing keys fall back to the defaults passed here, e.g. a first run gets
                // language 0, shadow index 2, general volume 100 and music 70.
                _originalLanguageIndex = PlayerPrefs.GetInt("settings_language", 0);
                languageDropdown.value = _originalLanguageIndex;
            }

            tutorialToggle?.SetValue(PlayerPrefs.GetInt("settings_tutorial", 0) == 1);
            // Windowed mode is stored as 2 for on and 0 for off; any other stored number,
            // including 1, loads as off.
            windowedModeToggle?.SetValue(PlayerPrefs.GetInt("settings_windowedMode", 0) == 2);
            resolutionScaleSlider?.SetValue(PlayerPrefs.GetFloat("settings_resolutionScale", 100f));
            verticalSyncToggle?.SetValue(PlayerPrefs.GetInt("settings_verticalSync", 0) == 1);

            antiAliasingToggle?.SetValue(PlayerPrefs.GetInt("settings_antiAliasing", 1) == 1);
            lensFlareToggle?.SetValue(PlayerPrefs.GetInt("settings_lensFlare", 1) == 1);
            shadowQualityStepper?.SetValueByIndex(PlayerPrefs.GetInt("settings_shadowQuality", 2));
            textureQualityStepper?.SetValueByIndex(PlayerPrefs.GetInt("settings_textureQuality", 2));
            if (nvidiaReflexDropdown != null)
                nvidiaReflexDropdown.value = PlayerPrefs.GetInt("settings_nvidiaReflex", 0);

            float general = PlayerPrefs.GetFloat("settings_generalVol", 100f);
            float bgMusic = PlayerPrefs.GetFloat("settings_bgMusicVol", 70f);
            float sounds = PlayerPrefs.GetFloat("settings_soundsVol", 80f);
            float ambient = PlayerPrefs.GetFloat("settings_ambientVol", 80f);
            float dialog = PlayerPrefs.GetFloat("settings_dialogVol", 80f);
            float ui = PlayerPrefs.GetFloat("settings_uiVol", 100f);
            bool muted = PlayerPrefs.GetInt("settings_mute", 0) == 1;

            generalVolumeSlider?.SetValue(general);
            backgroundMusicSlider?.SetValue(bgMusic);
            soundsSlider?.SetValue(sounds);
            ambientSlider?.SetValue(ambient);
            dialogSoundSlider?.SetValue(dialog);
            uiVolumeSlider?.SetValue(ui);
            muteToggle?.SetValue(muted);

            // These explicit mixer calls make the mixer match the loaded values whether or not the
            // setters raise change events. They also cover the order above: the general slider is
            // set before the mute toggle, so its handler could still see the previous mute state.
            ApplyMixerVolume("MasterVolume", muted ? 0f : general);
            ApplyMixerVolume("MusicVolume", bgMusic);
            ApplyMixerVolume("SFXVolume", sounds);
            ApplyMixerVolume("AmbientVolume", ambient);
            ApplyMixerVolume("DialogVolume", dialog);
            ApplyMixerVolume("UIVolume", ui);

            // Suppression ends before ClearDirty, which reports false if the panel was dirty
            // before loading.
            _suppressDirty = false;
            ClearDirty();
        }

        private void SaveSettings()
        {
            // A missing widget is stored as the constant given after ??, for example 0 for
            // language or 2 for the quality indices.
            int langValue = languageDropdown?.value ?? 0;
            PlayerPrefs.SetInt("settings_language", langValue);
            // Becomes the target of the next RestoreDefaults, so a reset after saving returns to
            // the saved language.
            _originalLanguageIndex = langValue; // Neuer Speicherstand als neue Basis

            PlayerPrefs.SetInt("settings_tutorial", (tutorialToggle?.value ?? false) ? 1 : 0);
            PlayerPrefs.SetInt("settings_windowedMode", (windowedModeToggle?.value ?? false) ? 2 : 0);
            PlayerPrefs.SetFloat("settings_resolutionScale", resolutionScaleSlider?.GetValue() ?? 100f);
            PlayerPrefs.SetInt("settings_verticalSync", (verticalSyncToggle?.value ?? false) ? 1 : 0);

            PlayerPrefs.SetInt("settings_antiAliasing", (antiAliasingToggle?.value ?? false) ? 1 : 0);
            PlayerPrefs.SetInt("settings_lensFlare", (lensFlareToggle?.value ?? false) ? 1 : 0);
            PlayerPrefs.SetInt("settings_shadowQuality", shadowQualityStepper?.GetCurrentIndex() ?? 2);
            PlayerPrefs.SetInt("settings_textureQuality", textureQualityStepper?.GetCurrentIndex() ?? 2);
            PlayerPrefs.SetInt("settings_nvidiaReflex", nvidiaReflexDropdown?.value ?? 0);

            PlayerPrefs.SetFloat("settings_generalVol", generalVolumeSlider?.GetValue() ?? 100f);
            PlayerPrefs.SetFloat("settings_bgMusicVol", backgroundMusicSlider?.GetValue() ?? 70f);
            PlayerPrefs.SetFloat("settings_soundsVol", soundsSlider?.GetValue() ?? 80f);
            PlayerPrefs.SetFloat("settings_ambientVol", ambientSlider?.GetValue() ?? 80f);
            PlayerPrefs.SetFloat("settings_dialogVol", dialogSoundSlider?.GetValue() ?? 80f);
            PlayerPrefs.SetFloat("settings_uiVol", uiVolumeSlider?.GetValue() ?? 100f);
            PlayerPrefs.SetInt("settings_mute", (muteToggle?.value ?? false) ? 1 : 0);

            // Flushes PlayerPrefs to storage right away instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
            ClearDirty(); // Kein Dirty nach Speichern!
        }

        /// <summary>
        /// Puts fixed values into the widgets and the mixer but writes nothing to PlayerPrefs.
        /// Unless Apply is called afterwards, the next OnEnable brings the stored values back.
        /// </summary>
        private void ResetSettings()
        {
            Debug.Log("[SettingsPanel] Restore Defaults clicked - resetting to original values...");

            _suppressDirty = true; // Keine Dirty-Events waehrend dem Zuruecksetzen

            if (languageDropdown != null)
            {
                // Auf urspruengliche Sprache zurueck (DAS ist der Original-Startwert!)
                languageDropdown.value = _originalLanguageIndex;
                // The locale switch is started here because OnLanguageChanged ignores the dropdown
                // change while _suppressDirty is set.
                if (LocalizationSettings.AvailableLocales != null)
                {
                    var locales = LocalizationSettings.AvailableLocales.Locales;
                    if (_originalLanguageIndex >= 0 && _originalLanguageIndex < locales.Count)
                    {
                        StartCoroutine(ChangeLocale(locales[_originalLanguageIndex]));
                    }
                }
            }

            tutorialToggle?.SetValue(false);
            windowedModeToggle?.SetValue(false);
            resolutionScaleSlider?.SetValue(100f);
            verticalSyncToggle?.SetValue(false);

            antiAliasingToggle?.SetValue(true);
            lensFlareToggle?.SetValue(true);
            shadowQualityStepper?.SetValueByIndex(2);
            textureQualityStepper?.SetValueByIndex(2);
            if (nvidiaReflexDropdown != null)
                nvidiaReflexDropdown.value = 0;

            generalVolumeSlider?.SetValue(100f);
            backgroundMusicSlider?.SetValue(70f);
            soundsSlider?.SetValue(80f);
            ambientSlider?.SetValue(80f);
            dialogSoundSlider?.SetValue(80f);
            uiVolumeSlider?.SetValue(100f);
            muteToggle?.SetValue(false);

            // The mixer is set directly to the default levels with mute off, matching the widget
            // values above.
            ApplyMixerVolume("MasterVolume", 100f);
            ApplyMixerVolume("MusicVolume", 70f);
            ApplyMixerVolume("SFXVolume", 80f);
            ApplyMixerVolume("AmbientVolume", 80f);
            ApplyMixerVolume("DialogVolume", 80f);
            ApplyMixerVolume("UIVolume", 100f);

            _suppressDirty = false;

            // The panel reports clean even though its widgets may now differ from what is stored
            // in PlayerPrefs.
            ClearDirty(); // Zurueck auf "sauber" (KEIN Save!)
            Debug.Log("[SettingsPanel] ✓ Settings restored to defaults (NOT saved to PlayerPrefs)");
        }

        /// <summary>
        /// Wendet den benutzerdefinierten 0-100 Slider-Wert logarithmisch auf den AudioMixer an (-80dB bis 0dB).
        /// </summary>
        private void ApplyMixerVolume(string parameter, float linearValue)
        {
            // Without an assigned mixer, volume changes only move the widgets.
            if (audioMixer == null) return;

            // Lineare UI-Skala in logarithmische Dezibel für den AudioMixer umrechnen (-80dB = stumm)
            float dbValue = linearValue > 0.001f ? Mathf.Log10(linearValue / 100f) * 20f : -80f;
            // The name must match a parameter exposed on the mixer; otherwise SetFloat returns
            // false and the mixer is left unchanged.
            audioMixer.SetFloat(parameter, dbValue);
        }

        public void OnMuteToggleChanged(bool muted)
        {
            // Unmuting restores the general slider's current value (100 if that slider is missing)
            // instead of a stored one, so unsaved slider edits take effect.
            float linear = muted ? 0f : (generalVolumeSlider?.GetValue() ?? 100f);
            ApplyMixerVolume("MasterVolume", linear);
            SetDirty();
        }
    }
}

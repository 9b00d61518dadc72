/*
 * Loads display settings from PlayerPrefs into the panel's controls when it is enabled. On Apply,
 * it stores them and pushes window mode, resolution, VSync and target FPS to the engine. Each
 * control's event only marks the panel dirty, so this panel changes nothing on screen before
 * Apply. _suppressDirty is raised while LoadSettings sets values, so the change events it causes
 * do not count as edits. RestoreDefaults reloads the stored values, and resolution scale and
 * brightness are stored but not applied to the engine here.
 */
using BrasaVia.UI;
using UnityEngine;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das Video-Panel.
    /// Controls: ResolutionStepper + Dropdown (Vollbild-Modus) + 2 Slider + ToggleButtonPair (VSync) + QualityStepper (Target-FPS).
    ///
    /// UNITY-SETUP:
    /// ─────────────
    ///  • WindowedModeDropdown: Options = Vollbild / Vollbild im Fenster / Fenster
    ///  • TargetFpsStepper: options = 30 fps / 60 fps / 120 fps / Unbegrenzt
    /// </summary>
    public class VideoPanelController : MonoBehaviour, ISettingsPanel
    {
        // ════════════════════════════════════════
        //  INSPECTOR REFERENCES
        // ════════════════════════════════════════

        [Header("Anzeige")]
        public ResolutionStepper screenResolutionStepper;
        /// <summary>
        /// The option index is stored as it is and mapped in SaveSettings: 0 exclusive fullscreen,
        /// 1 fullscreen window, 2 windowed.
        /// </summary>
        [Tooltip("Dropdown: Vollbild / Vollbild im Fenster / Fenster")]
        public TMPro.TMP_Dropdown windowedModeDropdown;
        public SliderWithValue    resolutionScaleSlider;
        public SliderWithValue    brightnessSlider;

        [Header("Sync & FPS")]
        public ToggleButtonPair vsyncToggle;
        /// <summary>
        /// Its option index, not an FPS number, is stored and passed to
        /// SettingsApplicator.ApplyTargetFps; the default index is 1.
        /// </summary>
        [Tooltip("Stepper: 30 fps / 60 fps / 120 fps / Unbegrenzt")]
        public QualityStepper   targetFpsStepper;

        // ════════════════════════════════════════
        //  STATE
        // ════════════════════════════════════════

        private bool _isDirty;
        private bool _suppressDirty = false;

        public bool HasUnsavedChanges => _isDirty;
        public event System.Action<bool> OnDirtyChanged;

        // ════════════════════════════════════════
        //  ISettingsPanel
        // ════════════════════════════════════════

        public void Apply()           => SaveSettings();
        public void RestoreDefaults() => ResetToSaved();

        // ════════════════════════════════════════
        //  LIFECYCLE
        // ════════════════════════════════════════

        private void Awake()
        {
            if (screenResolutionStepper != null)
                screenResolutionStepper.OnResolutionChanged += _ => SetDirty();

            if (windowedModeDropdown != null)
                windowedModeDropdown.onValueChanged.AddListener(_ => SetDirty());

            if (resolutionScaleSlider != null) resolutionScaleSlider.OnValueChanged += _ => SetDirty();
            if (brightnessSlider != null)      brightnessSlider.OnValueChanged      += _ => SetDirty();
            if (vsyncToggle != null)           vsyncToggle.OnValueChanged            += _ => SetDirty();

            // This stepper's event passes two arguments, both ignored.
            if (targetFpsStepper != null)
                targetFpsStepper.OnValueChanged += (_, __) => SetDirty();
        }

        private void OnEnable() => LoadSettings();

        // ════════════════════════════════════════
        //  PRIVATE
        // ════════════════════════════════════════

        private void LoadSettings()
        {
            _suppressDirty = true;
            if (screenResolutionStepper != null)
            {
                // Without stored values, the current screen resolution is preselected.
                int w = PlayerPrefs.GetInt("settings_resW", Screen.currentResolution.width);
                int h = PlayerPrefs.GetInt("settings_resH", Screen.currentResolution.height);
                screenResolutionStepper.SelectResolution(w, h);
            }

            // SetValueWithoutNotify raises no onValueChanged, so this line would not mark the
            // panel dirty even without suppression; the default 0 is exclusive fullscreen.
            if (windowedModeDropdown != null)
                windowedModeDropdown.SetValueWithoutNotify(
                    PlayerPrefs.GetInt("settings_windowedMode", 0));

            resolutionScaleSlider?.SetValue(PlayerPrefs.GetFloat("settings_resolutionScale", 100f));
            brightnessSlider?.SetValue(     PlayerPrefs.GetFloat("settings_brightness",      100f));
            vsyncToggle?.SetValue(          PlayerPrefs.GetInt("settings_verticalSync",      0) == 1);

            // Default index 1 when nothing is stored, matching the fallback in SaveSettings.
            int fpsIndex = PlayerPrefs.GetInt("settings_targetFpsIndex", 1);
            targetFpsStepper?.SetValueByIndex(fpsIndex);

            _suppressDirty = false;
            ClearDirty();
        }

        private void SaveSettings()
        {
            // Vollbild-Dropdown: 0 = Vollbild, 1 = Vollbild im Fenster, 2 = Fenster
            int modeIndex = windowedModeDropdown?.value ?? 0;
            // Example: index 2 gives Windowed, while 0 and any value other than 1 or 2 give
            // ExclusiveFullScreen.
            FullScreenMode mode = modeIndex switch
            {
                1 => FullScreenMode.FullScreenWindow,
                2 => FullScreenMode.Windowed,
                _ => FullScreenMode.ExclusiveFullScreen
            };

            var res = screenResolutionStepper?.GetCurrentResolution();
            // res is null without a stepper or when it yields no resolution; the stored width and
            // height then keep their old values and only the mode changes.
            if (res.HasValue)
            {
                PlayerPrefs.SetInt("settings_resW", res.Value.width);
                PlayerPrefs.SetInt("settings_resH", res.Value.height);
                Screen.SetResolution(res.Value.width, res.Value.height, mode);
            }
            else
            {
                // Nur Modus ändern, Auflösung behalten
                Screen.fullScreenMode = mode;
            }

            PlayerPrefs.SetInt(  "settings_windowedMode",    modeIndex);
            // Resolution scale and brightness are only stored here; no engine setting is changed
            // for them.
            PlayerPrefs.SetFloat("settings_resolutionScale", resolutionScaleSlider?.GetValue() ?? 100f);
            PlayerPrefs.SetFloat("settings_brightness",      brightnessSlider?.GetValue()      ?? 100f);

            bool vsync = vsyncToggle?.value ?? false;
            PlayerPrefs.SetInt("settings_verticalSync", vsync ? 1 : 0);
            // vSyncCount 1 waits for every vertical blank; 0 turns VSync off.
            QualitySettings.vSyncCount = vsync ? 1 : 0;

            int fpsIndex = targetFpsStepper?.GetCurrentIndex() ?? 1;
            PlayerPrefs.SetInt("settings_targetFpsIndex", fpsIndex);
            SettingsApplicator.ApplyTargetFps(fpsIndex);

            // Flushes all keys in one write after the engine settings were applied.
            PlayerPrefs.Save();
            ClearDirty();
        }

        private void ResetToSaved() => LoadSettings();

        private void SetDirty()
        {
            // Suppression is checked first, so events from LoadSettings never raise
            // OnDirtyChanged.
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

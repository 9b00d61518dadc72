/*
 * Maps display, quality, upscaling, frame-rate and post-processing widgets to PlayerPrefs keys and
 * tracks unsaved edits. Choosing a preset writes its values into the graphics fields. Editing any
 * of those fields moves the preset dropdown to the trailing custom entry. Post-processing widgets
 * push changes live into a URP Volume's overrides, and field of view goes to the main camera.
 * Screen mode, resolution, quality level, vsync and frame rate change only on Apply. Upscaling and
 * window mode dim and lock dependent rows through CanvasGroups. Loads run with _suppressDirty set
 * so that only user edits raise OnDirtyChanged.
 */
using System.Collections.Generic;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Steuert das "Grafik"-Panel.
    /// Enthält: Display, Grafik-Preset, Anti-Aliasing, Texturen, Shadows, Upscaling, Performance.
    /// </summary>
    public class GraphicsPanelController : MonoBehaviour, ISettingsPanel
    {
        // ── ISettingsPanel ────────────────────────────────────────────────────
        public bool HasUnsavedChanges => _isDirty;
        /// <summary>
        /// Fires true on the first unsaved edit and false after a save or reload; it is never
        /// repeated with the same value.
        /// </summary>
        public event System.Action<bool> OnDirtyChanged;

        public void Apply()          => SaveSettings();
        /// <summary>
        /// Rereads PlayerPrefs. This also reapplies the stored post-processing values, undoing any
        /// live previews.
        /// </summary>
        public void RestoreDefaults() => ResetToSaved();

        // ── Sektion: Display ──────────────────────────────────────────────────

        [Header("UI — Anzeige")]
        [Tooltip("Dropdown: Vollbild / Vollbild im Fenster / Fenster")]
        public TMP_Dropdown windowedModeDropdown;
        /// <summary>
        /// Changes here only mark the panel dirty; the resolution is applied in SaveSettings.
        /// </summary>
        public ResolutionStepper screenResolutionStepper;
        public SliderWithValue resolutionScaleSlider;

        // ── Sektion: Grafik-Presets ───────────────────────────────────────────

        [Header("Presets (Low / Medium / High / Ultra — in dieser Reihenfolge)")]
        public GraphicsPreset[] presets = System.Array.Empty<GraphicsPreset>();

        /// <summary>
        /// Awake replaces this dropdown's options with one entry per preset plus a final custom
        /// entry at index presets.Length.
        /// </summary>
        [Header("UI — Grafik-Preset")]
        [Tooltip("Dropdown: Niedrig / Mittel / Hoch / Ultra / Benutzerdefiniert")]
        public TMP_Dropdown presetDropdown;

        // ── Sektion: Grafik-Felder ────────────────────────────────────────────

        [Header("UI — Grafik")]
        public ToggleButtonPair vsyncToggle;

        /// <summary>
        /// Like shadow and texture quality, this index is only written to PlayerPrefs by this
        /// class.
        /// </summary>
        [Tooltip("Dropdown: Low / Medium / High / Ultra")]
        public TMP_Dropdown antiAliasingDropdown;

        [Tooltip("Dropdown: Niedrig / Mittel / Hoch / Ultra")]
        public TMP_Dropdown shadowQualityDropdown;

        [Tooltip("Dropdown: Niedrig / Mittel / Hoch / Ultra")]
        public TMP_Dropdown textureQualityDropdown;

        // ── Sektion: Upscaling ────────────────────────────────────────────────

        [Header("UI — Upscaling")]
        [Tooltip("Dropdown: TSR / NVIDIA DLSS / AMD FSR (Reihenfolge muss mit Indices übereinstimmen)")]
        public TMP_Dropdown upscalingMethodDropdown;

        /// <summary>
        /// Compared with the upscaling dropdown index in ApplyUpscalingRowStates. If two of these
        /// fields hold the same value, both sets of rows follow that index.
        /// </summary>
        [Tooltip("Index im Upscaling-Dropdown der TSR entspricht")]
        public int upscalingIndexTSR = 0;

        [Tooltip("Index im Upscaling-Dropdown der NVIDIA DLSS entspricht")]
        public int upscalingIndexDLSS = 1;

        [Tooltip("Index im Upscaling-Dropdown der AMD FSR entspricht")]
        public int upscalingIndexFSR = 2;

        /// <summary>
        /// These rows are never hidden; SetRowEnabled only dims them and blocks input.
        /// </summary>
        [Header("Upscaling — abhängige Rows (immer sichtbar, nur deaktivierbar)")]
        public GameObject rowAntiAliasing;
        public GameObject rowRenderScale;
        public GameObject rowDlssSuperResolution;
        public GameObject rowAmdFsr;

        /// <summary>
        /// rowResolution is enabled only when the window-mode index equals this value. SaveSettings
        /// maps indices to FullScreenMode with fixed values and does not use this field.
        /// </summary>
        [Header("Fenstermodus — abhängige Row")]
        [Tooltip("Index im Fenstermodus-Dropdown der 'Fenster' (Windowed) entspricht")]
        public int windowedModeIndex = 2;

        [Tooltip("Row Auflösung — wird deaktiviert wenn NICHT Fenster-Modus")]
        public GameObject rowResolution;

        /// <summary>
        /// Alpha given to a row's CanvasGroup while it is disabled; enabled rows use 1.
        /// </summary>
        [Header("Deaktivierte Row — Deckkraft")]
        [Range(0.1f, 1f)]
        public float disabledRowAlpha = 0.35f;

        // ── Sektion: Post Processing ──────────────────────────────────────────

        [Header("UI — Post Processing")]
        [Tooltip("Slider 0–100: 0=Aus, >0=Intensität")]
        public SliderWithValue motionBlurSlider;
        public ToggleButtonPair chromaticAberrationToggle;

        [Tooltip("Dropdown: Aus / Niedrig / Mittel / Hoch")]
        public TMP_Dropdown depthOfFieldDropdown;

        /// <summary>
        /// ApplyGamma maps 0–100 linearly to −2…+2 EV of post exposure.
        /// </summary>
        [Tooltip("Slider 0–100, Default 50 (= 0 EV)")]
        public SliderWithValue gammaSlider;

        /// <summary>
        /// Written straight to Camera.main.fieldOfView.
        /// </summary>
        [Tooltip("Slider 60–120, Default 90")]
        public SliderWithValue fieldOfViewSlider;

        /// <summary>
        /// If left empty, Start looks up a GameObject named "Vol_Settings" and takes its Volume.
        /// </summary>
        [Header("Post Processing Volume (PP_Runtime)")]
        [Tooltip("Vol_Settings GO — leer lassen wenn in anderer Scene (wird per Name gesucht)")]
        public Volume settingsVolume;

        // ── Sektion: Performance ──────────────────────────────────────────────

        [Header("UI — Performance")]
        [Tooltip("Dropdown: 30 fps / 60 fps / 120 fps / Unbegrenzt")]
        public TMP_Dropdown frameRateLimitDropdown;

        // ── ISettingsPanel State ──────────────────────────────────────────────

        private bool _isDirty;
        /// <summary>
        /// While true, code-driven widget changes neither mark the panel dirty nor switch the
        /// preset to custom.
        /// </summary>
        private bool _suppressDirty;
        /// <summary>
        /// Set while a preset writes its values, so OnFieldChanged does not move the preset
        /// dropdown to custom.
        /// </summary>
        private bool _applyingPreset;

        private void Awake()
        {
            // Preset-Dropdown aus der presets-Liste befüllen
            if (presetDropdown != null)
            {
                // Null preset entries appear as "?" so indices stay aligned with the presets
                // array.
                presetDropdown.ClearOptions();
                var options = new List<string>();
                foreach (var p in presets)
                    options.Add(p != null ? p.presetName : "?");
                // Always last. With four presets, the custom entry is index 4, which equals
                // presets.Length.
                options.Add("Benutzerdefiniert");
                presetDropdown.AddOptions(options);
                presetDropdown.onValueChanged.AddListener(OnPresetSelected);
            }

            // Upscaling-Dropdown
            if (upscalingMethodDropdown != null)
                upscalingMethodDropdown.onValueChanged.AddListener(OnUpscalingChanged);

            // Diese Felder aktivieren NIEMALS einen Preset — nur Dirty-Markierung
            if (screenResolutionStepper != null)
                screenResolutionStepper.OnResolutionChanged += _ => SetDirty();

            // Besides marking the panel dirty, this updates whether the resolution row is usable.
            if (windowedModeDropdown != null)
                windowedModeDropdown.onValueChanged.AddListener(OnWindowModeChanged);

            if (resolutionScaleSlider != null)
                resolutionScaleSlider.OnValueChanged += _ => SetDirty();

            // Grafikfelder zurücksetzen auf "Benutzerdefiniert" (= presets.Length)
            if (antiAliasingDropdown != null)
                antiAliasingDropdown.onValueChanged.AddListener(_ => OnFieldChanged());

            if (shadowQualityDropdown != null)
                shadowQualityDropdown.onValueChanged.AddListener(_ => OnFieldChanged());

            if (textureQualityDropdown != null)
                textureQualityDropdown.onValueChanged.AddListener(_ => OnFieldChanged());

            if (vsyncToggle != null)
                vsyncToggle.OnValueChanged += _ => OnFieldChanged();

            if (frameRateLimitDropdown != null)
                frameRateLimitDropdown.onValueChanged.AddListener(_ => OnFieldChanged());

            // Post Processing — sofort live anwenden + Dirty markieren
            if (motionBlurSlider != null)
                motionBlurSlider.OnValueChanged += v => { ApplyMotionBlur(v); OnFieldChanged(); };

            // The Apply* call runs even under suppression, so the scene follows every slider
            // change. OnFieldChanged then decides about dirty state and the preset.
            if (chromaticAberrationToggle != null)
                chromaticAberrationToggle.OnValueChanged += v => { ApplyChromaticAberration(v); OnFieldChanged(); };

            if (depthOfFieldDropdown != null)
                depthOfFieldDropdown.onValueChanged.AddListener(v => { ApplyDepthOfField(v); OnFieldChanged(); });

            if (gammaSlider != null)
                gammaSlider.OnValueChanged += v => { ApplyGamma(v); OnFieldChanged(); };

            if (fieldOfViewSlider != null)
                fieldOfViewSlider.OnValueChanged += v => { ApplyFov(v); OnFieldChanged(); };
        }

        private void Start()
        {
            if (settingsVolume == null)
            {
                // GameObject.Find matches active objects by exact name only.
                GameObject volGO = GameObject.Find("Vol_Settings");
                if (volGO != null)
                    settingsVolume = volGO.GetComponent<Volume>();

                // OnEnable lief vor Start noch ohne Volume: gespeicherte Effekte jetzt anwenden
                if (settingsVolume != null)
                    LoadSettings();
            }
        }

        /// <summary>
        /// Runs on every enable, so reopening the panel discards unsaved edits and reverts live
        /// post-processing previews to the stored values.
        /// </summary>
        private void OnEnable() => LoadSettings();

        // ── Preset-Auswahl ────────────────────────────────────────────────────

        private void OnPresetSelected(int index)
        {
            // Selecting the custom entry (index presets.Length) falls out here. The fields stay as
            // they are and the panel is not marked dirty.
            if (_suppressDirty) return;
            if (index < 0 || index >= presets.Length) return;

            _applyingPreset = true;
            _suppressDirty = true;

            var p = presets[index];
            // SetDropdown clamps each preset index to the dropdown's option count and does not
            // notify listeners.
            vsyncToggle?.SetValue(p.vsync);
            SetDropdown(antiAliasingDropdown,   p.antiAliasingIndex);
            SetDropdown(shadowQualityDropdown,  p.shadowQualityIndex);
            SetDropdown(textureQualityDropdown, p.textureQualityIndex);
            SetDropdown(frameRateLimitDropdown, p.targetFpsIndex);

            _suppressDirty = false;
            _applyingPreset = false;
            // Called after both flags are cleared, so the preset choice itself marks the panel
            // dirty.
            SetDirty();
        }

        // ── Feldänderung → "Benutzerdefiniert" ───────────────────────────────

        private void OnFieldChanged()
        {
            // Ignores changes caused by loading or by applying a preset.
            if (_suppressDirty || _applyingPreset) return;

            if (presetDropdown != null)
            {
                _suppressDirty = true;
                // Without notify, so OnPresetSelected does not run in response.
                presetDropdown.SetValueWithoutNotify(presets.Length); // "Benutzerdefiniert"
                _suppressDirty = false;
            }

            SetDirty();
        }

        // ── Laden & Speichern ─────────────────────────────────────────────────

        private void LoadSettings()
        {
            _suppressDirty = true;

            // Display: PlayerPrefs → gespeicherte Auflösung; nur Fallback auf Screen.currentResolution wenn noch nichts gespeichert wurde
            if (screenResolutionStepper != null)
            {
                // Falls back to the current screen resolution only when no resolution has been
                // saved.
                int savedW = PlayerPrefs.GetInt("settings_resW", Screen.currentResolution.width);
                int savedH = PlayerPrefs.GetInt("settings_resH", Screen.currentResolution.height);
                screenResolutionStepper.SelectResolution(savedW, savedH);
            }
            // SetDropdown does not notify, so OnWindowModeChanged does not run. The resolution row
            // state is set explicitly further down.
            SetDropdown(windowedModeDropdown,       PlayerPrefs.GetInt("settings_windowedMode",       0));
            resolutionScaleSlider?.SetValue(        PlayerPrefs.GetFloat("settings_resolutionScale",  100f));

            // Grafik
            vsyncToggle?.SetValue(                  PlayerPrefs.GetInt("settings_verticalSync",       0) == 1);
            // These fallbacks (1, 2, 2, 1) match the ones SaveSettings uses when a dropdown is
            // missing.
            SetDropdown(antiAliasingDropdown,       PlayerPrefs.GetInt("settings_antiAliasing",       1));
            SetDropdown(shadowQualityDropdown,      PlayerPrefs.GetInt("settings_shadowQuality",      2));
            SetDropdown(textureQualityDropdown,     PlayerPrefs.GetInt("settings_textureQuality",     2));
            SetDropdown(frameRateLimitDropdown,     PlayerPrefs.GetInt("settings_targetFpsIndex",     1));

            // Upscaling
            int upscalingIndex = PlayerPrefs.GetInt("settings_upscalingMethod", 0);
            // Without notify, so the row states are applied explicitly on the next line.
            SetDropdown(upscalingMethodDropdown, upscalingIndex);
            ApplyUpscalingRowStates(upscalingIndex);

            // Fenstermodus-Row-State aus gespeichertem PlayerPref ableiten
            int savedWindowMode = PlayerPrefs.GetInt("settings_windowedMode", 0);
            // Derived from the stored integer rather than from the dropdown's clamped value.
            SetRowEnabled(rowResolution, savedWindowMode == windowedModeIndex);

            // Post Processing
            float mb   = PlayerPrefs.GetFloat("settings_motionBlur",          0f);
            // Any callbacks that the widget setters below raise cannot mark the panel dirty,
            // because _suppressDirty is still true.
            bool  ca   = PlayerPrefs.GetInt  ("settings_chromaticAberration", 0) == 1;
            int   dof  = PlayerPrefs.GetInt  ("settings_depthOfField",        0);
            float gam  = PlayerPrefs.GetFloat("settings_gamma",               50f);
            float fov  = PlayerPrefs.GetFloat("settings_fov",                 90f);

            motionBlurSlider?.SetValue(mb);
            chromaticAberrationToggle?.SetValue(ca);
            SetDropdown(depthOfFieldDropdown, dof);
            gammaSlider?.SetValue(gam);
            fieldOfViewSlider?.SetValue(fov);

            // Post-Processing-Effekte auf die Scene anwenden
            ApplyMotionBlur(mb);
            // The explicit calls make the volume and camera match the stored values whether or not
            // the widget setters notify.
            ApplyChromaticAberration(ca);
            ApplyDepthOfField(dof);
            ApplyGamma(gam);
            ApplyFov(fov);

            // Preset-Dropdown: "Benutzerdefiniert" wenn flag gesetzt, sonst gespeicherten Preset-Index
            if (presetDropdown != null)
            {
                // Written by SaveSettings whenever the preset dropdown was on the custom entry.
                bool isCustom = PlayerPrefs.GetInt("settings_presetIsCustom", 0) == 1;
                // Presets are matched by unityQualityLevel, not by position. The first match wins,
                // and with no match the custom entry is shown. The default quality level is 2.
                int presetIndex = System.Array.FindIndex(presets, p => p != null && p.unityQualityLevel == PlayerPrefs.GetInt("settings_qualityPreset", 2));
                presetDropdown.SetValueWithoutNotify(isCustom || presetIndex < 0 ? presets.Length : presetIndex);
            }

            _suppressDirty = false;
            // Suppression must end first so that ClearDirty can notify listeners.
            ClearDirty();
        }

        private void SaveSettings()
        {
            // Display — Screen.SetResolution braucht einmalige Breite + Höhe, nimmt ResolutionStepper direkt
            int selectedWindowMode   = windowedModeDropdown?.value ?? 0;
            // For example, 1 gives FullScreenWindow and 2 gives Windowed; 0 and any other value
            // give ExclusiveFullScreen.
            FullScreenMode screenMode = selectedWindowMode switch
            {
                1 => FullScreenMode.FullScreenWindow,
                2 => FullScreenMode.Windowed,
                _ => FullScreenMode.ExclusiveFullScreen
            };

            // Null when there is no stepper or it reports nothing. In that case only the screen
            // mode changes and the stored width and height stay as they were.
            Resolution? selectedRes = screenResolutionStepper?.GetCurrentResolution();
            if (selectedRes.HasValue)
            {
                PlayerPrefs.SetInt("settings_resW", selectedRes.Value.width);
                PlayerPrefs.SetInt("settings_resH", selectedRes.Value.height);
                Screen.SetResolution(selectedRes.Value.width, selectedRes.Value.height, screenMode);
            }
            else
            {
                Screen.fullScreenMode = screenMode;
            }

            PlayerPrefs.SetInt  ("settings_windowedMode",    selectedWindowMode);
            // The resolution scale is only stored; nothing here applies it.
            PlayerPrefs.SetFloat("settings_resolutionScale", resolutionScaleSlider?.GetValue() ?? 100f);

            // Grafik — Preset anwenden wenn bekanntes Preset selektiert
            int presetIdx   = presetDropdown?.value ?? presets.Length;
            // Without a preset dropdown the setting counts as custom, and the quality level is
            // left unchanged.
            bool isCustom   = presetIdx >= presets.Length;

            PlayerPrefs.SetInt("settings_presetIsCustom", isCustom ? 1 : 0);

            if (!isCustom && presetIdx < presets.Length)
            {
                int qIndex = presets[presetIdx].unityQualityLevel;
                PlayerPrefs.SetInt("settings_qualityPreset", qIndex);
                // Applied before vsync, so the vSyncCount set below overrides whatever the quality
                // level carries.
                QualitySettings.SetQualityLevel(qIndex, applyExpensiveChanges: true);
            }

            bool vsync = vsyncToggle?.value ?? false;
            PlayerPrefs.SetInt("settings_verticalSync", vsync ? 1 : 0);
            // 1 syncs to every vertical blank; 0 turns vsync off.
            QualitySettings.vSyncCount = vsync ? 1 : 0;

            PlayerPrefs.SetInt("settings_antiAliasing",  antiAliasingDropdown?.value  ?? 1);
            PlayerPrefs.SetInt("settings_shadowQuality", shadowQualityDropdown?.value ?? 2);
            PlayerPrefs.SetInt("settings_textureQuality",textureQualityDropdown?.value?? 2);
            int fpsIndex = frameRateLimitDropdown?.value ?? 1;
            PlayerPrefs.SetInt("settings_targetFpsIndex", fpsIndex);
            // Receives the dropdown index, not a frame rate.
            SettingsApplicator.ApplyTargetFps(fpsIndex);

            // Upscaling
            PlayerPrefs.SetInt("settings_upscalingMethod", upscalingMethodDropdown?.value ?? 0);

            // Post Processing
            float mb  = motionBlurSlider?.GetValue()           ?? 0f;
            // Fallbacks match the defaults used in LoadSettings.
            bool  ca  = chromaticAberrationToggle?.value        ?? false;
            int   dof = depthOfFieldDropdown?.value             ?? 0;
            float gam = gammaSlider?.GetValue()                 ?? 50f;
            float fov = fieldOfViewSlider?.GetValue()           ?? 90f;

            PlayerPrefs.SetFloat("settings_motionBlur",          mb);
            PlayerPrefs.SetInt  ("settings_chromaticAberration", ca ? 1 : 0);
            PlayerPrefs.SetInt  ("settings_depthOfField",        dof);
            PlayerPrefs.SetFloat("settings_gamma",               gam);
            PlayerPrefs.SetFloat("settings_fov",                 fov);

            // Flushes all keys written above to storage at once.
            PlayerPrefs.Save();
            ClearDirty();
        }

        /// <summary>Setzt alle Felder auf den zuletzt gespeicherten Zustand zurück.</summary>
        private void ResetToSaved() => LoadSettings();

        // ── Upscaling-Zeilen ─────────────────────────────────────────────────

        private void OnUpscalingChanged(int index)
        {
            // Row states update even during loads; only the preset and dirty handling depend on
            // suppression.
            ApplyUpscalingRowStates(index);
            // An upscaling change counts as a graphics-field edit, so it switches the preset to
            // custom.
            if (!_suppressDirty) OnFieldChanged();
        }

        // ── Fenstermodus → Auflösung ─────────────────────────────────────────

        private void OnWindowModeChanged(int index)
        {
            // The row is usable only in windowed mode. For example, index 0 with the default
            // windowedModeIndex of 2 dims it.
            SetRowEnabled(rowResolution, index == windowedModeIndex);
            if (!_suppressDirty) SetDirty();
        }

        private void ApplyUpscalingRowStates(int index)
        {
            // With the default indices, 0 enables the anti-aliasing and render-scale rows, 1
            // enables only the DLSS row, and 2 only the FSR row. An index matching none of them
            // dims all four.
            bool isTSR  = index == upscalingIndexTSR;
            bool isDLSS = index == upscalingIndexDLSS;
            bool isFSR  = index == upscalingIndexFSR;

            SetRowEnabled(rowAntiAliasing,         isTSR);
            SetRowEnabled(rowRenderScale,          isTSR);
            SetRowEnabled(rowDlssSuperResolution,  isDLSS);
            SetRowEnabled(rowAmdFsr,               isFSR);
        }

        private void SetRowEnabled(GameObject row, bool enabled)
        {
            if (row == null) return;
            // The CanvasGroup is added on first use and stays on the row afterwards.
            var cg = row.GetComponent<CanvasGroup>();
            if (cg == null) cg = row.AddComponent<CanvasGroup>();
            cg.interactable  = enabled;
            // Turning off raycast blocking stops clicks from reaching the row's children while it
            // is dimmed.
            cg.blocksRaycasts = enabled;
            cg.alpha         = enabled ? 1f : disabledRowAlpha;
        }

        // ── Post Processing — Live-Anwendung ─────────────────────────────────

        private void ApplyMotionBlur(float sliderValue)
        {
            // TryGet only finds overrides present in the profile; a missing volume or override
            // makes this a no-op.
            if (settingsVolume == null || !settingsVolume.profile.TryGet<MotionBlur>(out var mb)) return;
            // Any value above 0.001 activates the effect. For example, 25 gives intensity 0.25,
            // and values over 100 clamp to 1.
            mb.active              = sliderValue > 0.001f;
            mb.intensity.value     = Mathf.Clamp01(sliderValue / 100f);
        }

        private void ApplyChromaticAberration(bool enabled)
        {
            if (settingsVolume == null || !settingsVolume.profile.TryGet<UnityEngine.Rendering.Universal.ChromaticAberration>(out var ca)) return;
            ca.active = enabled;
        }

        private void ApplyDepthOfField(int index)
        {
            if (settingsVolume == null || !settingsVolume.profile.TryGet<UnityEngine.Rendering.Universal.DepthOfField>(out var dof)) return;
            // Index 0 only deactivates the effect and leaves its parameters untouched.
            dof.active = index > 0;
            if (index == 0) return;

            // 1 gives a Gaussian with radius 0.5 from 15 to 30, 2 gives radius 1 from 10 to 25,
            // and 3 or higher gives a fixed Bokeh setup.
            if (index <= 2)
            {
                dof.mode.value          = DepthOfFieldMode.Gaussian;
                dof.gaussianMaxRadius.value = index == 1 ? 0.5f : 1f;
                dof.gaussianStart.value     = index == 1 ? 15f  : 10f;
                dof.gaussianEnd.value       = index == 1 ? 30f  : 25f;
            }
            else
            {
                dof.mode.value       = DepthOfFieldMode.Bokeh;
                dof.focalLength.value = 50f;
                dof.aperture.value    = 5.6f;
                dof.bladeCount.value  = 5;
            }
        }

        private void ApplyGamma(float sliderValue)
        {
            // 0 maps to −2 EV, 50 to 0 EV and 100 to +2 EV.
            float ev = Mathf.Lerp(-2f, 2f, sliderValue / 100f);
            if (settingsVolume == null || !settingsVolume.profile.TryGet<ColorAdjustments>(out var ca)) return;
            ca.postExposure.value = ev;
        }

        private static void ApplyFov(float fov)
        {
            // Camera.main needs a camera tagged MainCamera; without one nothing happens.
            if (Camera.main != null) Camera.main.fieldOfView = fov;
        }

        // ── Hilfsmethoden ─────────────────────────────────────────────────────

        private static void SetDropdown(TMP_Dropdown dropdown, int index)
        {
            if (dropdown == null) return;
            // Without notify, so no listener runs. For example, index 7 with four options becomes
            // 3, and −1 becomes 0.
            dropdown.SetValueWithoutNotify(Mathf.Clamp(index, 0, dropdown.options.Count - 1));
        }

        private void SetDirty()
        {
            // Notifies only on the clean-to-dirty transition.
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

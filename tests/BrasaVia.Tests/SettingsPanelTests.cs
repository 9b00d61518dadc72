/*
 * Drives each settings panel controller the way a player would use it. Open adds the controller to
 * an inactive root, wires the widgets a scene would hold, subscribes to OnDirtyChanged and only
 * then activates the root, so the panel's own enable handling loads its values. Tests then change
 * widgets, step the engine loop where a locale switch or input needs a frame, call Apply or
 * RestoreDefaults, and check PlayerPrefs, engine state and the recorded dirty notices. Reopen
 * switches the root off and on so the panel reloads what was saved. Rebinding tests build their
 * rows from a small prefab whose children are found by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Settings;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>Settings panels (jobs 3.5-3.14), each built as its scene holds it and opened by activation.</summary>
    public class SettingsPanelTests : EngineTest
    {
        /// <summary>
        /// One root per test that carries the panel and all its widgets. Open, Add and Reopen all
        /// work on it, so activating or deactivating it opens or closes the whole panel at once.
        /// </summary>
        private readonly GameObject _root;
        /// <summary>
        /// Every OnDirtyChanged value in the order raised. Tests compare the whole list, so a
        /// missing or repeated notice fails them; for example, an edit followed by Apply gives true
        /// then false.
        /// </summary>
        private readonly List<bool> _dirty = new List<bool>();

        public SettingsPanelTests()
        {
            _root = new GameObject("Panel");
            // Stays inactive until Open has wired the panel, so the panel cannot run its enable
            // logic while widget fields are still unset.
            _root.SetActive(false);
        }

        // ── 3.5 Combined panel ───────────────────────────────────────────────
        [Fact]
        public void CombinedPanel_SwitchesLocaleLive_SetsMixerDb_SavesOnApply_LoadsOnReopen()
        {
            var mixer = new AudioMixer();
            var p = OpenCombined(mixer);
            // With nothing saved, opening writes defaults to the mixer: master 0 dB, which is
            // 20·log10(1), and music 20·log10(0.7) ≈ -3.1 dB, the level for a slider value of 70.
            Assert.Equal((0f, 20f * Mathf.Log10(0.7f)), (Db(mixer, "MasterVolume"), Db(mixer, "MusicVolume")));

            p.languageDropdown.value = 1;
            // The locale switch lands on the next frame, so the check needs this step first.
            EngineLoop.Step();
            Assert.Equal("en", LocalizationSettings.SelectedLocale.Identifier.Code);
            p.backgroundMusicSlider.SetValue(10f);
            p.muteToggle.SetValue(true);
            p.generalVolumeSlider.SetValue(50f);   // muted stays muted
            // Music 10 gives 20·log10(0.1) = -20 dB. Mute forces master to -80 dB, and setting
            // general volume to 50 afterwards must not lift it.
            Assert.Equal((-80f, -20f), (Db(mixer, "MasterVolume"), Db(mixer, "MusicVolume")));
            p.windowedModeToggle.SetValue(true);

            p.Apply();
            Assert.Equal((1, 50f, 10f, 1), (PlayerPrefs.GetInt("settings_language"), PlayerPrefs.GetFloat("settings_generalVol"),
                                            PlayerPrefs.GetFloat("settings_bgMusicVol"), PlayerPrefs.GetInt("settings_mute")));
            // One dirty notice from the first edit and one clean notice from Apply. The later
            // edits made while already dirty add none.
            Assert.Equal(new[] { true, false }, _dirty);
            SettingsApplicator.ApplyGraphics();    // as the next boot does
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);

            // Moves the mixer away from the saved state, so the reopen has to apply the saved mute
            // again (-80 dB) instead of finding it still in place.
            mixer.SetFloat("MasterVolume", 0f);
            Reopen();
            // Reopen reloads every control from PlayerPrefs: dropdown index 1, music 10, mute on
            // and windowed on.
            Assert.Equal((1, 10f, true, -80f, true), (p.languageDropdown.value, p.backgroundMusicSlider.GetValue(), p.muteToggle.value, Db(mixer, "MasterVolume"), p.windowedModeToggle.value));
        }

        [Fact]
        public void CombinedPanel_RestoreDefaults_ShowsDefaultsAndSavedLocale_WithoutSaving()
        {
            var mixer = new AudioMixer();
            var p = OpenCombined(mixer);
            p.languageDropdown.value = 1;
            p.backgroundMusicSlider.SetValue(10f);
            p.muteToggle.SetValue(true);
            EngineLoop.Step();

            // RestoreDefaults runs after the live edits and a frame, so it has to undo a locale
            // that was already switched.
            p.RestoreDefaults();
            EngineLoop.Step();
            Assert.Equal((0, 70f, false), (p.languageDropdown.value, p.backgroundMusicSlider.GetValue(), p.muteToggle.value));
            Assert.Equal((0f, 20f * Mathf.Log10(0.7f)), (Db(mixer, "MasterVolume"), Db(mixer, "MusicVolume")));
            // The dropdown shows index 0 (Deutsch) and the live locale goes back to de, the state
            // with nothing saved.
            Assert.Equal("de", LocalizationSettings.SelectedLocale.Identifier.Code);
            // Restoring only shows the defaults: the panel turns clean, yet no settings key is
            // written.
            Assert.Equal((false, false), (p.HasUnsavedChanges, PlayerPrefs.HasKey("settings_bgMusicVol")));
            // The edits mark the panel dirty once, and RestoreDefaults clears it without any save.
            Assert.Equal(new[] { true, false }, _dirty);
        }

        // ── 3.6 General ──────────────────────────────────────────────────────
        [Fact]
        public void GeneralPanel_SwitchesLocaleLive_SavesOnApply_RestoreReappliesSavedLanguageAndTutorial()
        {
            var p = Open<GeneralPanelController>(p =>
            {
                p.languageDropdown = Dropdown("Language", "Deutsch", "English");
                p.tutorialToggle = Add<ToggleButtonPair>("Tutorial");
            });
            p.languageDropdown.value = 1;
            p.tutorialToggle.SetValue(true);
            EngineLoop.Step();
            // Changing the language dropdown switches the locale live after one frame, and the
            // tutorial toggle makes the panel dirty.
            Assert.Equal(("en", true), (LocalizationSettings.SelectedLocale.Identifier.Code, p.HasUnsavedChanges));
            p.Apply();
            Assert.Equal((1, 1), (PlayerPrefs.GetInt("settings_language"), PlayerPrefs.GetInt("settings_tutorial")));

            p.languageDropdown.value = 0;
            EngineLoop.Step();
            Assert.Equal("de", LocalizationSettings.SelectedLocale.Identifier.Code);
            // Restore returns to what Apply saved (language 1, tutorial 1), not to built-in
            // defaults. That is why the locale comes back to en although the dropdown had just
            // switched it to de.
            p.RestoreDefaults();
            EngineLoop.Step();
            Assert.Equal(("en", 1, true), (LocalizationSettings.SelectedLocale.Identifier.Code, p.languageDropdown.value, p.tutorialToggle.value));
            // Four notices: dirty after the edits, clean after Apply, dirty after the dropdown
            // change, clean after RestoreDefaults.
            Assert.Equal(new[] { true, false, true, false }, _dirty);
        }

        // ── 3.7 Graphics: presets, display, quality, frame rate ──────────────
        [Fact]
        public void GraphicsPanel_AppliedPresetAndDisplay_ShowOnReopen_AndBootAppliesThem()
        {
            var p = OpenGraphics();
            // The test gives the preset dropdown no options, so the panel fills it from the four
            // preset assets and adds the custom entry at the end.
            Assert.Equal(new[] { "Niedrig", "Mittel", "Hoch", "Ultra", "Benutzerdefiniert" }, p.presetDropdown.options.Select(o => o.text));
            p.presetDropdown.value = 2;   // Hoch
            // Index 2 applies that preset's fields at once. Vsync is on because its index is above
            // 1, and the AA and fps dropdowns both take index 2. The panel is dirty before any
            // Apply.
            Assert.Equal((true, 2, 2, true), (p.vsyncToggle.value, p.antiAliasingDropdown.value, p.frameRateLimitDropdown.value, p.HasUnsavedChanges));
            // Steps the resolution back one mode; Apply below turns the choice into 1600 × 900.
            p.screenResolutionStepper.Previous();
            p.windowedModeDropdown.value = 2;   // Fenster

            p.Apply();
            // Expected engine state for preset Hoch: quality level 3, vSyncCount 1, fps index 2
            // giving 120, plus the chosen 1600 × 900 windowed display.
            void AssertEngine() => Assert.Equal((3, 1, 120, 1600, 900, FullScreenMode.Windowed),
                (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, Application.targetFrameRate, Screen.width, Screen.height, Screen.fullScreenMode));
            AssertEngine();

            Reopen();
            // After reopening, the caption shows the saved preset name, the stepper text uses the
            // × separator, and the mode dropdown keeps Fenster.
            Assert.Equal(("Hoch", "1600 × 900", 2), (p.presetDropdown.captionText.text, p.screenResolutionStepper.valueText.text, p.windowedModeDropdown.value));

            Screen.SetResolution(1920, 1080, FullScreenMode.FullScreenWindow);
            QualitySettings.SetQualityLevel(0);
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            // Engine state is reset to other values first, so only ApplyGraphics reading the saved
            // settings can bring back the asserted values, as a later boot would.
            SettingsApplicator.ApplyGraphics();
            AssertEngine();
        }

        [Fact]
        public void GraphicsPanel_EditAfterPreset_IsCustom_AndLeavesQualityLevel()
        {
            var p = OpenGraphics();
            p.presetDropdown.value = 0;
            // Any manual edit after picking a preset turns the caption into the custom entry.
            p.antiAliasingDropdown.value = 3;
            Assert.Equal("Benutzerdefiniert", p.presetDropdown.captionText.text);
            p.Apply();
            // Custom is stored as a flag, and the quality level stays 2 instead of taking
            // Niedrig's level 1, the way Apply sets an unedited preset's level in the previous
            // test.
            Assert.Equal((1, 2), (PlayerPrefs.GetInt("settings_presetIsCustom"), QualitySettings.GetQualityLevel()));
            Reopen();
            // Reopen brings back both the custom caption and the edited AA index, instead of
            // working them out again from preset 0.
            Assert.Equal(("Benutzerdefiniert", 3), (p.presetDropdown.captionText.text, p.antiAliasingDropdown.value));
        }

        // ── 3.8 Graphics: live post-processing and FOV ───────────────────────
        [Fact]
        public void GraphicsPanel_PostProcessingAndFov_ApplyLiveToVolSettingsAndMainCamera()
        {
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var blur = profile.Add<MotionBlur>();
            var chroma = profile.Add<ChromaticAberration>();
            var dof = profile.Add<DepthOfField>();
            var color = profile.Add<ColorAdjustments>();
            // Chromatic aberration starts off in the profile. The 1 saved below has to turn it on
            // once the panel is open and a frame has passed.
            chroma.active = false;
            PlayerPrefs.SetInt("settings_chromaticAberration", 1);   // saved before: applied on the first open too
            // Nothing hands the volume or the camera to the panel, so both are placed in the scene
            // under these names and the MainCamera tag before it opens.
            Make<Volume>("Vol_Settings").sharedProfile = profile;
            var cam = Make<Camera>("Main Camera");
            cam.tag = "MainCamera";

            var p = Open<GraphicsPanelController>(p =>
            {
                p.motionBlurSlider = Slider("MotionBlur");
                p.chromaticAberrationToggle = Add<ToggleButtonPair>("Chromatic");
                p.depthOfFieldDropdown = Dropdown("DoF", "Aus", "Niedrig", "Mittel", "Hoch");
                p.gammaSlider = Slider("Gamma");
                p.fieldOfViewSlider = Slider("Fov", 60f, 120f);
            });
            // With no saved FOV, opening sets the camera to 90, inside the slider's 60–120 range.
            Assert.Equal(90f, cam.fieldOfView);
            EngineLoop.Step();
            Assert.True(chroma.active);

            p.motionBlurSlider.SetValue(50f);
            p.chromaticAberrationToggle.SetValue(true);
            p.depthOfFieldDropdown.value = 3;
            p.gammaSlider.SetValue(75f);
            p.fieldOfViewSlider.SetValue(110f);
            // Traced mapping: blur 50 gives intensity 0.5, DoF index 3 gives Bokeh mode, gamma 75
            // gives post exposure 1, and FOV 110 goes straight to the camera. All of this holds
            // before Apply, so the effects are live.
            Assert.Equal((true, 0.5f, true, true, DepthOfFieldMode.Bokeh, 1f, 110f),
                (blur.active, blur.intensity.value, chroma.active, dof.active, dof.mode.value, color.postExposure.value, cam.fieldOfView));

            p.Apply();
            Assert.Equal((50f, 1, 3, 75f, 110f), (PlayerPrefs.GetFloat("settings_motionBlur"), PlayerPrefs.GetInt("settings_chromaticAberration"),
                PlayerPrefs.GetInt("settings_depthOfField"), PlayerPrefs.GetFloat("settings_gamma"), PlayerPrefs.GetFloat("settings_fov")));
            cam.fieldOfView = 60f;
            Reopen();
            // The camera was set back to 60 first, so the 110 seen after reopening can only come
            // from the saved settings_fov.
            Assert.Equal(110f, cam.fieldOfView);
        }

        // ── 3.9 Video ────────────────────────────────────────────────────────
        [Fact]
        public void VideoPanel_ApplySetsScreenVsyncFps_AndRestoreReloadsSaved()
        {
            var p = Open<VideoPanelController>(p =>
            {
                p.screenResolutionStepper = Resolutions();
                p.windowedModeDropdown = Dropdown("Mode", "Vollbild", "Vollbild im Fenster", "Fenster");
                p.brightnessSlider = Slider("Brightness");
                p.vsyncToggle = Add<ToggleButtonPair>("VSync");
                p.targetFpsStepper = Add<QualityStepper>("Fps");
                // Four labels in the same order as ApplyTargetFps indices 0–3. Default index 1 is
                // the 60 fps entry, so the Next call below selects index 2, "120 fps".
                p.targetFpsStepper.values = new List<string> { "30 fps", "60 fps", "120 fps", "Unbegrenzt" };
                p.targetFpsStepper.defaultIndex = 1;
                p.targetFpsStepper.valueText = p.targetFpsStepper.gameObject.AddComponent<TextMeshProUGUI>();
            });
            // Previous from the current mode selects 1600 × 900, and mode index 1 is "Vollbild im
            // Fenster".
            p.screenResolutionStepper.Previous();
            p.windowedModeDropdown.value = 1;
            p.brightnessSlider.SetValue(80f);
            p.vsyncToggle.SetValue(true);
            p.targetFpsStepper.Next();

            p.Apply();
            // Mode index 1 maps to FullScreenWindow, the vsync toggle to vSyncCount 1, and fps
            // index 2 to a target of 120.
            Assert.Equal((1600, 900, FullScreenMode.FullScreenWindow, 1, 120),
                (Screen.width, Screen.height, Screen.fullScreenMode, QualitySettings.vSyncCount, Application.targetFrameRate));
            // Resolution is saved as separate width and height keys, and the fps choice as its
            // stepper index rather than the frame rate.
            Assert.Equal((1600, 900, 1, 80f, 1, 2), (PlayerPrefs.GetInt("settings_resW"), PlayerPrefs.GetInt("settings_resH"),
                PlayerPrefs.GetInt("settings_windowedMode"), PlayerPrefs.GetFloat("settings_brightness"),
                PlayerPrefs.GetInt("settings_verticalSync"), PlayerPrefs.GetInt("settings_targetFpsIndex")));

            p.screenResolutionStepper.Next();
            p.windowedModeDropdown.value = 2;
            p.vsyncToggle.SetValue(false);
            p.targetFpsStepper.Next();
            // For this panel, RestoreDefaults reloads the last Apply, so every control goes back
            // to the saved state and the panel reports clean.
            p.RestoreDefaults();
            Assert.Equal(("1600 × 900", 1, true, "120 fps", false), (p.screenResolutionStepper.valueText.text, p.windowedModeDropdown.value,
                p.vsyncToggle.value, p.targetFpsStepper.valueText.text, p.HasUnsavedChanges));
        }

        // ── 3.10 Sound ───────────────────────────────────────────────────────
        [Fact]
        public void SoundPanel_SetsListenerVolumeAtOnce_SavesOnApply_RestoreReloadsSaved()
        {
            var p = Open<SoundPanelController>(p =>
            {
                p.muteToggle = Add<ToggleButtonPair>("Mute");
                p.generalVolumeSlider = Slider("General");
                p.backgroundMusicSlider = Slider("Music");
            });
            p.generalVolumeSlider.SetValue(40f);
            // Volume 40 of 100 reaches AudioListener.volume as 0.4 at once, without Apply; the
            // check allows four decimal places.
            Assert.Equal(0.4f, AudioListener.volume, 4);
            p.backgroundMusicSlider.SetValue(20f);
            p.Apply();
            Assert.Equal((0, 40f, 20f), (PlayerPrefs.GetInt("settings_mute"), PlayerPrefs.GetFloat("settings_generalVol"), PlayerPrefs.GetFloat("settings_bgMusicVol")));

            p.muteToggle.SetValue(true);
            // Mute sets the listener volume to zero while the settings still hold 40.
            Assert.Equal(0f, AudioListener.volume);
            p.RestoreDefaults();
            // Restore reloads mute off and puts back 0.4 from the saved 40.
            Assert.Equal((false, 0.4f), (p.muteToggle.value, AudioListener.volume));
            // Dirty after the edits, clean after Apply, dirty after mute, clean after restore.
            Assert.Equal(new[] { true, false, true, false }, _dirty);
        }

        // ── 3.11 Interface ───────────────────────────────────────────────────
        [Fact]
        public void InterfacePanel_SavesHudOptionsOnApply_RestoreReloadsSaved()
        {
            var p = Open<InterfacePanelController>(p =>
            {
                p.damageNumbersToggle = Add<ToggleButtonPair>("DamageNumbers");
                p.healthBarsToggle = Add<ToggleButtonPair>("HealthBars");
                p.minimapToggle = Add<ToggleButtonPair>("Minimap");
                p.hudScaleSlider = Slider("HudScale", 50f, 150f);
            });
            p.minimapToggle.SetValue(false);
            p.hudScaleSlider.SetValue(120f);
            p.Apply();
            // Toggles that were never touched are still saved as 1, so their default of on is
            // written too.
            Assert.Equal((1, 1, 0, 120f), (PlayerPrefs.GetInt("settings_damageNumbers"), PlayerPrefs.GetInt("settings_healthBars"),
                PlayerPrefs.GetInt("settings_minimap"), PlayerPrefs.GetFloat("settings_hudScale")));

            p.damageNumbersToggle.SetValue(false);
            p.RestoreDefaults();
            // Restore brings back the saved values, not defaults: damage numbers on again, minimap
            // still off, HUD scale 120.
            Assert.Equal((true, false, 120f), (p.damageNumbersToggle.value, p.minimapToggle.value, p.hudScaleSlider.GetValue()));
            Assert.Equal(new[] { true, false, true, false }, _dirty);
        }

        // ── 3.12 Gameplay ────────────────────────────────────────────────────
        [Fact]
        public void GameplayPanel_SavesOnApply_RestoreReloadsSaved()
        {
            var p = Open<GameplayPanelController>(p =>
            {
                p.mouseSensitivitySlider = Slider("Sensitivity", 0.1f, 3f);
                // Whole-number mode is switched off so that a fractional sensitivity such as 2.5
                // survives instead of being rounded.
                p.mouseSensitivitySlider.wholeNumbers = false;
                p.autoTargetToggle = Add<ToggleButtonPair>("AutoTarget");
                p.cameraShakeToggle = Add<ToggleButtonPair>("CameraShake");
            });
            p.mouseSensitivitySlider.SetValue(2.5f);
            p.cameraShakeToggle.SetValue(false);
            p.Apply();
            Assert.Equal((2.5f, 1, 0), (PlayerPrefs.GetFloat("settings_mouseSensitivity"), PlayerPrefs.GetInt("settings_autoTarget"), PlayerPrefs.GetInt("settings_cameraShake")));

            p.mouseSensitivitySlider.SetValue(0.5f);
            p.autoTargetToggle.SetValue(false);
            p.RestoreDefaults();
            // The saved 2.5 and auto-target on replace the unsaved 0.5 and off, and camera shake
            // stays at its saved off.
            Assert.Equal((2.5f, true, false), (p.mouseSensitivitySlider.GetValue(), p.autoTargetToggle.value, p.cameraShakeToggle.value));
            Assert.Equal(new[] { true, false, true, false }, _dirty);
        }

        // ── 3.13 Keyboard rebinding ──────────────────────────────────────────
        [Fact]
        public void KeybindsPanel_ListsPlayerBindings_RebindsResetsSavesAndRestores()
        {
            var p = OpenKeybinds();
            var list = p.keybindListContainer;
            // Only the Player map is listed, one row per binding. Fire has two rows, the composite
            // Move shows its Up part's key W, and the UI map's Submit has no row.
            Assert.Equal(new[] { "Fire: Space", "Fire: Button South", "Move: W" }, Rows(list));

            Click(list.GetChild(0), "RebindButton");
            // Clicking Rebind opens the overlay, and the prompt names the action being rebound.
            Assert.Equal((true, "Taste drücken für: Fire"), (p.rebindOverlay.activeSelf, p.rebindPromptText.text));
            Keyboard.current.fKey.Press();
            // A frame has to pass for the key press to complete the interactive rebind, which
            // closes the overlay and relabels the row.
            EngineLoop.Step();
            Assert.Equal((false, "F"), (p.rebindOverlay.activeSelf, Label(list.GetChild(0))));
            p.Apply();
            // Apply stores all binding overrides as one string under settings_keybinds, and that
            // string contains the new path.
            Assert.Contains("<Keyboard>/f", PlayerPrefs.GetString("settings_keybinds"));

            Click(list.GetChild(0), "ResetButton");
            // Reset puts Space back on the row at once, without saving.
            Assert.Equal("Space", Label(list.GetChild(0)));
            Reopen();
            EngineLoop.Step();
            // Reopening reloads the saved override, so the row shows F again and the unsaved reset
            // is dropped.
            Assert.Equal("F", Label(list.GetChild(0)));

            p.RestoreDefaults();
            EngineLoop.Step();
            // RestoreDefaults shows Space and also deletes the saved key.
            Assert.Equal(("Space", false), (Label(list.GetChild(0)), PlayerPrefs.HasKey("settings_keybinds")));
            // Rebinding and reset make the panel dirty, and Apply and reopen make it clean, with
            // no extra notices.
            Assert.Equal(new[] { true, false, true, false }, _dirty);
        }

        [Fact]
        public void KeybindsPanel_EscCancelsRebinding()
        {
            var p = OpenKeybinds();
            var list = p.keybindListContainer;
            Click(list.GetChild(0), "RebindButton");
            Keyboard.current.escapeKey.Press();
            EngineLoop.Step();
            // Escape closes the overlay, keeps Space and leaves the panel clean, so nothing about
            // a cancelled rebind counts as a change.
            Assert.Equal((false, "Space", false), (p.rebindOverlay.activeSelf, Label(list.GetChild(0)), p.HasUnsavedChanges));
        }

        // ── 3.14 Gamepad rebinding and vibration ─────────────────────────────
        [Fact]
        public void ControllerPanel_RebindsGamepadOnly_StartCancels_SavesVibration_RestoreResetsAll()
        {
            var pad = InputSystem.AddDevice<Gamepad>();
            var p = Open<ControllerPanelController>(p =>
            {
                (p.inputActions, p.controllerListContainer, p.keybindRowPrefab, p.rebindOverlay, p.rebindPromptText) = RebindParts();
                p.vibrationToggle = Add<ToggleButtonPair>("Vibration");
            });
            var row = p.controllerListContainer.GetChild(0);
            // Only gamepad bindings are listed, so Fire shows just Button South and Move, which
            // has no gamepad binding, has no row.
            Assert.Equal(new[] { "Fire: Button South" }, Rows(p.controllerListContainer));
            // With nothing saved, vibration starts on.
            Assert.True(p.vibrationToggle.value);

            Click(row, "RebindButton");
            Assert.Equal("Taste / Stick drücken für: Fire", p.rebindPromptText.text);
            Keyboard.current.fKey.Press();
            Mouse.current.leftButton.Press();
            EngineLoop.Step();
            // Keyboard and mouse presses are ignored during a gamepad rebind, so the overlay stays
            // open.
            Assert.True(p.rebindOverlay.activeSelf);
            pad.buttonNorth.Press();
            EngineLoop.Step();
            // The first gamepad button pressed becomes the new binding and closes the overlay.
            Assert.Equal((false, "Button North"), (p.rebindOverlay.activeSelf, Label(row)));
            Click(row, "RebindButton");
            pad.startButton.Press();
            EngineLoop.Step();
            // Start cancels the rebind: the overlay closes and Button North is kept instead of
            // becoming Start.
            Assert.Equal((false, "Button North"), (p.rebindOverlay.activeSelf, Label(row)));

            p.vibrationToggle.SetValue(false);
            p.Apply();
            Assert.Contains("<Gamepad>/buttonNorth", PlayerPrefs.GetString("settings_controller_binds"));
            // GetInt falls back to 1 here, so reading 0 proves the save wrote vibration off.
            Assert.Equal(0, PlayerPrefs.GetInt("settings_vibration", 1));

            p.RestoreDefaults();
            EngineLoop.Step();
            // RestoreDefaults puts Button South back, turns vibration on and deletes the saved
            // controller bindings.
            Assert.Equal(("Button South", true, false), (Label(p.controllerListContainer.GetChild(0)), p.vibrationToggle.value, PlayerPrefs.HasKey("settings_controller_binds")));
        }

        // ── The scene's part ─────────────────────────────────────────────────
        private T Open<T>(Action<T> wire) where T : MonoBehaviour, ISettingsPanel
        {
            // The root is still inactive, so the panel's enable handling waits until the
            // activation below, after wiring.
            var panel = _root.AddComponent<T>();
            wire(panel);
            // Subscribed before activation, so notices raised while the panel opens are recorded
            // as well.
            panel.OnDirtyChanged += _dirty.Add;
            _root.SetActive(true);
            return panel;
        }

        /// <summary>
        /// Switching off and on again runs the panel's disable and enable handling, which is how
        /// saved values get reloaded in these tests.
        /// </summary>
        private void Reopen()
        {
            _root.SetActive(false);
            _root.SetActive(true);
        }

        private T Add<T>(string name) where T : Component => Child<T>(_root, name);

        private SliderWithValue Slider(string name, float min = 0f, float max = 100f)
        {
            // Wraps a plain Slider in SliderWithValue with the given range. The default 0–100 fits
            // the percentage-style values these panels store.
            var slider = Add<Slider>(name);
            var widget = slider.gameObject.AddComponent<SliderWithValue>();
            (widget.slider, widget.minValue, widget.maxValue) = (slider, min, max);
            return widget;
        }

        private TMP_Dropdown Dropdown(string name, params string[] options)
        {
            var dropdown = Add<TMP_Dropdown>(name);
            // A caption text lets tests read the shown choice, such as the preset caption after
            // reopening.
            dropdown.captionText = dropdown.gameObject.AddComponent<TextMeshProUGUI>();
            dropdown.AddOptions(options.ToList());
            return dropdown;
        }

        private ResolutionStepper Resolutions()
        {
            var stepper = Add<ResolutionStepper>("Resolution");
            stepper.valueText = stepper.gameObject.AddComponent<TextMeshProUGUI>();
            return stepper;
        }

        /// <summary>
        /// Gives NaN when the mixer has no value for the parameter. NaN equals no number, so an
        /// unset parameter fails the tuple comparison.
        /// </summary>
        private static float Db(AudioMixer mixer, string parameter) => mixer.GetFloat(parameter, out float db) ? db : float.NaN;

        private SettingsPanelController OpenCombined(AudioMixer mixer) => Open<SettingsPanelController>(p =>
        {
            p.languageDropdown = Dropdown("Language", "Deutsch", "English");
            p.generalVolumeSlider = Slider("General");
            p.backgroundMusicSlider = Slider("Music");
            p.muteToggle = Add<ToggleButtonPair>("Mute");
            p.windowedModeToggle = Add<ToggleButtonPair>("Windowed");
            p.audioMixer = mixer;
        });

        private GraphicsPanelController OpenGraphics() => Open<GraphicsPanelController>(p =>
        {
            // Quality levels 1, 2, 3 and 5 differ from the preset indices, so the assertions can
            // tell a quality level apart from an AA or fps index.
            p.presets = new[] { Preset("Niedrig", 1, 0), Preset("Mittel", 2, 1), Preset("Hoch", 3, 2), Preset("Ultra", 5, 3) };
            p.presetDropdown = Dropdown("Preset");
            p.vsyncToggle = Add<ToggleButtonPair>("VSync");
            p.antiAliasingDropdown = Dropdown("AA", "Low", "Medium", "High", "Ultra");
            p.frameRateLimitDropdown = Dropdown("Fps", "30 fps", "60 fps", "120 fps", "Unbegrenzt");
            p.windowedModeDropdown = Dropdown("Mode", "Vollbild", "Vollbild im Fenster", "Fenster");
            p.screenResolutionStepper = Resolutions();
        });

        private static GraphicsPreset Preset(string name, int qualityLevel, int index)
        {
            // Uses the index for both the AA and the fps choice, and turns vsync on only above
            // index 1 (Hoch and Ultra).
            var preset = ScriptableObject.CreateInstance<GraphicsPreset>();
            (preset.presetName, preset.unityQualityLevel, preset.antiAliasingIndex, preset.targetFpsIndex, preset.vsync) = (name, qualityLevel, index, index, index > 1);
            return preset;
        }

        // ── Rebinding rows ───────────────────────────────────────────────────
        private static InputActionAsset Actions()
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            var player = asset.AddActionMap("Player");
            // Fire gets one keyboard and one gamepad binding, so each rebinding panel has its own
            // device's row to show.
            player.AddAction("Fire", binding: "<Keyboard>/space").AddBinding("<Gamepad>/buttonSouth");
            // A composite with a single Up part; the keybind list shows it as "Move: W".
            player.AddAction("Move").AddCompositeBinding("2DVector").With("Up", "<Keyboard>/w");
            // A second map whose binding neither rebinding panel lists.
            asset.AddActionMap("UI").AddAction("Submit", binding: "<Gamepad>/buttonEast");
            return asset;
        }

        /// <summary>
        /// Both rebinding panels take the same five parts, built fresh for each open.
        /// </summary>
        private KeybindsPanelController OpenKeybinds() => Open<KeybindsPanelController>(p =>
            (p.inputActions, p.keybindListContainer, p.keybindRowPrefab, p.rebindOverlay, p.rebindPromptText) = RebindParts());

        private (InputActionAsset, Transform, GameObject, GameObject, TMP_Text) RebindParts()
        {
            // The overlay starts hidden; tests read activeSelf to see whether a rebind is in
            // progress.
            var overlay = Add<Transform>("Overlay").gameObject;
            overlay.SetActive(false);
            return (Actions(), Add<Transform>("List"), RowPrefab(), overlay, Add<TextMeshProUGUI>("Prompt"));
        }

        private static GameObject RowPrefab()
        {
            var row = EngineLoop.CreatePrefab("KeybindRow");
            foreach (var (name, type) in new[] { ("ActionLabel", typeof(TextMeshProUGUI)), ("BindingLabel", typeof(TextMeshProUGUI)),
                                                 ("RebindButton", typeof(Button)), ("ResetButton", typeof(Button)) })
                new GameObject(name, type).transform.SetParent(row.transform, false);
            return row;
        }

        private static string[] Rows(Transform list)
            => list.Cast<Transform>().Select(r => r.Find("ActionLabel").GetComponent<TMP_Text>().text + ": " + Label(r)).ToArray();

        private static string Label(Transform row) => row.Find("BindingLabel").GetComponent<TMP_Text>().text;

        /// <summary>
        /// Calls the button's listeners directly, with no pointer event or event system.
        /// </summary>
        private static void Click(Transform row, string button) => row.Find(button).GetComponent<Button>().onClick.Invoke();
    }
}

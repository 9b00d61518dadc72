/*
 * Reads graphics and audio settings saved under settings_ keys in PlayerPrefs and pushes them into
 * Unity's quality, frame-rate, screen and AudioListener settings. ApplyAll runs both halves; the
 * remaining getters only convert stored values for callers.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Liest gespeicherte Settings und wendet sie programmatisch an.
    /// Aufrufen beim Szenenstart oder nach Änderungen im Settings Panel.
    /// </summary>
    public static class SettingsApplicator
    {
        /// <summary>
        /// Verfügbare Zielframeraten, indiziert über settings_targetFpsIndex.
        /// </summary>
        public static readonly int[] FpsOptions = { 30, 60, 120, -1 }; // -1 = unbegrenzt

        // ----------------------------------------------------------------
        // Öffentliche API
        // ----------------------------------------------------------------

        /// <summary>Alle Settings anwenden — einfach beim Spielstart aufrufen.</summary>
        public static void ApplyAll()
        {
            ApplyGraphics();
            ApplyAudio();
        }

        /// <summary>Nur Grafik-Einstellungen anwenden.</summary>
        public static void ApplyGraphics()
        {
            // Every read has a default, so a first launch applies quality level 2, vsync off, 60
            // fps, exclusive fullscreen and the monitor's current resolution.
            int presetIndex  = PlayerPrefs.GetInt("settings_qualityPreset",  2);
            bool vsync       = PlayerPrefs.GetInt("settings_verticalSync",    0) == 1;
            int fpsIndex     = PlayerPrefs.GetInt("settings_targetFpsIndex",  1); // Default: 60fps
            int windowMode   = PlayerPrefs.GetInt("settings_windowedMode",    0); // 0 = Exklusiv, 1 = Randlos, 2 = Fenster
            int resW         = PlayerPrefs.GetInt("settings_resW", Screen.currentResolution.width);
            int resH         = PlayerPrefs.GetInt("settings_resH", Screen.currentResolution.height);

            // applyExpensiveChanges makes changes such as anti-aliasing take effect immediately
            // instead of being deferred.
            QualitySettings.SetQualityLevel(presetIndex, applyExpensiveChanges: true);
            QualitySettings.vSyncCount = vsync ? 1 : 0;
            ApplyTargetFps(fpsIndex);

            // Mode 2 maps to a window, 1 to borderless fullscreen, and anything else, including an
            // unexpected 3, to exclusive fullscreen.
            Screen.SetResolution(resW, resH, windowMode == 2 ? FullScreenMode.Windowed
                : windowMode == 1 ? FullScreenMode.FullScreenWindow : FullScreenMode.ExclusiveFullScreen);
        }

        /// <summary>Nur Audio-Einstellungen anwenden.</summary>
        public static void ApplyAudio()
        {
            bool mute     = PlayerPrefs.GetInt("settings_mute", 0) == 1;
            // Volume is saved as a percentage, so 55 becomes 0.55; values above 100 are clamped to
            // 1 and mute forces 0 regardless.
            float masterVol = PlayerPrefs.GetFloat("settings_generalVol", 100f) / 100f;
            AudioListener.volume = mute ? 0f : Mathf.Clamp01(masterVol);
        }

        /// <summary>Framerate-Limit anwenden.</summary>
        public static void ApplyTargetFps(int index)
        {
            // An out-of-range index is ignored and the previous limit stays; index 3 gives -1,
            // Unity's platform default.
            if (index >= 0 && index < FpsOptions.Length)
                Application.targetFrameRate = FpsOptions[index];
        }

        // ----------------------------------------------------------------
        // Getter für gespeicherte Werte
        // ----------------------------------------------------------------
        public static bool AntiAliasing => PlayerPrefs.GetInt("settings_antiAliasing", 1) == 1;
        public static bool LensFlares   => PlayerPrefs.GetInt("settings_lensFlare", 1) == 1;
        public static int  NvidiaReflexMode => PlayerPrefs.GetInt("settings_nvidiaReflex", 0);

        /// <summary>
        /// Percent values are divided by 100 without clamping, e.g. the default 70 gives 0.7.
        /// </summary>
        public static float BgMusicVolume => PlayerPrefs.GetFloat("settings_bgMusicVol", 70f) / 100f;
        public static float SfxVolume     => PlayerPrefs.GetFloat("settings_soundsVol", 80f) / 100f;
        public static float DialogVolume  => PlayerPrefs.GetFloat("settings_dialogVol", 80f) / 100f;
        public static float StationVolume => PlayerPrefs.GetFloat("settings_stationVol", 80f) / 100f;
    }
}

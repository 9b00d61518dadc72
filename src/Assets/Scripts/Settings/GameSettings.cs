/*
 * Static wrapper that stores graphics, audio and gameplay preferences in PlayerPrefs under fixed
 * keys, each property returning a default when its key is missing. Setters for quality,
 * fullscreen, vsync and frame rate also push the value into the engine at once, while the others
 * only store it; resolution reaches the screen through ApplyResolution. LoadAndApply re-applies
 * the stored engine values at startup, and Save writes PlayerPrefs to disk.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace BrasaVia.Settings
{
    /// <summary>
    /// Zentrale Einstiegsstelle für alle Game-Settings.
    /// Beim Start LoadAndApply() aufrufen.
    /// </summary>
    public static class GameSettings
    {
        // ----------------------------------------------------------------
        // GRAFIK
        // ----------------------------------------------------------------

        public static int QualityLevel
        {
            get => PlayerPrefs.GetInt("Graphics_Quality", 2);
            set { PlayerPrefs.SetInt("Graphics_Quality", value); QualitySettings.SetQualityLevel(value); }
        }

        public static bool Fullscreen
        {
            // Booleans are stored as ints, 1 for true and 0 for false; a missing key reads as true
            // here.
            get => PlayerPrefs.GetInt("Graphics_Fullscreen", 1) == 1;
            set { PlayerPrefs.SetInt("Graphics_Fullscreen", value ? 1 : 0); Screen.fullScreen = value; }
        }

        public static bool VSync
        {
            get => PlayerPrefs.GetInt("Graphics_VSync", 1) == 1;
            // vSyncCount 1 waits for each vertical blank; while it is non-zero Unity ignores
            // targetFrameRate on most platforms, so TargetFrameRate mainly matters with VSync off.
            set { PlayerPrefs.SetInt("Graphics_VSync", value ? 1 : 0); QualitySettings.vSyncCount = value ? 1 : 0; }
        }

        public static int TargetFrameRate
        {
            get => PlayerPrefs.GetInt("Graphics_FPS", 60);
            // The value goes directly to Application.targetFrameRate, where -1 means the platform
            // default.
            set { PlayerPrefs.SetInt("Graphics_FPS", value); Application.targetFrameRate = value; }
        }

        public static float Brightness
        {
            get => PlayerPrefs.GetFloat("Graphics_Brightness", 1f);
            // Clamped to 0–1 when written, e.g. 1.4 is stored as 1; nothing in this class passes
            // brightness to the engine.
            set => PlayerPrefs.SetFloat("Graphics_Brightness", Mathf.Clamp01(value));
        }

        public static int ResolutionWidth
        {
            // Falls back to the monitor's current resolution when nothing was saved; the setter
            // only stores the value until ApplyResolution runs.
            get => PlayerPrefs.GetInt("Graphics_ResWidth", Screen.currentResolution.width);
            set => PlayerPrefs.SetInt("Graphics_ResWidth", value);
        }

        public static int ResolutionHeight
        {
            get => PlayerPrefs.GetInt("Graphics_ResHeight", Screen.currentResolution.height);
            set => PlayerPrefs.SetInt("Graphics_ResHeight", value);
        }

        /// <summary>Wendet die gespeicherte Auflösung sofort an.</summary>
        public static void ApplyResolution()
            => Screen.SetResolution(ResolutionWidth, ResolutionHeight, Fullscreen);

        // ----------------------------------------------------------------
        // AUDIO (Werte 0.0 – 1.0)
        // ----------------------------------------------------------------

        public static float MasterVolume
        {
            // Volumes are kept in the range 0–1 on write and only stored; this class routes them
            // to no audio source.
            get => PlayerPrefs.GetFloat("Audio_Master", 1f);
            set => PlayerPrefs.SetFloat("Audio_Master", Mathf.Clamp01(value));
        }

        public static float MusicVolume
        {
            // Music starts at 0.7 while the other volumes default to 1.
            get => PlayerPrefs.GetFloat("Audio_Music", 0.7f);
            set => PlayerPrefs.SetFloat("Audio_Music", Mathf.Clamp01(value));
        }

        public static float SFXVolume
        {
            get => PlayerPrefs.GetFloat("Audio_SFX", 1f);
            set => PlayerPrefs.SetFloat("Audio_SFX", Mathf.Clamp01(value));
        }

        public static float VoiceVolume
        {
            get => PlayerPrefs.GetFloat("Audio_Voice", 1f);
            set => PlayerPrefs.SetFloat("Audio_Voice", Mathf.Clamp01(value));
        }

        // ----------------------------------------------------------------
        // GAMEPLAY / STEUERUNG
        // ----------------------------------------------------------------

        /// <summary>Auto-Aiming beim Zielen mit dem Zielkreuz.</summary>
        public static bool AutoTarget
        {
            get => PlayerPrefs.GetInt("Gameplay_AutoTarget", 1) == 1;
            set => PlayerPrefs.SetInt("Gameplay_AutoTarget", value ? 1 : 0);
        }

        /// <summary>Maus-Empfindlichkeit (0.1–3.0).</summary>
        public static float MouseSensitivity
        {
            get => PlayerPrefs.GetFloat("Gameplay_MouseSensitivity", 1f);
            // Clamped to 0.1–3 on write, e.g. 5 becomes 3 and 0 becomes 0.1; the getter returns
            // the stored value as is.
            set => PlayerPrefs.SetFloat("Gameplay_MouseSensitivity", Mathf.Clamp(value, 0.1f, 3f));
        }

        /// <summary>Kamera-Wackeln bei Kollisionen/Schüssen.</summary>
        public static bool CameraShake
        {
            get => PlayerPrefs.GetInt("Gameplay_CameraShake", 1) == 1;
            set => PlayerPrefs.SetInt("Gameplay_CameraShake", value ? 1 : 0);
        }

        public static bool ShowDamageNumbers
        {
            get => PlayerPrefs.GetInt("Gameplay_DamageNumbers", 1) == 1;
            set => PlayerPrefs.SetInt("Gameplay_DamageNumbers", value ? 1 : 0);
        }

        public static bool ShowHealthBars
        {
            get => PlayerPrefs.GetInt("Gameplay_HealthBars", 1) == 1;
            set => PlayerPrefs.SetInt("Gameplay_HealthBars", value ? 1 : 0);
        }

        /// <summary>Y-Achse invertieren (Vertikale Kamerasteuerung).</summary>
        public static bool InvertY
        {
            // Axis inversion defaults to off, unlike the gameplay flags above, which default to
            // on.
            get => PlayerPrefs.GetInt("Controls_InvertY", 0) == 1;
            set => PlayerPrefs.SetInt("Controls_InvertY", value ? 1 : 0);
        }

        /// <summary>X-Achse invertieren.</summary>
        public static bool InvertX
        {
            get => PlayerPrefs.GetInt("Controls_InvertX", 0) == 1;
            set => PlayerPrefs.SetInt("Controls_InvertX", value ? 1 : 0);
        }

        // ----------------------------------------------------------------
        // INIT
        // ----------------------------------------------------------------

        /// <summary>Beim Spielstart aufrufen → gespeicherte Settings auf die Engine anwenden.</summary>
        public static void LoadAndApply()
        {
            // Each getter supplies its default for missing keys, so on a first launch this applies
            // quality 2, fullscreen, vsync and 60 fps.
            QualitySettings.SetQualityLevel(QualityLevel);
            Screen.fullScreen = Fullscreen;
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            Application.targetFrameRate = TargetFrameRate;
            // Runs after fullscreen is set and passes Fullscreen again, so the resolution change
            // keeps the same mode.
            ApplyResolution();
        }

        /// <summary>
        /// Setters only change PlayerPrefs in memory; this writes them to disk.
        /// </summary>
        public static void Save() => PlayerPrefs.Save();

        /// <summary>
        /// DeleteAll removes every PlayerPrefs key, including those written by other classes,
        /// before the engine values are re-applied from defaults.
        /// </summary>
        public static void ResetToDefaults() { PlayerPrefs.DeleteAll(); LoadAndApply(); }
    }
}

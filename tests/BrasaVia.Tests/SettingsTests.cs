/*
 * Checks the static settings helpers without any panel. One part covers SettingsApplicator's fps
 * index mapping and the values it reads back from PlayerPrefs. The other covers GameSettings,
 * whose setters push each value to the engine at once, whose LoadAndApply re-applies stored
 * values, and whose ResetToDefaults clears storage and restores the defaults.
 */
using BrasaVia.Settings;
using UnityEngine;
using Xunit;

namespace BrasaVia.Tests
{
    public class SettingsTests : EngineTest
    {
        [Fact]
        public void ApplyTargetFps_MapsIndexToFrameRate_AndIgnoresUnknownIndex()
        {
            // Index 3 means unlimited and reaches the engine as -1.
            int[] expected = { 30, 60, 120, -1 };
            for (int i = 0; i < 4; i++)
            {
                SettingsApplicator.ApplyTargetFps(i);
                Assert.Equal(expected[i], Application.targetFrameRate);
            }
            // Set to 60 first, so the ignored index 7 must leave exactly 60.
            SettingsApplicator.ApplyTargetFps(1);
            SettingsApplicator.ApplyTargetFps(7);
            Assert.Equal(60, Application.targetFrameRate);
        }

        [Fact]
        public void SavedExtraSettings_AreReadAsFlagsAndFractions()
        {
            // With nothing saved, antialiasing reads on and the music default of 70 reads as 0.7.
            Assert.True(SettingsApplicator.AntiAliasing);
            Assert.Equal(0.7f, SettingsApplicator.BgMusicVolume, 4);
            PlayerPrefs.SetInt("settings_antiAliasing", 2);
            PlayerPrefs.SetInt("settings_lensFlare", 0);
            PlayerPrefs.SetInt("settings_nvidiaReflex", 2);
            PlayerPrefs.SetFloat("settings_soundsVol", 25f);
            PlayerPrefs.SetFloat("settings_dialogVol", 50f);
            PlayerPrefs.SetFloat("settings_stationVol", 10f);
            // A stored 2 reads as off, so the flag is not simply "nonzero".
            Assert.False(SettingsApplicator.AntiAliasing);
            Assert.False(SettingsApplicator.LensFlares);
            Assert.Equal(2, SettingsApplicator.NvidiaReflexMode);
            // Volumes are stored as 0–100 and read as fractions: 25 gives 0.25, 50 gives 0.5 and
            // 10 gives 0.1.
            Assert.Equal((0.25f, 0.5f, 0.1f), (SettingsApplicator.SfxVolume, SettingsApplicator.DialogVolume, SettingsApplicator.StationVolume));
        }

        [Fact]
        public void GameSettings_StoreValues_PushThemToTheEngine_AndResetToDefaults()
        {
            GameSettings.QualityLevel = 5;
            GameSettings.Fullscreen = false;
            GameSettings.TargetFrameRate = 144;
            GameSettings.MouseSensitivity = 9f;
            Assert.Equal(5, QualitySettings.GetQualityLevel());
            Assert.False(Screen.fullScreen);
            Assert.Equal(144, Application.targetFrameRate);
            // A sensitivity of 9 is clamped to the maximum, 3.
            Assert.Equal(3f, GameSettings.MouseSensitivity);

            GameSettings.ResolutionWidth = 1600;
            GameSettings.ResolutionHeight = 900;
            GameSettings.VSync = false;
            QualitySettings.SetQualityLevel(0);
            // The engine was moved to level 0 after the values were stored, so LoadAndApply has to
            // restore level 5; VSync false shows as vSyncCount 0.
            GameSettings.LoadAndApply();
            Assert.Equal((5, 0, 1600, 900, false), (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, Screen.width, Screen.height, Screen.fullScreen));

            GameSettings.ResetToDefaults();
            Assert.False(PlayerPrefs.HasKey("Graphics_Quality"));
            // Defaults after reset: quality 2, vsync on, 60 fps, fullscreen.
            Assert.Equal((2, 1, 60, true), (QualitySettings.GetQualityLevel(), QualitySettings.vSyncCount, Application.targetFrameRate, Screen.fullScreen));
        }
    }
}

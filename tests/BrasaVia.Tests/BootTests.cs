/*
 * Runs the boot scene through the engine loop and checks what it leaves behind. The core
 * singletons and the CoreReady state must appear within the first 0.1 s, the menu scenes only
 * after the splash delay, and the singletons must survive the Boot scene being unloaded. A second
 * test expects a later BootController to remove itself. A third writes settings to PlayerPrefs
 * before boot and reads them back from the engine's quality, screen and audio state.
 */
using BrasaVia.Boot;
using BrasaVia.Core;
using BrasaVia.Input;
using BrasaVia.Network;
using BrasaVia.Settings;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    public class BootTests : EngineTest
    {
        [Fact]
        public void Boot_MakesCoreSingletons_LoadsMenuScenes_AndUnloadsBoot()
        {
            StartBoot();
            // CoreReady must be reached within 0.1 s of simulated time, so the singletons are
            // created in the first frames of boot, before any scene loading starts.
            Assert.True(EngineLoop.RunUntil(() => GameStateManager.Instance?.CurrentState == State.CoreReady, 0.1f));
            Assert.NotNull(GameSession.Instance);
            Assert.NotNull(ChatClient.Instance);
            Assert.NotNull(InputDeviceDetector.Instance);
            Assert.NotNull(GamepadVibration.Instance);

            EngineLoop.Run(4.5f);
            Assert.False(SceneManager.GetSceneByName("MainMenu").isLoaded);   // minimum splash time: 5 s

            // With the 4.5 s already run, the Boot scene must be gone by 7.5 s, which places the
            // menu load between the splash minimum and that limit.
            Assert.True(EngineLoop.RunUntil(() => !SceneManager.GetSceneByName("Boot").isLoaded, 3f));
            Assert.Contains("[BootController] MainMenu ready!", Log);
            Assert.Equal(State.WaitingForLogin, GameStateManager.Instance.CurrentState);
            foreach (var scene in new[] { "PersistentUI", "MainMenu", "MainMenuUI" })
                Assert.True(SceneManager.GetSceneByName(scene).isLoaded, scene);
            Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
            Assert.NotNull(GameSession.Instance);            // the singletons outlive the Boot scene
            Assert.NotNull(InputDeviceDetector.Instance);
        }

        [Fact]
        public void SecondBootController_DestroysItself()
        {
            StartBoot();
            // One step lets the first controller get its sequence under way, so the duplicate
            // arrives after boot has begun.
            EngineLoop.Step();
            var second = Make<BootController>("Boot2");
            EngineLoop.Step();
            // A destroyed Unity object compares equal to null, so this passes only if the
            // duplicate was destroyed within one step.
            Assert.True(second == null);
            Assert.Contains("Warning: [BootController] Boot already completed - skipping duplicate boot sequence", Log);
        }

        [Fact]
        public void Boot_AppliesSavedGraphicsAndAudioSettings()
        {
            PlayerPrefs.SetInt("settings_qualityPreset", 4);
            PlayerPrefs.SetInt("settings_verticalSync", 1);
            PlayerPrefs.SetInt("settings_targetFpsIndex", 2);
            PlayerPrefs.SetInt("settings_windowedMode", 2);
            PlayerPrefs.SetInt("settings_resW", 1280);
            PlayerPrefs.SetInt("settings_resH", 720);
            // Volume is saved on a 0–100 scale; 40 must come out as an AudioListener volume of
            // 0.4.
            PlayerPrefs.SetFloat("settings_generalVol", 40f);
            StartBoot();
            EngineLoop.RunUntil(() => GameStateManager.Instance?.CurrentState == State.CoreReady, 0.1f);

            Assert.Equal(4, QualitySettings.GetQualityLevel());
            Assert.Equal(1, QualitySettings.vSyncCount);
            // The saved index 2 is expected to resolve to a 120 fps cap.
            Assert.Equal(120, Application.targetFrameRate);
            Assert.Equal((1280, 720, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));
            Assert.Equal(0.4f, AudioListener.volume, 4);

            PlayerPrefs.SetInt("settings_mute", 1);
            // Mute takes effect on the next ApplyAudio call, without a reboot, and overrides the
            // saved volume of 40.
            SettingsApplicator.ApplyAudio();
            Assert.Equal(0f, AudioListener.volume);
        }
    }
}

/*
 * Runs the startup sequence once. It creates or reuses the game state manager and the core
 * singletons, applies saved settings and holds the splash. It then loads the persistent UI, menu
 * background and menu UI scenes additively, in that order, and unloads the boot scene. The state
 * manager moves through BootingCore, CoreReady and WaitingForLogin as each stage finishes. A
 * static flag shared by every instance makes a later controller destroy itself instead of
 * repeating the sequence.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using BrasaVia.Core;
using BrasaVia.Input;
using BrasaVia.Network;
using BrasaVia.Enemys;
using BrasaVia.Settings;
using BrasaVia.UI;

namespace BrasaVia.Boot
{
    /// <summary>
    /// Additives Boot-System:
    ///   Boot (wird nach dem Laden des Hauptmenüs entladen)
    ///     └── Pflicht-Singletons: GameStateManager, GameSession, ChatClient, InputDeviceDetector, GamepadVibration
    ///   PersistentUI  (additiv — bleibt beim Szenenwechsel geladen, enthält alle Spiel-HUDs)
    ///   MainMenu      (additiv — 3D-Hintergrund, kein eigenes UI)
    ///   MainMenuUI    (additiv — alle Buttons/Panels des Hauptmenüs)
    /// </summary>
    public class BootController : MonoBehaviour
    {
        // ── Singleton-Flag: verhindert doppelte Boot-Sequenzen ────────────
        private static bool _hasBooted = false;

        /// <summary>
        /// These names go to SceneManager as strings, so each must match a scene that is in the
        /// build, or its load fails.
        /// </summary>
        [Header("Scene Names")]
        [Tooltip("Persistente HUD-Scene (bleibt immer geladen)")]
        [SerializeField] private string persistentUIScene = "PersistentUI";
        [Tooltip("3D-Hintergrund des Hauptmenüs")]
        [SerializeField] private string mainMenuScene   = "MainMenu";
        [Tooltip("UI-Buttons/Panels des Hauptmenüs")]
        [SerializeField] private string mainMenuUIScene = "MainMenuUI";

        [Header("Prefabs")]
        [Tooltip("Prefab mit GameSession-Komponente")]
        [SerializeField] private GameObject gameSessionPrefab;
        [Tooltip("Prefab mit GameStateManager")]
        [SerializeField] private GameObject gameStateManagerPrefab;

        /// <summary>
        /// The wait starts only after core setup and settings, so it adds to setup time: with 5
        /// seconds here and half a second of setup, scene loading begins about 5.5 seconds after
        /// Start.
        /// </summary>
        [Header("Timing")]
        [SerializeField] private float minSplashSeconds = 5f;

        private GameStateManager _stateManager;

        /// <summary>
        /// Start returns IEnumerator, so Unity runs it as a coroutine and each yield suspends the
        /// boot across frames.
        /// </summary>
        private IEnumerator Start()
        {
            // ── SCHUTZ: BootController darf nur einmal ausgeführt werden ────────────
            if (_hasBooted)
            {
                Debug.LogWarning("[BootController] Boot already completed - skipping duplicate boot sequence");
                Destroy(gameObject);
                yield break;
            }
            // Set before the first yield, so a second controller starting in a later frame already
            // sees it; being static, it survives scene changes.
            _hasBooted = true;
            
            // ── Spiel läuft weiter auch wenn Unity im Hintergrund ist ───────────────
            Application.runInBackground = true;

            Debug.Log("[BootController] ══════════════════════════════════════");
            Debug.Log("[BootController] BrasaVia v" + Application.version);
            Debug.Log("[BootController] Unity " + Application.unityVersion);
            Debug.Log($"[BootController] Platform: {Application.platform}");
            Debug.Log("[BootController] ══════════════════════════════════════");

            // ── GameStateManager initialisieren ─────────────────────────
            _stateManager = InitializeStateManager();
            // InitializeStateManager returns the singleton's Instance, so this call needs that
            // Instance to be set by the time it returns.
            _stateManager.TransitionTo(GameStateManager.GameState.BootingCore, "Boot sequence started");

            // ── Core-Systeme synchronisiert initialisieren ───────────────
            yield return StartCoroutine(InitializeCoreSystems());

            Debug.Log("[BootController] ✓ Core systems initialized - GameSession, UI, Chat ready");

            // ── Gespeicherte Einstellungen anwenden ─────────────────────
            SettingsApplicator.ApplyAll();
            _stateManager.TransitionTo(GameStateManager.GameState.CoreReady, "Core systems ready");

            // Mindest-Splash-Dauer einhalten
            yield return new WaitForSeconds(minSplashSeconds);

            // ── Alle Szenen ADDITIV laden ───────────────────────────────
            Debug.Log("[BootController] Loading scenes additively...");

            // PersistentUI zuerst – muss vor GameHUD im Gameplay vorhanden sein
            AsyncOperation persLoad = SceneManager.LoadSceneAsync(persistentUIScene, LoadSceneMode.Additive);
            // Each load is awaited before the next starts, so the persistent UI is complete before
            // either menu scene.
            yield return persLoad;
            Debug.Log($"[BootController] '{persistentUIScene}' loaded.");

            AsyncOperation menuLoad = SceneManager.LoadSceneAsync(mainMenuScene,   LoadSceneMode.Additive);
            yield return menuLoad;
            Debug.Log($"[BootController] '{mainMenuScene}' loaded.");

            AsyncOperation uiLoad   = SceneManager.LoadSceneAsync(mainMenuUIScene, LoadSceneMode.Additive);
            yield return uiLoad;
            Debug.Log($"[BootController] '{mainMenuUIScene}' loaded.");

            // ── MainMenu als aktive Scene setzen ─
            Scene mainMenu = SceneManager.GetSceneByName(mainMenuScene);
            // GetSceneByName only finds loaded scenes, which the awaited loads ensure; once it is
            // active, new root objects are created in the menu background scene instead of the
            // boot scene that is about to be unloaded.
            SceneManager.SetActiveScene(mainMenu);

            // ── StateManager auf WaitingForLogin → UI sichtbar ─────────
            _stateManager.TransitionTo(GameStateManager.GameState.WaitingForLogin, "Loading main menu scene");

            // ── Splash zu Ende blenden ────────────────────────────────
            yield return BootSplash.Instance?.FadeOut();

            // ── Boot aufräumen ────────────────────────────────────────
            SceneManager.UnloadSceneAsync("Boot");

            // The unload is not awaited, so this runs in the same frame while the boot scene is
            // still being removed.
            Debug.Log("[BootController] MainMenu ready!");
        }

        // ══════════════════════════════════════════════════════════════════════
        /// <summary>
        /// Legt den GameStateManager an oder gibt den vorhandenen zurück.
        /// </summary>
        private GameStateManager InitializeStateManager()
        {
            // GameStateManager anlegen oder abrufen
            if (GameStateManager.Instance != null)
            {
                Debug.Log("[BootController] GameStateManager bereits vorhanden.");
                return GameStateManager.Instance;
            }

            if (gameStateManagerPrefab != null)
            {
                // No reference is kept here; the result is read back from Instance, so the
                // prefab's manager must set Instance during Awake, which Unity runs inside
                // Instantiate and AddComponent for active objects.
                Instantiate(gameStateManagerPrefab);
            }
            else
            {
                var go = new GameObject("GameStateManager");
                go.AddComponent<GameStateManager>();
            }
            
            Debug.Log("[BootController] GameStateManager erstellt.");
            return GameStateManager.Instance;
        }

        /// <summary>
        /// Each singleton is created only when its Instance is null, so existing ones are reused;
        /// GameSession comes from its prefab, the others are bare GameObjects carrying one
        /// component.
        /// </summary>
        private IEnumerator InitializeCoreSystems()
        {
            // ── GameSession erstellen ──────────────────────────────────────────────
            if (GameSession.Instance == null)
            {
                Instantiate(gameSessionPrefab);
                Debug.Log("[BootController] GameSession erstellt.");
            }
            else
            {
                Debug.Log("[BootController] GameSession bereits vorhanden.");
            }

            // ── ChatClient erstellen ───────────────────────────────────────────────
            if (ChatClient.Instance == null)
            {
                var chatGo = new GameObject("ChatClient");
                chatGo.AddComponent<ChatClient>();
                Debug.Log("[BootController] ChatClient erstellt.");
            }

            // ── InputDeviceDetector erstellen ───────────────────────────────────────
            if (InputDeviceDetector.Instance == null)
            {
                var inputGo = new GameObject("InputDeviceDetector");
                inputGo.AddComponent<InputDeviceDetector>();
                Debug.Log("[BootController] InputDeviceDetector erstellt.");
            }

            // ── GamepadVibration erstellen ───────────────────────────────────────────
            if (GamepadVibration.Instance == null)
            {
                var hapticsGo = new GameObject("GamepadVibration");
                hapticsGo.AddComponent<GamepadVibration>();
                Debug.Log("[BootController] GamepadVibration erstellt.");
            }

            // Einen Frame warten damit alle Singletons Zeit haben zu initialisieren
            yield return null;
        }
    }
}

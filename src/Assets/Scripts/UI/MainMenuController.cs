/*
 * Runs the main menu. On Start it hides every panel and wires the buttons. It then reads the
 * session to show either a welcome or a red not-logged-in notice, sets the version label, and
 * opens the main panel. Each side panel opens by hiding the main panel, and closing the settings
 * menu returns here through the FSMenuController event. Play runs a coroutine that checks the
 * session, moves GameStateManager through the loading states, waits for ServerManager.LoadAsync,
 * and then loads either the last sector or the tutorial scene.
 */
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using BrasaVia.Core;
using BrasaVia.Managers;

namespace BrasaVia.UI
{
    /// <summary>
    /// MainMenu Controller - verwaltet das Hauptmenü
    /// </summary>
    public class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Every panel is optional. SetActive skips null references, so an unassigned panel is
        /// silently ignored.
        /// </summary>
        [Header("Main Panels")]
        [Tooltip("Hauptmenü Panel")]
        [SerializeField] private GameObject mainMenuPanel;

        [Tooltip("Settings Panel")]
        [SerializeField] private GameObject settingsPanel;

        [Tooltip("Feedback Panel")]
        [SerializeField] private GameObject feedbackPanel;

        [Tooltip("Bug Report Panel")]
        [SerializeField] private GameObject bugReportPanel;

        [Tooltip("Credits Panel")]
        [SerializeField] private GameObject creditsPanel;

        [Tooltip("License Panel")]
        [SerializeField] private GameObject licensePanel;

        [Header("Main Menu UI")]
        [Tooltip("Welcome Text (z.B. 'Welcome back, Commander!')")]
        [SerializeField] private TextMeshProUGUI welcomeText;

        [Tooltip("Status Text (rot, für nicht angemeldet)")]
        [SerializeField] private TextMeshProUGUI statusText;

        [Tooltip("Spielername-Anzeige")]
        [SerializeField] private TextMeshProUGUI usernameLabel;

        [Tooltip("Version-Anzeige")]
        [SerializeField] private TextMeshProUGUI versionLabel;

        /// <summary>
        /// Shared line for play-flow messages: white for progress and red for errors. It is cleared
        /// whenever the main panel is shown.
        /// </summary>
        [Tooltip("Feedback-Label (Status-Meldungen)")]
        [SerializeField] private TextMeshProUGUI feedbackLabel;

        /// <summary>
        /// Each button is optional, and the ?. calls in the register and unregister methods skip
        /// any button left unassigned.
        /// </summary>
        [Header("Main Menu Buttons")]
        [SerializeField] private Button playButton;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button feedbackButton;
        [SerializeField] private Button bugReportButton;
        [SerializeField] private Button creditsButton;
        [SerializeField] private Button licenseButton;
        [SerializeField] private Button quitButton;

        /// <summary>
        /// Set when the play flow starts and cleared only on its failure exits. After a successful
        /// start it stays set, so further Play clicks do nothing while the scene loads.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Kept so OnDestroy can remove the same handler that Start added.
        /// </summary>
        private FSMenuController _fsMenuController;

        private void Start()
        {
            // Panels are deactivated before the FSMenuController lookup, which is why that lookup
            // has to include inactive children.
            HideAllPanels();
            RegisterButtonEvents();

            // FSMenu anbinden, damit beim Schliessen des Einstellungsmenues
            // das Hauptmenue wieder eingeblendet wird.
            if (settingsPanel != null)
            {
                // The true argument includes inactive objects. Without it, the search would find
                // nothing inside the settings panel that was just hidden.
                _fsMenuController = settingsPanel.GetComponentInChildren<FSMenuController>(true);
                if (_fsMenuController != null)
                {
                    _fsMenuController.OnMenuClosed += OnFSMenuClosed;
                }
            }

            // The UI text is filled in before the main panel is made visible.
            InitializeUI();
            ShowMainMenu();
        }

        private void HideAllPanels()
        {
            SetActive(mainMenuPanel, false);
            SetActive(settingsPanel, false);
            SetActive(feedbackPanel, false);
            SetActive(bugReportPanel, false);
            SetActive(creditsPanel, false);
            SetActive(licensePanel, false);
        }

        private void OnDestroy()
        {
            // Listeners are removed so the buttons no longer call into this destroyed controller.
            UnregisterButtonEvents();

            if (_fsMenuController != null)
            {
                _fsMenuController.OnMenuClosed -= OnFSMenuClosed;
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════════
        // 🎮 BUTTON EVENTS
        // ═══════════════════════════════════════════════════════════════════════════════

        private void RegisterButtonEvents()
        {
            playButton?.onClick.AddListener(OnPlayClicked);
            settingsButton?.onClick.AddListener(OnSettingsClicked);
            feedbackButton?.onClick.AddListener(OnFeedbackClicked);
            bugReportButton?.onClick.AddListener(OnBugReportClicked);
            creditsButton?.onClick.AddListener(OnCreditsClicked);
            licenseButton?.onClick.AddListener(OnLicenseClicked);
            quitButton?.onClick.AddListener(OnQuitClicked);
        }

        private void UnregisterButtonEvents()
        {
            playButton?.onClick.RemoveListener(OnPlayClicked);
            settingsButton?.onClick.RemoveListener(OnSettingsClicked);
            feedbackButton?.onClick.RemoveListener(OnFeedbackClicked);
            bugReportButton?.onClick.RemoveListener(OnBugReportClicked);
            creditsButton?.onClick.RemoveListener(OnCreditsClicked);
            licenseButton?.onClick.RemoveListener(OnLicenseClicked);
            quitButton?.onClick.RemoveListener(OnQuitClicked);
        }

        // ═══════════════════════════════════════════════════════════════════════════════
        // 🎨 UI MANAGEMENT
        // ═══════════════════════════════════════════════════════════════════════════════

        private void InitializeUI()
        {
            GameSession session = GameSession.Instance;
            // Logged in here means only a non-empty Username. The play flow checks
            // session.IsLoggedIn instead, so the two checks can disagree.
            bool loggedIn = session != null && !string.IsNullOrEmpty(session.Username);

            if (welcomeText != null)
            {
                if (loggedIn)
                {
                    string playerName = session.Username;
                    var loc = welcomeText.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>();
                    if (loc != null)
                    {
                        // The player name is passed as the first format argument of the localized
                        // string, then RefreshString applies it. Without a LocalizeStringEvent, a
                        // fixed English line is used instead.
                        loc.StringReference.Arguments = new object[] { playerName };
                        loc.RefreshString();
                    }
                    else
                        welcomeText.text = "Welcome back, " + playerName + "!";
                    welcomeText.gameObject.SetActive(true);
                }
                else
                    welcomeText.gameObject.SetActive(false);
            }

            if (statusText != null)
            {
                if (!loggedIn)
                {
                    var loc = statusText.GetComponent<UnityEngine.Localization.Components.LocalizeStringEvent>();
                    // With localization the component supplies the text. The red colour is applied
                    // either way.
                    if (loc != null)
                        loc.RefreshString();
                    else
                        statusText.text = "Not logged in";
                    statusText.color = Color.red;
                    statusText.gameObject.SetActive(true);
                }
                else
                    statusText.gameObject.SetActive(false);
            }

            // The username label keeps its old text when nobody is logged in.
            if (usernameLabel != null && loggedIn)
                usernameLabel.text = session.Username;

            if (versionLabel != null)
            {
                // Vollstaendige Version — so erkennen wir im Bugreport
                // sofort, welchen Stand ein Tester meldet.
                //
                // Kanal-Kennzeichnung: RichText aktivieren und fuer alles
                // ausser STABLE ein gelbes [Kanal]-Badge dranhaengen.
                versionLabel.richText = true;
                // Example: a non-stable channel with label L and version V produces "vV [L]", with
                // the bracketed part in yellow. A stable build shows only "vV".
                string badge = ChannelInfo.IsStable
                    ? ""
                    : " <color=#FFB300>[" + ChannelInfo.ChannelLabel + "]</color>";
                versionLabel.text = "v" + ChannelInfo.Version + badge;
            }

            SetFeedback("", false);
        }

        // ═══════════════════════════════════════════════════════════════════════════════
        // 🎯 PUBLIC METHODS
        // ═══════════════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Zeigt das Hauptmenü
        /// </summary>
        public void ShowMainMenu()
        {
            // Opening the main panel closes every side panel, so this is the common way back from
            // any of them.
            SetActive(mainMenuPanel, true);
            SetActive(settingsPanel, false);
            SetActive(feedbackPanel, false);
            SetActive(bugReportPanel, false);
            SetActive(creditsPanel, false);
            SetActive(licensePanel, false);

            SetFeedback("", false);
        }

        /// <summary>
        /// Zeigt das Einstellungsmenü
        /// </summary>
        public void ShowSettingsPanel()
        {
            // Only the main panel and the target panel are toggled, and any other open side panel
            // stays as it was.
            SetActive(mainMenuPanel, false);
            SetActive(settingsPanel, true);
        }

        /// <summary>
        /// Zeigt das Feedback-Panel
        /// </summary>
        public void ShowFeedbackPanel()
        {
            SetActive(mainMenuPanel, false);
            SetActive(feedbackPanel, true);
        }

        /// <summary>
        /// Zeigt das Bug Report Panel
        /// </summary>
        public void ShowBugReportPanel()
        {
            SetActive(mainMenuPanel, false);
            SetActive(bugReportPanel, true);
        }

        /// <summary>
        /// Zeigt das Credits Panel
        /// </summary>
        public void ShowCreditsPanel()
        {
            SetActive(mainMenuPanel, false);
            SetActive(creditsPanel, true);
        }

        /// <summary>
        /// Zeigt das License Panel
        /// </summary>
        public void ShowLicensePanel()
        {
            SetActive(mainMenuPanel, false);
            SetActive(licensePanel, true);
        }

        // ═══════════════════════════════════════════════════════════════════════════════
        // 🎮 BUTTON HANDLERS
        // ═══════════════════════════════════════════════════════════════════════════════

        private void OnPlayClicked()
        {
            // Ignores clicks while a play flow is already running.
            if (_busy) return;
            _busy = true;
            StartCoroutine(PlayFlowCoroutine());
        }

        private IEnumerator PlayFlowCoroutine()
        {
            Debug.Log("[MainMenu] Play clicked");

            GameSession session = GameSession.Instance;
            // Each early exit clears _busy so the player can press Play again.
            if (session == null)
            {
                Debug.LogError("[MainMenu] Keine GameSession gefunden!");
                SetFeedback("Error: No session found", true);
                _busy = false;
                yield break;
            }

            // Spieler loggen sich im Launcher ein — ohne Session-Token gibt
            // es keinen persoenlichen Spielstand zu laden.
            if (!session.IsLoggedIn)
            {
                Debug.LogWarning("[MainMenu] Kein Auth-Token in der Session — Spielstart abgelehnt.");
                SetFeedback("Nicht angemeldet — bitte das Spiel über den Launcher starten.", true);
                _busy = false;
                yield break;
            }

            // 1) State-System in den Lade-Zustand schieben; der Ladebildschirm
            //    (LoadingScreenController) reagiert ausschliesslich hierauf.
            GameStateManager gsm = GameStateManager.Instance;
            // The ?. lets the flow continue without a GameStateManager, in which case no states
            // are sent.
            gsm?.TransitionTo(GameStateManager.GameState.Authenticating, "MainMenu: Launcher-Token");

            SetFeedback("Spielerdaten laden …", false);

            // 2) Spielerdaten mit dem Launcher-Token laden
            Task<bool> loadTask = ServerManager.LoadAsync();
            // WaitUntil polls IsCompleted once per frame, so the menu keeps rendering while the
            // load runs.
            yield return new WaitUntil(() => loadTask.IsCompleted);

            // The || short-circuits, so Result is read only when the task did not fault. Reading
            // it on a faulted task would throw.
            if (loadTask.IsFaulted || !loadTask.Result)
            {
                if (loadTask.IsFaulted)
                    Debug.LogError($"[MainMenu] LoadAsync Exception: {loadTask.Exception?.GetBaseException().Message}");

                SetFeedback("Verbindungsfehler. Bitte Launcher neu starten.", true);
                // WaitingForLogin has no entry in the loading screen's mapping, so that screen
                // hides itself again.
                gsm?.TransitionTo(GameStateManager.GameState.WaitingForLogin, "Load failed");
                _busy = false;
                yield break;
            }

            // 3) Ladebildschirm über den State übernehmen lassen
            gsm?.TransitionTo(GameStateManager.GameState.Authenticated, "MainMenu: Launcher-Token ok");
            // The two transitions are issued back to back, and only LoadingSector is one of the
            // loading screen's shown steps.
            gsm?.TransitionTo(GameStateManager.GameState.LoadingSector, "MainMenu: starting game");

            // 4) Sektor laden
            if (session.TutorialDone)
            {
                // LastSector is passed on as it is, with no fallback applied when it is empty.
                string targetSector = session.LastSector;
                Debug.Log("[MainMenu] Tutorial done, loading sector: '" + targetSector + "'");
                session.CurrentSectorKey = targetSector;
                SceneLoader.LoadSector(targetSector);
            }
            else
            {
                Debug.Log("[MainMenu] New player, starting tutorial.");
                // New players get the key "tutorial", while the scene loaded by name is
                // "TutorialSektor".
                session.CurrentSectorKey = "tutorial";
                SceneLoader.Load("TutorialSektor");
            }
        }

        private void OnSettingsClicked()
        {
            Debug.Log("[MainMenu] Settings clicked");
            ShowSettingsPanel();
        }

        private void OnFeedbackClicked()
        {
            Debug.Log("[MainMenu] Feedback clicked");
            ShowFeedbackPanel();
        }

        private void OnBugReportClicked()
        {
            Debug.Log("[MainMenu] Bug Report clicked");
            ShowBugReportPanel();
        }

        private void OnCreditsClicked()
        {
            Debug.Log("[MainMenu] Credits clicked");
            ShowCreditsPanel();
        }

        private void OnLicenseClicked()
        {
            Debug.Log("[MainMenu] License clicked");
            ShowLicensePanel();
        }

        private void OnQuitClicked()
        {
            Debug.Log("[MainMenu] Quit clicked");
            // Application.Quit has no effect when running inside the Unity editor.
            Application.Quit();
        }

        /// <summary>
        /// Wird von FSMenu aufgerufen wenn ein Menü geschlossen wird
        /// </summary>
        private void OnFSMenuClosed()
        {
            Debug.Log("[MainMenu] FSMenu closed, showing main menu");
            // Returning to the main panel also deactivates the settings panel.
            ShowMainMenu();
        }

        // ═══════════════════════════════════════════════════════════════════════════════
        // 🛠️ HELPER METHODS
        // ═══════════════════════════════════════════════════════════════════════════════

        private void SetActive(GameObject panel, bool active)
        {
            // Null panels are skipped, so missing inspector references do not throw.
            if (panel != null) panel.SetActive(active);
        }

        public void SetFeedback(string message, bool isError)
        {
            if (feedbackLabel != null)
            {
                feedbackLabel.text = message;
                // Calling this with an empty message and isError false clears the label and resets
                // it to white.
                feedbackLabel.color = isError ? Color.red : Color.white;
            }
        }
    }
}

/*
 * Switches an account panel between four mutually exclusive views (login, register, password
 * reset, player card) and runs each server request as a coroutine that polls an AuthManager task
 * until it completes. A non-empty token on the shared GameSession singleton decides between the
 * player card and the login view. A successful login writes the token and user data into that
 * session, and logout blanks them. The _busy flag, set around each request by SetBusy, stops the
 * login, register and reset handlers from starting a second request while one is pending. Register
 * never signs in; it returns to the login view with the username filled in.
 */
using System.Collections;
using BrasaVia.Auth;
using BrasaVia.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Steuert das Account-Panel: Login, Register, Player-Card.
    /// Nutzt AuthManager (HTTP) und GameSession für Session-Verwaltung.
    /// </summary>
    public class AccountPanelController : MonoBehaviour
    {
        /// <summary>
        /// Exactly one of these containers is active at a time: ShowView toggles all four and skips
        /// any left unassigned.
        /// </summary>
        [Header("Containers")]
        [SerializeField] private GameObject loginContainer;
        [SerializeField] private GameObject registerContainer;
        [SerializeField] private GameObject playerCardContainer;
        [SerializeField] private GameObject passwordResetContainer;

        [Header("Login")]
        [SerializeField] private TMP_InputField loginUsername;
        [SerializeField] private TMP_InputField loginPassword;
        [SerializeField] private Button loginButton;
        [SerializeField] private Button toRegisterButton;
        [SerializeField] private Button toPasswordResetButton;
        [SerializeField] private TMP_Text loginFeedback;

        [Header("Register")]
        [SerializeField] private TMP_InputField regUsername;
        [SerializeField] private TMP_InputField regEmail;
        [SerializeField] private TMP_InputField regPassword;
        [SerializeField] private TMP_InputField regPasswordConfirm;
        [SerializeField] private TMP_Dropdown regFaction;
        [SerializeField] private Button registerButton;
        [SerializeField] private Button backToLoginButton;
        [SerializeField] private TMP_Text registerFeedback;

        [Header("Player Card")]
        [SerializeField] private TMP_Text playerUsername;
        [SerializeField] private TMP_Text playerLevel;
        [SerializeField] private TMP_Text playerXP;
        [SerializeField] private TMP_Text playerFaction;
        [SerializeField] private TMP_Text playerCredits;
        [SerializeField] private Button logoutButton;

        [Header("Password Reset")]
        [SerializeField] private TMP_InputField resetEmail;
        [SerializeField] private Button resetButton;
        [SerializeField] private Button backToLoginFromResetButton;
        [SerializeField] private TMP_Text resetFeedback;

        /// <summary>
        /// True from the start of a request until its task completes; OnLoginClicked,
        /// OnRegisterClicked and OnPasswordResetClicked return early while it is set.
        /// </summary>
        private bool _busy;

        private enum View { Login, Register, PlayerCard, PasswordReset }

        /// <summary>
        /// Listeners are added once here rather than on each enable. The navigation buttons only
        /// swap views and never touch the session, and RefreshView at the end picks the first view
        /// from the session state.
        /// </summary>
        void Start()
        {
            // Button events
            if (loginButton != null)
                loginButton.onClick.AddListener(OnLoginClicked);
            if (toRegisterButton != null)
                toRegisterButton.onClick.AddListener(() => ShowView(View.Register));
            if (toPasswordResetButton != null)
                toPasswordResetButton.onClick.AddListener(() => ShowView(View.PasswordReset));
            if (registerButton != null)
                registerButton.onClick.AddListener(OnRegisterClicked);
            if (backToLoginButton != null)
                backToLoginButton.onClick.AddListener(() => ShowView(View.Login));
            if (logoutButton != null)
                logoutButton.onClick.AddListener(OnLogoutClicked);
            if (resetButton != null)
                resetButton.onClick.AddListener(OnPasswordResetClicked);
            if (backToLoginFromResetButton != null)
                backToLoginFromResetButton.onClick.AddListener(() => ShowView(View.Login));

            RefreshView();
        }

        void OnEnable()
        {
            SetBusy(false); // eine beim Ausblenden gestoppte Anfrage gibt die Buttons wieder frei
            // Unity calls OnEnable before Start on first activation, so the view is chosen twice
            // then. On later re-enables this picks up a login or logout that happened while the
            // panel was hidden.
            RefreshView();
        }

        /// <summary>Zeigt die richtige View an (Login o. Player-Card je nach Session-State).</summary>
        public void RefreshView()
        {
            var session = GameSession.Instance;
            // Only the token counts: a null session or an empty token shows the login view,
            // whatever user data the session still holds.
            if (session != null && !string.IsNullOrEmpty(session.Token))
            {
                ShowView(View.PlayerCard);
                UpdatePlayerCard();
            }
            else
            {
                ShowView(View.Login);
            }
        }

        private void ShowView(View view)
        {
            if (loginContainer != null)
                loginContainer.SetActive(view == View.Login);
            if (registerContainer != null)
                registerContainer.SetActive(view == View.Register);
            if (playerCardContainer != null)
                playerCardContainer.SetActive(view == View.PlayerCard);
            if (passwordResetContainer != null)
                passwordResetContainer.SetActive(view == View.PasswordReset);
        }

        // ── LOGIN ──

        private void OnLoginClicked()
        {
            // Unassigned input fields make the click do nothing rather than throw.
            if (_busy || loginUsername == null || loginPassword == null) return;

            // The username is trimmed but the password is not, so leading or trailing spaces stay
            // part of the password. A username of only spaces becomes empty and fails the check
            // below.
            string user = loginUsername.text.Trim();
            string pass = loginPassword.text;

            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
            {
                SetLoginFeedback("Benutzername und Passwort eingeben.", true);
                return;
            }

            StartCoroutine(DoLogin(user, pass));
        }

        private IEnumerator DoLogin(string user, string pass)
        {
            SetBusy(true);
            SetLoginFeedback("Anmelden …", false);

            // WaitUntil re-checks IsCompleted once per frame, so the coroutine resumes on Unity's
            // main thread and can update the UI directly.
            var task = AuthManager.LoginAsync(user, pass);
            yield return new WaitUntil(() => task.IsCompleted);

            // Buttons are released before the outcome is inspected, so they come back on failure
            // as well as on success.
            SetBusy(false);

            // A faulted task is handled before task.Result is read, because Result would rethrow
            // the task's exception wrapped in an AggregateException.
            if (task.IsFaulted)
            {
                SetLoginFeedback("Netzwerkfehler. Server erreichbar?", true);
                yield break;
            }

            var result = task.Result;
            if (!result.Success)
            {
                // The server's error text is shown as is.
                SetLoginFeedback(result.Error, true);
                yield break;
            }

            // Session in GameSession speichern
            var session = GameSession.Instance;
            // If the session singleton or the response data is missing, nothing is stored, and the
            // RefreshView below decides from whatever token the session already had.
            if (session != null && result.Data != null)
            {
                session.Token = result.Data.token;
                session.UserId = result.Data.userId;
                session.Username = result.Data.username;
                session.TutorialDone = result.Data.tutorialDone;
                session.LastSector = result.Data.lastSector;
            }

            SetLoginFeedback("Erfolgreich angemeldet!", false);
            // The half-second pause keeps the success message visible before RefreshView swaps to
            // the player card; _busy is already false during it.
            yield return new WaitForSeconds(0.5f);

            RefreshView();
        }

        // ── REGISTER ──

        private void OnRegisterClicked()
        {
            if (_busy || regUsername == null || regEmail == null || regPassword == null || regPasswordConfirm == null) return;

            string user = regUsername.text.Trim();
            string email = regEmail.text.Trim();
            string pass = regPassword.text;
            string confirm = regPasswordConfirm.text;

            // Checks run in this order and stop at the first failure. An empty confirmation field
            // is not checked on its own because it already fails the mismatch check against a
            // non-empty password.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(pass))
            {
                SetRegisterFeedback("Alle Felder ausfüllen.", true);
                return;
            }
            if (pass != confirm)
            {
                SetRegisterFeedback("Passwörter stimmen nicht überein.", true);
                return;
            }
            // Length counts untrimmed characters, so "abc12" (5) is rejected while "abc 12" (6,
            // space included) passes.
            if (pass.Length < 6)
            {
                SetRegisterFeedback("Passwort muss mindestens 6 Zeichen haben.", true);
                return;
            }

            // Dropdown indexes are 0-based while faction ids start at 1, matching the ids the
            // player card names: option 0 sends 1 and option 2 sends 3. Without a dropdown the id
            // defaults to 1.
            int faction = regFaction != null ? regFaction.value + 1 : 1;
            StartCoroutine(DoRegister(user, email, pass, faction));
        }

        private IEnumerator DoRegister(string user, string email, string pass, int factionId)
        {
            SetBusy(true);
            SetRegisterFeedback("Account erstellen …", false);

            var task = AuthManager.RegisterAsync(user, email, pass, factionId);
            yield return new WaitUntil(() => task.IsCompleted);

            SetBusy(false);

            if (task.IsFaulted)
            {
                SetRegisterFeedback("Netzwerkfehler. Server erreichbar?", true);
                yield break;
            }

            var result = task.Result;
            if (!result.Success)
            {
                SetRegisterFeedback(result.Error, true);
                yield break;
            }

            // Register erfolgreich → zurück zum Login mit vorausgefülltem Benutzernamen
            ShowView(View.Login);
            if (loginUsername != null) loginUsername.text = user;
            if (loginPassword != null) loginPassword.text = "";
            SetLoginFeedback("Account erstellt! Bitte anmelden.", false);
        }

        // ── LOGOUT ──

        private void OnLogoutClicked()
        {
            var session = GameSession.Instance;
            if (session == null) return;

            // Logout auf Server
            StartCoroutine(DoLogout(session.Token));
        }

        private IEnumerator DoLogout(string token)
        {
            SetBusy(true);

            var task = AuthManager.LogoutAsync(token);
            yield return new WaitUntil(() => task.IsCompleted);

            // Session locally clearen
            var session = GameSession.Instance;
            // The local session is blanked once the task completes, whether it succeeded or
            // faulted, because the result is not inspected. With the token empty, the RefreshView
            // below then shows the login view.
            if (session != null)
            {
                session.Token = "";
                session.UserId = 0;
                session.Username = "";
                session.TutorialDone = false;
                session.LastSector = "";
            }

            SetBusy(false);
            RefreshView();
        }

        // ── PASSWORD RESET ──

        private void OnPasswordResetClicked()
        {
            if (_busy || resetEmail == null) return;

            string email = resetEmail.text.Trim();
            // Only the presence of '@' is checked, so "a@" passes and the server decides the rest.
            if (string.IsNullOrEmpty(email) || !email.Contains('@'))
            {
                SetResetFeedback("Bitte gültige E-Mail-Adresse eingeben.", true);
                return;
            }

            StartCoroutine(DoPasswordReset(email));
        }

        private IEnumerator DoPasswordReset(string email)
        {
            SetBusy(true);
            SetResetFeedback("Passwort-Reset anfordern …", false);

            var task = AuthManager.RequestPasswordResetAsync(email);
            yield return new WaitUntil(() => task.IsCompleted);

            SetBusy(false);

            if (task.IsFaulted)
            {
                SetResetFeedback("Netzwerkfehler. Server erreichbar?", true);
                yield break;
            }

            var result = task.Result;
            if (!result.Success)
            {
                SetResetFeedback(result.Error, true);
                yield break;
            }

            SetResetFeedback("Reset-Link per E-Mail verschickt.", false);
            // After two seconds the panel returns to login even if the user has switched views
            // meanwhile. Deactivating the panel's GameObject before then stops the coroutine,
            // because Unity halts coroutines on inactive objects.
            yield return new WaitForSeconds(2f);
            ShowView(View.Login);
        }

        // ── HELPER ──

        private void UpdatePlayerCard()
        {
            var session = GameSession.Instance;
            // Without a session the labels keep their previous text.
            if (session == null) return;

            if (playerUsername != null) playerUsername.text = session.Username;
            if (playerLevel != null) playerLevel.text = $"Level {session.Level}";
            // N0 rounds to a whole number with the current culture's group separators: 12345 shows
            // as "12,345" under an English culture and "12.345" under German.
            if (playerXP != null) playerXP.text = $"XP: {session.Experience:N0} / {session.ExperienceToNextLevel:N0}";
            // Ids 1 to 3 map to the three faction names; 0 or any other id shows "Unbekannt".
            if (playerFaction != null) playerFaction.text = session.FactionId switch
            {
                1 => "Terranische Republik",
                2 => "Kollektiv der Leere",
                3 => "Freie Korsaren",
                _ => "Unbekannt"
            };
            if (playerCredits != null) playerCredits.text = $"{session.Credits:N0} Cr";
        }

        /// <summary>
        /// Only the three submit buttons are disabled; the navigation and logout buttons stay
        /// clickable while a request runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            if (loginButton != null) loginButton.interactable = !busy;
            if (registerButton != null) registerButton.interactable = !busy;
            if (resetButton != null) resetButton.interactable = !busy;
        }

        /// <summary>
        /// Red marks an error and white any other message. A missing label drops the text without
        /// error; the register and reset setters below follow the same pattern.
        /// </summary>
        private void SetLoginFeedback(string msg, bool isError)
        {
            if (loginFeedback == null) return;
            loginFeedback.text = msg;
            loginFeedback.color = isError ? Color.red : Color.white;
        }

        private void SetRegisterFeedback(string msg, bool isError)
        {
            if (registerFeedback == null) return;
            registerFeedback.text = msg;
            registerFeedback.color = isError ? Color.red : Color.white;
        }

        private void SetResetFeedback(string msg, bool isError)
        {
            if (resetFeedback == null) return;
            resetFeedback.text = msg;
            resetFeedback.color = isError ? Color.red : Color.white;
        }
    }
}

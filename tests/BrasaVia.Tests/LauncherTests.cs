/*
 * These tests drive the launcher's scene scripts through a frame-by-frame engine loop and an HTTP
 * game server. Each test builds only the scene objects it needs and fills their UI references by
 * reflection. It then performs the player's actions on the loop and checks the session, the
 * widgets, the loaded scenes and what the server has stored. Do, SceneObject and WireUi share one
 * pattern: an action is wrapped in a LoopCall whose Start runs it, so it executes in the next
 * frame before that frame's Updates. Api and ServerTrain reach the server directly over HTTP, to
 * prepare or verify state outside the client. The session and server are set up before a panel is
 * activated, because activation runs the panel's first frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using BrasaVia.Core;
using BrasaVia.Tutorial;
using BrasaVia.Network;
using BrasaVia.UI;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Main menu Play, the launcher's account panel (login, register, logout, password reset), the skill tree with
    /// training, and the faction choice (jobs 7.3, 7.9-7.13, 7.17-7.19, 7.24-7.26), against the server stand-in.</summary>
    public class LauncherTests : EngineTest
    {
        // ── The host's hand ─────────────────────────────────────────────────

        /// <summary>A call on the stand-in's HTTP API as another client would make it: (status, answer).</summary>
        private (int status, JObject body) Api(string method, string path, string token = null, string json = null)
        {
            // A fresh client is made for each call and disposed when the method returns, so no
            // connection state carries over between calls.
            using var http = new HttpClient();
            // The path is appended to the server's base URL as is, so callers pass paths that
            // begin with a slash, such as "/api/skills".
            var req = new HttpRequestMessage(new HttpMethod(method), _server.HttpUrl + path);
            // The bearer header is added only when a token is given; login and register calls pass
            // none.
            if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // A body is attached only when JSON is given, so a GET goes out with no content.
            if (json != null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // Send is the synchronous call, so the test thread blocks on the reply without
            // stepping the engine loop in between.
            var res = http.Send(req);
            // The status comes back as a number instead of an exception, so tests can assert
            // refusals like 401. The body must parse as a JSON object, otherwise JObject.Parse
            // throws here.
            return ((int)res.StatusCode, JObject.Parse(res.Content.ReadAsStringAsync().Result));
        }

        /// <summary>Trains a skill on the server as if the training had started <paramref name="ago"/> earlier; completes it if asked.</summary>
        private void ServerTrain(string token, int skillId, TimeSpan ago, bool complete)
        {
            // The server clock is moved back by ago so the train request is stamped that far in
            // the past. With ago = 61 s, a one-minute training is already due once the clock is
            // restored.
            _server.AdvanceClock(-ago);
            // The doubled braces in the interpolated string become literal braces, so skillId 3
            // sends {"skillId":3}. A refused start fails the test right here.
            Assert.Equal(200, Api("POST", "/api/skills/train", token, $"{{\"skillId\":{skillId}}}").status);
            // This moves the clock forward by the same amount, so the net shift is zero and later
            // requests see the present time.
            _server.AdvanceClock(ago);
            // Completion is only accepted once the training is due, which is why the callers that
            // complete pass an ago of a whole day.
            if (complete) Assert.Equal(200, Api("POST", "/api/skills/complete", token, $"{{\"skillId\":{skillId}}}").status);
        }

        /// <summary>What the player does (a click, a panel opened) run on the engine loop, as Unity's main thread runs it: in the
        /// Start of the next frame, before that frame's Updates.</summary>
        private sealed class LoopCall : MonoBehaviour
        {
            /// <summary>
            /// Do sets this before the loop runs the object's first frame; Start does not check it
            /// for null.
            /// </summary>
            public Action Call;
            /// <summary>
            /// Start runs once, in the frame after the component appears and before any Update of
            /// that frame. Destroying the object afterwards keeps spent calls from piling up in the
            /// scene.
            /// </summary>
            private void Start() { Call(); Destroy(gameObject); }
        }

        /// <summary>
        /// Do runs a player action inside an engine frame, so handlers see the same frame order
        /// they would see on Unity's main thread.
        /// </summary>
        private static void Do(Action act)
        {
            // The action is assigned before stepping, so the LoopCall's Start finds Call already
            // set.
            Make<LoopCall>().Call = act;
            // One step runs the frame in which Start fires. Anything the action starts, such as a
            // request or a coroutine, still needs further steps, which is why tests follow up with
            // RunUntil or Run.
            EngineLoop.Step();
        }

        /// <summary>A scene object made inactive, wired as the inspector would, then (unlike EngineTest's SceneObject) activated on
        /// the loop and its first frame run (unless told not to).</summary>
        private static T SceneObject<T>(Action<T> wire, bool activate = true) where T : Component
        {
            // The object starts inactive, so adding the component does not yet run its Awake or
            // OnEnable against unwired fields.
            var go = Inactive(typeof(T).Name);
            var c = go.AddComponent<T>();
            // Wiring happens while inactive, as the scene's serialized references exist before a
            // scene object wakes.
            wire(c);
            // Skipping activation lets a test observe the first activation itself, as Open does
            // for the skill panel and the first Show does for the quit popup.
            if (!activate) return c;
            // Activation runs inside a loop frame, so Awake and OnEnable fire there and Start
            // follows in the next step.
            Do(() => go.SetActive(true));
            EngineLoop.Step();                                                      // its first frame: Start
            return c;
        }

        /// <summary>Gives each UI reference of a scene script that is still empty (panel, text, button, field, dropdown, image)
        /// an object of its own in the scene, as the scene has them.</summary>
        private static void WireUi(Component script)
        {
            // Both public and private instance fields are scanned. Private fields declared on base
            // classes are not returned by GetFields on the derived type.
            foreach (var f in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only fields Unity would serialize (public or marked SerializeField) are filled,
                // and only those still null. References set earlier by a wire callback, like
                // skillEntryPrefab or detailPopup, are therefore kept.
                if (!(f.IsPublic || f.IsDefined(typeof(SerializeField))) || f.GetValue(script) != null) continue;
                // A GameObject field gets a new, active object named after the field, which Shown
                // later reads. A Component field gets that component on its own object. Abstract
                // types such as TMP_Text get TextMeshProUGUI instead, because AddComponent cannot
                // add an abstract type.
                if (f.FieldType == typeof(GameObject)) f.SetValue(script, new GameObject(f.Name));
                else if (typeof(Component).IsAssignableFrom(f.FieldType))
                    f.SetValue(script, new GameObject(f.Name).AddComponent(f.FieldType.IsAbstract ? typeof(TextMeshProUGUI) : f.FieldType));
            }
        }

        /// <summary>
        /// onClick.Invoke fires the listeners even when the button is not interactable, so tests
        /// read interactable separately instead of relying on a click being blocked.
        /// </summary>
        private static void Click(Component script, string button) => Do(() => Get<Button>(script, button).onClick.Invoke());
        /// <summary>
        /// The text is set immediately, outside any loop frame, so it is in place before the next
        /// Click's frame reads it.
        /// </summary>
        private static void Type(Component script, string field, string text) => Get<TMP_InputField>(script, field).text = text;
        private static TMP_Text Label(Component script, string field) => Get<TMP_Text>(script, field);
        private static string Text(Component script, string field) => Label(script, field).text;
        /// <summary>
        /// activeSelf is the object's own flag, so a field counts as shown even if a parent were
        /// inactive.
        /// </summary>
        private static bool Shown(Component script, string field) => Get<GameObject>(script, field).activeSelf;
        /// <summary>
        /// Both conditions are required, so a check does not pass while the loader is still busy
        /// after the scene has appeared. 10 is the limit handed to RunUntil.
        /// </summary>
        private static bool SceneLoadDone(string scene) => EngineLoop.RunUntil(() => !SceneLoader.IsLoading && Loaded(scene), 10f);

        // ── 7.3 Play ────────────────────────────────────────────────────────

        /// <summary>The booted game at the main menu (WaitingForLogin), the player's launcher token in the session.</summary>
        private MainMenuController MenuAfterBoot(string token)
        {
            // The manager's Instance is null until the boot creates it, hence the null-conditional
            // in the wait below.
            StartBoot();
            // The wait ends only when the state machine waits for login and the main menu scene is
            // loaded.
            Assert.True(EngineLoop.RunUntil(() => GameStateManager.Instance?.CurrentState == State.WaitingForLogin && Loaded("MainMenu"), 10f));
            // The token goes into the session after boot has reached the menu and before the menu
            // controller exists. Passing null models a game started without the launcher.
            GameSession.Instance.Token = token;
            // The menu controller is created with every UI reference wired, then activated and run
            // through its first frame.
            return SceneObject<MainMenuController>(WireUi);
        }

        /// <summary>
        /// Every transition's target state is recorded from this subscription onward. Earlier
        /// states are not included, so tests subscribe after MenuAfterBoot. The handler is never
        /// removed.
        /// </summary>
        private static List<State> States()
        {
            var states = new List<State>();
            GameStateManager.Instance.OnStateChanged += (from, to) => states.Add(to);
            return states;
        }

        [Fact]
        public void PlayLoadsThePlayerFromTheServerAndStartsTheLastSector()
        {
            // The server player has faction 3 and a finished tutorial, so Play should skip the
            // tutorial and go to the player's last sector.
            var menu = MenuAfterBoot(Server().CreatePlayer("Kira", factionId: 3, tutorialDone: true));
            var states = States();

            Click(menu, "playButton");
            Assert.True(SceneLoadDone("Game"));                                    // corsair-haven has no scene of its own

            // Exactly these three transitions, in this order: authentication, its success, then
            // the sector load.
            Assert.Equal(new[] { State.Authenticating, State.Authenticated, State.LoadingSector }, states);
            var gs = GameSession.Instance;
            // These values come from the server's player load. The faction-3 player arrives with
            // 5000 credits, and the last sector also becomes the current sector key.
            Assert.Equal(("Kira", 3, 5000L, "corsair-haven", "corsair-haven"), (gs.Username, gs.Level, gs.Credits, gs.LastSector, gs.CurrentSectorKey));
            Assert.Equal("Game", SceneManager.GetActiveScene().name);
            // The main menu is unloaded while the persistent UI scene stays loaded alongside Game.
            Assert.False(Loaded("MainMenu"));
            Assert.True(Loaded("PersistentUI"));
            Assert.True(Until(() => ChatClient.Instance.IsConnected));                // the chat connects once logged in
        }

        [Fact]
        public void PlayStartsTheTutorialForANewPlayer()
        {
            var menu = MenuAfterBoot(Server().CreatePlayer("Nova"));
            // The session flag is set to true on purpose. Reaching the tutorial therefore shows
            // that the server's unfinished tutorial decided the route.
            GameSession.Instance.TutorialDone = true;                               // the server's word counts, not the session's

            Click(menu, "playButton");
            Assert.True(SceneLoadDone("TutorialSektor"));

            // The tutorial UI scene is loaded alongside the tutorial sector scene.
            Assert.True(Loaded("TutorialUI"));
            Assert.Equal("tutorial", GameSession.Instance.CurrentSectorKey);
            // After the tutorial scene loads, the state stays at LoadingSector.
            Assert.Equal(State.LoadingSector, GameStateManager.Instance.CurrentState);
        }

        [Fact]
        public void PlayWithoutLoginIsRefused()
        {
            // A null token makes the menu behave as if the game was not started through the
            // launcher.
            var menu = MenuAfterBoot(null);
            var states = States();

            Click(menu, "playButton");
            // The loop runs on for a second, so any late state change or scene load would show up
            // in the asserts below.
            EngineLoop.Run(1f);

            // The refusal is decided before any request: no state change, no load, and the menu
            // stays.
            Assert.Equal("Nicht angemeldet — bitte das Spiel über den Launcher starten.", Text(menu, "feedbackLabel"));
            Assert.Equal(Color.red, Label(menu, "feedbackLabel").color);
            Assert.Empty(states);
            Assert.True(Loaded("MainMenu"));
            Assert.False(SceneLoader.IsLoading);
        }

        [Fact]
        public void PlayWithTheServerDownReturnsToWaitingForLogin()
        {
            var menu = MenuAfterBoot("tok-launcher");
            // The auth URL in PlayerPrefs is pointed at an unreachable address after boot, so the
            // request that Play makes fails.
            PlayerPrefs.SetString("sc_auth_url", Down);
            var states = States();

            Click(menu, "playButton");
            // Two transitions are expected: into Authenticating and back out of it.
            Assert.True(EngineLoop.RunUntil(() => states.Count == 2));

            // On a connection error the state returns to WaitingForLogin instead of reaching
            // Authenticated.
            Assert.Equal(new[] { State.Authenticating, State.WaitingForLogin }, states);
            Assert.Equal("Verbindungsfehler. Bitte Launcher neu starten.", Text(menu, "feedbackLabel"));
            Assert.Equal(Color.red, Label(menu, "feedbackLabel").color);
            Assert.True(Loaded("MainMenu"));
            Assert.False(SceneLoader.IsLoading);
        }

        // ── 7.9-7.13 Account panel ──────────────────────────────────────────

        private static AccountPanelController AccountPanel() => SceneObject<AccountPanelController>(WireUi);

        /// <summary>
        /// The names of the shown containers are joined with commas in a fixed order, and the
        /// result is empty if none is shown. A match with one name therefore also proves the other
        /// three are hidden.
        /// </summary>
        private static string View(AccountPanelController panel) =>
            string.Join(",", new[] { "loginContainer", "registerContainer", "playerCardContainer", "passwordResetContainer" }.Where(v => Shown(panel, v)));

        [Fact]
        public void AccountPanelShowsThePlayerCardOfTheSession()
        {
            // The session is filled by hand, with no server involved, as a finished login would
            // leave it.
            var gs = Make<GameSession>();
            gs.Token = "tok-kira";
            gs.Username = "Kira";
            gs.FactionId = 2;
            gs.SetLevel(3);
            // The XP text shows the first and third figures, so (2400, 400, 1500) appears as 2400
            // and 1500 in N0 format.
            gs.SetExperience(2400, 400, 1500);
            gs.SetCredits(5000);

            // The panel is created after the session exists, so its first frame finds the token
            // and opens the player card.
            var panel = AccountPanel();

            Assert.Equal("playerCardContainer", View(panel));
            // The N0 format follows the current culture, so the expected strings are built the
            // same way instead of with fixed separators. Faction id 2 is shown as "Kollektiv der
            // Leere".
            Assert.Equal(("Kira", "Level 3", $"XP: {2400:N0} / {1500:N0}", "Kollektiv der Leere", $"{5000:N0} Cr"),
                         (Text(panel, "playerUsername"), Text(panel, "playerLevel"), Text(panel, "playerXP"),
                          Text(panel, "playerFaction"), Text(panel, "playerCredits")));
        }

        [Fact]
        public void LoginFillsTheSessionAndShowsThePlayerCard()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true, password: "sternenstaub");
            var gs = Make<GameSession>();
            var panel = AccountPanel();
            // With no token in the session, the panel opens on the login container.
            Assert.Equal("loginContainer", View(panel));

            // The spaces around the name are deliberate. The session later holds the name without
            // them, so the input is trimmed.
            Type(panel, "loginUsername", " Kira ");
            Type(panel, "loginPassword", "sternenstaub");
            Click(panel, "loginButton");
            // The loop runs until the success text appears, because the login request completes
            // over several frames.
            Assert.True(EngineLoop.RunUntil(() => Text(panel, "loginFeedback") == "Erfolgreich angemeldet!"));

            // The first player the server creates gets user id 1001. The tutorial flag and last
            // sector are taken from the server's answer.
            Assert.Equal((token, 1001, "Kira", true, "alpha-prime"), (gs.Token, gs.UserId, gs.Username, gs.TutorialDone, gs.LastSector));
            // The switch to the player card is delayed: when the success text appears the login
            // view is still shown, and the card follows within 0.6.
            Assert.Equal("loginContainer", View(panel));
            Assert.True(EngineLoop.RunUntil(() => View(panel) == "playerCardContainer", 0.6f));
            Assert.Equal("Kira", Text(panel, "playerUsername"));
        }

        [Fact]
        public void LoginRefusesEmptyFieldsAWrongPasswordAndADownServer()
        {
            Server().CreatePlayer("Kira", password: "sternenstaub");
            var gs = Make<GameSession>();
            var panel = AccountPanel();
            string Feedback() => Text(panel, "loginFeedback");

            Type(panel, "loginUsername", "Kira");
            // With the password empty, the check runs inside the click's frame with no request, so
            // the text can be read right away.
            Click(panel, "loginButton");
            Assert.Equal("Benutzername und Passwort eingeben.", Feedback());

            Type(panel, "loginPassword", "mondstaub");
            Click(panel, "loginButton");
            // A wrong password reaches the server and comes back as a refusal over several frames.
            Assert.True(EngineLoop.RunUntil(() => Feedback() == "Benutzername oder Passwort falsch."));

            // From here on, requests go to an unreachable URL.
            PlayerPrefs.SetString("sc_auth_url", Down);
            Type(panel, "loginPassword", "sternenstaub");
            Click(panel, "loginButton");
            Assert.True(EngineLoop.RunUntil(() => Feedback() == "Server nicht erreichbar."));

            // After all three failures the feedback is red, no token was stored, the button is
            // usable again, and the view never switches to the card.
            Assert.Equal(Color.red, Label(panel, "loginFeedback").color);
            Assert.Null(gs.Token);
            Assert.True(Get<Button>(panel, "loginButton").interactable);
            EngineLoop.Run(1f);
            Assert.Equal("loginContainer", View(panel));
        }

        [Fact]
        public void RegisterCreatesTheAccountAndPrefillsTheLogin()
        {
            // The server is started with no players.
            Server();
            Make<GameSession>();
            var panel = AccountPanel();
            // The test fills the dropdown options itself, because WireUi gives it an empty
            // dropdown. Value 2 then selects the third entry.
            Get<TMP_Dropdown>(panel, "regFaction").AddOptions(new List<string> { "Terranische Republik", "Kollektiv der Leere", "Freie Korsaren" });
            // A leftover login password is typed in, so the test can see that a successful
            // registration clears it.
            Type(panel, "loginPassword", "alt");

            Click(panel, "toRegisterButton");
            Assert.Equal("registerContainer", View(panel));
            Type(panel, "regUsername", "Mara");
            Type(panel, "regEmail", "mara@example.org");
            Type(panel, "regPassword", "kometen");
            Type(panel, "regPasswordConfirm", "kometen");
            // Index 2 is saved as faction id 3 (index plus one), as the account check below shows.
            Get<TMP_Dropdown>(panel, "regFaction").value = 2;
            Click(panel, "registerButton");
            Assert.True(EngineLoop.RunUntil(() => View(panel) == "loginContainer"));

            // After registration the login name is prefilled, the password field is emptied, and a
            // prompt to log in is shown.
            Assert.Equal(("Mara", "", "Account erstellt! Bitte anmelden."),
                         (Get<TMP_InputField>(panel, "loginUsername").text, Get<TMP_InputField>(panel, "loginPassword").text, Text(panel, "loginFeedback")));
            // The login goes to the server as another client would make it, and the returned token
            // is used to read the stored account.
            var login = Api("POST", "/auth/login", json: "{\"username\":\"Mara\",\"password\":\"kometen\"}");
            Assert.Equal(200, login.status);
            var account = Saved((string)login.body["token"]);
            // A new account stores the chosen faction and an unfinished tutorial.
            Assert.Equal((3, false), ((int)account["factionId"], (bool)account["tutorialDone"]));
        }

        [Fact]
        public void RegisterChecksTheFieldsThePasswordsAndTakenNames()
        {
            Server().CreatePlayer("Kira");
            Make<GameSession>();
            var panel = AccountPanel();
            Click(panel, "toRegisterButton");
            // The helper waits only while the feedback ends in an ellipsis, so the text of a
            // pending request is not read as the result. The RunUntil result is ignored; the
            // returned text is what gets asserted.
            string Register(string user, string email, string pass, string confirm)
            {
                Type(panel, "regUsername", user);
                Type(panel, "regEmail", email);
                Type(panel, "regPassword", pass);
                Type(panel, "regPasswordConfirm", confirm);
                Click(panel, "registerButton");
                EngineLoop.RunUntil(() => !Text(panel, "registerFeedback").EndsWith("…"));
                return Text(panel, "registerFeedback");
            }

            // The checks fail in this order: an empty field; passwords that differ only in case; a
            // five-character password below the six minimum; and a name the server already holds.
            Assert.Equal("Alle Felder ausfüllen.", Register("Mara", "", "kometen", "kometen"));
            Assert.Equal("Passwörter stimmen nicht überein.", Register("Mara", "mara@example.org", "kometen", "kometeN"));
            Assert.Equal("Passwort muss mindestens 6 Zeichen haben.", Register("Mara", "mara@example.org", "komet", "komet"));
            Assert.Equal("Benutzername ist bereits vergeben.", Register("Kira", "kira@example.org", "kometen", "kometen"));

            Assert.Equal(Color.red, Label(panel, "registerFeedback").color);
            Assert.Equal("registerContainer", View(panel));
            // A 401 for the new name shows that none of the refused attempts created an account.
            Assert.Equal(401, Api("POST", "/auth/login", json: "{\"username\":\"Mara\",\"password\":\"kometen\"}").status);
        }

        [Fact]
        public void LoginHiddenWhilePendingTakesTheNextLoginWhenShownAgain()
        {
            Server().CreatePlayer("Kira", password: "sternenstaub");
            Make<GameSession>();
            var panel = AccountPanel();
            Type(panel, "loginUsername", "Kira");
            Type(panel, "loginPassword", "sternenstaub");
            // The click and the hiding happen in the same frame, so the login request is still
            // pending when the panel goes inactive.
            Do(() => { Get<Button>(panel, "loginButton").onClick.Invoke(); panel.gameObject.SetActive(false); });
            // The panel is shown again in a later frame, before the hidden request could have
            // finished.
            Do(() => panel.gameObject.SetActive(true));

            // The button must be usable again after the re-show; otherwise the pending state left
            // by the hidden request would block further logins.
            Assert.True(Get<Button>(panel, "loginButton").interactable);
            Click(panel, "loginButton");
            Assert.True(EngineLoop.RunUntil(() => Text(panel, "loginFeedback") == "Erfolgreich angemeldet!"));
        }

        [Fact]
        public void LogoutEndsTheSessionOnTheServerAndShowsTheLogin()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true);
            // The session is filled as a successful login would leave it, with the server's token.
            var gs = Make<GameSession>();
            (gs.Token, gs.UserId, gs.Username, gs.TutorialDone, gs.LastSector) = (token, 1001, "Kira", true, "alpha-prime");
            var panel = AccountPanel();
            Assert.Equal("playerCardContainer", View(panel));

            Click(panel, "logoutButton");
            Assert.True(EngineLoop.RunUntil(() => View(panel) == "loginContainer"));

            // Logout resets the fields to empty strings, zero and false, not to null.
            Assert.Equal(("", 0, "", false, ""), (gs.Token, gs.UserId, gs.Username, gs.TutorialDone, gs.LastSector));
            // The old token is refused by the server afterwards, which shows that logout ended the
            // session there as well.
            Assert.Equal(401, Api("GET", "/api/player/load", token).status);
        }

        [Fact]
        public void QuitPopupConfirmClearsTheSessionAndLoadsTheLoginScene()
        {
            var gs = Make<GameSession>();
            (gs.Token, gs.Username, gs.TutorialDone, gs.FactionId) = ("tok-kira", "Kira", true, 1);
            // The popup's panel starts hidden once the popup has run its first frame.
            var popup = SceneObject<QuitPopup>(WireUi);
            Assert.False(popup.popupPanel.activeSelf);

            // Show is called directly, outside a loop frame, and takes effect at once.
            popup.Show();
            Assert.True(popup.popupPanel.activeSelf);
            // Cancel only hides the panel and leaves the session as it was.
            Click(popup, "cancelButton");
            Assert.False(popup.popupPanel.activeSelf);
            Assert.Equal("Kira", gs.Username);

            popup.Show();
            Click(popup, "confirmButton");
            // One more step lets the scene load started by confirm complete.
            EngineLoop.Step();

            Assert.Equal("Login", SceneManager.GetActiveScene().name);
            // Quitting clears these fields to null, unlike logout's empty strings, and returns to
            // the Login scene.
            Assert.Equal((null, null, false, 0), (gs.Token, gs.Username, gs.TutorialDone, gs.FactionId));
        }

        [Fact]
        public void QuitPopupInactiveInTheSceneOpensOnItsFirstShow()
        {
            // The popup object stays inactive, as it can be in the scene before anything shows it.
            var popup = SceneObject<QuitPopup>(WireUi, activate: false);
            // Show runs on the inactive object inside a frame, and a further step follows; the
            // panel is shown after that.
            Do(popup.Show);
            EngineLoop.Step();
            Assert.True(popup.popupPanel.activeSelf);
        }

        [Fact]
        public void PasswordResetSendsTheLinkAndReturnsToTheLogin()
        {
            Server().CreatePlayer("Kira", password: "sternenstaub", email: "kira@example.org");
            Make<GameSession>();
            var panel = AccountPanel();

            Click(panel, "toPasswordResetButton");
            Assert.Equal("passwordResetContainer", View(panel));
            // The spaces around the address are deliberate; the matching account is still found,
            // so the input is trimmed.
            Type(panel, "resetEmail", " kira@example.org ");
            Click(panel, "resetButton");
            Assert.True(EngineLoop.RunUntil(() => Text(panel, "resetFeedback") == "Reset-Link per E-Mail verschickt."));

            // A successful reset uses white feedback, not red.
            Assert.Equal(Color.white, Label(panel, "resetFeedback").color);
            Assert.Equal("passwordResetContainer", View(panel));
            // The panel stays on the reset view when the success text appears, then returns to the
            // login within 2.1.
            Assert.True(EngineLoop.RunUntil(() => View(panel) == "loginContainer", 2.1f));
        }

        [Fact]
        public void PasswordResetNeedsAnEmailAddressOfAnAccount()
        {
            Server().CreatePlayer("Kira", email: "kira@example.org");
            Make<GameSession>();
            var panel = AccountPanel();
            Click(panel, "toPasswordResetButton");

            // An address without an at sign is refused locally, in the click's frame, without any
            // request.
            Type(panel, "resetEmail", "kira.example.org");
            Click(panel, "resetButton");
            Assert.Equal("Bitte gültige E-Mail-Adresse eingeben.", Text(panel, "resetFeedback"));

            Type(panel, "resetEmail", "niemand@example.org");
            Click(panel, "resetButton");
            // An address with no matching account is refused by the server, so the loop runs until
            // its answer arrives.
            Assert.True(EngineLoop.RunUntil(() => Text(panel, "resetFeedback") == "Kein Konto mit dieser E-Mail."));
            Assert.Equal(Color.red, Label(panel, "resetFeedback").color);
            // After 2.5, longer than the return delay that follows a success, the panel still
            // shows the reset view, so a failure never returns to the login.
            EngineLoop.Run(2.5f);
            Assert.Equal("passwordResetContainer", View(panel));
        }

        // ── 7.17-7.19 Skill tree, details, training ─────────────────────────

        /// <summary>The skill row prefab: SkillEntryUI with its button, layout group, texts, indent bar and lock overlay.</summary>
        private static GameObject EntryPrefab()
        {
            // The row is made with CreatePrefab so the skill panel can instantiate it as its entry
            // template.
            var row = EngineLoop.CreatePrefab("SkillEntry");
            var ui = row.AddComponent<SkillEntryUI>();
            row.AddComponent<Button>();
            row.AddComponent<HorizontalLayoutGroup>();
            // Part creates a named child under the row and returns the component it adds there.
            T Part<T>(string name) where T : Component
            {
                var part = EngineLoop.CreatePrefab(name);
                part.transform.SetParent(row.transform);
                return part.AddComponent<T>();
            }
            ui.nameText = Part<TextMeshProUGUI>("Name");
            ui.levelText = Part<TextMeshProUGUI>("Level");
            ui.statusText = Part<TextMeshProUGUI>("Status");
            // The indent bar is referenced as a GameObject, the lock overlay as an Image; tests
            // read the overlay's activeSelf through its gameObject.
            ui.indentBar = Part<Image>("IndentBar").gameObject;
            ui.lockOverlay = Part<Image>("Lock");
            return row;
        }

        /// <summary>The logged-in player's session as the load left it, the detail popup and the skill panel, not yet opened.</summary>
        private SkillPanelController SkillPanel(string token)
        {
            // The session holds the token and experience as the player load leaves them. Opening
            // the panel later replaces the spent figure with the server's value.
            var gs = Make<GameSession>();
            gs.Token = token;
            gs.SetExperience(2400, 400, 1500);
            // The detail popup is created and started first, so the panel can be handed a live
            // popup.
            var popup = SceneObject<SkillDetailPopup>(WireUi);
            var entry = EntryPrefab();
            // The panel is wired but left inactive, so Open's activation is what starts the skill
            // load.
            return SceneObject<SkillPanelController>(p => { p.skillEntryPrefab = entry; p.detailPopup = popup; WireUi(p); }, activate: false);
        }

        private static void Open(SkillPanelController panel)
        {
            Do(() => panel.gameObject.SetActive(true));
            // The wait ends when the loading label is hidden and the weapons column has rows.
            Assert.True(EngineLoop.RunUntil(() => !panel.loadingLabel.gameObject.activeSelf && Rows(panel.weaponsContent).Length > 0));
        }

        /// <summary>
        /// Rows reads the direct children of a content transform. A child without SkillEntryUI
        /// would appear as a null entry.
        /// </summary>
        private static SkillEntryUI[] Rows(Transform content) => content.Cast<Transform>().Select(t => t.GetComponent<SkillEntryUI>()).ToArray();
        /// <summary>
        /// Single throws unless exactly one row carries that name, so duplicates also fail the
        /// test.
        /// </summary>
        private static SkillEntryUI Row(Transform content, string name) => Rows(content).Single(r => r.nameText.text == name);
        private static (string, string) Shows(SkillEntryUI row) => (row.levelText.text, row.statusText.text);
        /// <summary>
        /// This reads the session's skill list, not the rows, and throws unless exactly one skill
        /// has the id.
        /// </summary>
        private static GameSession.SkillInfo Skill(int id) => GameSession.Instance.Skills.Single(s => s.Id == id);

        [Fact]
        public void SkillTreeLoadsFromTheServerWithChildrenLockedUntilTheParentHasLevel1()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true);
            // Each training is stamped a day in the past so it is already due and can be completed
            // at once.
            ServerTrain(token, 3, TimeSpan.FromDays(1), complete: true);             // hull plating 1
            for (int i = 0; i < 3; i++) ServerTrain(token, 4, TimeSpan.FromDays(1), complete: true);   // damage control 3/3
            // An ago of zero leaves gunnery level 1 running, with its full minute still ahead.
            ServerTrain(token, 1, TimeSpan.Zero, complete: false);                  // gunnery 1 running
            var panel = SkillPanel(token);
            // A row is placed before opening, to check that the panel clears existing rows when it
            // builds the tree.
            var placed = UnityEngine.Object.Instantiate(panel.skillEntryPrefab, panel.weaponsContent);   // a row put in the scene

            Do(() => panel.gameObject.SetActive(true));
            // In the first frame of opening, the loading label is visible before the server
            // answers.
            Assert.True(panel.loadingLabel.gameObject.activeSelf);
            Open(panel);

            var gs = GameSession.Instance;
            // The counts and the spent experience come from the server's skill answer, not from
            // the session values set earlier.
            Assert.Equal((8, 5, 1500L), (gs.Skills.Count, gs.SkillTrainingTimes.Count, gs.ExperienceSpent));
            // A destroyed Unity object compares equal to null through Unity's overloaded ==, which
            // Assert.Null would not detect. This shows the placed row was destroyed.
            Assert.True(placed == null);
            // Each category column lists a parent skill followed by its child.
            Assert.Equal("Geschützkunde,Schnellfeuer|Rumpfpanzerung,Schadenskontrolle|Triebwerkstechnik,FTL-Kalibrierung|Navigation,Bergbaurechner",
                         string.Join("|", new[] { panel.weaponsContent, panel.hullContent, panel.engineContent, panel.computerContent }
                                              .Select(c => string.Join(",", Rows(c).Select(r => r.nameText.text)))));

            var rapidFire = Row(panel.weaponsContent, "Schnellfeuer");
            Assert.Equal(("Lv 0/5", "►"), Shows(Row(panel.weaponsContent, "Geschützkunde")));
            // The child of an untrained parent gets the locked status text and a lock overlay, and
            // is indented by 32 with its indent bar shown.
            Assert.Equal(("Lv 0/5", "\U0001f512"), Shows(rapidFire));
            Assert.True(rapidFire.lockOverlay.gameObject.activeSelf);
            Assert.Equal((32, true), (rapidFire.GetComponent<HorizontalLayoutGroup>().padding.left, rapidFire.indentBar.activeSelf));
            // A trained skill that is not training has an empty status text.
            Assert.Equal(("Lv 1/5", ""), Shows(Row(panel.hullContent, "Rumpfpanzerung")));
            var damageControl = Row(panel.hullContent, "Schadenskontrolle");
            // A skill at its maximum shows "Max" and no lock overlay.
            Assert.Equal(("Lv 3/3", "Max"), Shows(damageControl));
            Assert.False(damageControl.lockOverlay.gameObject.activeSelf);
            Assert.Equal("\U0001f512", Row(panel.engineContent, "FTL-Kalibrierung").statusText.text);
            // For a one-minute training started just now, the countdown shows 50 to 59 seconds
            // after the load.
            Assert.Matches("^Training: Geschützkunde — 5\\ds$", panel.trainingLabel.text);
        }

        [Fact]
        public void SkillDetailsShowAndTrainStartsTheTrainingOnTheServer()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true);
            var panel = SkillPanel(token);
            var popup = panel.detailPopup;
            Open(panel);
            // The detail popup stays hidden until a row is clicked.
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal("Kein Training aktiv", panel.trainingLabel.text);

            var gunnery = Row(panel.weaponsContent, "Geschützkunde");
            Do(() => gunnery.rowButton.onClick.Invoke());
            Assert.True(popup.gameObject.activeSelf);
            Assert.Equal(("Geschützkunde", "Waffen", "Mehr Schaden mit allen Waffen.", "► +5 % Waffenschaden je Stufe", "Level 0 / 5"),
                         (popup.skillNameText.text, popup.categoryText.text, popup.descText.text, popup.effectText.text, popup.levelText.text));
            // Level 1 of this skill takes one minute to train, and the skill is ready, so the
            // train button is enabled.
            Assert.Equal(("Zeit für Level 1: 1m 00s", "Bereit zum Trainieren", "Trainieren", true),
                         (popup.trainingTimeText.text, popup.statusText.text, popup.trainButtonLabel.text, popup.trainButton.interactable));

            Click(popup, "trainButton");
            // The loop runs until the session marks the skill as training, which happens only
            // after the server accepts the request.
            Assert.True(EngineLoop.RunUntil(() => Skill(1).IsTraining));

            var gs = GameSession.Instance;
            // Starting level 1 spends 100 experience, and the session records the current training
            // with its target level.
            Assert.Equal((100L, "Geschützkunde", 1), (gs.ExperienceSpent, gs.CurrentSkillTraining.SkillName, gs.CurrentSkillTraining.TargetLevel));
            Assert.Equal("►", gunnery.statusText.text);
            Assert.Matches("^Training: Geschützkunde — 5\\ds$", panel.trainingLabel.text);
            Assert.StartsWith("In Training: ", popup.statusText.text);
            // While the skill trains, the button label changes and the button is disabled, so a
            // second start is blocked.
            Assert.Equal(("In Training…", false), (popup.trainButtonLabel.text, popup.trainButton.interactable));
            var server = Api("GET", "/api/skills", token).body;
            Assert.True((bool)server["skills"].Single(s => (int)s["id"] == 1)["isTraining"]);
            // The server's available experience drops to 2300, which is 2400 minus the 100 now
            // spent.
            Assert.Equal(2300L, (long)server["availableXp"]);

            Click(popup, "closeButton");
            Assert.False(popup.gameObject.activeSelf);
        }

        [Fact]
        public void LockedSkillCannotBeTrainedAndARefusedTrainingChangesNothing()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true);
            ServerTrain(token, 5, TimeSpan.Zero, complete: false);                  // thrusters running: one training at a time
            var panel = SkillPanel(token);
            var popup = panel.detailPopup;
            Open(panel);

            // A locked child shows the locked status and a disabled train button.
            Do(() => Row(panel.weaponsContent, "Schnellfeuer").rowButton.onClick.Invoke());
            Assert.Equal(("Gesperrt – Vorgänger-Skill erforderlich", "Gesperrt", false),
                         (popup.statusText.text, popup.trainButtonLabel.text, popup.trainButton.interactable));

            Do(() => Row(panel.hullContent, "Rumpfpanzerung").rowButton.onClick.Invoke());
            Assert.Equal(("Bereit zum Trainieren", true), (popup.statusText.text, popup.trainButton.interactable));
            // The button is enabled here, but the server refuses because another training is
            // already running.
            Click(popup, "trainButton");
            // The refusal appears only in the log, so the test waits for that log line.
            Assert.True(EngineLoop.RunUntil(() => Log.Any(l => l.Contains("Training fehlgeschlagen: Es läuft bereits ein Training"))));

            var gs = GameSession.Instance;
            // After the refusal the skill is not marked as training, spent experience stays at the
            // loaded 100, and no current training is set.
            Assert.Equal((false, 100L), (Skill(3).IsTraining, gs.ExperienceSpent));
            Assert.Null(gs.CurrentSkillTraining);
            Assert.Equal(("Lv 0/5", ""), Shows(Row(panel.hullContent, "Rumpfpanzerung")));
            // The popup keeps its ready status, since nothing was started.
            Assert.Equal("Bereit zum Trainieren", popup.statusText.text);
        }

        [Fact]
        public void FinishedTrainingIsCompletedOnTheServerAndTheCountdownEnds()
        {
            string token = Server().CreatePlayer("Kira", tutorialDone: true);
            ServerTrain(token, 1, TimeSpan.FromSeconds(61), complete: false);       // started 61 s ago: due
            var panel = SkillPanel(token);
            Open(panel);
            var gunnery = Row(panel.weaponsContent, "Geschützkunde");
            // A due training shows as finished before the server has completed it, and the row
            // still shows level 0.
            Assert.Equal("Training: Geschützkunde — Abgeschlossen!", panel.trainingLabel.text);
            Assert.Equal(("Lv 0/5", "►"), Shows(gunnery));

            // The panel completes the due training on the server by itself, and the test only
            // waits for the session's level to change.
            Assert.True(Until(() => Skill(1).CurrentLevel == 1));

            Assert.False(Skill(1).IsTraining);
            // After completion the countdown ends, and the row shows level 1 with an empty status.
            Assert.Equal("Kein Training aktiv", panel.trainingLabel.text);
            Assert.Equal(("Lv 1/5", ""), Shows(gunnery));
            var server = Api("GET", "/api/skills", token).body["skills"].Single(s => (int)s["id"] == 1);
            // The server agrees: level 1, no longer training.
            Assert.Equal((1, false), ((int)server["currentLevel"], (bool)server["isTraining"]));
        }

        // ── 7.24-7.26 Faction choice ────────────────────────────────────────

        private static FactionCard Card(string name) => new FactionCard
        {
            cardObject = new GameObject(name),
            cardButton = new GameObject(name + "Button").AddComponent<Button>(),
            nameText = new GameObject(name + "Name").AddComponent<TextMeshProUGUI>(),
            descriptionText = new GameObject(name + "Description").AddComponent<TextMeshProUGUI>(),
            bonusText = new GameObject(name + "Bonus").AddComponent<TextMeshProUGUI>(),
            highlightImage = new GameObject(name + "Highlight").AddComponent<Image>(),
        };

        /// <summary>The faction scene: the three cards and the controller, with the confirmation popup unless left out.</summary>
        private static FactionSelectController FactionScene(bool confirmation = true)
        {
            // The confirmation popup is created and started first, so FactionConfirmPopup.Instance
            // exists before the controller starts.
            if (confirmation) SceneObject<FactionConfirmPopup>(WireUi);
            return SceneObject<FactionSelectController>(c =>
            {
                // The cards are set into private fields before wiring, so WireUi, which only fills
                // null fields, leaves them as they are.
                Set(c, "terranCard", Card("Terran"));
                Set(c, "voidCard", Card("Void"));
                Set(c, "corsairCard", Card("Corsair"));
                // Without confirmation, only the feedback label is set, so every other reference
                // of the controller, such as the confirm button, stays null.
                if (confirmation) WireUi(c);
                else Set(c, "feedbackLabel", new GameObject("Feedback").AddComponent<TextMeshProUGUI>());
            });
        }

        private static FactionCard CardOf(FactionSelectController c, string card) => Get<FactionCard>(c, card);
        /// <summary>
        /// A card is chosen by invoking its button inside a frame, as a click would.
        /// </summary>
        private static void Choose(FactionSelectController c, string card) => Do(() => CardOf(c, card).cardButton.onClick.Invoke());

        [Fact]
        public void FactionCardsAreFilledAndTheCursorIsFreed()
        {
            // The cursor is locked and hidden before the scene starts, so the test can see the
            // controller release it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            var select = FactionScene();

            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            Assert.Equal(new[] { "Terranische Republik", "Kollektiv der Leere", "Freie Korsaren" },
                         new[] { "terranCard", "voidCard", "corsairCard" }.Select(k => CardOf(select, k).nameText.text));
            Assert.EndsWith("Ihr Heimatsektor: Void Nexus.", CardOf(select, "voidCard").descriptionText.text);
            Assert.Equal("+ 25% Tarnung\n+ Schnellere Überladungen\nStartschiff: Corsair Raider", CardOf(select, "corsairCard").bonusText.text);
            // The confirm button stays disabled until a card is chosen.
            Assert.False(Get<Button>(select, "confirmButton").interactable);
        }

        [Fact]
        public void ChoosingAFactionAsksForConfirmationAndCancelKeepsTheChoiceOpen()
        {
            var gs = Make<GameSession>();
            var select = FactionScene();
            var popup = FactionConfirmPopup.Instance;
            // These are the expected highlight colors of a selected card and an unselected card.
            var selected = new Color(0.23f, 0.5f, 0.82f, 0.8f);
            var normal = new Color(1f, 1f, 1f, 0.3f);

            Choose(select, "terranCard");
            // Choosing a second card moves the highlight to it and resets the first card to the
            // normal color.
            Choose(select, "corsairCard");
            Assert.Equal((normal, selected), (CardOf(select, "terranCard").highlightImage.color, CardOf(select, "corsairCard").highlightImage.color));
            // The confirm label names the chosen faction, and the button becomes usable.
            Assert.Equal(("Mit Freie Korsaren starten", true), (Text(select, "confirmLabel"), Get<Button>(select, "confirmButton").interactable));

            // Confirm only opens the popup, filled with the chosen faction's name, question,
            // description and color.
            Click(select, "confirmButton");
            Assert.True(popup.popupPanel.activeSelf);
            Assert.Equal("Freie Korsaren", popup.factionNameLabel.text);
            Assert.Equal("Möchtest du wirklich <color=#D1B23B>Freie Korsaren</color> beitreten?\n\n<color=yellow>⚠ Diese Entscheidung ist permanent!</color>",
                         popup.confirmationText.text);
            Assert.Equal("Meister der Tarnung und des Überfalls.\nStartsektor: Corsair Haven", popup.descriptionLabel.text);
            Assert.Equal(new Color(0.82f, 0.7f, 0.23f, 1f), popup.highlightImage.color);

            Click(popup, "cancelButton");
            // After cancel, two seconds pass and still nothing was saved, no feedback was shown
            // and no load was started.
            EngineLoop.Run(2f);
            Assert.False(popup.popupPanel.activeSelf);
            Assert.Equal((0, ""), (gs.FactionId, Text(select, "feedbackLabel")));
            Assert.False(SceneLoader.IsLoading);
        }

        [Fact]
        public void ConfirmedFactionIsSavedOnTheServerAndTheGameStarts()
        {
            string token = Server().CreatePlayer("Kira");
            var gs = Make<GameSession>();
            (gs.Token, gs.IsNewPlayer) = (token, true);
            var select = FactionScene();

            Choose(select, "corsairCard");
            Click(select, "confirmButton");
            Click(FactionConfirmPopup.Instance, "confirmButton");
            // The feedback welcomes the player only after the server has saved the faction.
            Assert.True(EngineLoop.RunUntil(() => Text(select, "feedbackLabel") == "Willkommen bei den Freie Korsaren!"));

            // Faction 3 gives the spawn sector "corsair-haven", and the player no longer counts as
            // new.
            Assert.Equal((3, "corsair-haven", false), (gs.FactionId, gs.SpawnSectorId, gs.IsNewPlayer));
            Assert.Equal(3, (int)Saved(token)["factionId"]);
            // The Game scene is not loaded yet when the welcome appears; the load follows
            // afterwards.
            Assert.False(Loaded("Game"));
            Assert.True(SceneLoadDone("Game"));
        }

        [Fact]
        public void WithoutATokenASecondClickKeepsTheFactionLocally()
        {
            var gs = Make<GameSession>();
            gs.IsNewPlayer = true;
            // Without the popup and without a token, the choice never reaches the server.
            var select = FactionScene(confirmation: false);

            Choose(select, "voidCard");
            // The first click on a card only selects it.
            Assert.Equal(0, gs.FactionId);
            // A second click on the same card confirms the choice locally.
            Choose(select, "voidCard");

            // Faction 2 gives the spawn sector "void-nexus", and the game scene loads as it does
            // after a server save.
            Assert.Equal((2, "void-nexus", false, "Willkommen bei den Kollektiv der Leere!"),
                         (gs.FactionId, gs.SpawnSectorId, gs.IsNewPlayer, Text(select, "feedbackLabel")));
            Assert.True(SceneLoadDone("Game"));
        }

        [Fact]
        public void FactionThatCannotBeSavedShowsTheErrorAndStays()
        {
            // The auth URL points to an unreachable server before the scene starts, so saving the
            // faction fails.
            PlayerPrefs.SetString("sc_auth_url", Down);
            var gs = Make<GameSession>();
            gs.Token = "tok-kira";
            var select = FactionScene();

            Choose(select, "terranCard");
            Click(select, "confirmButton");
            Click(FactionConfirmPopup.Instance, "confirmButton");
            Assert.True(EngineLoop.RunUntil(() => Text(select, "feedbackLabel") == "Fehler beim Speichern. Nochmal versuchen."));

            // The error uses a light red, and the canvas group is interactable again so the player
            // can retry.
            Assert.Equal(new Color(1f, 0.35f, 0.35f), Label(select, "feedbackLabel").color);
            Assert.True(Get<CanvasGroup>(select, "canvasGroup").interactable);
            // The session's faction stays 0 because the save failed.
            Assert.Equal(0, gs.FactionId);
            // Two more seconds pass without any scene load, so a failed save keeps the player on
            // the faction choice.
            EngineLoop.Run(2f);
            Assert.False(SceneLoader.IsLoading || Loaded("Game"));
        }
    }
}

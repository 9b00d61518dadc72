/*
 * Tests for the main menu and launcher UI. Each test builds its objects, mostly under an inactive
 * root, and sets their serialized fields by name. It then activates them so Awake, OnEnable and
 * Start run with everything in place. Finally it presses buttons, advances the engine loop and
 * checks texts, colours, active flags and the requests a local server recorded. The helpers build
 * the message popup prefab, the feedback and bug forms, the whole main menu scene, the corporation
 * panel, the server status row and the exit popup. Dispose resets ChannelInfo's cached channel and
 * version, so one test's channel cannot carry into the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using BrasaVia.Core;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Xunit;
using Object = UnityEngine.Object;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Main menu and launcher (jobs 7.1, 7.2, 7.5-7.8, 7.14-7.16, 7.20-7.23, 7.27): each scene built inactive,
    /// wired as the inspector would, then activated; its buttons clicked; what the player sees and what reached the server.</summary>
    public class MainMenuTests : EngineTest
    {
        /// <summary>
        /// Runs the base cleanup first. The finally block makes sure the static ChannelInfo fields
        /// are cleared even if that cleanup throws.
        /// </summary>
        public override void Dispose()
        {
            try { base.Dispose(); }
            finally { FreshProcess(); }
        }

        // ── Host's part ──
        /// <summary>A freshly started game process: ChannelInfo has read neither the command line nor version.txt yet.
        /// A channel given here stands for "-channel x" on the command line, which a test process cannot be given.</summary>
        private static void FreshProcess(string channel = null)
        {
            // _channel and _version are private statics that ChannelInfo keeps for the rest of the
            // process once read, so they are written by reflection. A non-null channel acts as the
            // command-line value. Null lets the next read fall back to the default, which the
            // stable-channel test sees as "stable".
            typeof(ChannelInfo).GetField("_channel", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, channel);
            // With _version null, the next ChannelInfo.Version read looks for version.txt again.
            // The version test depends on this to see a file it has just written.
            typeof(ChannelInfo).GetField("_version", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        }

        /// <summary>
        /// Every widget in these tests is made this way: a named child node with component T added
        /// to it.
        /// </summary>
        private static T Ui<T>(string name, GameObject parent) where T : Component => Node(name, parent).AddComponent<T>();

        /// <summary>Clicks as the EventSystem does: within a frame, on the engine loop, so that an async handler
        /// continues there (as on Unity's main thread) and not on a pool thread.</summary>
        private sealed class Pointer : MonoBehaviour
        {
            /// <summary>
            /// The button to press on the next Update. Null means no click is pending.
            /// </summary>
            public Button Target;
            private void Update()
            {
                // The target is read and cleared before invoking. A handler that clicks again, or
                // a later Step, then cannot fire the same click twice. A Target set during the
                // handler is picked up on the following frame.
                var b = Target;
                Target = null;
                b?.onClick.Invoke();
            }
        }

        /// <summary>
        /// Reuses the Pointer if one exists, otherwise creates one on an object named
        /// "EventSystem". A single Step runs its Update once. When Click returns, the handler's
        /// synchronous part has run; awaited work continues on later steps.
        /// </summary>
        private static void Click(Button button)
        {
            (Object.FindFirstObjectByType<Pointer>() ?? Make<Pointer>("EventSystem")).Target = button;
            EngineLoop.Step();
        }

        /// <summary>
        /// Builds the MessagePopup prefab that the form panels instantiate: title and info texts
        /// plus OK and Cancel buttons, each a child of the prefab.
        /// </summary>
        private static MessagePopup PopupPrefab()
        {
            var prefab = EngineLoop.CreatePrefab("MessagePopup");
            var p = prefab.AddComponent<MessagePopup>();
            (p.txtTitle, p.txtInfo) = (Ui<TextMeshProUGUI>("Title", prefab), Ui<TextMeshProUGUI>("Info", prefab));
            (p.btnGo, p.btnCancel) = (Ui<Button>("OK", prefab), Ui<Button>("Cancel", prefab));
            return p;
        }

        /// <summary>The popup a panel made from its prefab, if any.</summary>
        private static MessagePopup Popup() => Object.FindFirstObjectByType<MessagePopup>(FindObjectsInactive.Include);
        /// <summary>
        /// Popup searches inactive objects too, so a hidden popup is found but then fails the
        /// activeInHierarchy check. The result is true only for a popup that is visible and has
        /// exactly this title.
        /// </summary>
        private static bool PopupShows(string title) => Popup() is { } p && p.gameObject.activeInHierarchy && p.txtTitle.text == title;

        /// <summary>
        /// The widgets a test still needs after FormPanel returns.
        /// </summary>
        private sealed class Form { public GameObject Panel; public TMP_InputField Text; public Button Apply, Close; }

        /// <summary>The feedback or bug-report panel: text field, send and close buttons, the popup prefab.</summary>
        private static Form FormPanel<T>(string name, string textField, GameObject parent, MainMenuController menu = null) where T : MonoBehaviour
        {
            // The panel is not activated here. The caller builds it under an inactive root and
            // activates that root once wiring is done.
            var panel = Node(name, parent);
            var c = panel.AddComponent<T>();
            var f = new Form { Panel = panel, Text = Ui<TMP_InputField>("Text", panel), Apply = Ui<Button>("Send", panel), Close = Ui<Button>("Close", panel) };
            // The text field's serialized name differs by controller: messageField for feedback,
            // descriptionField for bug reports. The caller passes it in.
            Set(c, textField, f.Text);
            Set(c, "applyButton", f.Apply);
            Set(c, "closeButton", f.Close);
            // Each form gets its own popup prefab. Popup() then finds whichever instance the panel
            // created.
            Set(c, "messagePopupPrefab", PopupPrefab());
            // Only the main menu scene passes a menu. The standalone feedback and bug tests leave
            // this field unset.
            if (menu != null) Set(c, "mainMenuController", menu);
            return f;
        }

        /// <summary>
        /// Handles to everything OpenMainMenu builds, so tests can press buttons and read labels
        /// without searching the scene.
        /// </summary>
        private sealed class MenuScene
        {
            public MainMenuController Menu;
            public GameObject Main, Settings, Feedback, BugReport, Credits, License;
            public Button SettingsButton, FeedbackButton, BugReportButton, CreditsButton, LicenseButton, QuitButton;
            public Button SettingsExit, CreditsClose;
            public Form FeedbackForm, BugForm;
            public TextMeshProUGUI Welcome, Status, Username, Version, FeedbackLabel;
            /// <summary>
            /// A fresh array on every call, in fixed order. Shown compares against this order
            /// position by position.
            /// </summary>
            public GameObject[] Panels => new[] { Main, Settings, Feedback, BugReport, Credits, License };
        }

        /// <summary>The MainMenuUI scene: the controller, its six panels (the settings panel is the FS menu with its
        /// footer exit button), the panel controllers pointing back at the menu; activated and started.</summary>
        private static MenuScene OpenMainMenu()
        {
            // Built inactive so that MainMenuController's Awake and Start run only after every
            // field below is wired, when root is activated.
            var root = Inactive("MainMenuUI");
            var s = new MenuScene { Menu = Ui<MainMenuController>("MainMenu", root) };
            // Sets the named field on the controller and returns the value, so each widget can be
            // created, wired and kept in s in one statement.
            T Wire<T>(string field, T value) { Set(s.Menu, field, value); return value; }
            var main = s.Main = Wire("mainMenuPanel", Node("MainMenuPanel", root));
            s.Welcome = Wire("welcomeText", Ui<TextMeshProUGUI>("Welcome", main));
            s.Status = Wire("statusText", Ui<TextMeshProUGUI>("Status", main));
            s.Username = Wire("usernameLabel", Ui<TextMeshProUGUI>("Username", main));
            s.Version = Wire("versionLabel", Ui<TextMeshProUGUI>("Version", main));
            s.FeedbackLabel = Wire("feedbackLabel", Ui<TextMeshProUGUI>("Feedback", main));
            s.SettingsButton = Wire("settingsButton", Ui<Button>("Settings", main));
            s.FeedbackButton = Wire("feedbackButton", Ui<Button>("Feedback", main));
            s.BugReportButton = Wire("bugReportButton", Ui<Button>("BugReport", main));
            s.CreditsButton = Wire("creditsButton", Ui<Button>("Credits", main));
            s.LicenseButton = Wire("licenseButton", Ui<Button>("License", main));
            s.QuitButton = Wire("quitButton", Ui<Button>("Quit", main));

            s.Settings = Wire("settingsPanel", Node("SettingsPanel", root));
            s.Settings.AddComponent<FSMenuController>();
            // The exit button is assigned to no field. Only its place under
            // FooterContainer/ExitContainer links it to the settings panel. The panel test expects
            // a click on it to bring the main panel back.
            s.SettingsExit = Ui<Button>("Exit", Node("ExitContainer", Node("FooterContainer", s.Settings)));
            // These forms get the menu, so their Close buttons return to the main panel. In the
            // standalone tests, closing does not go through the menu.
            s.FeedbackForm = FormPanel<FeedbackPanelController>("FeedbackPanel", "messageField", root, s.Menu);
            s.Feedback = Wire("feedbackPanel", s.FeedbackForm.Panel);
            s.BugForm = FormPanel<BugReportPanelController>("BugReportPanel", "descriptionField", root, s.Menu);
            s.BugReport = Wire("bugReportPanel", s.BugForm.Panel);
            s.Credits = Wire("creditsPanel", Node("CreditsPanel", root));
            var credits = s.Credits.AddComponent<CreditsPanelController>();
            // The assignment inside the call also stores the close button in s.CreditsClose for
            // the tests.
            Set(credits, "closeButton", s.CreditsClose = Ui<Button>("Close", s.Credits));
            Set(credits, "mainMenuController", s.Menu);
            // The license panel has no controller and no close button. The panel test only checks
            // that it opens.
            s.License = Wire("licensePanel", Node("LicensePanel", root));
            // Activation runs Awake and OnEnable on all the controllers. The following Step lets
            // their Start methods run.
            root.SetActive(true);
            EngineLoop.Step();
            return s;
        }

        /// <summary>
        /// Passes only when exactly the given panel has its own activeSelf set. After the settings
        /// button, for example, the expected flags are false, true, false, false, false, false.
        /// </summary>
        private static void Shown(MenuScene s, GameObject panel)
            => Assert.Equal(s.Panels.Select(p => p == panel), s.Panels.Select(p => p.activeSelf));

        // ── 7.1 Panels and the way back ──
        [Fact]
        public void MainMenu_EachButtonShowsItsPanelAlone_AndEachPanelLeadsBackToTheMenu()
        {
            var s = OpenMainMenu();
            Shown(s, s.Main);

            // Invoked directly rather than through Click, because these handlers finish
            // synchronously and the state is checked at once.
            s.SettingsButton.onClick.Invoke();
            Shown(s, s.Settings);
            // Closing settings must give the main panel back, so the following check expects Main
            // alone.
            s.SettingsExit.onClick.Invoke();           // FSMenuController.Close → OnMenuClosed
            Shown(s, s.Main);

            // Each tuple holds the opening button, the panel it should show and the button that
            // closes it.
            foreach (var (open, panel, close) in new[]
            {
                (s.FeedbackButton, s.Feedback, s.FeedbackForm.Close), (s.BugReportButton, s.BugReport, s.BugForm.Close),
                (s.CreditsButton, s.Credits, s.CreditsClose),
            })
            {
                open.onClick.Invoke();
                Shown(s, panel);
                close.onClick.Invoke();
                Shown(s, s.Main);
            }

            // The license panel is checked last because nothing here leads back from it.
            s.LicenseButton.onClick.Invoke();
            Shown(s, s.License);
        }

        // ── 7.2 Labels ──
        [Fact]
        public void MainMenu_LoggedIn_WelcomesThePlayer_ShowsVersionWithChannelBadge_AndTheFeedbackLine()
        {
            // Acts as a "-channel beta" argument, which is where the BETA badge in the version
            // label comes from.
            FreshProcess("beta");
            // A GameSession with a username counts as logged in here: the welcome text shows and
            // the status line stays hidden.
            Make<GameSession>().Username = "Mira";
            var s = OpenMainMenu();

            Assert.Equal(("Welcome back, Mira!", true, false), (s.Welcome.text, s.Welcome.gameObject.activeSelf, s.Status.gameObject.activeSelf));
            Assert.Equal("Mira", s.Username.text);
            // Version "0.1" gets a "v" prefix plus the coloured badge. richText must be on, or the
            // colour tag would show as literal text.
            Assert.Equal(("v0.1 <color=#FFB300>[BETA]</color>", true), (s.Version.text, s.Version.richText));

            // True marks the message as an error, which is why the label turns red.
            s.Menu.SetFeedback("Verbindungsfehler. Bitte Launcher neu starten.", true);
            Assert.Equal(("Verbindungsfehler. Bitte Launcher neu starten.", Color.red), (s.FeedbackLabel.text, s.FeedbackLabel.color));
            // A trip into the credits and back through its close button resets the feedback line
            // to empty text in white.
            s.CreditsButton.onClick.Invoke();
            s.CreditsClose.onClick.Invoke();
            Assert.Equal(("", Color.white), (s.FeedbackLabel.text, s.FeedbackLabel.color));
        }

        // ── 7.5 Credits roll ──
        [Fact]
        public void Credits_FillAndStartAtTheTop_WaitThreeSeconds_ScrollDown_AndStopWhenThePlayerScrolls()
        {
            // The credits controller is built alone here, without the main menu.
            var root = Inactive("MainMenuUI");
            var panel = Node("CreditsPanel", root);
            var credits = panel.AddComponent<CreditsPanelController>();
            var scroll = Ui<ScrollRect>("Scroll", panel);
            var text = Ui<TextMeshProUGUI>("CreditsText", panel);
            Set(credits, "creditsScrollRect", scroll);
            Set(credits, "creditsText", text);
            // A leftover position of 0.4 shows that opening the panel moves the roll back to the
            // top, which is 1 in ScrollRect's vertical normalized range.
            scroll.verticalNormalizedPosition = 0.4f;   // where the last visit left it

            // Activation alone fills the text and resets the position, before any frame has run.
            root.SetActive(true);
            Assert.Contains("© 2026 Bluefin Interactive", text.text);
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            // 2.9 s is still inside the three-second pause, so the position must not have moved
            // yet.
            EngineLoop.Run(2.9f);
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            // After 7 s in total, the roll has run for 4 s after its 3 s pause: 1 − 4 × 0.05 =
            // 0.8. The range allows for the last frame's step.
            EngineLoop.Run(4.1f);                       // 4 s at 0.05 per second
            Assert.InRange(scroll.verticalNormalizedPosition, 0.79f, 0.81f);

            // A drag let go with inertia: the ScrollRect moves on and reports a place the roll did not set.
            scroll.verticalNormalizedPosition = 0.5f;
            // A value change the roll did not cause counts as the player scrolling. The later
            // check shows the roll then leaves 0.5 alone for 2 s.
            scroll.onValueChanged.Invoke(new Vector2(0f, 0.5f));
            EngineLoop.Run(2f);
            Assert.Equal(0.5f, scroll.verticalNormalizedPosition);
        }

        // ── 7.6 Feedback ──
        [Fact]
        public void Feedback_Send_PostsMessageWithPlayerAndVersion_ThenErfolgPopup_AndClearsTheField()
        {
            // The local server records each request as a path and a JSON body. The asserts below
            // read both.
            var server = Server();
            var gs = Make<GameSession>();
            (gs.UserId, gs.Username) = (7, "Mira");
            var root = Inactive("Canvas");
            var f = FormPanel<FeedbackPanelController>("FeedbackPanel", "messageField", root);
            // Text typed before the panel opens is cleared on activation, as the next assert
            // checks.
            f.Text.text = "vom letzten Mal";
            root.SetActive(true);
            Assert.Equal("", f.Text.text);

            f.Text.text = "Tolles Spiel!";
            // Click rather than Invoke, because sending is asynchronous and its continuation has
            // to run on the engine loop.
            Click(f.Apply);
            // Both buttons stay disabled while the request is in flight.
            Assert.False(f.Apply.interactable || f.Close.interactable);
            Assert.True(EngineLoop.RunUntil(() => PopupShows("Erfolg"), 30f));
            // The popup is a new instance, so its Start runs on this step. It must not hide a
            // popup that Show has already opened.
            EngineLoop.Step();                          // the new popup's Start keeps it shown
            Assert.True(PopupShows("Erfolg"));
            Assert.Equal("Feedback erfolgreich gesendet! Danke für deine Rückmeldung.", Popup().txtInfo.text);
            // Only after success is the field cleared and are both buttons enabled again.
            Assert.Equal(("", true, true), (f.Text.text, f.Apply.interactable, f.Close.interactable));

            var (path, body) = Assert.Single(server.Reports);
            // The category defaults to "Sonstiges". game_version is ChannelInfo.Version ("0.1"),
            // whereas the bug report sends Application.version.
            Assert.Equal(("/feedback", 7, "Mira", "Sonstiges", "Tolles Spiel!", "0.1"),
                (path, (int)body["user_id"], (string)body["username"], (string)body["category"], (string)body["message"], (string)body["game_version"]));
            AssertStamped("Feedback vom ", (string)body["subject"]);

            // OK on an information popup only hides it.
            Popup().btnGo.onClick.Invoke();
            Assert.False(Popup().gameObject.activeSelf);
        }

        /// <summary>"prefix dd.MM.yyyy HH:mm", the time of sending.</summary>
        private static void AssertStamped(string prefix, string text)
        {
            // The stamp is parsed in the invariant culture with the exact pattern. Any other
            // separator or field order throws and fails the test.
            Assert.StartsWith(prefix, text);
            var at = DateTime.ParseExact(text.Substring(prefix.Length), "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            // The stamp is cut to whole minutes, so it trails the current time by under a minute
            // plus the test's run time. The 0–2 minute window allows for that, and a stamp in the
            // future fails.
            Assert.InRange((DateTime.Now - at).TotalMinutes, 0, 2);
        }

        // ── 7.7 Bug report ──
        [Fact]
        public void BugReport_Send_PostsDescriptionWithSystemData_AsGuestWithoutSession_ThenErfolgAndClearedForm()
        {
            // No GameSession is made, so the report goes out as a guest.
            var server = Server();
            var root = Inactive("Canvas");
            var f = FormPanel<BugReportPanelController>("BugReportPanel", "descriptionField", root);
            // No menu is passed, so the form stands alone and is never closed here.
            root.SetActive(true);

            f.Text.text = "Schiff fällt durch die Station.";
            Click(f.Apply);
            Assert.False(f.Apply.interactable || f.Close.interactable);
            Assert.True(EngineLoop.RunUntil(() => PopupShows("Erfolg"), 30f));
            Assert.Equal("Bug-Report erfolgreich gesendet! Danke für deine Hilfe.", Popup().txtInfo.text);
            Assert.Equal(("", true, true), (f.Text.text, f.Apply.interactable, f.Close.interactable));

            var (path, body) = Assert.Single(server.Reports);
            // A guest is sent as user_id 0 and username "Guest". Severity defaults to "Mittel" and
            // the steps field is left empty.
            Assert.Equal(("/bug-reports", 0, "Guest", "Mittel", "Schiff fällt durch die Station.", ""),
                (path, (int)body["user_id"], (string)body["username"], (string)body["severity"], (string)body["description"], (string)body["steps_to_reproduce"]));
            // The system fields come straight from Unity's Application and SystemInfo, read at the
            // time of sending.
            Assert.Equal((Application.version, Application.unityVersion, SystemInfo.operatingSystem),
                ((string)body["game_version"], (string)body["unity_version"], (string)body["os"]));
            AssertStamped("Bug-Report vom ", (string)body["title"]);
        }

        // ── 7.8 Message popup ──
        [Fact]
        public void MessagePopup_HidesAtStart_ShowsTitleTextAndCancelOnlyWithItsCallback_ButtonsHideThenCallBack()
        {
            // An instance made from the prefab. The Step runs its Start, which hides it until Show
            // is called.
            var popup = Object.Instantiate(PopupPrefab());
            EngineLoop.Step();
            Assert.False(popup.gameObject.activeSelf);

            var calls = new List<string>();
            // The cancel callback records whether the popup was still visible when it ran. That
            // shows the popup hides before the callback is called.
            popup.Show("Frage", "Wirklich löschen?", () => calls.Add("ok"), () => calls.Add($"cancel, shown={popup.gameObject.activeSelf}"));
            Assert.Equal(("Frage", "Wirklich löschen?", true, true),
                (popup.txtTitle.text, popup.txtInfo.text, popup.gameObject.activeSelf, popup.btnCancel.gameObject.activeSelf));
            popup.btnCancel.onClick.Invoke();
            // Only the cancel callback ran, and it ran after the popup was hidden. The OK callback
            // was not touched.
            Assert.Equal(new[] { "cancel, shown=False" }, calls);

            // The overload with only a text uses the title "Hinweis" and hides the Cancel button.
            popup.Show("Gespeichert.", () => calls.Add($"ok, shown={popup.gameObject.activeSelf}"));
            Assert.Equal(("Hinweis", "Gespeichert.", true, false),
                (popup.txtTitle.text, popup.txtInfo.text, popup.gameObject.activeSelf, popup.btnCancel.gameObject.activeSelf));
            popup.btnGo.onClick.Invoke();
            // OK also hides first, then calls back. The list keeps the earlier cancel entry in
            // front.
            Assert.Equal(new[] { "cancel, shown=False", "ok, shown=False" }, calls);
        }

        // ── 7.14 Corporation panel ──
        private static TabPanelController.TabEntry[] Tabs(GameObject panel, params string[] names) => names
            .Select(t => new TabPanelController.TabEntry { tabButton = Ui<Button>("Tab_" + t, panel), tabContent = Node("Content_" + t, panel) })
            .ToArray();

        /// <summary>
        /// The tabs are in a fixed order. Index 3 is the founding tab, and all founding widgets are
        /// placed in its content.
        /// </summary>
        private static (CorpPanelController corp, TabPanelController.TabEntry[] tabs) OpenCorpPanel()
        {
            var panel = Inactive("CorpPanel");
            var corp = panel.AddComponent<CorpPanelController>();
            corp.tabs = Tabs(panel, "Übersicht", "Mitglieder", "Kriege", "Gründen");
            var found = corp.tabs[3].tabContent;
            corp.foundNameInput = Ui<TMP_InputField>("Name", found);
            corp.foundTagInput = Ui<TMP_InputField>("Tag", found);
            corp.foundButton = Ui<Button>("Found", found);
            corp.foundCostText = Ui<TextMeshProUGUI>("Cost", found);
            corp.foundStatusText = Ui<TextMeshProUGUI>("Status", found);
            // The panel is activated only after its public fields are set, and the Step then runs
            // its Start.
            panel.SetActive(true);
            EngineLoop.Step();
            return (corp, corp.tabs);
        }

        [Fact]
        public void CorpPanel_WithoutCorp_ShowsOnlyTheFoundTab_AndFoundingReportsSuccess()
        {
            var (corp, tabs) = OpenCorpPanel();
            // With no corporation, only the founding tab's button and content are active.
            Assert.Equal(new[] { false, false, false, true }, tabs.Select(t => t.tabButton.gameObject.activeSelf));
            Assert.Equal(new[] { false, false, false, true }, tabs.Select(t => t.tabContent.activeSelf));
            // The founding cost is shown with "." as the thousands separator.
            Assert.Equal("Kosten: 100.000 Credits", corp.foundCostText.text);

            // Spaces around the name and a lowercase tag with a trailing space are still accepted.
            corp.foundNameInput.text = " Sternwacht ";
            corp.foundTagInput.text = "stw ";
            corp.foundButton.onClick.Invoke();
            Assert.Equal("Corp gegründet! (TODO: Backend)", corp.foundStatusText.text);
        }

        // ── 7.15 Social panel ──
        [Fact]
        public void SocialPanel_InviteLeaveAndGroupInvite_ShowTheirStatus_ATabChangeClearsIt()
        {
            // The social panel has two tabs: friends (index 0) and group (index 1). The invite
            // field and button sit in the first, the group buttons in the second.
            var panel = Inactive("SocialPanel");
            var social = panel.AddComponent<SocialPanelController>();
            social.tabs = Tabs(panel, "Freunde", "Gruppe");
            social.inviteInputField = Ui<TMP_InputField>("Invite", social.tabs[0].tabContent);
            social.inviteButton = Ui<Button>("InviteButton", social.tabs[0].tabContent);
            social.leaveGroupButton = Ui<Button>("Leave", social.tabs[1].tabContent);
            social.inviteToGroupButton = Ui<Button>("InviteToGroup", social.tabs[1].tabContent);
            // The status text hangs on the panel itself, not inside a tab, so both tabs share it.
            social.statusText = Ui<TextMeshProUGUI>("Status", panel);
            panel.SetActive(true);
            EngineLoop.Step();
            var status = social.statusText;
            // No status is shown until an action sets one.
            Assert.False(status.gameObject.activeSelf);

            // The name is trimmed in the message, and the input is cleared after the invite is
            // sent.
            social.inviteInputField.text = "  Kira ";
            social.inviteButton.onClick.Invoke();
            Assert.Equal(("Einladung gesendet an: Kira", true, ""), (status.text, status.gameObject.activeSelf, social.inviteInputField.text));
            // The field is now empty, so the same button only asks for a name.
            social.inviteButton.onClick.Invoke();
            Assert.Equal("Bitte Namen eingeben.", status.text);

            // Switching tabs clears and hides the status while showing the group tab's content.
            social.tabs[1].tabButton.onClick.Invoke();
            Assert.Equal(("", false, true), (status.text, status.gameObject.activeSelf, social.tabs[1].tabContent.activeSelf));
            social.leaveGroupButton.onClick.Invoke();
            Assert.Equal("Gruppe verlassen.", status.text);
            social.inviteToGroupButton.onClick.Invoke();
            // Each group action shows its own status line again.
            Assert.Equal(("Gruppeneinladung gesendet.", true), (status.text, status.gameObject.activeSelf));
        }

        // ── 7.16 Patch notes ──
        [Fact]
        public void UpdatesPanel_ShowsItsTitleAndTheSixPatchNoteEntries()
        {
            var panel = Inactive("UpdatesTab");
            var updates = panel.AddComponent<UpdatesPanelUI>();
            // Each entry prefab holds two texts. GetComponentsInChildren returns them in child
            // order, so index 0 is the headline and index 1 is the body.
            var entry = EngineLoop.CreatePrefab("NewsEntry");
            Ui<TextMeshProUGUI>("Headline", entry);
            Ui<TextMeshProUGUI>("Body", entry);
            Set(updates, "entryPrefab", entry);
            Set(updates, "titleText", Ui<TextMeshProUGUI>("Title", panel));
            var content = Node("Content", panel);
            Set(updates, "contentParent", content.transform);
            panel.SetActive(true);
            EngineLoop.Step();

            Assert.Equal("Updates & Patch Notes", Get<TMP_Text>(updates, "titleText").text);
            // Every child of Content is one instantiated entry, read in transform order.
            var shown = content.transform.Cast<Transform>().Select(e => e.GetComponentsInChildren<TextMeshProUGUI>()).ToList();
            // Six entries, newest version first, with the known-issues entry last.
            Assert.Equal(new[]
            {
                "Version 0.8.5 - Account-System Überarbeitung", "Version 0.8.0 - Mining & Crafting Update", "Version 0.7.5 - Combat Rebalance",
                "Version 0.7.0 - Ruhm-System", "Version 0.6.0 - Tutorial & Onboarding", "Bekannte Probleme",
            }, shown.Select(t => t[0].text));
            // Bodies are bullet lines separated by "\n".
            Assert.StartsWith("• Neues Account-Panel mit Spieler-Card\n", shown[0][1].text);
            Assert.EndsWith("\nFixes folgen in Version 0.8.6", shown[5][1].text);
        }

        // ── 7.20 Version label ──
        [Fact]
        public void VersionDisplay_ShowsVersionBuildDateAndBetaTag()
        {
            // The beta channel adds the amber BETA badge after the date.
            FreshProcess("beta");
            var root = Inactive("Canvas");
            var text = Ui<TextMeshProUGUI>("Version", root);
            Set(Ui<VersionDisplay>("VersionManager", root), "versionText", text);
            root.SetActive(true);
            EngineLoop.Step();

            // The expected build date is the last-write time of Application.dataPath, in the same
            // pattern the label uses.
            string built = File.GetLastWriteTime(Application.dataPath).ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            Assert.Equal(($"v0.1 ({built}) <color=#FFB300>[BETA]</color>", true), (text.text, text.richText));
        }

        // ── 7.21 Version and channel ──
        [Fact]
        public void ChannelInfo_StableWithoutChannelArgument_VersionFromVersionTxtElseTheApplication_AndBuildInfo()
        {
            // With no channel given, ChannelInfo reports stable, and stable gets an empty label,
            // meaning no badge.
            FreshProcess();
            Assert.Equal(("stable", true, false, false, ""),
                (ChannelInfo.Channel, ChannelInfo.IsStable, ChannelInfo.IsBeta, ChannelInfo.IsAlpha, ChannelInfo.ChannelLabel));
            // Without version.txt the version falls back to the application's own, "0.1".
            Assert.Equal("0.1", ChannelInfo.Version);

            // version.txt is looked up in the parent of the data folder.
            string file = Path.Combine(Path.GetDirectoryName(Application.dataPath), "version.txt");   // the game folder, beside the executable
            try
            {
                // The surrounding space and the trailing newline are trimmed away, as the next
                // assert shows.
                File.WriteAllText(file, " 3.13_b89\n");
                // Needed because the version is cached after the first read; without the reset,
                // "0.1" would still be returned.
                FreshProcess();
                // The finally block deletes the file, so later tests see the fallback version
                // again.
                Assert.Equal("3.13_b89", ChannelInfo.Version);
            }
            finally { File.Delete(file); }

            // BuildInfo's values are fixed in the build. FullVersion puts the build number in
            // parentheses, while DetailedVersion joins it with "+" and adds two more fields in
            // parentheses.
            Assert.Equal("v0.1.1026 (Build 1785135207)", BuildInfo.FullVersion);
            Assert.Equal("v0.1.1026+1785135207 (ef031328, main)", BuildInfo.DetailedVersion);
        }

        // ── 7.22 Server status ──
        private static ServerStatusUI OpenServerStatus()
        {
            // Two status dots and three labels, all public fields on ServerStatusUI. They are set
            // before activation so the first check has them.
            var root = Inactive("Launcher");
            var ui = Ui<ServerStatusUI>("ServerStatus", root);
            (ui.authDot, ui.zoneDot) = (Ui<Image>("AuthDot", root), Ui<Image>("ZoneDot", root));
            (ui.authLabel, ui.zoneLabel, ui.combinedLabel) = (Ui<TextMeshProUGUI>("AuthLabel", root), Ui<TextMeshProUGUI>("ZoneLabel", root), Ui<TextMeshProUGUI>("Combined", root));
            // The first check starts as soon as the component runs, so a test starts its server
            // before calling this.
            root.SetActive(true);
            EngineLoop.Step();
            return ui;
        }

        /// <summary>
        /// All six values are compared as one tuple, so a failure shows every dot and label
        /// together.
        /// </summary>
        private static void AssertStatus(ServerStatusUI ui, Color auth, string authText, Color zone, string zoneText, string combined, Color combinedColour)
            => Assert.Equal((auth, authText, zone, zoneText, combined, combinedColour),
                (ui.authDot.color, ui.authLabel.text, ui.zoneDot.color, ui.zoneLabel.text, ui.combinedLabel.text, ui.combinedLabel.color));

        [Fact]
        public void ServerStatus_ChecksAtOnce_ShowsOnline_AndEveryThirtySecondsAgain_OfflineWhenTheServerIsGone()
        {
            // The server has to be listening before OpenServerStatus, because the first check runs
            // at once.
            var server = Server();
            var ui = OpenServerStatus();
            // The colours are read from the component's own fields, so the asserts follow whatever
            // the inspector sets.
            Color green = ui.colorOnline, red = ui.colorOffline, yellow = ui.colorChecking;
            // Before any answer arrives, both dots are yellow and both labels read "Verbinde …".
            Assert.Equal((yellow, "Verbinde …", yellow, "Verbinde …"), (ui.authDot.color, ui.authLabel.text, ui.zoneDot.color, ui.zoneLabel.text));

            // The first check must report online within 10 s of engine time.
            Assert.True(EngineLoop.RunUntil(() => ui.combinedLabel.text == "● Server online", 10f));
            AssertStatus(ui, green, "Auth", green, "Zones", "● Server online", green);

            server.Stop();
            // 25 s after the server stops, the last successful result still stands, because the
            // next check is not due yet.
            EngineLoop.Run(25f);
            Assert.Equal("● Server online", ui.combinedLabel.text);
            // Within 15 more seconds the 30-second check comes round, fails, and the row switches.
            Assert.True(EngineLoop.RunUntil(() => ui.combinedLabel.text != "● Server online", 15f));
            AssertStatus(ui, red, "Auth (offline)", red, "Zones (offline)", "✕ Server nicht erreichbar", red);
        }

        // ── 7.23 UI raycast diagnostic ──
        [Fact]
        public void UIRaycastDiagnostic_KeepsOneEventSystem_AddsMissingRaycasters_AndLogsTheSetup()
        {
            // Two EventSystems: only this one has an Input System UI module, and it is the one
            // that stays enabled.
            var kept = Make<EventSystem>("EventSystem");
            kept.gameObject.AddComponent<InputSystemUIInputModule>();
            var extra = Make<EventSystem>("EventSystem (Login)");
            // HUD has no GraphicRaycaster. MenuCanvas has one, and is ScreenSpaceCamera with no
            // camera and the default plane distance of 100.
            var hud = Make<Canvas>("HUD");
            var menu = Make<Canvas>("MenuCanvas");
            menu.gameObject.AddComponent<GraphicRaycaster>();
            menu.renderMode = RenderMode.ScreenSpaceCamera;
            Make<UIRaycastDiagnostic>();
            // One Step lets the diagnostic's Start run its checks and repairs.
            EngineLoop.Step();

            Assert.Equal((true, false), (kept.enabled, extra.enabled));
            Assert.NotNull(hud.GetComponent<GraphicRaycaster>());
            // Single shows the existing raycaster on MenuCanvas was kept, and no second one was
            // added.
            Assert.Single(menu.GetComponents<GraphicRaycaster>());
            // Each expected fragment must appear in at least one logged line. The order of the
            // lines is not checked.
            foreach (var line in new[]
            {
                "[EventSystems]</color> Gefunden: 2", "AUTO-FIX: EventSystem 'EventSystem (Login)' deaktiviert.",
                "[Canvases]</color> Gefunden: 2", "RenderMode: ScreenSpaceCamera", "PlaneDistance zu groß (100)",
                "ScreenSpaceCamera Canvas ohne worldCamera", "Canvas 'HUD' hat KEINEN GraphicRaycaster", "AUTO-FIX: GraphicRaycaster hinzugefügt.",
            })
                Assert.Contains(Log, l => l.Contains(line));
        }

        // ── 7.27 Quit or leave to the main menu ──
        private static ExitGamePopup OpenExitPopup()
        {
            // A prefab with the three buttons, then an instance of it. The Step runs the
            // instance's Start, which hides it.
            var prefab = EngineLoop.CreatePrefab("ExitGamePopup");
            var p = prefab.AddComponent<ExitGamePopup>();
            (p.btnGo, p.btnMainMenu, p.btnCancel) = (Ui<Button>("Desktop", prefab), Ui<Button>("MainMenu", prefab), Ui<Button>("Cancel", prefab));
            var popup = Object.Instantiate(p);          // as PersistentUIManager does with exitGamePopupPrefab
            EngineLoop.Step();
            Assert.False(popup.gameObject.activeSelf);
            return popup;
        }

        [Fact]
        public void ExitPopup_MainMenu_ClearsTheZoneSession_LogsOutToWaitingForLogin_AndLoadsTheMenuScenes()
        {
            // PersistentUI is loaded as the single scene and AlphaPrime is added to it, like a
            // session in a zone. The Step lets both loads finish.
            SceneManager.LoadScene("PersistentUI");
            SceneManager.LoadScene("AlphaPrime", LoadSceneMode.Additive);
            EngineLoop.Step();
            var gsm = Make<GameStateManager>();
            var gs = Make<GameSession>();
            (gs.Token, gs.ZoneId, gs.IsDocked, gs.DockedStationName) = ("token", "zone-1", true, "Alpha Station");
            // The transition happens before the handler below subscribes, so the list records only
            // the states the exit button causes.
            gsm.TransitionTo(State.Docked, "im Spiel");
            var states = new List<State>();
            gsm.OnStateChanged += (_, to) => states.Add(to);
            var popup = OpenExitPopup();

            // Opened through the static Instance, which the instantiated popup provides.
            ExitGamePopup.Instance.Show();
            Assert.True(popup.gameObject.activeSelf);
            // Leaving for the main menu first hides the popup, then logs out through two states:
            // LoggingOut, then WaitingForLogin.
            popup.btnMainMenu.onClick.Invoke();
            Assert.False(popup.gameObject.activeSelf);
            Assert.Equal(new[] { State.LoggingOut, State.WaitingForLogin }, states);
            // Zone, docked flag and station name are cleared, while the token stays.
            Assert.Equal(("token", null, false, null), (gs.Token, gs.ZoneId, gs.IsDocked, gs.DockedStationName));

            // Scene loading runs over several frames. The test waits until SceneLoader is idle and
            // MainMenuUI is loaded.
            Assert.True(EngineLoop.RunUntil(() => !SceneLoader.IsLoading && Loaded("MainMenuUI"), 5f));
            // MainMenu becomes the active scene, AlphaPrime is unloaded, and PersistentUI stays
            // loaded.
            Assert.Equal((true, false, true, "MainMenu"), (Loaded("MainMenu"), Loaded("AlphaPrime"), Loaded("PersistentUI"), SceneManager.GetActiveScene().name));
        }

        [Fact]
        public void ExitPopup_InactiveInTheScene_OpensOnItsFirstShow()
        {
            // The popup sits on an object that was never activated and is not created from the
            // prefab.
            var popup = Inactive("ExitGamePopup").AddComponent<ExitGamePopup>();
            popup.Show();
            // After a Step, the popup must still be open. Its Start runs only now and must not
            // hide a popup that Show has already opened.
            EngineLoop.Step();
            Assert.True(popup.gameObject.activeSelf);
        }

        [Fact]
        public void Quit_TheMenuButtonAndTheExitPopupEndTheGame_ACallbackTakesOverTheQuit_CancelOnlyHides()
        {
            // Counts Application.quitting events. Since that event is static, the finally block
            // removes the handler again.
            int quits = 0;
            Action quit = () => quits++;
            Application.quitting += quit;
            try
            {
                var popup = OpenExitPopup();
                bool confirmed = false;
                // With a callback, the Go button calls it instead of quitting, and the popup hides
                // either way.
                popup.Show(() => confirmed = true);
                popup.btnGo.onClick.Invoke();
                Assert.Equal((true, 0, false), (confirmed, quits, popup.gameObject.activeSelf));
                popup.Show();
                // Cancel only hides the popup; the quit count stays at 0.
                popup.btnCancel.onClick.Invoke();
                Assert.Equal((0, false), (quits, popup.gameObject.activeSelf));
                popup.Show();
                // Without a callback, Go ends the game and the quit count goes up.
                popup.btnGo.onClick.Invoke();
                Assert.Equal(1, quits);

                // The main menu's Quit button ends the game as well, which raises the count to 2.
                OpenMainMenu().QuitButton.onClick.Invoke();
                Assert.Equal(2, quits);
                Assert.True(Application.quitRequested);
            }
            finally { Application.quitting -= quit; }
        }

        // ══ Rules, branches and error paths ══

        // ── Panels without the main menu (7.1), not logged in (7.2) ──
        [Fact]
        public void CreditsPanel_WithoutMainMenuController_CloseHidesThePanelItself()
        {
            // No main menu controller is wired here, so the close button falls back to hiding its
            // own panel.
            var root = Inactive("Canvas");
            var panel = Node("CreditsPanel", root);
            var close = Ui<Button>("Close", panel);
            Set(panel.AddComponent<CreditsPanelController>(), "closeButton", close);
            root.SetActive(true);
            close.onClick.Invoke();
            Assert.False(panel.activeSelf);
        }

        [Fact]
        public void MainMenu_NotLoggedIn_ShowsNotLoggedInInRed_NoWelcome_StableVersionWithoutBadge()
        {
            // No GameSession exists and the channel is stable, so the player is not logged in and
            // the version has no badge.
            FreshProcess();
            var s = OpenMainMenu();
            // The status line reads "Not logged in" in red, and the welcome text is hidden.
            Assert.Equal(("Not logged in", Color.red, true), (s.Status.text, s.Status.color, s.Status.gameObject.activeSelf));
            Assert.Equal((false, ""), (s.Welcome.gameObject.activeSelf, s.Username.text));
            Assert.Equal("v0.1", s.Version.text);
        }

        // ── Feedback and bug report: nothing to send, server down (7.6, 7.7) ──
        [Fact]
        public void Feedback_EmptyMessage_FehlerAndNothingSent_ServerDown_FehlerAndTheTextStays()
            => RefusesEmptyText_AndSaysFehlerWhenTheServerIsDown<FeedbackPanelController>("messageField", "Bitte gib eine Nachricht ein!");

        /// <summary>
        /// Both controllers share the same empty-text and failed-send behaviour, so both tests use
        /// one helper.
        /// </summary>
        [Fact]
        public void BugReport_EmptyDescription_FehlerAndNothingSent_ServerDown_FehlerAndTheTextStays()
            => RefusesEmptyText_AndSaysFehlerWhenTheServerIsDown<BugReportPanelController>("descriptionField", "Bitte gib eine Fehlerbeschreibung ein.");

        /// <summary>
        /// T is the panel controller and field is its text field's serialized name. pleaseWrite is
        /// the message expected for empty input.
        /// </summary>
        private void RefusesEmptyText_AndSaysFehlerWhenTheServerIsDown<T>(string field, string pleaseWrite) where T : MonoBehaviour
        {
            var server = Server();
            var root = Inactive("Canvas");
            var f = FormPanel<T>("Panel", field, root);
            root.SetActive(true);

            // Text of only spaces counts as empty.
            f.Text.text = "   ";
            Click(f.Apply);
            // The error popup appears within the Click step, with no request sent. That is why no
            // RunUntil is needed here.
            Assert.True(PopupShows("Fehler"));
            Assert.Equal(pleaseWrite, Popup().txtInfo.text);
            // Half a second of engine time, so a request sent late would still show up in Reports.
            EngineLoop.Run(0.5f);
            Assert.Empty(server.Reports);

            // The first popup is hidden first, so the next check can only pass on the error from
            // the failed send.
            Popup().btnGo.onClick.Invoke();
            server.Stop();
            f.Text.text = "Radar bleibt leer";
            Click(f.Apply);
            Assert.True(EngineLoop.RunUntil(() => PopupShows("Fehler"), 30f));
            Assert.Equal("Fehler beim Senden. Bitte versuche es später erneut.", Popup().txtInfo.text);
            // After a failed send the text stays, so the player can send it again, and Send is
            // enabled again.
            Assert.Equal(("Radar bleibt leer", true), (f.Text.text, f.Apply.interactable));
        }

        // ── Corporation name and tag (7.14) ──
        [Fact]
        public void CorpPanel_NeedsNameAndTag_TagAtMostFourCharactersAfterTrimming()
        {
            var (corp, _) = OpenCorpPanel();
            // Fills both fields, presses Found and returns the resulting status text.
            string Found(string name, string tag)
            {
                corp.foundNameInput.text = name;
                corp.foundTagInput.text = tag;
                corp.foundButton.onClick.Invoke();
                return corp.foundStatusText.text;
            }
            // "  " trims to nothing, so the prompt for name and tag appears.
            Assert.Equal("Bitte Name und Tag eingeben.", Found("Sternwacht", "  "));
            // "STERN" has 5 characters, one over the limit of 4.
            Assert.Equal("Tag darf max. 4 Zeichen haben.", Found("Sternwacht", "STERN"));
            // " abcd " trims to 4 characters and is accepted.
            Assert.Equal("Corp gegründet! (TODO: Backend)", Found("Sternwacht", " abcd "));
        }

        // ── Version label in UI Toolkit (7.20) ──
        [Fact]
        public void VersionDisplay_WithoutText_FillsTheUIToolkitVersionLabel_AlphaTag_NoDate()
        {
            // The alpha channel uses a red badge in place of the beta amber.
            FreshProcess("alpha");
            var go = Inactive("VersionManager");
            var label = new Label { name = "VersionLabel" };
            var footer = new VisualElement { name = "Footer" };
            footer.Add(label);
            // No versionText field is set. The label is instead found by name, inside a footer
            // element of the UIDocument's root.
            go.AddComponent<UIDocument>().rootVisualElement.Add(footer);
            var display = go.AddComponent<VersionDisplay>();
            // With showBuildDate off, nothing is placed between the version and the badge.
            Set(display, "showBuildDate", false);
            go.SetActive(true);
            EngineLoop.Step();
            Assert.Equal("v0.1 <color=#FF4444>[ALPHA]</color>", label.text);
        }

        // ── Server status: auth up, game side down (7.22) ──
        [Fact]
        public void ServerStatus_AuthUpButSectorsDown_AuthGreen_ZonesRed_CheckTheGameServers()
        {
            // A local listener stands in for an auth server whose game side is down: /health
            // answers 200, every other path 503.
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = Task.Run(async () =>                    // an auth server whose game side is down: /health only
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // Closing the listener in the finally block makes GetContextAsync throw, which
                    // ends this loop.
                    try { ctx = await listener.GetContextAsync(); } catch (Exception) { break; }
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/health" ? 200 : 503;
                    ctx.Response.Close();
                }
            });
            try
            {
                // The sc_auth_url preference points the status checks at this listener.
                PlayerPrefs.SetString("sc_auth_url", $"http://127.0.0.1:{port}");
                var ui = OpenServerStatus();
                // The combined label begins with "⏳" while checks are running. Leaving that form
                // means both results are in.
                Assert.True(EngineLoop.RunUntil(() => !ui.combinedLabel.text.StartsWith("⏳"), 10f));
                // Auth is green and Zones red, and the combined line is shown in the checking
                // colour, as a mixed result.
                AssertStatus(ui, ui.colorOnline, "Auth", ui.colorOffline, "Zones (offline)", "[!] Auth online · Spielserver prüfen", ui.colorChecking);
            }
            finally { listener.Close(); }
        }
    }
}

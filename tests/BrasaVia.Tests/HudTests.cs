/*
 * Exercises the persistent HUD and the UI pieces around it inside the engine loop. Each fact
 * builds objects through the private helpers at the bottom, then steps or runs the loop for a set
 * number of seconds and asserts on canvas visibility, texts, colours, alphas and timers. The Hud
 * helper gives every test a PersistentUIManager with its seven canvases wired by field name. Shown
 * turns the six non-debug canvases' active flags into one space-separated string that tests
 * compare with sets such as All. State reaches the HUD through scene loads, GameStateManager
 * transitions and GameSession changes, so the order of Make, Hud, Load and Step calls in each test
 * is part of what is checked.
 */
using System;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Dialogue;
using BrasaVia.Network;
using BrasaVia.UI;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>The persistent HUD (jobs 9.1-9.14, 9.25-9.27): canvases per scene and state, quest tracker, popups, toasts, ticker,
    /// test session, XP, skill and weapon bars (with the join to the ship's WeaponSystem), dialogue, death screen, indicators, bracket.</summary>
    public class HudTests : EngineTest
    {
        /// <summary>
        /// Field-name stems: each is joined with "Canvas" to set or read the HUD field of that
        /// name. Debug must stay last, because Shown takes only the first six.
        /// </summary>
        private static readonly string[] Canvases = { "combat", "indicators", "topBar", "gameplay", "social", "notifications", "debug" };
        /// <summary>
        /// The six non-debug canvases in Canvases order, which is exactly the string Shown returns
        /// when everything but the debug overlay is up.
        /// </summary>
        private const string All = "combat indicators topBar gameplay social notifications";

        // ── 9.1 Set-up ──
        [Fact]
        public void Hud_Awake_StaysLoaded_OneInputSystemEventSystem_TargetingBracket_CanvasesOnCamera()
        {
            // A tagged main camera exists before the HUD is made, since every canvas is expected
            // to render to it.
            var cam = MainCamera();
            // An event system with the legacy StandaloneInputModule, as a menu scene would bring.
            // The test expects the HUD to disable it and keep its own child event system using
            // InputSystemUIInputModule.
            var menuEvents = new GameObject("MenuEventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).GetComponent<EventSystem>();
            // An existing TargetingSystem is expected to be picked up by the HUD rather than
            // replaced. The target bracket has no existing object and is expected to be created
            // under the HUD.
            var targeting = Make<TargetingSystem>("SectorTargeting");
            var hud = Hud(h => h.showDebugOnStart = false);

            // Unity reports objects moved by DontDestroyOnLoad as belonging to a scene of that
            // name, which is how persistence is checked here.
            Assert.Equal("DontDestroyOnLoad", hud.gameObject.scene.name);
            Assert.Same(hud.transform, hud.eventSystem.transform.parent);
            Assert.NotNull(hud.eventSystem.GetComponent<InputSystemUIInputModule>());
            Assert.False(menuEvents.enabled);
            Assert.Same(targeting, hud.targetingSystem);                       // found
            Assert.Same(hud.transform, hud.targetBracket.transform.parent);     // made
            // Every canvas is expected in screen-space-camera mode on the main camera, at plane
            // distance 1, with a GraphicRaycaster. Only the sorting order differs, from debug at
            // 1000 down to indicators at 50, so each listed layer draws above the ones after it.
            foreach (var (canvas, order) in new[] { (hud.debugCanvas, 1000), (hud.topBarCanvas, 200), (hud.socialCanvas, 190),
                         (hud.notificationsCanvas, 180), (hud.combatCanvas, 100), (hud.gameplayCanvas, 90), (hud.indicatorsCanvas, 50) })
                Assert.Equal((RenderMode.ScreenSpaceCamera, cam, 1f, order, true),
                             (canvas.renderMode, canvas.worldCamera, canvas.planeDistance, canvas.sortingOrder, canvas.GetComponent<GraphicRaycaster>() != null));
            // showDebugOnStart was turned off in the wiring, so the debug canvas starts inactive.
            Assert.False(hud.debugCanvas.gameObject.activeSelf);
        }

        // ── 9.2 Per scene ──
        [Fact]
        public void Hud_EachSceneShowsItsCanvases_MenusFreeTheCursor_ListenerAndCameraRechecked()
        {
            var hud = Hud();
            // The cursor is locked and hidden first, so the Login load has something to undo.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Load("Login");
            // Login shows no canvas, disables targeting and frees the cursor.
            Assert.Equal(("", false, CursorLockMode.None, true), (Shown(hud), hud.targetingSystem.enabled, Cursor.lockState, Cursor.visible));

            // Each row is scene, load mode, expected canvases and whether targeting runs. Additive
            // PersistentUI keeps the Hangar set, Boot hides everything, and only the two sector
            // scenes show All with targeting on.
            foreach (var (scene, mode, shown, targeting) in new[]
                     {
                         ("TutorialSektor", LoadSceneMode.Single, "indicators", false),
                         ("Hangar", LoadSceneMode.Single, "topBar social notifications", false),
                         ("PersistentUI", LoadSceneMode.Additive, "topBar social notifications", false),
                         ("AlphaPrime", LoadSceneMode.Single, All, true),
                         ("Boot", LoadSceneMode.Single, "", false),
                         ("Sektor_Kalidor", LoadSceneMode.Single, All, true),
                     })
            {
                Load(scene, mode);
                Assert.Equal((scene, shown, targeting), (scene, Shown(hud), hud.targetingSystem.enabled));
            }

            // A new tagged main camera is made after the HUD exists. The additive VoidNexus load
            // must make the HUD pick it up again for the combat canvas.
            var cam = MainCamera();                     // the sector brings its own camera, listener and event system
            var listener = cam.gameObject.AddComponent<AudioListener>();
            var sectorEvents = Make<EventSystem>("SectorEventSystem");
            Load("VoidNexus", LoadSceneMode.Additive);
            // The sector's own event system and listener are expected to be disabled, while the
            // HUD's AudioListener stays enabled, leaving one of each active.
            Assert.Equal((false, false, true, cam), (sectorEvents.enabled, listener.enabled, hud.GetComponent<AudioListener>().enabled, hud.combatCanvas.worldCamera));
        }

        // ── 9.3 Per game state ──
        [Fact]
        public void Hud_HiddenForLogin_ShownWhenPlaying_NoCombatWhenDocked_TutorialSectorLeftAlone()
        {
            var gsm = Make<GameStateManager>();
            Make<GameSession>();
            var hud = Hud();
            // Counts OnXPChanged raises. Exactly one is expected by the time Playing is reached,
            // so entering play makes the HUD refresh its XP display.
            int refreshed = 0;
            Action<long, long> onXp = (_, __) => refreshed++;
            GameSession.OnXPChanged += onXp;
            // The handler sits on a static event, so it is removed in finally even when an
            // assertion throws, and cannot count events in later tests.
            try
            {
                gsm.TransitionTo(State.WaitingForLogin, "test");
                Assert.Equal("", Shown(hud));
                // Targeting is switched off by hand so the Playing transition can be seen to turn
                // it back on.
                hud.SetTargetingActive(false);
                gsm.TransitionTo(State.Playing, "test");
                Assert.Equal((All, true, 1), (Shown(hud), hud.targetingSystem.enabled, refreshed));
                gsm.TransitionTo(State.Docked, "test");
                // Docked keeps every canvas except combat.
                Assert.Equal("topBar gameplay social notifications", Shown(hud));

                // Playing inside TutorialSektor shows only indicators, following the scene rule
                // rather than the full Playing set.
                Load("TutorialSektor");
                gsm.TransitionTo(State.Playing, "test");
                Assert.Equal("indicators", Shown(hud));
            }
            finally { GameSession.OnXPChanged -= onXp; }
        }

        [Fact]
        public void Hud_MadeAfterTheStateManager_TakesItsCurrentState()
        {
            // The state is set before any HUD exists, so the HUD must read the current state at
            // start-up instead of waiting for a transition.
            Make<GameStateManager>().TransitionTo(State.WaitingForLogin, "test");
            Assert.Equal("", Shown(Hud()));
        }

        // ── 9.4 Calls from the tutorial and others ──
        [Fact]
        public void Hud_TutorialSet_HideAll_ShowAll_PlayerInfoRefresh_DebugToggle()
        {
            // The player info panel reads the username. Changing it later shows whether
            // RefreshPlayerInfo reads the session again.
            var session = Make<GameSession>();
            session.Username = "Kira";
            TextMeshProUGUI pilot = null;
            var hud = Hud(h =>
            {
                h.dockButtonUI = Child<DockButtonUI>(h.combatCanvas, "DockButton");
                h.questTrackerUI = Child<QuestTrackerUI>(h.gameplayCanvas, "QuestTracker");
                h.playerInfoPanel = Child<PlayerInfoPanel>(h.combatCanvas, "PlayerInfo");
                // nameText is a private field set by name, as the inspector would set it. pilot
                // keeps a handle for checking the text afterwards.
                Set(h.playerInfoPanel, "nameText", pilot = Child<TextMeshProUGUI>(h.playerInfoPanel, "Name"));
            });
            hud.SetTargetingActive(false);
            hud.HideAll();
            Assert.Equal(("", false), (Shown(hud), hud.targetingSystem.enabled));

            // The tutorial set is All minus social, with targeting on but the dock button and the
            // quest tracker hidden.
            hud.ShowTutorialHUD();
            Assert.Equal(("combat indicators topBar gameplay notifications", true, false, false),
                         (Shown(hud), hud.targetingSystem.enabled, hud.dockButtonUI.gameObject.activeSelf, hud.questTrackerUI.gameObject.activeSelf));
            hud.ShowAll();
            Assert.Equal(All, Shown(hud));

            session.Username = "Jorn";
            hud.RefreshPlayerInfo();
            Assert.Equal("Jorn", pilot.text);
            // No wiring turned showDebugOnStart off here, and the debug canvas is expected to be
            // active.
            Assert.True(hud.debugCanvas.gameObject.activeSelf);                 // showDebugOnStart
            hud.ToggleDebugOverlay();
            Assert.False(hud.debugCanvas.gameObject.activeSelf);
        }

        // ── 9.5 Quest tracker ──
        [Fact]
        public void QuestTracker_ShownWhileAnObjectiveIsOpen_HiddenDuringDialogue()
        {
            // A logged-in pilot with the tutorial not finished, which gives the session the
            // tutorial mission whose first objective the tracker shows.
            Login("Kira", 1, tutorialDone: false);   // with the tutorial mission
            var missions = Make<MissionManager>();
            TextMeshProUGUI objective = null;
            var hud = Hud(h =>
            {
                h.questTrackerUI = Child<QuestTrackerUI>(h.gameplayCanvas, "QuestTracker");
                Set(h.questTrackerUI, "objectiveText", objective = Child<TextMeshProUGUI>(h.questTrackerUI, "Objective"));
                // The tracker starts hidden, so becoming active shows that the HUD turned it on
                // for an open objective.
                h.questTrackerUI.gameObject.SetActive(false);
            });
            var tracker = hud.questTrackerUI.gameObject;
            var dialogue = Dialogue(out var panel);
            // The check is polled rather than made at once, with up to ten seconds of loop time
            // for the objective to appear.
            Assert.True(EngineLoop.RunUntil(() => tracker.activeSelf, 10f));
            Assert.Equal("Drücke W, um Schub zu geben.", objective.text);

            // Starting a dialogue hides the tracker immediately.
            dialogue.PlayDialogue("tutorial_intro");
            Assert.False(tracker.activeSelf);
            // Progress made during the dialogue changes the objective but must not reopen the
            // tracker while the dialogue runs.
            missions.UpdateProgress(1, 1, 1);                   // the next objective comes up while the dialogue runs
            Assert.False(tracker.activeSelf);
            // Skip ends the dialogue. Once IsBusy clears, the tracker returns showing the
            // objective that came up meanwhile.
            panel.skipButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => !dialogue.IsBusy, 1f));
            Assert.Equal((true, "Drehe mit A oder D."), (tracker.activeSelf, objective.text));

            // Completing objectives 2 to 5 of mission 1 leaves no open objective, so the tracker
            // hides.
            for (int id = 2; id <= 5; id++) missions.UpdateProgress(1, id, 1);
            Assert.False(tracker.activeSelf);
        }

        // ── 9.6 Level-up popup ──
        [Fact]
        public void LevelUp_PopupWithLevelAndRank_CountsDown_ClosesAfterTenSeconds()
        {
            var session = Make<GameSession>();
            // Level 4 with the second and third experience values at 90 and 100. Adding 20 makes
            // 110, past 100, so the level rises to 5 and the popup opens.
            session.SetLevel(4);
            session.SetExperience(990, 90, 100);
            var hud = Hud(h => h.levelUpPopupPrefab = LevelUpPrefab());

            session.AddExperience(20);
            // The popup is expected under the notifications canvas, spawned from the HUD's prefab.
            var popup = hud.notificationsCanvas.GetComponentInChildren<LevelUpPopup>();
            // A level-up from experience shows the rank label with no rewards and no unlock, and a
            // ten-second countdown.
            Assert.Equal(("Level 5", "Fähnrich", true, "", false, "(10s)"),
                         (Label(popup.transform, "levelText"), Label(popup.transform, "labelText"), Shows(popup, "labelText"), Label(popup.transform, "rewardsText"),
                          Shows(popup, "unlockText"), Label(popup.transform, "timerText")));
            // After 9.6 s the timer reads one second. The popup is gone within the next second,
            // closing at ten.
            EngineLoop.Run(9.6f);
            Assert.Equal("(1s)", Label(popup.transform, "timerText"));
            Assert.True(EngineLoop.RunUntil(() => popup == null, 1f));
        }

        [Fact]
        public void LevelUp_Spawned_ShowsCreditsAndUnlock_OkCloses()
        {
            var hud = Hud();
            // Spawned through the static method rather than by gaining experience. The HUD's
            // notifications canvas is still expected as the parent.
            var popup = LevelUpPopup.Spawn(LevelUpPrefab(), 11, 12, 500, "pvp_zones", "");
            Assert.Same(hud.notificationsCanvas.transform, popup.transform.parent);
            // With 500 credits the rewards line reads "+500 Credits", and the unlock key is shown
            // as readable text. In this call the rank label is hidden.
            Assert.Equal(("+500 Credits", "PvP-Sektoren freigeschaltet", false),
                         (Label(popup.transform, "rewardsText"), Label(popup.transform, "unlockText"), Shows(popup, "labelText")));
            popup.transform.Find("okButton").GetComponent<Button>().onClick.Invoke();
            // Unity destroys objects at the end of the frame, so one step is needed before the
            // popup compares equal to null.
            EngineLoop.Step();
            Assert.True(popup == null);
        }

        // ── 9.7 Global popups ──
        [Fact]
        public void Hud_Start_MakesJumpDrivePopup_NoExitPopupWhenTheSceneHasOne()
        {
            // An exit popup already in the scene must take precedence over the HUD's prefab.
            var sceneExit = Make<ExitGamePopup>("SceneExitPopup");
            var hud = Hud(h =>
            {
                h.jumpDrivePopupPrefab = EngineLoop.CreatePrefab("JumpDrivePopup");
                h.jumpDrivePopupPrefab.AddComponent<FTLJumpPopup>();
                h.exitGamePopupPrefab = EngineLoop.CreatePrefab("ExitGamePopup");
                h.exitGamePopupPrefab.AddComponent<ExitGamePopup>();
            });
            // The jump drive popup instance is expected to carry the plain prefab name and live in
            // the HUD's scene, so it persists with the HUD.
            Assert.Equal(("JumpDrivePopup", hud.gameObject.scene), (FTLJumpPopup.Instance.name, FTLJumpPopup.Instance.gameObject.scene));
            Assert.Same(sceneExit, ExitGamePopup.Instance);
            // Counting inactive objects too, exactly one ExitGamePopup exists, so the HUD did not
            // instantiate its own prefab.
            Assert.Single(UnityEngine.Object.FindObjectsByType<ExitGamePopup>(FindObjectsInactive.Include, FindObjectsSortMode.None));
        }

        // ── 9.8 Toasts ──
        [Fact]
        public void Toast_TextInTypeColour_FadesInHoldsFadesOut_ContainerOnlyMeanwhile()
        {
            var hud = Hud(h => h.notificationToast = Toasts(h));
            var container = hud.notificationToast.toastContainer.gameObject;
            // The container is hidden while no toast is showing.
            Assert.False(container.activeSelf);

            // A warning toast held for two seconds. The checks below sample its fade-in, hold and
            // fade-out at 0.15, 1.65, 2.55 and 2.95 seconds of loop time.
            hud.ShowNotification("+ 40  Titanium", NotificationType.Warning, 2f);
            // Exactly one pooled toast is active.
            var toast = container.transform.Cast<Transform>().Single(t => t.gameObject.activeSelf);
            var alpha = toast.GetComponent<CanvasGroup>();
            Assert.Equal(("+ 40  Titanium", hud.notificationToast.colorWarning, true),
                         (toast.GetComponentInChildren<TMP_Text>().text, toast.GetComponent<Image>().color, container.activeSelf));
            EngineLoop.Run(0.15f);
            Assert.InRange(alpha.alpha, 0.3f, 0.7f);
            EngineLoop.Run(1.5f);
            Assert.Equal(1f, alpha.alpha);
            EngineLoop.Run(0.9f);
            Assert.InRange(alpha.alpha, 0.2f, 0.8f);
            EngineLoop.Run(0.4f);
            // After the fade-out the toast goes back to the pool inactive, and with none left
            // showing, the container hides too.
            Assert.False(toast.gameObject.activeSelf || container.activeSelf);
        }

        [Fact]
        public void Toasts_AtMostFive_OldestMakesWay_ItsTimerSparesTheToastReusingIt()
        {
            // Six pooled toasts against a display limit of five, so it is the limit and not the
            // pool size that caps the count.
            var hud = Hud(h => { h.notificationToast = Toasts(h); h.notificationToast.poolSize = 6; });
            var container = hud.notificationToast.toastContainer;
            string[] Showing() => container.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                                           .Select(t => t.GetComponentInChildren<TMP_Text>().text).ToArray();

            // The sixth toast pushes out the oldest, T1, which leaves T2 to T6 showing.
            for (int i = 1; i <= 6; i++) hud.ShowNotification("T" + i, NotificationType.Info, 3f);
            Assert.Equal(new[] { "T2", "T3", "T4", "T5", "T6" }, Showing());
            EngineLoop.Run(0.5f);
            hud.ShowNotification("T7", NotificationType.Error, 10f);     // on the pooled toast that showed T1
            // At 5 s the three-second toasts T2 to T6 have gone. T7 must still show, even though
            // the pooled object's earlier T1 timer, started at 0, has run out.
            EngineLoop.Run(4.5f);
            Assert.Equal(new[] { "T7" }, Showing());
            // T7's ten seconds end within the next seven, and the container hides.
            Assert.True(EngineLoop.RunUntil(() => !container.gameObject.activeSelf, 7f));
        }

        // ── 9.9 Ticker ──
        [Fact]
        public void Ticker_TestSwitches_ScrollEachEventInItsColour_ThenFadeOut()
        {
            // The ticker text scrolls from x 1000 toward 0 at 2000 units a second.
            var ticker = SceneObject<StatusTickerUI>(t =>
            {
                t.tickerText = Child<TextMeshProUGUI>(t, "Text");
                t.canvasGroup = t.gameObject.AddComponent<CanvasGroup>();
                (t.startX, t.endX, t.scrollSpeed) = (1000f, 0f, 2000f);
            });
            // The bootstrap's event switches start false, so after one step the ticker stays
            // invisible and empty.
            var boot = Make<UITestBootstrap>();
            EngineLoop.Step();
            Assert.Equal((0f, ""), (ticker.canvasGroup.alpha, ticker.tickerText.text));

            // Setting both switches at once queues two events, and the mining one is expected
            // first.
            boot.triggerPvPEvent = boot.triggerMiningEvent = true;
            EngineLoop.Run(0.5f);
            Assert.Equal(("Bergbauschiff [TYR-3] steht unter Beschuss!", ticker.colorMining, 1f),
                         (ticker.tickerText.text, ticker.tickerText.color, ticker.canvasGroup.alpha));
            // Half a second in, the text is expected mid-scroll rather than at either end.
            Assert.InRange(ticker.tickerText.rectTransform.anchoredPosition.x, 100f, 900f);
            // The PvP message follows in its own colour, with the ticker still fully visible.
            Assert.True(EngineLoop.RunUntil(() => ticker.tickerText.text == "PvP-Konflikt in Sektor CALIBAAN ausgebrochen!", 2f));
            Assert.Equal((ticker.colorPvP, 1f), (ticker.tickerText.color, ticker.canvasGroup.alpha));
            // The ticker stays at full alpha for six seconds after that message. Within four more
            // seconds the text clears and the alpha drops to 0.
            EngineLoop.Run(6f);
            Assert.Equal(1f, ticker.canvasGroup.alpha);
            Assert.True(EngineLoop.RunUntil(() => ticker.tickerText.text == "", 4f));
            Assert.Equal(0f, ticker.canvasGroup.alpha);
        }

        // ── 9.10 Test session ──
        [Fact]
        public void TestBootstrap_MakesAndFillsASession_PinsHpEnergyXp()
        {
            // skillTrainingActive makes the bootstrap give the session it creates a running skill
            // training.
            SceneObject<UITestBootstrap>(b => b.skillTrainingActive = true);
            // The bootstrap creates its own session object under a bracketed name, and that object
            // becomes the GameSession singleton.
            var session = GameObject.Find("[TestGameSession]").GetComponent<GameSession>();
            Assert.Same(GameSession.Instance, session);
            Assert.Equal(("TestPilot", 1, 12, 850f, 420f, 1250L, 2000L),
                         (session.Username, session.FactionId, session.Level, session.CurrentHP, session.CurrentEnergy, session.Experience, session.ExperienceToNextLevel));
            Assert.Equal(new[] { "Railgun Mk2", "Missile Cluster", "Mining Laser" }, session.EquippedWeapons.Select(w => w.DisplayName));
            Assert.Equal(new[] { "Piraten eliminieren", "Erz abliefern" }, session.CurrentQuests.Select(q => q.Title));
            Assert.Equal(new[] { "Bergbau-Boost", "XP-Boost" }, session.ActiveBuffs.Select(b => b.Label));
            Assert.Equal(("Bergbau", false), (session.CurrentSkillTraining.SkillName, session.CurrentSkillTraining.IsComplete));

            // Values pushed away from the fixed ones come back within one frame, so HP, energy and
            // experience stay pinned.
            session.SetHP(100f, 1000f);
            session.SetEnergy(0f, 600f);
            session.AddExperience(500);
            EngineLoop.Step();
            Assert.Equal((850f, 420f, 1250L), (session.CurrentHP, session.CurrentEnergy, session.Experience));
        }

        // ── 9.11 / 9.12 XP and skill training ──
        [Fact]
        public void XpBar_FillsWithTheProgress_OnEnableAndXpChange()
        {
            var session = Make<GameSession>();
            // The expected fills of 0.25 and then 0.75 match 50 and then 150 of 200, the second
            // and third values, after adding 100.
            session.SetExperience(1050, 50, 200);
            Image fill = null;
            SceneObject<XPBarUI>(b => Set(b, "xpFill", fill = Child<Image>(b, "Fill")));
            // The bar is expected to set its image up as horizontal fill from origin 0 by itself,
            // so the plain child image needs no set-up.
            Assert.Equal((Image.Type.Filled, Image.FillMethod.Horizontal, 0, 0.25f), (fill.type, fill.fillMethod, fill.fillOrigin, fill.fillAmount));
            session.AddExperience(100);
            Assert.Equal(0.75f, fill.fillAmount);
        }

        [Fact]
        public void SkillBar_ShowsRunningTraining_PolledEverySecond()
        {
            var session = Make<GameSession>();
            var now = DateTime.UtcNow;
            // Half of a one-hour training has passed, which gives a fill near 0.5.
            session.CurrentSkillTraining = new GameSession.ActiveSkillTraining { SkillName = "Bergbau", StartTime = now.AddMinutes(-30), EndTime = now.AddMinutes(30) };
            GameObject panel = null;
            Image fill = null;
            SceneObject<XPBarUI>(b =>
            {
                Set(b, "xpFill", Child<Image>(b, "Fill"));
                Set(b, "skillTrainingPanel", panel = Child<Image>(b, "SkillTraining").gameObject);
                Set(b, "skillTrainingFill", fill = Child<Image>(panel.transform, "Fill"));
            });
            EngineLoop.Step();
            Assert.True(panel.activeSelf);
            Assert.Equal(0.5f, fill.fillAmount, 2);

            // Ending a minute ago marks the training as done. The panel stays until the next poll,
            // which comes within a second.
            session.CurrentSkillTraining.EndTime = now.AddMinutes(-1);      // done
            EngineLoop.Step();
            Assert.True(panel.activeSelf);
            EngineLoop.Run(1f);
            Assert.False(panel.activeSelf);
        }

        // ── 9.13 / 9.14 Weapon slots ──
        [Fact]
        public void WeaponSlots_OnPlaying_OneSlotPerWeapon_KeyNameAmmoColours()
        {
            var gsm = Make<GameStateManager>();
            var session = Make<GameSession>();
            // Ammo is 80 of 100, 4 of 20 and 0 of 10, and only the last weapon is disabled.
            session.EquippedWeapons.AddRange(new[] { Weapon(0, "Railgun", 80, 100, true), Weapon(1, "Raketen", 4, 20, true), Weapon(2, "Laser", 0, 10, false) });
            var ui = Slots();
            // No slots exist before the game state reaches Playing.
            Assert.Equal(0, ui.weaponSlotsContainer.childCount);

            gsm.TransitionTo(State.Playing, "test");
            // Each slot shows its one-based key, the name, and the current and maximum ammo.
            Assert.Equal(new[] { "1 Railgun 80 / 100", "2 Raketen 4 / 20", "3 Laser 0 / 10" }, Slot(ui, s => $"{s.keyBindText.text} {Label(s.transform, "NameLabel")} {s.ammoText.text}"));
            // Ammo colour follows the amount: white at 80 of 100, yellow at 4 of 20, and the empty
            // colour at 0.
            Assert.Equal(new[] { Color.white, Color.yellow, ui.emptyAmmoColor }, Slot(ui, s => s.ammoText.color));
            Assert.Equal(new[] { ui.activeColor, ui.activeColor, ui.inactiveColor }, Slot(ui, s => s.backgroundImage.color));

            // Changing the session's loadout in place shows in the slot after one step.
            session.EquippedWeapons[0].AmmoCurrent = 0;
            EngineLoop.Step();
            Assert.Equal(("0 / 100", ui.emptyAmmoColor), Slot(ui, s => (s.ammoText.text, s.ammoText.color))[0]);

            // Leaving and re-entering Playing rebuilds the bar. Three children afterwards rather
            // than six shows the old slots were removed.
            gsm.TransitionTo(State.Docked, "test");
            gsm.TransitionTo(State.Playing, "test");
            EngineLoop.Step();
            Assert.Equal(3, ui.weaponSlotsContainer.childCount);             // built anew, not added
        }

        [Fact]
        public void WeaponSlots_KeyOrClick_TogglesSessionSlotAndShipWeaponSystem()
        {
            var gsm = Make<GameStateManager>();
            var session = Make<GameSession>();
            session.EquippedWeapons.AddRange(new[] { Weapon(0, "railgun", 80, 100, false), Weapon(1, "rockets", 4, 20, false) });
            // The ship's WeaponSystem gets one mount per weapon, and its ammunition carries the
            // same names as the session's weapons.
            var weapons = SpawnShip("railgun", "rockets").GetComponent<WeaponSystem>();
            var ui = Slots();
            gsm.TransitionTo(State.Playing, "test");
            (bool, bool, Color) Seen(int i) => (session.EquippedWeapons[i].IsEnabled, weapons.GetSlotEnabled(i), Slot(ui, s => s.backgroundImage.color)[i]);

            // Key 1 toggles slot 0 in the session, in the ship's WeaponSystem and in the slot
            // colour together.
            Tap(Keyboard.current.digit1Key);
            Assert.Equal((true, true, ui.activeColor), Seen(0));
            // Clicking the second slot's button has the same effect as pressing its key.
            ui.weaponSlotsContainer.GetChild(1).GetComponent<Button>().onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal((true, true, ui.activeColor), Seen(1));
            Tap(Keyboard.current.digit1Key);
            Assert.Equal((false, false, ui.inactiveColor), Seen(0));
            // A key with no slot behind it changes nothing, and slot 1 stays on.
            Tap(Keyboard.current.digit9Key);                                // no ninth slot
            Assert.Equal((true, true, ui.activeColor), Seen(1));
        }

        // ── 9.25 Dialogue ──
        [Fact]
        public void Dialogue_TypesEachNode_NextCompletesThenAdvances_SkipEnds()
        {
            var dialogue = Dialogue(out var panel);
            int next = 0, skip = 0;
            panel.OnNextClicked += () => next++;
            panel.OnSkipClicked += () => skip++;

            dialogue.PlayDialogue("tutorial_intro");
            Assert.True(panel.panelRoot.activeSelf);
            // The first node shows its own text on the next button. A later node shows the default
            // "Weiter".
            Assert.Equal(("Bordcomputer", true, "Wo bin ich?", "Überspringen"),
                         (panel.speakerNameText.text, panel.portraitImage.gameObject.activeSelf, panel.nextButtonLabel.text, panel.skipButtonLabel.text));
            EngineLoop.Run(0.5f);
            // At 40 characters a second, half a second reveals about 20, checked with slack on
            // either side.
            Assert.InRange(panel.bodyText.maxVisibleCharacters, 15, 25);   // 40 characters a second

            // The first press during typing reveals the full text, without raising OnNextClicked
            // or moving on.
            panel.nextButton.onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal((panel.bodyText.text.Length, 0, "Wo bin ich?"), (panel.bodyText.maxVisibleCharacters, next, panel.nextButtonLabel.text));
            // The second press raises OnNextClicked once and moves to the next node.
            panel.nextButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => panel.bodyText.text.StartsWith("Wir treiben"), 0.1f));
            Assert.Equal((1, "Weiter"), (next, panel.nextButtonLabel.text));

            // Skip ends the whole dialogue and hides the panel. SkipAllRequested is expected to be
            // false afterwards.
            panel.skipButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => !dialogue.IsBusy, 0.1f));
            Assert.Equal((false, 1, false), (panel.panelRoot.activeSelf, skip, panel.SkipAllRequested));
        }

        // ── 9.26 Death screen ──
        [Fact]
        public void DeathScreen_FadesInWithReasonAndPenalty_HideCloses()
        {
            // With 1500 credits, the expected penalty of 150 is one tenth.
            Make<GameSession>().SetCredits(1500);
            GameObject panel = null;
            var screen = SceneObject<PlayerDeathScreen>(d =>
            {
                Set(d, "panel", panel = Child<Image>(d, "Panel").gameObject);
                foreach (var text in new[] { "titleText", "messageText", "penaltyText" })
                    Set(d, text, Child<TextMeshProUGUI>(panel.transform, text));
            });
            Assert.False(panel.activeSelf);

            // Show fills all three texts at once and starts at alpha 0.
            screen.Show("Von Piraten zerstört");
            Assert.Equal(("☠ SCHIFF ZERSTÖRT ☠", "Von Piraten zerstört", "Credits verloren: -150 ₡\n\nRespawn in 3 Sekunden...", 0f),
                         (Label(panel.transform, "titleText"), Label(panel.transform, "messageText"), Label(panel.transform, "penaltyText"),
                          panel.GetComponent<CanvasGroup>().alpha));
            // Alpha is expected mid-way after 0.25 s and full by 0.55 s.
            EngineLoop.Run(0.25f);
            Assert.InRange(panel.GetComponent<CanvasGroup>().alpha, 0.3f, 0.7f);
            EngineLoop.Run(0.3f);
            Assert.Equal(1f, panel.GetComponent<CanvasGroup>().alpha);
            screen.Hide();
            Assert.False(panel.activeSelf);
        }

        // ── 9.27 Indicator cleanup ──
        [Fact]
        public void IndicatorAutoRemove_TakesTheMarker_EvenWhileIndicatorsHidden()
        {
            // The manager sits under a canvas object, so hiding the canvas deactivates the manager
            // too, as when docked.
            var canvas = new GameObject("IndicatorsCanvas", typeof(Canvas));
            var manager = Child<IndicatorManager>(canvas.transform, "Indicators");
            var beacon = new GameObject("Beacon");
            // Adding an indicator attaches IndicatorAutoRemove to the target object.
            manager.AddObjectiveIndicator(beacon, Color.yellow);
            var marker = manager.transform.Find("Indicator_Objective_Beacon");
            Assert.NotNull(beacon.GetComponent<IndicatorAutoRemove>());

            canvas.SetActive(false);                                       // docked: the indicators are hidden
            // The beacon is destroyed while the manager is inactive. Two steps let the destroy
            // take effect and the cleanup follow.
            UnityEngine.Object.Destroy(beacon);
            EngineLoop.Step();
            EngineLoop.Step();
            // The marker must be gone even though an inactive manager gets no Update calls.
            Assert.True(marker == null);
        }

        // ── Target bracket ──
        [Fact]
        public void TargetBracket_FramesTheTargetInItsColour_HiddenWithoutTarget()
        {
            // A main camera is made before the HUD.
            MainCamera();
            var hud = Hud();
            var line = hud.targetBracket.GetComponentInChildren<LineRenderer>();
            // Auto-targeting is expected to lock onto the RemotePlayerShip 200 units along z from
            // the tagged player object at the origin.
            new GameObject("PlayerShip") { tag = "Player" };
            var rival = Make<RemotePlayerShip>("Rival");
            rival.transform.position = new Vector3(0f, 0f, 200f);
            Assert.False(line.enabled);

            EngineLoop.Step();                                             // auto-targeting locks the rival
            // The bracket moves to the target, is expected at scale 16 at this distance, and takes
            // a default red-tinted colour.
            Assert.Equal((true, rival.transform.position, 16f, new Color(1f, 0.3f, 0.3f)),
                         (line.enabled, hud.targetBracket.transform.position, hud.targetBracket.transform.localScale.x, line.colorGradient.colorKeys[0].color));
            // A Targetable with a custom colour overrides the default on the next frame.
            var mark = rival.gameObject.AddComponent<Targetable>();
            (mark.useCustomColor, mark.customTargetColor) = (true, Color.green);
            EngineLoop.Step();
            Assert.Equal(Color.green, line.colorGradient.colorKeys[0].color);

            // Turning targeting off hides the bracket.
            hud.SetTargetingActive(false);
            EngineLoop.Step();
            Assert.False(line.enabled);
            hud.SetTargetingActive(true);
            // Destroying the target with targeting back on also hides the bracket after two steps.
            UnityEngine.Object.Destroy(rival.gameObject);
            EngineLoop.Step();
            EngineLoop.Step();
            Assert.False(line.enabled);
        }

        // ── What the scenes, prefabs and the inspector hand over ──

        /// <summary>The PersistentUI root with its seven canvases, wired as the inspector would, then activated for a frame.</summary>
        private static PersistentUIManager Hud(Action<PersistentUIManager> wire = null)
        {
            // Every canvas field is filled with a child canvas before the caller's wiring runs, so
            // wire can place components under those canvases.
            var hud = SceneObject<PersistentUIManager>(h =>
            {
                foreach (var name in Canvases) Set(h, name + "Canvas", Child<Canvas>(h, name + "Canvas"));
                wire?.Invoke(h);
            });
            // One step runs the HUD's start-up before the test reads it.
            EngineLoop.Step();
            return hud;
        }

        /// <summary>
        /// Take(6) drops debug, so Shown reports only the six canvases that scenes and states
        /// switch.
        /// </summary>
        private static string Shown(PersistentUIManager hud)
            => string.Join(" ", Canvases.Take(6).Where(n => Get<Canvas>(hud, n + "Canvas").gameObject.activeSelf));

        private static void Load(string scene, LoadSceneMode mode = LoadSceneMode.Single)
        {
            SceneManager.LoadScene(scene, mode);
            // Unity completes LoadScene on the next frame, so one step lets the scene change and
            // the HUD's reaction happen before the assertions.
            EngineLoop.Step();
        }

        private static UnityEngine.Camera MainCamera() => new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<UnityEngine.Camera>();

        private static string Label(Transform parent, string child) => parent.Find(child).GetComponent<TMP_Text>().text;
        private static bool Shows(LevelUpPopup popup, string child) => popup.transform.Find(child).gameObject.activeSelf;

        private static GameObject LevelUpPrefab()
        {
            // The popup's texts and OK button are children found by name, the same names Label and
            // Shows look up.
            var popup = EngineLoop.CreatePrefab("LevelUpPopup").AddComponent<LevelUpPopup>();
            foreach (var text in new[] { "levelText", "labelText", "rewardsText", "unlockText", "timerText" })
                Set(popup, text, Child<TextMeshProUGUI>(popup, text));
            Set(popup, "okButton", Child<Button>(popup, "okButton"));
            return popup.gameObject;
        }

        /// <summary>The toast manager in the notifications canvas: a container and a toast prefab (image, text).</summary>
        private static NotificationToast Toasts(PersistentUIManager hud)
        {
            // The toast manager is placed in the notifications canvas.
            var toasts = Child<NotificationToast>(hud.notificationsCanvas, "Toasts");
            toasts.toastContainer = Child<Transform>(toasts, "Container");
            toasts.toastPrefab = EngineLoop.CreatePrefab("Toast");
            toasts.toastPrefab.AddComponent<Image>();
            // The text is a child of the prefab, where GetComponentInChildren on a toast finds it.
            Child<TextMeshProUGUI>(toasts.toastPrefab.transform, "Text");
            return toasts;
        }

        private static DialogueManager Dialogue(out DialoguePanel panel)
        {
            panel = SceneObject<DialoguePanel>(p =>
            {
                p.panelRoot = Child<Image>(p, "Root").gameObject;
                var root = p.panelRoot.transform;
                p.portraitImage = Child<Image>(root, "Portrait");
                p.speakerNameText = Child<TextMeshProUGUI>(root, "Speaker");
                p.bodyText = Child<TextMeshProUGUI>(root, "Body");
                p.nextButton = Child<Button>(root, "Next");
                p.skipButton = Child<Button>(root, "Skip");
                p.nextButtonLabel = Child<TextMeshProUGUI>(p.nextButton, "Label");
                p.skipButtonLabel = Child<TextMeshProUGUI>(p.skipButton, "Label");
            });
            var manager = Make<DialogueManager>();
            EngineLoop.Step();                                              // Start wires the buttons
            return manager;
        }

        /// <summary>
        /// The name doubles as the display name, so slot labels and the ship's ammunition names can
        /// use the same string.
        /// </summary>
        private static GameSession.WeaponLoadout Weapon(int slot, string name, int ammo, int max, bool enabled)
            => new GameSession.WeaponLoadout { SlotIndex = slot, WeaponName = name, DisplayName = name, AmmoCurrent = ammo, AmmoMax = max, IsEnabled = enabled };

        /// <summary>The weapon bar of the combat canvas; its slot prefab holds BG, KeyLabel, NameLabel and AmmoLabel.</summary>
        private static WeaponSlotsUI Slots()
        {
            var prefab = EngineLoop.CreatePrefab("WeaponSlot");
            prefab.AddComponent<Button>();
            Child<Image>(prefab.transform, "BG");
            foreach (var label in new[] { "KeyLabel", "NameLabel", "AmmoLabel" }) Child<TextMeshProUGUI>(prefab.transform, label);
            // One step lets the bar's start-up run before any test changes the game state.
            var ui = SceneObject<WeaponSlotsUI>(u => { u.weaponSlotsContainer = Child<Transform>(u, "Slots"); u.weaponSlotPrefab = prefab; });
            EngineLoop.Step();
            return ui;
        }

        /// <summary>
        /// Slot values come back in child order, which the tests index as slot numbers.
        /// </summary>
        private static T[] Slot<T>(WeaponSlotsUI ui, Func<WeaponSlot, T> read)
            => ui.weaponSlotsContainer.Cast<Transform>().Select(t => read(t.GetComponent<WeaponSlot>())).ToArray();

        /// <summary>The sector's PlayerSpawner with a ship prefab whose WeaponSystem has a mount and ammunition per weapon.</summary>
        private static GameObject SpawnShip(params string[] weapons)
        {
            var prefab = EngineLoop.CreatePrefab("Fighter");
            var system = prefab.AddComponent<WeaponSystem>();
            // Private fields set by name: one default mount and one ammunition asset per weapon,
            // each named after its weapon.
            Set(system, "weaponMounts", weapons.Select(_ => new WeaponSystem.WeaponMount()).ToList());
            Set(system, "availableAmmo", weapons.Select(w =>
            {
                var ammo = ScriptableObject.CreateInstance<AmmunitionData>();
                ammo.dbName = w;
                return ammo;
            }).ToArray());
            // The step lets the spawner instantiate the prefab, which is then read back as
            // CurrentPlayerShip.
            SceneObject<PlayerSpawner>(s => Set(s, "playerShipPrefab", prefab));
            EngineLoop.Step();
            return PlayerSpawner.CurrentPlayerShip;
        }
    }
}

/*
 * Tests for the full-screen settings menu and its helpers. They build a menu hierarchy in code,
 * drive it through button clicks, simulated keyboard and gamepad presses and engine steps, and
 * then assert which objects are active, where scrolling ends and what texts and sprites are shown.
 * BuildMenu must run first in the menu tests because it sets _root, and At, Click and TopGap all
 * resolve paths under _root. The scroll, hover-help and tab-bar tests build their own small
 * hierarchies instead.
 */
using System;
using System.Collections.Generic;
using BrasaVia.Input;
using BrasaVia.Settings;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>The full-screen settings menu (FS_Menu): tabs, back/close, footer, device hints; section jumps, hover help, tab bar.</summary>
    public class SettingsMenuTests : EngineTest
    {
        /// <summary>
        /// The FS_Menu object of the most recent BuildMenu call. Each call replaces it, so path
        /// lookups only reach the menu built in the current test.
        /// </summary>
        private GameObject _root;

        // ── 3.1 ─────────────────────────────────────────────────────────────
        [Fact]
        public void Menu_ShowsTheChosenTab_SwitchesSubPanels_AndScrollsToTheSection()
        {
            var menu = BuildMenu();
            // These counters show that each open or close raises its event exactly once.
            int opened = 0, closed = 0;
            menu.OnMenuOpened += () => opened++;
            menu.OnMenuClosed += () => closed++;

            // Toggle on a closed menu opens it on the given main tab. Index 1 is Video, which is
            // in panel mode, so its first sub-panel shows.
            menu.Toggle(1);
            Assert.Equal(1, opened);
            Assert.True(At("ContentArea/Video").activeSelf);
            Assert.False(At("ContentArea/Allgemein").activeSelf);
            Assert.True(At("ContentArea/Video/Panel_Anzeige").activeSelf);
            // On a panel-mode tab a sub-tab button swaps which child panel is active.
            Click("SubBar/Sub_2");
            Assert.False(At("ContentArea/Video/Panel_Anzeige").activeSelf);
            Assert.True(At("ContentArea/Video/Panel_Qualitaet").activeSelf);

            Click("TopBar/Tab_Allgemein");
            Assert.True(At("ContentArea/Allgemein").activeSelf);
            Assert.False(At("ContentArea/Video").activeSelf);
            Click("SubBar/Sub_2");                       // second SectionHeader_* (the row between is no section)
            var scroll = At("ContentArea/Allgemein").GetComponent<ScrollRect>();
            // Allgemein's content is 1000 high in a 200 high viewport, so there are 800 units of
            // scroll. The Kamera header sits at 400, and 400 of 800 is 0.5 normalized. The scroll
            // eases over time, so the loop runs until that value is reached or 3 seconds pass.
            Assert.True(EngineLoop.RunUntil(() => Math.Abs(scroll.verticalNormalizedPosition - 0.5f) < 0.001f, 3f));
            // The gap is compared to 2 decimal places, which means the header ends flush with the
            // viewport's top edge.
            Assert.Equal(0f, TopGap("ContentArea/Allgemein/Viewport/Content/SectionHeader_Kamera", scroll.viewport), 2);

            // This click scrolls Allgemein back to its first section and does not touch Video's
            // panels, which were left on Panel_Qualitaet.
            Click("SubBar/Sub_1");
            Click("TopBar/Tab_Video");                  // back on the first sub-panel, the other one hidden
            Assert.Equal((true, false), (At("ContentArea/Video/Panel_Anzeige").activeSelf, At("ContentArea/Video/Panel_Qualitaet").activeSelf));
            // Toggle on an open menu closes it and deactivates the root, whatever tab is showing.
            menu.Toggle(1);
            Assert.False(_root.activeSelf);
            Assert.Equal(1, closed);
            menu.Open(0);                               // a reopen hides the tab shown before the close
            Assert.Equal((true, false), (At("ContentArea/Allgemein").activeSelf, At("ContentArea/Video").activeSelf));
        }

        [Fact]
        public void Menu_HidesTheSubBar_OnATabWithoutSections()
        {
            var menu = BuildMenu();
            // A third tab with only a content root has neither sub-tabs nor a scroll view, so it
            // has no sections to jump to.
            menu.mainTabs.Add(new MenuTab { contentRoot = Node("Konto", At("ContentArea")) });
            menu.Open(1);
            Assert.True(At("SubBar").activeSelf);
            menu.Open(2);
            Assert.False(At("SubBar").activeSelf);
        }

        // ── 3.2 ─────────────────────────────────────────────────────────────
        [Fact]
        public void Back_GoesToSubTabZero_ThenMainTabZero_ThenCloses_AndExitClosesAtOnce()
        {
            var menu = BuildMenu();
            int closed = 0;
            menu.OnMenuClosed += () => closed++;
            menu.Open(1);
            // Moving to the second sub-tab gives the first Back press a level to undo.
            Click("SubBar/Sub_2");

            // The first Back step returns a panel-mode tab to sub-tab 0 and keeps the main tab.
            Click("FooterContainer/BackContainer/Back");
            Assert.True(At("ContentArea/Video/Panel_Anzeige").activeSelf);
            Assert.False(At("ContentArea/Video/Panel_Qualitaet").activeSelf);

            Keyboard.current.escapeKey.Press();
            // The press is only seen after a frame runs, so each simulated press is followed by
            // one step.
            EngineLoop.Step();
            Assert.True(At("ContentArea/Allgemein").activeSelf);
            Assert.False(At("ContentArea/Video").activeSelf);
            // On main tab 0 there is no level left to go back to, and the test expects the Back
            // button to be hidden.
            Assert.False(At("FooterContainer/BackContainer/Back").activeSelf);

            // The east face button counts as cancel, the same as Escape. From the root level it
            // closes the menu.
            InputSystem.AddDevice<Gamepad>("DualShock4GamepadHID").buttonEast.Press();
            EngineLoop.Step();
            Assert.False(_root.activeSelf);
            Assert.Equal(1, closed);

            // Exit closes from a nested tab in one click, without walking back through the levels.
            menu.Open(1);
            Click("FooterContainer/ExitContainer/Exit");
            Assert.False(_root.activeSelf);
            Assert.Equal(2, closed);
        }

        [Fact]
        public void Back_WhileClosed_DoesNothing_WhenTheMenuRootIsAnotherObject()
        {
            // The controller lives on a separate host whose activation is left on by BuildMenu.
            // Its update therefore keeps running after fsMenuRoot is hidden.
            var menu = BuildMenu(host: Inactive("MenuHost"));
            int closed = 0;
            menu.OnMenuClosed += () => closed++;
            menu.Open(0);
            menu.Close();

            Keyboard.current.escapeKey.Press();
            EngineLoop.Step();
            // The count stays at 1, so Escape on a closed menu does not raise a second close.
            Assert.Equal(1, closed);
        }

        // ── 3.3 ─────────────────────────────────────────────────────────────
        [Fact]
        public void Footer_ShowsWhileTheOpenPanelHasChanges_AndAppliesOrRestoresIt()
        {
            // Tab 0 is Allgemein, whose GameplayPanelController owns the auto-target row.
            BuildMenu().Open(0);
            var footer = At("FooterContainer/ContextFooterContainer");
            var autoTarget = At("ContentArea/Allgemein/Viewport/Content/Row_AutoTarget").GetComponent<ToggleButtonPair>();
            Assert.True(autoTarget.value);                   // settings_autoTarget defaults to on
            Assert.False(footer.activeSelf);

            // Choosing Off moves the row away from the saved value, so the context footer appears.
            Click("ContentArea/Allgemein/Viewport/Content/Row_AutoTarget/Off");
            Assert.True(footer.activeSelf);
            Click("FooterContainer/ContextFooterContainer/Apply");
            // The -1 default tells a missing key apart from a stored 0.
            Assert.Equal(0, PlayerPrefs.GetInt("settings_autoTarget", -1));
            Assert.False(footer.activeSelf);

            // The applied value is now Off, so choosing On is a pending change again.
            Click("ContentArea/Allgemein/Viewport/Content/Row_AutoTarget/On");
            Assert.True(footer.activeSelf);
            // Restore reverts the row to the last applied value (Off) rather than the default, and
            // hides the footer.
            Click("FooterContainer/ContextFooterContainer/Restore");
            Assert.False(autoTarget.value);
            Assert.False(footer.activeSelf);
        }

        // ── 3.4 ─────────────────────────────────────────────────────────────
        [Fact]
        public void Hints_FollowTheActiveInputDevice()
        {
            // The detector supplies the last-used device that the hints and the prompt react to.
            Make<InputDeviceDetector>();
            // Assert.Same compares these sprites by reference, so the names only serve for reading
            // failures.
            Sprite kb = new Sprite { name = "Esc" }, xboxB = new Sprite { name = "B" }, psCircle = new Sprite { name = "Kreis" };
            // The menu is built hidden so the hint objects and the prompt's fields are in place
            // before the root's activation enables them.
            BuildMenu(show: false);
            var footer = _root.transform.Find("FooterContainer");
            Node("GamepadHint", footer).AddComponent<ShowOnlyWithGamepad>();
            Node("KeyboardHint", footer).AddComponent<ShowOnlyWithKeyboard>();
            var icon = Node("BackPrompt", footer).AddComponent<Image>();
            var label = Node("Label", icon.transform).AddComponent<TextMeshProUGUI>();
            var prompt = icon.gameObject.AddComponent<ButtonPrompt>();
            Set(prompt, "iconImage", icon);
            Set(prompt, "actionText", label);
            Set(prompt, "keyboardIcon", kb);
            Set(prompt, "xboxBIcon", xboxB);
            Set(prompt, "playstationCircleIcon", psCircle);
            _root.SetActive(true);
            EngineLoop.Step();
            // The prompt's action label takes the cancel wording; the icon is then checked per
            // device in Expect.
            prompt.SetCancelPrompt();
            Assert.Equal("Zurück", label.text);

            // Checks the footer prompt text, that exactly one of the two hint objects is active,
            // and the prompt icon for the current device.
            void Expect(string text, bool pad, Sprite sprite)
            {
                Assert.Equal(text, At("FooterContainer/Prompt").GetComponent<TextMeshProUGUI>().text);
                Assert.Equal(pad, At("FooterContainer/GamepadHint").activeSelf);
                Assert.Equal(!pad, At("FooterContainer/KeyboardHint").activeSelf);
                Assert.Same(sprite, icon.sprite);
            }
            Expect("ESC = Zurück", false, kb);

            // An XInput pad reports as Xbox, so the B icon and the bracketed B text are expected.
            InputSystem.AddDevice<Gamepad>("XInputControllerWindows").buttonSouth.Press();
            EngineLoop.Step();
            Expect("[B] Zurück", true, xboxB);

            // Any keyboard key switches the hints back, even right after gamepad use.
            Keyboard.current.spaceKey.Press();
            EngineLoop.Step();
            Expect("ESC = Zurück", false, kb);

            // A DualShock reports as PlayStation, so the circle icon and symbol are expected.
            InputSystem.AddDevice<Gamepad>("DualShock4GamepadHID").buttonSouth.Press();
            EngineLoop.Step();
            Expect("[○] Zurück", true, psCircle);
        }

        // ── 3.21 ────────────────────────────────────────────────────────────
        [Fact]
        public void ScrollToSection_EasesTheSectionToTheViewportTop_ClampedAtTheEnd()
        {
            // A standalone ScrollToSection with the same geometry as the menu: a 200 high viewport
            // over 1000 of content, so scrolling stops at 800.
            var root = Inactive("SettingsModal");
            var scroll = Node("ScrollView", root.transform).AddComponent<ScrollRect>();
            scroll.viewport = Rect("Viewport", scroll.transform, 200f, 0f);
            scroll.content = Rect("Content", scroll.viewport, 1000f, 0f);
            var nav = root.AddComponent<ScrollToSection>();
            nav.scrollRect = scroll;
            // Headers are 50 high, with their tops at 0, 300 and 900 below the content's top.
            foreach (var (name, top) in new[] { ("SectionHeader_Allgemein", 0f), ("SectionHeader_Grafik", 300f), ("SectionHeader_Sound", 900f) })
            {
                nav.sections.Add(Rect(name, scroll.content, 50f, top));
                nav.navButtons.Add(Node("Nav_" + name, root.transform).AddComponent<Button>());
            }
            root.SetActive(true);
            EngineLoop.Step();

            // A nav button click starts an eased scroll instead of jumping.
            nav.navButtons[1].onClick.Invoke();
            EngineLoop.Run(nav.scrollDuration / 2f);
            // With cubic ease-out, progress at half time is 1 − 0.5³ = 0.875, or 262.5 of 300. The
            // range allows for frame timing.
            Assert.InRange(scroll.content.anchoredPosition.y, 225f, 299f);   // cubic ease-out: ~7/8 of 300 at half time
            // A further full duration makes sure the ease has finished.
            EngineLoop.Run(nav.scrollDuration);
            Assert.Equal(0f, TopGap(nav.sections[1], scroll.viewport), 2);

            nav.ScrollToImmediate(2);                        // 900 would scroll past the end: 1000 − 200
            // At 800 the Sound header's top is 100 below the viewport's top, because the content
            // cannot move further.
            Assert.Equal(800f, scroll.content.anchoredPosition.y, 2);
            // An immediate jump back to the first section needs no frames to pass.
            nav.ScrollToImmediate(0);
            Assert.Equal(0f, TopGap(nav.sections[0], scroll.viewport), 2);
        }

        // ── 3.22 ────────────────────────────────────────────────────────────
        [Fact]
        public void HoverInfo_ShowsTheRowHelpInTheSelectedLanguage_AndClearsOnExit()
        {
            var help = Make<SettingsDescriptionPanel>("DescriptionPanel");
            var title = Node("Title", help.transform).AddComponent<TextMeshProUGUI>();
            var body = Node("Body", help.transform).AddComponent<TextMeshProUGUI>();
            Set(help, "titleText", title);
            Set(help, "bodyText", body);
            // The row starts inactive so its keys and fallback text are set before it is enabled.
            var row = Inactive("Row_VSync").AddComponent<SettingsRowHoverInfo>();
            row.titleKey = "vsync_title";
            row.bodyKey = "vsync_hint";                       // no such entry: the fallback text is shown
            row.body = "Synchronisiert die Bildrate.";
            row.gameObject.SetActive(true);
            EngineLoop.Step();

            // On enter, the title comes from the localized key and the body from the fallback
            // text.
            row.OnPointerEnter(new PointerEventData(null));
            Assert.Equal(("Vertikale Synchronisation", "Synchronisiert die Bildrate."), (title.text, body.text));

            // After the locale switch one frame runs so the change can take effect.
            LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.GetLocale("en");
            EngineLoop.Step();
            // The panel text is read on enter, so a fresh enter is needed to see the English
            // title.
            row.OnPointerEnter(new PointerEventData(null));
            Assert.Equal("Vertical Sync", title.text);

            // Leaving the row empties both texts rather than keeping the last help.
            row.OnPointerExit(new PointerEventData(null));
            Assert.Equal(("", ""), (title.text, body.text));
        }

        // ── 3.23 ────────────────────────────────────────────────────────────
        [Fact]
        public void TabBar_StartsOnTheFirstTab_AndShowsOnlyTheChosenOne()
        {
            // Each tab has a button with a Label child for the text colour and its own content
            // object.
            var root = Inactive("CorpPanel");
            var bar = root.AddComponent<RecordingTabs>();
            var names = new[] { "Uebersicht", "Mitglieder", "Gruenden" };
            bar.tabs = Array.ConvertAll(names, n =>
            {
                var button = Node("Tab_" + n, root.transform).AddComponent<Button>();
                Node("Label", button.transform).AddComponent<TextMeshProUGUI>();
                return new TabPanelController.TabEntry { tabButton = button, tabContent = Node("Content_" + n, root.transform) };
            });
            // Activation alone selects tab 0, which also shows up in Changed.
            root.SetActive(true);
            EngineLoop.Step();
            AssertShown(bar, 0);

            bar.tabs[2].tabButton.onClick.Invoke();
            AssertShown(bar, 2);
            // The lookup is by the content object's name, and this lower-case form is expected to
            // match "Content_Mitglieder".
            bar.SwitchTo("content_mitglieder");
            AssertShown(bar, 1);
            // Each switch, including the first one on start, calls OnTabChanged once in order.
            Assert.Equal(new[] { 0, 2, 1 }, bar.Changed);
        }

        private static void AssertShown(TabPanelController bar, int index)
        {
            // Every entry is checked, so any stray active content or colour fails the assert.
            for (int i = 0; i < bar.tabs.Length; i++)
            {
                bool active = i == index;
                Assert.Equal(active, bar.tabs[i].tabContent.activeSelf);
                // The button's normal colour and the label's text colour must both follow the
                // selected tab.
                Assert.Equal(active ? bar.activeColor : bar.inactiveColor, bar.tabs[i].tabButton.colors.normalColor);
                Assert.Equal(active ? bar.activeTextColor : bar.inactiveTextColor,
                    bar.tabs[i].tabButton.GetComponentInChildren<TextMeshProUGUI>().color);
            }
        }

        /// <summary>A tab panel as its subclasses (corp, social, ship) use it: it hears OnTabChanged.</summary>
        private sealed class RecordingTabs : TabPanelController
        {
            /// <summary>
            /// The tab indices in the order OnTabChanged received them.
            /// </summary>
            public readonly List<int> Changed = new List<int>();
            /// <summary>
            /// Records the index only; any base behaviour is left out of the override.
            /// </summary>
            protected override void OnTabChanged(int index) => Changed.Add(index);
        }

        // ── The FS_Menu prefab ───────────────────────────────────────────────
        // FS_Menu: TopBar (2 tabs), SubBar (2 sub-tabs), ContentArea with "Allgemein" (scroll mode: sections discovered
        // from SectionHeader_* children, the GameplayPanelController on it) and "Video" (panel mode: two panels),
        // FooterContainer with Back/Exit containers, the context footer (Apply, Restore) and the prompt text.
        // The controller sits on FS_Menu, or on a separate host with FS_Menu as its root.
        private FSMenuController BuildMenu(bool show = true, GameObject host = null)
        {
            // Replaces _root, so helper paths now resolve under this menu.
            _root = Inactive("FS_Menu");
            var t = _root.transform;
            var top = Node("TopBar", t).transform;
            var sub = Node("SubBar", t).transform;
            var area = Node("ContentArea", t).transform;
            var footer = Node("FooterContainer", t).transform;
            foreach (var n in new[] { "Tab_Allgemein", "Tab_Video" }) Node(n, top).AddComponent<Button>();
            foreach (var n in new[] { "Sub_1", "Sub_2" }) Node(n, sub).AddComponent<Button>();

            var general = Node("Allgemein", area);
            // Both content roots start hidden, so any visible tab was shown by the controller.
            general.SetActive(false);
            var scroll = general.AddComponent<ScrollRect>();
            scroll.viewport = Rect("Viewport", general.transform, 200f, 0f);
            scroll.content = Rect("Content", scroll.viewport, 1000f, 0f);
            // The row at 60 sits between two headers and is not named SectionHeader_*, so Sub_2
            // maps to Kamera at 400.
            Rect("SectionHeader_Steuerung", scroll.content, 50f, 0f);
            var row = Rect("Row_AutoTarget", scroll.content, 50f, 60f).gameObject.AddComponent<ToggleButtonPair>();
            row.btnOff = Node("Off", row.transform).AddComponent<Button>();
            row.btnOn = Node("On", row.transform).AddComponent<Button>();
            Rect("SectionHeader_Kamera", scroll.content, 50f, 400f);
            // The panel controller gets the auto-target row; the footer test depends on this link.
            general.AddComponent<GameplayPanelController>().autoTargetToggle = row;

            var video = Node("Video", area);
            video.SetActive(false);
            var panelA = Node("Panel_Anzeige", video.transform);
            var panelB = Node("Panel_Qualitaet", video.transform);
            // Only Panel_Anzeige starts visible, which matches sub-tab 0.
            panelB.SetActive(false);

            Node("Back", Node("BackContainer", footer).transform).AddComponent<Button>();
            Node("Exit", Node("ExitContainer", footer).transform).AddComponent<Button>();
            var context = Node("ContextFooterContainer", footer);

            // With a host, the controller and fsMenuRoot are different objects, which the
            // Back-while-closed test relies on.
            var menu = (host != null ? host : _root).AddComponent<FSMenuController>();
            menu.fsMenuRoot = _root;
            // Giving a scroll view and section container puts this tab in scroll mode. The Video
            // tab, with sub-tabs, is in panel mode.
            menu.mainTabs.Add(new MenuTab { contentRoot = general, scrollView = scroll, sectionContainer = scroll.content });
            menu.mainTabs.Add(new MenuTab
            {
                contentRoot = video,
                subTabs = { new MenuSubTab { contentRoot = panelA }, new MenuSubTab { contentRoot = panelB } },
            });
            menu.applyButton = Node("Apply", context.transform).AddComponent<Button>();
            menu.restoreButton = Node("Restore", context.transform).AddComponent<Button>();
            menu.contextFooterContainer = context;
            menu.controllerPromptText = Node("Prompt", footer).AddComponent<TextMeshProUGUI>();
            // show is false when a test must add children before the root's components are
            // enabled.
            _root.SetActive(show);
            // An inactive host is activated last, after all of the controller's fields are set.
            host?.SetActive(true);
            return menu;
        }

        /// <summary>
        /// Find returns null for a wrong path, so a typo throws and fails the test.
        /// </summary>
        private GameObject At(string path) => _root.transform.Find(path).gameObject;
        /// <summary>
        /// The onClick listeners are invoked directly, with no pointer or raycast.
        /// </summary>
        private void Click(string path) => At(path).GetComponent<Button>().onClick.Invoke();

        /// <summary>How far below the viewport's top edge the top of a section is (pivots at the top).</summary>
        private float TopGap(string path, RectTransform viewport) => TopGap((RectTransform)At(path).transform, viewport);
        /// <summary>
        /// World y grows upward, so a positive gap means the section's top is below the viewport's
        /// top.
        /// </summary>
        private static float TopGap(RectTransform section, RectTransform viewport) => viewport.position.y - section.position.y;

        /// <summary>A UI rectangle hung from the top of its parent, its top edge <paramref name="top"/> below the parent's.</summary>
        private static RectTransform Rect(string name, Transform parent, float height, float top)
        {
            var rt = Node(name, parent).AddComponent<RectTransform>();
            // A top-centre anchor and pivot make position.y the rectangle's top edge.
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(100f, height);
            // The y is negative because the offset runs downward. For example, top 400 gives
            // anchoredPosition.y = -400.
            rt.anchoredPosition = new Vector2(0f, -top);
            return rt;
        }
    }
}

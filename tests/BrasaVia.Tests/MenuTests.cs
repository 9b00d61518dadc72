/*
 * Tests the in-game menus and the connection monitor by building each scene object by hand,
 * clicking buttons by child name or index, and stepping the engine loop. The private builders wire
 * the fields that a scene or the inspector would supply, often by private field name through Set,
 * so each component finds the layout it expects. Query helpers turn the hierarchy into strings or
 * arrays: Active joins the names of active children with a suffix cut off, so one assertion can
 * compare a whole button or content set. The monitor facts share _hud, which only Monitored sets,
 * so Monitored must run before Popup or Visible is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>In-game menus (jobs 9.15-9.20): the static and the dynamic full-screen menu with their sub-menus, the tab menu
    /// and push/pop panels; the connection monitor with its disconnect popup against the server stand-in (9.21-9.24).</summary>
    public class MenuTests : EngineTest
    {
        /// <summary>
        /// StaticMenu derives each button name, field name and handler name from these entries.
        /// Buttons are created in this order, and Active lists children in order, so the expected
        /// strings in the static menu facts follow it.
        /// </summary>
        private static readonly string[] Sections = { "Navigation", "Combat", "Scanner", "Station", "Hangar", "Trading", "Ship", "Settings" };
        /// <summary>
        /// Popup and Visible dereference this field, so calling them in a fact that skipped
        /// Monitored throws a NullReferenceException.
        /// </summary>
        private PersistentUIManager _hud;

        // ── 9.15 / 9.16 Static full-screen menu ──
        [Fact]
        public void StaticMenu_ButtonsForSpaceOrDocked_OpensWithoutSubmenu()
        {
            // The session exists before the panel does, so the menu has a docked flag to read. It
            // starts undocked, which is why the first assertion expects the space buttons.
            var session = Make<GameSession>();
            var panel = StaticMenu();
            // Station, Hangar and Trading are absent here because they are inactive while
            // undocked. Active also skips CloseButton even though its name ends in "Button".
            Assert.Equal("Navigation Combat Scanner Ship Settings Logout", Active(panel, "Button"));

            // A submenu is opened first so that the later check for an empty submenu list shows
            // that reopening the panel clears it.
            Click(panel.transform, "SettingsButton");
            // The docked flag changes only while the panel is off; turning the panel back on is
            // what makes the menu pick the docked button set.
            panel.SetActive(false);
            session.IsDocked = true;
            panel.SetActive(true);
            Assert.Equal(("Station Hangar Trading Ship Settings Logout", ""), (Active(panel, "Button"), Active(panel, "Submenu")));
        }

        [Fact]
        public void StaticMenu_OneSubmenuAtATime_SameAgainCloses_LogoutLogs_CloseHides()
        {
            Make<GameSession>();
            var panel = StaticMenu();
            // Opening Ship after Navigation must replace it, and clicking Ship again must close it
            // rather than reopen it.
            Click(panel.transform, "NavigationButton");
            Assert.Equal("Navigation", Active(panel, "Submenu"));
            Click(panel.transform, "ShipButton");
            Assert.Equal("Ship", Active(panel, "Submenu"));
            Click(panel.transform, "ShipButton");
            Assert.Equal("", Active(panel, "Submenu"));

            Click(panel.transform, "LogoutButton");
            // Logout only logs and leaves the panel open. Log.Last reads the newest log line.
            Assert.Equal((true, "[FullScreenMenu] Logout geklickt"), (panel.activeSelf, Log.Last()));
            Click(panel.transform, "CloseButton");
            Assert.False(panel.activeSelf);
        }

        // ── 9.17 / 9.18 Dynamic full-screen menu ──
        [Fact]
        public void DynamicMenu_ButtonsForTheDockState_OnOpenAndRefresh()
        {
            var session = Make<GameSession>();
            var menu = DynamicMenu(out var bar, b =>
            {
                BarButton(b, MenuButtonType.Navigation, MenuContext.SpaceOnly);
                // Station starts hidden by hand, so its appearance after docking can only come
                // from RefreshButtonVisibility.
                BarButton(b, MenuButtonType.Station, MenuContext.DockedOnly).gameObject.SetActive(false);
                BarButton(b, MenuButtonType.Settings);
            });
            // With an empty suffix every active child name is kept whole, and the names are the
            // enum names that BarButton gives.
            Assert.Equal("Navigation Settings", Active(bar.gameObject, ""));

            session.IsDocked = true;
            // The refresh is called explicitly; this fact does not expect a change of the docked
            // flag alone to update the bar.
            menu.RefreshButtonVisibility();
            Assert.Equal("Station Settings", Active(bar.gameObject, ""));
            menu.CloseMenu();
            session.IsDocked = false;
            // Reactivating the menu after CloseMenu applies visibility again, this time for the
            // undocked state.
            menu.gameObject.SetActive(true);
            Assert.Equal("Navigation Settings", Active(bar.gameObject, ""));
        }

        [Fact]
        public void DynamicMenu_SubBarFilledForDockState_SubButtonRunsItem_PanelToggles()
        {
            Make<GameSession>();
            // The counter shows that the item's own onClick runs exactly once, through the
            // generated sub-button.
            int mapOpened = 0;
            var map = new SubMenuItem { label = "Sternenkarte", shortcut = "M" };
            map.onClick.AddListener(() => mapOpened++);
            // Three items: the map is enabled and has a shortcut, "Andocken" is docked-only, and
            // "Scanner" is disabled. The assertions below expect the docked-only item to be left
            // out while undocked, and the disabled item to stay in the bar but be
            // non-interactable.
            var items = new[] { map, new SubMenuItem { label = "Andocken", requiredContext = MenuContext.DockedOnly }, new SubMenuItem { label = "Scanner", isEnabled = false } };
            var subMenus = SubMenus(out var subBar);
            GameObject settings = null;
            var menu = DynamicMenu(out var bar, b =>
            {
                var navigation = BarButton(b, MenuButtonType.Navigation);
                (navigation.useDynamicSubmenu, navigation.subMenuItems) = (true, items);
                // The settings panel can only be created inside the callback, since the bar exists
                // only there. It becomes a sibling of the bar under the menu root.
                settings = new GameObject("SettingsPanel");
                settings.transform.SetParent(b.parent, false);
                BarButton(b, MenuButtonType.Settings).submenuPanel = settings;
            }, subMenus);
            // Neither the sub-bar nor the settings panel is visible before any bar button is
            // clicked.
            Assert.False(subBar.gameObject.activeSelf || settings.activeSelf);

            Click(bar, "Navigation");
            Assert.True(subBar.gameObject.activeSelf);
            // Generated buttons are named "SubBtn_" plus the item label. "Andocken" is missing,
            // filtered out by its context.
            Assert.Equal(new[] { "SubBtn_Sternenkarte", "SubBtn_Scanner" }, subBar.Cast<Transform>().Select(t => t.name));
            var sub = subBar.GetChild(0).GetComponent<SubMenuButton>();
            // The shortcut is shown wrapped in brackets. The map item has no icon, and its icon
            // object is inactive.
            Assert.Equal(("Sternenkarte", "[M]", true, false), (sub.labelText.text, sub.shortcutText.text, sub.button.interactable, sub.iconImage.gameObject.activeSelf));
            // For the disabled item the expected state is a non-interactable button with its
            // Shortcut child hidden.
            Assert.Equal((false, false), (subBar.GetChild(1).GetComponent<Button>().interactable, subBar.GetChild(1).Find("Shortcut").gameObject.activeSelf));
            sub.button.onClick.Invoke();
            Assert.Equal(1, mapOpened);

            Click(bar, "Navigation");
            // Unity's Object.Destroy takes effect only after the current frame, so the loop must
            // step before childCount reads zero.
            EngineLoop.Step();
            Assert.Equal((false, 0), (subBar.gameObject.activeSelf, subBar.childCount));
            Click(bar, "Settings");
            Assert.True(settings.activeSelf);
            Click(bar, "Settings");
            Assert.False(settings.activeSelf);

            menu.CloseMenu();
            // OpenWithSubmenu both activates the menu and shows the panel of the named button,
            // with no click needed.
            menu.OpenWithSubmenu(MenuButtonType.Settings);
            Assert.True(menu.gameObject.activeSelf && settings.activeSelf);
            // The sub-bar and a submenu panel are expected never to be visible at the same time,
            // whichever is clicked last.
            Click(bar, "Navigation");                                       // the sub-bar takes the panel's place, and back
            Assert.Equal((true, false), (subBar.gameObject.activeSelf, settings.activeSelf));
            Click(bar, "Settings");
            Assert.Equal((false, true), (subBar.gameObject.activeSelf, settings.activeSelf));
        }

        // ── 9.19 Steering blocked while a menu is open ──
        [Fact]
        public void OpenMenus_BlockSteering_UntilClosed()
        {
            var steering = SpawnShip().GetComponent<MouseSteering>();
            // The dynamic menu is active from scene load, so it counts as open with an empty bar.
            var menu = DynamicMenu(out _, _ => { });
            // W is held for half a second while the menu is open, and thrust must stay at zero.
            Keyboard.current.wKey.Press();
            EngineLoop.Run(0.5f);
            Assert.Equal((true, 0f), (steering.IsInputBlocked, steering.CurrentThrust));
            menu.CloseMenu();
            EngineLoop.Run(0.5f);
            Assert.False(steering.IsInputBlocked);
            // After closing, the same held key raises thrust above zero within half a second.
            Assert.True(steering.CurrentThrust > 0f);
            Keyboard.current.wKey.Release();

            // The tab menu blocks steering as soon as it opens and unblocks as soon as it closes,
            // with no loop step between.
            var tabs = Tabs(out _);
            tabs.Open(0);
            Assert.True(steering.IsInputBlocked);
            tabs.Close();
            Assert.False(steering.IsInputBlocked);
        }

        // ── 9.20 Tab menu ──
        [Fact]
        public void TabMenu_OpensOnATab_TabsSwitchContentAndSidebar_EscOrCloseCloses()
        {
            var panel = Tabs(out var contents);
            // The tab panel starts active in the scene, yet is inactive here, and it is registered
            // as FullscreenMenuPanel.Instance.
            Assert.Equal((false, panel), (panel.gameObject.activeSelf, FullscreenMenuPanel.Instance));

            FullscreenMenuPanel.Instance.Open(1);                           // the hangar's inventory
            EngineLoop.Step();
            Assert.Equal(new[] { "Schiff", "Inventar" }, Labels(panel.tabButtonContainer));
            // "Inventar" has no sidebar entries, so the sidebar is hidden. Its tab label takes
            // activeTabText as its colour.
            Assert.Equal(("InventoryContent", false, panel.activeTabText), (Active(contents), panel.sidebarContainer.activeSelf,
                         panel.tabButtonContainer.GetChild(1).GetComponentInChildren<TMP_Text>().color));

            Click(panel.tabButtonContainer, 0);
            // Selecting "Schiff" also shows its first sidebar entry's content, LoadoutContent,
            // beside the tab content.
            Assert.Equal(("ShipContent LoadoutContent", true), (Active(contents), panel.sidebarContainer.activeSelf));
            Assert.Equal(new[] { "Ausrüstung", "Werte" }, Labels(panel.sidebarEntryContainer));
            // Index 1 is "Werte", so StatsContent replaces LoadoutContent while ShipContent stays
            // active.
            Click(panel.sidebarEntryContainer, 1);
            Assert.Equal("ShipContent StatsContent", Active(contents));

            // Escape closes the panel and hides the tab contents as well.
            Tap(Keyboard.current.escapeKey);
            Assert.Equal((false, false), (panel.gameObject.activeSelf, contents[0].activeSelf));
            panel.Open(0);
            EngineLoop.Step();
            // Reopening on tab 0 resets it to the first sidebar entry. It still has two tab
            // buttons, so opening again does not add duplicates.
            Assert.Equal(("ShipContent LoadoutContent", 2), (Active(contents), panel.tabButtonContainer.childCount));
            // The test never adds a listener to CloseButton, so the panel must wire it itself by
            // name.
            Click(panel.transform, "CloseButton");
            Assert.False(panel.gameObject.activeSelf);
        }

        // ── NavigablePanel / UINavigationStack ──
        private sealed class InfoPanel : NavigablePanel { }

        [Fact]
        public void NavigablePanels_ShowPushesOnce_BackAndCloseButtonsPop()
        {
            // The navigation stack has to exist before any panel is shown.
            Make<UINavigationStack>();
            var list = Panel("Missionen");
            var details = Panel("Details");
            list.Show();
            details.Show();
            // The second Show of the same panel must not push it twice; a single Close below is
            // enough to pop it.
            details.Show();
            EngineLoop.Step();                                              // their Start wires the buttons
            Assert.True(list.gameObject.activeSelf && details.gameObject.activeSelf && details.IsShowing());

            // Closing the top panel hides only that panel, and the list beneath it stays visible.
            Click(details.transform, "Close");
            Assert.Equal((true, false, false), (list.gameObject.activeSelf, details.gameObject.activeSelf, details.IsShowing()));
            Click(list.transform, "Back");
            Assert.Equal((false, false), (list.gameObject.activeSelf, list.IsShowing()));
        }

        // ── 9.21-9.24 Connection monitor ──
        [Fact]
        public void Monitor_ZoneDropped_ShowsPopupFromItsPrefabUnderNotifications()
        {
            Monitored();
            // The popup is created only when needed, so it is null before any drop.
            Assert.Null(Popup());
            _server.DropZoneConnections();
            Assert.True(Until(Visible));
            // The popup is expected under the HUD's notifications canvas, with the title and
            // zone-lost text.
            Assert.Equal(("Verbindung unterbrochen", "Verbindung zur Spielzone unterbrochen.", _hud.notificationsCanvas.transform),
                         (Popup().txtTitle.text, Popup().txtInfo.text, Popup().transform.parent));
            EngineLoop.Run(1f);
            Assert.True(Visible());                                         // its own Start leaves it shown
        }

        [Fact]
        public void Monitor_ZoneOffline_ShowsPopup_ClosedWhileWorldStateFresh()
        {
            Monitored();
            // RunUntil returns false when the condition is not met within the given time, so a
            // healthy zone shows no popup for 12 seconds.
            Assert.False(EngineLoop.RunUntil(Visible, 12f));                // polled online, world state flowing
            _server.SetZoneOffline("zone-1");
            Assert.True(Until(Visible));
            Assert.Equal("Zone-Server nicht erreichbar.\nBitte kurz warten.", Popup().txtInfo.text);
            // The popup closes by itself within three seconds even though the zone was reported
            // offline; the fact name ties this to fresh world state.
            Assert.True(EngineLoop.RunUntil(() => !Visible(), 3f));
        }

        [Fact]
        public void Monitor_SilentZone_ShowsPopup_ClosedWhenFreshAgain_KeepsWatching()
        {
            Monitored();
            // Pausing world state alone, with the connection kept, is enough to produce the
            // "instabil" message.
            _server.WorldStatePaused = true;
            Assert.True(Until(Visible));
            Assert.Equal("Verbindung zur Spielzone instabil.\nKeine Daten vom Server.", Popup().txtInfo.text);
            _server.WorldStatePaused = false;
            Assert.True(Until(() => !Visible()));
            // The second pause shows that the monitor keeps watching after it recovers once.
            _server.WorldStatePaused = true;
            Assert.True(Until(Visible));
        }

        [Fact]
        public void Reconnect_RejoinsTheSector_FailureShownWithoutAction()
        {
            var (zone, _) = Monitored();
            _server.DropZoneConnections();
            Assert.True(Until(Visible));
            Popup().btnReconnect.onClick.Invoke();
            // Clicking Reconnect hides the popup at once, before the reconnect finishes.
            Assert.False(Visible());
            // The wait expects exactly one player on the server, rejoined to the session's sector
            // key.
            Assert.True(Until(() => zone.IsConnected && _server.GetPlayers().Length == 1));
            Assert.Equal("void-nexus", _server.GetPlayers()[0].Sector);
            Assert.False(Visible());

            // With the server stopped, the next reconnect attempt has to fail.
            _server.Stop();
            Assert.True(Until(Visible));
            Popup().btnReconnect.onClick.Invoke();
            Assert.True(Until(() => Visible() && Popup().txtInfo.text == "Reconnect fehlgeschlagen.\nBitte Spiel neu starten."));
            Popup().btnReconnect.onClick.Invoke();
            // After a failed reconnect, another click hides the popup and only logs a warning
            // about the missing callback.
            Assert.Equal((false, "Warning: [DisconnectPopup] Reconnect geklickt, aber kein Callback registriert!"), (Visible(), Log.Last()));
        }

        [Fact]
        public void Monitor_ChatDropped_ReconnectsSilentlyAfterFiveSeconds()
        {
            var (_, chat) = Monitored();
            _server.DropChatConnections();
            Assert.True(Until(() => !chat.IsConnected));
            // Nothing is attempted within 4.5 seconds of the chat drop, which paces the retry.
            Assert.False(EngineLoop.RunUntil(() => Log.Contains("[ConnectionMonitor] Chat-Reconnect-Versuch..."), 4.5f)); // paced: world state keeps flowing
            Assert.True(Until(() => Log.Contains("[ConnectionMonitor] Chat wieder verbunden.")));
            // The chat reconnects silently: it is connected, the server has one chat client, and
            // no popup was created.
            Assert.Equal((true, 1, null), (chat.IsConnected, _server.ChatClientCount, Popup()));
        }

        // ── What the scenes, prefabs and the inspector hand over ──

        /// <summary>The static menu panel: nine bar buttons and a close button wired to the controller by method name, eight submenus.</summary>
        private static GameObject StaticMenu() => SceneObject<FullScreenMenuController>("FullScreenMenu", menu =>
        {
            // With "Logout" added there are nine names. "Navigation" becomes field
            // "navigationButton", child "NavigationButton" and handler "OnNavigationClicked".
            foreach (var name in Sections.Append("Logout"))
            {
                string field = char.ToLowerInvariant(name[0]) + name.Substring(1);
                var button = Child<Button>(menu.transform, name + "Button");
                Set(menu, field + "Button", button.gameObject);
                // Delegate.CreateDelegate binds the controller method by name and throws
                // ArgumentException at build time if no such method exists.
                button.onClick.AddListener((UnityAction)Delegate.CreateDelegate(typeof(UnityAction), menu, "On" + name + "Clicked"));
                // Logout is the one entry without a submenu.
                if (name != "Logout") Set(menu, field + "Submenu", Child<Image>(menu.transform, name + "Submenu").gameObject);
            }
            Child<Button>(menu.transform, "CloseButton").onClick.AddListener(menu.CloseMenu);
            // The panel field points at the controller's own GameObject, so closing hides the root
            // whose activeSelf the facts check.
            Set(menu, "fullScreenMenuPanel", menu.gameObject);
        }).gameObject;

        private static FullScreenMenuControllerDynamic DynamicMenu(out Transform bar, Action<Transform> buttons, SubMenuManager subMenus = null)
        {
            Transform mainBar = null;
            var menu = SceneObject<FullScreenMenuControllerDynamic>("FullScreenMenuDynamic", m =>
            {
                // The callback receives the bar while the scene object is being set up, and the
                // assignment keeps it for the out parameter.
                buttons(mainBar = Child<Transform>(m.transform, "MainBar"));
                Set(m, "mainBarContainer", mainBar);
                // Null is allowed here, for facts that need no sub-bar.
                Set(m, "subMenuManager", subMenus);
            });
            bar = mainBar;
            return menu;
        }

        private static MenuButton BarButton(Transform bar, MenuButtonType type, MenuContext context = MenuContext.Always)
        {
            // Each child is named after its enum value, which is what Click(bar, "Navigation") and
            // Active rely on.
            var button = Child<MenuButton>(bar, type.ToString());
            (button.buttonType, button.requiredContext, button.button) = (type, context, button.gameObject.AddComponent<Button>());
            return button;
        }

        /// <summary>The sub-bar and its button prefab, whose Label, Shortcut and Icon the button finds itself.</summary>
        private static SubMenuManager SubMenus(out Transform subBar)
        {
            var button = EngineLoop.CreatePrefab("SubMenuButton").AddComponent<SubMenuButton>();
            button.gameObject.AddComponent<Button>();
            Child<TextMeshProUGUI>(button.transform, "Label");
            Child<TextMeshProUGUI>(button.transform, "Shortcut");
            Child<Image>(button.transform, "Icon");
            Transform bar = null;
            var manager = SceneObject<SubMenuManager>("SubMenuManager", m =>
            {
                // This single expression both assigns the field and captures the bar for the out
                // parameter.
                Set(m, "subBarContainer", bar = Child<Transform>(m.transform, "SubBar"));
                Set(m, "subMenuButtonPrefab", button.gameObject);
            });
            subBar = bar;
            return manager;
        }

        /// <summary>The tab menu, active at scene load: "Schiff" with two sidebar entries inside its content, "Inventar" without;
        /// tab bar, sidebar and a close button found by its name.</summary>
        private static FullscreenMenuPanel Tabs(out GameObject[] contents)
        {
            GameObject[] c = null;
            var panel = SceneObject<FullscreenMenuPanel>("FullscreenMenu", p =>
            {
                var ship = Content(p.transform, "ShipContent");
                // The array order is ship, inventory, loadout, stats. Active(contents) joins names
                // in this order, giving "ShipContent LoadoutContent".
                c = new[] { ship, Content(p.transform, "InventoryContent"), Content(ship.transform, "LoadoutContent"), Content(ship.transform, "StatsContent") };
                (p.tabButtonContainer, p.tabButtonPrefab) = (Child<Transform>(p.transform, "TabBar"), LabelledButton("TabButton"));
                p.sidebarContainer = Child<Transform>(p.transform, "Sidebar").gameObject;
                (p.sidebarEntryContainer, p.sidebarEntryPrefab) = (Child<Transform>(p.sidebarContainer.transform, "Entries"), LabelledButton("SidebarEntry"));
                // The close button is only created here, not wired.
                Child<Button>(p.transform, "CloseButton");
                p.tabs = new List<FullscreenTab>
                {
                    new FullscreenTab { label = "Schiff", contentRoot = c[0], sidebarEntries = new List<FullscreenSidebarEntry>
                        { new FullscreenSidebarEntry { label = "Ausrüstung", contentRoot = c[2] }, new FullscreenSidebarEntry { label = "Werte", contentRoot = c[3] } } },
                    new FullscreenTab { label = "Inventar", contentRoot = c[1] },
                };
            });
            contents = c;
            return panel;
        }

        private static GameObject Content(Transform parent, string name)
        {
            var content = Child<Transform>(parent, name).gameObject;
            // Contents start inactive, so only the panel's tab and sidebar logic can show them.
            content.SetActive(false);
            return content;
        }

        private static GameObject LabelledButton(string name)
        {
            var prefab = EngineLoop.CreatePrefab(name);
            prefab.AddComponent<Button>();
            // Labels reads the first TMP_Text in each generated button, which comes from this
            // Label child.
            Child<TextMeshProUGUI>(prefab.transform, "Label");
            return prefab;
        }

        private static InfoPanel Panel(string name)
        {
            // The panel starts inactive so that Show is what activates it.
            var panel = Inactive(name);
            var navigable = panel.AddComponent<InfoPanel>();
            Set(navigable, "localBackButton", Child<Button>(panel.transform, "Back"));
            Set(navigable, "localCloseButton", Child<Button>(panel.transform, "Close"));
            return navigable;
        }

        /// <summary>The sector's PlayerSpawner with a ship prefab that steers.</summary>
        private static GameObject SpawnShip()
        {
            var prefab = EngineLoop.CreatePrefab("Fighter");
            prefab.AddComponent<MouseSteering>();
            // The loop step lets the spawner instantiate the ship before CurrentPlayerShip is
            // read.
            SceneObject<PlayerSpawner>("PlayerSpawner", s => Set(s, "playerShipPrefab", prefab));
            EngineLoop.Step();
            return PlayerSpawner.CurrentPlayerShip;
        }

        /// <summary>PersistentUI with the monitor and its popup prefab; the player in a sector, connected to the stand-in's zone and
        /// chat; then the state goes to Playing.</summary>
        private (ZoneClient zone, ChatClient chat) Monitored()
        {
            // The server starts first so that the clients below can connect.
            Server();
            var gsm = Make<GameStateManager>();
            var session = Make<GameSession>();
            (session.Token, session.CurrentSectorKey) = ("tok-1", "void-nexus");

            _hud = SceneObject<PersistentUIManager>("PersistentUIManager", h => h.notificationsCanvas = Child<Canvas>(h.transform, "NotificationsCanvas"));
            var popup = EngineLoop.CreatePrefab("DisconnectPopup").AddComponent<DisconnectPopup>();
            popup.txtTitle = Child<TextMeshProUGUI>(popup.transform, "Title");
            popup.txtInfo = Child<TextMeshProUGUI>(popup.transform, "Info");
            popup.btnReconnect = Child<Button>(popup.transform, "Reconnect");
            // The monitor gets the prefab; the facts expect its instance to appear under the
            // notifications canvas.
            SceneObject<ConnectionMonitor>("ConnectionMonitor", m => Set(m, "disconnectPopup", popup));

            var zone = Make<ZoneClient>();
            var chat = Make<ChatClient>();
            // Both connects run on the engine loop, and the zone connect must report success.
            OnLoop(async () => Assert.True(await zone.ConnectAsync(session.CurrentSectorKey)));
            OnLoop(() => chat.ConnectAsync(session.Token));
            // The Playing transition comes last, after both connects are queued.
            gsm.TransitionTo(State.Playing, "sector loaded");
            return (zone, chat);
        }

        /// <summary>
        /// Passing true includes inactive children, so a hidden popup is still found. The result is
        /// null before one is created.
        /// </summary>
        private DisconnectPopup Popup() => _hud.notificationsCanvas.GetComponentInChildren<DisconnectPopup>(true);
        private bool Visible() => Popup() != null && Popup().gameObject.activeSelf;

        private static string Active(GameObject parent, string suffix)
            => string.Join(" ", parent.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.name.EndsWith(suffix) && t.name != "CloseButton")
                                                .Select(t => t.name[..^suffix.Length]));

        private static string Active(GameObject[] contents) => string.Join(" ", contents.Where(c => c.activeSelf).Select(c => c.name));
        private static string[] Labels(Transform container) => container.Cast<Transform>().Select(t => t.GetComponentInChildren<TMP_Text>().text).ToArray();
        /// <summary>
        /// Find returns null for a missing name, which ends in a NullReferenceException.
        /// UnityEvent.Invoke runs the listeners whether or not the button is interactable.
        /// </summary>
        private static void Click(Transform parent, string child) => parent.Find(child).GetComponent<Button>().onClick.Invoke();
        private static void Click(Transform container, int index) => container.GetChild(index).GetComponent<Button>().onClick.Invoke();
    }
}

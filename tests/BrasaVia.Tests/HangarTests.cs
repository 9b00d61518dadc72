using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Data;
using BrasaVia.Environment;
using BrasaVia.Managers;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Hangar and ship panels (jobs 12.1-12.10): the Hangar scene entered after docking, its buttons and the
    /// undock, the ship panel's tabs and overview, the loadout panel's slot markers and the group panel; then the rules.</summary>
    public class HangarTests : EngineTest
    {
        public override void Dispose()
        {
            // ResetUndockTime sits in finally, so the static is reset even if the base cleanup
            // throws.
            try { base.Dispose(); }
            finally { ResetUndockTime(); }   // a fresh process: the undock time that DockButtonUI keeps across scenes goes with it
        }

        /// <summary>The session as DockingZone.RequestDock leaves it, in state Docking; with the backend, logged in
        /// and with the StatTracker of the boot.</summary>
        private GameSession Docked(bool backend = false)
        {
            // The state manager is made first, so Gsm has an instance for the transitions below.
            Make<GameStateManager>();
            var session = Make<GameSession>();
            session.Username = "Kira";
            // The sector key and the sector before docking are both alpha-prime, which the undock
            // tests expect to load as the AlphaPrime scene.
            session.CurrentSectorKey = session.LastSectorBeforeDocking = "alpha-prime";
            session.IsDocked = true;
            session.DockedStationKey = "station_terran";
            session.DockedStationName = "Terra Prime";
            session.LastPosition = new Vector3(1200f, 0f, -300f);
            if (backend)
            {
                session.Token = Server().CreatePlayer("Kira", 1, true);
                Make<StatTracker>();
            }
            // The state passes through Playing before Docking, so it reaches Docking the way a
            // flight does.
            Gsm.TransitionTo(State.Playing, "test");
            Gsm.TransitionTo(State.Docking, "RequestDock");
            return session;
        }

        /// <summary>
        /// Unlike the base Node and Child helpers, this overload takes the name first and keeps
        /// world position when parenting.
        /// </summary>
        private static GameObject Child(string name, Component parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        private static T Child<T>(string name, Component parent) where T : Component => Child(name, parent).AddComponent<T>();

        /// <summary>Starts a scene change through the game's loader; build puts in what that scene holds.</summary>
        private static bool LoadThrough(Action start, string sceneName, Action build)
        {
            // sceneLoaded fires for every scene loaded during the wait, so build runs only for the
            // named one.
            void Build(Scene scene, LoadSceneMode mode)
            {
                if (scene.name != sceneName) return;
                // New GameObjects go into the active scene, so making the loaded scene active lets
                // build's objects belong to it and unload with it.
                SceneManager.SetActiveScene(scene);            // the scene's objects belong to it
                build();
            }
            // The handler is attached before start so the load cannot be missed, and the finally
            // block detaches it so later loads in the same test build nothing.
            SceneManager.sceneLoaded += Build;
            try
            {
                start();
                // The loop runs in real time until the loader reports idle and the scene is
                // loaded; the result is false after 20 s.
                return UntilInRealTime(() => !SceneLoader.IsLoading && Loaded(sceneName));
            }
            finally { SceneManager.sceneLoaded -= Build; }
        }

        /// <summary>The Hangar scene loaded after docking: its camera and the HangarManager, wired by the caller.</summary>
        private static HangarManager EnterHangar(Action<HangarManager> wire)
        {
            HangarManager hangar = null;
            // The camera is created before the HangarManager is activated, so it already exists
            // when the manager looks for it.
            Assert.True(LoadThrough(() => SceneLoader.Load(SceneLoader.Hangar), SceneLoader.Hangar, () =>
            {
                new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
                hangar = SceneObject("HangarManager", wire);
            }));
            // After the load, the manager is expected to move the state from Docking to Docked
            // within 5 s of simulated time.
            Assert.True(EngineLoop.RunUntil(() => Gsm.CurrentState == State.Docked, 5f));
            return hangar;
        }

        // ── 12.1 Enter the hangar ──
        [Fact]
        public void Hangar_EnteredAfterDocking_IsDocked_LoopsItsSound_ShowsUndockAndMainMenu_AndGreetsThePilot()
        {
            Docked();
            var music = new AudioClip { name = "HangarMusic" };
            var hum = new AudioClip { name = "HangarHum" };
            Canvas canvas = null, board = null;
            GameObject main = null, trade = null, repair = null, undock = null;
            var texts = new Dictionary<string, TextMeshProUGUI>();
            var hangar = EnterHangar(h =>
            {
                Set(h, "hangarCanvas", canvas = Child<Canvas>("HangarCanvas", h));
                Set(h, "stationInfoBoard", board = Child<Canvas>("InfoBoard", h));
                foreach (var f in new[] { "stationNameLabel", "welcomeLabel", "boardStationNameLabel", "boardWelcomeLabel", "boardInfoLabel" })
                    Set(h, f, texts[f] = Child<TextMeshProUGUI>(f, h));
                Set(h, "hangarMusicClip", music);
                Set(h, "hangarAmbienceClip", hum);
                Set(h, "mainMenuPanel", main = Child("MainMenu", canvas));
                Set(h, "tradePanel", trade = Child("Trade", canvas));
                Set(h, "repairPanel", repair = Child("Repair", canvas));
                Set(h, "undockPanel", undock = Child("Undock", canvas));
                // The undock panel starts hidden, so the assertion below shows that entering the
                // hangar turns it on.
                undock.SetActive(false);
            });

            var cam = GameObject.Find("Main Camera").GetComponent<Camera>();
            // Both the hangar canvas and the info board are expected to take the scene's main
            // camera as their world camera.
            Assert.Equal((cam, cam), (canvas.worldCamera, board.worldCamera));
            // Two looping AudioSources are expected, in this order: music at volume 0.4, then
            // ambience at 0.6.
            Assert.Equal(new[] { (music, 0.4f), (hum, 0.6f) }, hangar.GetComponents<AudioSource>().Select(a => (a.clip, a.volume)));
            Assert.All(hangar.GetComponents<AudioSource>(), a => Assert.True(a.loop && a.isPlaying));
            Assert.Equal((true, true, false, false), (undock.activeSelf, main.activeSelf, trade.activeSelf, repair.activeSelf));
            Assert.Equal(("Terra Prime", "Willkommen, Kira", "Terra Prime", "Willkommen, Pilot Kira"),
                         (texts["stationNameLabel"].text, texts["welcomeLabel"].text, texts["boardStationNameLabel"].text, texts["boardWelcomeLabel"].text));
            // The board text is built from the session's sector key plus fixed status and service
            // lines.
            Assert.Equal("Sektor: alpha-prime\nStatus: Angedockt\nDienste: Reparatur • Handel • Ausrüstung", texts["boardInfoLabel"].text);
        }

        // ── 12.2 Ship on the podium ──
        [Fact]
        public void Hangar_ShowsTheSessionsShipClassOnThePodium_SmallStillAndTurning()
        {
            Docked().CurrentShipClass = "Fighter";
            var fighter = EngineLoop.CreatePrefab("Fighter");
            // The prefab moves at 50 on z and carries physics and steering, so the test can show
            // the display copy is frozen: kinematic, colliders off, steering off.
            fighter.AddComponent<Rigidbody>().linearVelocity = new Vector3(0f, 0f, 50f);
            fighter.AddComponent<BoxCollider>();
            fighter.AddComponent<MouseSteering>();
            // A child collider checks that colliders below the root are disabled as well.
            Child<SphereCollider>("Cockpit", fighter.transform);
            var db = ScriptableObject.CreateInstance<ShipDatabase>();
            // The Fighter entry is second, so the prefab must be chosen by the session's ship
            // class and not by position; the Shuttle default goes unused.
            db.ships.Add(new ShipEntry { shipId = 1, shipClass = "Frigate", prefab = EngineLoop.CreatePrefab("Frigate") });
            db.ships.Add(new ShipEntry { shipId = 2, shipClass = "Fighter", prefab = fighter });
            db.defaultShipPrefab = EngineLoop.CreatePrefab("Shuttle");
            EnterHangar(h =>
            {
                var podium = Child("Podium", h).transform;
                podium.SetPositionAndRotation(new Vector3(0f, 2f, 5f), Quaternion.Euler(0f, 90f, 0f));
                Set(h, "shipDisplayPoint", podium);
                Set(h, "shipDatabase", db);
            });

            var ship = GameObject.Find("ShipDisplay");
            Assert.NotNull(ship.transform.Find("Cockpit"));
            // The copy sits at the podium's position at a tenth of its scale.
            Assert.Equal((new Vector3(0f, 2f, 5f), new Vector3(0.1f, 0.1f, 0.1f)), (ship.transform.position, ship.transform.localScale));
            Assert.True(ship.GetComponent<Rigidbody>().isKinematic);
            Assert.All(ship.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));
            Assert.False(ship.GetComponent<MouseSteering>().enabled);
            float yaw = ship.transform.eulerAngles.y;
            EngineLoop.Run(2f);
            // Two seconds at 15°/s give 30° of yaw, with ±0.5° allowed for frame stepping.
            // Starting from the podium's 90°, the angle ends near 120°, so no wrap past 360
            // affects the difference.
            Assert.InRange(ship.transform.eulerAngles.y - yaw, 29.5f, 30.5f);      // 15°/s
            // The position stays on the podium despite the prefab's velocity, because the copy is
            // kinematic.
            Assert.Equal(new Vector3(0f, 2f, 5f), ship.transform.position);
        }

        // ── 12.3 Save when docked ──
        [Fact]
        public void Hangar_OnEntry_SavesTheDockedPositionToTheBackend()
        {
            var session = Docked(backend: true);
            EnterHangar(_ => { });
            Assert.True(UntilInRealTime(() => Log.Contains("[HangarManager] ✓ Sofort-Save abgeschlossen.")));

            int entry = Log.IndexOf("[HangarManager] Sofort-Save beim Hangar-Eintritt...");
            // The position save must be logged after the entry save starts, so the position write
            // belongs to this entry.
            Assert.True(entry >= 0 && Log.LastIndexOf("[StatTracker] Position gespeichert.") > entry);
            var saved = Saved(session.Token);
            Assert.Equal((1200f, 0f, -300f), ((float)saved["posX"], (float)saved["posY"], (float)saved["posZ"]));
        }

        // ── 12.4 Hangar menus ──
        [Fact]
        public void HangarButtons_OpenOutfitAndInventoryInTheFullscreenMenu_AndSwitchTheLocalPanels()
        {
            // The fullscreen menu lives in the PersistentUI scene. It is loaded and built before
            // docking, so it outlives the Hangar load.
            SceneManager.LoadScene("PersistentUI");
            EngineLoop.Step();
            var tabButton = EngineLoop.CreatePrefab("TabButton");
            tabButton.AddComponent<Button>();
            Child<TextMeshProUGUI>("Label", tabButton.transform);
            GameObject outfit = null, inventory = null;
            Transform tabBar = null;
            var menu = SceneObject<FullscreenMenuPanel>("FullscreenMenuPanel", m =>
            {
                m.closeButton = Child<Button>("CloseButton", m);
                m.tabButtonContainer = tabBar = Child("TabBar", m).transform;
                m.tabButtonPrefab = tabButton;
                m.tabs = new List<FullscreenTab>
                {
                    new FullscreenTab { label = "Ausrüstung", contentRoot = outfit = Child("Outfit", m) },
                    new FullscreenTab { label = "Inventar", contentRoot = inventory = Child("Inventory", m) },
                };
                // Both tab contents start hidden; the menu itself decides which one to show.
                outfit.SetActive(false);
                inventory.SetActive(false);
            });
            Docked();
            GameObject main = null, trade = null, repair = null;
            var buttons = new Dictionary<string, Button>();
            EnterHangar(h =>
            {
                var canvas = Child<Canvas>("HangarCanvas", h);
                Set(h, "mainMenuPanel", main = Child("MainMenu", canvas));
                Set(h, "tradePanel", trade = Child("Trade", canvas));
                Set(h, "repairPanel", repair = Child("Repair", canvas));
                var actions = new Dictionary<string, UnityEngine.Events.UnityAction>
                {
                    ["Hangar"] = h.ShowMainMenu, ["Outfit"] = h.ShowOutfit, ["Inventory"] = h.ShowInventory,
                    ["Trade"] = h.ShowTrade, ["Repair"] = h.ShowRepair, ["Test"] = h.TestButton,
                };
                foreach (var a in actions)
                    (buttons[a.Key] = Child<Button>(a.Key + "Button", canvas)).onClick.AddListener(a.Value);
            });
            (bool, bool, bool, bool, bool, bool) Shown() =>
                (menu.gameObject.activeSelf, outfit.activeInHierarchy, inventory.activeInHierarchy, main.activeSelf, trade.activeSelf, repair.activeSelf);

            // Outfit opens the fullscreen menu on its first tab and hides all three local panels.
            // The Step lets the menu build its tab buttons from the prefab, whose labels are
            // checked next.
            buttons["Outfit"].onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal((true, true, false, false, false, false), Shown());
            Assert.Equal(new[] { "Ausrüstung", "Inventar" }, tabBar.GetComponentsInChildren<TextMeshProUGUI>().Select(t => t.text));
            // Inventory switches tabs inside the open menu without closing it.
            buttons["Inventory"].onClick.Invoke();
            Assert.Equal((true, false, true, false, false, false), Shown());
            // A local panel closes the fullscreen menu and shows only that panel.
            buttons["Trade"].onClick.Invoke();
            Assert.Equal((false, false, false, false, true, false), Shown());
            // Opening Outfit and then Repair leaves only Repair, so each local panel button also
            // closes the menu.
            buttons["Outfit"].onClick.Invoke();
            buttons["Repair"].onClick.Invoke();
            Assert.Equal((false, false, false, false, false, true), Shown());
            buttons["Outfit"].onClick.Invoke();
            buttons["Hangar"].onClick.Invoke();
            Assert.Equal((false, false, false, true, false, false), Shown());
            // The test button only logs a fixed line.
            buttons["Test"].onClick.Invoke();
            Assert.Contains("[HangarManager] TEST BUTTON CLICKED!", Log);
        }

        // ── 12.5 Undock ──
        [Fact]
        public void UndockButton_LeavesAtTheSpawnPoint_SavesAndLoadsTheSectorDockedFrom()
        {
            var session = Docked(backend: true);
            // The hull is 450/600 at entry; after the entry save it is raised to 600. The final
            // check on the saved hull of 600 shows that undocking saves again with the current
            // values.
            session.SetHP(450f, 600f);
            // The current sector is the Hangar itself, so undock has to leave for
            // LastSectorBeforeDocking, alpha-prime, which loads AlphaPrime.
            session.CurrentSectorKey = "Hangar";
            Button undock = null;
            EnterHangar(h =>
            {
                undock = Child<Button>("UndockButton", Child<Canvas>("HangarCanvas", h));
                undock.onClick.AddListener(h.Undock);
                SceneObject<DockingZone>("Station", z =>
                {
                    z.undockSpawnPoint = Child("UndockSpawn", z).transform;
                    z.undockSpawnPoint.position = new Vector3(1500f, 20f, -300f);
                });
            });
            Assert.True(UntilInRealTime(() => Log.Contains("[HangarManager] ✓ Sofort-Save abgeschlossen.")));
            session.SetHP(600f, 600f);                                   // repaired while docked

            // AlphaPrime needs no content; the empty build only lets LoadThrough wait for it.
            Assert.True(LoadThrough(() => undock.onClick.Invoke(), "AlphaPrime", () => { }));
            // Undocking clears IsDocked and records the station's spawn point (1500, 20, -300) as
            // the undock position.
            Assert.Equal((false, new Vector3(1500f, 20f, -300f)), (session.IsDocked, session.UndockPosition.Value));
            Assert.False(SceneManager.GetSceneByName(SceneLoader.Hangar).isLoaded);
            Assert.Equal("AlphaPrime", SceneManager.GetActiveScene().name);
            Assert.Equal(600, (int)Saved(session.Token)["activeShip"]["hullCurrent"]);
        }

        [Fact]
        public void Undock_WithNoSectorBeforeDocking_LeavesForTheSpawnSector()
        {
            var session = Docked();
            (session.LastSectorBeforeDocking, session.CurrentSectorKey, session.SpawnSectorId) = (null, SceneLoader.Hangar, "alpha-prime");
            Button undock = null;
            EnterHangar(h => (undock = Child<Button>("UndockButton", h)).onClick.AddListener(h.Undock));
            Assert.True(LoadThrough(() => undock.onClick.Invoke(), "AlphaPrime", () => { }));
        }

        // ── 12.6 Ship panel tabs ──
        private static (ShipPanelController, Button[], GameObject[]) ShipPanel(Action<ShipPanelController, GameObject[]> more = null)
        {
            // The tabs are, in order: overview, skills, computer, shop. Later tests use these
            // indexes.
            var names = new[] { "Uebersicht", "Skills", "Computer", "Shop" };
            Button[] buttons = null;
            GameObject[] contents = null;
            var panel = SceneObject<ShipPanelController>("ShipPanel", p =>
            {
                buttons = names.Select(n => Child<Button>("Tab_" + n, p)).ToArray();
                foreach (var b in buttons) Child<TextMeshProUGUI>("Label", b);
                contents = names.Select(n => Child("Content_" + n, p)).ToArray();
                p.tabs = names.Select((_, i) => new TabPanelController.TabEntry { tabButton = buttons[i], tabContent = contents[i] }).ToArray();
                // The caller's extra wiring runs while the object is still inactive, so it is in
                // place when the panel first enables.
                more?.Invoke(p, contents);
            });
            // One step lets the panel's Start run before the test reads tab state.
            EngineLoop.Step();
            return (panel, buttons, contents);
        }

        private static bool[] Active(IEnumerable<GameObject> objects) => objects.Select(o => o.activeSelf).ToArray();

        [Fact]
        public void ShipPanelTabs_SwitchTheContent_AndTheOverviewTabRefreshesTheOverview()
        {
            var session = Make<GameSession>();
            session.IsDocked = true;
            session.SetCredits(1500);
            TextMeshProUGUI credits = null;
            var (_, tabs, contents) = ShipPanel((p, c) =>
            {
                p.overviewPanel = c[0].AddComponent<ShipPanelOverview>();
                p.overviewPanel.creditsText = credits = Child<TextMeshProUGUI>("Credits", c[0].transform);
            });
            // The overview tab, index 0, is selected when the panel opens.
            Assert.Equal(new[] { true, false, false, false }, Active(contents));

            tabs[2].onClick.Invoke();
            Assert.Equal(new[] { false, false, true, false }, Active(contents));
            tabs[3].onClick.Invoke();
            Assert.Equal(new[] { false, false, false, true }, Active(contents));
            tabs[1].onClick.Invoke();
            Assert.Equal(new[] { false, true, false, false }, Active(contents));
            tabs[0].onClick.Invoke();
            Assert.Equal(new[] { true, false, false, false }, Active(contents));

            // Credits change while the overview is showing; clicking its tab again must redraw it,
            // here 1500 + 1000 = 2500.
            session.AddCredits(1000);
            tabs[0].onClick.Invoke();
            // The expected text is formatted with N0 like the game, so the check holds whatever
            // group separator the culture uses.
            Assert.Equal($"{2500:N0} Cr", credits.text);
        }

        // ── 12.7 Ship overview ──
        [Fact]
        public void ShipOverview_OnOpen_ShowsPilotRankFactionShipStatsCurrenciesAndPlace()
        {
            var s = Make<GameSession>();
            s.Username = "Kira";
            s.SetLevel(12);
            s.FactionId = 2;
            s.CurrentShipName = "Brasa";
            s.CurrentShipClassDisplay = "Leichter Jäger";
            s.SetHP(450f, 600f);
            s.SetEnergy(80f, 100f);
            s.SetExperience(750, 750, 1000);
            s.SetCredits(12500);
            s.SetResources(120, 35, 7, 3);
            s.CurrentSectorKey = "alpha-prime";
            s.IsDocked = true;
            s.DockedStationName = "Terra Prime";
            var texts = new Dictionary<string, TextMeshProUGUI>();
            Slider hull = null, energy = null, xp = null;
            SceneObject<ShipPanelOverview>("Overview", o =>
            {
                // Reflection wires every public text field of ShipPanelOverview, so each is filled
                // and checkable by field name.
                foreach (var f in typeof(ShipPanelOverview).GetFields().Where(f => f.FieldType == typeof(TextMeshProUGUI)))
                    f.SetValue(o, texts[f.Name] = Child<TextMeshProUGUI>(f.Name, o));
                o.hullBar = hull = Child<Slider>("HullBar", o);
                o.energyBar = energy = Child<Slider>("EnergyBar", o);
                o.xpBar = xp = Child<Slider>("XpBar", o);
            });

            string T(string f) => texts[f].text;
            // The test expects level 12 to show as the rank Oberleutnant and faction id 2 as
            // Kollektiv der Leere.
            Assert.Equal(("Kira", "Oberleutnant", "Kollektiv der Leere", "Level 12"), (T("playerNameText"), T("rankText"), T("factionText"), T("levelText")));
            Assert.Equal(("Brasa", "Leichter Jäger", "450 / 600", "80 / 100"), (T("shipNameText"), T("shipClassText"), T("hullText"), T("energyText")));
            Assert.Equal($"{750:N0} / {1000:N0} XP", T("xpText"));
            // Each bar runs from 0 to its maximum, with the value set to the current amount: hull
            // 450/600, energy 80/100, XP 750/1000.
            Assert.Equal(new[] { (0f, 600f, 450f), (0f, 100f, 80f), (0f, 1000f, 750f) },
                         new[] { hull, energy, xp }.Select(b => (b.minValue, b.maxValue, b.value)));
            Assert.Equal(($"{12500:N0} Cr", "120", "35", "7", "3"), (T("creditsText"), T("ferroText"), T("tyloniteText"), T("voidCrystalText"), T("novaCoinsText")));
            Assert.Equal(("alpha-prime", "Gedockt: Terra Prime"), (T("sectorText"), T("dockedText")));
        }

        // ── 12.8 Loadout header ──
        [Fact]
        public void LoadoutPanel_OnOpen_ShowsTheShipsNameAndClass()
        {
            var session = Make<GameSession>();
            session.CurrentShipName = "Brasa";
            session.CurrentShipClassDisplay = "Leichter Jäger";
            TextMeshProUGUI name = null, cls = null;
            SceneObject<ShipLoadoutPanel>("Loadout", p =>
            {
                p.shipNameText = name = Child<TextMeshProUGUI>("ShipName", p);
                p.shipClassText = cls = Child<TextMeshProUGUI>("ShipClass", p);
            });
            Assert.Equal(("Brasa", "Leichter Jäger"), (name.text, cls.text));
        }

        // ── 12.9 Slot markers ──
        [Fact]
        public void SlotMarkerClicked_HighlightsIt_AndShowsTheWeaponTheModuleOrAnEmptySlot()
        {
            var session = Make<GameSession>();
            // One weapon and two modules share slot index 0. The test expects the Hull marker to
            // show the hull module and the Computer marker to show the scanner, so modules are
            // matched to a marker by type as well as by slot.
            session.EquippedWeapons.Add(new GameSession.WeaponLoadout
                { SlotIndex = 0, WeaponName = "Pulslaser", DamageType = "energy", KeyBinding = "1", AmmoCurrent = 40, AmmoMax = 100, IsEnabled = true });
            session.EquippedModules.Add(new GameSession.ModuleLoadout { SlotIndex = 0, ModuleName = "Panzerplatte", ModuleType = "hull", IsPassive = true });
            session.EquippedModules.Add(new GameSession.ModuleLoadout
                { SlotIndex = 0, ModuleName = "Scanner Mk1", ModuleType = "scanner", KeyBinding = "Q", CooldownRemaining = 12f, CooldownMax = 30f });
            var markerPrefab = EngineLoop.CreatePrefab("SlotMarker");
            markerPrefab.AddComponent<Button>();
            Child<TextMeshProUGUI>("Label", markerPrefab.transform);
            Child<Image>("Ring", markerPrefab.transform);
            // Five markers, one per category, all at slot index 0. Engine and Cargo have no
            // equipment.
            var categories = new[] { SlotCategory.Weapon, SlotCategory.Hull, SlotCategory.Engine, SlotCategory.Computer, SlotCategory.Cargo };
            TextMeshProUGUI name = null, type = null, stats = null, empty = null;
            var panel = SceneObject<ShipLoadoutPanel>("Loadout", p =>
            {
                foreach (var c in categories)
                {
                    var m = UnityEngine.Object.Instantiate(markerPrefab, p.transform);
                    p.slotMarkers.Add(new SlotMarkerUI
                    {
                        slotCategory = c, slotIndex = 0, button = m.GetComponent<Button>(),
                        label = m.transform.Find("Label").GetComponent<TextMeshProUGUI>(), highlight = m.transform.Find("Ring").GetComponent<Image>(),
                    });
                }
                p.detailItemName = name = Child<TextMeshProUGUI>("ItemName", p);
                p.detailItemType = type = Child<TextMeshProUGUI>("ItemType", p);
                p.detailItemStats = stats = Child<TextMeshProUGUI>("ItemStats", p);
                p.emptySlotText = empty = Child<TextMeshProUGUI>("Empty", p);
            });
            var markers = panel.slotMarkers;
            // Each marker's label gets a fixed letter and its category colour when the panel
            // opens.
            Assert.Equal(new[] { "W", "H", "E", "C", "F" }, markers.Select(m => m.label.text));
            Assert.Equal(new[] { panel.colorWeapon, panel.colorHull, panel.colorEngine, panel.colorComputer, panel.colorCargo }, markers.Select(m => m.label.color));
            (string, string, string) Detail() => (name.text, type.text, stats.text);

            markers[0].button.onClick.Invoke();
            // Clicking a marker gives only it the active highlight and turns its label white.
            Assert.Equal(new[] { panel.highlightActive }.Concat(Enumerable.Repeat(panel.highlightInactive, 4)), markers.Select(m => m.highlight.color));
            Assert.Equal(Color.white, markers[0].label.color);
            Assert.Equal(("Pulslaser", "Waffe  ·  Energie", "Taste:    [1]\nMunition: 40 / 100\nStatus:   Aktiv"), Detail());
            Assert.False(empty.gameObject.activeSelf);

            markers[1].button.onClick.Invoke();
            // Selecting another marker restores the previous one's inactive highlight and its
            // category colour.
            Assert.Equal((panel.highlightInactive, panel.highlightActive, panel.colorWeapon), (markers[0].highlight.color, markers[1].highlight.color, markers[0].label.color));
            Assert.Equal(("Panzerplatte", "Huelle  ·  Passiv", "Typ:       Passiv\nKategorie: Huelle"), Detail());
            markers[3].button.onClick.Invoke();
            Assert.Equal(("Scanner Mk1", "Computer  ·  Aktiv", "Typ:    Aktiv\nTaste:  [Q]\nCooldown: 12s / 30s"), Detail());

            markers[2].button.onClick.Invoke();
            // An empty slot shows the empty text, with the slot numbered from 1 (index 0 shows as
            // 1), and hides all three detail texts.
            Assert.Equal(("Antrieb-Slot 1\nLeer", true), (empty.text, empty.gameObject.activeSelf));
            Assert.All(new[] { name, type, stats }, t => Assert.False(t.gameObject.activeSelf));
        }

        // ── 12.10 Group members ──
        [Fact]
        public void GroupPanel_ListsTheMembers_UpdatesTheirBarsAndDistance_AndHidesWithoutAGroup()
        {
            var session = Make<GameSession>();
            // The object carrying MouseSteering, at the origin, is the point distances are
            // measured from.
            Make<MouseSteering>("PlayerShip");
            var wing = new GameObject("Jonas");
            wing.transform.position = new Vector3(0f, 0f, 300f);
            session.CurrentGroupMembers.Add(new GameSession.GroupMember
                { PlayerName = "Jonas", Level = 12, CurrentHealth = 450, MaxHealth = 600, CurrentEnergy = 50, MaxEnergy = 100, GameObject = wing });
            // Mira has no GameObject, so she gets a row without a tracked position.
            session.CurrentGroupMembers.Add(new GameSession.GroupMember
                { PlayerName = "Mira", Level = 3, CurrentHealth = 600, MaxHealth = 600, CurrentEnergy = 100, MaxEnergy = 100 });
            var row = EngineLoop.CreatePrefab("GroupMemberEntry");
            foreach (var n in new[] { "NameText", "LevelText", "DistanceText" }) Child<TextMeshProUGUI>(n, row.transform);
            foreach (var n in new[] { "HealthBar", "EnergyBar" }) Child<Image>(n, row.transform);
            Transform members = null;
            var panel = SceneObject<GroupPanel>("GroupPanel", g =>
            {
                g.groupMembersContainer = members = Child("Members", g).transform;
                g.groupMemberPrefab = row;
            });
            EngineLoop.Step();

            var rows = Enumerable.Range(0, members.childCount).Select(i => members.GetChild(i)).ToArray();
            string Text(Transform r, string n) => r.Find(n).GetComponent<TextMeshProUGUI>().text;
            float Fill(Transform r, string n) => r.Find(n).GetComponent<Image>().fillAmount;
            Assert.Equal(new[] { ("Jonas", "Lv.12"), ("Mira", "Lv.3") }, rows.Select(r => (Text(r, "NameText"), Text(r, "LevelText"))));
            // Half a second lets the panel's update run. Expected: health 450/600 = 0.75, energy
            // 50/100 = 0.5, and distance 300 m to Jonas.
            EngineLoop.Run(0.5f);
            Assert.Equal((0.75f, 0.5f, "300m"), (Fill(rows[0], "HealthBar"), Fill(rows[0], "EnergyBar"), Text(rows[0], "DistanceText")));
            // Moving the wingman to z 450 must show up as 450m on the next update.
            wing.transform.position = new Vector3(0f, 0f, 450f);
            EngineLoop.Run(0.5f);
            Assert.Equal("450m", Text(rows[0], "DistanceText"));

            session.CurrentGroupMembers.Clear();
            // With no members, a refresh removes the rows and hides the panel. Destroy takes
            // effect at the end of the frame, hence the Step before counting children.
            panel.RefreshGroupMembers();
            EngineLoop.Step();
            Assert.False(panel.gameObject.activeSelf);
            Assert.Equal(0, members.childCount);
        }

        // ── Rules ──
        [Fact]
        public void Rule_ComputerAndShopTabs_AreHiddenInSpace_AndAPanelOpenedUndockedOnOneFallsBackToTheOverview()
        {
            var session = Make<GameSession>();
            var (panel, tabs, contents) = ShipPanel();
            // Undocked, the Computer and Shop tab buttons are hidden and the overview is selected.
            Assert.Equal(new[] { true, true, false, false }, Active(tabs.Select(t => t.gameObject)));
            Assert.Equal(new[] { true, false, false, false }, Active(contents));

            panel.gameObject.SetActive(false);
            session.IsDocked = true;
            panel.gameObject.SetActive(true);                           // opened in the hangar
            Assert.All(tabs, t => Assert.True(t.gameObject.activeSelf));
            // Shop is selected while docked, so reopening undocked leaves it selected on a tab
            // that is now hidden.
            tabs[3].onClick.Invoke();

            panel.gameObject.SetActive(false);
            session.IsDocked = false;
            panel.gameObject.SetActive(true);                           // opened again in space
            Assert.Equal(new[] { true, true, false, false }, Active(tabs.Select(t => t.gameObject)));
            // On reopening in space, the hidden Shop selection falls back to the overview, index
            // 0.
            Assert.Equal(0, panel.ActiveIndex);
            Assert.Equal(new[] { true, false, false, false }, Active(contents));
        }

        [Fact]
        public void Rule_UndockWithoutSpawnPoint_Leaves400mAheadOfTheDockPoint_ViaPlayingTransitioningLoading_AndTheDockButtonWaits15s()
        {
            var session = Docked();
            Button undock = null;
            EnterHangar(h =>
            {
                undock = Child<Button>("UndockButton", h);
                undock.onClick.AddListener(h.Undock);
                SceneObject<DockingZone>("Station", z =>
                {
                    z.dockPoint = Child("DockPoint", z).transform;
                    // Yaw 90° points the dock point's forward along +x, so 400 m ahead of x = 1000
                    // is (1400, 0, 0).
                    z.dockPoint.SetPositionAndRotation(new Vector3(1000f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
                });
            });

            var states = new List<State>();
            // Only target states are recorded. The expected sequence Playing, Transitioning,
            // LoadingSector passes through Playing because Docked cannot go straight to
            // Transitioning.
            Gsm.OnStateChanged += (_, to) => states.Add(to);                // Docked → Transitioning is refused
            CanvasGroup prompt = null;
            GameObject ship = null;
            // Real time at undock, the starting point of the 15 s wait below.
            float undockedAt = Time.realtimeSinceStartup;
            Assert.True(LoadThrough(() => undock.onClick.Invoke(), "AlphaPrime", () =>
            {
                SceneObject<DockingZone>("Station", z =>
                {
                    z.transform.position = new Vector3(1000f, 0f, 0f);
                    // With alignment not required, the prompt depends only on being in the zone
                    // and on the undock cooldown.
                    Set(z, "requireAlignmentForButton", false);
                });
                SceneObject<DockButtonUI>("DockButtonUI", d =>
                {
                    var dockPanel = Child("DockPanel", d);
                    prompt = dockPanel.AddComponent<CanvasGroup>();
                    Set(d, "dockPanel", dockPanel);
                    Set(d, "dockButton", Child<Button>("DockButton", dockPanel.transform));
                });
                // A Player-tagged ship with a kinematic body and a 5 m collider, placed at the
                // undock position, stands in for the flown ship.
                ship = new GameObject("PlayerShip") { tag = "Player" };
                ship.AddComponent<Rigidbody>().isKinematic = true;
                ship.AddComponent<SphereCollider>().radius = 5f;
                ship.transform.position = session.UndockPosition.Value;
            }));
            Assert.True(Vector3.Distance(new Vector3(1400f, 0f, 0f), session.UndockPosition.Value) < 0.01f);
            Assert.Equal(new[] { State.Playing, State.Transitioning, State.LoadingSector }, states);

            void FlyTo(float x) { ship.transform.position = new Vector3(x, 0f, 0f); EngineLoop.Run(0.1f); }
            // One second in, the ship is well within the cooldown.
            EngineLoop.Run(1f);
            FlyTo(1200f);                                                // into the docking zone (300 m)
            // Inside the zone during the cooldown, the prompt stays invisible and the cooldown is
            // logged.
            Assert.Equal(0f, prompt.alpha);
            Assert.Contains(Log, l => l.StartsWith("[DockButtonUI] Undock-Cooldown aktiv"));
            FlyTo(1400f);
            // The loop runs for whatever is left of 15 s after undockedAt, so the cooldown has
            // passed before the ship returns.
            EngineLoop.Run(undockedAt + 15f - Time.realtimeSinceStartup);
            // Entering the zone again after the cooldown makes the prompt fully visible.
            FlyTo(1200f);
            Assert.Equal(1f, prompt.alpha);
        }
    }
}

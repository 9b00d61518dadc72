/*
 * Checks the galaxy map, the FTL jump popup, the radar, the sector map and station docking against
 * a running scene loop and a game server reached over HTTP. Helpers build each UI by hand:
 * GalaxyMap, JumpPopup, SectorMap and DockScene create a controller, wire named children into its
 * fields, and return a small holder class that the assertions read. Login loads the HUD scene,
 * makes a session and registers a player on the server, so the map can fetch sectors and the
 * drive's Tylonit. Open then waits for the drive's log line before any click. Time moves only
 * through EngineLoop.Step, Run and RunUntil, so countdowns, pulses, radar scans and light chases
 * are checked at chosen moments. The static undock cooldown is reset in the constructor and in
 * Dispose, so one test's undock cannot hide another test's dock prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using BrasaVia.Core;
using BrasaVia.Enemys;
using BrasaVia.Environment;
using BrasaVia.UI;
using BrasaVia.Weapons;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Maps, radar, FTL jump and docking (jobs 8.1-8.16), then the rules they rest on.</summary>
    public class NavigationTests : EngineTest
    {
        // The undock cooldown (a static) as a fresh process starts it.
        public NavigationTests() => ResetUndockTime();

        /// <summary>
        /// Resets the static undock cooldown again after the test, so the next test in the same
        /// process starts with no cooldown running.
        /// </summary>
        public override void Dispose()
        {
            // The finally block makes sure the base teardown still runs if the reset throws, so
            // the scenes and objects of this test do not leak into the next one.
            try { ResetUndockTime(); }
            finally { base.Dispose(); }
        }

        /// <summary>
        /// Home sector keys, indexed by faction id. Login reads Homes[faction], and the calls shown
        /// pass faction 1 (Alpha Prime) or faction 2 (Void Nexus).
        /// </summary>
        private static readonly string[] Homes = { "", "alpha-prime", "void-nexus", "corsair-haven" };

        /// <summary>
        /// Creates the state manager and the game session that the maps read. CurrentSectorKey is
        /// the sector the galaxy map marks as current and the sector map names in its title.
        /// </summary>
        private static GameSession Session(string sector = "alpha-prime")
        {
            Make<GameStateManager>();
            var s = Make<GameSession>();
            s.CurrentSectorKey = sector;
            return s;
        }

        /// <summary>A player logged in on the stand-in, in the faction's home or the tutorial; the HUD scene loaded.</summary>
        private GameSession Login(int faction = 1, bool tutorialDone = true)
        {
            // The HUD scene is loaded first, and one loop step lets the load finish before the
            // session and the controllers are built on top of it.
            SceneManager.LoadScene("PersistentUI");
            EngineLoop.Step();
            var server = Server();
            // A player who has not finished the tutorial starts in the "tutorial" sector, whatever
            // the faction. Otherwise the player starts in the faction's home from Homes.
            var s = Session(tutorialDone ? Homes[faction] : "tutorial");
            // The server creates the player and returns a token. Api sends this token as a Bearer
            // header, and the map's server calls use it through the session.
            s.Token = server.CreatePlayer("Nova", faction, tutorialDone);
            s.FactionId = faction;
            return s;
        }

        /// <summary>
        /// Sends one request to the test server and blocks until the JSON answer comes back. With
        /// no body it sends a GET; with a body it POSTs the body as UTF-8 JSON.
        /// </summary>
        private JObject Api(string token, string path, string body = null)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            string url = _server.HttpUrl + path;
            // The .Result calls block the test thread until the request finishes. An HTTP error
            // status is not checked here, so only the parsed body tells success from failure.
            var r = body == null ? http.GetAsync(url).Result : http.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json")).Result;
            // JObject.Parse throws if the server answers with anything other than a JSON object.
            return JObject.Parse(r.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Reads how much Tylonit is in the player's tank on the server. After Login it reads 5, as
        /// the cancel and tutorial tests confirm.
        /// </summary>
        private int Tylonit(string token) => (int)Api(token, "/api/player/jump-drive")["tylonitCurrent"];

        private void ServerJump(string token, string from, string to) =>
            Assert.True((bool)Api(token, "/api/player/jump", $"{{\"fromSectorKey\":\"{from}\",\"toSectorKey\":\"{to}\"}}")["success"]);

        /// <summary>
        /// Builds a learned skill. EffectValue is fixed at 5, and the comments count it per level:
        /// level 5 on ftl_range gives +25 % range, level 2 on ftl_charge_time gives −10 % charge
        /// time. EffectPositive picks the sign.
        /// </summary>
        private static GameSession.SkillInfo Skill(string stat, bool positive, int level) =>
            new GameSession.SkillInfo { EffectStat = stat, EffectValue = 5f, EffectPositive = positive, CurrentLevel = level };

        /// <summary>
        /// Makes an engine prefab named after the UI element and gives it component T, so the
        /// controller can instantiate it.
        /// </summary>
        private static GameObject Prefab<T>(string name) where T : Component
        {
            var p = EngineLoop.CreatePrefab(name);
            p.AddComponent<T>();
            return p;
        }

        /// <summary>
        /// The cast throws if the component does not sit on a RectTransform, so it only suits UI
        /// objects.
        /// </summary>
        private static RectTransform Rect(Component c) => (RectTransform)c.transform;
        private static void Click(Component c) => c.GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Waits up to 60 s of loop time for the SceneLoader to stop loading with the named scene
        /// in place, and returns false on timeout so the caller's Assert fails.
        /// </summary>
        private static bool SceneLoadDone(string scene) =>
            EngineLoop.RunUntil(() => !SceneLoader.IsLoading && Loaded(scene), 60f);

        // ── Galaxy map and jump popup
        private sealed class Galaxy
        {
            /// <summary>
            /// References the test keeps to the map's parts, set in GalaxyMap at the same moment
            /// they are given to the controller.
            /// </summary>
            public MapController Map;
            public GameObject Panel, Info, Icon;
            public Image Range;
            public TextMeshProUGUI Current, Name, Desc, Type, Pilots;
            public Button Jump, Close;
            /// <summary>
            /// The true argument also finds inactive nodes, so the count does not depend on which
            /// nodes are shown.
            /// </summary>
            public SectorNode[] Nodes => Panel.GetComponentsInChildren<SectorNode>(true);
            /// <summary>
            /// Single throws when no node or more than one node has the display name, so a misnamed
            /// or duplicated sector fails the test at lookup.
            /// </summary>
            public SectorNode Node(string name) => Nodes.Single(n => n.SectorData.displayName == name);
        }

        /// <summary>
        /// Builds a galaxy map like the scene's. It makes a sector-node prefab with its labelled
        /// children, then creates the MapController with each panel, label and button wired both to
        /// the controller and to the returned Galaxy.
        /// </summary>
        private static Galaxy GalaxyMap()
        {
            // The node prefab carries a Button, which Click invokes to select a sector.
            var node = Prefab<Button>("SectorNode").AddComponent<SectorNode>();
            node.background = Child<Image>(node, "Background");
            node.controlRing = Child<Image>(node, "ControlRing");
            node.nameLabel = Child<TextMeshProUGUI>(node, "NameLabel");
            node.stationIcon = Child<Image>(node, "StationIcon");
            node.eventIcon = Child<Image>(node, "EventIcon");
            node.playerCountLabel = Child<TextMeshProUGUI>(node, "PlayerCountLabel");
            var g = new Galaxy();
            g.Map = SceneObject<MapController>("GalaxyMap", m =>
            {
                m.sectorNodePrefab = node.gameObject;
                // Each chained assignment hands one object to both the controller and the holder,
                // so the assertions read exactly what the controller writes to.
                m.mapPanel = g.Panel = Child<Image>(m, "MapPanel").gameObject;
                m.sectorContainer = Child<RectTransform>(g.Panel, "Sectors");
                m.rangeOverlay = g.Range = Child<Image>(m.sectorContainer, "RangeOverlay");
                m.playerIcon = g.Icon = Child<Image>(m.sectorContainer, "PlayerIcon").gameObject;
                m.currentSectorLabel = g.Current = Child<TextMeshProUGUI>(g.Panel, "CurrentSector");
                m.closeButton = g.Close = Child<Button>(g.Panel, "CloseButton");
                m.sectorInfoPanel = g.Info = Child<Image>(g.Panel, "Panel_SektorINFO").gameObject;
                // The info panel starts hidden, so a test can see it appear when a sector is
                // selected.
                g.Info.SetActive(false);
                m.selectedSectorNameLabel = g.Name = Child<TextMeshProUGUI>(g.Info, "SEKTORNAME");
                m.selectedSectorDescriptionLabel = g.Desc = Child<TextMeshProUGUI>(g.Info, "SEKTORTEXT");
                m.selectedSectorTypeLabel = g.Type = Child<TextMeshProUGUI>(g.Info, "SektorTypeValue");
                m.selectedSectorPlayersLabel = g.Pilots = Child<TextMeshProUGUI>(g.Info, "Current_player");
                m.jumpButton = g.Jump = Child<Button>(g.Info, "JumpButton");
            });
            return g;
        }

        // The drive's log line ends an open.
        private int DriveLoads() => Log.Count(l => l.StartsWith("[MapController] FTL-Reichweite"));

        /// <summary>
        /// Opens the map and waits until the drive's range log line shows up once more. Only after
        /// that line are the range and the jump button's state valid.
        /// </summary>
        private Galaxy Open(Galaxy g)
        {
            int before = DriveLoads();
            g.Map.Open();
            Assert.True(EngineLoop.RunUntil(() => DriveLoads() > before, 60f));
            return g;
        }

        /// <summary>
        /// Builds the jump popup with its wait panel, labels, progress bar and cancel button.
        /// </summary>
        private static FTLJumpPopup JumpPopup() => SceneObject<FTLJumpPopup>("FTLJumpPopup", p =>
        {
            p.popupPanel = Child<Image>(p, "POPUP_WARTIME").gameObject;
            p.targetSectorLabel = Child<TextMeshProUGUI>(p.popupPanel, "TargetSectorLabel");
            p.countdownLabel = Child<TextMeshProUGUI>(p.popupPanel, "CountdownLabel");
            p.progressBar = Child<Image>(p.popupPanel, "ProgressBar");
            p.cancelButton = Child<Button>(p.popupPanel, "CancelButton");
        });

        // ── 8.1 Open the galaxy map
        [Fact]
        public void GalaxyMap_Open_ShowsTheServersSectors_TheDrivesRangeWithSkill_AndWhereThePlayerIs()
        {
            // Faction 2 starts in Void Nexus. Navigation level 5 raises the drive's range by 25 %.
            Login(faction: 2).Skills.Add(Skill("ftl_range", true, 5)); // Navigation 5: +25 %
            var g = Open(GalaxyMap());

            // Opening the map shows the panel and frees the cursor for clicking.
            Assert.Equal((true, CursorLockMode.None, true), (g.Panel.activeSelf, Cursor.lockState, Cursor.visible));
            // The node order is the order the server lists the sectors in, tutorial sector first.
            Assert.Equal(new[] { "Ausbildungssektor", "Alpha Prime", "Void Nexus", "Corsair Haven" }, g.Nodes.Select(n => n.SectorData.displayName));
            Assert.Equal("Aktueller Sektor: Void Nexus", g.Current.text);
            // Traced: 3 hops × 100 units = 300, × 1.25 = 375 radius, 750 diameter. The overlay's
            // coordinates are twice the sector units, so its size is 1500 × 1500.
            Assert.Equal(new Vector2(1500f, 1500f), Rect(g.Range).sizeDelta); // 3 hops × 100 × 1.25, diameter, display × 2
            // The overlay is centred on the current sector's node at (500, 240).
            Assert.Equal(new Vector2(500f, 240f), Rect(g.Range).anchoredPosition);
            Assert.Equal((true, new Vector2(500f, 240f)), (g.Icon.activeSelf, Rect(g.Icon.transform).anchoredPosition));
        }

        // ── 8.2 Sector nodes
        [Fact]
        public void SectorNodes_ShowNameTypeColourFactionRingPositionStationAndPilots()
        {
            Login();
            var g = Open(GalaxyMap());
            // All four nodes are looked up by display name. A missing or duplicated name would
            // already fail here.
            SectorNode tutorial = g.Node("Ausbildungssektor"), alpha = g.Node("Alpha Prime"), vd = g.Node("Void Nexus"), corsair = g.Node("Corsair Haven");

            // A sector of type "safe" gets the node's PvE background colour.
            Assert.Equal(("Void Nexus", vd.pveColor), (vd.nameLabel.text, vd.background.color)); // "safe"
            // The ring colour shows the controlling faction: terran for Alpha Prime, cylon for
            // Void Nexus, corsair for Corsair Haven. The tutorial's ring, with no faction colour,
            // is a translucent grey.
            Assert.Equal((alpha.terranColor, vd.cylonColor, corsair.corsairColor, new Color(0.7f, 0.7f, 0.7f, 0.3f)),
                         (alpha.controlRing.color, vd.controlRing.color, corsair.controlRing.color, tutorial.controlRing.color));
            // Node positions are twice the sector coordinates. The current sector's node (Void
            // Nexus) is drawn at 1.5 times scale.
            Assert.Equal((new Vector2(500f, 240f), new Vector2(240f, -460f), Vector3.one * 1.5f),
                         (Rect(vd).anchoredPosition, Rect(corsair).anchoredPosition, vd.transform.localScale));
            // The station icon shows only where a station exists. The event icon and the pilot
            // count stay hidden when nothing is happening there.
            Assert.Equal((false, true, false, false), (tutorial.stationIcon.gameObject.activeSelf, vd.stationIcon.gameObject.activeSelf,
                                                       vd.eventIcon.gameObject.activeSelf, vd.playerCountLabel.gameObject.activeSelf)); // no pilots there

            // Initialize is called again with new data, this time for contested sectors that are
            // held but are nobody's home.
            vd.Initialize(new BrasaVia.Data.SectorData { displayName = "Vorposten", sectorType = "contested", controllingFaction = 1 });   // held, no home
            corsair.Initialize(new BrasaVia.Data.SectorData { displayName = "Riff", sectorType = "contested", controllingFaction = 3 });
            Color Dimmed(Color c) => new Color(c.r, c.g, c.b, 0.7f);
            // A held non-home sector keeps its faction's ring colour but at alpha 0.7; faction 1
            // maps to the terran colour, faction 3 to the corsair colour.
            Assert.Equal((Dimmed(vd.terranColor), Dimmed(corsair.corsairColor)), (vd.controlRing.color, corsair.controlRing.color));
        }

        // ── 8.3 Select a sector
        [Fact]
        public void NodeClick_SelectsTheSector_ShowsItsInfo_AndFreesTheJumpButton()
        {
            Login();
            var g = Open(GalaxyMap());
            // No sector is selected right after the open, so the jump button starts off.
            Assert.False(g.Jump.interactable);

            // Selecting Void Nexus from Alpha Prime picks a sector within range, so the button
            // comes on.
            Click(g.Node("Void Nexus"));
            Assert.True(g.Info.activeSelf);
            // The labels come from the sector's server data. "safe" shows as "PvE Zone", and
            // pilots show as current/maximum with 100 as the maximum.
            Assert.Equal(("Void Nexus", "Heimatsektor der Void.", "PvE Zone", "0/100 Piloten", true),
                         (g.Name.text, g.Desc.text, g.Type.text, g.Pilots.text, g.Jump.interactable));
        }

        // ── 8.4 Node highlight and tutorial pulse
        [Fact]
        public void Tutorial_CurrentSectorRingIsEnlarged_AndTheHomeSectorPulsesYellow()
        {
            // During the tutorial the current sector is "tutorial" and the target to pulse is
            // faction 1's home.
            Login(tutorialDone: false); // faction 1: home Alpha Prime
            var g = Open(GalaxyMap());
            SectorNode home = g.Node("Alpha Prime"), other = g.Node("Void Nexus");
            // The current sector's ring is enlarged 1.2 times; the home sector's ring keeps scale
            // 1.
            Assert.Equal((Vector3.one * 1.2f, Vector3.one), (g.Node("Ausbildungssektor").controlRing.transform.localScale, home.controlRing.transform.localScale));

            // Samples the home node four times, 0.1 s apart, to catch the pulse as it moves.
            var seen = Enumerable.Range(0, 4).Select(_ => { EngineLoop.Run(0.1f); return (colour: home.background.color, scale: home.transform.localScale.x); }).ToList();
            // The pulse keeps red at 1 and green at 0.9 or more (a yellow tone). Its scale swings
            // from the node's 1.5 up to 1.725, which is 1.5 × 1.15; small float tolerances are
            // allowed on both ends.
            Assert.All(seen, s => Assert.True(s.colour.r == 1f && s.colour.g >= 0.9f && s.scale >= 1.4999f && s.scale <= 1.7251f));
            // More than two distinct colours and scales show that it really animates and does not
            // flip between two values.
            Assert.True(seen.Select(s => s.colour).Distinct().Count() > 2 && seen.Select(s => s.scale).Distinct().Count() > 2);
            // A sector that is not the target keeps its type colour and its plain 1.5 scale.
            Assert.Equal((other.pveColor, Vector3.one * 1.5f), (other.background.color, other.transform.localScale));
        }

        [Fact]
        public void Tutorial_PulseSwitchedOff_GivesTheNodeBackItsTypeColourAndSize()
        {
            Login(tutorialDone: false);
            var home = Open(GalaxyMap()).Node("Alpha Prime");
            EngineLoop.Run(0.1f);
            // Turning the target off in the middle of the pulse must restore the colour and scale
            // at once, not leave them where the pulse stopped.
            home.SetTutorialTarget(false);
            Assert.Equal((home.pveColor, Vector3.one * 1.5f), (home.background.color, home.transform.localScale));
        }

        // ── 8.5 FTL jump
        [Fact]
        public void JumpButton_ChargesTheCountdown_JumpsOnTheServer_AndLoadsTheSector()
        {
            var session = Login();
            // FTL-Kalibrierung level 2 cuts the charge time by 10 %, from 12 s to 10.8 s.
            session.Skills.Add(Skill("ftl_charge_time", false, 2)); // FTL-Kalibrierung 2: −10 %
            // The game must be in Playing, so the jump's state changes are recorded as
            // Transitioning and then LoadingSector.
            Gsm.TransitionTo(State.Playing, "test");
            var states = new List<State>();
            Gsm.OnStateChanged += (_, to) => states.Add(to);
            var g = Open(GalaxyMap());
            var j = JumpPopup();

            // Corsair Haven is 259 units from Alpha Prime, which the comments count as 3 hops.
            // That is within the 300-unit range, and the cost leaves 2 of 5 Tylonit.
            Click(g.Node("Corsair Haven")); // 259 units: 3 hops
            g.Jump.onClick.Invoke();
            // Pressing jump swaps the map for the countdown popup.
            Assert.Equal((false, true), (g.Panel.activeSelf, j.popupPanel.activeSelf));
            // The label shows whole seconds rounded up, so a 10.8 s charge is first displayed as
            // "11s".
            Assert.True(EngineLoop.RunUntil(() => j.countdownLabel.text == "11s", 60f));
            Assert.Equal("Springe zu: Corsair Haven\nAufladezeit: 10.8s (Basis 12s \u2212 10% Skill)\nTylonit: 5/20", j.targetSectorLabel.text);
            // After 10.5 more seconds about 0.3 s is left, shown as "1s". The sector has not
            // changed, because the server jump only starts when the countdown ends.
            EngineLoop.Run(10.5f);
            Assert.Equal(("1s", "alpha-prime"), (j.countdownLabel.text, session.CurrentSectorKey));
            Assert.InRange(j.progressBar.fillAmount, 0.95f, 1f);

            // After the countdown the client books the jump on the server, and then moves the
            // session.
            Assert.True(EngineLoop.RunUntil(() => session.CurrentSectorKey == "corsair-haven", 60f));
            // The session's spawn sector and last sector follow the jump, and the saved position
            // is reset to the origin for the new sector.
            Assert.Equal(("corsair-haven", "corsair-haven", Vector3.zero), (session.SpawnSectorId, session.LastSector, session.LastPosition));
            Assert.Equal(new[] { State.Transitioning, State.LoadingSector }, states);
            // When the jump is done the popup hides and the cursor is locked again for flying.
            Assert.Equal((false, CursorLockMode.Locked, false), (j.popupPanel.activeSelf, Cursor.lockState, Cursor.visible));
            Assert.Equal(2, Tylonit(session.Token)); // the server booked the 3 hops
            Assert.True(SceneLoadDone(SceneLoader.Game));
        }

        // ── 8.6 Close the galaxy map
        [Fact]
        public void CloseButton_HidesTheGalaxyMap_AndLocksTheCursor()
        {
            Login();
            var g = Open(GalaxyMap());
            g.Close.onClick.Invoke();
            // Closing hands the cursor back to flight control: locked and hidden.
            Assert.Equal((false, CursorLockMode.Locked, false), (g.Panel.activeSelf, Cursor.lockState, Cursor.visible));
        }

        // ── Rules of the jump
        [Fact]
        public void Jump_IsRefused_ForTheCurrentSector_OutOfRange_AndWithAnEmptyTank()
        {
            // From Void Nexus with no skill the range is 3 hops, which is 300 units.
            var session = Login(faction: 2); // Void Nexus; range 3 hops = 300 units
            var g = Open(GalaxyMap());
            var j = JumpPopup();
            // The current sector can be selected but cannot be jumped to.
            Click(g.Node("Void Nexus"));
            Assert.False(g.Jump.interactable);
            // 373 units is beyond 300, so the button stays off.
            Click(g.Node("Corsair Haven")); // 373 units
            Assert.False(g.Jump.interactable);
            // Invoking onClick directly skips the interactable check, so the controller itself
            // must refuse. No popup opens and the map stays up.
            g.Jump.onClick.Invoke(); // pressed all the same
            Assert.Equal((false, true), (j.popupPanel.activeSelf, g.Panel.activeSelf));
            Click(g.Node("Alpha Prime")); // 277 units
            Assert.True(g.Jump.interactable);

            // Spending 3 and then 2 hops on the server empties the 5-unit tank. The session stays
            // in Void Nexus, so only the reload of the drive can reveal the empty tank.
            ServerJump(session.Token, "void-nexus", "alpha-prime"); // 3 + 2 hops: the tank runs dry
            ServerJump(session.Token, "alpha-prime", "tutorial");
            g.Close.onClick.Invoke();
            Open(g);
            // Four nodes after the reopen show that the sectors are not added a second time, while
            // the drive data is read again on each open.
            Assert.Equal(4, g.Nodes.Length); // sectors load once, the drive every open
            Click(g.Node("Alpha Prime"));
            // With an empty tank even an in-range sector cannot be jumped to, and the description
            // says why.
            Assert.False(g.Jump.interactable);
            Assert.EndsWith("\n\nKein Tylonit im Tank \u2014 Sprung nicht möglich.", g.Desc.text);
        }

        [Fact]
        public void Jump_TheServerRefuses_ShowsWhy_AndTheShipStays()
        {
            var session = Login(faction: 2);
            // 3 hops spent leaves 2 Tylonit on the server. The session is then moved to match by
            // hand.
            ServerJump(session.Token, "void-nexus", "alpha-prime"); // 2 Tylonit left
            session.CurrentSectorKey = "alpha-prime";
            var g = Open(GalaxyMap());
            var j = JumpPopup();
            // 259 units is within range, so the client lets the jump start, but the server finds 3
            // hops needed and only 2 in the tank.
            Click(g.Node("Corsair Haven")); // in range, but 3 hops
            Assert.True(g.Jump.interactable);
            g.Jump.onClick.Invoke();

            // The countdown label turns into a dash when the server turns the jump down.
            Assert.True(EngineLoop.RunUntil(() => j.countdownLabel.text == "\u2014", 60f));
            Assert.Equal("Sprung fehlgeschlagen:\nNicht genug Tylonit (3 benötigt, 2 im Tank)", j.targetSectorLabel.text);
            // The ship stays where it was, the popup stays open with the reason, and no scene load
            // begins.
            Assert.Equal(("alpha-prime", true, false), (session.CurrentSectorKey, j.popupPanel.activeSelf, SceneLoader.IsLoading));
        }

        [Fact]
        public void Jump_CancelDuringTheCountdown_StopsIt()
        {
            var session = Login();
            var g = Open(GalaxyMap());
            var j = JumpPopup();
            Click(g.Node("Void Nexus"));
            g.Jump.onClick.Invoke();
            // Void Nexus from Alpha Prime takes the full 12 s with no skill, so the label first
            // reads "12s".
            Assert.True(EngineLoop.RunUntil(() => j.countdownLabel.text == "12s", 60f));

            j.cancelButton.onClick.Invoke();
            Assert.False(j.popupPanel.activeSelf);
            // Running past the whole charge time proves the cancel stopped the jump: no sector
            // change, no Tylonit spent, no load.
            EngineLoop.Run(15f);
            Assert.Equal(("alpha-prime", 5, false), (session.CurrentSectorKey, Tylonit(session.Token), SceneLoader.IsLoading));
        }

        [Fact]
        public void Jump_CancelWhileTheServerJumps_StillLoadsTheSectorTheServerMovedTo()
        {
            var session = Login();
            var g = Open(GalaxyMap());
            var j = JumpPopup();
            Click(g.Node("Corsair Haven"));
            // The click runs on the loop so the jump's async steps keep going there, just as they
            // do after a real button press.
            OnLoop(() => { g.Jump.onClick.Invoke(); return System.Threading.Tasks.Task.CompletedTask; });   // where a click comes from: async code goes on on the loop
            // "Springe..." shows that the countdown is over and the server request is under way.
            Assert.True(EngineLoop.RunUntil(() => j.countdownLabel.text == "Springe...", 60f));

            // A cancel at this point cannot undo the server's move, so the client still follows it
            // and loads Corsair Haven.
            j.cancelButton.onClick.Invoke();
            Assert.True(EngineLoop.RunUntil(() => session.CurrentSectorKey == "corsair-haven", 60f));
            Assert.True(SceneLoadDone(SceneLoader.Game));
        }

        [Fact]
        public void Jump_InTheTutorial_EverySectorIsInReach_AndTheJumpGoesWithoutTheServer()
        {
            var session = Login(tutorialDone: false);
            var g = Open(GalaxyMap());
            JumpPopup();
            // 394 units is 4 hops, beyond the 300-unit drive, yet in the tutorial every sector can
            // be reached.
            Click(g.Node("Corsair Haven")); // 394 units: 4 hops, beyond the drive
            Assert.True(g.Jump.interactable);
            g.Jump.onClick.Invoke();

            Assert.True(EngineLoop.RunUntil(() => session.CurrentSectorKey == "corsair-haven", 60f));
            // The tank still holds 5, so the tutorial jump never reached the server's jump
            // booking.
            Assert.Equal(5, Tylonit(session.Token));
            Assert.True(SceneLoadDone(SceneLoader.Game));
        }

        // ── Ship, radar and sector map
        /// <summary>The player's ship as the PlayerSpawner spawns it, at the position the auto-save left.</summary>
        private static GameObject SpawnShip(Vector3 at, float yaw = 0f)
        {
            // PlayerSpawner places the ship at the session's last position and heading, so these
            // two values decide where it appears.
            GameSession.Instance.LastPosition = at;
            GameSession.Instance.LastRotationY = yaw;
            var ship = Prefab<MouseSteering>("Scout");
            // A collider and a gravity-free rigidbody make the ship a physical body, as the
            // docking zone's trigger needs.
            ship.AddComponent<SphereCollider>().radius = 5f;
            ship.AddComponent<Rigidbody>().useGravity = false;
            SceneObject<PlayerSpawner>("PlayerSpawner", s => Set(s, "playerShipPrefab", ship));
            // One step lets the spawner run and create the ship, which CurrentPlayerShip then
            // returns.
            EngineLoop.Step();
            return PlayerSpawner.CurrentPlayerShip;
        }

        /// <summary>
        /// Creates a world object at a position and heading. A layer gives it a 10-unit sphere
        /// collider so physics queries can find it; a marker type tags it for the radar and the
        /// sector map.
        /// </summary>
        private static GameObject Body(string name, Vector3 at, string layer = null, RadarBlipType? marker = null, float yaw = 0f)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (layer != null)
            {
                // NameToLayer returns −1 for an unknown layer name, and assigning −1 to a layer is
                // rejected by the engine.
                go.layer = LayerMask.NameToLayer(layer);
                go.AddComponent<SphereCollider>().radius = 10f;
            }
            if (marker != null) go.AddComponent<RadarBlipMarker>().blipType = marker.Value;
            return go;
        }

        // UI children as (name, x, y, z rotation), rounded.
        private static List<(string, int, int, int)> Items(Transform parent) => parent.Cast<Transform>()
            .Select(t => (t.name, (int)Math.Round(Rect(t).anchoredPosition.x), (int)Math.Round(Rect(t).anchoredPosition.y), (int)Math.Round(t.localEulerAngles.z) % 360))
            .ToList();

        // ── 8.7 Radar blips
        [Fact]
        public void Radar_ShowsABlipPerObjectInRange_AtItsShipLocalOffset_AndDropsThoseGone()
        {
            // The radar only needs a session and a ship; no login or server is involved.
            Session();
            Image screen = null;
            SceneObject<RadarUI>("Radar", r =>
            {
                r.radarContainer = Child<RectTransform>(r, "RadarContainer");
                r.radarBackground = screen = Child<Image>(r.radarContainer, "RadarBackground");
                r.enemyBlipPrefab = Prefab<Image>("EnemyBlip");
                r.asteroidBlipPrefab = Prefab<Image>("AsteroidBlip");
                r.itemBlipPrefab = Prefab<Image>("ItemBlip");
                r.stationBlipPrefab = Prefab<Image>("StationBlip");
            });
            // With a yaw of 90° the ship faces +X, so world +X is the radar's up and world −Z is
            // its right.
            SpawnShip(new Vector3(100f, 0f, 100f), 90f); // facing +X: the radar's up
            var pirate = Body("Pirat", new Vector3(300f, 0f, 100f), "Enemy"); // 200 ahead
            var rock = Body("Fels", new Vector3(100f, 0f, -400f), "Asteroid"); // 500 to starboard
            Body("Kiste", new Vector3(100f, 0f, 400f), marker: RadarBlipType.Item);
            // The station is found by its "Station" tag alone, without a collider or a marker.
            new GameObject("Station") { tag = "Station" }.transform.position = new Vector3(-500f, 0f, 100f);
            Body("Fern", new Vector3(1200f, 0f, 100f), "Enemy"); // beyond 1000

            EngineLoop.Run(0.3f);
            var blips = Items(screen.transform).Select(b => (b.Item1, b.Item2, b.Item3)).ToList();
            // Four blips are in range and the far one is skipped. The scale is 150 px per 1000
            // units, 0.15 px per unit.
            Assert.Equal(4, blips.Count); // × 150 px / 1000 units
            // The pirate is 200 ahead: 200 × 0.15 = 30 up.
            Assert.Contains(("EnemyBlip(Clone)", 0, 30), blips);
            // The rock is 500 to starboard: 75 to the right.
            Assert.Contains(("AsteroidBlip(Clone)", 75, 0), blips);
            // The crate is 300 to port: −45.
            Assert.Contains(("ItemBlip(Clone)", -45, 0), blips);
            // The station is 600 behind: −90.
            Assert.Contains(("StationBlip(Clone)", 0, -90), blips);

            // Destroy takes effect at the end of the frame; the next scans then drop the blip of
            // the gone pirate and of the rock now 1600 away.
            UnityEngine.Object.Destroy(pirate);
            rock.transform.position = new Vector3(100f, 0f, -1500f);
            EngineLoop.Run(0.3f);
            // Only the crate (−45) and the station (0) are left, sorted by x.
            Assert.Equal(new[] { -45, 0 }, Items(screen.transform).Select(b => b.Item2).OrderBy(x => x));
        }

        [Fact]
        public void Radar_ABlipHidesBeyondRange_AndShowsAgainWhenItsTargetComesBack()
        {
            Session();
            Image screen = null;
            SceneObject<RadarUI>("Radar", r =>
            {
                r.radarContainer = Child<RectTransform>(r, "RadarContainer");
                r.radarBackground = screen = Child<Image>(r.radarContainer, "RadarBackground");
                r.enemyBlipPrefab = Prefab<Image>("EnemyBlip");
            });
            SpawnShip(new Vector3(100f, 0f, 100f), 90f);
            // Its centre is 1005 ahead, but the 10-unit collider reaches to 995, so the range
            // query finds it. A blip is made but stays hidden.
            var drone = Body("Drohne", new Vector3(1105f, 0f, 100f), "Enemy"); // 1005 ahead: only its collider reaches the radar
            EngineLoop.Run(0.3f);
            var blip = screen.transform.GetChild(0).GetComponent<Image>();
            // Hidden can mean a disabled Image or an inactive object, so both are checked.
            Assert.False(blip.enabled && blip.gameObject.activeSelf);

            drone.transform.position = new Vector3(600f, 0f, 100f);
            EngineLoop.Run(0.3f);
            // The same blip object is used again once the drone is 500 ahead: 500 × 0.15 = 75 px.
            Assert.True(blip.enabled && blip.gameObject.activeSelf);
            Assert.Equal(("EnemyBlip(Clone)", 0, 75, 0), Items(screen.transform).Single());
        }

        // ── Sector map
        private sealed class Local
        {
            public GameObject Panel, Info;
            public RectTransform Container;
            public TextMeshProUGUI Label, Name, Type, Distance;
            public Button Target, Navigate;
            public Slider Zoom;
            /// <summary>
            /// Finds an icon by prefab clone name and exact anchored position. Single fails if no
            /// icon or two icons match.
            /// </summary>
            public Button Icon(string name, int x, int y) => Container.Cast<Transform>()
                .Single(t => t.name == name && Rect(t).anchoredPosition == new Vector2(x, y)).GetComponent<Button>();
        }

        /// <summary>
        /// Builds the sector map and opens it through its static Instance, which must be set by the
        /// time SectorMap returns.
        /// </summary>
        private static Local OpenSectorMap()
        {
            var l = SectorMap();
            SectorMapController.Instance.Open();
            return l;
        }

        /// <summary>
        /// Creates the SectorMapController with its panel, zoom slider, info panel and icon
        /// prefabs, each also kept in the Local holder.
        /// </summary>
        private static Local SectorMap()
        {
            var l = new Local();
            SceneObject<SectorMapController>("SectorMap", m =>
            {
                m.mapPanel = l.Panel = Child<Image>(m, "SectorMapPanel").gameObject;
                m.mapContainer = l.Container = Child<RectTransform>(l.Panel, "MapContainer");
                m.sectorNameLabel = l.Label = Child<TextMeshProUGUI>(l.Panel, "SectorName");
                m.zoomSlider = l.Zoom = Child<Slider>(l.Panel, "ZoomSlider");
                m.objectInfoPanel = l.Info = Child<Image>(l.Panel, "ObjectInfo").gameObject;
                m.objectNameLabel = l.Name = Child<TextMeshProUGUI>(l.Info, "Name");
                m.objectTypeLabel = l.Type = Child<TextMeshProUGUI>(l.Info, "Type");
                m.distanceLabel = l.Distance = Child<TextMeshProUGUI>(l.Info, "Distance");
                m.targetButton = l.Target = Child<Button>(l.Info, "TargetButton");
                m.navigateButton = l.Navigate = Child<Button>(l.Info, "NavigateButton");
                m.playerIconPrefab = Prefab<Image>("PlayerIcon");
                m.stationIconPrefab = Prefab<Image>("StationIcon");
                m.enemyIconPrefab = Prefab<Image>("EnemyIcon");
                m.itemIconPrefab = Prefab<Image>("ItemIcon");
            });
            return l;
        }

        /// <summary>Alpha Prime around the player (100, 100) facing +X: a station, a marked pirate, an unmarked drone.</summary>
        private static (GameObject pirate, DockingZone station) SectorScene()
        {
            // The session's default sector is alpha-prime, which the sector map shows in its
            // title.
            Session();
            SpawnShip(new Vector3(100f, 0f, 100f), 90f);
            var station = SceneObject<DockingZone>("Station", z => z.stationName = "Orbitalstation Alpha");
            station.transform.position = new Vector3(600f, 0f, -300f);
            // The pirate has an enemy marker and faces 180°, so its icon turns.
            var pirate = Body("Pirat", new Vector3(100f, 0f, 400f), marker: RadarBlipType.Enemy, yaw: 180f);
            var drone = new GameObject("Drohne");
            drone.transform.position = new Vector3(-100f, 0f, 100f);
            drone.AddComponent<SphereCollider>();
            // The drone has no marker; the EnemyAI component alone makes the map show it as an
            // enemy.
            drone.AddComponent<EnemyAI>();
            return (pirate, station);
        }

        // ── 8.8 Radar map buttons
        [Fact]
        public void RadarButtons_OpenAndCloseTheSectorAndGalaxyMaps()
        {
            Login();
            var l = SectorMap();
            var g = GalaxyMap();
            Button sector = null, galaxy = null;
            SceneObject<RadarUI>("Radar", r =>
            {
                r.sectorMapButton = sector = Child<Button>(r, "BTN_SectorMap");
                r.galaxyMapButton = galaxy = Child<Button>(r, "BTN_GalaxyMap");
            });
            // One step lets the radar hook up its map buttons.
            EngineLoop.Step();

            // The sector map button toggles the map, and on the first press shows the session's
            // sector key.
            sector.onClick.Invoke();
            Assert.Equal((true, "<b>Sektor:</b> alpha-prime"), (l.Panel.activeSelf, l.Label.text));
            sector.onClick.Invoke();
            Assert.False(l.Panel.activeSelf);
            galaxy.onClick.Invoke();
            Assert.True(g.Panel.activeSelf);
            // The galaxy map opens from the radar too, and loads the drive exactly once.
            Assert.True(EngineLoop.RunUntil(() => DriveLoads() == 1, 60f));
            galaxy.onClick.Invoke();
            // A second press closes the galaxy map and locks the cursor again.
            Assert.Equal((false, CursorLockMode.Locked), (g.Panel.activeSelf, Cursor.lockState));
        }

        // ── 8.9 Sector map with icons
        [Fact]
        public void SectorMap_ShowsPlayerStationMarkersAndEnemies_AroundThePlayer_AndFollowsThem()
        {
            var (pirate, _) = SectorScene();
            var l = OpenSectorMap();
            Assert.Equal((true, CursorLockMode.None, "<b>Sektor:</b> alpha-prime"), (l.Panel.activeSelf, Cursor.lockState, l.Label.text));
            // Traced: the station at (600, −300) minus the player at (100, 100) is (500, −400), ×
            // 0.1 = (50, −40). The drone at (−100, 100) gives (−20, 0). The ship icons' z rotation
            // is −yaw mod 360: 90° becomes 270 and 180° stays 180.
            Assert.Equal(new[] { ("PlayerIcon(Clone)", 0, 0, 270), ("StationIcon(Clone)", 50, -40, 0), ("EnemyIcon(Clone)", 0, 30, 180), ("EnemyIcon(Clone)", -20, 0, 0) },
                         Items(l.Container)); // (XZ − player) × 0.1, ships turned by yaw

            pirate.transform.position += new Vector3(100f, 0f, 0f);
            Body("Frachtkiste", new Vector3(100f, 0f, 0f), marker: RadarBlipType.Item);
            // Positions update every 0.5 s, so after 0.6 s the pirate's icon has moved by 100 ×
            // 0.1 = 10.
            EngineLoop.Run(0.6f); // positions every 0.5 s
            Assert.Contains(("EnemyIcon(Clone)", 10, 30, 180), Items(l.Container));
            // A new object waits for the next full rescan, so the crate has no icon yet.
            Assert.DoesNotContain(Items(l.Container), i => i.Item1 == "ItemIcon(Clone)");
            EngineLoop.Run(2.5f); // a rescan every 3 s
            // After 3.1 s in total the rescan adds the crate: (100, 0) minus the player is (0,
            // −100), so its icon is at (0, −10).
            Assert.Contains(("ItemIcon(Clone)", 0, -10, 0), Items(l.Container));
        }

        // ── 8.10 Sector map zoom and pan
        [Fact]
        public void SectorMap_WheelAndSliderZoom_MiddleDragPans()
        {
            SectorScene();
            var l = OpenSectorMap();
            var mouse = Mouse.current;
            // A wheel value of 500 raises the zoom from 1 to 1.5, and the slider follows. The
            // wheel is reset so later steps read no scroll.
            mouse.scroll.Set(new Vector2(0f, 500f));
            EngineLoop.Step();
            mouse.scroll.Set(Vector2.zero);
            Assert.Equal((1.5f, 1.5f), (l.Container.localScale.x, l.Zoom.value));
            // Setting the slider scales the container directly.
            l.Zoom.value = 2.5f;
            Assert.Equal(Vector3.one * 2.5f, l.Container.localScale);

            // The middle button is held from (100, 100) to (140, 120). All icons move by (20, 10):
            // the player from (0, 0), the station from (50, −40) to (70, −30).
            mouse.position.Set(new Vector2(100f, 100f));
            mouse.middleButton.Press();
            EngineLoop.Step();
            mouse.position.Set(new Vector2(140f, 120f));
            EngineLoop.Step();
            mouse.middleButton.Release();
            EngineLoop.Step();
            mouse.position.Set(new Vector2(400f, 400f)); // released: no more panning
            // The position refresh moves the icons again, and they keep the pan offset.
            EngineLoop.Run(0.6f);
            Assert.Contains(("PlayerIcon(Clone)", 20, 10, 270), Items(l.Container));
            Assert.Contains(("StationIcon(Clone)", 70, -30, 0), Items(l.Container));
        }

        [Fact]
        public void SectorMap_ZoomStopsAtItsRange()
        {
            SectorScene();
            var l = OpenSectorMap();
            // A very large wheel value stops at zoom 3; a very large negative one stops at 0.5.
            foreach (var (wheel, zoom) in new[] { (5000f, 3f), (-9000f, 0.5f) })
            {
                Mouse.current.scroll.Set(new Vector2(0f, wheel));
                EngineLoop.Step();
                Assert.Equal(Vector3.one * zoom, l.Container.localScale);
            }
        }

        // ── 8.11 Select and target
        [Fact]
        public void SectorMap_IconClickShowsTheObject_AndTargetLocksItAndCloses()
        {
            var (_, station) = SectorScene();
            var targeting = Make<TargetingSystem>();
            var l = OpenSectorMap();

            // The station's icon is at (50, −40). Clicking it fills the info panel.
            l.Icon("StationIcon(Clone)", 50, -40).onClick.Invoke();
            // Distance traced: √(500² + 400²) ≈ 640.3, shown rounded as "640m".
            Assert.Equal((true, "<b>Orbitalstation Alpha</b>", "Typ: Station", "Distanz: 640m", true),
                         (l.Info.activeSelf, l.Name.text, l.Type.text, l.Distance.text, l.Target.interactable));
            l.Target.onClick.Invoke();
            // Target hands the station's transform to the targeting system and closes the map.
            Assert.Equal((station.transform, false), (targeting.CurrentTarget, l.Panel.activeSelf));
        }

        // ── 8.12 Navigate
        [Fact]
        public void SectorMap_NavigateOnlyLogsAndCloses()
        {
            SectorScene();
            var l = OpenSectorMap();
            // The icon at (0, 30) is the marked pirate, whose object name "Pirat" shows in the log
            // line.
            l.Icon("EnemyIcon(Clone)", 0, 30).onClick.Invoke();
            l.Navigate.onClick.Invoke();
            // Navigate is checked only for its log line and for closing the map; nothing else
            // happens to the ship.
            Assert.Contains("[SectorMapController] Navigation zu: Pirat (AutoPilot noch nicht implementiert)", Log);
            Assert.False(l.Panel.activeSelf);
        }

        // ── Docking
        private sealed class Dock
        {
            /// <summary>
            /// The prompt's CanvasGroup: alpha 1 with interactable on means the dock prompt is
            /// shown.
            /// </summary>
            public CanvasGroup Prompt;
            public TextMeshProUGUI Station, Distance;
            public Button Button;
        }

        /// <summary>Alpha Prime's station at the origin, its dock entrance facing +Z (approach from −Z), and the HUD's dock prompt.</summary>
        private static Dock DockScene()
        {
            // The station sits at the origin, and its dock point is a child at the origin too. Key
            // and name are copied into the session when the ship docks.
            SceneObject<DockingZone>("Station", z =>
            {
                z.stationKey = "station_alpha";
                z.stationName = "Orbitalstation Alpha";
                z.dockPoint = Child<Transform>(z, "DockPoint");
            });
            var d = new Dock();
            GameObject panel = null;
            SceneObject<DockButtonUI>("DockHUD", ui =>
            {
                // The prompt's fields are private, so Set writes them by name.
                Set(ui, "dockPanel", panel = Child<Image>(ui, "DockPanel").gameObject);
                Set(ui, "dockButton", d.Button = Child<Button>(panel, "DockButton"));
                Set(ui, "stationLabel", d.Station = Child<TextMeshProUGUI>(panel, "StationName"));
                Set(ui, "distanceLabel", d.Distance = Child<TextMeshProUGUI>(panel, "Distance"));
            });
            // The CanvasGroup is read from the panel after DockButtonUI is set up; the panel was
            // made as a plain Image.
            d.Prompt = panel.GetComponent<CanvasGroup>();
            return d;
        }

        // The ship spawned outside the 300 m zone, past the spawn grace.
        private static GameObject ShipNearStation()
        {
            // 400 m from the station, which is outside the 300 m zone.
            var ship = SpawnShip(new Vector3(0f, 0f, -400f));
            // 2.1 s lets the spawn grace run out, so the prompt reacts to later moves.
            EngineLoop.Run(2.1f);
            return ship;
        }

        /// <summary>
        /// Taps F once on the test keyboard, which docks while the prompt is shown.
        /// </summary>
        private static void PressF() => Tap(Keyboard.current.fKey);

        /// <summary>
        /// Moves the ship at once and lets 0.1 s pass, so the zone's trigger and the prompt catch
        /// up.
        /// </summary>
        private static void Fly(GameObject ship, float x, float z)
        {
            ship.transform.position = new Vector3(x, 0f, z);
            EngineLoop.Run(0.1f);
        }

        // ── 8.13 Dock at a station
        [Fact]
        public void Docking_ShipEntersTheFunnel_PromptNamesTheStation_AndFDocksIntoTheHangar()
        {
            var session = Session();
            var d = DockScene();
            var ship = ShipNearStation();
            Assert.Equal(0f, d.Prompt.alpha);
            // 150 m in front on the approach side: inside the zone and lined up.
            Fly(ship, 0f, -150f);
            Assert.Equal((1f, true, "Orbitalstation Alpha"), (d.Prompt.alpha, d.Prompt.interactable, d.Station.text));

            // Docking records the sector left behind and the station, sets the state to Docking,
            // and loads the hangar.
            PressF();
            Assert.Equal(("alpha-prime", true, "station_alpha", "Orbitalstation Alpha", State.Docking),
                         (session.LastSectorBeforeDocking, session.IsDocked, session.DockedStationKey, session.DockedStationName, Gsm.CurrentState));
            Assert.True(SceneLoadDone(SceneLoader.Hangar));
            Assert.Equal(SceneLoader.Hangar, SceneManager.GetActiveScene().name);
        }

        // ── 8.14 Dock distance readout
        [Fact]
        public void DockPrompt_ShowsTheDistanceOnceTheGameIsPlaying()
        {
            Session();
            var d = DockScene();
            var ship = ShipNearStation();
            // The distance readout is only written once the game is Playing.
            Gsm.TransitionTo(State.Playing, "spawned");
            Fly(ship, 0f, -150f);
            // The distance is rounded to whole metres, from the ship to the station.
            Assert.Equal("150 m", d.Distance.text);
            Fly(ship, 0f, -120f);
            Assert.Equal("120 m", d.Distance.text);
        }

        // ── 8.15 Undock cooldown
        [Fact]
        public void UndockCooldown_HidesThePromptFor15Seconds_ThenTheButtonDocks()
        {
            var session = Session();
            var d = DockScene();
            // Starts the static 15 s cooldown, as an undock does.
            DockButtonUI.SetUndockCooldown(); // as HangarManager.Undock does
            var ship = ShipNearStation();
            Fly(ship, 0f, -150f);
            // Inside the lined-up approach the prompt stays hidden while the cooldown runs.
            Assert.Equal(0f, d.Prompt.alpha);

            Fly(ship, 0f, -400f);
            // Traced: 2.1 s grace + 0.1 + 0.1 for the two flights + 12.8 s = 15.1 s since the
            // cooldown began.
            EngineLoop.Run(12.8f); // 15 s after the undock
            // Re-entering after the cooldown shows the prompt, and the button then docks just as F
            // does.
            Fly(ship, 0f, -150f);
            Assert.Equal(1f, d.Prompt.alpha);
            d.Button.onClick.Invoke();
            Assert.True(session.IsDocked);
            Assert.True(SceneLoadDone(SceneLoader.Hangar));
        }

        [Fact]
        public void Docking_NeedsTheShipLinedUpInsideTheZone()
        {
            Session();
            var d = DockScene();
            var ship = ShipNearStation();
            // 150 m behind the station is inside 300 m, but on the wrong side, so the prompt stays
            // hidden and F does not dock.
            Fly(ship, 0f, 150f); // inside, behind the station
            Assert.Equal(0f, d.Prompt.alpha);
            PressF();
            Assert.NotEqual(State.Docking, Gsm.CurrentState);

            // Leaving the zone and entering again on the approach side shows the prompt.
            Fly(ship, 0f, -400f);
            Fly(ship, 0f, -150f);
            Assert.Equal(1f, d.Prompt.alpha);
            // The angle from the approach axis is atan(140 / 20) ≈ 82°, past the 74° funnel.
            Fly(ship, 140f, -20f); // still inside, out of the funnel (82° > 74°)
            Assert.Equal(0f, d.Prompt.alpha);
            // Invoking onClick directly skips the button's own check, so the zone itself must
            // refuse: no Docking state, no load.
            d.Button.onClick.Invoke();
            Assert.Equal((false, false), (Gsm.CurrentState == State.Docking, SceneLoader.IsLoading));
        }

        [Fact]
        public void DockPrompt_ShowsOnceAShipThatCameInFromTheSideLinesUpInsideTheZone()
        {
            Session();
            var d = DockScene();
            var ship = ShipNearStation();
            // Entering the zone out of line leaves the prompt hidden.
            Fly(ship, 140f, -20f); // in from the side, out of the funnel
            Assert.Equal(0f, d.Prompt.alpha);
            // Staying inside and lining up must show it, without leaving and re-entering the zone.
            Fly(ship, 0f, -150f);  // steered into the approach without leaving
            Assert.Equal(1f, d.Prompt.alpha);
        }

        // ── 8.16 Approach corridor lights
        [Fact]
        public void DockingZone_LaysLightPairsAlongTheApproach_AndChasesThemTowardsTheStation()
        {
            // The light prefab has a bulb with a cyan base colour and a light; DockLight reads
            // both.
            var lamp = Prefab<DockLight>("DockLight");
            var bulb = Child<MeshRenderer>(lamp, "Bulb");
            bulb.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            bulb.sharedMaterial.SetColor("_BaseColor", Color.cyan);
            Child<Light>(lamp, "Glow");
            LineRenderer line = null;
            SceneObject<DockingZone>("Station", z =>
            {
                z.dockPoint = Child<Transform>(z, "DockPoint");
                // The dock point is 100 m in front of the station on −Z, so the approach runs from
                // z = −100 outwards.
                z.dockPoint.localPosition = new Vector3(0f, 0f, -100f);
                Set(z, "approachLine", line = Child<LineRenderer>(z, "ApproachLine"));
                Set(z, "dockLightPrefab", lamp);
                Set(z, "showRailLines", true);
            });
            EngineLoop.Step();

            // Seven pairs at 30 m spacing go from z = −100 to −280, and their half-width grows
            // from 6 m to 40 m.
            var lights = line.GetComponentsInChildren<DockLight>(); // 200 m / 30 m: 7 pairs, 6 m to 40 m apart
            // The lights are made as children of the approach line, and the line renderer itself
            // is turned off.
            Assert.Equal((14, false), (lights.Length, line.enabled));
            Assert.Equal((new Vector3(-6f, 0f, -100f), new Vector3(6f, 0f, -100f), new Vector3(40f, 0f, -280f)),
                         (lights[0].transform.position, lights[1].transform.position, lights[13].transform.position));
            var rail = line.transform.Find("LeftRail").GetComponent<LineRenderer>();
            // Each rail has one point per pair; its last point is the outermost left light at
            // (−40, 0, −280).
            Assert.Equal((7, new Vector3(-40f, 0f, -280f)), (rail.positionCount, rail.GetPosition(6)));

            (float, Color, Color) Lamp(DockLight l)
            {
                // The colours are read from a property block, so the shared material keeps its
                // cyan.
                var block = new MaterialPropertyBlock();
                l.GetComponentInChildren<Renderer>().GetPropertyBlock(block);
                return (l.GetComponentInChildren<Light>().intensity, block.GetColor("_BaseColor"), block.GetColor("_EmissionColor"));
            }
            // A light counts as lit when its intensity is 2.
            int[] Lit() => Enumerable.Range(0, 14).Where(i => Lamp(lights[i]).Item1 == 2f).ToArray();
            // The chase starts at the outermost pair, indices 12 and 13.
            Assert.Equal(new[] { 12, 13 }, Lit()); // the outermost pair first
            // A lit lamp has intensity 2, the base colour as is, and emission at twice the base.
            Assert.Equal((2f, Color.cyan, Color.cyan * 2f), Lamp(lights[12]));
            // An unlit lamp has no light, a base colour at 5 % and emission at 10 %.
            Assert.Equal((0f, Color.cyan * 0.05f, Color.cyan * 0.1f), Lamp(lights[0]));
            EngineLoop.Run(0.15f);
            // After 0.15 s the chase has moved one pair towards the station, to indices 10 and 11.
            Assert.Equal(new[] { 10, 11 }, Lit());
        }
    }
}

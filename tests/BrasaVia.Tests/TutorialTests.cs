/*
 * Drives the tutorial, missions, quests and event toasts on the engine loop, with a local test
 * server (_server) answering the game's requests. Each fact assembles what it needs from this
 * class's helpers. TutorialSector and TutorialUiScene build the tutorial sector and its UI; Ship,
 * Drone, Item and Gate place world objects; Board, QuestsTab and Toast build menu and HUD panels.
 * The loop is then stepped while buttons are clicked and keys pressed. Calls that start the game's
 * asynchronous work go through InFrame so that work begins inside a loop frame. Results are read
 * from the UI, GameSession and the log, and through Backend straight from the server.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using BrasaVia.Core;
using BrasaVia.Dialogue;
using BrasaVia.Tutorial;
using BrasaVia.UI;
using BrasaVia.Utility;
using BrasaVia.Weapons;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Quest = BrasaVia.Core.GameSession.ActiveQuest;

namespace BrasaVia.Tests
{
    /// <summary>Tutorial, missions and quests (jobs 10.1-10.16) as the game runs them: the intro and the tutorial mission
    /// in its scene, drones, items, gate, checklist and highlighter; the mission board, quest lists and event toasts
    /// against the server stand-in. Then the rules they rest on.</summary>
    public class TutorialTests : EngineTest
    {
        // ── The host's part

        /// <summary>Kira logged in on the stand-in (settings pointed at it) and in the sector.</summary>
        private GameSession Login(bool tutorialDone, string sector)
        {
            // Calls the three-argument Login with a fixed player name and id 1, then sets
            // CurrentSectorKey. The facts switch it between tutorial and alpha-prime, which
            // changes what the server offers.
            var gs = Login("Kira", 1, tutorialDone);
            gs.CurrentSectorKey = sector;
            return gs;
        }

        /// <summary>What the stand-in holds for the player, read past the game.</summary>
        private JToken Backend(string path)
        {
            // Sends the logged-in session's token as a Bearer header and GETs the path from the
            // server's HTTP URL. .Result blocks the test thread until the reply arrives, and
            // JToken.Parse accepts either an object or an array body.
            using var http = new HttpClient { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", GameSession.Instance.Token) } };
            return JToken.Parse(http.GetStringAsync(_server.HttpUrl + path).Result);
        }

        private static GameObject Child(GameObject parent, string name, bool active = true)
        {
            // Node creates the child under the parent. SetActive sets only the child's own flag,
            // so an inactive child hides itself and its subtree, not its siblings.
            var go = Node(name, parent);
            go.SetActive(active);
            return go;
        }

        /// <summary>
        /// Nearly every text field wired in these facts is a TextMeshProUGUI on its own child
        /// object made here.
        /// </summary>
        private static TextMeshProUGUI Text(GameObject parent, string name, bool active = true) => Child(parent, name, active).AddComponent<TextMeshProUGUI>();

        /// <summary>
        /// The label is handed out so a fact can read what the game writes on the button.
        /// </summary>
        private static Button Button(GameObject parent, string name, out TextMeshProUGUI label)
        {
            var button = Child(parent, name).AddComponent<Button>();
            label = Text(button.gameObject, "Label");
            return button;
        }

        /// <summary>
        /// Invokes onClick directly without a pointer event, so the button's interactable flag does
        /// not stop the call.
        /// </summary>
        private static void Click(Button button) => button.onClick.Invoke();

        /// <summary>Runs what the scene or the player does inside the next frame (in its Update, after the other scripts'), on the
        /// loop as on Unity's main thread, so that the game's async code continues there.</summary>
        private sealed class Frame : MonoBehaviour
        {
            public Action Do;
            /// <summary>
            /// Destroy takes effect at the end of the frame, so Update runs exactly once and the
            /// action executes in that single frame.
            /// </summary>
            private void Update() { Do(); Destroy(gameObject); }
        }

        private static void InFrame(Action action)
        {
            // Make creates the Frame, and the single Step both runs its Update and removes it, so
            // InFrame returns only after the action has run.
            Make<Frame>().Do = action;
            EngineLoop.Step();
        }

        /// <summary>
        /// Layer indices are looked up once by name. Ships, drones and items are put on these
        /// layers so the layer masks in the game code can tell them apart.
        /// </summary>
        private static readonly int PlayerLayer = LayerMask.NameToLayer("Player");
        private static readonly int EnemyLayer = LayerMask.NameToLayer("Enemy");

        /// <summary>The player's ship (tag Player, layer Player), found by the PlayerSpawner as the tutorial scene has it.</summary>
        private static MouseSteering Ship(Vector3 at, float thrust = 0f)
        {
            // Tag Player lets the PlayerSpawner find this ship; layer Player is what item and gate
            // masks test.
            var ship = new GameObject("PlayerShip") { tag = "Player", layer = PlayerLayer };
            ship.transform.position = at;
            ship.AddComponent<SphereCollider>().radius = 1f;
            // A kinematic Rigidbody without gravity lets the ship raise trigger and contact events
            // while only MouseSteering moves it.
            var body = ship.AddComponent<Rigidbody>();
            (body.isKinematic, body.useGravity) = (true, false);
            var steering = ship.AddComponent<MouseSteering>();
            // Thrust is set before the spawner steps the loop, so a thrusting ship starts moving
            // in the very first frame.
            steering.SetThrust(thrust);
            // A PlayerSpawner made after the ship, with no prefab, adopts the tagged ship. The
            // assertion checks this before any fact relies on it.
            Make<PlayerSpawner>();
            EngineLoop.Step();
            Assert.Same(ship, PlayerSpawner.CurrentPlayerShip);
            return steering;
        }

        /// <summary>
        /// Put on the Enemy layer with a radius-2 sphere so Enemy-masked projectiles can hit it.
        /// explosionPrefab may be left null.
        /// </summary>
        private static TutorialDrone Drone(Vector3 at, GameObject explosion = null) => SceneObject<TutorialDrone>("TutorialDrone", d =>
        {
            d.transform.position = at;
            d.gameObject.layer = EnemyLayer;
            d.gameObject.AddComponent<SphereCollider>().radius = 2f;
            Set(d, "explosionPrefab", explosion);
        });

        /// <summary>
        /// playerLayer is set to the Player mask. The layer, not the tag, decides who can collect
        /// the item.
        /// </summary>
        private static TutorialItem Item(Vector3 at, ParticleSystem fx = null) => SceneObject<TutorialItem>("TutorialItem", i =>
        {
            i.transform.position = at;
            Set(i, "playerLayer", (LayerMask)LayerMask.GetMask("Player"));
            Set(i, "collectFX", fx);
        });

        // ── The tutorial sector with its UI scene
        private MouseSteering _steering;
        /// <summary>
        /// Handles into the hand-built tutorial scene, filled by TutorialSector and TutorialUiScene
        /// and read by the facts.
        /// </summary>
        private Canvas _combat, _social;
        private GameObject _canvas, _intro, _faction, _dialogue;
        private CanvasGroup _group;
        private TextMeshProUGUI _story, _page, _nextLabel, _skipLabel, _speaker, _dialogueText;
        private Button _next, _skip;

        /// <summary>TutorialSektor: ship, HUD (PersistentUI), dialogue, input lock, mission and controller.</summary>
        private TutorialController TutorialSector()
        {
            // The cursor starts locked and hidden, so the intro fact can check that the controller
            // frees it.
            Cursor.lockState = CursorLockMode.Locked;  // as the flight left it
            Cursor.visible = false;
            // Ship steps the loop once, so the ship is published before any of the sector's other
            // objects exist.
            _steering = Ship(Vector3.zero);
            var hud = new GameObject("PersistentGameUI");
            (_combat, _social) = (Child(hud, "CombatCanvas", false).AddComponent<Canvas>(), Child(hud, "SocialCanvas").AddComponent<Canvas>());
            SceneObject<PersistentUIManager>("PersistentUIManager", p => (p.combatCanvas, p.socialCanvas) = (_combat, _social));
            SceneObject<DialoguePanel>("DialoguePanel", d =>
            {
                d.panelRoot = _dialogue = Child(d.gameObject, "Root");
                d.speakerNameText = _speaker = Text(_dialogue, "Speaker");
                d.bodyText = _dialogueText = Text(_dialogue, "Body");
            });
            // DialogueManager, InputLock and TutorialMission exist before the controller. The
            // controller is returned for facts that call it directly.
            Make<DialogueManager>();
            Make<InputLock>();
            Make<TutorialMission>();
            return Make<TutorialController>();
        }

        /// <summary>The TutorialUI scene, loaded beside the sector: canvas with intro and faction panels, buttons wired in the scene.</summary>
        private TutorialUI TutorialUiScene()
        {
            // The canvas starts inactive and does not block raycasts. Opening the intro switches
            // both on, as the first fact checks.
            _canvas = new GameObject("TutorialCanvas");
            _canvas.SetActive(false);
            _group = _canvas.AddComponent<CanvasGroup>();
            _group.blocksRaycasts = false;
            // The intro panel starts hidden. The faction panel is active on its own, but hidden as
            // long as its canvas is.
            _intro = Child(_canvas, "IntroPanel", false);
            _faction = Child(_canvas, "FactionPanel");
            return SceneObject<TutorialUI>("TutorialUI", ui =>
            {
                (ui.tutorialCanvas, ui.introPanel, ui.factionPanel, ui.canvasGroup) = (_canvas, _intro, _faction, _group);
                ui.storyText = _story = Text(_intro, "StoryTextField");
                ui.pageIndicator = _page = Text(_intro, "PageIndicatorText");
                ui.nextButton = _next = Button(_intro, "NextButton", out _nextLabel);
                ui.skipButton = _skip = Button(_intro, "SkipButton", out _skipLabel);
                _next.onClick.AddListener(ui.OnNextClicked);  // On Click () in the scene
                _skip.onClick.AddListener(ui.OnSkipClicked);
            });
        }

        // ── 10.1
        [Fact]
        public void Intro_LocksTheShip_FreesTheCursor_AndNextTurnsTheSevenLorePages()
        {
            TutorialSector();
            EngineLoop.Run(0.5f);  // the UI scene is still loading
            // The ship is locked and the cursor freed before the UI scene exists.
            Assert.True(_steering.IsInputBlocked);
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
            TutorialUiScene();
            EngineLoop.Run(1f);

            // Once the UI arrives, the canvas and intro are shown and block raycasts, the faction
            // panel is off, and page 1 is at full alpha.
            Assert.Equal((true, true, false, true), (_canvas.activeSelf, _intro.activeSelf, _faction.activeSelf, _group.blocksRaycasts));
            Assert.StartsWith("Das Jahr 2387.", _story.text);
            Assert.Equal(("1 / 7", "Weiter", "Überspringen", 1f), (_page.text, _nextLabel.text, _skipLabel.text, _story.color.a));

            // Next starts a fade: a frame later the story alpha is below 1, and a second later
            // page 2 is fully visible.
            Click(_next);
            EngineLoop.Step();
            Assert.InRange(_story.color.a, 0f, 0.99f);  // fades out, then in with the next page
            EngineLoop.Run(1f);
            Assert.StartsWith("Wir brachen auf", _story.text);
            Assert.Equal(("2 / 7", 1f), (_page.text, _story.color.a));

            // Five more clicks reach page 7. There the Next label changes, and input stays locked
            // until it is clicked.
            for (int i = 0; i < 5; i++) { Click(_next); EngineLoop.Run(1f); }
            Assert.StartsWith("Lerne dein Schiff zu beherrschen.", _story.text);
            Assert.Equal(("7 / 7", "Los geht's", true), (_page.text, _nextLabel.text, _steering.IsInputBlocked));

            Click(_next);  // "Los geht's" begins the mission
            Assert.False(_intro.activeSelf);
        }

        // ── 10.2
        [Fact]
        public void Skip_BeginsTheMission_HudDialogueAndControlsOn()
        {
            TutorialSector();
            Drone(new Vector3(0f, 0f, 80f));
            Item(new Vector3(40f, 0f, 40f));
            TutorialUiScene();
            EngineLoop.Run(1f);

            // Skip ends the intro without turning pages. The whole canvas closes, the combat HUD
            // replaces the social one, the ship computer's first line opens in the dialogue panel,
            // and input is released.
            Click(_skip);
            EngineLoop.Run(0.5f);

            Assert.Equal((false, false, false), (_canvas.activeSelf, _intro.activeSelf, _faction.activeSelf));
            Assert.Equal((true, false), (_combat.gameObject.activeSelf, _social.gameObject.activeSelf));  // tutorial HUD
            Assert.Equal((true, "Bordcomputer"), (_dialogue.activeSelf, _speaker.text));
            Assert.StartsWith("Systeme werden hochgefahren", _dialogueText.text);
            Assert.False(_steering.IsInputBlocked);
            // The start log counts the one drone and the one item placed above.
            Assert.Contains("[TutorialMission] Mission gestartet: 1 Drohnen, 1 Items.", Log);
        }

        // ── 10.3
        [Fact]
        public void FactionChoice_ShownWhenTheMissionIsDone_HiddenAgain_AndOffWhenComplete()
        {
            var controller = TutorialSector();
            var drone = Drone(new Vector3(0f, 0f, 80f));
            TutorialUiScene();
            EngineLoop.Run(1f);
            Click(_skip);
            EngineLoop.Run(0.5f);
            Assert.False(_faction.activeSelf);

            // 500 damage destroys the only drone, and with no items in the scene the mission is
            // done. The faction panel opens on the reshown canvas, and the combat HUD is hidden.
            drone.GetComponent<Health>().TakeDamage(500f);
            EngineLoop.Step();
            Assert.Equal((true, true, false, false), (_canvas.activeSelf, _faction.activeSelf, _intro.activeSelf, _combat.gameObject.activeSelf));

            // HideFactionSelect closes the canvas and panel and brings the combat HUD back at
            // once.
            controller.HideFactionSelect();
            Assert.Equal((false, false, true), (_canvas.activeSelf, _faction.activeSelf, _combat.gameObject.activeSelf));

            // A select request followed by OnMissionComplete leaves the faction panel closed.
            controller.OnFactionSelectRequested();
            controller.OnMissionComplete();
            Assert.False(_faction.activeSelf);
        }

        // ── 10.4
        [Fact]
        public void Highlighter_FramesTheRegisteredElement_ShowsTheTooltip_AndDims()
        {
            // A bare RectTransform at a world position with a size, standing as a HUD element to
            // frame.
            RectTransform Element(string name, Vector3 at, Vector2 size)
            {
                var rect = new GameObject(name).AddComponent<RectTransform>();
                (rect.position, rect.sizeDelta) = (at, size);
                return rect;
            }
            var healthBar = Element("HealthBar", new Vector3(120f, 40f, 0f), new Vector2(200f, 20f));
            var highlighter = SceneObject<TutorialUIHighlighter>("TutorialUIHighlighter", h =>
            {
                var tooltip = Child(h.gameObject, "TooltipPanel");
                Set(h, "dimOverlay", Child(h.gameObject, "DimOverlay").AddComponent<CanvasGroup>());
                Set(h, "highlightFrame", Child(h.gameObject, "HighlightFrame").AddComponent<RectTransform>());
                Set(h, "tooltipPanel", tooltip);
                Set(h, "tooltipText", Text(tooltip, "TooltipText"));
                Set(h, "registeredElements", new System.Collections.Generic.List<TutorialUIHighlighter.UIElementEntry> { new() { key = "health_bar", target = healthBar } });
            });
            var (dim, frame, tooltip) = (Get<CanvasGroup>(highlighter, "dimOverlay"), Get<RectTransform>(highlighter, "highlightFrame"), Get<GameObject>(highlighter, "tooltipPanel"));

            // Highlight fades the dim overlay in. One frame later its alpha is only part way,
            // below 0.55.
            highlighter.Highlight("health_bar", "Deine Hülle");
            EngineLoop.Step();
            Assert.InRange(dim.alpha, 0.01f, 0.54f);
            EngineLoop.Run(0.5f);
            // Half a second later the frame sits on the element, 8 larger on every side (200×20
            // becomes 216×36), and the dim is full and blocks raycasts.
            Assert.Equal((new Vector3(120f, 40f, 0f), new Vector2(216f, 36f)), (frame.position, frame.sizeDelta));
            Assert.Equal((true, true, "Deine Hülle"), (frame.gameObject.activeSelf, tooltip.activeSelf, Get<TMP_Text>(highlighter, "tooltipText").text));
            Assert.Equal((0.55f, true), (dim.alpha, dim.blocksRaycasts));

            // Clearing fades the dim back to 0, stops it blocking raycasts, and hides both frame
            // and tooltip.
            highlighter.ClearHighlight();
            EngineLoop.Run(0.5f);
            Assert.Equal((0f, false, false, false), (dim.alpha, dim.blocksRaycasts, frame.gameObject.activeSelf, tooltip.activeSelf));

            // Elements can also be registered at run time. The frame snaps onto a newly
            // highlighted one without a step: 160 becomes 176.
            highlighter.Register("minimap", Element("Minimap", new Vector3(900f, 500f, 0f), new Vector2(160f, 160f)));
            highlighter.Highlight("minimap", "Deine Karte");
            Assert.Equal((new Vector3(900f, 500f, 0f), new Vector2(176f, 176f)), (frame.position, frame.sizeDelta));
        }

        // ── 10.5
        [Fact]
        public void Drone_CirclesAndSpins_AndAHitExplodesItForTheMission()
        {
            var explosion = EngineLoop.CreatePrefab("Explosion");
            var drone = Drone(new Vector3(0f, 0f, 60f), explosion);
            // The mission is started so that the drone's destruction is reported to it.
            Make<TutorialMission>().StartMission();
            EngineLoop.Run(2f);

            // After 2 s the drone has moved along its circle, but stays within 10 units of its
            // start.
            Vector3 at = drone.transform.position;
            Assert.InRange(Vector3.Distance(at, new Vector3(0f, 0f, 60f)), 0.1f, 10f);
            Assert.Equal(60f, drone.transform.eulerAngles.y, 0);  // 30°/s

            var laserPrefab = EngineLoop.CreatePrefab("Laser");
            laserPrefab.AddComponent<Projectile>();
            // A projectile is spawned just short of the drone, masked to Enemy and aimed at it.
            // Within 2 s the hit destroys the drone, an explosion clone appears where it was, and
            // the mission logs zero drones left.
            var laser = UnityEngine.Object.Instantiate(laserPrefab, at * 0.9f, Quaternion.identity).GetComponent<Projectile>();
            laser.Initialize(150f, 300f, LayerMask.GetMask("Enemy"), at);
            Assert.True(EngineLoop.RunUntil(() => drone == null, 2f));

            var boom = GameObject.Find("Explosion(Clone)");
            Assert.InRange(Vector3.Distance(boom.transform.position, at), 0f, 2f);
            Assert.Contains("[TutorialMission] Drohne zerstört (0 offen).", Log);
        }

        // ── 10.6
        [Fact]
        public void DroneHealthBar_FillsWithTheHull_FollowsTheDroneFacingTheCamera_AndGoesWithIt()
        {
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 0f, -20f);
            // The health bar script sits on an object that also gets a TutorialDrone. The bar it
            // creates is then found by name.
            var drone = SceneObject<DroneHealthBar>("TutorialDrone", d =>
            {
                d.transform.position = new Vector3(0f, 5f, 30f);
                d.gameObject.AddComponent<TutorialDrone>();
            });
            var bar = GameObject.Find("DroneHealthBar");
            var fill = bar.transform.Find("Fill").GetComponent<Image>();
            Assert.Equal((1f, new Color(0.2f, 0.9f, 0.2f)), (fill.fillAmount, fill.color));

            // 75 damage leaves the fill at 0.25, so this drone's hull is 100. The colour lies a
            // quarter of the way from red to green.
            drone.GetComponent<Health>().TakeDamage(75f);
            Assert.Equal((0.25f, Color.Lerp(new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.9f, 0.2f), 0.25f)), (fill.fillAmount, fill.color));

            EngineLoop.Run(1f);  // the drone has moved on its circle
            // Every frame the bar is placed 2.5 above the drone and rotated to look toward the
            // camera.
            Vector3 above = drone.transform.position + Vector3.up * 2.5f;
            Assert.Equal(above, bar.transform.position);
            Assert.Equal(Quaternion.LookRotation(cam.transform.position - above), bar.transform.rotation);

            // The remaining 25 destroys the drone, and the bar is destroyed with it.
            drone.GetComponent<Health>().TakeDamage(25f);
            EngineLoop.Run(0.1f);
            Assert.True(drone == null && bar == null);
        }

        // ── 10.7
        [Fact]
        public void Item_BobsAndSpins_AndThePlayerFlyingInCollectsIt()
        {
            var fxPrefab = EngineLoop.CreatePrefab("CollectFX");
            var item = Item(new Vector3(0f, 0f, 0f), fxPrefab.AddComponent<ParticleSystem>());
            Make<TutorialMission>().StartMission();
            Ship(new Vector3(0f, 0f, -40f), thrust: 1f);  // 60 units/s straight at it
            // The yaw is noted before running so the spin can be measured from here.
            float yaw = item.transform.eulerAngles.y;
            // After 0.3 s the item has bobbed off zero but stays within 0.5, and it has turned
            // 15°.
            EngineLoop.Run(0.3f);
            Assert.InRange(item.transform.position.y, -0.5f, 0.5f);
            Assert.NotEqual(0f, item.transform.position.y);
            Assert.Equal(yaw + 15f, item.transform.eulerAngles.y, 0);  // 50°/s

            // Within the next second the ship covers the remaining distance. The item is
            // destroyed, a CollectFX clone plays at its XZ position, and the mission logs it.
            Assert.True(EngineLoop.RunUntil(() => item == null, 1f));
            var fx = GameObject.Find("CollectFX(Clone)").GetComponent<ParticleSystem>();
            Assert.Equal((true, 0f, 0f), (fx.isPlaying, fx.transform.position.x, fx.transform.position.z));
            Assert.Contains("[TutorialMission] Item eingesammelt (0 offen).", Log);
        }

        // ── 10.8
        private static (TutorialGate gate, ParticleSystem warp) Gate(string gateName = "tutorial_exit", float x = 0f)
        {
            // A trigger box 30×30×4 centred at the given x on z = 0, with a warp ParticleSystem
            // child. gateName decides which sector the gate sends the player to.
            ParticleSystem warp = null;
            var gate = SceneObject<TutorialGate>("TutorialGate", g =>
            {
                g.transform.position = new Vector3(x, 0f, 0f);
                var box = g.gameObject.AddComponent<BoxCollider>();
                (box.isTrigger, box.size) = (true, new Vector3(30f, 30f, 4f));
                warp = Child(g.gameObject, "WarpFX").AddComponent<ParticleSystem>();
                Set(g, "gateName", gateName);
                Set(g, "warpEffect", warp);
            });
            return (gate, warp);
        }

        [Fact]
        public void Gate_ThePlayerFlyingThroughPlaysTheWarp_TheLoadedSectorsGateSetsItsTargetSector_AnUnknownOneLoadsTheFallback()
        {
            var session = Login(tutorialDone: false, sector: "tutorial");
            var template = ScriptableObject.CreateInstance<SectorTemplate>();   // the tutorial scene holds its gate (hybrid)
            (template.sectorKey, template.hasCustomScene, template.hybridBackendSpawn, template.customSceneName) = ("tutorial", true, true, SceneLoader.Tutorial);
            bool loaded = false;
            // OnLoadComplete sets the flag. Loading runs asynchronously, so the fact waits with
            // UntilInRealTime.
            SceneObject<SectorLoader>("SectorLoader", l => { l.sectorTemplates.Add(template); l.OnLoadComplete += _ => loaded = true; });
            SectorLoader.Instance.LoadCurrentSector();
            Assert.True(UntilInRealTime(() => loaded));

            var (_, exit) = Gate();
            var (_, stray) = Gate("nirgendwo", 200f);
            // From z = -30 at 60 units/s the ship covers 18 units in 0.3 s, still short of the
            // box's near face at z = -2. By 0.8 s it has covered 48 units and is through.
            var ship = Ship(new Vector3(0f, 0f, -30f), thrust: 1f);
            EngineLoop.Run(0.3f);
            Assert.False(exit.isPlaying);
            EngineLoop.Run(0.5f);
            Assert.Equal((true, 2), (exit.isPlaying, session.TargetSectorId));   // alpha-prime's id in GET /sectors

            // A known gate sets the target sector without starting a scene load.
            Assert.False(SceneLoader.IsLoading);
            // Placed before the second gate, whose name matches no sector. The warp still plays,
            // TargetSectorId keeps its 2, and a scene load to the Hangar follows.
            ship.transform.position = new Vector3(200f, 0f, -30f);
            Assert.True(EngineLoop.RunUntil(() => stray.isPlaying, 0.8f));
            Assert.Equal(2, session.TargetSectorId);
            Assert.True(UntilInRealTime(() => !SceneLoader.IsLoading && Loaded(SceneLoader.Hangar)));   // the gate's fallback scene
        }

        // ── 10.9
        [Fact]
        public void TutorialHud_ShowsTheTutorialMissionsChecklist_AndTicksCompletedObjectives()
        {
            Login(tutorialDone: false, sector: "tutorial");
            var missions = Make<MissionManager>();
            TextMeshProUGUI title = null, objective = null;
            GameObject list = null;
            var done = new Color(0.4f, 1f, 0.5f);
            SceneObject<TutorialHUD>("TutorialHUD", h =>
            {
                var row = EngineLoop.CreatePrefab("CheckItem");
                row.AddComponent<TextMeshProUGUI>();
                Set(h, "titleText", title = Text(h.gameObject, "Title"));
                Set(h, "objectiveText", objective = Text(h.gameObject, "Objective"));
                Set(h, "checklistContainer", (list = Child(h.gameObject, "Checklist")).transform);
                Set(h, "checkItemPrefab", row);
            });
            // Reads the text of each row in the checklist container, in child order.
            string[] Rows() => list.transform.Cast<Transform>().Select(t => t.GetComponent<TMP_Text>().text).ToArray();

            // Waits up to 60 s of loop time for the mission data. Then the title, objective and
            // five open checklist rows appear in order.
            Assert.True(EngineLoop.RunUntil(() => title.text == "Grundausbildung", 60f));
            Assert.Equal("Lerne dein Schiff kennen.", objective.text);
            Assert.Equal(new[] { "[ ] Drücke W, um Schub zu geben.", "[ ] Drehe mit A oder D.", "[ ] Öffne die Karte mit M.",
                                 "[ ] Fliege zum Navigationspunkt Alpha.", "[ ] Fliege zum Sprungtor." }, Rows());

            // After this progress update and a frame, the first row is ticked and coloured as
            // done, while the second stays open.
            missions.UpdateProgress(1, 1, 1);
            EngineLoop.Step();
            Assert.Equal("[x] Drücke W, um Schub zu geben.", Rows()[0]);
            Assert.Equal(done, list.transform.GetChild(0).GetComponent<TMP_Text>().color);
            Assert.Equal(new[] { "[ ] Drehe mit A oder D." }, Rows().Skip(1).Take(1));
        }

        // ── 10.10-10.12
        private static GameObject EntryPrefab()
        {
            // A mission row with a background image, five texts, a progress slider and a labelled
            // claim button. Board's lists are read back as rows of this MissionEntryUI.
            var p = EngineLoop.CreatePrefab("MissionEntry");
            var e = p.AddComponent<MissionEntryUI>();
            e.backgroundImage = p.AddComponent<Image>();
            (e.titleText, e.descriptionText, e.progressText, e.rewardText, e.statusText) =
                (Text(p, "TitleText"), Text(p, "DescriptionText"), Text(p, "ProgressText"), Text(p, "RewardText"), Text(p, "StatusText"));
            e.progressBar = Child(p, "ProgressBar").AddComponent<Slider>();
            e.claimButton = Button(p, "ClaimButton", out e.claimButtonLabel);
            return p;
        }

        /// <summary>The mission panel of the pause menu, opened (OnEnable).</summary>
        private static MissionPanelController Board()
        {
            MissionPanelController board = null;
            // Created inside InFrame, so OnEnable and the loading it starts run within a loop
            // frame.
            InFrame(() => board = SceneObject<MissionPanelController>("MissionPanel", p =>
            {
                p.missionEntryPrefab = EntryPrefab();
                (p.dailyContent, p.activeContent, p.availableContent) = (Child(p.gameObject, "Daily").transform, Child(p.gameObject, "Active").transform, Child(p.gameObject, "Available").transform);
                (p.loadingLabel, p.emptyDailyLabel, p.emptyActiveLabel) = (Text(p.gameObject, "Loading", active: false), Text(p.gameObject, "EmptyDaily"), Text(p.gameObject, "EmptyActive"));
                p.emptyAvailableLabel = Text(p.gameObject, "EmptyAvailable", active: false);
            }));
            return board;
        }

        private static MissionEntryUI Row(Transform content, int i) => content.GetChild(i).GetComponent<MissionEntryUI>();

        /// <summary>
        /// True once the board has hidden its loading label, within 60 s of loop time.
        /// </summary>
        private static bool Loaded(MissionPanelController board) => EngineLoop.RunUntil(() => !board.loadingLabel.gameObject.activeSelf, 60f);

        [Fact]
        public void MissionBoard_LoadsDailyActiveAndTheSectorsAvailableMissions()
        {
            Login(tutorialDone: false, sector: "tutorial");
            var board = Board();
            Assert.True(board.loadingLabel.gameObject.activeSelf);
            Assert.True(Loaded(board));
            Assert.Equal((3, 1, 0), (board.dailyContent.childCount, board.activeContent.childCount, board.availableContent.childCount));  // nothing else in the tutorial

            var ore = Row(board.dailyContent, 0);
            // 8 of 20 mined gives a bar of 8/20 = 0.4. An unfinished daily reads Aktiv, uses
            // nonCombatColor and has no claim button.
            Assert.Equal(("Erzschürfer", "Baue 20 Ferro ab.", "8 / 20", 0.4f), (ore.titleText.text, ore.descriptionText.text, ore.progressText.text, ore.progressBar.value));
            Assert.Equal(("500 Cr • 100 XP • 2 Tyl.", "Aktiv", ore.nonCombatColor, false),
                         (ore.rewardText.text, ore.statusText.text, ore.backgroundImage.color, ore.claimButton.gameObject.activeSelf));
            var pirates = Row(board.dailyContent, 1);
            // A completed daily uses completedColor and offers Abholen. Amounts are formatted with
            // N0, so the expected string is built the same way and follows the current culture.
            Assert.Equal(($"{1200:N0} Cr • 250 XP • 5 Tyl.", "Abgeschlossen", pirates.completedColor), (pirates.rewardText.text, pirates.statusText.text, pirates.backgroundImage.color));
            Assert.Equal((true, "Abholen"), (pirates.claimButton.gameObject.activeSelf, pirates.claimButtonLabel.text));

            var tutorial = Row(board.activeContent, 0);
            Assert.Equal(("Grundausbildung", "0 / 5", $"{1000:N0} Cr • 200 XP", "Aktiv", false),
                         (tutorial.titleText.text, tutorial.progressText.text, tutorial.rewardText.text, tutorial.statusText.text, tutorial.claimButton.gameObject.activeSelf));
            // Each empty label is hidden where its list has rows; only the available list is
            // empty, so only its label shows.
            Assert.Equal((false, false, true), (board.emptyDailyLabel.gameObject.activeSelf, board.emptyActiveLabel.gameObject.activeSelf, board.emptyAvailableLabel.gameObject.activeSelf));
        }

        [Fact]
        public void MissionBoard_ClaimPaysTheDailyRewardIntoTheSession()
        {
            var gs = Login(tutorialDone: true, sector: "alpha-prime");
            var board = Board();
            Assert.True(Loaded(board));
            var pirates = Row(board.dailyContent, 1);

            // The claim goes through InFrame so its request continues on the loop. Once the row
            // reads Beansprucht, the reward has been added to a session starting from zero: 1200
            // credits, 250 XP, 5 Tylonite.
            InFrame(() => Click(pirates.claimButton));
            Assert.True(EngineLoop.RunUntil(() => pirates.statusText.text == "Beansprucht", 60f));
            Assert.Equal((1200L, 250L, 5), (gs.Credits, gs.Experience, gs.MineralsTylonite));
            // The claimed row switches to claimedColor, hides its button and shows a full bar.
            Assert.Equal((false, pirates.claimedColor, 1f), (pirates.claimButton.gameObject.activeSelf, pirates.backgroundImage.color, pirates.progressBar.value));
            // The server's daily list marks the same entry, index 1, as claimed.
            Assert.Equal("claimed", (string)Backend("/api/missions/daily")[1]["status"]);
        }

        [Fact]
        public void MissionBoard_AcceptTakesTheMissionOn_AndReloadsTheActiveMissions()
        {
            Login(tutorialDone: true, sector: "alpha-prime");
            var missions = Make<MissionManager>();
            var board = Board();
            Assert.True(Loaded(board));
            // In alpha-prime the board offers two missions, in this order.
            Assert.Equal(new[] { "Piratenplage", "Erzlieferung" }, board.availableContent.Cast<Transform>().Select(t => t.GetComponent<MissionEntryUI>().titleText.text));
            var ore = Row(board.availableContent, 1);
            // An offer shows its level requirement as status and Annehmen on the button, with no
            // progress bar.
            Assert.Equal(("Min. Level 1", "Annehmen", false), (ore.statusText.text, ore.claimButtonLabel.text, ore.progressBar.gameObject.activeSelf));

            // Accepting reloads the active missions. The MissionManager then holds the accepted
            // one, the row reads Aktiv without a button, and the server lists exactly one active
            // mission.
            InFrame(() => Click(ore.claimButton));
            Assert.True(EngineLoop.RunUntil(() => missions.GetActiveMissions().Any(m => m.name == "Erzlieferung"), 60f));
            Assert.Equal(("Aktiv", false), (ore.statusText.text, ore.claimButton.gameObject.activeSelf));
            Assert.Equal("Erzlieferung", (string)Backend("/missions/active")["missions"].Single()["name"]);
        }

        // ── 10.13-10.15
        private static Quest Ore() => new Quest
        {
            MissionKey = "ore_delivery", Title = "Erzlieferung", Description = "Die Station braucht Ferro.", CurrentProgress = 10, RequiredProgress = 30,
            Objectives = { new GameSession.QuestObjective { Text = "Docke an", IsCompleted = true }, new GameSession.QuestObjective { Text = "Liefere 30 Ferro" } },
        };

        /// <summary>The quests tab of the pause menu, opened (OnEnable).</summary>
        private static QuestsPanelController QuestsTab() => SceneObject<QuestsPanelController>("QuestsTab", q =>
        {
            (q.activeQuestContainer, q.allQuestContainer, q.completedQuestContainer) = (Child(q.gameObject, "Active").transform, Child(q.gameObject, "All").transform, Child(q.gameObject, "Completed").transform);
            (q.activeCountText, q.allCountText, q.completedCountText) = (Text(q.gameObject, "ActiveCount"), Text(q.gameObject, "AllCount"), Text(q.gameObject, "CompletedCount"));
            // The detail panel starts hidden and opens when a row is clicked.
            var detail = q.detailPanel = Child(q.gameObject, "DetailPanel", active: false);
            (q.detailTitleText, q.detailDescriptionText, q.detailObjectivesText, q.detailProgressText) =
                (Text(detail, "Title"), Text(detail, "Description"), Text(detail, "Objectives"), Text(detail, "ProgressText"));
            q.detailProgressBar = Child(detail, "ProgressBar").AddComponent<Slider>();
        });

        /// <summary>Active | all | completed, as the three lists show them.</summary>
        private static string[] Lists(QuestsPanelController q) =>
            new[] { q.activeQuestContainer, q.allQuestContainer, q.completedQuestContainer }.SelectMany(c => c.Cast<Transform>()
                .Select(r => (r.name == "Placeholder" ? r : r.Find("Title")).GetComponent<TMP_Text>().text).Append("|")).ToArray();

        /// <summary>
        /// The three count labels, in the order active, all, completed.
        /// </summary>
        private static string[] Counters(QuestsPanelController q) => new[] { q.activeCountText.text, q.allCountText.text, q.completedCountText.text };

        [Fact]
        public void QuestLists_SplitTheSessionsQuests_AndRebuildEveryTwoSeconds()
        {
            var gs = Make<GameSession>();
            gs.CurrentQuests.Add(Ore());
            var tab = QuestsTab();
            // One open quest appears under active and all, while the completed list shows only its
            // – placeholder.
            Assert.Equal(new[] { "Erzlieferung", "|", "Erzlieferung", "|", "–", "|" }, Lists(tab));
            Assert.Equal(new[] { "(1)", "(1)", "(0)" }, Counters(tab));

            // A second quest already at 5 of 5 counts as complete.
            gs.CurrentQuests.Add(new Quest { MissionKey = "pirates", Title = "Piratenplage", CurrentProgress = 5, RequiredProgress = 5 });
            // At 1.5 s the lists have not been rebuilt yet; the all count still reads (1).
            EngineLoop.Run(1.5f);
            Assert.Equal("(1)", tab.allCountText.text);
            // By 2.1 s they have been rebuilt. The finished quest is listed under all and
            // completed but not under active, and the counts follow.
            EngineLoop.Run(0.6f);
            Assert.Equal(new[] { "Erzlieferung", "|", "Erzlieferung", "Piratenplage", "|", "Piratenplage", "|" }, Lists(tab));
            Assert.Equal(new[] { "(1)", "(2)", "(1)" }, Counters(tab));
        }

        /// <summary>
        /// The background colour of a selected row, compared exactly.
        /// </summary>
        private static readonly Color Selected = new Color(0.18f, 0.38f, 0.65f, 1f);

        [Fact]
        public void QuestDetail_ClickOnARowHighlightsItAndFillsTheDetailPanel()
        {
            Make<GameSession>().CurrentQuests.Add(Ore());
            var tab = QuestsTab();
            var row = tab.allQuestContainer.GetChild(0);

            // Clicking the row highlights it and opens the detail panel. Done objectives are
            // written green with [OK], open ones grey with ○, one per line, and the bar shows
            // 10/30 = 1/3.
            Click(row.GetComponent<Button>());
            Assert.Equal((Selected, true), (row.GetComponent<Image>().color, tab.detailPanel.activeSelf));
            Assert.Equal(("Erzlieferung", "Die Station braucht Ferro."), (tab.detailTitleText.text, tab.detailDescriptionText.text));
            Assert.Equal("<color=#44FF44>[OK] Docke an</color>\n<color=#AAAAAA>○  Liefere 30 Ferro</color>", tab.detailObjectivesText.text);
            Assert.Equal((1f / 3f, "10 / 30"), (tab.detailProgressBar.value, tab.detailProgressText.text));
        }

        [Fact]
        public void QuestCard_ShowsItsQuest_AndFollowsItsProgress()
        {
            var quest = Ore();
            quest.NarrativeText = "Der Stationsmeister wartet.";
            Make<GameSession>().CurrentQuests.Add(quest);
            var card = SceneObject<QuestEntry>("QuestCard", c =>       // the card finds its children by name
            {
                foreach (var name in new[] { "Title", "ObjectivesText", "NarrativeText", "ProgressText" }) Text(c.gameObject, name);
                Child(c.gameObject, "ProgressBar").AddComponent<Slider>();
            });
            TMP_Text Shown(string name) => card.transform.Find(name).GetComponent<TMP_Text>();
            var bar = card.transform.Find("ProgressBar").GetComponent<Slider>();

            // Initialize fills title, objectives, narrative and a progress of 10/30.
            card.Initialize(quest);
            Assert.Equal("Erzlieferung", Shown("Title").text);
            Assert.Equal("<color=#44FF44>[OK] Docke an</color>\n<color=#AAAAAA>○ Liefere 30 Ferro</color>", Shown("ObjectivesText").text);
            Assert.Equal(("Der Stationsmeister wartet.", true), (Shown("NarrativeText").text, Shown("NarrativeText").gameObject.activeSelf));
            Assert.Equal(("10/30", 1f / 3f), (Shown("ProgressText").text, bar.value));

            (quest.CurrentProgress, quest.NarrativeText) = (24, null);
            EngineLoop.Step();
            Assert.Equal(("24/30", 0.8f, false), (Shown("ProgressText").text, bar.value, Shown("NarrativeText").gameObject.activeSelf));
        }

        // ── 10.16
        /// <summary>The HUD's event toast: the script on the HUD, its panel with texts and close button below.</summary>
        private static EventToastUI Toast() => SceneObject<EventToastUI>("EventToast", t =>
        {
            // The panel's CanvasGroup alpha and active state are what the facts read to tell
            // whether the toast is showing.
            var panel = Child(t.gameObject, "Panel");
            t.toastPanel = panel.AddComponent<CanvasGroup>();
            (t.typeBadgeText, t.titleText, t.bodyText, t.timerText) = (Text(panel, "TypeBadge"), Text(panel, "Title"), Text(panel, "Body"), Text(panel, "Timer"));
            t.closeButton = Button(panel, "CloseButton", out _);
        });

        private static (string, string, Color, string, string, float) Shown(EventToastUI t) =>
            (t.titleText.text, t.typeBadgeText.text, t.typeBadgeText.color, t.bodyText.text, t.timerText.text, t.toastPanel.alpha);

        [Fact]
        public void EventToasts_ShowTheServersActiveEventsOneAfterAnother()
        {
            Login(tutorialDone: true, sector: "alpha-prime");
            var toast = Toast();
            // Waits for the first event from the server poll, then 1 s for the fade-in.
            Assert.True(EngineLoop.RunUntil(() => toast.titleText.text != "", 60f));
            EngineLoop.Run(1f);
            // The badge and its colour depend on the event type. The body adds the route, the
            // bonus multiplier formatted F1 and the rewards.
            Assert.Equal(("Konvoi nach Void Nexus", "🚢 TRANSPORT KONVOI", toast.colorTransportConvoy,
                          $"Ein Frachtkonvoi braucht Geleitschutz.\nRoute: alpha-prime,void-nexus\n💎 x{1.5f:F1} Bonus · 300 XP · 2000 ₢ · 10 Merits", "LÄUFT JETZT", 1f), Shown(toast));

            // Closing shows the next queued event 1.5 s later; its body gives the sector instead
            // of a route.
            Click(toast.closeButton);
            EngineLoop.Run(1.5f);
            Assert.Equal(("Tylonit-Rausch", "💎 RESSOURCEN-BONUS", toast.colorDefault,
                          $"Doppelte Ausbeute im Tylonit-Trümmerfeld.\nSektor: corsair-haven\n💎 x{2f:F1} Bonus", "Startet bald", 1f), Shown(toast));

            Click(toast.closeButton);  // polls again: both already seen
            EngineLoop.Run(2f);
            Assert.Equal((0f, false), (toast.toastPanel.alpha, toast.toastPanel.gameObject.activeSelf));
        }

        [Fact]
        public void EventToasts_TheNextShowsWhenTheFirstHidesOnItsTimer()
        {
            Login(tutorialDone: true, sector: "alpha-prime");
            var toast = Toast();
            Assert.True(EngineLoop.RunUntil(() => toast.titleText.text != "", 60f));
            EngineLoop.Run(14f);  // 12 s shown, then faded out
            // After the first toast has hidden itself, the second event is shown at full alpha.
            Assert.Equal(("Tylonit-Rausch", 1f), (toast.titleText.text, toast.toastPanel.alpha));
        }

        // ── Rules

        [Fact]
        public void Rule_FactionChoiceWaitsForEveryDroneAndItem()
        {
            TutorialSector();
            var drones = new[] { Drone(new Vector3(0f, 0f, 80f)), Drone(new Vector3(50f, 0f, 80f)) };
            var item = Item(new Vector3(0f, 0f, 300f));
            TutorialUiScene();
            EngineLoop.Run(1f);
            Click(_skip);
            EngineLoop.Run(0.5f);

            // Both drones are destroyed, but the item is still uncollected, so the faction panel
            // stays closed.
            foreach (var drone in drones) drone.GetComponent<Health>().TakeDamage(500f);
            EngineLoop.Step();
            Assert.False(_faction.activeSelf);  // the item is still out there

            // Moving the ship onto the item collects it within a frame, which completes the
            // mission and opens the faction panel.
            _steering.transform.position = item.transform.position;  // the player flies through it
            EngineLoop.Step();
            Assert.True(item == null && _faction.activeSelf);
        }

        [Fact]
        public void Rule_IntroGivesUpWithoutTutorialUIAfterTenSeconds()
        {
            TutorialSector();
            // After more than 10 s without a TutorialUI, the controller logs an error and stops
            // waiting.
            EngineLoop.Run(10.5f);
            Assert.Contains(Log, l => l.StartsWith("Error: [TutorialController] TutorialUI.Instance nach 10s immer noch null"));

            // A UI that arrives later is never started: its canvas stays off and the story text
            // empty.
            TutorialUiScene();
            EngineLoop.Run(1f);
            Assert.Equal((false, ""), (_canvas.activeSelf, _story.text));
        }

        [Fact]
        public void Rule_InputLockHoldsALaterShip_AndOnceUnlockedLeavesOtherBlockersAlone()
        {
            // No sector scene here, just the lock, the mission, the controller and the UI, so the
            // intro locks input before any ship exists.
            Make<InputLock>();
            Make<TutorialMission>();
            var controller = Make<TutorialController>();
            TutorialUiScene();
            EngineLoop.Run(0.5f);
            var steering = Ship(Vector3.zero);  // spawned after the intro locked the input
            EngineLoop.Step();
            Assert.True(steering.IsInputBlocked);

            // BeginMission releases the intro's lock.
            controller.BeginMission();
            Assert.False(steering.IsInputBlocked);
            // A fullscreen menu adds a block of its own. Opening it blocks the ship again, and
            // closing it lifts only that block.
            var menu = SceneObject<FullscreenMenuPanel>("FullscreenMenu", m => m.closeButton = Button(m.gameObject, "CloseButton", out _));
            menu.Open();
            EngineLoop.Run(0.5f);
            Assert.True(steering.IsInputBlocked);  // the menu's block stands
            menu.Close();
            Assert.False(steering.IsInputBlocked);
        }

        [Fact]
        public void Rule_OnlyThePlayersLayerCollectsAnItem()
        {
            // The pirate carries the Player tag but sits on the Enemy layer, so half a second of
            // overlap leaves the item in place. Switching its layer to Player gets the item
            // collected within a frame.
            var item = Item(Vector3.zero);
            var other = new GameObject("Pirate") { tag = "Player", layer = EnemyLayer };
            other.AddComponent<SphereCollider>().radius = 1f;
            EngineLoop.Run(0.5f);
            Assert.False(item == null);

            other.layer = PlayerLayer;
            EngineLoop.Step();
            Assert.True(item == null);
        }

        [Fact]
        public void Rule_GateWarpsOnlyForThePlayer_AndNotWhileSwitchedOff()
        {
            // An asteroid with a Rigidbody sits inside the gate. The gate is switched off while
            // the ship passes through and beyond it, then switched on again; neither the ship's
            // pass nor the asteroid triggers the warp.
            var (gate, warp) = Gate();
            var rock = new GameObject("Asteroid");  // drifts inside the gate
            rock.AddComponent<SphereCollider>().radius = 2f;
            rock.AddComponent<Rigidbody>().useGravity = false;
            gate.SetActive(false);
            Ship(new Vector3(0f, 0f, -30f), thrust: 1f);
            EngineLoop.Run(1.2f);  // through the switched-off gate and out
            gate.SetActive(true);
            EngineLoop.Run(0.5f);
            Assert.False(warp.isPlaying);
        }

        [Fact]
        public void Rule_ARefusedClaimOrAcceptLeavesTheRowAsItWas()
        {
            var gs = Login(tutorialDone: true, sector: "alpha-prime");
            var board = Board();
            Assert.True(Loaded(board));
            // Only the completed daily, index 1, shows a claim button; indices 0 and 2 do not.
            Assert.Equal((false, false), (Row(board.dailyContent, 0).claimButton.gameObject.activeSelf, Row(board.dailyContent, 2).claimButton.gameObject.activeSelf));
            _server.Stop();  // the backend goes away

            var pirates = Row(board.dailyContent, 1);
            var offer = Row(board.availableContent, 0);
            // Claim and accept are clicked in the same frame, and the claim button turns
            // non-interactable while its request runs. After both requests fail, the buttons come
            // back interactable, and rows, statuses and credits stay as they were.
            InFrame(() => { Click(pirates.claimButton); Click(offer.claimButton); });
            Assert.False(pirates.claimButton.interactable);
            Assert.True(EngineLoop.RunUntil(() => pirates.claimButton.interactable && offer.claimButton.interactable, 60f));
            Assert.Equal(("Abgeschlossen", "Min. Level 1", 0L), (pirates.statusText.text, offer.statusText.text, gs.Credits));
            Assert.True(pirates.claimButton.gameObject.activeSelf && offer.claimButton.gameObject.activeSelf);
        }

        [Fact]
        public void Rule_QuestSelectionStaysHighlightedThroughTheRefresh()
        {
            Make<GameSession>().CurrentQuests.Add(Ore());
            var all = QuestsTab().allQuestContainer;
            // After a click and one 2 s rebuild, the first row, named Row_ plus its MissionKey,
            // still has the selection colour.
            Click(all.GetChild(0).GetComponent<Button>());
            EngineLoop.Run(2.1f);
            Assert.Equal(("Row_ore_delivery", Selected), (all.GetChild(0).name, all.GetChild(0).GetComponent<Image>().color));
        }

        [Fact]
        public void Rule_ToastQueuesBehindTheShownOne_AndHidesItselfAfterTwelveSeconds()
        {
            PlayerPrefs.SetString("sc_auth_url", Down);  // no server: nothing polled
            var toast = Toast();
            EngineLoop.Run(0.5f);
            // Two events shown directly; the second waits in the queue behind the first. A given
            // sector is added as a line to the body.
            toast.ShowImmediate("Invasion!", "Void-Schwärme greifen an.", "invasion", "void-nexus");
            toast.ShowImmediate("Grenzgefecht", "Korsaren am Tor.", "engage");
            EngineLoop.Run(1f);
            Assert.Equal(("Invasion!", "👾 INVASION", toast.colorInvasion, "Void-Schwärme greifen an.\nSektor: void-nexus", "LÄUFT JETZT", 1f), Shown(toast));

            // Closing brings the queued event in 1.5 s. Without a sector, its body is just the
            // text.
            Click(toast.closeButton);
            EngineLoop.Run(1.5f);
            Assert.Equal(("Grenzgefecht", "⚔ ANGRIFF", toast.colorEngage, "Korsaren am Tor.", "LÄUFT JETZT", 1f), Shown(toast));
            // The toast holds full alpha for another 10 s, begins fading within the following
            // second, and is part way faded 0.25 s later. Another 0.5 s after that it is at 0 and
            // inactive.
            EngineLoop.Run(10f);
            Assert.Equal(1f, toast.toastPanel.alpha);
            Assert.True(EngineLoop.RunUntil(() => toast.toastPanel.alpha < 1f, 1f));  // 12 s after it came
            EngineLoop.Run(0.25f);
            Assert.InRange(toast.toastPanel.alpha, 0.3f, 0.7f);  // fading out
            EngineLoop.Run(0.5f);
            Assert.Equal((0f, false), (toast.toastPanel.alpha, toast.toastPanel.gameObject.activeSelf));
        }
    }
}

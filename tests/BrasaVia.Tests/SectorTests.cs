/*
 * Tests sector and scene handling end to end: scene routing through SceneLoader, prefab and
 * metadata lookup, the loading screen, the visual environment, sector loading, zone networking,
 * missions, saving, statistics and enemy spawning. Most tests log in through the Login helper,
 * which also creates the GameStateManager. They then drive the state machine with Gsm.TransitionTo
 * and wait for it to reach Playing. Steps that wait on _server replies use the real-time wait
 * helpers, because simulated frames can run ahead of the server. A backend outage is simulated by
 * writing Down into the sc_auth_url or sc_master_url PlayerPrefs key before the component under
 * test starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Enemys;
using BrasaVia.Environment;
using BrasaVia.Managers;
using BrasaVia.Network;
using BrasaVia.UI;
using BrasaVia.Weapons;
using Newtonsoft.Json.Linq;
using SpaceCluster.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using State = BrasaVia.Core.GameStateManager.GameState;

namespace BrasaVia.Tests
{
    /// <summary>Sectors, scenes and backend (jobs 6.1-6.11, 6.21-6.23): scene routing, sector loading, environment,
    /// zone streaming, missions, auto-save and enemy groups, against the server stand-in where they reach it.</summary>
    public class SectorTests : EngineTest
    {
        /// <summary>The game state manager, and Kira logged in on the stand-in (settings pointed at it), her session in the sector.</summary>
        private GameSession Login(string sector = "alpha-prime", bool tutorialDone = true)
        {
            // The state manager is created first, because the tests that log in then drive it
            // through Gsm.
            Make<GameStateManager>();
            // This calls the base class's Login overload, which takes a player name, an id of 1
            // and the tutorial flag. This helper's own overload is told apart by its signature.
            var session = Login("Kira", 1, tutorialDone);
            // The sector key is set on the session, so the sector load, atmosphere and spawner
            // steps that follow read this sector.
            session.CurrentSectorKey = sector;
            return session;
        }

        /// <summary>The player's ship in the scene, found by the PlayerSpawner as the tutorial scene has it.</summary>
        private static GameObject Ship(Vector3 at, float yaw = 0f)
        {
            // The Player tag is what the PlayerSpawner is expected to find the ship by.
            var ship = new GameObject("PlayerShip") { tag = "Player" };
            ship.transform.position = at;
            ship.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            Make<PlayerSpawner>();
            // One frame lets the spawner run its start-up lookup. The Assert.Same below fails the
            // test early if the spawner registered no ship or a different one.
            EngineLoop.Step();
            Assert.Same(ship, PlayerSpawner.CurrentPlayerShip);
            return ship;
        }

        /// <summary>
        /// Builds a PrefabDatabase whose typeFallbacks list maps object types to prefabs. The keyed
        /// entries list is left alone here, and tests that need key matches set it afterwards.
        /// </summary>
        private static PrefabDatabase Database(params (string key, GameObject prefab)[] typeFallbacks)
        {
            var db = ScriptableObject.CreateInstance<PrefabDatabase>();
            Set(db, "typeFallbacks", typeFallbacks.Select(t => new PrefabDatabase.PrefabEntry { key = t.key, prefab = t.prefab }).ToList());
            return db;
        }

        /// <summary>A prefab script taking the server metadata (the game's AsteroidFieldSpawner is not in the build yet).</summary>
        private sealed class ServerConfigured : MonoBehaviour, IServerInitializable
        {
            public string Metadata;
            public bool WasActive;
            /// <summary>
            /// Records the metadata and whether the object was active at the moment of the call.
            /// The sector load test uses WasActive to check that metadata arrives before the object
            /// is switched on.
            /// </summary>
            public void InitFromServer(string metadataJson) { Metadata = metadataJson; WasActive = gameObject.activeSelf; }
        }

        private static GameObject FieldPrefab()
        {
            var field = EngineLoop.CreatePrefab("AsteroidField");
            field.AddComponent<ServerConfigured>();
            return field;
        }

        /// <summary>
        /// The wait runs in real time, because reaching Playing depends on replies from _server.
        /// </summary>
        private static bool UntilPlaying() => UntilInRealTime(() => Gsm.CurrentState == State.Playing);

        /// <summary>The scenes as the main menu leaves them: PersistentUI (active), MainMenu, MainMenuUI.</summary>
        private static void MenuScenes()
        {
            // Loading PersistentUI in single mode replaces every open scene and makes it the
            // active scene. The two menu scenes are then added beside it.
            SceneManager.LoadScene("PersistentUI");
            SceneManager.LoadScene("MainMenu", LoadSceneMode.Additive);
            SceneManager.LoadScene("MainMenuUI", LoadSceneMode.Additive);
            EngineLoop.Step();
        }

        /// <summary>
        /// Both conditions are required, so the wait does not end while a later scene of the same
        /// load is still in progress.
        /// </summary>
        private static bool SceneLoadDone(string scene) => UntilInRealTime(() => !SceneLoader.IsLoading && Loaded(scene));

        // ── 6.1 Scene changes ────────────────────────────────────────────────
        [Fact]
        public void LoadSector_AlphaPrime_UnloadsAllButPersistentUI_AndActivatesItsScene()
        {
            MenuScenes();
            // Created while PersistentUI is the active scene, so the HUD object lives there and
            // must survive the sector load.
            var hud = new GameObject("HUD");
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("MainMenu"));
            // Created after MainMenu becomes active, so it belongs to a scene that the sector load
            // must unload.
            var menuObject = new GameObject("MenuCamera");

            SceneLoader.LoadSector("alpha-prime");
            Assert.True(SceneLoadDone("AlphaPrime"));
            Assert.False(Loaded("MainMenu") || Loaded("MainMenuUI"));
            Assert.True(Loaded("PersistentUI") && hud != null);
            // The comparison uses Unity's == operator, which reports a destroyed object as null,
            // so this checks that the menu scene's object was destroyed.
            Assert.True(menuObject == null);
            Assert.Equal("AlphaPrime", SceneManager.GetActiveScene().name);
            Assert.Null(GameObject.Find("_SceneLoadHelper"));
        }

        [Fact]
        public void LoadSector_RoutesTutorialWithItsUIScene_OthersToGame_AndIgnoresALoadWhileLoading()
        {
            MenuScenes();
            SceneLoader.LoadSector("tutorial");
            // This second load is issued while the tutorial load is still running, and is expected
            // to be ignored.
            SceneLoader.Load(SceneLoader.Hangar);
            Assert.True(SceneLoadDone("TutorialUI"));
            Assert.True(Loaded("TutorialSektor"));
            Assert.Equal("TutorialSektor", SceneManager.GetActiveScene().name);

            // A sector other than the tutorial routes to the Game scene. Switching to it must
            // unload the tutorial pair and leave no Hangar behind.
            SceneLoader.LoadSector("beta-vortex");
            Assert.True(SceneLoadDone("Game"));
            Assert.False(Loaded("TutorialSektor") || Loaded("TutorialUI") || Loaded(SceneLoader.Hangar));
        }

        [Fact]
        public void LoadAsync_SwitchesToTheScene_AndKeepsPersistentUI()
        {
            MenuScenes();
            var hud = new GameObject("HUD");
            SceneManager.SetActiveScene(SceneManager.GetSceneByName("MainMenu"));
            // LoadAsync is a coroutine, so it needs a MonoBehaviour to run on. A fresh
            // GameStateManager serves as its host.
            Make<GameStateManager>().StartCoroutine(SceneLoader.LoadAsync(SceneLoader.Hangar));
            // A frame-based wait is enough here, because nothing in this load waits on the server.
            Assert.True(Until(() => Loaded(SceneLoader.Hangar) && !Loaded("MainMenu") && !Loaded("MainMenuUI")));
            Assert.True(Loaded("PersistentUI") && hud != null && !SceneLoader.IsLoading);
            Assert.Equal(SceneLoader.Hangar, SceneManager.GetActiveScene().name);
        }

        // ── 6.3 Prefab database ──────────────────────────────────────────────
        [Fact]
        public void PrefabDatabase_FindsByKey_ThenByType_ElseNull_AndLogsDuplicateKeys()
        {
            var station = EngineLoop.CreatePrefab("Station");
            var gate = EngineLoop.CreatePrefab("JumpGate");
            var db = Database(("jump_gate", gate));
            Set(db, "entries", new List<PrefabDatabase.PrefabEntry>
            {
                new PrefabDatabase.PrefabEntry { key = "station_alpha", prefab = station, category = PrefabDatabase.ObjectCategory.Station },
                new PrefabDatabase.PrefabEntry { key = "station_alpha", prefab = gate, category = PrefabDatabase.ObjectCategory.JumpGate },
            });
            // The second station_alpha entry is expected to be dropped with a logged warning, so
            // the first entry's prefab (the station) keeps the key.
            db.Initialize();

            // The key match wins over the type fallback, so the station is returned even though
            // jump_gate is also passed as the type.
            Assert.Same(station, db.GetPrefab("station_alpha", "jump_gate"));
            // An unknown key falls back to the prefab registered for the type. When neither key
            // nor type is known, the result is null.
            Assert.Same(gate, db.GetPrefab("gate_to_beta", "jump_gate"));
            Assert.Null(db.GetPrefab("wreck_7", "wreck"));
            Assert.Contains("Warning: [PrefabDatabase] Doppelter Key 'station_alpha' ignoriert!", Log);
            Assert.Equal(new[] { gate }, db.GetByCategory(PrefabDatabase.ObjectCategory.JumpGate).Select(e => e.prefab));
        }

        // ── 6.4 Sector object data ───────────────────────────────────────────
        [Fact]
        public void SectorObject_ParsesItsMetadata()
        {
            // The arguments are database id, object type, object key, display name and metadata
            // JSON. The space after "mineral_id": shows that whitespace in the JSON is tolerated.
            var obj = SceneObject<SectorObject>("gate_beta_7", o => o.Init(7, "jump_gate", "gate_beta", "Sprungtor Beta",
                "{\"target_sector_key\":\"beta-vortex\",\"mineral_id\": 3,\"has_market\":true,\"radius\":120.5}"));

            Assert.Equal(("beta-vortex", 3, true), (obj.TargetSectorKey, obj.MineralId, obj.HasMarket));
            Assert.Equal(120.5f, obj.ParseMetaFloat("radius"));
            // Absent keys give each reader's default: −1 for an int, the supplied fallback 9 for a
            // float, an empty string for a string, and false for a bool.
            Assert.Equal((-1, 9f, "", false), (obj.ParseMetaInt("count"), obj.ParseMetaFloat("count", 9f), obj.ParseMetaString("label"), obj.ParseMetaBool("looted")));
            // has_market given as the number 1 is not read as true. Only a JSON boolean counts.
            Assert.False(SceneObject<SectorObject>("station_8", o => o.Init(8, "station", "station", "Station", "{\"has_market\":1}")).HasMarket);
        }

        // ── 6.5 Typed metadata ───────────────────────────────────────────────
        [Fact]
        public void MetadataFactory_ParsesByObjectType()
        {
            var gate = Assert.IsType<JumpGateMetadata>(MetadataFactory.ParseByType("jump_gate", "{\"target_sector\":\"beta-vortex\",\"activation_cost\":500}"));
            // Fields the JSON leaves out keep the class defaults, here an activation radius of 100
            // and an active gate.
            Assert.Equal(("beta-vortex", 500, 100f, true), (gate.target_sector, gate.activation_cost, gate.activation_radius, gate.is_active));
            var station = Assert.IsType<StationMetadata>(MetadataFactory.ParseByType("station", "{\"faction_id\":2,\"has_market\":false,\"services\":[\"repair\",\"trade\"]}"));
            Assert.Equal((2, false, "repair,trade"), (station.faction_id, station.has_market, string.Join(",", station.services)));
        }

        [Fact]
        public void MetadataFactory_GivesDefaultsForEmptyOrInvalidJson_AndRejectsUnknownTypes()
        {
            // count 0 fails validation, so the whole object falls back to its defaults (count 15,
            // no resource type, base amount 50). The parsed "ferro" and 80 are not kept.
            var invalid = MetadataFactory.Parse<AsteroidFieldMetadata>("{\"count\":0,\"resource_type\":\"ferro\",\"base_amount\":80}");
            Assert.Equal((15, null, 50f), (invalid.count, invalid.resource_type, invalid.base_amount));
            Assert.Contains(Log, l => l.StartsWith("Error: [MetadataFactory] Validation failed für AsteroidFieldMetadata: count"));
            // The JSON lacks its closing brace, so it is rejected and the default radius of 100 is
            // used instead of 5.
            Assert.Equal(100f, MetadataFactory.Parse<POIMetadata>("{\"poi_type\":\"anomaly\",\"activation_radius\":5").activation_radius);
            // An empty string yields a default instance, whose loot table is t1_wreck.
            Assert.Equal("t1_wreck", MetadataFactory.Parse<WreckMetadata>("").loot_table);
            // A type name the factory does not know throws instead of returning null.
            Assert.Throws<ArgumentException>(() => MetadataFactory.ParseByType("enemy_spawn", "{}"));
        }

        // ── 6.6 Loading screen ───────────────────────────────────────────────
        [Fact]
        public void LoadingScreen_ShowsEachLoadStep_ThenHidesAfterReady()
        {
            var gsm = Make<GameStateManager>();
            Make<GameSession>().CurrentSectorKey = "alpha-prime";
            // The game is already in BootingCore before the screen exists. The screen must
            // therefore pick up the current state when it starts, not only when the state changes.
            gsm.TransitionTo(State.BootingCore, "test");
            CanvasGroup group = null;
            Image fill = null;
            TextMeshProUGUI status = null, sub = null;
            SceneObject<LoadingScreenController>("LoadingScreen", screen =>
            {
                Set(screen, "canvasGroup", group = screen.gameObject.AddComponent<CanvasGroup>());
                Set(screen, "progressFill", fill = new GameObject("Fill").AddComponent<Image>());
                Set(screen, "statusText", status = new GameObject("Status").AddComponent<TextMeshProUGUI>());
                Set(screen, "subText", sub = new GameObject("Sub").AddComponent<TextMeshProUGUI>());
                // Parenting the bar and texts under the screen keeps them inside the object that
                // the canvas group fades.
                foreach (var c in new Component[] { fill, status, sub }) c.transform.SetParent(screen.transform);
            });
            EngineLoop.Run(0.5f);
            // BootingCore shows 5 % progress with the start text and no sub text. The overlay is
            // fully visible and blocks clicks.
            Assert.Equal((1f, true, 0.05f, "Starte Spiel...", ""), (group.alpha, group.blocksRaycasts, fill.fillAmount, status.text, sub.text));

            // Each loading state maps to a fixed fill amount: 0.3, 0.6 and 0.85. The sub text
            // names the sector taken from the session.
            var steps = new[] { (State.LoadingSector, 0.3f), (State.SpawningObjects, 0.6f), (State.InitializingSystems, 0.85f) };
            foreach (var (state, progress) in steps)
            {
                gsm.TransitionTo(state, "test");
                Assert.Equal((progress, "alpha-prime"), (fill.fillAmount, sub.text));
            }
            Assert.Equal("Initialisiere Systeme...", status.text);
            gsm.TransitionTo(State.Ready, "test");
            // Half a second after Ready, the bar is full, the ready text shows and the sub text is
            // cleared. One more second fades the overlay out and stops it blocking clicks.
            EngineLoop.Run(0.5f);
            Assert.Equal((1f, 1f, "Bereit!", ""), (group.alpha, fill.fillAmount, status.text, sub.text));
            EngineLoop.Run(1f);
            Assert.Equal((0f, false), (group.alpha, group.blocksRaycasts));
        }

        // ── 6.9 Starfield and zone post-processing ───────────────────────────
        [Fact]
        public void Starfield_FollowsAndStretchesWithThrust_ZoneVisualsSetPostProcessing()
        {
            var ship = Make<MouseSteering>("PlayerShip");
            var go = SceneObject<StarfieldLayer>("Stars", s => { Set(s, "starCount", 40); Set(s, "shipController", ship); }).gameObject;
            EngineLoop.Step();
            var ps = go.GetComponent<ParticleSystem>();
            // The buffer holds exactly starCount entries, so GetParticles reporting 40 confirms
            // that every star was emitted.
            var particles = new ParticleSystem.Particle[40];
            Assert.Equal(40, ps.GetParticles(particles));
            Assert.True(ps.isPlaying);
            // Every star starts on a shell of radius 300 around the layer at the origin. At least
            // one of them is partly transparent.
            Assert.All(particles, p => Assert.Equal(300f, p.position.magnitude, 2));
            Assert.Contains(particles, p => p.startColor.a < 1f);
            var sizes = particles.Select(p => p.startSize).ToArray();

            // Moving the layer to x = 1000 checks that the stars are carried with it, not left in
            // place.
            go.transform.position = new Vector3(1000f, 0f, 0f);
            ship.SetThrust(1f);
            // Six seconds at full thrust let the stretch reach its maximum before the sizes are
            // compared.
            EngineLoop.Run(6f);
            ps.GetParticles(particles);
            Assert.All(particles, p => Assert.Equal(300f, Vector3.Distance(p.position, go.transform.position), 2));
            for (int i = 0; i < 40; i++) Assert.Equal(sizes[i] * 8f / 3f, particles[i].startSize, 2);   // maxStretchSize / maxSize

            var profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            var bloom = profile.AddSettings<Bloom>();
            var vignette = profile.AddSettings<Vignette>();
            var grading = profile.AddSettings<ColorGrading>();
            SceneObject<ZoneVisualSettings>("PostProcess", z =>
            {
                var volume = z.gameObject.AddComponent<PostProcessVolume>();
                volume.sharedProfile = profile;
                Set(z, "postProcessVolume", volume);
            });
            // One frame is enough for the zone settings to write bloom, vignette and colour
            // grading into the shared profile.
            EngineLoop.Step();
            Assert.Equal((0.8f, 0.85f, new Color(0.63f, 0.72f, 1f)), (bloom.intensity.value, bloom.threshold.value, bloom.color.value));
            Assert.Equal((0.35f, -8f), (vignette.intensity.value, grading.temperature.value));
        }

        // ── 6.2 Sector load ──────────────────────────────────────────────────
        [Fact]
        public void SectorLoad_PlacesBackendObjectsAndWorldSpawns_ThenStepsToPlaying()
        {
            Login();
            var states = new List<State>();
            // The handler is attached before the transition, so LoadingSector itself is recorded
            // and the full sequence can be compared.
            Gsm.OnStateChanged += (_, to) => states.Add(to);
            var db = Database(("jump_gate", EngineLoop.CreatePrefab("Gate")), ("asteroid_field", FieldPrefab()));
            Set(db, "entries", new List<PrefabDatabase.PrefabEntry> { new PrefabDatabase.PrefabEntry { key = "station_terran", prefab = EngineLoop.CreatePrefab("Station") } });
            SceneObject<SectorLoader>("SectorLoader", l => l.prefabDatabase = db);

            Gsm.TransitionTo(State.LoadingSector, "test");
            Assert.True(UntilPlaying());
            Assert.Equal(new[] { State.LoadingSector, State.SpawningObjects, State.InitializingSystems, State.Ready, State.Playing }, states);
            // Objects are named as object key, underscore, database id. The station is found by
            // its keyed entry, and the gate through the jump_gate type fallback.
            Assert.NotNull(GameObject.Find("station_terran_11"));
            var gate = GameObject.Find("jump_gate_large_12");
            // The gate's position, yaw 240° and scale 1.5 come from its record in the sector's
            // object data.
            Assert.Equal((new Vector3(1800f, 0f, 900f), 240f, Vector3.one * 1.5f), (gate.transform.position, gate.transform.eulerAngles.y, gate.transform.localScale));
            var data = gate.GetComponent<SectorObject>();
            Assert.Equal((12, "jump_gate", "jump_gate_large", "Sprungtor Void Nexus", "void-nexus"),
                         (data.DbId, data.ObjectType, data.ObjectKey, data.DisplayName, data.TargetSectorKey));
            var field = GameObject.Find("asteroid_field_ferro_13").GetComponent<ServerConfigured>();
            // WasActive false shows that the field received its metadata before it was activated.
            Assert.Equal((false, "ferro"), (field.WasActive, JObject.Parse(field.Metadata)["resource_type"].ToString()));   // before activation
            var belt = GameObject.Find("asteroid_field_203");                                       // a world spawn
            // A world spawn is named by type and id, and its metadata carries a count of 15.
            Assert.Equal((new Vector3(-1200f, 50f, 600f), 15), (belt.transform.position, (int)JObject.Parse(belt.GetComponent<ServerConfigured>().Metadata)["count"]));
            Assert.Null(GameObject.Find("npc_201"));                                                // NPCs belong to the server
        }

        [Fact]
        public void SectorLoad_BackendDown_BuildsTheSectorFromItsTemplate()
        {
            Make<GameStateManager>();
            Make<GameSession>().CurrentSectorKey = "alpha-prime";
            // With the auth URL pointing at Down, the loader cannot reach the backend and must use
            // the template whose sectorKey matches the session.
            PlayerPrefs.SetString("sc_auth_url", Down);
            var template = ScriptableObject.CreateInstance<SectorTemplate>();
            template.sectorKey = "alpha-prime";
            template.overrideEnvironment = true;
            template.skyboxMaterial = new Material(Shader.Find("Skybox/6 Sided"));
            template.ambientColor = new Color(0.2f, 0.1f, 0.3f);
            template.spawnObjects.Add(new SectorTemplate.SpawnEntry
                { prefab = EngineLoop.CreatePrefab("Station"), objectKey = "station_terran", objectType = "station", position = new Vector3(100f, 0f, 50f), rotationY = 90f, scale = 2f });
            SceneObject<SectorLoader>("SectorLoader", l => l.sectorTemplates.Add(template));

            Gsm.TransitionTo(State.LoadingSector, "test");
            Assert.True(UntilPlaying());
            // A template spawn is named as object type, underscore, object key, so station and
            // station_terran give station_station_terran.
            var station = GameObject.Find("station_station_terran");
            Assert.Equal((new Vector3(100f, 0f, 50f), 90f, Vector3.one * 2f), (station.transform.position, station.transform.eulerAngles.y, station.transform.localScale));
            // overrideEnvironment makes the load apply the template's skybox and ambient colour to
            // RenderSettings.
            Assert.Equal((template.skyboxMaterial, template.ambientColor), (RenderSettings.skybox, RenderSettings.ambientLight));
        }

        [Fact]
        public void SectorLoad_HybridCustomScene_IsRoutedThere_AndTakesOnlyDynamicObjectsAndWaypointsFromTheBackend()
        {
            MenuScenes();
            Login("void-nexus");
            var template = ScriptableObject.CreateInstance<SectorTemplate>();
            template.sectorKey = "void-nexus";
            template.hasCustomScene = template.hybridBackendSpawn = true;
            template.customSceneName = "VoidNexus";
            var db = Database(("asteroid_field", FieldPrefab()), ("waypoint", EngineLoop.CreatePrefab("Waypoint")),
                              ("station", EngineLoop.CreatePrefab("Station")), ("jump_gate", EngineLoop.CreatePrefab("Gate")));
            // The handler adds a SectorLoader whenever the Game scene loads. It is removed in the
            // finally block, so the loaders from this test do not appear in later scene loads.
            void GameScene(Scene scene, LoadSceneMode mode)       // what the Game scene holds
            {
                if (scene.name == SceneLoader.Game)
                    SceneObject<SectorLoader>("SectorLoader", l => { l.prefabDatabase = db; l.sectorTemplates.Add(template); });
            }
            SceneManager.sceneLoaded += GameScene;
            try
            {
                // The state moves to LoadingSector before the scene change, so the loader created
                // with the Game scene finds a sector load in progress.
                Gsm.TransitionTo(State.LoadingSector, "play");
                SceneLoader.LoadSector("void-nexus");
                Assert.True(UntilPlaying());
            }
            finally { SceneManager.sceneLoaded -= GameScene; }
            // For the hybrid template, the Game scene loads first and the custom VoidNexus scene
            // is then added.
            Assert.True(Loaded(SceneLoader.Game) && Loaded("VoidNexus"));
            Assert.NotNull(GameObject.Find("asteroid_field_void_23"));
            Assert.Null(GameObject.Find("station_void_21") ?? GameObject.Find("jump_gate_large_22"));   // the scene holds them
            // Waypoints also come from the backend, placed at the position given for waypoint_301.
            Assert.Equal(new Vector3(-1500f, 0f, -800f), GameObject.Find("waypoint_301").transform.position);

            // Loading the same sector again goes straight to VoidNexus without the Game scene.
            SceneLoader.LoadSector("void-nexus");
            Assert.True(SceneLoadDone("VoidNexus") && !Loaded(SceneLoader.Game));
        }

        [Fact]
        public void SectorLoad_CustomSceneFromAnotherScene_LoadsItBesideThePersistentUI_ThenStepsToPlaying()
        {
            SceneManager.LoadScene("PersistentUI");
            // This starts in the Game scene beside PersistentUI, as after an earlier sector. The
            // custom tutorial scene must then load next to PersistentUI.
            SceneManager.LoadScene(SceneLoader.Game, LoadSceneMode.Additive);
            EngineLoop.Step();
            SceneManager.SetActiveScene(SceneManager.GetSceneByName(SceneLoader.Game));
            Make<GameStateManager>();
            Make<GameSession>().CurrentSectorKey = "tutorial";
            var template = ScriptableObject.CreateInstance<SectorTemplate>();
            (template.sectorKey, template.hasCustomScene, template.customSceneName) = ("tutorial", true, SceneLoader.Tutorial);
            SceneObject<SectorLoader>("SectorLoader", l => l.sectorTemplates.Add(template));

            Gsm.TransitionTo(State.LoadingSector, "test");
            // A frame-based wait suffices, because the template supplies everything and no login
            // is made.
            Assert.True(Until(() => Gsm.CurrentState == State.Playing));
            Assert.True(Loaded(SceneLoader.Tutorial) && Loaded("PersistentUI"));
        }

        // ── 6.7 Atmosphere ───────────────────────────────────────────────────
        private static (AtmosphereController, ParticleSystem, Light, MeshRenderer, Camera) Atmosphere(Material skybox = null)
        {
            var cam = Make<Camera>("Main Camera");
            cam.tag = "MainCamera";
            ParticleSystem dust = null;
            Light sun = null;
            MeshRenderer disc = null;
            // The children are built inside the setup action, so they already exist when the
            // controller looks for them under its own object.
            var atmosphere = SceneObject<AtmosphereController>("_SceneAtmosphere", a =>
            {
                dust = new GameObject("Space Dust").AddComponent<ParticleSystem>();
                sun = new GameObject("Sun").AddComponent<Light>();
                disc = new GameObject("Space Sun Disc").AddComponent<MeshRenderer>();
                foreach (var c in new Component[] { dust, sun, disc }) c.transform.SetParent(a.transform);
                // A fixed sun rotation gives a known forward vector for checking where the sun
                // disc is placed.
                sun.transform.rotation = Quaternion.Euler(30f, 60f, 0f);
                disc.material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                // The disc's emission starts black, so a non-black value later proves the
                // controller set it.
                disc.material.SetColor("_EmissionColor", Color.black);
                // The single skybox entry is named Space_Void_Purple. Its material can be null
                // when a test passes none.
                Set(a, "skyboxMaterials", new[] { new AtmosphereController.SkyboxEntry { name = "Space_Void_Purple", material = skybox } });
            });
            return (atmosphere, dust, sun, disc, cam);
        }

        /// <summary>
        /// Converts 0–255 channel values into Unity's 0–1 colour range.
        /// </summary>
        private static Color Rgb(int r, int g, int b) => new Color(r / 255f, g / 255f, b / 255f);

        [Fact]
        public void Atmosphere_AppliesTheSectorsEnvironment_ToDustSunAmbientAndSkybox()
        {
            Login();
            var skybox = new Material(Shader.Find("Skybox/6 Sided"));
            var (atmosphere, dust, sun, disc, cam) = Atmosphere(skybox);
            // The dust particles are moved under the main camera, so they travel with the view.
            Assert.Same(cam.transform, dust.transform.parent);

            atmosphere.Apply("void-nexus");
            // The skybox is set only after the sector's environment arrives, so it serves as the
            // signal that everything has been applied.
            Assert.True(EngineLoop.RunUntil(() => RenderSettings.skybox == skybox, 60f));
            Assert.Equal((Rgb(0xC0, 0x80, 0xFF), 600f, true), (dust.main.startColor.color, dust.emission.rateOverTime.constant, dust.isPlaying));
            Assert.Equal((Rgb(0xB4, 0x8C, 0xFF), 0.8f), (sun.color, sun.intensity));
            // The disc sits 5000 units against the sun's forward direction. Its emission is the
            // sun colour times 3, and the far clip plane is pushed to 50000.
            Assert.Equal(-sun.transform.forward * 5000f, disc.transform.position);
            Assert.Equal(new Color(sun.color.r * 3f, sun.color.g * 3f, sun.color.b * 3f), disc.material.GetColor("_EmissionColor"));
            Assert.Equal((AmbientMode.Flat, Rgb(0x2A, 0x16, 0x38), false, 50000f),
                         (RenderSettings.ambientMode, RenderSettings.ambientLight, RenderSettings.fog, cam.farClipPlane));
        }

        [Fact]
        public void Atmosphere_BackendDown_AppliesTheDefaults()
        {
            PlayerPrefs.SetString("sc_auth_url", Down);
            var (atmosphere, dust, sun, _, cam) = Atmosphere();
            atmosphere.Apply("alpha-prime");
            // With the backend down, the far clip plane reaching 50000 marks the moment the
            // defaults have been applied.
            Assert.True(EngineLoop.RunUntil(() => cam.farClipPlane == 50000f, 60f));
            Assert.Equal((100f, 0.5f, new Color(0.1f, 0.1f, 0.18f)), (dust.emission.rateOverTime.constant, sun.intensity, RenderSettings.ambientLight));
        }

        // ── 6.8 Sector environment fade ──────────────────────────────────────
        [Fact]
        public void SectorEnvironment_FadesToTheSpawnSectorsAmbientAndFog()
        {
            // The environment reads SpawnSectorId from the session, not CurrentSectorKey.
            Login().SpawnSectorId = "corsair-haven";
            var fallbackSky = new Material(Shader.Find("Skybox/6 Sided"));
            var start = RenderSettings.ambientLight;
            var cam = SceneObject<Camera>("Main Camera", c => { c.tag = "MainCamera"; c.clearFlags = CameraClearFlags.SolidColor; });
            Set(cam.gameObject.AddComponent<SectorEnvironment>(), "defaultSkybox", fallbackSky);

            // The wait ends at the first change of ambient light, which is before the fade is
            // complete.
            Assert.True(EngineLoop.RunUntil(() => RenderSettings.ambientLight != start, 60f));
            Assert.NotEqual(Rgb(0x3A, 0x20, 0x18), RenderSettings.ambientLight);       // fading
            EngineLoop.Run(1.6f);                                                      // fadeDuration 1.5 s
            // Once the fade finishes, ambient light, fog colour and fog density 0.0009 match
            // corsair-haven's values.
            Assert.Equal((Rgb(0x3A, 0x20, 0x18), Rgb(0x2A, 0x12, 0x0A), 0.0009f), (RenderSettings.ambientLight, RenderSettings.fogColor, RenderSettings.fogDensity));
            // No sector skybox can be loaded, so the default skybox is used. The camera switches
            // from solid colour to skybox clearing.
            Assert.Equal((fallbackSky, CameraClearFlags.Skybox), (RenderSettings.skybox, cam.clearFlags));   // no Resources/Skyboxes shipped
        }

        [Fact]
        public void SectorEnvironment_BackendDown_AppliesTheDefaultsAtOnce()
        {
            Make<GameSession>().SpawnSectorId = "corsair-haven";
            PlayerPrefs.SetString("sc_auth_url", Down);
            var cam = Make<Camera>("Main Camera");
            cam.tag = "MainCamera";
            cam.gameObject.AddComponent<SectorEnvironment>();
            // With the backend down, the defaults are applied without a fade: ambient (0.05, 0.05,
            // 0.1) with fog off.
            Assert.True(EngineLoop.RunUntil(() => cam.farClipPlane == 50000f, 60f));
            Assert.Equal((new Color(0.05f, 0.05f, 0.1f), false), (RenderSettings.ambientLight, RenderSettings.fog));
        }

        // ── 6.10 Zone connection and position streaming ──────────────────────
        /// <summary>The sector scene's network object and loader; the sector entered as the game enters it.</summary>
        private static ZoneClient EnterSector()
        {
            // The setup action is empty. The ZoneClient is read from the same object as the
            // network controller.
            var zone = SceneObject<SectorNetworkController>("Network", _ => { }).GetComponent<ZoneClient>();
            Make<WorldEntityManager>();
            SceneObject<SectorLoader>("SectorLoader", l => l.serverSyncTimeout = 60f);   // frames outrun the server's real time
            Gsm.TransitionTo(State.LoadingSector, "test");
            // The zone client is returned only after the sector reaches Playing, so the connection
            // flags can be checked at once.
            Assert.True(UntilPlaying());
            return zone;
        }

        [Fact]
        public void SectorNetwork_JoinsTheAssignedZone_StreamsThePosition_AndSwitchesSectorOnTheSameConnection()
        {
            var session = Login();
            var ship = Ship(new Vector3(10f, 0f, 20f), 90f);
            var zone = EnterSector();
            Assert.True(zone.IsConnected && zone.IsWorldSynced);
            Assert.Equal("zone-1", zone.ConnectedZoneId);
            // Position is compared on x and z only, as the server reports them for players in
            // alpha-prime.
            bool At(float x, float z) => _server.GetPlayers("alpha-prime").Any(p => p.X == x && p.Z == z);
            Assert.True(UntilInRealTime(() => At(10f, 20f)));
            // Moving the ship must reach the server without further calls, which shows that the
            // position keeps streaming.
            ship.transform.position = new Vector3(50f, 0f, 60f);
            Assert.True(UntilInRealTime(() => At(50f, 60f)));

            uint id = _server.GetPlayers().Single().Id;
            uint crate = _server.AddEntity("alpha-prime", "crate");
            // The crate added on the server must appear locally as a ghost with the same entity
            // id.
            Assert.True(UntilInRealTime(() => All<WorldEntityGhost>().Any(g => g.EntityId == crate)));
            _server.WorldStatePaused = true;
            EngineLoop.RunUntil(() => false, 3f);    // a world state already on its way arrives before the jump
            session.CurrentSectorKey = "void-nexus";
            // Changing the session's sector and re-entering LoadingSector is the jump to
            // void-nexus.
            Gsm.TransitionTo(State.LoadingSector, "jump");
            EngineLoop.Step();
            // One frame after the jump, every ghost from alpha-prime has been removed.
            Assert.Empty(All<WorldEntityGhost>());   // ghosts of the old sector gone
            Assert.True(UntilPlaying());
            // The player id taken before the jump shows up in void-nexus. The same server-side
            // player therefore moved over on its existing connection.
            Assert.True(UntilInRealTime(() => _server.GetPlayers("void-nexus").Any(p => p.Id == id)));
        }

        [Fact]
        public void SectorNetwork_MasterDown_ConnectsToTheFallbackZoneHost()
        {
            Login();
            // With the master assignment unreachable, the client must fall back to a fixed zone
            // host. It still joins, as exactly one player in alpha-prime.
            PlayerPrefs.SetString("sc_master_url", Down);
            var zone = EnterSector();
            Assert.True(zone.IsConnected);
            Assert.Contains(Log, l => l.StartsWith("Warning: [FALLBACK] SectorNetwork: Master-Assignment nicht erreichbar"));
            Assert.Single(_server.GetPlayers("alpha-prime"));
        }

        // ── 6.11 Mission objectives ──────────────────────────────────────────
        [Fact]
        public void MissionTracker_AdvancesKeyObjectivesWhilePlaying_AndWaypointsWithinTheirRadius()
        {
            // tutorialDone false leaves the tutorial mission to be assigned, and the wait below
            // expects exactly one active mission.
            Login("tutorial", tutorialDone: false);
            var ship = new GameObject("PlayerShip") { tag = "Player" };
            new GameObject("waypoint_101").transform.position = new Vector3(0f, 0f, 300f);   // as the sector loader names world spawns
            var missions = Make<MissionManager>();
            Make<MissionObjectiveTracker>();
            Assert.True(EngineLoop.RunUntil(() => missions.GetActiveMissions().Count == 1, 60f));
            var objectives = missions.GetActiveMissions()[0].objectives;

            // W is pressed while the state is still loading, so the first objective must stay open
            // until Playing.
            Keyboard.current.wKey.Press();
            EngineLoop.Step();
            Assert.False(objectives[0].completed);                   // not while loading
            Gsm.TransitionTo(State.Playing, "test");
            EngineLoop.Step();
            // W is still held during the first Playing frame, which completes objective 0.
            // Pressing D then completes objective 1 and leaves objective 2 open.
            Keyboard.current.wKey.Release();
            Keyboard.current.dKey.Press();
            EngineLoop.Step();
            Assert.Equal(new[] { true, true, false }, objectives.Take(3).Select(o => o.completed));

            ship.transform.position = new Vector3(0f, 0f, 240f);     // 60 m off, radius 50
            EngineLoop.Step();
            Assert.False(objectives[3].completed);
            // At (0, 10, 260), the distance to the waypoint at z = 300 is √(10² + 40²) ≈ 41.2,
            // inside the 50 m radius. Only that objective completes, with progress 1.
            ship.transform.position = new Vector3(0f, 10f, 260f);
            EngineLoop.Step();
            Assert.Equal((true, 1, false), (objectives[3].completed, objectives[3].progress, objectives[4].completed));
        }

        // ── 6.21 Auto-save ───────────────────────────────────────────────────
        [Fact]
        public void AutoSave_Every30Seconds_AndOnQuit_SendsTheShipsPositionToTheBackend()
        {
            var session = Login();
            Gsm.TransitionTo(State.Playing, "test");
            var ship = Ship(new Vector3(120f, 5f, -40f), 90f);
            Make<StatTracker>();
            // Twenty-nine simulated seconds pass without an auto-save, so the first one is due at
            // the 30 s mark.
            EngineLoop.Run(29f);
            Assert.DoesNotContain("[StatTracker] Auto-Save OK.", Log);
            Assert.True(UntilInRealTime(() => Log.Contains("[StatTracker] Auto-Save OK.")));
            var saved = Saved(session.Token);
            // The saved record holds the ship's position and yaw as the PlayerSpawner found them.
            Assert.Equal((120f, 5f, -40f, 90f), ((float)saved["posX"], (float)saved["posY"], (float)saved["posZ"], (float)saved["rotY"]));

            ship.transform.position = new Vector3(300f, 0f, 0f);
            Application.Quit();                                   // the menu's Quit, the exit popup's confirm
            // Quitting must save the moved ship at once. The wait expects posX 300 before another
            // interval could pass.
            Assert.True(Until(() => (float)Saved(session.Token)["posX"] == 300f));    // before the next auto-save
        }

        [Fact]
        public void SceneChangeSave_KeepsTheDockedPosition_AndIsSkippedOutsideInFlightToDocked()
        {
            var session = Login();
            Ship(new Vector3(120f, 5f, -40f));
            Make<StatTracker>();
            // While docked, the saved position comes from session.LastPosition (7, 0, 7), not from
            // the ship at (120, 5, −40).
            session.LastPosition = new Vector3(7f, 0f, 7f);
            session.IsDocked = true;
            Gsm.TransitionTo(State.Docked, "test");
            SceneLoader.Load(SceneLoader.Hangar);
            Assert.True(SceneLoadDone(SceneLoader.Hangar));
            Assert.Contains("[StatTracker] Position gespeichert.", Log);
            Assert.Equal((7f, 7f), ((float)Saved(session.Token)["posX"], (float)Saved(session.Token)["posZ"]));

            session.LastPosition = new Vector3(300f, 0f, 300f);
            // In LoadingSector the scene-change save is skipped, so the stored posX stays at the
            // docked 7 instead of becoming 300.
            Gsm.TransitionTo(State.LoadingSector, "undock");
            SceneLoader.Load(SceneLoader.Game);
            Assert.True(SceneLoadDone(SceneLoader.Game));
            Assert.Contains("[StatTracker] Save übersprungen — nicht im Spiel-State (State-Machine).", Log);
            Assert.Equal(7f, (float)Saved(session.Token)["posX"]);
        }

        // ── 6.23 Enemy groups ────────────────────────────────────────────────
        private static EnemySpawner Spawner(GameObject pirate) => SceneObject<EnemySpawner>("EnemySpawner", s =>
        {
            var generic = EngineLoop.CreatePrefab("Enemy_Generic");
            generic.AddComponent<Health>();
            s.defaultEnemyPrefab = generic;
            s.enemyPrefabOverrides = new[] { new EnemySpawner.PrefabMapping { prefabName = "Enemy_Pirate", prefab = pirate } };
        });

        private static GameObject PiratePrefab()
        {
            var pirate = EngineLoop.CreatePrefab("Enemy_Pirate");
            var hull = new GameObject("Hull");
            hull.transform.SetParent(pirate.transform);
            hull.AddComponent<Health>();
            return pirate;
        }

        /// <summary>
        /// Spawned enemies are told apart by the name prefix of their group.
        /// </summary>
        private static EnemyAI[] Enemies(string label) =>
            All<EnemyAI>().Where(e => e.name.StartsWith(label)).ToArray();

        [Fact]
        public void EnemySpawner_SpawnsTheSectorsNpcGroups_WithAiConfigLayerMarkerAndHealth()
        {
            Login();
            Spawner(PiratePrefab());
            // The sector's groups are expected to produce 5 enemies in total: 3 pirates and 2
            // drones.
            Assert.True(EngineLoop.RunUntil(() => All<EnemyAI>().Length == 5, 60f));
            var pirates = Enemies("Piratenjäger_");
            Assert.Equal(3, pirates.Length);
            foreach (var p in pirates)
            {
                Assert.Equal((LayerMask.NameToLayer("Enemy"), RadarBlipType.Enemy, 500f), (p.gameObject.layer, p.GetComponent<RadarBlipMarker>().blipType, p.GetComponentInChildren<Health>().MaxHealth));
                Assert.Equal((AIPersonality.Aggressive, MovementStyle.Strafe, 350f, true), (p.config.personality, p.config.movementStyle, p.config.detectionRange, p.config.callsForHelp));
                // Each pirate stays within 250 units horizontally and 20 units vertically of its
                // group centre at (−1100, 40, 700).
                var offset = p.transform.position - new Vector3(-1100f, 40f, 700f);
                Assert.True(new Vector3(offset.x, 0f, offset.z).magnitude <= 250f && Mathf.Abs(offset.y) <= 20f);
            }
            var drones = Enemies("Späherdrohne_");
            Assert.Equal(2, drones.Length);
            // Drones use the generic prefab, so their Health sits on the root with a maximum of
            // 300.
            Assert.All(drones, d => Assert.Equal((300f, AIPersonality.Patrol), (d.GetComponent<Health>().MaxHealth, d.config.personality)));
        }

        [Fact]
        public void EnemySpawner_RespawnsADeadEnemyAfterRespawnSec()
        {
            Login();
            Spawner(PiratePrefab());
            Assert.True(EngineLoop.RunUntil(() => Enemies("Piratenjäger_").Length == 3, 60f));
            // Damage of 1e6 is far above the 500 maximum health, so the pirate dies in a single
            // hit.
            Enemies("Piratenjäger_")[0].GetComponentInChildren<Health>().TakeDamage(1e6f);
            EngineLoop.Step();
            // Enemies are counted by config display name, which a respawned pirate shares with the
            // one it replaces.
            int Alive() => All<EnemyAI>().Count(e => e.config.displayName == "pirate_fighter");
            Assert.Equal(2, Alive());
            // After one frame plus 89 s, the time since death is still under 90 s. Two more
            // seconds cross it, and the third pirate returns.
            EngineLoop.Run(89f);                                      // respawnSec 90
            Assert.Equal(2, Alive());
            EngineLoop.Run(2f);
            Assert.Equal(3, Alive());
        }

        [Fact]
        public void EnemySpawner_SpawnsNothingInAServerManagedSector()
        {
            Login();
            // The sector is marked server-managed before entering, so the spawner created
            // afterwards must create no enemies.
            _server.SetServerManaged("alpha-prime");
            EnterSector();
            Spawner(PiratePrefab());
            EngineLoop.Run(2f);
            Assert.Empty(All<EnemyAI>());
            Assert.Contains(Log, l => l.StartsWith("[EnemySpawner] Sektor 'alpha-prime' ist server-verwaltet"));
        }

        // ── 6.22 Play statistics ─────────────────────────────────────────────
        [Fact]
        public void StatTracker_CountsPlaytimeKillsDeaths_AndBooksCredits()
        {
            var session = Make<GameSession>();
            session.SetCredits(100);
            var tracker = Make<StatTracker>();
            EngineLoop.Run(2f);
            // Two simulated seconds give a playtime within ±0.05 s of 2.
            Assert.InRange(tracker.PlaytimeSeconds, 1.95f, 2.05f);

            tracker.OnKill(isPvP: true);
            tracker.OnKill();
            tracker.OnDeath();
            tracker.OnCreditsChanged(250);
            tracker.OnCreditsChanged(-50);
            // A PvP kill counts in both totals, giving 2 kills and 1 PvP kill. Credits book as 100
            // + 250 − 50 = 300.
            Assert.Equal((2, 1, 1, 300L), (tracker.KillsTotal, tracker.KillsPvP, tracker.DeathsTotal, session.Credits));
        }
    }
}

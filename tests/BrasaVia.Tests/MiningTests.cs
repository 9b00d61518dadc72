/*
 * xUnit tests that drive the game's mining code through a simulated engine loop and assert on the
 * scene it leaves. The covered code includes asteroids that spin, break and drop resources, fading
 * debris, the asteroid scanner, several kinds of asteroid field, the resource pickups a ship flies
 * into, the resource data asset and the DropManager. Static helpers at the top build prefabs, the
 * scene DropManager, a player ship and a reader for the HUD toasts. Each test then advances
 * EngineLoop by steps or by simulated seconds. It checks objects, transforms, materials, fuel,
 * session counts and the captured Log lines.
 */
#pragma warning disable CS0618   // AsteroidFieldSpawner is [Obsolete] in the game and still placed by the sector load
using System;
using System.Collections.Generic;
using System.Linq;
using BrasaVia.Core;
using BrasaVia.Mining;
using BrasaVia.UI;
using BrasaVia.Tutorial;
using BrasaVia.Weapons;
using SpaceCluster.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;
using State = BrasaVia.Core.GameStateManager.GameState;
using Type = BrasaVia.Mining.AsteroidResourceType;

namespace BrasaVia.Tests
{
    /// <summary>Mining (jobs 11.1-11.12): asteroids shot and broken, their drops, the scanner, the asteroid fields
    /// (scene, server-configured, sector, tutorial) and the pickups the player's ship flies into.</summary>
    public class MiningTests : EngineTest
    {
        // ── The host's part: prefabs, the ship ───────────────────────────────

        /// <summary>An asteroid prefab as a field expects it: layer Asteroid, collider, renderer, Health, Asteroid, AsteroidContent.</summary>
        private static GameObject AsteroidPrefab(string name = "Asteroid")
        {
            // The layer and the SphereCollider radius of 5 matter to several tests: the laser in
            // 11.1 is masked to the Asteroid layer, and the crystal drift test relies on this
            // radius.
            var prefab = EngineLoop.CreatePrefab(name);
            prefab.layer = LayerMask.NameToLayer("Asteroid");
            prefab.AddComponent<SphereCollider>().radius = 5f;
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<AsteroidContent>();
            prefab.AddComponent<Asteroid>();
            return prefab;
        }

        private static GameObject Spawn(GameObject prefab, Vector3 at) => Object.Instantiate(prefab, at, Quaternion.identity);

        /// <summary>A drop prefab: a small collider, a renderer, a Rigidbody for the launch, and its pickup script.</summary>
        private static GameObject DropPrefab<T>(string name) where T : Component
        {
            var prefab = EngineLoop.CreatePrefab(name);
            prefab.AddComponent<SphereCollider>().radius = 1f;
            prefab.AddComponent<MeshRenderer>();
            // Gravity is off so that a drop's velocity comes only from its launch or from a test
            // that sets it, which keeps the expected speeds exact.
            prefab.AddComponent<Rigidbody>().useGravity = false;
            prefab.AddComponent<T>();
            return prefab;
        }

        /// <summary>The scene's DropManager with its fallback table (the project ships no Resources/Drops).</summary>
        private static DropManager Drops(params (Type type, GameObject prefab)[] table) =>
            SceneObject<DropManager>("DropManager", d => d.dropPrefabs = table.Select(t => new DropEntry { resourceType = t.type, prefab = t.prefab }).ToArray());

        /// <summary>
        /// This goes through DropManager.Instance, so a test must call Drops first to create the
        /// manager before it spawns any drop.
        /// </summary>
        private static GameObject Drop(Type type, float amount, Vector3 at) => DropManager.Instance.SpawnDrop(type, amount, at);

        /// <summary>The player's ship in flight: tag and layer Player, Rigidbody and collider, a tank at 250 of 1000.</summary>
        private static GameObject Ship(Vector3 at, Vector3 velocity, bool tank = true)
        {
            // The Player tag and layer are set at construction, before any collider exists, so the
            // pickups see a ship that is already tagged.
            var ship = new GameObject("PlayerShip") { tag = "Player", layer = LayerMask.NameToLayer("Player") };
            ship.transform.position = at;
            var rb = ship.AddComponent<Rigidbody>();
            rb.useGravity = false;
            // A velocity of 20 along z from z = -5 carries the ship through drops placed at z 10,
            // 20 and 30 in about 1.75 s, within the 2.5 s the pickup tests run.
            rb.linearVelocity = velocity;
            ship.AddComponent<SphereCollider>().radius = 2f;
            // Starting at 250 gives the fuel sums the tests expect: 250 + 40 = 290 for a Tylium
            // drop, and 250 + 100 + 100 = 450 for the older fuel and Tylium pickups. Passing tank
            // false leaves the ship with no FuelSystem.
            if (tank) ship.AddComponent<FuelSystem>().SetFuel(250f, 1000f);
            return ship;
        }

        /// <summary>The PersistentUI with its toast panel, as the scene holds it; gives the toasts on screen.</summary>
        private static Func<string[]> Hud()
        {
            // The container is captured by the closure so the returned reader can list whatever
            // toasts exist at the time it is called, not just at setup.
            Transform list = null;
            SceneObject<PersistentUIManager>("PersistentUI", ui =>
            {
                var toastPrefab = EngineLoop.CreatePrefab("Toast");
                toastPrefab.AddComponent<TextMeshProUGUI>();
                list = new GameObject("Toasts").transform;
                list.SetParent(ui.transform);
                var toasts = ui.gameObject.AddComponent<NotificationToast>();
                toasts.toastPrefab = toastPrefab;
                toasts.toastContainer = list;
                ui.notificationToast = toasts;
            });
            // One step lets the PersistentUI and its NotificationToast run their startup before
            // any test code produces a toast.
            EngineLoop.Step();
            // Only active children count, so hidden or recycled toasts drop out, and the texts
            // come back in the container's child order; the last one is the newest.
            return () => list.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => t.GetComponent<TextMeshProUGUI>().text).ToArray();
        }

        private static void Press(UnityEngine.InputSystem.Controls.KeyControl key)
        {
            // Releasing first makes each call a fresh press even when the same key was pressed by
            // the previous call, so repeated Tab or F presses each register.
            key.Release();
            key.Press();
            // A single step lets the scripts that read the keyboard see this frame's press.
            EngineLoop.Step();
        }

        /// <summary>
        /// 1000 damage is used as an amount that kills the asteroids built here in one hit, so a
        /// test can empty a field without shooting.
        /// </summary>
        private static void Kill(GameObject asteroid) => asteroid.GetComponent<Health>().TakeDamage(1000f);

        /// <summary>Offset from the centre with the flattened axis stretched back: inside the sphere when ≤ radius.</summary>
        private static float FlatDistance(Vector3 p, Vector3 centre, float yFactor)
        {
            // The flattened axis is scaled back before taking the length. For example, with
            // yFactor 0.2 a point 10 above the centre counts as 10 / 0.2 = 50 away, so a field
            // squashed to a fifth of its height is checked against its full radius.
            var d = p - centre;
            return new Vector3(d.x, d.y / yFactor, d.z).magnitude;
        }

        // ── 11.1 Destroy an asteroid and drop its resource ───────────────────
        [Fact]
        public void Asteroid_SpinsAndShotDead_DropsItsResourceWithALaunch_ExplodesAndBreaksIntoDebris()
        {
            // Only a Tylium entry is given, and that is the type the asteroid is filled with
            // below.
            Drops((Type.Tylium, DropPrefab<ResourcePickup>("TyliumDrop")));
            var prefab = AsteroidPrefab();
            Set(prefab.AddComponent<Fracture>(), "fracturedPrefab", EngineLoop.CreatePrefab("AsteroidFractured"));
            Set(prefab.GetComponent<Asteroid>(), "destructionFXPrefab", EngineLoop.CreatePrefab("AsteroidExplosion"));
            var field = new GameObject("Field").transform;
            // The parent field is scaled by 2 and the asteroid by 1.5, so the asteroid's world
            // scale is 3. The debris scale asserted below matches that world scale, and the
            // explosion's expected 6 is twice it.
            field.localScale = Vector3.one * 2f;
            var asteroid = Object.Instantiate(prefab, new Vector3(0f, 0f, 100f), Quaternion.identity, field);
            asteroid.transform.localScale = Vector3.one * 1.5f;
            asteroid.GetComponent<AsteroidContent>().Initialize(Type.Tylium, 40f);
            // Half a second of running is enough for the spin to move the rotation away from
            // identity.
            EngineLoop.Run(0.5f);
            Assert.NotEqual(Quaternion.identity, asteroid.transform.rotation);

            var laser = EngineLoop.CreatePrefab("Laser");
            laser.AddComponent<Projectile>();
            // The laser fires from the origin along +z at an asteroid 100 away. It is masked to
            // the Asteroid layer, so only the asteroid can stop it.
            Spawn(laser, Vector3.zero).GetComponent<Projectile>().Initialize(100f, 400f, LayerMask.GetMask("Asteroid"), Vector3.forward);
            Assert.True(EngineLoop.RunUntil(() => asteroid == null, 1f));

            var drop = Assert.Single(All<ResourcePickup>());
            // The drop carries the asteroid's own type and its amount of 40, set by Initialize
            // above.
            Assert.Equal((Type.Tylium, 40f), (drop.resourceType, drop.amount));
            EngineLoop.Run(0.1f);
            // The drop is read after 0.1 s so its Rigidbody has taken the launch; the expected
            // speed is 3.
            Assert.Equal(3f, drop.GetComponent<Rigidbody>().linearVelocity.magnitude, 3);   // launchForce
            var debris = Assert.Single(All<FractureDebris>());
            Assert.Equal((new Vector3(0f, 0f, 100f), Vector3.one * 3f), (debris.transform.position, debris.transform.localScale));
            var fx = GameObject.Find("AsteroidExplosion(Clone)");
            Assert.Equal(Vector3.one * 6f, fx.transform.localScale);
            EngineLoop.Run(5f);
            // Five more seconds must remove the explosion effect.
            Assert.True(fx == null);
        }

        // ── 11.2 Fracture debris fades ───────────────────────────────────────
        [Fact]
        public void FractureDebris_TurnsTransparentAndFadesFromLifetimeLessFadeOut_AndIsGoneAfterItsLifetime()
        {
            var prefab = EngineLoop.CreatePrefab("AsteroidFractured");
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<FractureDebris>();
            // The material is fetched once so the same instance can be read as the debris fades.
            var debris = Spawn(prefab, Vector3.zero);
            var piece = debris.GetComponent<MeshRenderer>().material;

            // At 6.4 s the piece must still be fully opaque and on render queue 2000, so the fade
            // has not begun.
            EngineLoop.Run(6.4f);
            Assert.Equal((1f, 2000), (piece.color.a, piece.renderQueue));
            // At 7.25 s and 0.75 s into the fade, the fade started at 6.5 s and ends at 8 s. The
            // material must by now have switched to the mode, queue and keyword listed in the
            // assertion.
            EngineLoop.Run(0.85f);                                   // 0.75 s into the 1.5 s fade
            Assert.Equal((2f, 3000, true), (piece.GetFloat("_Mode"), piece.renderQueue, piece.IsKeywordEnabled("_ALPHABLEND_ON")));
            // Halfway through the fade, alpha should be near 0.5, so a band of 0.4 to 0.6 allows
            // for the frame step.
            Assert.InRange(piece.color.a, 0.4f, 0.6f);
            // Running to 8.05 s passes the end of the fade, by which time the debris object must
            // be destroyed.
            EngineLoop.Run(0.8f);
            Assert.True(debris == null);
        }

        // ── 11.3 Scan the targeted asteroid ──────────────────────────────────
        [Fact]
        public void Scanner_TabMarksTheNearestAsteroid_KeyFScansItWithin80m_TintsIt_ShowsTheResult_ThenCoolsDown()
        {
            var toasts = Hud();                                      // the PersistentUI brings the TargetingSystem
            // Each rock gets 60 units, so the Titanium scan below is expected to report 60.
            GameObject Rock(Type type, float z)
            {
                var rock = Spawn(AsteroidPrefab(), new Vector3(0f, 0f, z));
                rock.GetComponent<AsteroidContent>().Initialize(type, 60f);
                return rock;
            }
            // Three rocks sit ahead of the origin at 40, 50 and 200 m, so Tab picks them nearest
            // first. Only the Titanium rock's material is kept so its tint can be checked.
            var titan = Rock(Type.Titanium, 50f).GetComponent<MeshRenderer>().material;
            var empty = Rock(Type.Empty, 40f);
            Rock(Type.Tylium, 200f);
            TextMeshProUGUI result = null;
            // The scanner sits on an object named and tagged as the player's ship, and its result
            // text is created here so the test can read it.
            SceneObject<AsteroidScanner>("PlayerShip", s => { s.tag = "Player"; s.scanResultText = result = new GameObject("ScanResult").AddComponent<TextMeshProUGUI>(); });
            EngineLoop.Step();
            // After one step no target is set, which shows that asteroids are not picked up
            // automatically.
            Assert.Null(TargetingSystem.Instance.CurrentTarget);     // auto-targeting keeps to ships

            Press(Keyboard.current.tabKey);                          // the nearest: 40 m, empty
            Press(Keyboard.current.fKey);
            // Scanning the empty rock gives the red "Leer" text, and a toast names the rock by its
            // object name.
            Assert.Equal(("<color=#FF4444>Leer</color>", "Scan: " + empty.name + " — Leer"), (result.text, toasts().Last()));

            Press(Keyboard.current.tabKey);                          // 50 m, titanium
            Press(Keyboard.current.fKey);
            // A second scan right after the first only shows the loading text, because the scanner
            // is still cooling down.
            Assert.StartsWith("Scanner lädt...", result.text);
            EngineLoop.Run(3.2f);
            // After 3.2 s the result text is hidden, and the scanner is expected to accept the
            // next press.
            Assert.False(result.gameObject.activeSelf);
            Press(Keyboard.current.fKey);
            var purple = new Color(0.6f, 0f, 1f);
            // The Titanium result is shown in purple, and the scanned rock's own material takes
            // the same colour.
            Assert.Equal(("Scan: <b>Titanium</b>: 60 Einheiten", purple, true), (result.text, result.color, result.gameObject.activeSelf));
            Assert.Equal(purple, titan.color);
            Assert.Equal("Scan: Titanium  ·  60 Einh.", toasts().Last());

            // The third Tab moves on to the rock at 200 m, beyond the scanner's 80 m range.
            Press(Keyboard.current.tabKey);                          // 200 m
            EngineLoop.Run(3.2f);
            Press(Keyboard.current.fKey);
            // An out-of-range target gives a distance message and no scan.
            Assert.Equal("Zu weit entfernt (200m / 80m)", result.text);
            // About 6.2 s have passed since the Titanium scan, past its 6 s flash, so the rock's
            // colour must be back to white.
            EngineLoop.Run(3f);                                       // flashDuration 6 s
            Assert.Equal(Color.white, titan.color);
        }

        // ── 11.4 Single-type asteroid field ──────────────────────────────────
        [Fact]
        public void AsteroidField_Start_PlacesItsCountOfTypedAsteroidsInItsBox_WithRadarMarkersAndScaleVariation()
        {
            var field = SceneObject<AsteroidField>("TitanField", f =>
            {
                // The field sits away from the origin so the box check below, which is relative to
                // the field, also proves the rocks are placed around it.
                f.transform.position = new Vector3(1000f, 0f, 0f);
                f.asteroidPrefab = AsteroidPrefab();
                f.fieldResourceType = Type.Titanium;
                f.baseResourceAmount = 40f;
                // The expected amount per rock is 40 × 2.5 = 100.
                f.resourceAmountMultiplier = 2.5f;
                f.asteroidCount = 12;
                // The size is the full box, so each rock must lie within half of it on each axis:
                // 100, 20 and 50.
                f.fieldSize = new Vector3(200f, 40f, 100f);
            });
            EngineLoop.Step();

            var rocks = field.transform.Cast<Transform>().ToList();
            // The names run in child order with a three-digit index, from Titanium_Asteroid_000 to
            // Titanium_Asteroid_011.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => $"Titanium_Asteroid_{i:D3}"), rocks.Select(r => r.name));
            Assert.All(rocks, r =>
            {
                var d = r.position - field.transform.position;
                Assert.True(Mathf.Abs(d.x) <= 100f && Mathf.Abs(d.y) <= 20f && Mathf.Abs(d.z) <= 50f);
                var content = r.GetComponent<AsteroidContent>();
                Assert.Equal((Type.Titanium, 100f), (content.resourceType, content.resourceAmount));
                Assert.Equal(RadarBlipType.Asteroid, r.GetComponent<RadarBlipMarker>().blipType);
                // Only the x scale is checked, against the 0.8 to 1.2 variation range.
                Assert.InRange(r.localScale.x, 0.8f, 1.2f);
            });
            Assert.Contains("[AsteroidField] 12x Titanium-Asteroiden gespawnt (Multiplier: 2.5x)", Log);
        }

        // ── 11.5 Mixed asteroid field ────────────────────────────────────────
        [Fact]
        public void AsteroidFieldMixed_Start_TypesItsAsteroidsBySpawnWeight_WithTheirAmounts_AndLogsTheCounts()
        {
            // 100 rocks give enough samples for the weight comparison below to hold.
            var field = SceneObject<AsteroidFieldMixed>("MixedField", f => { f.asteroidPrefab = AsteroidPrefab(); f.asteroidCount = 100; });
            EngineLoop.Step();

            // Each type has a fixed amount and Empty has 0, so every rock's amount must match its
            // type.
            var amounts = new Dictionary<Type, float> { [Type.Tylium] = 40f, [Type.Titanium] = 35f, [Type.Tylonite] = 50f, [Type.Empty] = 0f };
            var rocks = field.GetComponentsInChildren<AsteroidContent>();
            Assert.Equal(100, rocks.Length);
            Assert.All(rocks, r =>
            {
                Assert.Equal(amounts[r.resourceType], r.resourceAmount);
                Assert.StartsWith($"{r.resourceType}_Asteroid_", r.name);
                Assert.Equal(RadarBlipType.Asteroid, r.GetComponent<RadarBlipMarker>().blipType);
            });
            var counts = rocks.GroupBy(r => r.resourceType).ToDictionary(g => g.Key, g => g.Count());
            // The placement is random, so only robust comparisons are made: more Tylium than
            // Tylonite, and at least one Titanium.
            Assert.True(counts.GetValueOrDefault(Type.Tylium) > counts.GetValueOrDefault(Type.Tylonite) && counts.GetValueOrDefault(Type.Titanium) > 0);
            var stats = Assert.Single(Log, l => l.StartsWith("[AsteroidFieldMixed] 'Mixed Asteroid Field' gespawnt:"));
            // The single statistics line must carry one entry per type that occurs, with that
            // type's count.
            Assert.All(counts, c => Assert.Contains($"  - {c.Key}: {c.Value} (", stats));
        }

        // ── 11.6 Server-configured asteroid field ────────────────────────────
        [Fact]
        public void AsteroidFieldSpawner_PlacedByTheSectorLoad_SpawnsTheServersFieldFlat_AndRespawnsItWhenMinedOut()
        {
            var gsm = Make<GameStateManager>();
            // The sector key is set before loading so the sector load builds the tutorial sector,
            // which holds the field checked below.
            var session = Login("Kira", 1, tutorialDone: false);
            session.CurrentSectorKey = "tutorial";
            var fieldPrefab = EngineLoop.CreatePrefab("AsteroidField");
            Set(fieldPrefab.AddComponent<AsteroidFieldSpawner>(), "asteroidPrefabs", new List<GameObject> { AsteroidPrefab() });
            var db = ScriptableObject.CreateInstance<PrefabDatabase>();
            // The spawner prefab is registered under asteroid_field, so the SectorLoader
            // instantiates it when the sector lists an asteroid field.
            Set(db, "typeFallbacks", new List<PrefabDatabase.PrefabEntry> { new PrefabDatabase.PrefabEntry { key = "asteroid_field", prefab = fieldPrefab } });
            SceneObject<SectorLoader>("SectorLoader", l => l.prefabDatabase = db);

            gsm.TransitionTo(State.LoadingSector, "test");
            // The load may take many frames, so the test waits up to 60 simulated seconds for the
            // Playing state.
            Assert.True(EngineLoop.RunUntil(() => gsm.CurrentState == State.Playing, 60f));
            var field = GameObject.Find("asteroid_field_small_2").transform;   // count 8, spawn_radius 120, ferro, respawn_sec 120
            var rocks = field.GetComponentsInChildren<AsteroidContent>();
            Assert.Equal(8, rocks.Length);
            Assert.All(rocks, r =>
            {
                // The field is flattened by 0.2 on y, so distance is measured with y stretched
                // back and checked against the 120 m spawn radius plus a small tolerance.
                Assert.True(FlatDistance(r.transform.position, field.position, 0.2f) <= 120.01f);
                // The asserted scale range for these rocks is 6 to 14.
                Assert.InRange(r.transform.localScale.x, 6f, 14f);
                Assert.Equal(LayerMask.NameToLayer("Asteroid"), r.gameObject.layer);
                // The ferro field's rocks are expected to carry Tylium at 50 units each.
                Assert.Equal((Type.Tylium, 50f), (r.resourceType, r.resourceAmount));
                Assert.Equal(RadarBlipType.Asteroid, r.GetComponent<RadarBlipMarker>().blipType);
            });

            foreach (var rock in rocks) Kill(rock.gameObject);
            // With a respawn time of 120 s, the field must stay empty at 119 s.
            EngineLoop.Run(119f);
            Assert.Empty(field.GetComponentsInChildren<AsteroidContent>());
            EngineLoop.Run(1.5f);
            // By 120.5 s all 8 asteroids must be back.
            Assert.Equal(8, field.GetComponentsInChildren<AsteroidContent>().Length);
        }

        // ── 11.7 Sector asteroid fields from the backend ─────────────────────
        [Fact]
        public void SectorAsteroidSpawner_Start_BuildsTheSectorsAsteroidFieldsFromTheBackendsSpawns()
        {
            Server();
            var rock = EngineLoop.CreatePrefab("Rock_01");
            rock.AddComponent<MeshRenderer>();
            // The spawner's only prefab is a bare rock with a renderer, so the components asserted
            // below must be added by the spawner itself.
            SceneObject<SectorAsteroidSpawner>("SectorAsteroids", s => s.asteroidPrefabs.Add(rock));

            // The backend answers asynchronously, so the test waits up to 20 s for the log line
            // that the field was spawned.
            Assert.True(EngineLoop.RunUntil(() => Log.Any(l => l.StartsWith("[SectorAsteroidSpawner] Feld 'Ferro-Gürtel' gespawnt")), 20f));
            var rocks = All<AsteroidContent>();                      // alpha-prime row 203: 15 ferro, spawn_radius 200
            Assert.Equal(15, rocks.Length);
            Assert.All(rocks, r =>
            {
                Assert.StartsWith("Ferro-Gürtel_Asteroid_", r.name);
                // Distance is measured from the field centre given in the row, with y flattened by
                // 0.2 and checked against the 200 m spawn radius.
                Assert.True(FlatDistance(r.transform.position, new Vector3(-1200f, 50f, 600f), 0.2f) <= 200.01f);
                Assert.Equal((Type.Tylium, 50f), (r.resourceType, r.resourceAmount));
                // The rocks must have a kinematic Rigidbody and a collider of radius 5, which the
                // spawner adds to the bare prefab.
                Assert.True(r.GetComponent<Rigidbody>().isKinematic);
                Assert.Equal(5f, r.GetComponent<SphereCollider>().radius);
                Assert.Equal(LayerMask.NameToLayer("Asteroid"), r.gameObject.layer);
                Assert.Equal(RadarBlipType.Asteroid, r.GetComponent<RadarBlipMarker>().blipType);
            });
        }

        // ── 11.8 Tutorial asteroid field ─────────────────────────────────────
        [Fact]
        public void TutorialAsteroidSpawner_OnEnable_ScattersRandomPrefabsAsMarkedChildren_AndClearsThemOnDisable()
        {
            var spawner = SceneObject<TutorialAsteroidSpawner>("Asteroiden", s =>
            {
                s.transform.position = new Vector3(0f, 0f, 200f);
                // Two prefabs are given so the test can check that both appear among the clones.
                Set(s, "asteroidPrefabs", new List<GameObject> { EngineLoop.CreatePrefab("Rock_A"), EngineLoop.CreatePrefab("Rock_B") });
                Set(s, "asteroidCount", 30);
                Set(s, "spawnCenter", new Vector3(0f, 0f, 50f));
            });

            // The children are read with no step in between: they must already exist once the
            // spawner has been enabled.
            var rocks = spawner.transform.Cast<Transform>().ToList();
            Assert.Equal(30, rocks.Count);
            Assert.Equal(new[] { "Rock_A(Clone)", "Rock_B(Clone)" }, rocks.Select(r => r.name).Distinct().OrderBy(n => n));
            Assert.All(rocks, r =>
            {
                // The spawner at z 200 plus its spawnCenter of 50 puts the centre at z 250. Rocks
                // must be within 50 m of it, with y flattened by 0.3.
                Assert.True(FlatDistance(r.position, new Vector3(0f, 0f, 250f), 0.3f) <= 50.01f);
                Assert.InRange(r.localScale.x, 6f, 12f);
                // The scale must be uniform on all three axes.
                Assert.Equal(Vector3.one * r.localScale.x, r.localScale);
                Assert.Equal(RadarBlipType.Asteroid, r.GetComponent<RadarBlipMarker>().blipType);
            });

            spawner.gameObject.SetActive(false);
            EngineLoop.Step();
            // One step after disabling, every spawned child must be gone.
            Assert.Equal(0, spawner.transform.childCount);
        }

        // ── 11.9 Collect a resource drop ─────────────────────────────────────
        [Fact]
        public void ResourcePickup_ShipFliesThrough_TyliumRefuels_QuestItemsCountInTheSession_EachToasts_UntouchedExpire()
        {
            // Hud is set up first so the toasts from the pickups land in its container.
            var toasts = Hud();
            var session = Make<GameSession>();
            Drops((Type.Tylium, DropPrefab<ResourcePickup>("TyliumDrop")), (Type.VoidCrystal, DropPrefab<ResourcePickup>("CrystalDrop")),
                  (Type.QuestItem, DropPrefab<ResourcePickup>("QuestDrop")));
            var drops = new[] { Drop(Type.Tylium, 40f, new Vector3(0f, 0f, 10f)), Drop(Type.VoidCrystal, 12f, new Vector3(0f, 0f, 20f)),
                                Drop(Type.QuestItem, 2f, new Vector3(0f, 0f, 30f)) };
            // This drop lies 50 m off the ship's path and is never touched, so it shows the spin
            // and the 30 s expiry.
            var aside = Drop(Type.Tylium, 40f, new Vector3(50f, 0f, 0f));
            EngineLoop.Step();
            var fuel = Ship(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 20f)).GetComponent<FuelSystem>();

            EngineLoop.Run(2.5f);
            Assert.All(drops, d => Assert.True(d == null));
            // 250 + 40 from the Tylium drop = 290; the other drops add no fuel.
            Assert.Equal(290f, fuel.CurrentFuel);
            // The quest drop's amount of 2 is counted in the session under quest_item.
            Assert.Equal(2, session.GetQuestItemCount("quest_item"));
            // The toasts appear in pickup order, which follows the drops' z positions along the
            // ship's path.
            Assert.Equal(new[] { "+ 40  Tylium (Treibstoff)", "+ 12  Void-Kristall", "+ 2  Quest-Item" }, toasts());
            Assert.NotEqual(Quaternion.identity, aside.transform.rotation);
            // With the earlier step and 2.5 s, this reaches just past the 30 s lifetime of the
            // untouched drop.
            EngineLoop.Run(28f);                                      // lifetime 30 s
            Assert.True(aside == null);
        }

        // ── 11.10 Older pickups ──────────────────────────────────────────────
        [Fact]
        public void OlderPickups_ShipFliesThrough_FuelAndTyliumRefuel_CrystalIsTaken_OresOnlyLogAndStay_AllSpinAndExpire()
        {
            var kinds = new[] { typeof(FuelPickup), typeof(TyliumPickup), typeof(FerroPickup), typeof(TitaniumPickup), typeof(TylonitePickup), typeof(VoidCrystalPickup) };
            // Each older pickup type is placed 10 m further along +z, in the order of kinds, so
            // row[i] is the pickup of kinds[i].
            var row = kinds.Select((kind, i) =>
            {
                var prefab = EngineLoop.CreatePrefab(kind.Name);
                prefab.AddComponent<BoxCollider>();
                prefab.AddComponent<MeshRenderer>();
                prefab.AddComponent(kind);
                return Spawn(prefab, new Vector3(0f, 0f, 10f * (i + 1)));
            }).ToArray();
            EngineLoop.Step();
            // The crystal's glow is checked after one step, once its startup has set the emission.
            var crystal = row[5].GetComponent<MeshRenderer>().material;
            Assert.Equal((new Color(0f, 1f, 0.8f), true), (crystal.GetColor("_EmissionColor"), crystal.IsKeywordEnabled("_EMISSION")));
            var ship = Ship(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 20f));
            // A second collider on the ship checks that one pass through a pickup does not trigger
            // it twice.
            Child<SphereCollider>(ship, "Wing").radius = 2f;           // a second collider on the ship
            var fuel = ship.GetComponent<FuelSystem>();

            EngineLoop.Run(4f);
            Assert.Equal(450f, fuel.CurrentFuel);                     // fuelAmount 100 + tyliumAmount 100, each once
            // Fuel, Tylium and crystal pickups are taken and destroyed; the three ores only log
            // and remain.
            Assert.Equal(new[] { true, true, false, false, false, true }, row.Select(p => p == null));
            Assert.Contains("[FerroPickup] +50 Ferro-Erz aufgesammelt (noch kein Cargo-System)", Log);
            Assert.Contains("[TitaniumPickup] +50 Titanium aufgesammelt (für Reparaturen/Verkauf - noch kein Cargo-System)", Log);
            Assert.Contains("[TylonitePickup] +25 Tylonite aufgesammelt (noch kein Cargo-System)", Log);
            Assert.Contains("[VoidCrystalPickup] +10 Void-Kristalle aufgesammelt (Premium-Verkauf - noch kein Cargo-System)", Log);
            // The three ores that stay must be spinning.
            Assert.All(row.Skip(2).Take(3), p => Assert.NotEqual(Quaternion.identity, p.transform.rotation));
            // 4 s plus 26.5 s passes the 30 s lifetime, so the remaining ores expire too.
            EngineLoop.Run(26.5f);                                    // lifetime 30 s
            Assert.All(row, p => Assert.True(p == null));
        }

        // ── 11.11 Quest item pickup ──────────────────────────────────────────
        [Fact]
        public void QuestItemPickup_GlowsSpinsAndBobs_TheShipCollectsItsCountIntoTheSession_ElseItGoesAfter60s()
        {
            var session = Make<GameSession>();
            var prefab = EngineLoop.CreatePrefab("Artifact");
            prefab.AddComponent<BoxCollider>();
            prefab.AddComponent<MeshRenderer>();
            prefab.AddComponent<QuestItemPickup>().itemId = "artifact_ancient";
            Drops((Type.QuestItem, prefab));
            // Two quest drops share the artifact prefab: one on the ship's path at z 20 and one 40
            // m to the side.
            var item = Drop(Type.QuestItem, 3f, new Vector3(0f, 0f, 20f));
            var aside = Drop(Type.QuestItem, 1f, new Vector3(40f, 0f, 0f));
            EngineLoop.Step();
            var glow = aside.GetComponent<MeshRenderer>().material;
            // The untouched item's collider must be a trigger, and it must glow in the colour
            // given.
            Assert.Equal((true, new Color(0f, 1f, 0.5f)), (aside.GetComponent<Collider>().isTrigger, glow.GetColor("_EmissionColor")));

            Ship(Vector3.zero, new Vector3(0f, 0f, 20f));
            // The ship flies from the origin at 20 m/s, so it reaches the item at z 20 in about 1
            // s.
            EngineLoop.Run(1.5f);
            Assert.True(item == null);
            // The count comes from the drop amount of 3 and is stored under the prefab's itemId.
            Assert.Equal(3, session.QuestItems["artifact_ancient"]);
            Assert.NotEqual(Quaternion.identity, aside.transform.rotation);
            // A non-zero y shows that the item bobs away from its spawn height.
            Assert.NotEqual(0f, aside.transform.position.y);
            EngineLoop.Run(58f);
            // At about 59.5 s the side item is still there, and by about 60.5 s it must be gone
            // after its 60 s lifetime.
            Assert.False(aside == null);
            EngineLoop.Run(1f);
            Assert.True(aside == null);
        }

        /// <summary>
        /// Builds a quest item with no drop manager and an itemCount of 2, overlaps it with a still
        /// ship of two colliders, and expects the session to count 2 once under quest_item.
        /// </summary>
        [Fact]
        public void QuestItemPickup_AShipOfSeveralColliders_CollectsItOnce()
        {
            var session = Make<GameSession>();
            var item = new GameObject("Artifact");
            item.AddComponent<BoxCollider>();
            item.AddComponent<QuestItemPickup>().itemCount = 2;
            // The ship does not move and starts overlapping the item at the origin.
            var ship = Ship(Vector3.zero, Vector3.zero);
            Child<SphereCollider>(ship, "Wing").radius = 2f;           // a second collider on the ship

            EngineLoop.Run(0.5f);
            Assert.True(item == null);
            Assert.Equal(2, session.QuestItems["quest_item"]);
        }

        // ── 11.12 Resource data asset ────────────────────────────────────────
        [Fact]
        public void ResourceData_GivesItsScanColourAndName_AndTheDropOfItsTypeByChance()
        {
            var crystalDrop = EngineLoop.CreatePrefab("CrystalDrop");
            var data = ScriptableObject.CreateInstance<AsteroidResourceData>();
            data.name = "VoidRock";
            data.resourceType = Type.VoidCrystal;
            data.dropTable = new[] { new ResourceDrop { resourceType = Type.Tylium, prefab = EngineLoop.CreatePrefab("TyliumDrop") },
                                     new ResourceDrop { resourceType = Type.VoidCrystal, prefab = crystalDrop } };
            // A Void Crystal asset gives its scan colour and name, and with its default chance its
            // own type's entry is returned from the table.
            Assert.Equal((new Color(0f, 1f, 0.8f), "Void-Kristall"), (data.GetScanColor(), data.GetResourceName()));
            Assert.Same(crystalDrop, data.GetDrop());

            data.dropChance = 0f;
            // A drop chance of 0 yields no drop.
            Assert.Null(data.GetDrop());
            data.dropChance = 1f;
            data.resourceType = Type.Titanium;
            // With a chance of 1 but a type missing from the table, no drop is returned and an
            // error naming the asset and type is logged.
            Assert.Null(data.GetDrop());
            Assert.Contains("Error: [AsteroidResourceData] VoidRock: ResourceType Titanium NICHT in dropTable gefunden! Prüfe Inspector.", Log);
            data.resourceType = Type.Empty;
            // Empty gives red and "Leer" and never a drop, even with a chance of 1.
            Assert.Equal((Color.red, "Leer"), (data.GetScanColor(), data.GetResourceName()));
            Assert.Null(data.GetDrop());
        }

        // ── Rules: drop tables by type; an empty asteroid drops nothing ──────
        [Fact]
        public void DropManager_SpawnsEachTypesTableDropWithItsAmount_NothingWithoutAnEntry_AndAnEmptyAsteroidDropsNothing()
        {
            Drops((Type.Tylium, DropPrefab<TyliumPickup>("TyliumDrop")), (Type.Tylonite, DropPrefab<TylonitePickup>("TyloniteDrop")),
                  (Type.VoidCrystal, DropPrefab<VoidCrystalPickup>("CrystalDrop")), (Type.QuestItem, DropPrefab<QuestItemPickup>("QuestDrop")));
            var at = new Vector3(0f, 0f, 500f);
            // Each pickup type receives the drop amount in its own amount field.
            Assert.Equal(7.5f, Drop(Type.Tylium, 7.5f, at).GetComponent<TyliumPickup>().tyliumAmount);
            Assert.Equal(7.5f, Drop(Type.Tylonite, 7.5f, at).GetComponent<TylonitePickup>().tyloniteAmount);
            // The string overload is given a lower-case type name and must resolve it to the Void
            // Crystal entry.
            Assert.Equal(7.5f, DropManager.Instance.SpawnDrop("voidcrystal", 7.5f, at).GetComponent<VoidCrystalPickup>().crystalAmount);
            // Quest item counts are whole numbers: 2.5 is expected to give 2, and 0.5 is expected
            // to give 1.
            Assert.Equal((2, 1), (Drop(Type.QuestItem, 2.5f, at).GetComponent<QuestItemPickup>().itemCount,
                                  Drop(Type.QuestItem, 0.5f, at).GetComponent<QuestItemPickup>().itemCount));
            // Titanium has no table entry, so nothing is spawned and an error naming the expected
            // resource path is logged.
            Assert.Null(Drop(Type.Titanium, 7.5f, at));
            Assert.Contains("Error: [DropManager] ❌ Kein Drop-Prefab für Titanium! Erwarteter Pfad: Resources/Drops/titanium_drop.prefab", Log);
            // Every drop has a Rigidbody, so counting Rigidbodies before and after the kill shows
            // whether the empty asteroid added a drop.
            int drops = All<Rigidbody>().Length;

            var empty = Spawn(AsteroidPrefab(), Vector3.zero);
            empty.GetComponent<AsteroidContent>().Initialize(Type.Empty, 0f);
            Kill(empty);
            EngineLoop.Step();
            Assert.True(empty == null);
            // The count is unchanged, so the empty asteroid dropped nothing; a warning is logged
            // instead.
            Assert.Equal(drops, All<Rigidbody>().Length);
            Assert.Contains("Warning: [Asteroid] DropManager konnte keinen Drop für Empty spawnen!", Log);
        }

        // ── Rule: respawn after the delay ────────────────────────────────────
        [Fact]
        public void RespawningAndMixedFields_ReplaceAKilledAsteroid_OnlyAfterTheirRespawnDelay()
        {
            var prefab = AsteroidPrefab();
            // The prefab is shared by both fields; the single-type field fills with Tylonite and
            // respawns after 20 s, and the mixed field after 30 s.
            var single = SceneObject<AsteroidFieldRespawning>("TyloniteField", f =>
                { f.asteroidPrefab = prefab; f.fieldResourceType = Type.Tylonite; f.maxAsteroids = 5; f.respawnDelay = 20f; });
            var mixed = SceneObject<AsteroidFieldMixed>("MixedField", f => { f.asteroidPrefab = prefab; f.asteroidCount = 5; f.respawnDelay = 30f; });
            EngineLoop.Step();
            int Count(Component field) => field.GetComponentsInChildren<Asteroid>().Length;
            // The first child of each field is killed, which drops each field from 5 to 4.
            Kill(single.transform.GetChild(0).gameObject);
            Kill(mixed.transform.GetChild(0).gameObject);

            EngineLoop.Run(19.8f);
            // 19.8 s is before both delays, so both fields still hold 4.
            Assert.Equal((4, 4), (Count(single), Count(mixed)));
            EngineLoop.Run(0.4f);
            // 20.2 s passes the single field's 20 s delay but not the mixed field's 30 s delay.
            Assert.Equal((5, 4), (Count(single), Count(mixed)));
            // The respawned rock in the single field gets the same type and the same amount of 50
            // as the others.
            Assert.All(single.GetComponentsInChildren<AsteroidContent>(), c => Assert.Equal((Type.Tylonite, 50f), (c.resourceType, c.resourceAmount)));
            EngineLoop.Run(9.4f);
            // The total is now 29.6 s, still under 30 s, and then 30 s passes at the next run.
            Assert.Equal(4, Count(mixed));
            EngineLoop.Run(0.4f);
            Assert.Equal(5, Count(mixed));
        }

        // ── Rules: the pickup cases of the notes that may never collect ──────
        [Fact]
        public void Pickups_ATyliumDropStaysForAShipWithoutTank_AndACrystalDriftingIntoAnAsteroidIsNotTaken()
        {
            Drops((Type.Tylium, DropPrefab<ResourcePickup>("TyliumDrop")), (Type.VoidCrystal, DropPrefab<VoidCrystalPickup>("CrystalDrop")));
            var tylium = Drop(Type.Tylium, 40f, new Vector3(0f, 0f, 10f));
            // The asteroid at x 30 has a radius-5 collider, so its surface starts at x 25.
            Spawn(AsteroidPrefab(), new Vector3(30f, 0f, 0f));
            var crystal = Drop(Type.VoidCrystal, 10f, new Vector3(20f, 0f, 0f));
            // At 3 m/s from x 20, the crystal reaches that surface after about 1.7 s and is at x
            // 29 after 3 s.
            crystal.GetComponent<Rigidbody>().linearVelocity = new Vector3(3f, 0f, 0f);   // drifting as launched from its asteroid
            EngineLoop.Step();
            // This ship carries no FuelSystem, so the Tylium drop on its path must not be
            // collected.
            Ship(new Vector3(0f, 0f, -5f), new Vector3(0f, 0f, 20f), tank: false);

            EngineLoop.Run(3f);                                       // the crystal is inside the asteroid by now
            Assert.False(tylium == null);
            Assert.False(crystal == null);
            // Neither pickup may have logged a collection.
            Assert.DoesNotContain(Log, l => l.StartsWith("[VoidCrystalPickup]") || l.StartsWith("[ResourcePickup]"));
        }
    }
}

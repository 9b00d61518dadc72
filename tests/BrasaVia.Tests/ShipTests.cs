/*
 * Exercises the player ship from spawn to HUD on the engine loop. Each fact builds a sector by
 * hand (ship prefabs, a ShipDatabase, camera and HUD objects), starts a PlayerSpawner through
 * Spawn, then steps or runs the loop while pressing keys and moving the mouse. The facts cover
 * spawn placement, the hull and energy link with GameSession, repair, fuel burn, and the HUD
 * widgets that read the spawned ship. ShipPrefab, Database, Spawn and RemoteShip wire objects the
 * way the editor would, setting private fields through Set. The constructor clears PlayerSpawner's
 * statics so that no ship or subscriber carries over from an earlier fact.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BrasaVia.Core;
using BrasaVia.Data;
using BrasaVia.Items;
using BrasaVia.Network;
using BrasaVia.UI;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>The player ship (jobs 5.1-5.4, 5.12) and its HUD (5.13-5.17), spawned as a sector scene starts it.</summary>
    public class ShipTests : EngineTest
    {
        /// <summary>
        /// xUnit builds a fresh instance for every fact, so this runs before each test. The static
        /// events, CurrentPlayerShip and LastSpawnTime outlive instances, so without this reset an
        /// earlier fact's OnPlayerShipReady handler would still fire and an old ship could be
        /// returned.
        /// </summary>
        public ShipTests()
        {
            // PlayerSpawner's statics as a fresh process has them.
            var t = typeof(PlayerSpawner);
            // Both event fields are fetched as non-public statics and set to null, which drops
            // every subscriber at once.
            foreach (var f in new[] { "_onPlayerShipReady", "OnPlayerShipDespawned" })
                t.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // With CurrentPlayerShip cleared, whatever Spawn returns can only be a ship made in
            // the current fact.
            t.GetProperty("CurrentPlayerShip").SetValue(null, null);
            t.GetProperty("LastSpawnTime").SetValue(null, -999f);
        }

        // ── 5.1 / 5.2 Spawn ──────────────────────────────────────────────────
        [Fact]
        public void Spawner_BuildsTheSessionClassShip_AtTheUndockPoint_WithHealthLoadoutCameraEffectAndSound()
        {
            // Loads the named sector and steps once so that scene is active before anything is
            // placed in it.
            SceneManager.LoadScene("Sector_AlphaPrime");
            EngineLoop.Step();
            var session = Make<GameSession>();
            // The session asks for the Interceptor class. UndockPosition has to win over
            // LastPosition, and LastRotationY of 90 gives the yaw checked below.
            session.CurrentShipClass = "Interceptor";
            (session.UndockPosition, session.LastPosition, session.LastRotationY) = (new Vector3(500f, 0f, 300f), new Vector3(1f, 2f, 3f), 90f);
            session.EquippedWeapons.Add(new GameSession.WeaponLoadout { SlotIndex = 0, WeaponName = "laser_mk1" });

            // Only the Interceptor prefab gets a WeaponSystem, with one mount and ammo whose
            // dbName matches the equipped laser_mk1. A WeaponSystem on the result therefore proves
            // the class lookup passed over the Fighter, and SlotCount 1 shows the loadout was
            // applied.
            var interceptor = ShipPrefab("Interceptor");
            var ammo = ScriptableObject.CreateInstance<AmmunitionData>();
            ammo.dbName = "laser_mk1";
            var weapons = interceptor.AddComponent<WeaponSystem>();
            Set(weapons, "weaponMounts", new List<WeaponSystem.WeaponMount> { new WeaponSystem.WeaponMount() });
            Set(weapons, "availableAmmo", new[] { ammo });
            interceptor.AddComponent<FreeAimController>();
            // Database numbers entries from 1 in argument order: Fighter gets id 1 and Interceptor
            // id 2, which the GetShipById(2) check relies on.
            var db = Database(("Fighter", ShipPrefab("Fighter")), ("Interceptor", interceptor));

            // After the spawn, FollowCamera.target, FollowCamera.shipController and the ship's
            // FreeAimController.followCamera must all refer to this camera and the new ship.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<UnityEngine.Camera>();
            var follow = cam.AddComponent<FollowCamera>();
            var clip = new AudioClip { name = "hyperspace_exit", length = 2f };
            GameObject announced = null;
            // Subscribed before the spawn so the ready event is caught as it fires. The
            // constructor clears this handler before the next fact.
            PlayerSpawner.OnPlayerShipReady += s => announced = s;

            // The effect prefab and spawn sound are set in the wire callback, before Spawn
            // activates the spawner object.
            var ship = Spawn(null, db, s => { Set(s, "spawnEffectPrefab", EngineLoop.CreatePrefab("WarpExit")); Set(s, "spawnSound", clip); });

            Assert.Same(announced, ship);
            Assert.NotNull(ship.GetComponent<WeaponSystem>());   // the Interceptor, not the Fighter
            Assert.Same(interceptor, db.GetShipById(2));
            Assert.Equal(("PlayerShip", "Player", LayerMask.NameToLayer("Player")), (ship.name, ship.tag, ship.layer));
            Assert.Equal(new Vector3(500f, 0f, 300f), ship.transform.position);
            Assert.Equal(90f, ship.transform.eulerAngles.y, 3);
            // The undock point is used up: the spawner clears it, so a later spawn falls back to
            // LastPosition.
            Assert.Null(session.UndockPosition);
            Assert.NotNull(ship.GetComponent<Health>());
            Assert.NotNull(ship.GetComponent<BrasaVia.Ship.PlayerHealthBridge>());
            Assert.Equal(1, ship.GetComponent<WeaponSystem>().SlotCount);
            Assert.Same(ship.transform, follow.target);
            Assert.Same(ship.GetComponent<MouseSteering>(), follow.shipController);
            Assert.Same(follow, ship.GetComponent<FreeAimController>().followCamera);
            // The spawn sound plays on a temporary "One shot audio" object, and the warp effect
            // clone sits exactly at the ship's position.
            var sound = GameObject.Find("One shot audio").GetComponent<AudioSource>();
            Assert.True(sound.isPlaying && sound.clip == clip);
            Assert.Equal(ship.transform.position, GameObject.Find("WarpExit(Clone)").transform.position);

            // After 3 s of loop time both the effect clone and the one-shot audio object must be
            // gone.
            EngineLoop.Run(3f);
            Assert.Null(GameObject.Find("WarpExit(Clone)"));
            Assert.Null(GameObject.Find("One shot audio"));
            Assert.Equal(20.6f, Vector3.Distance(cam.transform.position, ship.transform.position), 1);   // camera behind the ship
        }

        [Fact]
        public void Spawner_Position_Undock_Then_LastPosition_Then_PlayerSpawn_Then_ServerSpawn_Then_Default()
        {
            var session = Make<GameSession>();
            var prefab = ShipPrefab("Fighter");
            (session.UndockPosition, session.LastPosition) = (new Vector3(10f, 0f, 10f), new Vector3(20f, 5f, 20f));
            (session.SpawnX, session.SpawnY, session.SpawnZ) = (3000f, 7f, 0f);
            // Each call loads a fresh Sector scene, which removes the previous ship and spawn
            // point. The optional PlayerSpawn-tagged point sits at (1000, 3, 0).
            Vector3 SpawnInSector(bool withSpawnPoint)
            {
                SceneManager.LoadScene("Sector");
                EngineLoop.Step();
                if (withSpawnPoint) new GameObject("PlayerSpawnPoint") { tag = "PlayerSpawn" }.transform.position = new Vector3(1000f, 3f, 0f);
                return Spawn(prefab).transform.position;
            }

            // First spawn uses UndockPosition (10, 0, 10) and clears it. The second spawn
            // therefore falls to LastPosition (20, 5, 20).
            Assert.Equal(new Vector3(10f, 0f, 10f), SpawnInSector(true));
            Assert.Equal(new Vector3(20f, 5f, 20f), SpawnInSector(true));   // undock point used once
            // A zero LastPosition counts as unset, so the tagged spawn point is used next, with
            // scatter.
            session.LastPosition = Vector3.zero;
            AssertScattered(new Vector3(1000f, 3f, 0f), SpawnInSector(true));
            // Without a spawn point in the scene, the session's SpawnX/Y/Z of (3000, 7, 0) is
            // used, with scatter.
            AssertScattered(new Vector3(3000f, 7f, 0f), SpawnInSector(false));
            (session.SpawnX, session.SpawnY) = (0f, 0f);
            // With SpawnX and SpawnY both zero, the server spawn also counts as unset, and the
            // spawn lands near (0, 0, -200).
            AssertScattered(new Vector3(0f, 0f, -200f), SpawnInSector(false));
        }

        [Fact]
        public void Spawner_UnknownClass_FallsBackToDatabaseDefault_ThenInspectorPrefab_ThenTheSceneShip()
        {
            var session = Make<GameSession>();
            // No database entry has this class, so the class lookup misses and the fallbacks are
            // tried in turn.
            session.CurrentShipClass = "Dreadnought";
            var db = Database(("Fighter", ShipPrefab("Fighter")));
            // The database default carries a FreeAimController and the inspector prefab does not.
            // Finding one on the result shows the database default ranks above playerShipPrefab.
            db.defaultShipPrefab = ShipPrefab("Starter");
            db.defaultShipPrefab.AddComponent<FreeAimController>();
            Assert.NotNull(Spawn(ShipPrefab("Inspector"), db).GetComponent<FreeAimController>());

            // With an empty database (no entries, no default set), the inspector prefab is used,
            // recognised by its WeaponSystem.
            var inspector = ShipPrefab("Inspector");
            inspector.AddComponent<WeaponSystem>();
            Assert.NotNull(Spawn(inspector, Database()).GetComponent<WeaponSystem>());

            // With no prefab at all, the Player-tagged ship already in the Tutorial scene is
            // adopted as it is, and the FollowCamera still gets it as its target.
            SceneManager.LoadScene("Tutorial");
            EngineLoop.Step();
            var placed = new GameObject("TutorialShip") { tag = "Player" };
            var follow = new GameObject("Cam").AddComponent<FollowCamera>();
            Assert.Same(placed, Spawn(null));
            Assert.Same(placed.transform, follow.target);
        }

        // ── 5.3 Hull bridge ──────────────────────────────────────────────────
        [Fact]
        public void HullBridge_WaitsForTheSession_RestoresSavedDamageAndEnergy_MirrorsHits()
        {
            // Spawned before any GameSession exists, so the bridge must keep waiting instead of
            // giving up.
            var ship = Spawn(ShipPrefab("Fighter"));
            EngineLoop.Step();   // the bridge starts; no session yet
            var session = Make<GameSession>();
            session.SetHP(500f, 800f);
            session.SetEnergy(0f, 300f);
            // Within 0.6 s the bridge finds the session. Hull 500/800 is copied onto Health, and
            // energy stored at 0 of 300 is brought back to 300.
            EngineLoop.Run(0.6f);

            var health = ship.GetComponent<Health>();
            Assert.Equal((500f, 800f), (health.CurrentHealth, health.MaxHealth));
            Assert.Equal(300f, session.CurrentEnergy);
            // Damage flows from Health to the session: 500 - 120 = 380, and MaxHP stays 800.
            health.TakeDamage(120f);
            Assert.Equal((380f, 800f), (session.CurrentHP, session.MaxHP));
        }

        [Fact]
        public void HullBridge_OnDeath_BlocksInputThreeSeconds_ThenRespawnsAtFullHullAtPlayerSpawn()
        {
            var session = Make<GameSession>();   // MaxHP still 0: fallback 600
            session.SetEnergy(40f, 250f);
            // A PlayerSpawn point at (1000, 0, 0). The ship is then moved to x = 5000, so a
            // respawn has to move it back.
            var point = new GameObject("PlayerSpawnPoint") { tag = "PlayerSpawn" };
            point.transform.position = new Vector3(1000f, 0f, 0f);
            var ship = Spawn(ShipPrefab("Fighter"));
            EngineLoop.Step();
            var health = ship.GetComponent<Health>();
            Assert.Equal((600f, 600f), (health.CurrentHealth, session.MaxHP));
            ship.transform.position = new Vector3(5000f, 0f, 0f);

            // 700 exceeds the 600 hull, and the session HP reads 0 rather than a negative value.
            health.TakeDamage(700f);
            Assert.Equal(0f, session.CurrentHP);
            // W is held through the death window, yet for 2.9 s thrust stays 0 and the ship does
            // not move.
            Keyboard.current.wKey.Press();
            EngineLoop.Run(2.9f);
            Assert.Equal(0f, ship.GetComponent<MouseSteering>().CurrentThrust);
            Assert.Equal(new Vector3(5000f, 0f, 0f), ship.transform.position);

            // By 3.1 s the respawn has run: hull and session HP are back at 600, and energy is
            // refilled to its 250 maximum.
            EngineLoop.Run(0.2f);
            Assert.Equal((600f, 600f, 250f), (health.CurrentHealth, session.CurrentHP, session.CurrentEnergy));
            // On the following frame input is free again, so the still-held W raises thrust, and
            // the ship sits within 1 unit of the spawn point.
            EngineLoop.Step();
            Assert.True(ship.GetComponent<MouseSteering>().CurrentThrust > 0f);
            Assert.True(Vector3.Distance(point.transform.position, ship.transform.position) < 1f);
            Keyboard.current.wKey.Release();
        }

        // ── 5.4 Repair ───────────────────────────────────────────────────────
        [Fact]
        public void Repair_KitHealsFlatOrPercentUntilUsedUp_StationChargesTwoPerHp_RefusedWithoutCreditsOrShip()
        {
            var session = Make<GameSession>();
            session.SetHP(400f, 1000f);
            session.SetCredits(800);
            // A plain object, not a component. With the session docked and no ship spawned,
            // RepairFull refuses and the 800 credits stay.
            var station = new StationRepairService();
            Assert.False(station.RepairFull());   // docked, no ship: nothing charged
            Assert.Equal(800, session.Credits);

            Spawn(ShipPrefab("Fighter"));
            EngineLoop.Step();
            // A one-use kit heals a flat 100 (400 to 500), then refuses once its uses reach 0.
            var kit = new RepairKit { healAmount = 100f, currentUses = 1 };
            Assert.True(kit.TryUse());
            Assert.False(kit.TryUse());
            Assert.Equal((500f, 0), (session.CurrentHP, kit.currentUses));
            // A percentage kit heals 25 % of max: 0.25 × 1000 = 250, so 500 becomes 750.
            Assert.True(new RepairKit { healAmount = 25f, isPercentage = true }.TryUse());
            Assert.Equal(750f, session.CurrentHP);

            // Full repair costs two credits per missing point: (1000 - 750) × 2 = 500.
            Assert.Equal(500, station.CalculateFullRepairCost());
            // With 499 credits, one short, the repair is refused and both credits and HP stay as
            // they were.
            session.SetCredits(499);
            Assert.False(station.RepairFull());
            Assert.Equal((499L, 750f), (session.Credits, session.CurrentHP));
            // With 800 credits the repair goes through: 800 - 500 = 300 credits remain and the
            // hull is back at 1000.
            session.SetCredits(800);
            Assert.True(station.RepairFull());
            Assert.Equal((300L, 1000f), (session.Credits, session.CurrentHP));
        }

        // ── 5.12 Fuel ────────────────────────────────────────────────────────
        [Fact]
        public void Fuel_BurnsWithThrust_MoreWithBoost_RefuelStopsAtMax()
        {
            var ship = Spawn(ShipPrefab("Fighter", maxFuel: 100f));
            var fuel = ship.GetComponent<FuelSystem>();
            // Full thrust for 1 s burns about 5 of the 100-unit tank.
            ship.GetComponent<MouseSteering>().SetThrust(1f);
            EngineLoop.Run(1f);
            Assert.Equal(95f, fuel.CurrentFuel, 0);

            // Holding boost for another second burns about 25 more, down to 70.
            Keyboard.current.spaceKey.Press();
            EngineLoop.Run(1f);
            Assert.True(fuel.IsBoostActive);
            Assert.Equal(70f, fuel.CurrentFuel, 0);
            Keyboard.current.spaceKey.Release();

            // Refuelling 50 onto 70 is capped at maxFuel, so the tank reads 100.
            fuel.Refuel(50f);
            Assert.Equal(100f, fuel.CurrentFuel);
        }

        [Fact]
        public void Fuel_EmptyTank_EndsBoostAndStopsTheShip()
        {
            // A 10-unit tank under full thrust and boost runs dry within a second. After that
            // HasFuel and both boost flags are false, and the ship stays where it stopped for the
            // next second.
            var ship = Spawn(ShipPrefab("Fighter", maxFuel: 10f));
            var fuel = ship.GetComponent<FuelSystem>();
            ship.GetComponent<MouseSteering>().SetThrust(1f);
            Keyboard.current.spaceKey.Press();
            EngineLoop.Run(1f);
            Assert.False(fuel.HasFuel || fuel.IsBoostActive || ship.GetComponent<MouseSteering>().IsBoostActive);
            var stoppedAt = ship.transform.position;
            EngineLoop.Run(1f);
            Assert.Equal(stoppedAt, ship.transform.position);
            Keyboard.current.spaceKey.Release();
        }

        // ── 5.13-5.17 HUD ────────────────────────────────────────────────────
        [Fact]
        public void FuelBar_ShowsFullThenRedUnder20PercentThenEmpty()
        {
            // The slider and text are wired in the SceneObject callback before the HUD starts. The
            // slider's fillRect holds the Image whose colour is checked.
            Slider bar = null;
            TMP_Text text = null;
            var hud = SceneObject<FuelBarUI>(ui =>
            {
                ui.fuelBar = bar = Child<Slider>(ui, "FuelBar");
                bar.fillRect = Child<Image>(bar, "Fill").rectTransform;
                text = ui.fuelText = Child<TextMeshProUGUI>(ui, "FuelText");
            });
            var ship = Spawn(ShipPrefab("Fighter", maxFuel: 10f));
            var fill = bar.fillRect.GetComponent<Image>();
            // The bar refreshes in a frame, hence the Step here and again after each RunUntil.
            EngineLoop.Step();
            Assert.Equal((1f, "VOLL", hud.fuelColor), (bar.value, text.text, fill.color));

            var fuel = ship.GetComponent<FuelSystem>();
            ship.GetComponent<MouseSteering>().SetThrust(1f);
            Keyboard.current.spaceKey.Press();
            EngineLoop.RunUntil(() => fuel.FuelPercent < 0.2f);
            EngineLoop.Step();
            // Below 20 % the bar shows the fraction, the text is blank and the fill takes
            // fuelLowColor.
            Assert.InRange(bar.value, 0.01f, 0.2f);
            Assert.Equal(("", hud.fuelLowColor), (text.text, fill.color));
            EngineLoop.RunUntil(() => !fuel.HasFuel);
            EngineLoop.Step();
            // With an empty tank the bar reads 0 and the text LEER.
            Assert.Equal((0f, "LEER"), (bar.value, text.text));
            Keyboard.current.spaceKey.Release();
        }

        [Fact]
        public void BoostBar_ActiveWhileSpaceHeld_ThenPercent_ThenPlainWhenDrained()
        {
            var ship = Spawn(ShipPrefab("Fighter"));
            Image fillImage = null;
            TMP_Text text = null;
            GameObject panel = null;
            SceneObject<BoostIndicatorUI>(ui =>   // the HUD comes after the ship: it gets the ship at once
            {
                Set(ui, "boostFillImage", fillImage = Child<Image>(ui, "Fill"));
                Set(ui, "boostText", text = Child<TextMeshProUGUI>(ui, "Text"));
                Set(ui, "boostPanel", panel = Child<Transform>(ui, "Panel").gameObject);
                panel.SetActive(false);
            });
            // After 1 s of boost the panel is on, the text reads BOOST ACTIVE in orange, and the
            // fill is near 0.75.
            Keyboard.current.spaceKey.Press();
            EngineLoop.Run(1f);
            Assert.True(panel.activeSelf);
            Assert.Equal(("BOOST ACTIVE", new Color(1f, 0.5f, 0f)), (text.text, fillImage.color));
            Assert.Equal(0.75f, fillImage.fillAmount, 1);

            // Once space is released, the text shows the boost level as a rounded percent and the
            // fill turns grey.
            Keyboard.current.spaceKey.Release();
            EngineLoop.Step();
            Assert.Equal(($"BOOST {Mathf.RoundToInt(ship.GetComponent<MouseSteering>().BoostLevel * 100)}%", new Color(0.3f, 0.3f, 0.3f)), (text.text, fillImage.color));
            // Holding for another 4 s drains the boost completely; released at that point, the
            // text reads just BOOST.
            Keyboard.current.spaceKey.Press();
            EngineLoop.Run(4f);
            Keyboard.current.spaceKey.Release();
            EngineLoop.Step();
            Assert.Equal("BOOST", text.text);
        }

        [Fact]
        public void Throttle_FollowsTheShip_SliderAndButtonsSetThrust()
        {
            Slider slider = null;
            TMP_Text text = null;
            Image fill = null;
            Button up = null, down = null;
            SceneObject<ThrottleSliderUI>(ui =>
            {
                Set(ui, "throttleSlider", slider = Child<Slider>(ui, "Slider"));
                Set(ui, "throttlePercentText", text = Child<TextMeshProUGUI>(ui, "Percent"));
                Set(ui, "throttleFillImage", fill = Child<Image>(ui, "Fill"));
                Set(ui, "throttleButtonUp", up = Child<Button>(ui, "Up"));
                Set(ui, "throttleButtonDown", down = Child<Button>(ui, "Down"));
            });
            // Here the ship is spawned after the HUD exists, unlike in the boost test.
            var steering = Spawn(ShipPrefab("Fighter")).GetComponent<MouseSteering>();
            // Holding W for one second brings thrust to about 0.5. The slider mirrors thrust, the
            // text rounds it to a percent, and the fill colour lerps from blue at 0 to yellow at
            // 1.
            Keyboard.current.wKey.Press();
            EngineLoop.Run(1f);
            Keyboard.current.wKey.Release();
            EngineLoop.Step();
            Assert.Equal(0.5f, steering.CurrentThrust, 1);
            Assert.Equal((steering.CurrentThrust, "50%", Color.Lerp(new Color(0.3f, 0.6f, 1f), new Color(1f, 0.8f, 0.2f), steering.CurrentThrust)),
                         (slider.value, text.text, fill.color));

            slider.value = 0.8f;   // the player drags the slider
            // After 0.2 s the ship has taken the dragged value, 0.8, and the text reads 80%.
            EngineLoop.Run(0.2f);
            Assert.Equal((0.8f, "80%"), (steering.CurrentThrust, text.text));
            // Each button click changes thrust by 0.1 straight away: 0.8 goes up to 0.9, then two
            // downs bring it to 0.7, which the slider and text show after a frame.
            up.onClick.Invoke();
            Assert.Equal(0.9f, steering.CurrentThrust, 4);
            down.onClick.Invoke();
            down.onClick.Invoke();
            EngineLoop.Step();
            Assert.Equal(0.7f, slider.value, 4);
            Assert.Equal("70%", text.text);
        }

        [Fact]
        public void SteeringCrosshair_ShownWhileRightMouseHeld_FollowsDelta_ClampedTo40PercentOfScreen()
        {
            var ship = Spawn(ShipPrefab("Fighter"));
            GameObject crosshair = null;
            SceneObject<SteeringIndicatorUI>(ui =>
            {
                crosshair = new GameObject("Crosshair", typeof(RectTransform));
                crosshair.transform.SetParent(ui.transform, false);
                Set(ui, "steeringCrosshair", crosshair);
                Set(ui, "crosshairRect", (RectTransform)crosshair.transform);
            });
            // While the right button is up, the crosshair stays hidden.
            EngineLoop.Step();
            Assert.False(crosshair.activeSelf);

            // Holding the right button shows the crosshair and lets the mouse delta steer both the
            // crosshair and the ship.
            Mouse.current.rightButton.Press();
            Mouse.current.delta.Set(new Vector2(60f, 30f));
            EngineLoop.Step();
            var rect = (RectTransform)crosshair.transform;
            Assert.True(crosshair.activeSelf);
            Assert.Equal(new Vector2(120f, 60f), rect.anchoredPosition);   // delta × 2
            Assert.Equal(6f, ship.transform.eulerAngles.y, 1);        // the ship turns with the mouse
            // An enormous delta is clamped on each axis: x to 0.4 × screen width, y to -0.4 ×
            // screen height.
            Mouse.current.delta.Set(new Vector2(1e6f, -1e6f));
            EngineLoop.Step();
            Assert.Equal(new Vector2(0.4f * Screen.width, -0.4f * Screen.height), rect.anchoredPosition);

            // With the delta zeroed and the button released, the crosshair hides again.
            Mouse.current.delta.Set(Vector2.zero);
            Mouse.current.rightButton.Release();
            EngineLoop.Step();
            Assert.False(crosshair.activeSelf);
        }

        [Fact]
        public void TargetPanel_ShowsTheLockedShip_HullLive_SwitchesOnTab_ClearedWhenTargetsAreDestroyed()
        {
            Make<TargetingSystem>();
            GameObject panel = null;
            TMP_Text name = null, hull = null, energy = null, distance = null;
            Image hullBar = null, energyBar = null;
            SceneObject<TargetLockUI>(ui =>
            {
                ui.targetPanel = panel = Child<Transform>(ui, "TargetPanel").gameObject;
                ui.targetNameText = Child<TextMeshProUGUI>(panel.transform, "Name");
                ui.targetHealthBar = Child<Image>(Child<Transform>(panel.transform, "HullSection"), "Bar");
                ui.targetHealthText = Child<TextMeshProUGUI>(panel.transform, "Hull");
                ui.targetEnergyBar = Child<Image>(Child<Transform>(panel.transform, "EnergySection"), "Bar");
                ui.targetEnergyText = Child<TextMeshProUGUI>(panel.transform, "Energy");
                ui.distanceText = Child<TextMeshProUGUI>(panel.transform, "Distance");
                (name, hull, energy, distance, hullBar, energyBar) = (ui.targetNameText, ui.targetHealthText, ui.targetEnergyText, ui.distanceText, ui.targetHealthBar, ui.targetEnergyBar);
            });
            var ship = Spawn(ShipPrefab("Fighter"));
            // Two remote ships straight ahead: one 300 units away with hull 800 and energy 450,
            // one 500 units away with hull 500 and no energy.
            var kara = RemoteShip("Kara", 7, ship.transform.position + new Vector3(0f, 0f, 300f), 800, 450);
            var jorn = RemoteShip("Jorn", 8, ship.transform.position + new Vector3(0f, 0f, 500f), 500, 0);
            EngineLoop.Run(0.2f);
            Assert.True(panel.activeSelf);   // auto-target: the nearest
            Assert.Equal(("Kara", "800/800", "450/450", "300m", 1f), (name.text, hull.text, energy.text, distance.text, hullBar.fillAmount));

            // A new snapshot drops the nearer ship's hull to 600. Hull text and bar (600/800 =
            // 0.75) change without a step, while energy (300/450) shows only after the loop has
            // run.
            kara.SetSnapshot(kara.transform.position, Vector3.zero, 600, 300);
            Assert.Equal(("600/800", 0.75f), (hull.text, hullBar.fillAmount));
            EngineLoop.Run(0.2f);
            Assert.Equal(("300/450", 300f / 450f), (energy.text, energyBar.fillAmount));

            // Tab moves the lock to the farther ship. Its energy of 0 hides the energy section,
            // which is the bar's parent.
            Keyboard.current.tabKey.Press();
            EngineLoop.Step();
            Keyboard.current.tabKey.Release();
            Assert.Equal(("Jorn", "500/500", "500m", false), (name.text, hull.text, distance.text, energyBar.transform.parent.gameObject.activeSelf));

            UnityEngine.Object.Destroy(jorn.gameObject);   // the zone despawns it
            // With the locked ship gone, the panel falls back to the remaining one. Once no ship
            // is left, it hides and blanks the name.
            EngineLoop.Run(0.1f);
            Assert.Equal("Kara", name.text);
            UnityEngine.Object.Destroy(kara.gameObject);
            EngineLoop.Run(0.1f);
            Assert.Equal((false, ""), (panel.activeSelf, name.text));
        }

        // ── The editor's part ────────────────────────────────────────────────
        private static GameObject ShipPrefab(string name, float maxFuel = 1000f)
        {
            // Every test ship gets MouseSteering and a FuelSystem with the given maxFuel, which
            // the fuel, boost and HUD facts read.
            var ship = EngineLoop.CreatePrefab(name);
            ship.AddComponent<MouseSteering>();
            ship.AddComponent<FuelSystem>().maxFuel = maxFuel;
            return ship;
        }

        /// <summary>
        /// Ids are handed out as 1, 2, … in argument order. With no arguments the database has no
        /// entries and no default prefab set.
        /// </summary>
        private static ShipDatabase Database(params (string shipClass, GameObject prefab)[] entries)
        {
            var db = ScriptableObject.CreateInstance<ShipDatabase>();
            for (int i = 0; i < entries.Length; i++)
                db.ships.Add(new ShipEntry { shipId = i + 1, shipClass = entries[i].shipClass, prefab = entries[i].prefab });
            return db;
        }

        /// <summary>The sector scene's PlayerSpawner, wired as the inspector would, started by the loop.</summary>
        private static GameObject Spawn(GameObject prefab, ShipDatabase db = null, Action<PlayerSpawner> wire = null)
        {
            // The spawner is added while its object is inactive and only activated after wiring.
            // Its private fields, including any set by wire, are therefore in place before Unity
            // wakes it, and one Step lets it spawn.
            var go = Inactive("PlayerSpawner");
            var spawner = go.AddComponent<PlayerSpawner>();
            Set(spawner, "playerShipPrefab", prefab);
            Set(spawner, "shipDatabase", db);
            wire?.Invoke(spawner);
            go.SetActive(true);
            EngineLoop.Step();
            // Thanks to the constructor's reset this is null unless the spawn just performed
            // produced or adopted a ship.
            return PlayerSpawner.CurrentPlayerShip;
        }

        /// <summary>
        /// A Health component is added before RemotePlayerShip. Setup then gives the ship its id,
        /// and SetSnapshot places it with the given hull and energy.
        /// </summary>
        private static RemotePlayerShip RemoteShip(string name, uint id, Vector3 position, int hull, int energy)
        {
            var go = new GameObject(name);
            go.AddComponent<Health>();
            var remote = go.AddComponent<RemotePlayerShip>();
            remote.Setup(id);
            remote.SetSnapshot(position, Vector3.zero, hull, energy);
            return remote;
        }

        /// <summary>
        /// Spawn scatter is checked loosely: the height must match exactly, and the horizontal
        /// distance from the point must be at most 60 units in the XZ plane.
        /// </summary>
        private static void AssertScattered(Vector3 point, Vector3 spawned)
        {
            Assert.Equal(point.y, spawned.y);
            Assert.InRange(Vector2.Distance(new Vector2(point.x, point.z), new Vector2(spawned.x, spawned.z)), 0f, 60f);
        }
    }
}

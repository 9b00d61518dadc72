/*
 * Exercises combat through a simulated engine loop and a zone server reached through _server. It
 * covers player weapons that take their ammunition from a session loadout and fire at the locked
 * target, projectiles filtered by layer mask, enemy AI state changes and shooting, and ghosts of
 * other pilots built from world states. Remote pilots are raw TCP clients kept in a list, so
 * Dispose can close them after the base teardown. The helpers at the end build objects as scenes
 * would: components go onto an inactive object and get their serialized fields before activation,
 * so Awake already sees them. Zone tests start the server, a RemotePlayerManager and a ZoneClient,
 * and wait for the first world state before they act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BrasaVia.Core;
using BrasaVia.Data;
using BrasaVia.Enemys;
using BrasaVia.Network;
using BrasaVia.UI;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace BrasaVia.Tests
{
    /// <summary>Player weapons, projectiles, enemy AI and shooting; remote player ghosts from the zone server.</summary>
    public class CombatTests : EngineTest
    {
        /// <summary>
        /// Every socket opened by Peer is kept here so the test can close it at teardown, or
        /// earlier as a leaving pilot.
        /// </summary>
        private readonly List<TcpClient> _peers = new List<TcpClient>();

        /// <summary>
        /// Base teardown runs first. The finally block still disposes every peer socket if that
        /// teardown throws, so no connection outlives the test.
        /// </summary>
        public override void Dispose()
        {
            try { base.Dispose(); }
            finally { foreach (var peer in _peers) peer.Dispose(); }
        }

        // ── Player weapons (5.5, 5.6, 5.7) ───────────────────────────────────

        [Fact]
        public void PlayerWeapons_FireAtTheLockedTarget_UntilTheMagazineIsEmpty()
        {
            // Ammo gives a magazine of three rounds, so three hits are all this slot can land.
            var ammo = Ammo("autocannon_mk1", AmmunitionType.Kinetic);
            ammo.fireSound = new AudioClip { length = 0.3f };
            ammo.muzzleFlashPrefab = EngineLoop.CreatePrefab("Flash");
            // The first entry's BaseDamage of 40 replaces the ammo's default 10, and its
            // upper-case name must still match the ammo's dbName. Only that entry yields a slot,
            // which is what SlotCount 1 checks below.
            var session = Session(
                new GameSession.WeaponLoadout { SlotIndex = 0, WeaponName = "AUTOCANNON_MK1", BaseDamage = 40f },
                new GameSession.WeaponLoadout { SlotIndex = 1, WeaponName = "railgun" },          // no asset: skipped
                new GameSession.WeaponLoadout { SlotIndex = 2, WeaponName = "autocannon_mk1" });  // no mount 2: skipped
            var targeting = Make<TargetingSystem>();
            var weapons = PlayerShip(ammo);
            weapons.ApplyLoadout(session.EquippedWeapons);
            weapons.SetSlotEnabled(0, true);
            var drone = Target("Drone", new Vector3(0f, 0f, 100f));
            int deaths = 0;
            drone.OnDeath += () => deaths++;
            targeting.SetTarget(drone.transform);

            // Firing needs the enabled slot and a locked target; one projectile within a second is
            // the first shot.
            Assert.True(EngineLoop.RunUntil(() => Projectiles().Length == 1, 1f));
            var bolt = Projectiles()[0];
            // Mount 0's single muzzle sits 2 m ahead of a ship at the origin, so the bolt spawns
            // exactly there.
            Assert.Equal(new Vector3(0f, 0f, 2f), bolt.transform.position);              // from the muzzle
            Assert.Equal(1, weapons.SlotCount);
            Assert.Equal(2, weapons.GetSlotAmmo(0));
            var sound = GameObject.Find("WeaponSound").GetComponent<AudioSource>();
            Assert.True(sound.isPlaying);
            Assert.Same(ammo.fireSound, sound.clip);
            Assert.NotNull(GameObject.Find("Flash(Clone)"));
            // Two steps let the bolt move; a z past 2 shows it flies forward along the muzzle
            // line.
            EngineLoop.Step();
            EngineLoop.Step();
            Assert.True(bolt.transform.position.z > 2f);

            // The first hit takes 40 off the default 100 hull.
            Assert.True(EngineLoop.RunUntil(() => drone.CurrentHealth == 60f, 1f));
            EngineLoop.Run(3f);
            // Hull goes 100 → 60 → 20 → 0, and the third round ends at 0 rather than −20.
            Assert.Equal(0f, drone.CurrentHealth);       // 3 rounds of 40 on 100 hull
            // The death event fires once, however much damage the last round carried.
            Assert.Equal(1, deaths);
            Assert.Equal(0, weapons.GetSlotAmmo(0));
            Assert.Empty(Projectiles());
        }

        [Fact]
        public void PlayerWeapons_HoldFire_OutOfRangeOrOutsideTheFiringAngle()
        {
            var ammo = Ammo("autocannon_mk1", AmmunitionType.Kinetic);
            var targeting = Make<TargetingSystem>();
            var weapons = Armed(ammo);
            // 600 m is past the ammo's range, so the first second of running must produce no shot.
            var drone = Target("Drone", new Vector3(0f, 0f, 600f));     // maxRange 500
            targeting.SetTarget(drone.transform);
            EngineLoop.Run(1f);
            drone.transform.position = new Vector3(0f, 0f, -100f);      // behind: 180° > maxFireAngle 30°
            EngineLoop.Run(1f);
            // atan(70 / 100) ≈ 35°, just outside the firing cone. The magazine still holds all 3
            // rounds after the three positions.
            drone.transform.position = new Vector3(70f, 0f, 100f);      // 35° off the nose
            EngineLoop.Run(1f);
            Assert.Empty(Projectiles());
            Assert.Equal(3, weapons.GetSlotAmmo(0));

            // Moving the drone back onto the nose shows the hold was caused by geometry, not by a
            // jammed slot.
            drone.transform.position = new Vector3(0f, 0f, 100f);
            Assert.True(EngineLoop.RunUntil(() => Projectiles().Length > 0, 1f));
        }

        [Fact]
        public void EnergyWeapon_SpendsShipEnergy_AndWaitsForItToRegenerate()
        {
            var ammo = Ammo("pulse_laser", AmmunitionType.Energy, damage: 60f, fireRate: 0.1f);  // 30 energy a shot
            var targeting = Make<TargetingSystem>();
            var weapons = Armed(ammo);
            // The regeneration rate is set through reflection, so the wait for the fourth shot can
            // be timed from a known value.
            Set(weapons, "energyRegenRate", 10f);
            var drone = Target("Drone", new Vector3(0f, 0f, 100f));
            // A large hull keeps the drone alive, so every shot lands and shows up as exactly 60
            // damage.
            drone.Initialize(10000f);
            targeting.SetTarget(drone.transform);

            EngineLoop.Run(1f);
            Assert.Equal(10000f - 3 * 60f, drone.CurrentHealth);        // 100 energy: three shots
            Assert.True(weapons.CurrentEnergy < 30f);
            // Time.time when the three shots are spent. The fourth hit must come 1–2 s after it,
            // which only regeneration can explain.
            float dry = Time.time;
            Assert.True(EngineLoop.RunUntil(() => drone.CurrentHealth < 10000f - 3 * 60f, 5f));
            Assert.InRange(Time.time - dry, 1f, 2f);                    // after ~1.8 s of regeneration
            Assert.Equal(3, weapons.GetSlotAmmo(0));                    // energy weapons use no rounds
        }

        [Fact]
        public void PlayerWeapons_LeadAMovingTarget_AndFreeAimShootsAtTheCrosshair()
        {
            var ammo = Ammo("autocannon_mk1", AmmunitionType.Kinetic, speed: 100f);
            var targeting = Make<TargetingSystem>();
            // The slot starts switched off so the lock can measure the drone's velocity before the
            // first shot.
            var weapons = Armed(ammo, enabled: false);
            var freeAim = weapons.gameObject.AddComponent<FreeAimController>();
            var drone = Target("Drone", new Vector3(0f, 0f, 100f));
            // The Mover gives the drone a steady 20 m/s sideways drift for the lock to lead.
            drone.gameObject.AddComponent<Mover>().velocity = new Vector3(20f, 0f, 0f);
            targeting.SetTarget(drone.transform);
            EngineLoop.Run(0.1f);                                       // the lock measures its speed
            weapons.SetSlotEnabled(0, true);

            Assert.True(EngineLoop.RunUntil(() => Projectiles().Length == 1, 1f));
            var led = Projectiles()[0].transform.forward;
            Vector3 muzzle = new Vector3(0f, 0f, 2f), at = drone.transform.position;
            // Flight time is distance / 100 m/s, about 0.98 s, so the aim point is about 19.6 m
            // ahead on x. That is atan(19.6 / 98) ≈ 11° off the direct line, which is why the shot
            // must stay over 8° from the drone yet within 1° of the lead point.
            Vector3 lead = at + new Vector3(20f, 0f, 0f) * (Vector3.Distance(muzzle, at) / 100f);
            Assert.True(Vector3.Angle(led, lead - muzzle) < 1f);        // ~20 m ahead after ~1 s of flight
            Assert.True(Vector3.Angle(led, at - muzzle) > 8f);

            var rig = Make<FollowCamera>("CameraRig");
            rig.transform.position = new Vector3(0f, 5f, -20f);
            rig.transform.rotation = Quaternion.Euler(0f, -30f, 0f);
            // With the rig yawed −30°, the free-aim crosshair lies 500 m along its forward vector,
            // away from the locked drone's lead.
            freeAim.followCamera = rig;
            // Holding the middle button switches to free aim; the shot that differs from the led
            // one is the aimed one.
            Mouse.current.middleButton.Press();
            Assert.True(EngineLoop.RunUntil(() => Projectiles().Length == 2, 1f));
            var aimed = Projectiles().Single(p => p.transform.forward != led).transform;
            var crosshair = rig.transform.position + rig.transform.forward * 500f;
            Assert.True(Vector3.Angle(aimed.forward, crosshair - aimed.position) < 0.5f);
        }

        [Fact]
        public void SlotSwitches_StartAndStopFiring_AndTheFireGroupIsSavedInTheLoadout()
        {
            var ammo = Ammo("autocannon_mk1", AmmunitionType.Kinetic);
            // The railgun entry has no ammunition, so the autocannon at loadout index 1 becomes
            // weapon slot 0. It sits on mount 1, as the projectile position below shows.
            var session = Session(
                new GameSession.WeaponLoadout { SlotIndex = 0, WeaponName = "railgun" },
                new GameSession.WeaponLoadout { SlotIndex = 1, WeaponName = "autocannon_mk1", FireGroup = 1 });
            var targeting = Make<TargetingSystem>();
            var weapons = PlayerShip(ammo);
            weapons.ApplyLoadout(session.EquippedWeapons);
            targeting.SetTarget(Target("Drone", new Vector3(0f, 0f, 100f)).transform);
            EngineLoop.Run(1f);
            Assert.Empty(Projectiles());                                // slots start switched off

            weapons.SetSlotEnabled(0, true);
            Assert.True(EngineLoop.RunUntil(() => Projectiles().Length == 1, 1f));
            // Mount 1's first muzzle is the port one at (−2, 0, 1), so slot 0 fires from there.
            Assert.Equal(new Vector3(-2f, 0f, 1f), Projectiles()[0].transform.position);   // mount 1, first muzzle
            weapons.SetSlotEnabled(0, false);
            EngineLoop.Run(2f);
            // One round spent, then two seconds switched off without firing, leaves 2 of 3.
            Assert.Equal(2, weapons.GetSlotAmmo(0));

            // The group is written back to the session entry that supplied slot 0, which is index
            // 1. The railgun entry keeps 0.
            weapons.SetSlotGroup(0, 3);
            Assert.Equal((0, 3), (session.EquippedWeapons[0].FireGroup, session.EquippedWeapons[1].FireGroup));

            var ship = weapons.transform;
            ship.position = new Vector3(50f, 0f, 0f);
            ship.rotation = Quaternion.Euler(0f, 90f, 0f);
            // The mount position comes back in ship-local space: the midpoint of the two muzzles
            // at x −2 and 2, which is (0, 0, 1), no matter where the ship is moved or turned.
            Assert.True(weapons.TryGetMountLocalPosition(ship, 1, out var mount));
            Assert.True(Vector3.Distance(new Vector3(0f, 0f, 1f), mount) < 1e-4f);
        }

        [Fact]
        public void PlayerWeapons_AtServerTargets_SendFireIntentsAtFourHertz_AndSpawnNoProjectile()
        {
            // The settings_autoTarget preference is switched off before the zone is joined.
            PlayerPrefs.SetInt("settings_autoTarget", 0);
            var zone = JoinZone(GhostPrefab("Viper"));
            uint pirate = _server.AddEntity("alpha-prime", "pirate", "npc", z: 100f, hull: 30f);
            // Rex is another pilot, with a 600 hull on the server, parked 100 m ahead where the
            // ghost will appear.
            var rex = Peer("""{"type":"hello","username":"Rex","sector":"alpha-prime","hull":600}""");
            Send(rex, """{"type":"pos","x":0,"y":0,"z":100}""");
            var ammo = Ammo("autocannon_mk1", AmmunitionType.Kinetic);
            var session = Session(
                new GameSession.WeaponLoadout { SlotIndex = 0, WeaponName = "autocannon_mk1" },
                new GameSession.WeaponLoadout { SlotIndex = 1, WeaponName = "autocannon_mk1" });
            var targeting = Make<TargetingSystem>();
            var weapons = PlayerShip(ammo);
            weapons.ApplyLoadout(session.EquippedWeapons);
            weapons.SetSlotEnabled(0, true);
            weapons.SetSlotEnabled(1, true);
            // The ghost must reach Rex's z of 100 before the lock, so the weapons have a target in
            // range and in the cone.
            Assert.True(EngineLoop.RunUntil(() => Ghost() != null && Ghost().transform.position.z > 99f, 10f));

            targeting.SetTarget(Ghost().transform);
            EngineLoop.Run(2f);
            // A server-side target receives fire intents only, and no local projectile is spawned.
            Assert.Empty(Projectiles());
            targeting.SetTarget(null);
            zone.SendPickupRequest(9999);                               // answered after every intent before it
            Assert.True(EngineLoop.RunUntil(() => Log.Any(l => l.Contains("Pickup abgelehnt")), 10f));
            // Each intent carries both slots at 10 damage each, so 20 per intent. At 4 Hz over 2 s
            // about 8 intents give 160, and the range allows one intent either way.
            float lost = 600f - _server.GetPlayers().Single(p => p.Username == "Rex").Hull;
            Assert.InRange(lost, 7 * 20f, 9 * 20f);                    // ~8 intents in 2 s, 2 slots × 10 each

            // The pirate exists only on the server, so its ghost is found by the entity id
            // returned when it was added.
            var npc = Object.FindObjectsByType<WorldEntityGhost>(FindObjectsSortMode.None).Single(g => g.EntityId == pirate);
            targeting.SetTarget(npc.transform);
            // Once the server destroys the hull-30 NPC, its ghost object is removed and compares
            // equal to null.
            Assert.True(EngineLoop.RunUntil(() => npc == null, 10f));   // hull 30: destroyed by the server
            Assert.Empty(_server.GetEntities("alpha-prime"));
            Assert.Empty(Projectiles());
        }

        // ── Projectiles (5.8) ────────────────────────────────────────────────

        [Fact]
        public void Projectile_FliesThroughOtherLayers_HitsItsMask_AndLeavesAnImpact()
        {
            var prefab = EngineLoop.CreatePrefab("Bolt");
            Set(prefab.AddComponent<Projectile>(), "impactEffectPrefab", EngineLoop.CreatePrefab("Impact"));
            var rock = Target("Asteroid", new Vector3(0f, 0f, 30f), "Asteroid");
            var pirate = Target("Pirate", new Vector3(0f, 0f, 60f));
            var bolt = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Projectile>();
            // Damage 40 at 100 m/s, with only the Enemy layer in the mask; the asteroid at 30 m is
            // on another layer.
            bolt.Initialize(40f, 100f, LayerMask.GetMask("Enemy"), Vector3.forward);

            Assert.True(EngineLoop.RunUntil(() => bolt == null, 2f));
            // The pirate's radius-3 collider at z 60 is met at z 57, which is 0.57 s of flight.
            Assert.InRange(Time.time, 0.5f, 0.65f);                     // 57 m at 100 m/s
            Assert.Equal(100f, rock.CurrentHealth);
            Assert.Equal(60f, pirate.CurrentHealth);
            Assert.Equal(57f, GameObject.Find("Impact(Clone)").transform.position.z, 3);
        }

        [Fact]
        public void Projectile_DamagesEnemyAIWithoutHealth_SparesRemotePlayers_AndExpiresAfterFiveSeconds()
        {
            var prefab = EngineLoop.CreatePrefab("Bolt");
            prefab.AddComponent<Projectile>();
            // A null config gives an EnemyAI without Health, so the hit has to reach the AI's own
            // damage handling.
            var pirate = Enemy("Pirate", new Vector3(0f, 0f, 40f), null);
            int died = 0;
            pirate.OnDied += _ => died++;
            var ghost = Target("Rex", new Vector3(40f, 0f, 0f), "RemotePlayer");
            ghost.gameObject.AddComponent<RemotePlayerShip>();
            // Both layers are in the mask, so the shot at the ghost does hit it and is consumed,
            // yet its hull must stay untouched.
            int mask = LayerMask.GetMask("Enemy", "RemotePlayer");
            Projectile Fire(Vector3 dir)
            {
                var p = Object.Instantiate(prefab).GetComponent<Projectile>();
                p.Initialize(500f, 100f, mask, dir);
                return p;
            }
            var atPirate = Fire(Vector3.forward);
            var atGhost = Fire(Vector3.right);
            var astray = Fire(Vector3.back);

            Assert.True(EngineLoop.RunUntil(() => atPirate == null && atGhost == null, 1f));
            Assert.Equal(EnemyState.Dead, pirate.CurrentState);
            Assert.False(pirate.gameObject.activeSelf);
            Assert.Equal(1, died);
            Assert.Equal(100f, ghost.CurrentHealth);                   // the server deals damage to players

            // The stray bolt never hits anything. It must still exist at 4.9 s and be gone by 5.1
            // s, bracketing a five-second lifetime.
            EngineLoop.Run(4.9f - Time.time);
            Assert.True(astray != null);
            EngineLoop.Run(0.2f);
            Assert.True(astray == null);
        }

        // ── Enemy AI and shooting (5.9, 5.10) ────────────────────────────────

        [Fact]
        public void EnemyAI_PatrolsChasesCallsForHelpAttacksInOrbitAndDies()
        {
            // At 1000 m the player is beyond the 300 m detection range, so both ships begin on
            // patrol.
            var player = Target("PlayerShip", new Vector3(0f, 0f, 1000f), "Player");
            player.gameObject.tag = "Player";
            var config = Config();
            config.callsForHelp = true;
            config.helpCallRadius = 200f;
            config.movementStyle = MovementStyle.Orbit;
            var pirate = Enemy("Pirate", Vector3.zero, config);
            // The wingman sits 150 m from the pirate, inside its 200 m help radius.
            var wingman = Enemy("Wingman", new Vector3(0f, 0f, -150f), Config());
            var died = new List<EnemyAI>();
            pirate.OnDied += died.Add;

            EngineLoop.Run(1f);
            Assert.Equal((EnemyState.Patrol, EnemyState.Patrol), (pirate.CurrentState, wingman.CurrentState));
            Assert.NotEqual(Vector3.zero, pirate.transform.position);

            // The pirate, near the origin, sees the player at about 250 m. The wingman is 400 m
            // away and can only be chasing in the same step because the pirate called it.
            player.transform.position = new Vector3(0f, 0f, 250f);      // 400 m from the wingman: out of its sight
            EngineLoop.Step();
            Assert.Equal((EnemyState.Chase, EnemyState.Chase), (pirate.CurrentState, wingman.CurrentState));

            // Attack begins inside the 100 m attack range.
            Assert.True(EngineLoop.RunUntil(() => pirate.CurrentState == EnemyState.Attack, 20f));
            Vector3 bearing = pirate.transform.position - player.transform.position;
            EngineLoop.Run(2f);
            Vector3 later = pirate.transform.position - player.transform.position;
            Assert.True(Vector3.Angle(bearing, later) > 10f);            // circles the player
            // The orbit keeps the pirate between 60 and 150 m while its bearing sweeps over 10° in
            // two seconds.
            Assert.InRange(later.magnitude, 60f, 150f);

            // 499 of 500 leaves 1 hull, so the ship stays active.
            pirate.TakeDamage(499f);
            Assert.True(pirate.gameObject.activeSelf);
            pirate.TakeDamage(1f);
            // A hit on an already dead ship must not raise OnDied again; the list must hold the
            // pirate once.
            pirate.TakeDamage(50f);
            Assert.Equal(EnemyState.Dead, pirate.CurrentState);
            Assert.False(pirate.gameObject.activeSelf);
            Assert.Equal(new[] { pirate }, died);
        }

        [Fact]
        public void EnemyAI_CowardFleesUnderHalfHull_OthersAtTheirFleePercent()
        {
            var player = Target("PlayerShip", new Vector3(0f, 0f, 80f), "Player");
            player.gameObject.tag = "Player";
            var cowardly = Config();
            cowardly.personality = AIPersonality.Coward;
            var brave = Config();
            brave.fleeAtHpPercent = 0.2f;
            var coward = Enemy("Coward", Vector3.zero, cowardly);
            var pirate = Enemy("Pirate", new Vector3(0f, 0f, 10f), brave);
            Assert.True(EngineLoop.RunUntil(() => coward.CurrentState == EnemyState.Attack && pirate.CurrentState == EnemyState.Attack, 2f));

            // 260 of 500 leaves 240. That is under half for the coward but still 48 % for the
            // pirate, above its 20 % flee mark.
            coward.TakeDamage(260f);
            pirate.TakeDamage(260f);
            EngineLoop.Step();
            Assert.Equal(EnemyState.Flee, coward.CurrentState);
            Assert.Equal(EnemyState.Attack, pirate.CurrentState);
            pirate.TakeDamage(150f);                                    // 90 of 500 left: under 20 %
            EngineLoop.Step();
            Assert.Equal(EnemyState.Flee, pirate.CurrentState);

            float before = Vector3.Distance(coward.transform.position, player.transform.position);
            EngineLoop.Run(2f);
            // The coward must open the gap by over 20 m in two seconds, which shows the flee state
            // moves it away from the player.
            Assert.True(Vector3.Distance(coward.transform.position, player.transform.position) > before + 20f);
        }

        [Fact]
        public void EnemyAI_HurtBeforeItSawThePlayer_PatrolsOn_AndFleesOnceItSeesHim()
        {
            var player = Target("PlayerShip", new Vector3(0f, 0f, 1000f), "Player");
            player.gameObject.tag = "Player";
            var config = Config();
            config.fleeAtHpPercent = 0.2f;
            var pirate = Enemy("Pirate", Vector3.zero, config);
            // At 10 % hull it is under its 20 % flee mark, but with no player in sight it keeps
            // patrolling.
            pirate.TakeDamage(450f);                                    // 50 of 500 left, nothing to flee from
            EngineLoop.Run(1f);
            Assert.Equal(EnemyState.Patrol, pirate.CurrentState);
            Assert.NotEqual(Vector3.zero, pirate.transform.position);

            // 200 m is inside the 300 m detection range; seeing the player turns the low hull into
            // a flight.
            player.transform.position = new Vector3(0f, 0f, 200f);
            EngineLoop.Run(0.5f);
            Assert.Equal(EnemyState.Flee, pirate.CurrentState);
        }

        [Fact]
        public void EnemyAI_DefensiveChasesOnlyInsideHalfItsDetectionRangeOrWhenHit_AndAllGiveUpBeyondAbandonRange()
        {
            var player = Target("PlayerShip", new Vector3(0f, 0f, 200f), "Player");
            player.gameObject.tag = "Player";
            var config = Config();
            config.personality = AIPersonality.Defensive;
            // A 5 m patrol radius keeps both ships near their start points, so the distances below
            // stay as written.
            config.patrolRadius = 5f;
            var guard = Enemy("Guard", Vector3.zero, config);
            // The sentry is 250 m from the player: inside detection range but outside the
            // defensive 150 m.
            var sentry = Enemy("Sentry", new Vector3(0f, 0f, 450f), config);
            EngineLoop.Run(0.5f);
            Assert.Equal(EnemyState.Patrol, guard.CurrentState);        // 200 m: seen (300) but not close (150)
            Assert.Equal(EnemyState.Patrol, sentry.CurrentState);

            // Damage switches a defensive ship to Chase at once, inside the TakeDamage call, with
            // no loop step between.
            sentry.TakeDamage(10f);
            Assert.Equal(EnemyState.Chase, sentry.CurrentState);
            // 130 m is inside half the 300 m detection range, so the guard now chases on its own.
            player.transform.position = new Vector3(0f, 0f, 130f);
            EngineLoop.Step();
            Assert.Equal(EnemyState.Chase, guard.CurrentState);

            player.transform.position = new Vector3(0f, 0f, 2000f);     // beyond chaseAbandonRange 600
            EngineLoop.Step();
            Assert.Equal(EnemyState.Patrol, guard.CurrentState);
        }

        [Fact]
        public void EnemyWeapon_FiresEveryEnabledSlotAtTheAIRate_FromAlternatingMuzzles_WithScaledDamage()
        {
            var player = Target("PlayerShip", new Vector3(0f, 0f, 80f), "Player");
            player.gameObject.tag = "Player";
            var config = Config();
            // Damage 10 scaled by 1.5 gives 15 a shot. Stationary movement keeps the muzzles
            // fixed, so the distance checks below can tell them apart.
            config.fireRateModifier = 2f;
            config.damageModifier = 1.5f;
            config.movementStyle = MovementStyle.Stationary;
            var pirate = Enemy("Pirate", Vector3.zero, config);
            var left = Child(pirate.transform, "Left", new Vector3(-2f, 0f, 3f));
            var right = Child(pirate.transform, "Right", new Vector3(2f, 0f, 3f));
            var gun = pirate.gameObject.AddComponent<EnemyWeapon>();
            Set(gun, "slots", new[]
            {
                new EnemyWeapon.WeaponSlot { ammo = Ammo("pirate_gun", AmmunitionType.Kinetic, damage: 10f, fireRate: 0.2f, speed: 300f), muzzles = new[] { left, right } },
                new EnemyWeapon.WeaponSlot { enabled = false, ammo = Ammo("pirate_gun", AmmunitionType.Kinetic) },
            });

            var seen = new List<Projectile>();
            var shots = new List<(float time, string muzzle)>();
            // Each new projectile is tagged with its spawn time and the muzzle it appeared at; "?"
            // marks a spawn at neither muzzle.
            Assert.True(EngineLoop.RunUntil(() =>
            {
                foreach (var p in Projectiles().Where(p => !seen.Contains(p)))
                {
                    seen.Add(p);
                    shots.Add((Time.time, Vector3.Distance(p.transform.position, left.position) < 0.01f ? "L"
                                        : Vector3.Distance(p.transform.position, right.position) < 0.01f ? "R" : "?"));
                }
                return shots.Count == 3;
            }, 5f));
            Assert.Equal(new[] { "L", "R", "L" }, shots.Select(s => s.muzzle));
            Assert.InRange(shots[1].time - shots[0].time, 0.45f, 0.55f);  // 1 / fireRateModifier
            Assert.InRange(shots[2].time - shots[1].time, 0.45f, 0.55f);
            Assert.True(EngineLoop.RunUntil(() => player.CurrentHealth == 55f, 1f));  // 3 × 10 × 1.5, on the Player layer by default
        }

        // ── Remote player ghosts (4.1, 4.3, 4.4) ─────────────────────────────

        [Fact]
        public void RemotePlayer_JoiningTheZone_AppearsAsAStrippedFriendlyGhostWithNameplate()
        {
            // The database knows Viper only, so Ana's Hauler must fall back to the Drifter prefab,
            // told apart by its Hull child.
            var database = ScriptableObject.CreateInstance<ShipDatabase>();
            database.ships.Add(new ShipEntry { shipClass = "Viper", prefab = GhostPrefab("Viper") });
            var fallback = EngineLoop.CreatePrefab("Drifter");
            Child(fallback.transform, "Hull", Vector3.zero);
            JoinZone(fallback, database);
            Peer("""{"type":"hello","username":"Rex","shipClass":"Viper","sector":"alpha-prime"}""");
            Peer("""{"type":"hello","username":"Ana","shipClass":"Hauler","sector":"alpha-prime"}""");
            Assert.True(EngineLoop.RunUntil(() => Ghosts().Length == 2, 10f));

            var rex = Ghosts().Single(g => g.name == "Rex");
            var ana = Ghosts().Single(g => g.name == "Ana");
            Assert.Equal(_server.GetPlayers().Single(p => p.Username == "Rex").Id, rex.PlayerId);
            Assert.NotNull(rex.transform.Find("Muzzle"));                 // Viper from the ship database
            Assert.NotNull(ana.transform.Find("Hull"));                   // unknown class: the fallback ship
            // The ghost loses the prefab's Player tag, so code that looks for the local player by
            // tag cannot pick it.
            Assert.Equal("Untagged", rex.tag);
            int remote = LayerMask.NameToLayer("RemotePlayer");
            // The RemotePlayer layer must reach every child, inactive ones included, so hit masks
            // treat the whole ghost alike.
            Assert.All(rex.GetComponentsInChildren<Transform>(true), t => Assert.Equal(remote, t.gameObject.layer));
            // Steering and weapons from the flyable prefab are disabled, while the ghost object
            // itself stays active.
            Assert.False(rex.GetComponent<MouseSteering>().enabled);
            Assert.False(rex.GetComponent<WeaponSystem>().enabled);
            Assert.True(rex.isActiveAndEnabled);
            // The body is kinematic, so it follows the network poses instead of physics.
            Assert.True(rex.GetComponent<Rigidbody>().isKinematic);
            Assert.NotNull(ana.GetComponent<Health>());
            Assert.Equal(RadarBlipType.Friendly, rex.GetComponent<RadarBlipMarker>().blipType);
            var plate = ana.transform.Find("Nameplate");
            Assert.Equal("Ana", plate.GetComponent<TextMeshPro>().text);
            // The nameplate shows the pilot name 3 m above the ship.
            Assert.Equal(new Vector3(0f, 3f, 0f), plate.localPosition);
        }

        [Fact]
        public void RemotePlayer_Ghost_SnapsToItsFirstPose_GlidesToTheNext_AndMirrorsHullAndEnergy()
        {
            var zone = JoinZone(GhostPrefab("Viper"));
            // With world states paused, the server holds Rex's first pose before any state is
            // sent, so the ghost's first appearance already carries it.
            _server.WorldStatePaused = true;
            var peer = Peer("""{"type":"hello","username":"Rex","sector":"alpha-prime","hull":60,"maxHull":60,"energy":75}""");
            Send(peer, """{"type":"pos","x":100,"y":0,"z":40,"ry":90}""");
            Assert.True(EngineLoop.RunUntil(() => _server.GetPlayers().Any(p => p.Username == "Rex" && p.X == 100f), 10f));
            _server.WorldStatePaused = false;

            Assert.True(EngineLoop.RunUntil(() => Ghost() != null, 10f));
            var ghost = Ghost();
            var health = ghost.GetComponent<Health>();
            Assert.Equal(new Vector3(100f, 0f, 40f), ghost.transform.position);
            Assert.Equal(90f, ghost.transform.eulerAngles.y, 2);
            // Hull, max hull and energy come from the hello line: 60, 60 and 75.
            Assert.Equal((60f, 60f), (health.CurrentHealth, health.MaxHealth));
            Assert.Equal(75, ghost.EnergyCurrent);

            Send(peer, """{"type":"pos","x":100,"y":0,"z":80,"ry":90}""");
            // In the first frame where the ghost has moved off 40 it must still be short of 70 on
            // the way to 80, so it is interpolating toward the pose, not snapping.
            Assert.True(EngineLoop.RunUntil(() => ghost.transform.position.z > 40.01f, 10f));
            Assert.True(ghost.transform.position.z < 70f);               // glides, no jump
            Assert.True(EngineLoop.RunUntil(() => ghost.transform.position.z > 79.9f, 10f));

            // One slot at 10 damage takes Rex from 60 to 50.
            zone.SendFireIntent(ghost.PlayerId, 1, 0, (byte)TargetKind.Player);
            Assert.True(EngineLoop.RunUntil(() => health.CurrentHealth == 50f, 10f));
        }

        [Fact]
        public void RemotePlayerManager_RemovesGhostsUnseenForEightSeconds_ButKeepsDeadOnes()
        {
            var manager = new GameObject("RemotePlayerManager");
            // The manager is built inactive so its prefab field is set before Awake runs on
            // activation.
            manager.SetActive(false);
            var remote = manager.AddComponent<RemotePlayerManager>();
            Set(remote, "remoteShipPrefab", EngineLoop.CreatePrefab("Drifter"));
            manager.SetActive(true);
            remote.SpawnRemotePlayer(2, "", "Rex", 1);
            remote.SpawnRemotePlayer(3, "", "Ana", 1);
            // Ana is marked dead, which must exempt her from the unseen-ghost cleanup.
            remote.SetGhostDead(3, true);
            var none = Array.Empty<RemotePlayerSnapshot>();

            // An empty world state after 7 s leaves Rex in place; after 8.5 s in total he is
            // removed, which brackets an eight-second timeout.
            EngineLoop.Run(7f);
            remote.ApplyWorldState(none, 1);
            EngineLoop.Step();
            Assert.NotNull(remote.GetGhostPosition(2));
            EngineLoop.Run(1.5f);
            remote.ApplyWorldState(none, 1);
            EngineLoop.Step();
            Assert.Null(remote.GetGhostPosition(2));
            Assert.Null(GameObject.Find("Rex"));
            Assert.NotNull(remote.GetGhostPosition(3));
        }

        [Fact]
        public void RemotePlayer_Ghost_HidesOnDeath_ReturnsOnRespawn_AndGoesWhenThePlayerLeaves()
        {
            var zone = JoinZone(GhostPrefab("Viper"));
            var rex = Peer("""{"type":"hello","username":"Rex","sector":"alpha-prime","hull":10}""");
            Send(rex, """{"type":"pos","x":20,"y":0,"z":0,"ry":90}""");
            var manager = RemotePlayerManager.Instance;
            Assert.True(EngineLoop.RunUntil(() => Ghost() != null && Ghost().transform.position.x > 19.99f, 10f));
            var ghost = Ghost();
            uint id = ghost.PlayerId;
            Assert.True(Vector3.Distance(new Vector3(20f, 0f, 0f), manager.GetGhostPosition(id).Value) < 0.01f);
            // The ghost faces ry 90, so its muzzle 4 m ahead lies along +x: x 20 + 4 = 24.
            Assert.True(Vector3.Distance(new Vector3(24f, 0f, 0f), manager.GetGhostMuzzlePosition(id).Value) < 0.01f);

            // 10 damage on a hull of 10 kills Rex on the server, which hides the ghost instead of
            // removing it.
            zone.SendFireIntent(id, 1, 0, (byte)TargetKind.Player);       // 10 damage on hull 10
            Assert.True(EngineLoop.RunUntil(() => !ghost.gameObject.activeSelf, 10f));
            Assert.NotNull(manager.GetGhostPosition(id));
            OnLoop(() => zone.DisconnectAsync());                        // the link drops; the reconnect comes after his respawn
            // Waiting is done on the test thread with SpinWait, because the client is offline and
            // the loop has nothing to advance.
            Assert.True(SpinWait.SpinUntil(() => !_server.GetPlayers().Single(p => p.Username == "Rex").Dead, TimeSpan.FromSeconds(10)));
            OnLoop(() => zone.ConnectAsync("alpha-prime"));
            Assert.True(EngineLoop.RunUntil(() => ghost.gameObject.activeSelf, 120f));    // server respawn after 3 s
            // The respawned ghost comes back at its full hull of 10.
            Assert.Equal(10f, ghost.GetComponent<Health>().CurrentHealth);

            // Closing the only peer socket makes Rex leave the zone, which removes the ghost and
            // its stored positions.
            _peers.Single().Close();
            Assert.True(EngineLoop.RunUntil(() => ghost == null, 10f));
            Assert.Null(manager.GetGhostPosition(id));
            Assert.Null(manager.GetGhostMuzzlePosition(id));
        }

        // ── What the editor and the sector scene hand over ───────────────────

        private static Projectile[] Projectiles() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None);
        /// <summary>
        /// Every RemotePlayerShip in the scene, found afresh on each call.
        /// </summary>
        private static RemotePlayerShip[] Ghosts() => Object.FindObjectsByType<RemotePlayerShip>(FindObjectsSortMode.None);
        /// <summary>
        /// Null when no ghost exists yet. SingleOrDefault throws if there are two, so this is only
        /// used in tests with one remote pilot.
        /// </summary>
        private static RemotePlayerShip Ghost() => Ghosts().SingleOrDefault();

        /// <summary>
        /// Each call builds its own bolt prefab. The fixed start amount of 3 is the magazine size
        /// the weapon tests count down.
        /// </summary>
        private static AmmunitionData Ammo(string dbName, AmmunitionType type, float damage = 10f, float fireRate = 0.5f, float speed = 200f)
        {
            var bolt = EngineLoop.CreatePrefab("Bolt");
            bolt.AddComponent<Projectile>();
            var ammo = ScriptableObject.CreateInstance<AmmunitionData>();
            ammo.dbName = dbName;
            ammo.type = type;
            ammo.damage = damage;
            ammo.fireRate = fireRate;
            ammo.burstCount = 0;
            ammo.startAmount = 3;
            ammo.projectilePrefab = bolt;
            ammo.projectileSpeed = speed;
            return ammo;
        }

        /// <summary>
        /// Loadout entries are appended in the order given, and that order decides which entry
        /// supplies which slot.
        /// </summary>
        private static GameSession Session(params GameSession.WeaponLoadout[] weapons)
        {
            var session = Make<GameSession>();
            session.EquippedWeapons.AddRange(weapons);
            return session;
        }

        /// <summary>
        /// The child is placed by local position, so it moves and turns with its parent.
        /// </summary>
        private static Transform Child(Transform parent, string name, Vector3 local)
        {
            var child = Node(name, parent).transform;
            child.localPosition = local;
            return child;
        }

        /// <summary>The player ship of a sector scene: tag and layer Player; mount 0 with a muzzle 2 m ahead,
        /// mount 1 with two muzzles; projectiles aimed at the Enemy layer.</summary>
        private static WeaponSystem PlayerShip(params AmmunitionData[] ammo)
        {
            // The object stays inactive while mounts, ammo and target mask are set, so the
            // WeaponSystem sees them when it first wakes.
            var ship = new GameObject("PlayerShip") { tag = "Player", layer = LayerMask.NameToLayer("Player") };
            ship.SetActive(false);
            var weapons = ship.AddComponent<WeaponSystem>();
            Set(weapons, "weaponMounts", new List<WeaponSystem.WeaponMount>
            {
                new WeaponSystem.WeaponMount { muzzles = new[] { Child(ship.transform, "Muzzle", new Vector3(0f, 0f, 2f)) } },
                new WeaponSystem.WeaponMount { muzzles = new[] { Child(ship.transform, "PortMuzzle", new Vector3(-2f, 0f, 1f)),
                                                                 Child(ship.transform, "StarboardMuzzle", new Vector3(2f, 0f, 1f)) } },
            });
            Set(weapons, "availableAmmo", ammo);
            // Player projectiles hit the Enemy layer only, which is why ghosts and asteroids in
            // other tests need their own layers.
            Set(weapons, "projectileTargetMask", (LayerMask)LayerMask.GetMask("Enemy"));
            ship.SetActive(true);
            return weapons;
        }

        /// <summary>The ship with its one weapon loaded from the session and switched on.</summary>
        private static WeaponSystem Armed(AmmunitionData ammo, bool enabled = true)
        {
            // The single entry names the ammo by its dbName, so slot 0 always resolves to that
            // ammo on mount 0.
            var session = Session(new GameSession.WeaponLoadout { SlotIndex = 0, WeaponName = ammo.dbName });
            var weapons = PlayerShip(ammo);
            weapons.ApplyLoadout(session.EquippedWeapons);
            weapons.SetSlotEnabled(0, enabled);
            return weapons;
        }

        private static Health Target(string name, Vector3 position, string layer = "Enemy")
        {
            // A radius-3 sphere plus a Health component; the tests read that component's default
            // hull as 100.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            go.transform.position = position;
            go.AddComponent<SphereCollider>().radius = 3f;
            return go.AddComponent<Health>();
        }

        /// <summary>
        /// Detection 300, attack 100, abandon 600, patrol radius 50 with a 0.5 s wait: the
        /// distances used by the AI tests are measured against these.
        /// </summary>
        private static AIBehaviorConfig Config()
        {
            var config = ScriptableObject.CreateInstance<AIBehaviorConfig>();
            config.detectionRange = 300f;
            config.attackRange = 100f;
            config.chaseAbandonRange = 600f;
            config.patrolRadius = 50f;
            config.patrolWaitTime = 0.5f;
            return config;
        }

        /// <summary>An enemy ship as the spawner builds it: collider, layer Enemy, EnemyAI (with its movement
        /// controller and body), then its behaviour config.</summary>
        private static EnemyAI Enemy(string name, Vector3 position, AIBehaviorConfig config)
        {
            // The config is assigned after AddComponent on an active object, in the same order the
            // summary gives for the spawner.
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("Enemy") };
            go.transform.position = position;
            go.AddComponent<SphereCollider>().radius = 5f;
            var ai = go.AddComponent<EnemyAI>();
            ai.config = config;
            return ai;
        }

        /// <summary>A ship prefab as another pilot flies it: tagged Player, steering, a body, a weapon mount
        /// with its muzzle 4 m ahead.</summary>
        private static GameObject GhostPrefab(string name)
        {
            // Tagged Player, with steering and armed: everything the ghost tests expect to be
            // changed or disabled on a remote ship.
            var prefab = EngineLoop.CreatePrefab(name);
            prefab.tag = "Player";
            prefab.AddComponent<SphereCollider>().radius = 4f;
            // Interpolation is set here so the ghost tests start from a body that physics would
            // still move.
            prefab.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
            prefab.AddComponent<MouseSteering>();
            var weapons = prefab.AddComponent<WeaponSystem>();
            Set(weapons, "weaponMounts", new List<WeaponSystem.WeaponMount>
            {
                new WeaponSystem.WeaponMount { muzzles = new[] { Child(prefab.transform, "Muzzle", new Vector3(0f, 0f, 4f)) } },
            });
            return prefab;
        }

        /// <summary>The zone as a sector joins it: the server stand-in, the RemotePlayerManager scene object and a
        /// ZoneClient that connects from inside the loop; returns once the first world state has arrived.</summary>
        private ZoneClient JoinZone(GameObject remoteShipPrefab, ShipDatabase database = null)
        {
            // The server comes first, so the client started by Connect has something to reach in
            // its first frame.
            Server();
            // Kept inactive until both serialized fields are set, so the manager wakes with them
            // in place.
            var manager = Inactive("RemotePlayerManager");
            var remote = manager.AddComponent<RemotePlayerManager>();
            Set(remote, "remoteShipPrefab", remoteShipPrefab);
            Set(remote, "shipDatabase", database);
            manager.SetActive(true);
            var zone = new GameObject("ZoneClient");
            var client = zone.AddComponent<ZoneClient>();
            zone.AddComponent<Connect>();
            // IsWorldSynced turns true once the first world state is applied; zone tests rely on
            // that before adding peers.
            Assert.True(EngineLoop.RunUntil(() => client.IsWorldSynced, 10f));
            return client;
        }

        /// <summary>Another pilot: a raw TCP client speaking the zone line protocol.</summary>
        private TcpClient Peer(string hello)
        {
            var tcp = new TcpClient();
            // The socket is registered before the hello is sent, so it is closed at teardown even
            // if the send throws.
            tcp.Connect(_server.Host, _server.ZonePort);
            _peers.Add(tcp);
            var reader = new StreamReader(tcp.GetStream());
            // A thread of its own: a blocking reader on the pool would starve the server's and client's I/O.
            Task.Factory.StartNew(() => { try { while (reader.ReadLine() != null) { } } catch (Exception) { } }, TaskCreationOptions.LongRunning);
            Send(tcp, hello);
            return tcp;
        }

        private static void Send(TcpClient peer, string line)
        {
            // The zone protocol reads one JSON object per line, so each message ends in a newline.
            var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\n");
            peer.GetStream().Write(bytes, 0, bytes.Length);
        }

        private sealed class Connect : MonoBehaviour
        {
            /// <summary>
            /// ConnectAsync is started on the first frame and its task is discarded; JoinZone waits
            /// on IsWorldSynced instead.
            /// </summary>
            private void Start() => _ = GetComponent<ZoneClient>().ConnectAsync("alpha-prime");
        }

        private sealed class Mover : MonoBehaviour
        {
            public Vector3 velocity;
            /// <summary>
            /// Moves at a steady velocity each frame, scaled by the frame time, so the lock sees a
            /// constant speed.
            /// </summary>
            private void Update() => transform.position += velocity * Time.deltaTime;
        }
    }
}

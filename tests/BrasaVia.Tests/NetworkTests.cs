/*
 * Tests for the zone and chat clients, plus the entity, pickup, remote-ship, nameplate and hull
 * components they feed. Network tests start a server with Server(), create components with Make,
 * and run async client calls on the engine loop through OnLoop. They then poll with Until or step
 * EngineLoop by hand, and check either the server's recorded players and entities or the captured
 * Log lines. Connect is the shared entry point: it joins Alpha and waits for the first world sync,
 * so ghosts can be looked up right away.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using BrasaVia.Core;
using BrasaVia.Network;
using BrasaVia.Weapons;
using TMPro;
using UnityEngine;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>The zone and chat clients against the server stand-in; entity ghosts, pickups, remote ships, nameplates, hull.</summary>
    public class NetworkTests : EngineTest
    {
        private const string Alpha = "alpha-prime";

        /// <summary>
        /// Fails the test unless ConnectAsync returns true and IsWorldSynced turns true within
        /// RunUntil's 20f limit; callers that need their own server id read GetPlayers()[0], which
        /// assumes this is the only player.
        /// </summary>
        private static ZoneClient Connect()
        {
            var zone = Make<ZoneClient>();
            bool ok = false;
            // OnLoop drives the awaited call on the engine loop; the result comes back through the
            // captured ok.
            OnLoop(async () => ok = await zone.ConnectAsync(Alpha));
            Assert.True(ok);
            Assert.True(EngineLoop.RunUntil(() => zone.IsWorldSynced, 20f));
            return zone;
        }

        /// <summary>
        /// Scans every WorldEntityGhost in the scene without sorting and returns null when none has
        /// the id; tests poll for null to see a ghost leave.
        /// </summary>
        private static WorldEntityGhost Ghost(uint id) =>
            UnityEngine.Object.FindObjectsByType<WorldEntityGhost>(FindObjectsSortMode.None).FirstOrDefault(g => g.EntityId == id);

        /// <summary>
        /// Returns null until the server has registered that username, so tests poll with it after
        /// a raw hello.
        /// </summary>
        private Stubs.ZonePlayerInfo Player(string username) => _server.GetPlayers().FirstOrDefault(p => p.Username == username);

        /// <summary>The player's ship as the game tags it: collider, rigidbody, hull.</summary>
        private static Health MakeShip(Vector3 at)
        {
            // Pickups look for the "Player" tag, and the kinematic rigidbody lets trigger contacts
            // happen without physics moving the ship.
            var ship = new GameObject("PlayerShip") { tag = "Player" };
            ship.transform.position = at;
            ship.AddComponent<SphereCollider>().radius = 2f;
            ship.AddComponent<Rigidbody>().isKinematic = true;
            var health = ship.AddComponent<Health>();
            // Tests read 600 as full hull: three 10-point slots from the rival bring it to exactly
            // 570.
            health.Initialize(600f);
            return health;
        }

        // ── Zone connection ──────────────────────────────────────────────────

        [Fact]
        public void Zone_Connect_JoinsWithTheSessionsHello_AndDisconnectLeavesQuietly()
        {
            var server = Server();
            // Marks the sector as server-managed; the test checks that WorldEntityManager reports
            // this while connected and clears it on disconnect.
            server.SetServerManaged("void-nexus");
            // With a null sector, ConnectAsync sends the hello from this session, so the token,
            // ship class and sector must show up on the server's player record.
            var session = Make<GameSession>();
            session.Token = "tok-1";
            session.Username = "Kira";
            session.CurrentShipClass = "Viper";
            session.CurrentSectorKey = "void-nexus";
            var zone = Make<ZoneClient>();
            int connected = 0, lost = 0;
            zone.OnConnected += () => connected++;
            zone.OnDisconnected += () => lost++;

            bool ok = false;
            OnLoop(async () => ok = await zone.ConnectAsync(null));
            Assert.True(ok && zone.IsConnected);
            Assert.Equal(1, connected);
            var me = Player("Kira");
            Assert.Equal(("tok-1", "Viper", "void-nexus"), (me.Token, me.ShipClass, me.Sector));
            Assert.Equal("zone-1", zone.ConnectedZoneId);
            // The zone id the server assigns is copied into the session as well as the client.
            Assert.Equal("zone-1", session.ZoneId);
            Assert.True(WorldEntityManager.IsServerManagedSector("void-nexus"));
            Assert.True(Until(() => zone.IsWorldSynced));

            // Disconnect is client-initiated, so IsConnected must be false as soon as the call
            // returns.
            OnLoop(() => zone.DisconnectAsync());
            Assert.False(zone.IsConnected);
            Assert.False(WorldEntityManager.IsServerManagedSector("void-nexus"));
            // The client's side is done and the loop idles: wait for the server's side in real time.
            Assert.True(SpinWait.SpinUntil(() => server.GetPlayers().Length == 0, TimeSpan.FromSeconds(10)));
            // One extra step gives any queued event a chance to run; a voluntary disconnect must
            // leave OnDisconnected unraised.
            EngineLoop.Step();
            Assert.Equal(0, lost);
        }

        [Fact]
        public void Zone_Connect_WithNoServerListening_FailsAndSendsNothing()
        {
            // FreePort yields a port nothing listens on, and the two PlayerPrefs keys point the
            // client at it.
            int port = FreePort();
            PlayerPrefs.SetString("sc_zone_host", "127.0.0.1");
            PlayerPrefs.SetInt("sc_zone_port", port);
            var zone = Make<ZoneClient>();
            int connected = 0;
            zone.OnConnected += () => connected++;

            // Starts true so that only a real false result passes the next assert.
            bool ok = true;
            OnLoop(async () => ok = await zone.ConnectAsync(Alpha));
            Assert.False(ok);
            Assert.False(zone.IsConnected);
            Assert.Equal(0, connected);
            Assert.Contains(Log, l => l.StartsWith("Warning: [ZoneClient] Verbindung zu 127.0.0.1:" + port + " fehlgeschlagen"));
            // Sending while disconnected returns false instead of throwing.
            Assert.False(zone.SendSectorChange("void-nexus"));
        }

        [Fact]
        public void Zone_ServerDropsTheConnection_RaisesOnDisconnectedOnce()
        {
            var server = Server();
            var zone = Connect();
            int lost = 0;
            zone.OnDisconnected += () => lost++;

            // After the first OnDisconnected, 30 more steps make sure a second one never follows.
            server.DropZoneConnections();
            Assert.True(Until(() => lost > 0));
            for (int i = 0; i < 30; i++) EngineLoop.Step();
            Assert.Equal(1, lost);
            Assert.False(zone.IsConnected);
            Assert.False(zone.IsWorldSynced);
            Assert.False(zone.SendSectorChange("void-nexus"));
        }

        [Fact]
        public void Zone_StreamsPositionAndHeartbeat()
        {
            var server = Server();
            var zone = Connect();

            zone.SendHeartbeat();
            // Tick 42 is the marker the server stores as LastTick; only the yaw of the rotation is
            // checked on its record.
            zone.SendPosition(new Vector3(10f, 20f, 30f), new Vector3(0f, 90f, 0f), 42);
            Assert.True(Until(() => server.GetPlayers().FirstOrDefault()?.LastTick == 42));
            var me = server.GetPlayers()[0];
            Assert.Equal((10f, 20f, 30f, 90f), (me.X, me.Y, me.Z, me.RotY));
            // A world state sent after both lines: had the heartbeat been refused, its error would be logged by now.
            uint marker = server.AddEntity(Alpha, "marker", "npc");
            Assert.True(Until(() => Ghost(marker) != null));
            // Any refusal of either line would have been logged with this text before the marker
            // ghost appeared.
            Assert.DoesNotContain(Log, l => l.Contains("Server-Fehler"));
        }

        [Fact]
        public void Zone_SectorChange_SwapsToTheNewSectorsWorld_WithoutReconnecting()
        {
            var server = Server();
            // One crate in each sector, so the swap can be seen as one ghost leaving and the other
            // arriving.
            uint here = server.AddEntity(Alpha, "crate");
            uint there = server.AddEntity("void-nexus", "crate");
            var zone = Connect();
            uint me = server.GetPlayers()[0].Id;
            Assert.True(Until(() => Ghost(here) != null));

            Assert.True(zone.SendSectorChange("void-nexus"));
            // Asking for a sector change clears the sync flag at once, until the new sector's
            // world arrives.
            Assert.False(zone.IsWorldSynced);
            Assert.True(Until(() => zone.IsWorldSynced && Ghost(there) != null && Ghost(here) == null));
            // Same server id after the change proves the session was reused rather than reopened.
            Assert.Equal((me, "void-nexus"), (server.GetPlayers()[0].Id, server.GetPlayers()[0].Sector));
            Assert.True(zone.IsConnected);
        }

        [Fact]
        public void Zone_DockedAndUndocked_ReachTheServer()
        {
            var server = Server();
            var zone = Connect();
            zone.SendPlayerDocked();
            Assert.True(Until(() => server.GetPlayers()[0].Docked));
            zone.SendPlayerUndocked();
            Assert.True(Until(() => !server.GetPlayers()[0].Docked));
        }

        [Fact]
        public void Zone_FireIntent_DamagesTheTarget_AndAHitOnUsDamagesOurShip()
        {
            var server = Server();
            var zone = Connect();
            var ship = MakeShip(Vector3.zero);
            uint me = server.GetPlayers()[0].Id;
            // A second raw TCP player speaking newline-delimited JSON; AutoFlush sends each line
            // as soon as it is written.
            using var rival = new TcpClient(server.Host, server.ZonePort);
            var rivalOut = new StreamWriter(rival.GetStream()) { AutoFlush = true, NewLine = "\n" };
            rivalOut.WriteLine("{\"type\":\"hello\",\"username\":\"Rival\",\"sector\":\"alpha-prime\",\"hull\":600}");
            Assert.True(Until(() => Player("Rival") != null));

            // slotMask 0b11 sets two slot bits at 10 damage each, so the rival's hull goes 600 →
            // 580; 7 is the tick.
            zone.SendFireIntent(Player("Rival").Id, 0b11, 7, (byte)TargetKind.Player);      // two slots × 10
            Assert.True(Until(() => Player("Rival").Hull == 580f));

            // slotMask 7 sets three bits, so 30 damage reaches our ship: 600 → 570.
            rivalOut.WriteLine("{\"type\":\"fire\",\"targetId\":" + me + ",\"slotMask\":7,\"tick\":1,\"targetKind\":0}");
            Assert.True(Until(() => ship.CurrentHealth < 600f));
            Assert.Equal(570f, ship.CurrentHealth);
        }

        // ── Server-driven entities and pickups ───────────────────────────────

        [Fact]
        public void WorldEntityGhosts_SpawnAndLerpToTheirServerSnapshots_AndLeaveWithThem()
        {
            var server = Server();
            uint id = server.AddEntity(Alpha, "drone", "npc", 0f, 0f, 0f, 90f, npcType: "scout");
            Connect();
            var ghost = Ghost(id);
            Assert.NotNull(ghost);
            // Ghosts are named from template key and id, e.g. "drone_5" for id 5.
            Assert.Equal(("drone", "scout", $"drone_{id}"), (ghost.TemplateKey, ghost.NpcType, ghost.name));
            // Only "pickup" entities get a ServerPickup child; this one is an npc.
            Assert.Null(ghost.GetComponentInChildren<ServerPickup>());

            server.MoveEntity(id, 60f, 0f, 0f, 180f);
            Assert.True(Until(() => ghost.transform.position.x > 0f));
            // The first visible move lands between 1 and 30 on the way to 60, which shows
            // interpolation rather than a teleport.
            Assert.InRange(ghost.transform.position.x, 1f, 30f);           // one frame's lerp, not a jump
            Assert.True(Until(() => ghost.transform.position.x > 59.9f
                                    && Quaternion.Angle(ghost.transform.rotation, Quaternion.Euler(0f, 180f, 0f)) < 0.5f));

            server.RemoveEntity(id);
            // Unity's overloaded == makes a destroyed ghost compare equal to null.
            Assert.True(Until(() => ghost == null));
        }

        [Fact]
        public void Pickup_TouchedByThePlayer_IsRequestedAndTakenOffTheWorld()
        {
            var server = Server();
            uint crate = server.AddEntity(Alpha, "crate", "pickup", 0f, 0f, 50f);
            Connect();
            var ghost = Ghost(crate);
            var pickup = ghost.GetComponentInChildren<ServerPickup>();
            Assert.Equal(crate, pickup.EntityId);
            Assert.True(pickup.GetComponent<Collider>().isTrigger);
            Quaternion before = pickup.transform.rotation;
            EngineLoop.Run(1f);
            // One second of spin gives 45°, checked at precision 0, so the spin rate is 45° per
            // second.
            Assert.Equal(45f, Quaternion.Angle(before, pickup.transform.rotation), 0);      // it spins

            // Placing a tagged ship on the crate triggers the request; the server removes the
            // entity, which destroys the ghost.
            MakeShip(new Vector3(0f, 0f, 50f));
            Assert.True(Until(() => ghost == null && server.GetEntities(Alpha).Length == 0));
            Assert.Contains(Log, l => l.StartsWith($"[ZoneClient] Pickup aufgenommen: Entity {crate}"));
        }

        [Fact]
        public void Pickup_AsksAtMostOncePerSecond_OnlyForThePlayer_AndHearsARefusal()
        {
            var server = Server();
            // An npc entity makes the server refuse the pickup, so the refusal path can be
            // observed.
            uint wreck = server.AddEntity(Alpha, "wreck", "npc");         // the server refuses to hand out an npc
            Connect();
            var container = new GameObject("Container");
            container.AddComponent<SphereCollider>();
            var pickup = container.AddComponent<ServerPickup>();
            pickup.EntityId = wreck;
            var stranger = new GameObject("Asteroid");
            stranger.AddComponent<SphereCollider>();
            stranger.AddComponent<Rigidbody>().isKinematic = true;
            // A second of overlap with an untagged asteroid must send no request.
            EngineLoop.Run(1f);
            Assert.DoesNotContain(Log, l => l.Contains("Pickup-Anfrage"));

            // The tagged root owns the rigidbody while the collider sits on an untagged child, so
            // the pickup has to count the contact as the ship's.
            var root = new GameObject("PlayerShip") { tag = "Player" };    // collider on an untagged child
            root.AddComponent<Rigidbody>().isKinematic = true;
            var hull = new GameObject("Hull");
            hull.transform.SetParent(root.transform, false);
            hull.AddComponent<SphereCollider>();
            EngineLoop.Run(2.5f);
            // Over 2.5 seconds the throttle allows requests near 0, 1 and 2 seconds: three in all.
            Assert.Equal(3, Log.Count(l => l == $"[ZoneClient] Pickup-Anfrage für Entity {wreck} gesendet."));
            Assert.True(Until(() => Log.Contains($"[ZoneClient] Pickup abgelehnt: Entity {wreck}.")));
        }

        // ── Remote ships, nameplates, hull ───────────────────────────────────

        [Fact]
        public void RemotePlayerShip_SnapsFirst_ThenLerps_AndTheHullDrivesItsHealth()
        {
            var go = new GameObject("Rival");
            var health = go.AddComponent<Health>();
            var ship = go.AddComponent<RemotePlayerShip>();
            // Runs without any connection; the snapshots are fed in directly.
            ship.Setup(7);

            // The first snapshot snaps straight to the position, and a hull of 600 sets both
            // current and max health.
            ship.SetSnapshot(new Vector3(100f, 0f, 0f), new Vector3(0f, 90f, 0f), 600, 80);
            Assert.Equal(new Vector3(100f, 0f, 0f), go.transform.position);
            Assert.Equal((600f, 600f), (health.CurrentHealth, health.MaxHealth));

            ship.SetSnapshot(new Vector3(200f, 0f, 0f), new Vector3(0f, 90f, 0f), 450, 50);
            EngineLoop.Step();
            // After one step the ship sits strictly between the old and new x, while health takes
            // 450 at once.
            Assert.InRange(go.transform.position.x, 101f, 199f);
            Assert.Equal(450f, health.CurrentHealth);
            // Energy max stays at the 80 from the first snapshot.
            Assert.Equal((50, 80), (ship.EnergyCurrent, ship.EnergyMax));
            EngineLoop.Run(2f);
            Assert.Equal(200f, go.transform.position.x, 1);

            ship.SetSnapshot(new Vector3(200f, 0f, 0f), Vector3.zero, 500, 50);
            // A hull value that rises (450 → 500) must raise health too, not only lower it.
            Assert.Equal(500f, health.CurrentHealth);
        }

        [Fact]
        public void Nameplate_OverTheShip_FacesTheCamera_ScalesWithDistance_AndHidesFarAway()
        {
            var cam = Make<Camera>("Main Camera");
            // The nameplate finds its camera by the MainCamera tag.
            cam.tag = "MainCamera";
            var ship = new GameObject("Kira") { layer = 9 };
            // The plate is parented to the ship, takes its layer (9) and sits 4 above it.
            var plate = PlayerNameplate.Attach(ship, "Kira", 4f);
            var text = plate.GetComponent<TextMeshPro>();
            Assert.Equal(("Nameplate", "Kira", 9), (plate.name, text.text, plate.gameObject.layer));
            Assert.Same(ship.transform, plate.transform.parent);
            Assert.Equal(new Vector3(0f, 4f, 0f), plate.transform.position);

            cam.transform.position = new Vector3(0f, 4f, -100f);
            EngineLoop.Step();
            // Scale is distance × 0.035, so 100 m gives 3.5; a camera straight behind on +z leaves
            // the rotation at identity.
            Assert.Equal(3.5f, plate.transform.localScale.x, 3);            // 100 m × 0.035
            Assert.True(Quaternion.Angle(Quaternion.identity, plate.transform.rotation) < 0.1f);

            cam.transform.position = new Vector3(0f, 4f, -400f);
            EngineLoop.Step();
            // 400 m would give 14, so 8 is the upper clamp.
            Assert.Equal(8f, plate.transform.localScale.x, 3);
            cam.transform.position = new Vector3(0f, 4f, -600f);
            EngineLoop.Step();
            // At 600 m the text is switched off.
            Assert.False(text.enabled);
            cam.transform.position = new Vector3(0f, 4f, -10f);
            EngineLoop.Step();
            Assert.True(text.enabled);
            // 10 m would give 0.35, so 0.6 is the lower clamp; coming back within range turns the
            // text on again.
            Assert.Equal(0.6f, plate.transform.localScale.x, 3);
        }

        [Fact]
        public void Health_DamageToZeroKillsOnce_HealClamps_HealOrInitializeRevives()
        {
            var health = Make<Health>();
            int deaths = 0;
            health.OnDeath += () => deaths++;
            health.Initialize(100f);

            // Healing at full health clamps to max.
            health.Heal(50f);
            Assert.Equal(100f, health.CurrentHealth);
            health.TakeDamage(60f);
            // The second hit reaches 0 and raises OnDeath; the 10 damage after it must not raise
            // it again.
            health.TakeDamage(60f);
            health.TakeDamage(10f);
            Assert.Equal((0f, 1), (health.CurrentHealth, deaths));

            health.Heal(30f);                      // a respawned remote ghost's hull comes back
            health.TakeDamage(30f);
            // Initialize also revives, so the next lethal hit makes a third death.
            health.Initialize(80f);
            health.TakeDamage(80f);
            Assert.Equal((0f, 3), (health.CurrentHealth, deaths));
        }

        // ── Chat ─────────────────────────────────────────────────────────────

        [Fact]
        public void Chat_ConnectsWithTheToken_LogsLines_AndReportsTheLossOnce()
        {
            var server = Server();
            var chat = Make<ChatClient>();
            int lost = 0;
            chat.OnDisconnected += () => lost++;
            // Connecting with a token registers exactly one chat client on the server.
            OnLoop(() => chat.ConnectAsync("tok-1"));
            Assert.True(chat.IsConnected);
            Assert.Equal(1, server.ChatClientCount);

            using var other = new TcpClient(server.Host, server.ChatPort);
            var otherOut = new StreamWriter(other.GetStream()) { AutoFlush = true, NewLine = "\n" };
            // A raw second client authenticates with its own token before posting to the global
            // channel.
            otherOut.WriteLine("{\"type\":\"auth\",\"token\":\"tok-2\"}");
            otherOut.WriteLine("{\"type\":\"chat\",\"channel\":\"global\",\"text\":\"Hallo\"}");
            // The received line is logged as channel, sender name and text; the sender shows up as
            // Pilot-2.
            Assert.True(Until(() => Log.Contains("[ChatClient] [global] Pilot-2: Hallo")));

            server.DropChatConnections();
            Assert.True(Until(() => lost > 0));
            // As with the zone client, the extra steps check that a dropped chat connection is
            // reported only once.
            for (int i = 0; i < 30; i++) EngineLoop.Step();
            Assert.Equal(1, lost);
            Assert.False(chat.IsConnected);
        }
    }
}

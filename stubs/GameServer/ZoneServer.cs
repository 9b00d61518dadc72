// Stand-in for BrasaVia's game servers: the zone server that the game's ZoneClient talks to. One JSON object per
// line over TCP (no UDP). It keeps the players and entities of each sector from what clients send (and entities that
// tests add), sends each client the world state of its sector 20 times a second, removes a picked-up entity and
// tells the sector, and applies fire intents with the plainest rule (10 hull per enabled weapon slot). It simulates
// nothing else.
//
// Client → server:
//   {"type":"hello","token":"…","username":"…","shipClass":"…","sector":"alpha-prime","zoneId":"zone-1","hull":600,"maxHull":600,"energy":100}
//   {"type":"sector","sector":"void-nexus"}
//   {"type":"pos","x":0,"y":0,"z":0,"rx":0,"ry":90,"rz":0,"tick":12}
//   {"type":"heartbeat"}
//   {"type":"docked"}   {"type":"undocked"}
//   {"type":"pickup","entityId":3}
//   {"type":"fire","targetId":2,"slotMask":3,"tick":7,"targetKind":0}      (targetKind 0 = player, 1 = entity)
//   {"type":"bye"}
// Server → client:
//   {"type":"welcome","playerId":1,"zoneId":"zone-1","sector":"alpha-prime","managedSectors":["…"]}
//   {"type":"world","sector":"alpha-prime","tick":42,"players":[{"id":1,"username":"…","shipClass":"…","x":0,"y":0,"z":0,
//       "rx":0,"ry":0,"rz":0,"hull":600,"maxHull":600,"energy":100,"dead":false,"docked":false}],
//       "entities":[{"entityId":3,"templateKey":"crate","npcType":"","kind":"pickup","x":0,"y":0,"z":0,"yaw":0,"hull":100,"maxHull":100}]}
//   {"type":"sectorChanged","sector":"void-nexus"}
//   {"type":"pickedUp","entityId":3,"playerId":1,"templateKey":"crate"}
//   {"type":"pickupDenied","entityId":3}
//   {"type":"hit","shooterId":1,"targetId":2,"targetKind":0,"damage":20,"hull":580,"dead":false}
//   {"type":"entityDestroyed","entityId":4}
//   {"type":"error","message":"…"}
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal sealed class ZoneServer : LineServer<ZoneServer.Session>
    {
        public const int TickIntervalMs = 50;               // world state 20 times a second
        public const float DamagePerSlot = 10f;
        public const string DefaultSector = "alpha-prime";
        public static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(10);
        public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);   // as the game's comments say
        public static readonly TimeSpan RespawnDelay = TimeSpan.FromSeconds(3);

        private readonly ServerData _data;
        private readonly Dictionary<uint, Session> _players = new Dictionary<uint, Session>();
        private readonly Dictionary<uint, Entity> _entities = new Dictionary<uint, Entity>();
        private readonly HashSet<string> _managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _offlineZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private uint _nextPlayerId = 1;
        private uint _nextEntityId = 1;
        private long _tick;

        public volatile bool WorldStatePaused;

        public ZoneServer(ServerData data)
        {
            _data = data;
            foreach (var z in data.Zones.Values)
                foreach (var s in z.ManagedSectors) _managed.Add(s);
        }

        // ── Lifecycle ─────────────────────────────────────────────────────────
        protected override Session NewSession(LineConnection conn) =>
            new Session { Conn = conn, ConnectedAt = DateTime.UtcNow, LastSeen = DateTime.UtcNow };

        protected override Task PeriodicLoop(CancellationToken ct) => TickLoop(ct);

        private async Task TickLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TickIntervalMs, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                try { Tick(); } catch (Exception) { /* a stand-in keeps running */ }
            }
        }

        private void Tick()
        {
            var toClose = new List<LineConnection>();
            lock (_gate)
            {
                _tick++;
                DateTime now = DateTime.UtcNow;
                foreach (var s in _sessions.Values)
                {
                    if (s.Player == null && now - s.ConnectedAt > HelloTimeout) toClose.Add(s.Conn);
                    else if (s.Player != null && now - s.LastSeen > IdleTimeout) toClose.Add(s.Conn);
                }
                foreach (var s in _players.Values)
                {
                    var p = s.Player;
                    if (p.Dead && now >= p.RespawnAt) { p.Dead = false; p.Hull = p.MaxHull; }
                }
                if (!WorldStatePaused)
                {
                    foreach (var group in _players.Values.GroupBy(s => s.Player.Sector, StringComparer.OrdinalIgnoreCase))
                    {
                        string line = WorldState(group.Key);
                        foreach (var s in group) s.Conn.Send(line);
                    }
                }
            }
            foreach (var c in toClose) c.Close();
        }

        protected override void OnClosed(LineConnection conn)
        {
            lock (_gate)
            {
                if (_sessions.TryGetValue(conn, out var s))
                {
                    _sessions.Remove(conn);
                    if (s.Player != null) _players.Remove(s.Player.Id);
                }
            }
        }

        // ── Messages ──────────────────────────────────────────────────────────
        protected override void OnMessage(LineConnection conn, Session s, string type, JObject msg)
        {
            s.LastSeen = DateTime.UtcNow;

            if (type == "hello") { Hello(s, msg); return; }
            if (type == "bye") { conn.Close(); return; }
            if (s.Player == null) { conn.Send(Error("hello expected")); return; }

            var p = s.Player;
            switch (type)
            {
                case "heartbeat":
                    break;
                case "pos":
                    p.X = F(msg, "x"); p.Y = F(msg, "y"); p.Z = F(msg, "z");
                    p.RotX = F(msg, "rx"); p.RotY = F(msg, "ry"); p.RotZ = F(msg, "rz");
                    p.LastTick = (long?)msg["tick"] ?? p.LastTick;
                    break;
                case "sector":
                {
                    string sector = (string)msg["sector"];
                    if (string.IsNullOrEmpty(sector)) { conn.Send(Error("sector missing")); break; }
                    p.Sector = sector;
                    conn.Send(Json(new JObject { ["type"] = "sectorChanged", ["sector"] = sector }));
                    conn.Send(WorldState(sector));
                    break;
                }
                case "docked":
                    p.Docked = true;
                    break;
                case "undocked":
                    p.Docked = false;
                    break;
                case "pickup":
                    Pickup(s, (uint?)msg["entityId"] ?? 0);
                    break;
                case "fire":
                    Fire(s, (uint?)msg["targetId"] ?? 0, (uint?)msg["slotMask"] ?? 0, (int?)msg["targetKind"] ?? 0);
                    break;
                default:
                    conn.Send(Error("unknown type '" + type + "'"));
                    break;
            }
        }

        private void Hello(Session s, JObject msg)
        {
            if (s.Player != null) { s.Conn.Send(Error("already joined")); return; }

            uint id = _nextPlayerId++;
            string zoneId = (string)msg["zoneId"];
            if (string.IsNullOrEmpty(zoneId)) zoneId = _data.DefaultZoneId;
            float maxHull = F(msg, "maxHull");
            float hull = F(msg, "hull");
            if (maxHull <= 0f) maxHull = hull > 0f ? hull : 600f;
            if (hull <= 0f || hull > maxHull) hull = maxHull;
            float energy = F(msg, "energy");

            string username = (string)msg["username"];
            string sector = (string)msg["sector"];
            s.Player = new Player
            {
                Id = id,
                Token = (string)msg["token"] ?? "",
                Username = string.IsNullOrEmpty(username) ? "Pilot-" + id : username,
                ShipClass = (string)msg["shipClass"] ?? "",
                Sector = string.IsNullOrEmpty(sector) ? DefaultSector : sector,
                ZoneId = zoneId,
                Hull = hull,
                MaxHull = maxHull,
                Energy = energy > 0f ? energy : 100f,
            };
            _players[id] = s;

            s.Conn.Send(Json(new JObject
            {
                ["type"] = "welcome",
                ["playerId"] = id,
                ["zoneId"] = zoneId,
                ["sector"] = s.Player.Sector,
                ["managedSectors"] = new JArray(_managed.OrderBy(x => x).ToArray()),
            }));
            s.Conn.Send(WorldState(s.Player.Sector));
        }

        private void Pickup(Session s, uint entityId)
        {
            var p = s.Player;
            if (!_entities.TryGetValue(entityId, out var e) || e.Kind != "pickup"
                || !string.Equals(e.Sector, p.Sector, StringComparison.OrdinalIgnoreCase) || p.Dead)
            {
                s.Conn.Send(Json(new JObject { ["type"] = "pickupDenied", ["entityId"] = entityId }));
                return;
            }
            _entities.Remove(entityId);
            BroadcastToSector(e.Sector, Json(new JObject
            {
                ["type"] = "pickedUp",
                ["entityId"] = entityId,
                ["playerId"] = p.Id,
                ["templateKey"] = e.TemplateKey,
            }));
        }

        private void Fire(Session s, uint targetId, uint slotMask, int targetKind)
        {
            var shooter = s.Player;
            if (shooter.Dead || shooter.Docked || slotMask == 0) return;
            float damage = DamagePerSlot * BitCount(slotMask);

            if (targetKind == 0)
            {
                if (targetId == shooter.Id || !_players.TryGetValue(targetId, out var ts)) return;
                var t = ts.Player;
                if (t.Dead || t.Docked || !SameSector(t.Sector, shooter.Sector)) return;
                t.Hull = Math.Max(0f, t.Hull - damage);
                if (t.Hull <= 0f) { t.Dead = true; t.RespawnAt = DateTime.UtcNow + RespawnDelay; }
                BroadcastToSector(shooter.Sector, Hit(shooter.Id, targetId, 0, damage, t.Hull, t.Dead));
            }
            else
            {
                if (!_entities.TryGetValue(targetId, out var e) || e.Kind == "pickup" || !SameSector(e.Sector, shooter.Sector)) return;
                e.Hull = Math.Max(0f, e.Hull - damage);
                bool destroyed = e.Hull <= 0f;
                BroadcastToSector(shooter.Sector, Hit(shooter.Id, targetId, 1, damage, e.Hull, destroyed));
                if (destroyed)
                {
                    _entities.Remove(targetId);
                    BroadcastToSector(shooter.Sector, Json(new JObject { ["type"] = "entityDestroyed", ["entityId"] = targetId }));
                }
            }
        }

        // ── World state ───────────────────────────────────────────────────────
        private string WorldState(string sector)
        {
            var players = new JArray();
            foreach (var s in _players.Values.Where(x => SameSector(x.Player.Sector, sector)).OrderBy(x => x.Player.Id))
            {
                var p = s.Player;
                players.Add(new JObject
                {
                    ["id"] = p.Id, ["username"] = p.Username, ["shipClass"] = p.ShipClass,
                    ["x"] = p.X, ["y"] = p.Y, ["z"] = p.Z, ["rx"] = p.RotX, ["ry"] = p.RotY, ["rz"] = p.RotZ,
                    ["hull"] = p.Hull, ["maxHull"] = p.MaxHull, ["energy"] = p.Energy,
                    ["dead"] = p.Dead, ["docked"] = p.Docked,
                });
            }
            var entities = new JArray();
            foreach (var e in _entities.Values.Where(x => SameSector(x.Sector, sector)).OrderBy(x => x.Id))
                entities.Add(EntityJson(e));

            return Json(new JObject
            {
                ["type"] = "world", ["sector"] = sector, ["tick"] = _tick,
                ["players"] = players, ["entities"] = entities,
            });
        }

        private static JObject EntityJson(Entity e) => new JObject
        {
            ["entityId"] = e.Id, ["templateKey"] = e.TemplateKey, ["npcType"] = e.NpcType, ["kind"] = e.Kind,
            ["x"] = e.X, ["y"] = e.Y, ["z"] = e.Z, ["yaw"] = e.Yaw, ["hull"] = e.Hull, ["maxHull"] = e.MaxHull,
        };

        private void BroadcastToSector(string sector, string line)
        {
            foreach (var s in _players.Values)
                if (SameSector(s.Player.Sector, sector)) s.Conn.Send(line);
        }

        // ── Stand-in-only access for tests and the Program ───────────────────
        public uint AddEntity(string sector, string templateKey, string kind, float x, float y, float z, float yaw, string npcType, float hull)
        {
            lock (_gate)
            {
                uint id = _nextEntityId++;
                _entities[id] = new Entity
                {
                    Id = id, Sector = sector ?? DefaultSector, TemplateKey = templateKey ?? "", NpcType = npcType ?? "",
                    Kind = string.IsNullOrEmpty(kind) ? "pickup" : kind,
                    X = x, Y = y, Z = z, Yaw = yaw, Hull = hull > 0f ? hull : 100f, MaxHull = hull > 0f ? hull : 100f,
                };
                return id;
            }
        }

        public bool MoveEntity(uint entityId, float x, float y, float z, float yaw)
        {
            lock (_gate)
            {
                if (!_entities.TryGetValue(entityId, out var e)) return false;
                e.X = x; e.Y = y; e.Z = z; e.Yaw = yaw;
                return true;
            }
        }

        public bool RemoveEntity(uint entityId)
        {
            lock (_gate) return _entities.Remove(entityId);
        }

        public void SetServerManaged(string sector, bool managed)
        {
            lock (_gate) { if (managed) _managed.Add(sector); else _managed.Remove(sector); }
        }

        public void SetZoneOffline(string zoneId, bool offline)
        {
            lock (_gate) { if (offline) _offlineZones.Add(zoneId); else _offlineZones.Remove(zoneId); }
        }

        public bool IsZoneOffline(string zoneId)
        {
            lock (_gate) return _offlineZones.Contains(zoneId ?? "");
        }

        public int PlayerCount(string sector = null, string zoneId = null)
        {
            lock (_gate)
                return _players.Values.Count(s => (sector == null || SameSector(s.Player.Sector, sector))
                                               && (zoneId == null || string.Equals(s.Player.ZoneId, zoneId, StringComparison.OrdinalIgnoreCase)));
        }

        public ZonePlayerInfo[] GetPlayers(string sector)
        {
            lock (_gate)
                return _players.Values.Where(s => sector == null || SameSector(s.Player.Sector, sector))
                    .OrderBy(s => s.Player.Id)
                    .Select(s => s.Player.ToInfo()).ToArray();
        }

        public ZoneEntityInfo[] GetEntities(string sector)
        {
            lock (_gate)
                return _entities.Values.Where(e => sector == null || SameSector(e.Sector, sector))
                    .OrderBy(e => e.Id)
                    .Select(e => e.ToInfo()).ToArray();
        }

        // ── Helpers ───────────────────────────────────────────────────────────
        private static bool SameSector(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        private static float F(JObject o, string key) => (float?)o[key] ?? 0f;
        private static int BitCount(uint v) { int n = 0; while (v != 0) { n += (int)(v & 1); v >>= 1; } return n; }
        private static string Hit(uint shooter, uint target, int kind, float damage, float hull, bool dead) => Json(new JObject
        {
            ["type"] = "hit", ["shooterId"] = shooter, ["targetId"] = target, ["targetKind"] = kind,
            ["damage"] = damage, ["hull"] = hull, ["dead"] = dead,
        });

        internal sealed class Session
        {
            public LineConnection Conn;
            public Player Player;
            public DateTime ConnectedAt;
            public DateTime LastSeen;
        }

        internal sealed class Player
        {
            public uint Id;
            public string Token, Username, ShipClass, Sector, ZoneId;
            public float X, Y, Z, RotX, RotY, RotZ;
            public float Hull, MaxHull, Energy;
            public bool Dead, Docked;
            public DateTime RespawnAt;
            public long LastTick;

            public ZonePlayerInfo ToInfo() => new ZonePlayerInfo
            {
                Id = Id, Token = Token, Username = Username, ShipClass = ShipClass, Sector = Sector, ZoneId = ZoneId,
                X = X, Y = Y, Z = Z, RotX = RotX, RotY = RotY, RotZ = RotZ,
                Hull = Hull, MaxHull = MaxHull, Energy = Energy, Dead = Dead, Docked = Docked, LastTick = LastTick,
            };
        }

        private sealed class Entity
        {
            public uint Id;
            public string Sector, TemplateKey, NpcType, Kind;
            public float X, Y, Z, Yaw, Hull, MaxHull;

            public ZoneEntityInfo ToInfo() => new ZoneEntityInfo
            {
                EntityId = Id, Sector = Sector, TemplateKey = TemplateKey, NpcType = NpcType, Kind = Kind,
                X = X, Y = Y, Z = Z, Yaw = Yaw, Hull = Hull, MaxHull = MaxHull,
            };
        }
    }

    /// <summary>A player as the zone stand-in holds it (a copy).</summary>
    public sealed class ZonePlayerInfo
    {
        public uint Id;
        public string Token, Username, ShipClass, Sector, ZoneId;
        public float X, Y, Z, RotX, RotY, RotZ;
        public float Hull, MaxHull, Energy;
        public bool Dead, Docked;
        public long LastTick;
    }

    /// <summary>An entity as the zone stand-in holds it (a copy).</summary>
    public sealed class ZoneEntityInfo
    {
        public uint EntityId;
        public string Sector, TemplateKey, NpcType, Kind;
        public float X, Y, Z, Yaw, Hull, MaxHull;
    }
}

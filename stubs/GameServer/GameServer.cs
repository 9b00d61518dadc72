// Stand-in for BrasaVia's game servers: the HTTP backend (sc_auth_url) with the master's /assign and /status
// (sc_master_url), the zone server and the chat server. Not the game's code and no game server: it answers from its
// data (Data/*.json) and keeps what it is sent. Everything listens on 127.0.0.1 only. Tests start it in-process:
//     var server = new BrasaVia.Stubs.GameServer(); server.Start();   // free ports
//     PlayerPrefs.SetString("sc_zone_host", server.Host); PlayerPrefs.SetInt("sc_zone_port", server.ZonePort); …
//     string token = server.CreatePlayer("Mira");                     // an account; its token for "Bearer"
//     server.Stop();
using System;
using System.Net;
using System.Net.Sockets;

namespace BrasaVia.Stubs
{
    public sealed class GameServer : IDisposable
    {
        private ServerData _data;
        private ZoneServer _zone;
        private ChatServer _chat;
        private HttpBackend _http;
        private PlayerStore _players;

        /// <summary>The host every part listens on.</summary>
        public string Host => "127.0.0.1";
        public int HttpPort { get; private set; }
        public int ZonePort { get; private set; }
        public int ChatPort { get; private set; }
        /// <summary>Base URL of the HTTP side, e.g. for PlayerPrefs sc_auth_url and sc_master_url.</summary>
        public string HttpUrl => $"http://{Host}:{HttpPort}";
        public bool IsRunning { get; private set; }

        /// <summary>Starts HTTP on httpPort, the zone server on httpPort+1 and the chat server on httpPort+2;
        /// with 0 each part takes a free port.</summary>
        public void Start(int httpPort = 0)
        {
            if (IsRunning) throw new InvalidOperationException("GameServer already running.");
            _data = ServerData.Load();
            _zone = new ZoneServer(_data);
            _chat = new ChatServer();
            _players = new PlayerStore(_data);
            _http = new HttpBackend(_data, _zone, _players);
            try
            {
                _zone.Start(httpPort > 0 ? httpPort + 1 : 0);
                _chat.Start(httpPort > 0 ? httpPort + 2 : 0);
                _http.Start(httpPort > 0 ? httpPort : FreePort());
            }
            catch
            {
                Stop();
                throw;
            }
            HttpPort = _http.Port;
            ZonePort = _zone.Port;
            ChatPort = _chat.Port;
            IsRunning = true;
        }

        /// <summary>Closes every connection and listener.</summary>
        public void Stop()
        {
            _http?.Stop();
            _zone?.Stop();
            _chat?.Stop();
            IsRunning = false;
        }

        public void Dispose() => Stop();

        // ── HTTP backend: stand-in-only access ────────────────────────────────
        /// <summary>Makes an account from Data/player_template.json and returns its bearer token. A new player
        /// (tutorialDone false) starts in the tutorial sector with the tutorial mission active; else in the faction's
        /// home sector (1 alpha-prime, 2 void-nexus, 3 corsair-haven).</summary>
        public string CreatePlayer(string username, int factionId = 1, bool tutorialDone = false, string password = null, string email = null)
            => (_players ?? throw new InvalidOperationException("GameServer not started.")).Create(username, factionId, tutorialDone, password, email);

        /// <summary>Feedback (/feedback) and bug reports (/bug-reports) as they arrived.</summary>
        public System.Collections.Generic.IReadOnlyList<(string path, Newtonsoft.Json.Linq.JObject body)> Reports => _players.Reports;

        /// <summary>Moves the backend's clock on (skill training falls due without waiting).</summary>
        public void AdvanceClock(TimeSpan by) => _players?.AdvanceClock(by);

        // ── Zone: stand-in-only access ────────────────────────────────────────
        /// <summary>Adds a server entity to a sector (kind "pickup", "npc", …); returns its entity id.</summary>
        public uint AddEntity(string sector, string templateKey, string kind = "pickup",
                              float x = 0f, float y = 0f, float z = 0f, float yaw = 0f,
                              string npcType = "", float hull = 100f)
            => _zone.AddEntity(sector, templateKey, kind, x, y, z, yaw, npcType, hull);

        public bool MoveEntity(uint entityId, float x, float y, float z, float yaw = 0f) => _zone.MoveEntity(entityId, x, y, z, yaw);
        public bool RemoveEntity(uint entityId) => _zone.RemoveEntity(entityId);

        /// <summary>Players the zone holds (all sectors when sector is null); copies.</summary>
        public ZonePlayerInfo[] GetPlayers(string sector = null) => _zone.GetPlayers(sector);
        /// <summary>Entities the zone holds (all sectors when sector is null); copies.</summary>
        public ZoneEntityInfo[] GetEntities(string sector = null) => _zone.GetEntities(sector);

        /// <summary>Marks a sector as replicated by the zone (sent in "welcome" as managedSectors).</summary>
        public void SetServerManaged(string sector, bool managed = true) => _zone.SetServerManaged(sector, managed);

        /// <summary>While true the zone sends no world state (the connections stay open).</summary>
        public bool WorldStatePaused
        {
            get => _zone.WorldStatePaused;
            set => _zone.WorldStatePaused = value;
        }

        /// <summary>GET /status reports the zone offline (the zone server itself keeps running).</summary>
        public void SetZoneOffline(string zoneId, bool offline = true) => _zone.SetZoneOffline(zoneId, offline);

        /// <summary>Closes every zone connection; the server keeps listening.</summary>
        public void DropZoneConnections() => _zone.DropAll();

        // ── Chat: stand-in-only access ────────────────────────────────────────
        public int ChatClientCount => _chat.ClientCount;
        public ChatMessageInfo[] ChatHistory => _chat.History;
        /// <summary>Closes every chat connection; the server keeps listening.</summary>
        public void DropChatConnections() => _chat.DropAll();

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}

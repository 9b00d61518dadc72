using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BrasaVia.Core;
using BrasaVia.Weapons;

namespace BrasaVia.Network
{
    /// <summary>
    /// Live-Verbindung zum ZoneServer (eine TCP-Verbindung, ein JSON-Objekt pro Zeile):
    /// Connect mit Hello/Welcome, eigene Position, Sektorwechsel, Andocken, Pickup-Anfragen,
    /// Feuer-Intents; empfängt den WorldState des Sektors (Spieler, Server-Entities).
    /// Sitzt mit dem SectorNetworkController auf demselben Objekt.
    ///
    /// Endpoint: vom Server-Master (SectorNetworkController), sonst Fallback aus PlayerPrefs
    /// <c>sc_zone_host</c> / <c>sc_zone_port</c>. Der UDP-Port bleibt ungenutzt (alles über TCP).
    ///
    /// Socket-I/O läuft auf Hintergrund-Tasks; alles, was Spielobjekte berührt (WorldEntityManager,
    /// GameSession, OnConnected/OnDisconnected), läuft auf dem Main-Thread: ConnectAsync wird dort
    /// aufgerufen und setzt dort fort, eingehende Nachrichten landen in einer Queue, die Update abarbeitet.
    ///
    /// Client → Server: hello {token, username, shipClass, sector, zoneId, hull, maxHull, energy},
    /// sector {sector}, pos {x,y,z,rx,ry,rz,tick}, heartbeat, docked, undocked, pickup {entityId},
    /// fire {targetId, slotMask, tick, targetKind}, bye.
    /// Server → Client: welcome {playerId, zoneId, sector, managedSectors}, world {sector, tick,
    /// players[], entities[]}, sectorChanged, pickedUp {entityId, playerId}, pickupDenied, hit
    /// {shooterId, targetId, targetKind, damage, hull, dead}, entityDestroyed {entityId}, error {message}.
    /// </summary>
    public class ZoneClient : MonoBehaviour
    {
        public static ZoneClient Instance { get; private set; }

        /// <summary>PlayerPrefs: Fallback-Host des ZoneServers (ohne Master-Assignment).</summary>
        private const string HostPrefKey = "sc_zone_host";
        /// <summary>PlayerPrefs: TCP-Port des ZoneServers, wenn keiner übergeben wird.</summary>
        private const string PortPrefKey = "sc_zone_port";
        private const string DefaultHost = "zone.game-host.example";
        private const int DefaultPort = 7777;

        /// <summary>Längste akzeptierte Zeile vom Server (Zeichen).</summary>
        private const int MaxLineChars = 1024 * 1024;

        [Header("Verbindung")]
        [SerializeField, Tooltip("Timeout (Sek.) für Verbindungsaufbau und Handshake.")]
        private float connectTimeoutSec = 5f;

        public bool IsConnected { get; private set; }

        /// <summary>Zone der aktuellen Verbindung ("" wenn unbekannt).</summary>
        public string ConnectedZoneId { get; private set; } = "";

        /// <summary>true, sobald der erste WorldState des aktuellen Sektors angekommen ist.</summary>
        public bool IsWorldSynced { get; private set; }

        /// <summary>Sekunden (unskalierte Spielzeit) seit dem letzten WorldState; negativ vor dem ersten.</summary>
        public float WorldStateAgeSeconds => _lastWorldStateAt < 0f ? -1f : Time.unscaledTime - _lastWorldStateAt;

        public event Action OnConnected;
        /// <summary>Verbindung verloren (TCP-Drop); nicht beim gewollten DisconnectAsync.</summary>
        public event Action OnDisconnected;

        private Connection _conn;
        private bool _connecting;
        /// <summary>
        /// Each connect attempt and each DisconnectAsync bumps this. A connect that finishes under
        /// an older value is discarded.
        /// </summary>
        private int _connectGeneration;
        private string _sectorKey = "";
        private uint _myPlayerId;
        private float _lastWorldStateAt = -1f;
        private bool _destroyed;

        /// <summary>
        /// Filled from background reader tasks and only emptied on the main thread in Update.
        /// </summary>
        private readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();

        /// <summary>Spieler des Sektors aus dem letzten WorldState (id → Name), für Join/Leave.</summary>
        private readonly Dictionary<uint, string> _knownPlayers = new Dictionary<uint, string>();
        /// <summary>
        /// Last dead flag forwarded per id, so SetGhostDead only runs when the flag changes.
        /// </summary>
        private readonly HashSet<uint> _deadPlayers = new HashSet<uint>();

        private void Awake()
        {
            // The most recently awakened instance becomes Instance.
            Instance = this;
        }

        private void Update() => Drain();

        private void OnDestroy()
        {
            _destroyed = true;
            if (Instance == this) Instance = null;
            // The bye is fire-and-forget. _destroyed makes a still-running connect discard its
            // result.
            var conn = _conn;
            _conn = null;
            IsConnected = false;
            if (conn != null)
            {
                WorldEntityManager.SetServerManagedSectors(null);
                _ = conn.CloseGracefullyAsync(Json(new JObject { ["type"] = "bye" }));
            }
        }

        // =====================================================================
        //  Verbinden / Trennen
        // =====================================================================

        /// <summary>
        /// Verbindet mit dem ZoneServer und betritt den Sektor. host null → Fallback-Endpoint
        /// (PlayerPrefs sc_zone_host/sc_zone_port). true, sobald der Server den Spieler
        /// aufgenommen hat (Welcome).
        /// </summary>
        public async Task<bool> ConnectAsync(string sectorKey, string host = null, int tcpPort = 0, int udpPort = 0, string zoneId = "")
        {
            // A second call while connecting fails at once instead of waiting.
            if (_connecting)
            {
                Debug.LogWarning("[ZoneClient] Verbindungsaufbau läuft bereits — Connect ignoriert.");
                return false;
            }
            // A deliberate disconnect, so no OnDisconnected is raised for the old connection.
            if (_conn != null) _ = DisconnectAsync(); // Zustand sofort zurückgesetzt, Schließen läuft im Hintergrund

            var session = GameSession.Instance;
            if (string.IsNullOrEmpty(sectorKey)) sectorKey = session != null ? session.CurrentSectorKey ?? "" : "";
            if (string.IsNullOrEmpty(host)) host = PlayerPrefs.GetString(HostPrefKey, DefaultHost);
            // Port 0 or negative means the PlayerPrefs or default port. udpPort is not used.
            if (tcpPort <= 0) tcpPort = PlayerPrefs.GetInt(PortPrefKey, DefaultPort);
            zoneId = zoneId ?? "";

            string token = session != null ? session.Token : null;
            if (string.IsNullOrEmpty(token)) token = PlayerPrefs.GetString("sc_auth_token", "");
            string hello = Json(new JObject
            {
                ["type"] = "hello",
                ["token"] = token ?? "",
                ["username"] = session != null ? session.Username ?? "" : "",
                ["shipClass"] = session != null ? session.CurrentShipClass ?? "" : "",
                ["sector"] = sectorKey,
                ["zoneId"] = zoneId,
                ["hull"] = session != null ? session.CurrentHP : 0f,
                ["maxHull"] = session != null ? session.MaxHP : 0f,
                ["energy"] = session != null ? session.CurrentEnergy : 0f,
            });

            // Set before the first await, so a call arriving during the await is rejected.
            _connecting = true;
            int generation = ++_connectGeneration;

            Debug.Log($"[ZoneClient] Verbinde mit {host}:{tcpPort} (Sektor '{sectorKey}'"
                      + (string.IsNullOrEmpty(zoneId) ? "" : $", Zone '{zoneId}'") + ")...");

            var conn = new Connection();
            JObject welcome = null;
            string error = null;
            try
            {
                // At least 0.5 s. The timeout covers both the TCP connect and waiting for welcome.
                TimeSpan timeout = TimeSpan.FromSeconds(Mathf.Max(0.5f, connectTimeoutSec));
                // The socket work runs on the thread pool. Awaiting without ConfigureAwait(false)
                // brings FinishConnect back to the calling context.
                welcome = await Task.Run(() => conn.OpenAsync(host, tcpPort, hello, timeout));
            }
            catch (OperationCanceledException)
            {
                // Covers both the timeout and a Close during the handshake.
                error = "Timeout";
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            return FinishConnect(conn, welcome, error, generation, host, tcpPort, sectorKey, zoneId);
        }

        private bool FinishConnect(Connection conn, JObject welcome, string error, int generation,
                                   string host, int tcpPort, string sectorKey, string zoneId)
        {
            // Only the newest attempt may clear _connecting. An older one must not reset the flag
            // of a newer attempt.
            if (generation == _connectGeneration) _connecting = false;

            // A failed, superseded or post-destroy attempt closes only its own connection and
            // leaves all state untouched.
            if (welcome == null || generation != _connectGeneration || _destroyed)
            {
                conn.Close();
                if (welcome == null)
                    Debug.LogWarning($"[ZoneClient] Verbindung zu {host}:{tcpPort} fehlgeschlagen: {error}");
                else
                    Debug.Log("[ZoneClient] Verbindungsaufbau abgebrochen.");
                return false;
            }

            _conn = conn;
            _myPlayerId = (uint?)welcome["playerId"] ?? 0;
            string serverSector = (string)welcome["sector"];
            // The server's sector wins. The requested one is used only if the server sends none.
            _sectorKey = string.IsNullOrEmpty(serverSector) ? sectorKey : serverSector;
            string serverZone = (string)welcome["zoneId"];
            // The opposite precedence to sector: a requested zoneId wins over the server's.
            ConnectedZoneId = !string.IsNullOrEmpty(zoneId) ? zoneId : serverZone ?? "";
            IsConnected = true;
            IsWorldSynced = false;
            _lastWorldStateAt = -1f;
            _knownPlayers.Clear();
            _deadPlayers.Clear();

            var managed = new List<string>();
            // A missing managedSectors gives an empty list. Null is reserved for "not connected".
            if (welcome["managedSectors"] is JArray list)
                foreach (var s in list) managed.Add((string)s);
            WorldEntityManager.SetServerManagedSectors(managed);

            if (GameSession.Instance != null) GameSession.Instance.ZoneId = ConnectedZoneId;

            // Reading starts only after _conn is set. Both callbacks capture conn, so traffic from
            // a replaced connection is dropped later.
            conn.StartReading(
                msg => Enqueue(() => HandleMessage(conn, msg)),
                () => Enqueue(() => HandleLost(conn)));

            Debug.Log($"[ZoneClient] Verbunden: Zone '{ConnectedZoneId}', Sektor '{_sectorKey}', Spieler-ID {_myPlayerId}.");
            // Raised after the state is complete. Handler exceptions are logged and do not fail
            // the connect.
            Raise(OnConnected);
            return true;
        }

        /// <summary>Trennt die Verbindung gewollt (kein OnDisconnected).</summary>
        public Task DisconnectAsync()
        {
            // Makes an in-flight connect discard its result when it finishes.
            _connectGeneration++;
            _connecting = false;

            var conn = _conn;
            _conn = null;
            IsConnected = false;
            IsWorldSynced = false;
            _lastWorldStateAt = -1f;
            _knownPlayers.Clear();
            _deadPlayers.Clear();

            // State is reset even without a connection. ConnectedZoneId is kept for the log.
            if (conn == null) return Task.CompletedTask;

            WorldEntityManager.SetServerManagedSectors(null);
            Debug.Log($"[ZoneClient] Trenne Verbindung zur Zone '{ConnectedZoneId}'.");
            return conn.CloseGracefullyAsync(Json(new JObject { ["type"] = "bye" }));
        }

        private void HandleLost(Connection conn)
        {
            // This comparison is what keeps a deliberate disconnect from raising OnDisconnected.
            if (conn != _conn) return; // gewollt getrennt oder bereits ersetzt

            _conn = null;
            // The reader has ended, but the writer and socket may still be open.
            conn.Close();
            IsConnected = false;
            IsWorldSynced = false;
            _knownPlayers.Clear();
            _deadPlayers.Clear();
            WorldEntityManager.SetServerManagedSectors(null);

            Debug.LogWarning($"[ZoneClient] Verbindung zum ZoneServer verloren (Zone '{ConnectedZoneId}').");
            Raise(OnDisconnected);
        }

        // =====================================================================
        //  Senden
        // =====================================================================

        /// <summary>Hot-Swap auf einen anderen Sektor derselben Zone (ohne Reconnect).
        /// false = nicht gesendet (keine Verbindung).</summary>
        public bool SendSectorChange(string sectorKey)
        {
            if (string.IsNullOrEmpty(sectorKey)) return false;
            // State changes only if the message was handed to the connection.
            if (!Send(new JObject { ["type"] = "sector", ["sector"] = sectorKey })) return false;

            _sectorKey = sectorKey;
            // World messages still tagged with the old sector are dropped until the new one
            // arrives.
            IsWorldSynced = false;
            // Clearing makes every player in the new sector a first sighting. Existing ghosts
            // survive because spawning is idempotent.
            _knownPlayers.Clear();
            _deadPlayers.Clear();
            Debug.Log($"[ZoneClient] Sektorwechsel auf '{sectorKey}' gesendet.");
            return true;
        }

        public void SendHeartbeat()
        {
            Send(new JObject { ["type"] = "heartbeat" });
        }

        public void SendPosition(Vector3 pos, Vector3 eulerAngles, uint tick)
        {
            Send(new JObject
            {
                ["type"] = "pos",
                ["x"] = pos.x, ["y"] = pos.y, ["z"] = pos.z,
                ["rx"] = eulerAngles.x, ["ry"] = eulerAngles.y, ["rz"] = eulerAngles.z,
                ["tick"] = tick,
            });
        }

        public void SendPlayerDocked()
        {
            if (Send(new JObject { ["type"] = "docked" }))
                Debug.Log("[ZoneClient] Angedockt gemeldet.");
        }

        public void SendPlayerUndocked()
        {
            if (Send(new JObject { ["type"] = "undocked" }))
                Debug.Log("[ZoneClient] Abgedockt gemeldet.");
        }

        /// <summary>MsgPickupReq: der Server entscheidet über die Aufnahme.</summary>
        public void SendPickupRequest(uint entityId)
        {
            if (Send(new JObject { ["type"] = "pickup", ["entityId"] = entityId }))
                Debug.Log($"[ZoneClient] Pickup-Anfrage für Entity {entityId} gesendet.");
        }

        /// <summary>Server-autoritativer Feuer-Intent (targetKind: TargetKind.Player/Entity).</summary>
        public void SendFireIntent(uint targetId, uint slotMask, uint tick, byte targetKind)
        {
            Send(new JObject
            {
                ["type"] = "fire",
                ["targetId"] = targetId,
                ["slotMask"] = slotMask,
                ["tick"] = tick,
                ["targetKind"] = targetKind,
            });
        }

        private bool Send(JObject msg)
        {
            var conn = _conn;
            // A connection mid-handshake is not stored in _conn, so nothing can be sent through it
            // from here.
            if (conn == null || !IsConnected) return false;
            return conn.Send(Json(msg));
        }

        // =====================================================================
        //  Empfangen (Main-Thread)
        // =====================================================================

        private void HandleMessage(Connection conn, JObject msg)
        {
            // Messages queued before a reconnect or disconnect belong to an old connection and are
            // dropped.
            if (conn != _conn) return;

            // Unknown types fall through the switch and are ignored.
            string type = (string)msg["type"] ?? "";
            switch (type)
            {
                case "world":
                    HandleWorldState(msg);
                    break;
                case "sectorChanged":
                    Debug.Log($"[ZoneClient] Server bestätigt Sektor '{(string)msg["sector"]}'.");
                    break;
                case "pickedUp":
                {
                    uint entityId = (uint?)msg["entityId"] ?? 0;
                    uint playerId = (uint?)msg["playerId"] ?? 0;
                    // The entity is removed whoever picked it up, not only on our own pickup.
                    WorldEntityManager.Instance?.RemoveEntity(entityId);
                    if (playerId == _myPlayerId)
                        Debug.Log($"[ZoneClient] Pickup aufgenommen: Entity {entityId} ('{(string)msg["templateKey"]}').");
                    break;
                }
                case "pickupDenied":
                    Debug.Log($"[ZoneClient] Pickup abgelehnt: Entity {(uint?)msg["entityId"] ?? 0}.");
                    break;
                case "hit":
                    HandleHit(msg);
                    break;
                case "entityDestroyed":
                    WorldEntityManager.Instance?.RemoveEntity((uint?)msg["entityId"] ?? 0);
                    break;
                case "error":
                    Debug.LogWarning($"[ZoneClient] Server-Fehler: {(string)msg["message"]}");
                    break;
            }
        }

        private void HandleWorldState(JObject msg)
        {
            string sector = (string)msg["sector"] ?? "";
            // Compared case-insensitively with the current sector.
            if (!string.Equals(sector, _sectorKey, StringComparison.OrdinalIgnoreCase)) return; // Nachzügler des alten Sektors

            // Freshness is only updated by world states for the current sector.
            _lastWorldStateAt = Time.unscaledTime;

            // Spieler
            var players = msg["players"] as JArray ?? new JArray();
            // Own and id-0 entries stay in the array. RemotePlayerManager.ApplyWorldState filters
            // them.
            var snaps = new RemotePlayerSnapshot[players.Count];
            var present = new HashSet<uint>();
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                uint id = (uint?)p["id"] ?? 0;
                snaps[i] = new RemotePlayerSnapshot
                {
                    PlayerId = id,
                    X = ReadFloat(p, "x"), Y = ReadFloat(p, "y"), Z = ReadFloat(p, "z"),
                    RotX = ReadFloat(p, "rx"), RotY = ReadFloat(p, "ry"), RotZ = ReadFloat(p, "rz"),
                    Hull = Mathf.RoundToInt(ReadFloat(p, "hull")),
                    Energy = Mathf.RoundToInt(ReadFloat(p, "energy")),
                };
                present.Add(id);

                if (id == 0 || id == _myPlayerId) continue;
                bool firstSeen = !_knownPlayers.ContainsKey(id);
                if (firstSeen)
                {
                    string username = (string)p["username"] ?? "";
                    _knownPlayers[id] = username;
                    Debug.Log($"[ZoneClient] Spieler '{username}' (id={id}, Klasse='{(string)p["shipClass"]}') im Sektor '{sector}'.");
                    RemotePlayerManager.Instance?.SpawnRemotePlayer(id, (string)p["shipClass"] ?? "", username, _myPlayerId);
                }
                bool dead = (bool?)p["dead"] ?? false;
                // Also sent on first sighting, so a ghost that survived a reconnect does not keep
                // a stale hidden state.
                if (firstSeen || dead != _deadPlayers.Contains(id)) // neu auf dieser Verbindung: Zustand an den (evtl. alten) Ghost
                {
                    if (dead) _deadPlayers.Add(id); else _deadPlayers.Remove(id);
                    RemotePlayerManager.Instance?.SetGhostDead(id, dead);
                }
            }
            // Known players missing from this tick count as having left. The list is collected
            // first because _knownPlayers cannot change during enumeration.
            List<uint> left = null;
            foreach (uint id in _knownPlayers.Keys)
                if (!present.Contains(id)) (left ?? (left = new List<uint>())).Add(id);
            if (left != null)
            {
                foreach (uint id in left)
                {
                    Debug.Log($"[ZoneClient] Spieler '{_knownPlayers[id]}' (id={id}) hat den Sektor verlassen.");
                    _knownPlayers.Remove(id);
                    _deadPlayers.Remove(id);
                    RemotePlayerManager.Instance?.RemoveRemotePlayer(id);
                }
            }
            // Applied after spawns and removals, so a ghost spawned this tick gets its first
            // snapshot now and snaps into place.
            RemotePlayerManager.Instance?.ApplyWorldState(snaps, _myPlayerId);

            // Server-Entities
            var entities = msg["entities"] as JArray ?? new JArray();
            var ents = new WorldEntityManager.EntitySnapshot[entities.Count];
            for (int i = 0; i < entities.Count; i++)
            {
                var e = entities[i];
                ents[i] = new WorldEntityManager.EntitySnapshot
                {
                    EntityId = (uint?)e["entityId"] ?? 0,
                    TemplateKey = (string)e["templateKey"] ?? "",
                    NpcType = (string)e["npcType"] ?? "",
                    Kind = (string)e["kind"] ?? "",
                    Position = new Vector3(ReadFloat(e, "x"), ReadFloat(e, "y"), ReadFloat(e, "z")),
                    Yaw = ReadFloat(e, "yaw"),
                };
            }
            var wem = WorldEntityManager.Instance;
            if (wem == null)
            {
                // Created on demand if no scene provides one.
                wem = new GameObject("WorldEntityManager").AddComponent<WorldEntityManager>();
                Debug.Log("[ZoneClient] WorldEntityManager erstellt.");
            }
            wem.ApplyWorldState(ents);

            // Synced only after both players and entities of this tick are applied.
            if (!IsWorldSynced)
            {
                IsWorldSynced = true;
                Debug.Log($"[ZoneClient] Welt synchronisiert: Sektor '{sector}', {players.Count} Spieler, {entities.Count} Entities.");
            }
        }

        /// <summary>Treffer durch einen Feuer-Intent; trifft er uns, nimmt das eigene Schiff den Schaden.</summary>
        private void HandleHit(JObject msg)
        {
            uint targetId = (uint?)msg["targetId"] ?? 0;
            int kind = (int?)msg["targetKind"] ?? 0;
            float damage = ReadFloat(msg, "damage");
            // Only positive damage aimed at our own player is applied. Hits on other players or
            // entities are ignored here.
            if (kind != (int)TargetKind.Player || targetId != _myPlayerId || damage <= 0f) return;

            // The own ship is found by the "Player" tag. That is why ghosts are set to Untagged.
            GameObject ship = GameObject.FindWithTag("Player");
            Health health = ship != null ? ship.GetComponentInParent<Health>() ?? ship.GetComponentInChildren<Health>() : null;
            Debug.Log($"[ZoneClient] Treffer von Spieler {(uint?)msg["shooterId"] ?? 0}: {damage:F0} Schaden.");
            if (health != null) health.TakeDamage(damage);
        }

        // =====================================================================
        //  Main-Thread-Queue
        // =====================================================================

        private void Enqueue(Action action) => _inbox.Enqueue(action);

        /// <summary>Arbeitet die bis jetzt eingegangenen Aktionen auf dem Main-Thread ab.</summary>
        private void Drain()
        {
            // Only actions already queued are run. Anything enqueued meanwhile waits for the next
            // frame, so a flood cannot keep Update looping.
            int n = _inbox.Count;
            while (n-- > 0 && _inbox.TryDequeue(out Action action))
            {
                // One failing action is logged and does not stop the rest.
                try { action(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private static void Raise(Action evt)
        {
            if (evt == null) return;
            try { evt(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>
        /// A missing or null key reads as 0.
        /// </summary>
        private static float ReadFloat(JToken o, string key) => (float?)o[key] ?? 0f;
        private static string Json(JObject o) => o.ToString(Formatting.None);

        // =====================================================================
        //  TCP-Verbindung (Hintergrund-Tasks)
        // =====================================================================

        private sealed class Connection
        {
            private readonly TcpClient _tcp = new TcpClient();
            private readonly CancellationTokenSource _cts = new CancellationTokenSource();
            /// <summary>
            /// At most 1024 queued lines. When full, the oldest line is dropped, so Send never
            /// blocks. WriteLoop is the only reader.
            /// </summary>
            private readonly Channel<string> _outbox = Channel.CreateBounded<string>(
                new BoundedChannelOptions(1024) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
            private readonly byte[] _buffer = new byte[16 * 1024];
            /// <summary>
            /// Sized for the maximum chars from one full buffer, so GetChars cannot overflow it.
            /// </summary>
            private readonly char[] _chars = new char[Encoding.UTF8.GetMaxCharCount(16 * 1024)];
            /// <summary>
            /// A stateful decoder keeps multi-byte UTF-8 sequences that are split across reads.
            /// </summary>
            private readonly Decoder _decoder = Encoding.UTF8.GetDecoder();
            private readonly StringBuilder _line = new StringBuilder();
            /// <summary>
            /// One read can complete several lines. The extras wait here, and lines read along with
            /// welcome reach the reader loop this way.
            /// </summary>
            private readonly Queue<string> _lines = new Queue<string>();
            private NetworkStream _stream;
            private Task _writer = Task.CompletedTask;
            /// <summary>
            /// 0 = open, 1 = closed. It only ever changes once, through Interlocked.Exchange in
            /// Close.
            /// </summary>
            private int _closed;

            /// <summary>TCP-Connect, Hello senden, auf Welcome warten.</summary>
            public async Task<JObject> OpenAsync(string host, int port, string hello, TimeSpan timeout)
            {
                // Cancels on timeout or on Close. The timeout applies to the handshake only; the
                // reader loop uses _cts alone.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                timeoutCts.CancelAfter(timeout);
                await _tcp.ConnectAsync(host, port, timeoutCts.Token).ConfigureAwait(false);
                // Small JSON lines go out without Nagle delay.
                _tcp.NoDelay = true;
                _stream = _tcp.GetStream();
                // _stream is set first, because WriteLoop writes to it.
                _writer = Task.Run(WriteLoop);
                Send(hello);

                // Unparsable lines and other types are skipped until welcome, error or timeout.
                while (true)
                {
                    string line = await ReadLineAsync(timeoutCts.Token).ConfigureAwait(false);
                    if (line == null) throw new IOException("Server hat die Verbindung geschlossen");
                    JObject msg;
                    try { msg = JObject.Parse(line); }
                    catch (JsonException) { continue; }
                    string type = (string)msg["type"];
                    if (type == "welcome") return msg;
                    if (type == "error") throw new IOException((string)msg["message"] ?? "Server-Fehler");
                }
            }

            /// <summary>Liest ab jetzt im Hintergrund; onMessage je Zeile, onLost einmal am Ende.</summary>
            public void StartReading(Action<JObject> onMessage, Action onLost)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        while (true)
                        {
                            string line = await ReadLineAsync(_cts.Token).ConfigureAwait(false);
                            if (line == null) break;
                            JObject msg;
                            try { msg = JObject.Parse(line); }
                            catch (JsonException) { continue; }
                            // Called on a background thread. ZoneClient only enqueues from here.
                            onMessage(msg);
                        }
                    }
                    catch (Exception)
                    {
                        // Reset, Abbruch oder Close: die Verbindung ist zu Ende.
                    }
                    // Runs once per reader, after a clean end of stream as well as after an error.
                    onLost();
                });
            }

            public bool Send(string line)
            {
                if (Volatile.Read(ref _closed) != 0) return false;
                // Fails once the outbox is completed.
                return _outbox.Writer.TryWrite(line);
            }

            /// <summary>Sendet noch die letzte Zeile (kurz gewartet) und schließt.</summary>
            public async Task CloseGracefullyAsync(string lastLine)
            {
                if (Volatile.Read(ref _closed) == 0 && _stream != null)
                {
                    // Queues the bye, completes the channel so WriteLoop flushes and exits, then
                    // waits at most 1 s.
                    Send(lastLine);
                    _outbox.Writer.TryComplete();
                    await Task.WhenAny(_writer, Task.Delay(1000)).ConfigureAwait(false);
                }
                Close();
            }

            public void Close()
            {
                // Only the first call does anything.
                if (Interlocked.Exchange(ref _closed, 1) != 0) return;
                // Cancelling ends the reader and the writer.
                try { _cts.Cancel(); } catch (ObjectDisposedException) { }
                _outbox.Writer.TryComplete();
                try { _tcp.Close(); } catch (Exception) { }
            }

            private async Task WriteLoop()
            {
                try
                {
                    // Ends when the completed channel is drained. Cancellation ends it earlier and
                    // may drop queued lines.
                    await foreach (string text in _outbox.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
                    {
                        // One JSON object per line, terminated by '\n'.
                        byte[] bytes = Encoding.UTF8.GetBytes(text + "\n");
                        await _stream.WriteAsync(bytes, 0, bytes.Length, _cts.Token).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // A write failure closes the whole connection. The reader then fails and
                    // reports the loss.
                    Close();
                }
            }

            /// <summary>Nächste Zeile (ohne '\n'); null bei Verbindungsende.</summary>
            private async Task<string> ReadLineAsync(CancellationToken ct)
            {
                while (_lines.Count == 0)
                {
                    int n = await _stream.ReadAsync(_buffer, 0, _buffer.Length, ct).ConfigureAwait(false);
                    // 0 bytes means the peer closed. A partial line still in _line is discarded.
                    if (n <= 0) return null;
                    int c = _decoder.GetChars(_buffer, 0, n, _chars, 0);
                    for (int i = 0; i < c; i++)
                    {
                        char ch = _chars[i];
                        if (ch == '\n')
                        {
                            // A trailing '\r' is removed, so CRLF works too. Empty lines are
                            // skipped.
                            string text = _line.ToString().TrimEnd('\r');
                            _line.Clear();
                            if (text.Length > 0) _lines.Enqueue(text);
                        }
                        else
                        {
                            // More than 1,048,576 characters without '\n' throws. In the reader
                            // loop this ends the connection as lost.
                            if (_line.Length >= MaxLineChars) throw new IOException("Zeile zu lang");
                            _line.Append(ch);
                        }
                    }
                }
                return _lines.Dequeue();
            }
        }
    }
}

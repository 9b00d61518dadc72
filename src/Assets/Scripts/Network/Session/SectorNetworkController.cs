/*
 * Keeps the single zone connection matched to the session's current sector as the game state
 * changes. Entering Playing connects when no connection exists. BeginSectorConnect starts the same
 * routine without that check. The routine asks the master service which zone hosts the sector,
 * then either switches sector on the open connection or disconnects and reconnects to the assigned
 * endpoint. If no assignment is available, it falls back to a connect with no endpoint. While
 * connected, Update sends the ship's position at a fixed rate, or a heartbeat when there is no
 * ship.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using BrasaVia.Core;

namespace BrasaVia.Network
{
    /// <summary>
    /// Sector-Gateway-Verwaltung (Live-Welt): ZoneClient hält EINE
    /// Verbindung aufrecht; bei Sektorwechsel auf derselben Zone wird KEIN
    /// reconnect gemacht, sondern per SetSector umgeschaltet. Liegt der
    /// Sektor auf einer anderen Zone, wird die Verbindung gewechselt.
    /// </summary>
    [RequireComponent(typeof(ZoneClient))]
    public class SectorNetworkController : MonoBehaviour
    {
        /// <summary>Auflösung Sektor → Gateway-Endpoint (GET /assign):
        /// Zone-ID, Host sowie TCP- und UDP-Port.</summary>
        private readonly struct ZoneAssignment
        {
            public readonly string ZoneId;
            public readonly string Host;
            public readonly int TcpPort;
            public readonly int UdpPort;

            public ZoneAssignment(string zoneId, string host, int tcpPort, int udpPort)
            {
                ZoneId = zoneId;
                Host = host;
                TcpPort = tcpPort;
                UdpPort = udpPort;
            }
        }

        /// <summary>
        /// JsonUtility needs the class marked Serializable and fills fields by matching JSON key
        /// names, so these field names must stay equal to the keys of the /assign response.
        /// </summary>
        [Serializable]
        private class AssignResponse
        {
            public int tcpPort;
            public int udpPort;
            public string zoneId = "";
            public string zoneName = "";
            public string host = "";
            public string zoneType = "";
        }
        /// <summary>
        /// 20 Hz gives a send interval of 0.05 s. Values of zero or below also fall back to 0.05 s
        /// in Update.
        /// </summary>
        [SerializeField, Tooltip("Sende-Rate der eigenen Position in Hz.")]
        private float positionSendHz = 20f;
        [SerializeField, Tooltip("Intervall (Sek.) für Heartbeat ohne Schiff (z.B. angedockt) — deutlich unter dem Server-Idle-Timeout (30s).")]
        private float heartbeatIntervalSec = 5f;

        /// <summary>
        /// The last Awake to run sets Instance. OnDestroy clears it only while it still points at
        /// this component.
        /// </summary>
        public static SectorNetworkController Instance { get; private set; }

        /// <summary>
        /// Post-incremented with each position send, so the first packet carries 0. As a uint it
        /// wraps to 0 after its maximum.
        /// </summary>
        private uint _tick;
        /// <summary>
        /// Shared by the heartbeat and position branches in Update, so time accumulated in one
        /// branch carries over when the ship appears or disappears.
        /// </summary>
        private float _sendTimer;
        /// <summary>
        /// Set for the whole duration of ConnectOrSwitchRoutine. A call that arrives meanwhile
        /// returns at once instead of waiting.
        /// </summary>
        private bool _connecting;
        private bool _sendLogged;
        private float _noShipWarnTimer;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Subscribes only if GameStateManager already exists when this component is enabled.
        /// OnDisable removes the same handler.
        /// </summary>
        private void OnEnable()
        {
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged += OnStateChanged;
        }

        private void OnDisable()
        {
            if (GameStateManager.Instance != null)
                GameStateManager.Instance.OnStateChanged -= OnStateChanged;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Only the target state matters here. States not listed in the switch trigger nothing.
        /// </summary>
        private void OnStateChanged(GameStateManager.GameState from, GameStateManager.GameState to)
        {
            switch (to)
            {
                case GameStateManager.GameState.Playing:
                    TryConnect();
                    break;
                case GameStateManager.GameState.LoadingSector:
                case GameStateManager.GameState.Transitioning:
                case GameStateManager.GameState.Docking:
                    // Sektorwechsel/Andocken: Ghosts des verlassenen Sektors aufräumen.
                    ClearWorldVisuals();
                    break;
                case GameStateManager.GameState.LoggingOut:
                    // Explizites Ausloggen: sauber trennen.
                    Teardown();
                    break;
                case GameStateManager.GameState.Paused:
                case GameStateManager.GameState.Docked:
                    // Netz bleibt.
                    break;
            }
        }

        /// <summary>Startet den Gateway-Connect für den aktuellen Sektor der
        /// Session.</summary>
        /// <returns>false, wenn die Session fehlt.</returns>
        public bool BeginSectorConnect()
        {
            var session = GameSession.Instance;
            if (session == null) return false;
            // Fire-and-forget. Unlike TryConnect, this does not skip when already connected, so an
            // open connection goes through the switch logic. It returns true even if the routine
            // then exits because another one is running.
            _ = ConnectOrSwitchRoutine(session.CurrentSectorKey);
            return true;
        }

        private void TryConnect()
        {
            var session = GameSession.Instance;
            if (session == null) return;

            var zone = ZoneClient.Instance;
            // Returning when connected means going back to Playing, for example after Paused, does
            // not reconnect.
            if (zone != null && zone.IsConnected) return;

            _ = ConnectOrSwitchRoutine(session.CurrentSectorKey);
        }

        /// <summary>Primär (Zone-Model): Assignment holen → ist der Sektor auf einer anderen
        /// Zone also neu aufbauen; auf gleicher Zone: Hot-Swap per MsgChangeSector. Fallback (kein Assignment):
        /// bei Verbindung Hot-Swap per MsgChangeSector, sonst Connect auf den Fallback-Endpoint.</summary>
        private async Task ConnectOrSwitchRoutine(string sector)
        {
            var zone = ZoneClient.Instance;
            if (zone == null || _connecting) return;
            _connecting = true;
            try
            {
                // The assignment is fetched before the connection state is checked. A null result
                // selects the fallback paths below.
                var assign = await ResolveZoneAssignmentAsync(sector);

                if (zone.IsConnected)
                {
                    // Stays on the current connection when there is no assignment, no known
                    // current zone id, or the same zone ignoring case. Connected to "zone-a" with
                    // an assignment of "ZONE-A", it hot-swaps. With "zone-b", it disconnects and
                    // reconnects.
                    if (!assign.HasValue
                        || string.IsNullOrEmpty(zone.ConnectedZoneId)
                        || string.Equals(zone.ConnectedZoneId, assign.Value.ZoneId, StringComparison.OrdinalIgnoreCase))
                    {
                        if (zone.SendSectorChange(sector)) return;
                        // If the sector change fails but the link is still up, it gives up without
                        // reconnecting. Only a dropped connection falls through to ConnectAsync.
                        if (zone.IsConnected) return;
                    }
                    else
                    {
                        Debug.Log($"[SectorNetwork] Sektor '{sector}' liegt auf Zone '{assign.Value.ZoneId}' (aktuell '{zone.ConnectedZoneId}') — Verbindung wird gewechselt.");
                        await zone.DisconnectAsync();
                    }
                }

                // The fallback call passes a null host, zero ports and an empty zone id, leaving
                // the choice of endpoint to ZoneClient.
                bool ok = assign.HasValue
                    ? await zone.ConnectAsync(
                        sector,
                        assign.Value.Host,
                        assign.Value.TcpPort,
                        assign.Value.UdpPort,
                        assign.Value.ZoneId)
                    : await zone.ConnectAsync(sector, null, 0, 0, "");

                Debug.Log(ok
                    ? $"[SectorNetwork] ZoneServer verbunden (Sektor '{sector}'"
                      + (assign.HasValue ? $", Zone '{assign.Value.ZoneId}'" : ", Fallback-Endpoint") + ")."
                    : $"[SectorNetwork] ZoneServer-Connect fehlgeschlagen (Sektor '{sector}').");
            }
            finally
            {
                // Runs even when an await throws, so a failed attempt never blocks later connects.
                _connecting = false;
            }
        }

        /// <summary>Server-Master-Basis-URL (PlayerPrefs, Fallback auf Default).</summary>
        private static string MasterBaseUrl =>
            PlayerPrefs.GetString("sc_master_url", "https://api.sector-master.example");

        /// <summary>Sektor-Key → Gateway-Endpoint. Liest aus dem Sektor-Katalog das
        /// Feld `zoneServerId` und die Sektor-Art und fragt den Server-Master (GET /assign).
        /// <para>Fällt der Master aus oder liefert keinen brauchbaren Endpoint, ist das
        /// Ergebnis null — der Connect fällt dann auf <c>sc_zone_host</c> zurück.</para></summary>
        private async Task<ZoneAssignment?> ResolveZoneAssignmentAsync(string sectorKey)
        {
            try
            {
                var sectors = await BackendAPI.GetSectorsAsync();
                var sector = sectors?.Find(s => string.Equals(s.sectorKey, sectorKey, StringComparison.OrdinalIgnoreCase));
                // If the sector key is missing from the catalog, the request goes out with an
                // empty zone and type "sector".
                string zone = sector?.zoneServerId ?? "";
                string type = "sector";
                if (sector != null && string.Equals(sector.sectorType, "instance", StringComparison.OrdinalIgnoreCase))
                    type = "instance";

                // A zoneServerId of "z1" on an instance sector yields
                // "<base>/assign?zone=z1&type=instance". EscapeURL protects reserved characters in
                // the zone id.
                string url = $"{MasterBaseUrl}/assign?zone={UnityWebRequest.EscapeURL(zone)}&type={type}";
                using var req = UnityWebRequest.Get(url);
                req.timeout = 5;
                await req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[FALLBACK] SectorNetwork: Master-Assignment nicht erreichbar ({req.error}) — nutze sc_zone_host.");
                    return null;
                }
                var res = JsonUtility.FromJson<AssignResponse>(req.downloadHandler.text);
                // Only the host and a positive TCP port are validated. The UDP port and zone id
                // pass through as received, even if zero or empty.
                if (res == null || string.IsNullOrEmpty(res.host) || res.tcpPort <= 0)
                {
                    Debug.LogWarning($"[FALLBACK] SectorNetwork: Master-Assignment ohne brauchbaren Endpoint — nutze sc_zone_host.");
                    return null;
                }
                return new ZoneAssignment(res.zoneId, res.host, res.tcpPort, res.udpPort);
            }
            catch (Exception ex)
            {
                // Any exception, including from the catalog fetch, maps to null and triggers the
                // fallback, just like an HTTP failure.
                Debug.LogWarning($"[FALLBACK] SectorNetwork: Master-Assignment fehlgeschlagen ({ex.Message}) — nutze sc_zone_host.");
                return null;
            }
        }

        private void ClearWorldVisuals()
        {
            RemotePlayerManager.Instance?.ClearAll();
            WorldEntityManager.Instance?.ClearAll();
        }

        private void Teardown()
        {
            ClearWorldVisuals();
            var zone = ZoneClient.Instance;
            // The disconnect is started without awaiting, so Teardown returns before the
            // connection is closed.
            if (zone != null && zone.IsConnected)
                _ = zone.DisconnectAsync();
        }

        private void Update()
        {
            var zone = ZoneClient.Instance;
            if (zone == null || !zone.IsConnected) return;

            var ship = PlayerSpawner.CurrentPlayerShip;
            // With no ship, nothing about position is sent. A heartbeat goes out every
            // heartbeatIntervalSec, and a warning is logged about every 3 s.
            if (ship == null)
            {
                _noShipWarnTimer += Time.deltaTime;
                if (_noShipWarnTimer > 3f)
                {
                    _noShipWarnTimer = 0f;
                    Debug.LogWarning("[SectorNetwork] Verbunden, aber kein PlayerShip → sende Heartbeat statt Position.");
                }
                _sendTimer += Time.deltaTime;
                if (_sendTimer < heartbeatIntervalSec) return;
                _sendTimer = 0f;
                zone.SendHeartbeat();
                return;
            }

            _sendTimer += Time.deltaTime;
            float interval = positionSendHz > 0f ? 1f / positionSendHz : 0.05f;
            if (_sendTimer < interval) return;
            // Resetting to zero discards any overshoot. With uneven frame times, the actual send
            // rate therefore falls slightly below positionSendHz.
            _sendTimer = 0f;

            if (!_sendLogged)
            {
                _sendLogged = true;
                Debug.Log($"[SectorNetwork] Position-Send aktiv (Schiff '{ship.name}').");
            }

            // Rotation is sent as Euler angles in degrees, taken straight from the transform.
            zone.SendPosition(ship.transform.position, ship.transform.eulerAngles, _tick++);
        }
    }
}

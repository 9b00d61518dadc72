// Stand-in for BrasaVia's game servers: the HTTP side on http://127.0.0.1:port/, serving both what the code reaches
// under sc_auth_url and under sc_master_url. Answers from Data/*.json; the player paths live in PlayerStore.cs.
// "(token)": "Authorization: Bearer <token>" of an account is required, else 401 {"error":…}.
//   GET /health                      → {"status":"ok"}
//   GET /sectors                     → the sector list (Data/sectors.json; currentPlayers from the zone stand-in)
//   GET /sectors/{key}/objects       → (token) [{id, sectorKey, posX, posY, posZ, rotY, objectType, objectKey, displayName,
//                                      scale, metadata}], metadata a JSON string (Data/sector_objects.json)
//   GET /sectors/{key}/spawns        → [{id, sectorKey, spawnType, posX, posY, posZ, radius, scale, displayLabel, spawnData,
//                                      npc rows: npcType, npcCount, respawnSec, shipPrefab, personality, …}], spawnData a
//                                      JSON string (Data/sector_spawns.json)
//   GET /sectors/{key}/environment   → {skyboxName, ambientColor, fogColor, fogDensity, musicTrack, particleColor,
//                                      particleCount, sunColor, sunIntensity} (Data/environments.json)
//     (an unknown sector key: 404 {"error":…})
//   GET /events/active               → [{id, name, description, eventType, scope, sectorKey, routeSectorKeys, startsAt,
//                                      endsAt, rewardBonus, rewardXp, rewardCredits, rewardMerits, isRunning}]
//   /api/player/…, /api/skills…, /api/missions/…, /missions/…  → PlayerStore (token)
// Master (sc_master_url):
//   GET /assign?zone=…&type=…        → {tcpPort, udpPort, zoneId, zoneName, host, zoneType}: this machine's zone port
//   GET /status                      → {"zones":[{"zoneId":"zone-1","status":"online","zoneName":"Zone 1","players":0}]}
// Anything else: 404 {"error":"not found"}.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal sealed class HttpBackend
    {
        private readonly ServerData _data;
        private readonly ZoneServer _zone;
        private readonly PlayerStore _players;
        private HttpListener _listener;

        public int Port { get; private set; }

        public HttpBackend(ServerData data, ZoneServer zone, PlayerStore players)
        {
            _data = data;
            _zone = zone;
            _players = players;
        }

        public void Start(int port)
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Port = port;
            _ = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            try { _listener?.Stop(); } catch (Exception) { }
            try { _listener?.Close(); } catch (Exception) { }
        }

        private async Task AcceptLoop()
        {
            while (_listener != null && _listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                var req = ctx.Request;
                string path = req.Url.AbsolutePath.TrimEnd('/');
                if (path.Length == 0) path = "/";
                string method = req.HttpMethod.ToUpperInvariant();

                string[] seg = path.Trim('/').Split('/');
                string auth = req.Headers["Authorization"];
                string token = auth != null && auth.StartsWith("Bearer ") && auth.Length > 7 ? auth.Substring(7).Trim() : null;

                if (method == "GET" && path == "/health") { Reply(ctx, 200, new JObject { ["status"] = "ok" }); return; }
                if (method == "GET" && path == "/sectors") { Reply(ctx, 200, Sectors()); return; }
                if (method == "GET" && path == "/events/active") { Reply(ctx, 200, _data.Events); return; }
                if (method == "GET" && path == "/assign") { Reply(ctx, 200, Assign(req.QueryString["zone"], req.QueryString["type"])); return; }
                if (method == "GET" && path == "/status") { Reply(ctx, 200, Status()); return; }
                if (method == "GET" && seg.Length == 3 && seg[0] == "sectors")
                {
                    string key = Uri.UnescapeDataString(seg[1]);
                    if (seg[2] == "objects" && !_players.IsToken(token)) { Reply(ctx, 401, new JObject { ["error"] = "Nicht angemeldet" }); return; }
                    if (!_data.Sectors.Any(s => (string)s["sectorKey"] == key)) { Reply(ctx, 404, new JObject { ["error"] = "Unbekannter Sektor" }); return; }
                    if (seg[2] == "objects") { Reply(ctx, 200, Rows(_data.Objects, key, "metadata")); return; }
                    if (seg[2] == "spawns") { Reply(ctx, 200, Rows(_data.Spawns, key, "spawnData")); return; }
                    if (seg[2] == "environment") { Reply(ctx, 200, _data.Environments[key] ?? _data.Environments["default"]); return; }
                }

                JObject body = new JObject();
                if (req.HasEntityBody)
                {
                    string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                    if (text.Trim().Length > 0)
                    {
                        try { body = JObject.Parse(text); }
                        catch (Newtonsoft.Json.JsonException) { Reply(ctx, 400, new JObject { ["success"] = false, ["error"] = "Ungültiges JSON" }); return; }
                    }
                }
                var answer = _players.Handle(method, seg, token, body, req.QueryString["sectorKey"]);
                if (answer != null) { Reply(ctx, answer.Value.status, answer.Value.body); return; }

                Reply(ctx, 404, new JObject { ["error"] = "not found" });
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, new JObject { ["error"] = ex.Message }); } catch (Exception) { }
            }
        }

        private JArray Sectors()
        {
            var list = (JArray)_data.Sectors.DeepClone();
            foreach (var s in list.OfType<JObject>())
                s["currentPlayers"] = _zone.PlayerCount((string)s["sectorKey"]);
            return list;
        }

        /// <summary>A sector's rows with one nested object sent as a JSON string, as the game's JsonUtility reads it.</summary>
        private static JArray Rows(JObject bySector, string key, string nested)
        {
            var rows = (JArray)(bySector[key]?.DeepClone() ?? new JArray());
            foreach (JObject r in rows)
            {
                r["sectorKey"] = key;
                r[nested] = (r[nested] ?? new JObject()).ToString(Formatting.None);
            }
            return rows;
        }

        private JObject Assign(string zone, string type)
        {
            string zoneId = string.IsNullOrEmpty(zone) ? _data.DefaultZoneId : zone;
            string zoneName = _data.Zones.TryGetValue(zoneId, out var info) && !string.IsNullOrEmpty(info.ZoneName)
                ? info.ZoneName : zoneId;
            return new JObject
            {
                ["tcpPort"] = _zone.Port,
                ["udpPort"] = _zone.Port,          // no UDP listens; the number only fills the answer
                ["zoneId"] = zoneId,
                ["zoneName"] = zoneName,
                ["host"] = "127.0.0.1",
                ["zoneType"] = string.IsNullOrEmpty(type) ? "sector" : type,
            };
        }

        private JObject Status()
        {
            var zones = new JArray();
            foreach (var z in _data.Zones.Values)
            {
                zones.Add(new JObject
                {
                    ["zoneId"] = z.ZoneId,
                    ["status"] = _zone.IsZoneOffline(z.ZoneId) ? "offline" : "online",
                    ["zoneName"] = z.ZoneName,
                    ["players"] = _zone.PlayerCount(null, z.ZoneId),
                });
            }
            return new JObject { ["zones"] = zones };
        }

        private static void Reply(HttpListenerContext ctx, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            var res = ctx.Response;
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes, 0, bytes.Length);
            res.OutputStream.Close();
        }
    }
}

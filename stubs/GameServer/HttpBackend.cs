// Stand-in for BrasaVia's game servers (zone and chat now; the HTTP backend and the master server come in later
// issues): the HTTP side, on http://127.0.0.1:port/. For now only what the zone flow needs:
//   GET /sectors                 → the sector list (Data/sectors.json; currentPlayers from the zone stand-in)
//   GET /assign?zone=…&type=…    → {tcpPort, udpPort, zoneId, zoneName, host, zoneType}: this machine's zone port
//   GET /status                  → {"zones":[{"zoneId":"zone-1","status":"online","zoneName":"Zone 1","players":0}]}
// Anything else: 404 {"error":"not found"}.
using System;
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
        private HttpListener _listener;

        public int Port { get; private set; }

        public HttpBackend(ServerData data, ZoneServer zone)
        {
            _data = data;
            _zone = zone;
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

                if (method == "GET" && path == "/sectors") { Reply(ctx, 200, Sectors()); return; }
                if (method == "GET" && path == "/assign") { Reply(ctx, 200, Assign(req.QueryString["zone"], req.QueryString["type"])); return; }
                if (method == "GET" && path == "/status") { Reply(ctx, 200, Status()); return; }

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

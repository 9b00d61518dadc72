// Stand-in for BrasaVia's game servers: the TCP plumbing the zone and chat servers share — a loopback listener, one
// session per LineConnection (at most MaxClients), the accept loop and one periodic task of the server's own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal abstract class LineServer<TSession>
    {
        public const int MaxClients = 64;

        protected readonly object _gate = new object();
        protected readonly Dictionary<LineConnection, TSession> _sessions = new Dictionary<LineConnection, TSession>();
        private TcpListener _listener;
        private CancellationTokenSource _cts;

        public int Port { get; private set; }

        public void Start(int port)
        {
            _cts = new CancellationTokenSource();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = Task.Run(() => AcceptLoop(_cts.Token));
            _ = Task.Run(() => PeriodicLoop(_cts.Token));
        }

        public void Stop()
        {
            _cts?.Cancel();
            try { _listener?.Stop(); } catch (Exception) { }
            DropAll();
        }

        public void DropAll()
        {
            List<LineConnection> all;
            lock (_gate) all = _sessions.Keys.ToList();
            foreach (var c in all) c.Close();
        }

        /// <summary>The session of a connection just accepted; called under _gate.</summary>
        protected abstract TSession NewSession(LineConnection conn);
        /// <summary>The server's own task beside the accept loop, running until ct is cancelled.</summary>
        protected abstract Task PeriodicLoop(CancellationToken ct);
        /// <summary>One message of a known connection, called under _gate.</summary>
        protected abstract void OnMessage(LineConnection conn, TSession session, string type, JObject msg);
        protected abstract void OnClosed(LineConnection conn);

        private async Task AcceptLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
                catch (Exception) { break; }

                var conn = new LineConnection(tcp);
                bool accepted;
                lock (_gate)
                {
                    accepted = _sessions.Count < MaxClients;
                    if (accepted) _sessions[conn] = NewSession(conn);
                }
                conn.Start(OnLine, OnClosed);
                if (!accepted) conn.SendAndClose(Error("server full"));
            }
        }

        /// <summary>Parses a line and hands it, with the connection's session, to OnMessage.</summary>
        private void OnLine(LineConnection conn, string line)
        {
            JObject msg;
            try { msg = JObject.Parse(line); }
            catch (JsonException) { conn.Send(Error("invalid json")); return; }

            string type = (string)msg["type"] ?? "";
            lock (_gate)
            {
                if (_sessions.TryGetValue(conn, out var session)) OnMessage(conn, session, type, msg);
            }
        }

        protected static string Json(JObject o) => o.ToString(Formatting.None);
        protected static string Error(string message) => Json(new JObject { ["type"] = "error", ["message"] = message });
    }
}

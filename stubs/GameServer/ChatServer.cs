// Stand-in for BrasaVia's game servers: the chat server that the game's ChatClient connects to. One JSON object per
// line over TCP. It accepts a token, answers ok, keeps the connection and passes chat lines on to every connected
// client.
//
// Client → server:
//   {"type":"auth","token":"…"}
//   {"type":"chat","channel":"global","text":"…"}
//   {"type":"ping"}
// Server → client:
//   {"type":"ok","username":"Pilot-1"}
//   {"type":"chat","channel":"global","from":"Pilot-1","text":"…"}
//   {"type":"pong"}
//   {"type":"error","message":"…"}
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal sealed class ChatServer : LineServer<ChatServer.Session>
    {
        public const int HistoryLimit = 100;
        public const int MaxTextChars = 500;
        public static readonly TimeSpan AuthTimeout = TimeSpan.FromSeconds(10);

        private readonly List<ChatMessageInfo> _history = new List<ChatMessageInfo>();
        private int _nextUser = 1;

        public int ClientCount
        {
            get { lock (_gate) return _sessions.Values.Count(s => s.Username != null); }
        }

        public ChatMessageInfo[] History
        {
            get { lock (_gate) return _history.ToArray(); }
        }

        protected override Session NewSession(LineConnection conn) => new Session { ConnectedAt = DateTime.UtcNow };

        protected override Task PeriodicLoop(CancellationToken ct) => AuthWatch(ct);

        private async Task AuthWatch(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(1000, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                List<LineConnection> late;
                lock (_gate)
                    late = _sessions.Where(kv => kv.Value.Username == null && DateTime.UtcNow - kv.Value.ConnectedAt > AuthTimeout)
                                    .Select(kv => kv.Key).ToList();
                foreach (var c in late) c.Close();
            }
        }

        protected override void OnClosed(LineConnection conn)
        {
            lock (_gate) _sessions.Remove(conn);
        }

        protected override void OnMessage(LineConnection conn, Session s, string type, JObject msg)
        {
            if (type == "auth")
            {
                string token = (string)msg["token"];
                if (string.IsNullOrEmpty(token)) { conn.SendAndClose(Error("token missing")); return; }
                if (s.Username == null) s.Username = "Pilot-" + _nextUser++;
                s.Token = token;
                conn.Send(Json(new JObject { ["type"] = "ok", ["username"] = s.Username }));
                return;
            }
            if (s.Username == null) { conn.SendAndClose(Error("auth expected")); return; }

            switch (type)
            {
                case "ping":
                    conn.Send(Json(new JObject { ["type"] = "pong" }));
                    break;
                case "chat":
                {
                    string text = (string)msg["text"] ?? "";
                    if (text.Length > MaxTextChars) text = text.Substring(0, MaxTextChars);
                    string channel = (string)msg["channel"];
                    if (string.IsNullOrEmpty(channel)) channel = "global";
                    var entry = new ChatMessageInfo { Channel = channel, From = s.Username, Text = text };
                    _history.Add(entry);
                    if (_history.Count > HistoryLimit) _history.RemoveAt(0);
                    string outLine = Json(new JObject
                    {
                        ["type"] = "chat", ["channel"] = channel, ["from"] = s.Username, ["text"] = text,
                    });
                    foreach (var kv in _sessions)
                        if (kv.Value.Username != null) kv.Key.Send(outLine);
                    break;
                }
                default:
                    conn.Send(Error("unknown type '" + type + "'"));
                    break;
            }
        }

        internal sealed class Session
        {
            public DateTime ConnectedAt;
            public string Token;
            public string Username;
        }
    }

    /// <summary>A chat line as the chat stand-in kept it.</summary>
    public sealed class ChatMessageInfo
    {
        public string Channel, From, Text;
    }
}

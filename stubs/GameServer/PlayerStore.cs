// Stand-in for BrasaVia's game servers: the player side of the HTTP backend (sc_auth_url). Accounts are made by
// tests (GameServer.CreatePlayer) and kept in memory, seeded from Data/player_template.json, skills.json, missions.json.
// Every path needs "Authorization: Bearer <token>" of an account, else 401. Refusals: 400/404/409 {success:false, error}.
// Rules, and no more: a save is what the next load returns; training takes the trainingSeconds and xpRequired of the
// level it trains to and completes only when due (AdvanceClock moves the clock on), one at a time, a child skill after
// its parent's level 1; a jump needs the player's sector as start, costs one Tylonit per started hop of 100 map units
// and may not exceed maxRange hops; accept and claim change the state.
//   GET  /api/player/load            → player_template.json "player" fields + userId, factionId, username, tutorialDone,
//                                      lastSectorId, quests[{playerMissionId, missionId, currentProgress, requiredProgress, title, description}]
//   POST /api/player/save            {sectorKey, posX/Y/Z, rotY, hullCurrent, energyCurrent, weapons[{slotIndex, ammoCurrent}],
//                                      cargo[{mineralId, quantity}]} → {success}
//   POST /api/player/weapon-groups   {assignments[{slotIndex, fireGroup}]} → {success}
//   GET  /api/player/jump-drive      → {id, name, displayName, tier, maxRange, tankSize, chargeTimeSec, tylonitCurrent}
//   POST /api/player/jump            {fromSectorKey, toSectorKey} → {success, chargeTimeSec, tylonitSpent, toSectorKey}
//   GET  /api/skills                 → {skills[definition + currentLevel, isTraining, trainingFinishesAt, xpInvested], trainingTimes, availableXp}
//   POST /api/skills/train {skillId} → {skillId, trainToLevel, trainingSeconds, xpCost, availableXp, finishesAt}
//   POST /api/skills/complete {skillId} → {skillId, newLevel}
//   GET  /api/missions/daily         → [daily definition + progress, status active|completed|claimed]
//   POST /api/missions/daily/{id}/claim → {success, rewardCredits, rewardXp, rewardTylonit}
//   GET  /missions/active            → {missions[{id, playerMissionId, name, description, mission_type, sector_key, reward_credits,
//                                      reward_xp, objectives[{…definition, progress, completed, spawn_ref_id, radius_trigger}]}]}
//   GET  /missions/available[?sectorKey=k] → [{id, name, description, mission_type, sector_key, target_count, reward_credits,
//                                      reward_xp, min_level, is_repeatable, objective_count}]
//   POST /missions/accept/{id}       → {success, playerMissionId, missionId, missionName}
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal sealed class PlayerStore
    {
        private sealed class Player
        {
            public JObject State;      // the load answer's own fields
            public string Email, Password, Token;
            public JObject JumpDrive;
            public readonly Dictionary<int, Skill> Skills = new Dictionary<int, Skill>();
            public readonly List<(int playerMissionId, JObject mission, Dictionary<int, int> progress)> Active =
                new List<(int, JObject, Dictionary<int, int>)>();
            public readonly Dictionary<int, int> Daily = new Dictionary<int, int>();
            public readonly HashSet<int> Claimed = new HashSet<int>();
        }

        private sealed class Skill { public int Level, XpInvested, TrainTo; public DateTime FinishesAt; }

        private readonly object _gate = new object();
        private readonly ServerData _data;
        private readonly Dictionary<string, Player> _byToken = new Dictionary<string, Player>();
        private readonly List<Player> _players = new List<Player>();
        private int _nextUserId = 1001, _nextPlayerMissionId = 1;
        private TimeSpan _clock = TimeSpan.Zero;

        public PlayerStore(ServerData data) { _data = data; }

        private DateTime Now => DateTime.UtcNow + _clock;
        public bool IsToken(string token) { lock (_gate) return token != null && _byToken.ContainsKey(token); }
        public void AdvanceClock(TimeSpan by) { lock (_gate) _clock += by; }

        /// <summary>Feedback and bug reports as they arrived (path, body).</summary>
        public readonly List<(string path, JObject body)> Reports = new List<(string, JObject)>();

        public string Create(string username, int factionId, bool tutorialDone, string password = null, string email = null)
        {
            if (string.IsNullOrEmpty(username)) throw new ArgumentException("username is empty", nameof(username));
            lock (_gate)
            {
                if (_players.Any(p => (string)p.State["username"] == username))
                    throw new InvalidOperationException("GameServer: player exists: " + username);
                var t = _data.PlayerTemplate;
                var state = (JObject)t["player"].DeepClone();
                string home = (string)t["factionHomes"][factionId.ToString(CultureInfo.InvariantCulture)] ?? "alpha-prime";
                state["userId"] = _nextUserId++;
                state["factionId"] = factionId;
                state["username"] = username;
                state["tutorialDone"] = tutorialDone;
                state["lastSectorId"] = tutorialDone ? home : (string)t["tutorialSector"];
                var p = new Player { State = state, JumpDrive = (JObject)t["jumpDrive"].DeepClone(), Password = password, Email = email };
                foreach (var d in (JObject)t["dailyProgress"]) p.Daily[int.Parse(d.Key, CultureInfo.InvariantCulture)] = (int)d.Value;
                if (!tutorialDone) Accept(p, (int)t["tutorialMissionId"]);
                _players.Add(p);
                return NewToken(p);
            }
        }

        private string NewToken(Player p)
        {
            p.Token = "tok-" + Guid.NewGuid().ToString("N");
            _byToken[p.Token] = p;
            return p.Token;
        }

        /// <summary>Answers a player path; null when the path is none of them.</summary>
        public (int status, JToken body)? Handle(string method, string[] seg, string token, JObject body, string sectorFilter)
        {
            string path = "/" + string.Join("/", seg);
            if (method == "POST" && (seg[0] == "auth" || path == "/feedback" || path == "/bug-reports"))
                lock (_gate) return Account(path, token, body);
            bool api = seg.Length >= 2 && seg[0] == "api" && (seg[1] == "player" || seg[1] == "skills" || seg[1] == "missions");
            if (!api && !(seg.Length >= 2 && seg[0] == "missions")) return null;
            lock (_gate)
            {
                if (token == null || !_byToken.TryGetValue(token, out var p)) return (401, Error("Nicht angemeldet"));
                switch (method + " " + path)
                {
                    case "GET /api/player/load": return (200, Load(p));
                    case "POST /api/player/save": return Save(p, body);
                    case "POST /api/player/weapon-groups": return WeaponGroups(p, body);
                    case "GET /api/player/jump-drive": return (200, p.JumpDrive.DeepClone());
                    case "POST /api/player/faction": return Faction(p, (int?)body["factionId"] ?? 0);
                    case "POST /api/player/jump": return Jump(p, (string)body["fromSectorKey"], (string)body["toSectorKey"]);
                    case "GET /api/skills": return (200, SkillList(p));
                    case "POST /api/skills/train": return Train(p, (int?)body["skillId"] ?? 0);
                    case "POST /api/skills/complete": return Complete(p, (int?)body["skillId"] ?? 0);
                    case "GET /api/missions/daily": return (200, new JArray(Dailies().Select(d => DailyOf(p, d))));
                    case "GET /missions/active": return (200, new JObject { ["missions"] = new JArray(p.Active.Select(ActiveOf)) });
                    case "GET /missions/available": return (200, Available(p, sectorFilter));
                }
                if (method == "POST" && seg.Length == 5 && path.StartsWith("/api/missions/daily/") && seg[4] == "claim" && int.TryParse(seg[3], out int daily))
                    return Claim(p, daily);
                if (method == "POST" && seg.Length == 3 && seg[1] == "accept" && int.TryParse(seg[2], out int mission))
                    return Accept(p, mission);
                return (404, Error("not found"));
            }
        }

        /// <summary>Login, register, logout, password reset, feedback and bug reports.</summary>
        private (int, JToken) Account(string path, string token, JObject b)
        {
            string name = (string)b["username"], password = (string)b["password"], email = (string)b["email"];
            switch (path)
            {
                case "/auth/login":
                    var p = _players.FirstOrDefault(x => (string)x.State["username"] == name);
                    if (p == null || p.Password == null || p.Password != password) return (401, Error("Benutzername oder Passwort falsch."));
                    var s = p.State;
                    return (200, new JObject
                    {
                        ["token"] = p.Token ?? NewToken(p), ["userId"] = s["userId"], ["username"] = s["username"],
                        ["tutorialDone"] = s["tutorialDone"], ["lastSector"] = s["lastSectorId"],
                    });
                case "/auth/register":
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(email))
                        return (400, Error("Benutzername, E-Mail und Passwort werden benötigt."));
                    if (_players.Any(x => (string)x.State["username"] == name)) return (409, Error("Benutzername ist bereits vergeben."));
                    int faction = (int?)b["factionId"] ?? 1;
                    Create(name, faction is >= 1 and <= 3 ? faction : 1, false, password, email);
                    return Ok(new JObject());
                case "/auth/logout":
                    if (token != null && _byToken.TryGetValue(token, out var q)) { _byToken.Remove(token); q.Token = null; }
                    return Ok(new JObject());
                case "/auth/password-reset":
                    return _players.Any(x => x.Email != null && x.Email == email) ? Ok(new JObject()) : (404, Error("Kein Konto mit dieser E-Mail."));
                case "/feedback":
                case "/bug-reports":
                    Reports.Add((path, b));
                    return Ok(new JObject());
            }
            return (404, Error("not found"));
        }

        private (int, JToken) Faction(Player p, int factionId)
        {
            string home = (string)_data.PlayerTemplate["factionHomes"][factionId.ToString(CultureInfo.InvariantCulture)];
            if (home == null) return (400, Error("Unbekannte Fraktion."));
            p.State["factionId"] = factionId;
            return Ok(new JObject { ["homeSector"] = home });
        }

        private static JObject Error(string error) => new JObject { ["success"] = false, ["error"] = error };
        private static (int, JToken) Ok(JObject body) { body.AddFirst(new JProperty("success", true)); return (200, body); }
        private IEnumerable<JObject> Dailies() => _data.Missions["daily"].Cast<JObject>();
        private JObject MissionDef(int id) => _data.Missions["missions"].Cast<JObject>().FirstOrDefault(m => (int)m["id"] == id);
        private JObject SkillDef(int id) => _data.Skills["skills"].Cast<JObject>().FirstOrDefault(s => (int)s["id"] == id);
        private JObject Sector(string key) => _data.Sectors.Cast<JObject>().FirstOrDefault(s => (string)s["sectorKey"] == key);
        private long AvailableXp(Player p) => (long)p.State["experience"] - (long)p.State["experienceSpent"];

        private JObject Load(Player p)
        {
            var load = (JObject)p.State.DeepClone();
            load["quests"] = new JArray(p.Active.Select(a => new JObject
            {
                ["playerMissionId"] = a.playerMissionId,
                ["missionId"] = a.mission["id"],
                ["currentProgress"] = a.progress.Values.Sum(),
                ["requiredProgress"] = a.mission["objectives"].Sum(o => (int)o["target_count"]),
                ["title"] = a.mission["name"],
                ["description"] = a.mission["description"],
            }));
            return load;
        }

        private (int, JToken) Save(Player p, JObject b)
        {
            var s = p.State;
            if (!string.IsNullOrEmpty((string)b["sectorKey"])) s["lastSectorId"] = b["sectorKey"];
            foreach (var k in new[] { "posX", "posY", "posZ", "rotY" }) if (b[k] != null) s[k] = b[k];
            if (b["hullCurrent"] != null) s["activeShip"]["hullCurrent"] = b["hullCurrent"];
            if (b["energyCurrent"] != null) s["activeShip"]["energyCurrent"] = b["energyCurrent"];
            foreach (var w in b["weapons"] ?? new JArray())
            {
                var slot = s["weapons"].FirstOrDefault(x => (int)x["slotIndex"] == (int)w["slotIndex"]);
                if (slot != null) slot["ammoCurrent"] = w["ammoCurrent"];
            }
            if (b["cargo"] is JArray cargo)
                s["cargo"] = new JArray(cargo.Where(c => (int)c["quantity"] > 0).Select(c => new JObject
                {
                    ["mineralId"] = c["mineralId"],
                    ["quantity"] = c["quantity"],
                    ["mineralName"] = _data.PlayerTemplate["mineralNames"][(string)c["mineralId"]] ?? "",
                }));
            return Ok(new JObject());
        }

        private (int, JToken) WeaponGroups(Player p, JObject b)
        {
            var given = (b["assignments"] as JArray ?? new JArray()).ToList();
            var unknown = given.FirstOrDefault(a => !p.State["weapons"].Any(w => (int)w["slotIndex"] == (int)a["slotIndex"]));
            if (unknown != null) return (400, Error($"Unbekannter Waffenslot {(int)unknown["slotIndex"]}"));
            foreach (var a in given)
                p.State["weapons"].First(w => (int)w["slotIndex"] == (int)a["slotIndex"])["fireGroup"] = a["fireGroup"];
            return Ok(new JObject());
        }

        private (int, JToken) Jump(Player p, string from, string to)
        {
            JObject a = Sector(from), b = Sector(to);
            if (b == null) return (404, Error("Unbekannter Zielsektor"));
            if (a == null || from != (string)p.State["lastSectorId"]) return (400, Error("Startsektor stimmt nicht"));
            if (from == to) return (400, Error("Bereits im Zielsektor"));
            double dist = Math.Sqrt(Math.Pow((double)a["mapX"] - (double)b["mapX"], 2) + Math.Pow((double)a["mapY"] - (double)b["mapY"], 2));
            int hops = (int)Math.Ceiling(dist / 100.0);
            var jd = p.JumpDrive;
            if (hops > (int)jd["maxRange"]) return (400, Error($"Außer Reichweite ({hops} Hops, Reichweite {(int)jd["maxRange"]})"));
            if (hops > (int)jd["tylonitCurrent"]) return (400, Error($"Nicht genug Tylonit ({hops} benötigt, {(int)jd["tylonitCurrent"]} im Tank)"));
            jd["tylonitCurrent"] = (int)jd["tylonitCurrent"] - hops;
            p.State["lastSectorId"] = to;
            foreach (var k in new[] { "posX", "posY", "posZ", "rotY" }) p.State[k] = 0;
            return Ok(new JObject { ["chargeTimeSec"] = jd["chargeTimeSec"], ["tylonitSpent"] = hops, ["toSectorKey"] = to });
        }

        private Skill SkillOf(Player p, int id) => p.Skills.TryGetValue(id, out var s) ? s : p.Skills[id] = new Skill();

        private JObject SkillList(Player p)
        {
            var skills = new JArray();
            foreach (JObject def in _data.Skills["skills"])
            {
                var s = SkillOf(p, (int)def["id"]);
                var row = (JObject)def.DeepClone();
                row["currentLevel"] = s.Level;
                row["isTraining"] = s.TrainTo > 0;
                row["trainingFinishesAt"] = s.TrainTo > 0 ? Iso(s.FinishesAt) : "";
                row["xpInvested"] = s.XpInvested;
                skills.Add(row);
            }
            return new JObject { ["skills"] = skills, ["trainingTimes"] = _data.Skills["trainingTimes"].DeepClone(), ["availableXp"] = AvailableXp(p) };
        }

        private static string Iso(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        private (int, JToken) Train(Player p, int id)
        {
            var def = SkillDef(id);
            if (def == null) return (404, Error("Unbekannte Fähigkeit"));
            if (p.Skills.Values.Any(x => x.TrainTo > 0)) return (409, Error("Es läuft bereits ein Training"));
            var s = SkillOf(p, id);
            if (s.Level >= (int)def["maxLevel"]) return (400, Error("Maximalstufe erreicht"));
            int parent = (int)def["parentSkillId"];
            if (parent > 0 && SkillOf(p, parent).Level < 1) return (400, Error($"Voraussetzung fehlt: {SkillDef(parent)["displayName"]}"));
            var time = _data.Skills["trainingTimes"].First(t => (int)t["level"] == s.Level + 1);
            int cost = (int)time["xpRequired"], seconds = (int)time["trainingSeconds"];
            if (AvailableXp(p) < cost) return (400, Error($"Nicht genug XP ({cost} benötigt)"));
            p.State["experienceSpent"] = (long)p.State["experienceSpent"] + cost;
            s.XpInvested += cost;
            s.TrainTo = s.Level + 1;
            s.FinishesAt = Now.AddSeconds(seconds);
            return (200, new JObject
            {
                ["skillId"] = id, ["trainToLevel"] = s.TrainTo, ["trainingSeconds"] = seconds, ["xpCost"] = cost,
                ["availableXp"] = AvailableXp(p), ["finishesAt"] = Iso(s.FinishesAt),
            });
        }

        private (int, JToken) Complete(Player p, int id)
        {
            if (SkillDef(id) == null) return (404, Error("Unbekannte Fähigkeit"));
            var s = SkillOf(p, id);
            if (s.TrainTo == 0) return (400, Error("Kein Training aktiv"));
            if (Now < s.FinishesAt) return (400, Error($"Training läuft noch bis {Iso(s.FinishesAt)}"));
            s.Level = s.TrainTo;
            s.TrainTo = 0;
            return (200, new JObject { ["skillId"] = id, ["newLevel"] = s.Level });
        }

        private static JObject DailyOf(Player p, JObject d)
        {
            int id = (int)d["id"], progress = p.Daily.TryGetValue(id, out int n) ? Math.Min(n, (int)d["targetCount"]) : 0;
            var row = (JObject)d.DeepClone();
            row["progress"] = progress;
            row["status"] = p.Claimed.Contains(id) ? "claimed" : progress >= (int)d["targetCount"] ? "completed" : "active";
            return row;
        }

        private (int, JToken) Claim(Player p, int id)
        {
            var d = Dailies().FirstOrDefault(x => (int)x["id"] == id);
            if (d == null) return (404, Error("Unbekannte Mission"));
            string status = (string)DailyOf(p, d)["status"];
            if (status == "claimed") return (409, Error("Belohnung bereits abgeholt"));
            if (status != "completed") return (400, Error("Mission noch nicht abgeschlossen"));
            p.Claimed.Add(id);
            var s = p.State;
            s["credits"] = (long)s["credits"] + (int)d["rewardCredits"];
            s["experience"] = (long)s["experience"] + (int)d["rewardXp"];
            s["experienceProgress"] = (long)s["experienceProgress"] + (int)d["rewardXp"];
            s["mineralsTylonite"] = (int)s["mineralsTylonite"] + (int)d["rewardTylonit"];
            return Ok(new JObject { ["rewardCredits"] = d["rewardCredits"], ["rewardXp"] = d["rewardXp"], ["rewardTylonit"] = d["rewardTylonit"] });
        }

        private static JObject ActiveOf((int playerMissionId, JObject mission, Dictionary<int, int> progress) a)
        {
            var row = (JObject)a.mission.DeepClone();
            row.Remove("min_level");
            row.Remove("is_repeatable");
            row["playerMissionId"] = a.playerMissionId;
            foreach (JObject o in row["objectives"])
            {
                int n = a.progress.TryGetValue((int)o["id"], out int v) ? v : 0;
                o["progress"] = n;
                o["completed"] = n >= (int)o["target_count"];
                if (o["spawn_ref_id"] == null) o["spawn_ref_id"] = 0;
                if (o["radius_trigger"] == null) o["radius_trigger"] = 0;
            }
            return row;
        }

        private JArray Available(Player p, string sector)
        {
            var list = new JArray();
            foreach (JObject m in _data.Missions["missions"])
            {
                if (p.Active.Any(a => a.mission == m) || (!string.IsNullOrEmpty(sector) && (string)m["sector_key"] != sector)) continue;
                var row = (JObject)m.DeepClone();
                row.Remove("objectives");
                row["target_count"] = m["objectives"].Sum(o => (int)o["target_count"]);
                row["objective_count"] = m["objectives"].Count();
                list.Add(row);
            }
            return list;
        }

        private (int, JToken) Accept(Player p, int id)
        {
            var m = MissionDef(id);
            if (m == null) return (404, Error("Unbekannte Mission"));
            if (p.Active.Any(a => a.mission == m)) return (409, Error("Mission bereits aktiv"));
            if ((int)p.State["level"] < (int)m["min_level"]) return (400, Error($"Benötigt Level {(int)m["min_level"]}"));
            int pm = _nextPlayerMissionId++;
            p.Active.Add((pm, m, new Dictionary<int, int>()));
            return Ok(new JObject { ["playerMissionId"] = pm, ["missionId"] = id, ["missionName"] = m["name"] });
        }
    }
}

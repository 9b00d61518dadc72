// Stand-in for BrasaVia's game servers: its data, plain JSON in Data/ beside it (built into the assembly), read once
// at start: sectors, zones, sector objects/spawns/environments, events, skills, missions and the new player's template.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace BrasaVia.Stubs
{
    internal sealed class ServerData
    {
        /// <summary>The sector list as GET /sectors answers it (Data/sectors.json).</summary>
        public JArray Sectors { get; private set; }

        /// <summary>Zones of the master (Data/zones.json): zoneId → (zoneName, managed sectors).</summary>
        public Dictionary<string, ZoneInfo> Zones { get; } = new Dictionary<string, ZoneInfo>(StringComparer.OrdinalIgnoreCase);

        public string DefaultZoneId { get; private set; } = "zone-1";

        /// <summary>Per sector key (Data/sector_objects.json, sector_spawns.json, environments.json with "default").</summary>
        public JObject Objects { get; private set; }
        public JObject Spawns { get; private set; }
        public JObject Environments { get; private set; }
        /// <summary>GET /events/active (Data/events.json).</summary>
        public JArray Events { get; private set; }
        /// <summary>{trainingTimes, skills} (Data/skills.json); {daily, missions} (Data/missions.json).</summary>
        public JObject Skills { get; private set; }
        public JObject Missions { get; private set; }
        /// <summary>What a new account starts with (Data/player_template.json).</summary>
        public JObject PlayerTemplate { get; private set; }

        internal sealed class ZoneInfo
        {
            public string ZoneId;
            public string ZoneName;
            public List<string> ManagedSectors = new List<string>();
        }

        public static ServerData Load()
        {
            var data = new ServerData();
            data.Sectors = JArray.Parse(ReadResource("sectors.json"));
            data.Objects = JObject.Parse(ReadResource("sector_objects.json"));
            data.Spawns = JObject.Parse(ReadResource("sector_spawns.json"));
            data.Environments = JObject.Parse(ReadResource("environments.json"));
            data.Events = JArray.Parse(ReadResource("events.json"));
            data.Skills = JObject.Parse(ReadResource("skills.json"));
            data.Missions = JObject.Parse(ReadResource("missions.json"));
            data.PlayerTemplate = JObject.Parse(ReadResource("player_template.json"));

            var zones = JObject.Parse(ReadResource("zones.json"));
            data.DefaultZoneId = (string)zones["defaultZoneId"] ?? "zone-1";
            if (zones["zones"] is JArray list)
            {
                foreach (var z in list)
                {
                    var info = new ZoneInfo
                    {
                        ZoneId = (string)z["zoneId"] ?? data.DefaultZoneId,
                        ZoneName = (string)z["zoneName"] ?? "",
                    };
                    if (z["managedSectors"] is JArray managed)
                        foreach (var s in managed) info.ManagedSectors.Add((string)s);
                    data.Zones[info.ZoneId] = info;
                }
            }
            return data;
        }

        private static string ReadResource(string fileName)
        {
            var asm = typeof(ServerData).Assembly;
            using Stream s = asm.GetManifestResourceStream("GameServer.Data." + fileName)
                ?? throw new InvalidOperationException("GameServer: data file missing: Data/" + fileName);
            using var reader = new StreamReader(s);
            return reader.ReadToEnd();
        }
    }
}

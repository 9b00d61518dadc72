// Stand-in for BrasaVia's game servers (zone and chat now; the HTTP backend and the master server come in later
// issues): its data, plain JSON in Data/ beside it (built into the assembly), read once at start.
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

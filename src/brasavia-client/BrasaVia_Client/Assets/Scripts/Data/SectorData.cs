/*
 * Serializable plain data for one sector, with map position, difficulty, player counts and
 * ownership. Both helper properties depend only on homeFactionId, so every sector is either a home
 * world or conquerable, never both.
 */
using System;

namespace BrasaVia.Data
{
    /// <summary>
    /// Daten eines Sektors.
    /// </summary>
    [Serializable]
    public class SectorData
    {
        public int id;
        public string sectorKey;
        public string displayName;
        public string description;
        public string sectorType;
        public int? controllingFaction;
        /// <summary>
        /// When null, the sector counts as conquerable. controllingFaction, by contrast, is never
        /// read by IsHomeWorld or IsConquerable.
        /// </summary>
        public int? homeFactionId;
        public float mapX;
        public float mapY;
        public int difficultyTier;
        public float resourceDensity;
        public bool hasStation;
        public bool hasActiveEvent;
        public int currentPlayers;
        public int maxPlayers;
        public string skyboxAsset;
        public string zoneServerId;

        /// <summary>Heimatwelt einer Fraktion.</summary>
        public bool IsHomeWorld => homeFactionId.HasValue;

        /// <summary>Eroberbar, wenn keine Heimatwelt.</summary>
        public bool IsConquerable => !homeFactionId.HasValue;
    }
}

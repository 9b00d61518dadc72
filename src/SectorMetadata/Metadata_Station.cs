/*
 * Holds a station's faction, service flags and docking limits in public fields that JsonUtility
 * fills.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für station Objekte
    /// </summary>
    [System.Serializable]
    public class StationMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("Fraktions-ID aus factions Tabelle")]
        public int faction_id;

        [UnityEngine.Tooltip("Hat die Station einen Markt?")]
        public bool has_market = true;

        [UnityEngine.Tooltip("Bietet Reparatur-Service?")]
        public bool has_repair = true;

        [UnityEngine.Tooltip("Hat Schiffs-Dock?")]
        public bool has_shipyard;

        [UnityEngine.Tooltip("Hat Lager-Verwaltung?")]
        public bool has_storage = true;

        [UnityEngine.Tooltip("Liste der verfügbaren Services")]
        public string[] services;

        [UnityEngine.Tooltip("Docking-Radius")]
        public float docking_radius = 50f;

        [UnityEngine.Tooltip("Maximale Anzahl gedockter Schiffe")]
        public int max_docked_ships = 10;

        /// <summary>
        /// A faction_id of 0 passes and only negative values fail. docking_radius must be strictly
        /// above 0. services may be null, and max_docked_ships is not checked.
        /// </summary>
        public bool Validate(out string error)
        {
            if (faction_id < 0) { error = "faction_id ungültig"; return false; }
            if (docking_radius <= 0f) { error = "docking_radius muss > 0 sein"; return false; }
            error = null; return true;
        }
    }
}

/*
 * Holds a wreck's loot table, discovery radius, looted state and respawn setting in public fields
 * for JsonUtility.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für wreck Objekte
    /// </summary>
    [System.Serializable]
    public class WreckMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("Loot-Tabelle aus loot_tables")]
        public string loot_table = "t1_wreck";

        [UnityEngine.Tooltip("Scan-Radius für Entdeckung")]
        public float scan_radius = 50f;

        [UnityEngine.Tooltip("Wurde bereits geplündert?")]
        public bool looted;

        [UnityEngine.Tooltip("Respawn-Zeit wenn geplündert (Sekunden, 0 = nie)")]
        public int respawn_sec;

        [UnityEngine.Tooltip("Wreck-Typ (fighter, cruiser, capital)")]
        public string wreck_type = "fighter";

        /// <summary>
        /// Only loot_table is required. scan_radius, respawn_sec and wreck_type are accepted at any
        /// value.
        /// </summary>
        public bool Validate(out string error)
        {
            if (string.IsNullOrEmpty(loot_table)) { error = "loot_table fehlt"; return false; }
            error = null; return true;
        }
    }
}

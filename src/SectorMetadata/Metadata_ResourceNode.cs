/*
 * Holds the resource type, amount and mining settings of a resource node in public fields for
 * JsonUtility.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für resource_node Objekte
    /// </summary>
    [System.Serializable]
    public class ResourceNodeMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("Resource-Typ")]
        public string resource_type;

        [UnityEngine.Tooltip("Mineral-ID aus minerals Tabelle")]
        public int mineral_id;

        [UnityEngine.Tooltip("Verfügbare Menge")]
        public float amount = 100f;

        [UnityEngine.Tooltip("Mining-Geschwindigkeit-Multiplikator")]
        public float mining_speed = 1f;

        [UnityEngine.Tooltip("Respawn-Zeit in Sekunden (0 = nie)")]
        public int respawn_sec = 600;

        /// <summary>
        /// Requires a non-empty resource_type and a strictly positive amount. mining_speed,
        /// mineral_id and respawn_sec are not checked, so zero or negative values pass.
        /// </summary>
        public bool Validate(out string error)
        {
            if (string.IsNullOrEmpty(resource_type)) { error = "resource_type fehlt"; return false; }
            if (amount <= 0f) { error = "amount muss > 0 sein"; return false; }
            error = null; return true;
        }
    }
}

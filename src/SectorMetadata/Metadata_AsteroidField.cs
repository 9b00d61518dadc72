/*
 * Holds an asteroid field's spawn and resource settings in public serializable fields that
 * JsonUtility can fill. Validate checks the parsed values before MetadataFactory accepts them.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für asteroid_field Objekte
    /// </summary>
    [System.Serializable]
    public class AsteroidFieldMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("Dichte der Asteroiden (0.0 - 1.0)")]
        [UnityEngine.Range(0f, 1f)]
        public float density = 0.5f;

        [UnityEngine.Tooltip("Anzahl der zu spawnenden Asteroiden")]
        [UnityEngine.Range(5, 100)]
        public int count = 15;

        [UnityEngine.Tooltip("Mineral-ID aus minerals Tabelle")]
        public int mineral_id;

        [UnityEngine.Tooltip("Resource-Typ (ferro, tylonite, etc.)")]
        public string resource_type;

        [UnityEngine.Tooltip("Basis-Menge pro Asteroid")]
        public float base_amount = 50f;

        [UnityEngine.Tooltip("Multiplikator für Menge")]
        public float amount_multiplier = 1f;

        [UnityEngine.Tooltip("Respawn-Zeit in Sekunden")]
        public int respawn_sec = 300;

        [UnityEngine.Tooltip("Radius des Spawn-Bereichs")]
        public float spawn_radius = 100f;

        /// <summary>
        /// The Range attributes only constrain the Inspector, and values from JSON bypass them.
        /// Validate therefore enforces its own limits: count at least 1, density from 0 to 1
        /// inclusive, and a non-empty resource_type. The first failing check sets error and returns
        /// false.
        /// </summary>
        public bool Validate(out string error)
        {
            if (count < 1) { error = "count muss >= 1 sein"; return false; }
            if (density < 0f || density > 1f) { error = "density muss zwischen 0.0 und 1.0 liegen"; return false; }
            if (string.IsNullOrEmpty(resource_type)) { error = "resource_type fehlt"; return false; }
            error = null; return true;
        }
    }
}

/*
 * Describes a jump gate's target sector, activation conditions and jump timing in public fields
 * that JsonUtility fills.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für jump_gate Objekte
    /// </summary>
    [System.Serializable]
    public class JumpGateMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("Ziel-Sektor (sector_key)")]
        public string target_sector;

        [UnityEngine.Tooltip("Aktivierungs-Radius")]
        public float activation_radius = 100f;

        [UnityEngine.Tooltip("Ist das Gate aktiv?")]
        public bool is_active = true;

        [UnityEngine.Tooltip("Benötigte Fraktions-Reputation")]
        public int required_reputation;

        [UnityEngine.Tooltip("Aktivierungs-Kosten (Credits)")]
        public int activation_cost;

        [UnityEngine.Tooltip("Jump-Animation Dauer (Sekunden)")]
        public float jump_duration = 3f;

        /// <summary>
        /// Only target_sector and activation_radius are checked. A radius of exactly 0 fails, while
        /// negative cost or reputation values pass.
        /// </summary>
        public bool Validate(out string error)
        {
            if (string.IsNullOrEmpty(target_sector)) { error = "target_sector fehlt"; return false; }
            if (activation_radius <= 0f) { error = "activation_radius muss > 0 sein"; return false; }
            error = null; return true;
        }
    }
}

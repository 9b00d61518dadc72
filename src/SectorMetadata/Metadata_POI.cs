/*
 * Holds point-of-interest settings read by JsonUtility. Validate requires nothing but a poi_type.
 */
namespace SpaceCluster.Core
{
    /// <summary>
    /// Metadata für poi (Point of Interest) Objekte
    /// </summary>
    [System.Serializable]
    public class POIMetadata : ISectorObjectMetadata
    {
        [UnityEngine.Tooltip("POI-Typ (storyline, exploration, event)")]
        public string poi_type = "exploration";

        [UnityEngine.Tooltip("Verknüpfte Mission-ID")]
        public int mission_id;

        [UnityEngine.Tooltip("Ist einmalig?")]
        public bool one_time;

        [UnityEngine.Tooltip("Bereits aktiviert?")]
        public bool activated;

        [UnityEngine.Tooltip("Aktivierungs-Radius")]
        public float activation_radius = 100f;

        [UnityEngine.Tooltip("Anzeige-Text")]
        public string display_text;

        /// <summary>
        /// Every other field is accepted as it is, including a zero mission_id or a negative
        /// activation_radius.
        /// </summary>
        public bool Validate(out string error)
        {
            if (string.IsNullOrEmpty(poi_type)) { error = "poi_type fehlt"; return false; }
            error = null; return true;
        }
    }
}

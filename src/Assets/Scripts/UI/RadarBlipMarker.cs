using UnityEngine;

namespace BrasaVia.UI
{
    /// <summary>
    /// Marker-Component für spezielle Objekte im Radar.
    /// Auf GameObject anhängen um im Radar zu erscheinen.
    /// </summary>
    public class RadarBlipMarker : MonoBehaviour
    {
        /// <summary>
        /// Holds data only; any color or icon choice is made by whatever reads these fields.
        /// </summary>
        [Tooltip("Typ des Radar-Blips (bestimmt Farbe/Icon)")]
        public RadarBlipType blipType;

        [Tooltip("Custom Farbe verwenden?")]
        public bool useCustomColor = false;

        [Tooltip("Custom Farbe (optional, überschreibt Standard-Farbe)")]
        public Color customColor = Color.white;
    }
}

/*
 * Measures the straight-line distance from this object to an assigned target and draws editor
 * gizmos for it: a line to the target, and, while selected, a faint wire sphere whose radius is
 * that distance.
 */
using UnityEngine;

namespace BrasaVia.Helpers
{
    public class DistanceMeasurer : MonoBehaviour
    {
        [Header("Measurement Settings")]
        [Tooltip("Objekt zu dem gemessen werden soll")]
        public Transform targetObject;
        
        [Header("Info (Read-Only)")]
        [Tooltip("Aktuelle Distanz in Unity-Units")]
        public float distance;
        
        [Tooltip("Zeige Linie im Scene View")]
        public bool showLine = true;
        [Tooltip("Farbe der Messlinie")]
        public Color lineColor = Color.yellow;

        void Update()
        {
            if (targetObject != null)
            {
                distance = Vector3.Distance(transform.position, targetObject.position);
            }
        }

        void OnDrawGizmos()
        {
            if (targetObject != null && showLine)
            {
                Gizmos.color = lineColor;
                Gizmos.DrawLine(transform.position, targetObject.position);
            }
        }

        void OnDrawGizmosSelected()
        {
            if (targetObject != null)
            {
                // Zeichne Sphere mit der Distanz als Radius
                Gizmos.color = new Color(lineColor.r, lineColor.g, lineColor.b, 0.2f);
                // The radius is the stored field, not a fresh measurement, so outside play mode it
                // shows whatever distance was last stored.
                Gizmos.DrawWireSphere(transform.position, distance);
            }
        }
    }
}

/*
 * Marks a GameObject as a space target and holds the inspector data for showing it: a target type,
 * a display name and an optional ring colour with its switch.
 */
using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Markiert ein GameObject als targetbar im Space.
    /// </summary>
    public class Targetable : MonoBehaviour
    {
        [Tooltip("Target-Typ für UI-Darstellung")]
        public TargetType targetType;
        
        [Header("Target Info")]
        [Tooltip("Anzeigename im UI")]
        public string displayName = "Unknown";
        
        /// <summary>
        /// Cyan is only the initial value of the field; a scene or prefab keeps whatever colour the
        /// inspector serializes for it.
        /// </summary>
        [Header("Visual Settings")]
        [Tooltip("Farbe des Target-Rings (optional, überschreibt Standard)")]
        public Color customTargetColor = Color.cyan;
        
        [Tooltip("Custom-Farbe verwenden?")]
        public bool useCustomColor = false;
    }
}

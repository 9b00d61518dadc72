/*
 * Draws a square frame around the TargetingSystem's current target. Awake builds the frame if none
 * is assigned and hides it. Each LateUpdate then does the work in a fixed order: it decides
 * visibility, moves the frame onto the target, turns it toward the main camera, sizes it by camera
 * distance, and recolours it. The line's gradient is rebuilt only when the chosen colour differs
 * from the last one applied.
 */
using UnityEngine;
using BrasaVia.Core;
using BrasaVia.Weapons;

namespace BrasaVia.UI
{
    /// <summary>
    /// Markierung um das anvisierte Ziel im Raum (Welt-Space): ein quadratischer Rahmen, der dem
    /// Ziel des TargetingSystems folgt, zur Kamera zeigt und mit der Distanz wächst.
    /// Ohne Ziel (oder bei abgeschaltetem Targeting) ist der Rahmen ausgeblendet.
    /// Der Rahmen wird selbst erzeugt, wenn keiner zugewiesen ist.
    /// </summary>
    public class TargetBracket : MonoBehaviour
    {
        [Header("Rahmen")]
        [Tooltip("Linie des Rahmens (leer = wird als Kind erzeugt)")]
        [SerializeField] private LineRenderer bracketLine;
        [Tooltip("Linienstärke (lokal, wird mitskaliert)")]
        [SerializeField] private float lineWidth = 0.05f;

        [Header("Größe")]
        [Tooltip("Rahmengröße pro Meter Kameradistanz (annähernd konstante Bildschirmgröße)")]
        [SerializeField] private float sizePerMeter = 0.08f;
        [Tooltip("Mindestgröße des Rahmens (m)")]
        [SerializeField] private float minSize = 3f;
        [Tooltip("Höchstgröße des Rahmens (m)")]
        [SerializeField] private float maxSize = 60f;

        [Header("Farben")]
        [Tooltip("Farbe für angreifbare Ziele")]
        [SerializeField] private Color combatColor = new Color(1f, 0.3f, 0.3f);
        [Tooltip("Farbe für sonstige Ziele")]
        [SerializeField] private Color neutralColor = Color.cyan;

        private Color _color;

        private void Awake()
        {
            // Five local points from -0.5 to 0.5, with the last repeating the first, close a unit
            // square. With useWorldSpace off, the transform's localScale alone sets the side
            // length in metres.
            if (bracketLine == null)
            {
                GameObject go = new GameObject("Bracket");
                go.transform.SetParent(transform, false);
                bracketLine = go.AddComponent<LineRenderer>();
                bracketLine.useWorldSpace = false;
                bracketLine.startWidth = bracketLine.endWidth = lineWidth;
                bracketLine.positionCount = 5;
                bracketLine.SetPositions(new[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f),
                    new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, -0.5f, 0f),
                });
            }
            // The frame stays hidden until LateUpdate finds a target.
            bracketLine.enabled = false;
        }

        private void LateUpdate()
        {
            TargetingSystem targeting = TargetingSystem.Instance;
            // A missing or disabled TargetingSystem counts as no target.
            Transform target = targeting != null && targeting.isActiveAndEnabled ? targeting.CurrentTarget : null;

            bool visible = target != null && target.gameObject.activeInHierarchy;
            // Enabled is written only when it changes. An inactive target object hides the frame
            // just like no target.
            if (bracketLine.enabled != visible) bracketLine.enabled = visible;
            if (!visible) return;

            transform.position = target.position;

            Camera cam = Camera.main;
            if (cam != null)
            {
                // LookRotation along the camera-to-frame vector points the local z axis away from
                // the camera, so the square's plane faces it.
                transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);
                // Size is distance times sizePerMeter, clamped. At 500 m this gives 500 * 0.08 =
                // 40. At 20 m, 1.6 is raised to 3. At 1000 m, 80 is cut to 60.
                float size = Mathf.Clamp(Vector3.Distance(cam.transform.position, target.position) * sizePerMeter, minSize, maxSize);
                transform.localScale = new Vector3(size, size, size);
            }

            // The search covers the target and its parents. A Targetable with useCustomColor wins
            // over the combat/neutral choice.
            Targetable targetable = target.GetComponentInParent<Targetable>();
            Color color = targetable != null && targetable.useCustomColor ? targetable.customTargetColor
                : targeting.IsCombatTarget() ? combatColor : neutralColor;
            // _color starts as default transparent black, so the first differing colour builds a
            // gradient. Later frames allocate nothing while the colour holds.
            if (color == _color) return;
            _color = color;
            // Equal keys at both ends give one solid colour, alpha included, along the whole line.
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(color.a, 0f), new GradientAlphaKey(color.a, 1f) });
            bracketLine.colorGradient = gradient;
        }
    }
}

using UnityEngine;
using TMPro;

namespace BrasaVia.Network
{
    /// <summary>
    /// Namensschild über einem Schiff: annähernd konstante Bildschirmgröße unabhängig von
    /// der Kameradistanz, jenseits einer Maximaldistanz ausgeblendet.
    /// </summary>
    public class PlayerNameplate : MonoBehaviour
    {
        /// <summary> Jenseits dieser Distanz (m) wird das Schild ausgeblendet. </summary>
        [Tooltip("Jenseits dieser Distanz (m) wird das Schild ausgeblendet.")]
        public float maxVisibleDistance = 500f;

        /// <summary> Skalierung pro Meter Kameradistanz (annähernd konstante Bildschirmgröße). </summary>
        [Tooltip("Skalierung pro Meter Kameradistanz (annähernd konstante Bildschirmgröße).")]
        public float scalePerMeter = 0.035f;

        [Tooltip("Untergrenze der Skalierung (nah).")]
        public float minScale = 0.6f;

        /// <summary>
        /// Obergrenze der Skalierung (fern) — ohne diese Begrenzung wächst ein weit
        /// entferntes Schild ins Groteske.
        /// </summary>
        [Tooltip("Obergrenze der Skalierung (fern) — sonst wachsen ferne Schilder ins Groteske.")]
        public float maxScale = 8f;

        private TextMeshPro _text;

        /// <summary>
        /// Spawnt ein Nameplate als Kind des Schiffs, heightOffset über dessen Ursprung.
        /// Layer wird vom Schiff übernommen.
        /// </summary>
        public static PlayerNameplate Attach(GameObject ship, string username, float heightOffset)
        {
            // The layer is copied so layer-based culling treats the plate like its ship.
            GameObject go = new GameObject("Nameplate") { layer = ship.layer };
            go.transform.SetParent(ship.transform, false);
            go.transform.localPosition = new Vector3(0f, heightOffset, 0f);

            TextMeshPro text = go.AddComponent<TextMeshPro>();
            text.text = username;
            text.fontSize = 6;
            text.alignment = TextAlignmentOptions.Center;
            text.color = new Color(0.55f, 0.85f, 1f, 0.95f);
            text.rectTransform.sizeDelta = new Vector2(24f, 3f);
            // Word wrapping is off so long names stay on one line and spill past the 24-unit
            // width.
            text.enableWordWrapping = false;

            PlayerNameplate np = go.AddComponent<PlayerNameplate>();
            np._text = text;

            return np;
        }

        private void LateUpdate()
        {
            // A component added without Attach has no text and stays inert.
            if (_text == null)
                return;

            Camera cam = Camera.main;
            if (cam == null)
                return;

            float dist = Vector3.Distance(cam.transform.position, transform.position);

            bool visible = dist <= maxVisibleDistance;
            // The flag is written only when it changes, not every frame.
            if (_text.enabled != visible) _text.enabled = visible;

            if (!visible)
                return;

            // Forward points away from the camera, so the text faces the camera without being
            // mirrored.
            transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position);

            // Example: 100 m × 0.035 gives a scale of 3.5. At 10 m the result of 0.35 is raised to
            // 0.6. Beyond about 229 m the scale is capped at 8.
            float scale = Mathf.Clamp(dist * scalePerMeter, minScale, maxScale);
            // This is local scale, so the ship's own scale multiplies the final size.
            transform.localScale = new Vector3(scale, scale, scale);
        }
    }
}

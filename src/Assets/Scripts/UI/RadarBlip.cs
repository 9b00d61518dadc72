/*
 * Places a UI marker on a circular radar by turning a target's world position into the player's
 * local frame each frame and scaling it into UI units. Initialize must supply the references
 * first; while either the target or the player transform is null, Update destroys the blip.
 * Targets beyond the radar range hide every child graphic instead of being moved.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    public class RadarBlip : MonoBehaviour
    {
        private Transform _target;
        private Transform _playerTransform;
        private float _radarUIRadius;
        private float _radarRange;
        private RectTransform _rectTransform;
        private Graphic[] _graphics;

        /// <summary>
        /// Initialisiert den Blip mit Zielreferenzen und Radar-Parametern.
        /// </summary>
        public void Initialize(Transform target, Transform playerTransform, float radarUIRadius, float radarRange)
        {
            _target = target;
            _playerTransform = playerTransform;
            _radarUIRadius = radarUIRadius;
            _radarRange = radarRange;
            _rectTransform = GetComponent<RectTransform>();
            _graphics = GetComponentsInChildren<Graphic>();
        }

        private void Update()
        {
            if (_target == null || _playerTransform == null)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 offset = _target.position - _playerTransform.position;
            // Rotating by the inverse of the player's rotation makes the offset relative to the
            // ship's heading, so local forward (+z) maps to radar up.
            Vector3 localOffset = Quaternion.Inverse(_playerTransform.rotation) * offset;

            // Local height is dropped, so only horizontal distance counts toward the range check
            // and placement.
            Vector2 relativePos = new Vector2(localOffset.x, localOffset.z);
            
            if (relativePos.magnitude > _radarRange)
            {
                foreach (var graphic in _graphics) graphic.enabled = false;
                return;
            }
            else
            {
                foreach (var graphic in _graphics) graphic.enabled = true;
            }

            // Example: range 1000 and UI radius 100 put a target 500 units straight ahead at (0,
            // 50).
            relativePos *= (_radarUIRadius / _radarRange);

            if (_rectTransform != null)
                _rectTransform.anchoredPosition = relativePos;
        }
    }
}

using UnityEngine;

namespace BrasaVia.UI
{
    public class RadarBlip : MonoBehaviour
    {
        private Transform _target;
        private Transform _playerTransform;
        private float _radarUIRadius;
        private float _radarRange;
        private RectTransform _rectTransform;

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
        }

        private void Update()
        {
            if (_target == null || _playerTransform == null)
            {
                Destroy(gameObject);
                return;
            }

            Vector3 offset = _target.position - _playerTransform.position;
            Vector3 localOffset = Quaternion.Inverse(_playerTransform.rotation) * offset;

            Vector2 relativePos = new Vector2(localOffset.x, localOffset.z);
            
            if (relativePos.magnitude > _radarRange)
            {
                if (gameObject.activeSelf) gameObject.SetActive(false);
                return;
            }
            else
            {
                if (!gameObject.activeSelf) gameObject.SetActive(true);
            }

            relativePos *= (_radarUIRadius / _radarRange);

            if (_rectTransform != null)
                _rectTransform.anchoredPosition = relativePos;
        }
    }
}

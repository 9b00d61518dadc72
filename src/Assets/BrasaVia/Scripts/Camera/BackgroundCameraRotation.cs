using UnityEngine;

namespace BrasaVia.Cameras
{
    /// <summary>
    /// Verbindet BackgroundCamera mit der Main-Kamera/dem Spieler.
    /// Dreht die Background-Kamera synchron mit dem Schiff,
    /// aber nur Y-Achse (Gieren) – Spieler sieht nach links/rechts durch Hintergrund.
    /// </summary>
    public class BackgroundCameraRotation : MonoBehaviour
    {
        [Header("Ziel")]
        [Tooltip("Main-Kamera (oder Schiff-Transform)")]
        [SerializeField] private Transform target;

        [Header("Parallax")]
        [Tooltip("0 = keine Rotation, 1 = volle Rotation (kein Parallax)")]
        [Range(0f, 1f)]
        [SerializeField] private float parallaxStrength = 0.3f;

        [Tooltip("Übergangs-Geschwindigkeit")]
        [SerializeField] private float smoothing = 2f;

        // Gieren des Ziels, über 360° hinaus fortgeführt
        private float _targetYaw;

        void Start()
        {
            // Camera.main is looked up only once. If none exists at Start, LateUpdate never
            // rotates.
            if (target == null)
                target = UnityEngine.Camera.main?.transform;
        }

        void LateUpdate()
        {
            if (target == null) return;

            // Nur Y-Achse (Gieren) synchronisieren
            _targetYaw += Mathf.DeltaAngle(_targetYaw, target.eulerAngles.y);
            float currentYaw = transform.eulerAngles.y;

            // Parallaxstärke anwenden, dann geglättet von current zu target
            float newYaw = _targetYaw * parallaxStrength;
            // _targetYaw is unwrapped, so scaling stays continuous. A turn from 350° to 10° adds
            // 20°, which is 6° at strength 0.3 rather than −102°. With smoothing 2 at 60 fps, the
            // blend factor is about 0.033 per frame.
            float smoothedYaw = Mathf.LerpAngle(currentYaw, newYaw, smoothing * Time.deltaTime);

            // Pitch and roll are always reset to zero.
            transform.rotation = Quaternion.Euler(0f, smoothedYaw, 0f);
        }
    }
}

using UnityEngine;

namespace BrasaVia.Core
{
    /// <summary>
    /// Kamera-Rig der Szene: folgt dem Spielerschiff (vom PlayerSpawner gesetzt) in 3rd-Person
    /// hinter und über dem Schiff und dreht sich mit ihm.
    /// </summary>
    public class FollowCamera : MonoBehaviour
    {
        [Header("Ziel")]
        [Tooltip("Schiff, dem die Kamera folgt")]
        public Transform target;
        [Tooltip("Steuerung des Schiffs (für die 3rd-Person-Rotation)")]
        public MouseSteering shipController;

        [Header("Position")]
        [Tooltip("Versatz in Schiffs-Koordinaten")]
        [SerializeField] private Vector3 offset = new Vector3(0f, 5f, -20f);
        [Tooltip("Nachführ-Geschwindigkeit")]
        [SerializeField] private float followSpeed = 10f;

        private void LateUpdate()
        {
            if (target == null) return;
            Quaternion rotation = shipController != null ? shipController.transform.rotation : target.rotation;
            float t = Mathf.Clamp01(followSpeed * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, target.position + rotation * offset, t);
            transform.rotation = Quaternion.Slerp(transform.rotation, rotation, t);
        }
    }
}

/*
 * Eases a locally shown object toward the position and heading most recently passed to
 * SetSnapshot. Until the first snapshot arrives, Update leaves the transform alone. After that,
 * every frame moves position and yaw part of the way toward that target.
 */
using UnityEngine;

namespace BrasaVia.Network
{
    /// <summary>
    /// Interpoliertes Remote-Abbild einer server-autoritären NPC-/Welt-Instanz
    /// (EntityId): der ZoneServer simuliert sie, der Client folgt dem
    /// Snapshot.
    /// </summary>
    public class WorldEntityGhost : MonoBehaviour
    {
        public uint EntityId;
        public string TemplateKey = "";
        public string NpcType = "";
        [Tooltip("Interpolationsgeschwindigkeit zur letzten Server-Position.")]
        [SerializeField] private float lerpSpeed = 10f;

        private Vector3 _targetPos;
        private float _targetYaw;
        private bool _hasTarget;

        public void SetSnapshot(Vector3 pos, float yaw)
        {
            _targetPos = pos;
            _targetYaw = yaw;
            _hasTarget = true;
        }

        private void Update()
        {
            if (!_hasTarget) return;
            // Lerp and Slerp clamp t to 0..1. At 60 fps t is about 0.0167 × 10 ≈ 0.17, so each
            // frame closes roughly 17% of the remaining gap. A frame longer than 0.1 s makes t
            // reach 1 and snaps to the target.
            float t = Time.deltaTime * lerpSpeed;
            transform.position = Vector3.Lerp(transform.position, _targetPos, t);
            transform.rotation = Quaternion.Slerp(
                transform.rotation, Quaternion.Euler(0f, _targetYaw, 0f), t);
        }
    }
}

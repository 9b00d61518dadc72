using UnityEngine;

namespace BrasaVia.Environment
{
    /// <summary>Verfolgt die Position eines Transform (z.B. für globale Effekte).</summary>
    public class FollowPosition : MonoBehaviour
    {
        [SerializeField] private Transform target;

        /// <summary>
        /// Runs after all Update calls, so the target's final position for this frame is copied.
        /// </summary>
        private void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            transform.position = target.position;
        }
    }
}

/*
 * Each LateUpdate, moves this object to the camera rig's world position, and skips while no rig is
 * assigned.
 */
using UnityEngine;

namespace BrasaVia.Environment
{
    public class BackgroundFollow : MonoBehaviour
    {
        [SerializeField] private Transform cameraRig;

        private void LateUpdate()
        {
            if (cameraRig == null) return;
            transform.position = cameraRig.position;
        }
    }
}

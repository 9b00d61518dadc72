using BrasaVia.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Freies Zielen am Spielerschiff: solange die mittlere Maustaste gehalten wird, schießen die Waffen
    /// auf den Punkt unter dem Fadenkreuz (Bildmitte der Follow-Kamera) statt auf den Vorhaltepunkt.
    /// </summary>
    public class FreeAimController : MonoBehaviour
    {
        [Tooltip("Kamera für den Zielstrahl (vom PlayerSpawner gesetzt)")]
        public FollowCamera followCamera;

        public bool IsActive => followCamera != null && Mouse.current != null && Mouse.current.middleButton.isPressed;

        /// <summary>Punkt unter dem Fadenkreuz in der gegebenen Reichweite.</summary>
        public Vector3 GetAimWorldPoint(float range)
        {
            Transform cam = followCamera.transform;
            return cam.position + cam.forward * range;
        }
    }
}

/*
 * Spins the object about its own up axis by speed degrees per second.
 */
using UnityEngine;

namespace BrasaVia.Login
{
    public class PlanetRotate : MonoBehaviour
    {
        [SerializeField] private float speed = 1f; // sehr langsam

        void Update()
        {
            transform.Rotate(Vector3.up, speed * Time.deltaTime); // nur Y-Achse
        }
    }
}

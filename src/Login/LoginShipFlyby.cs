/*
 * Flies the object around a closed loop of waypoints. Each frame it turns smoothly toward the
 * current waypoint and moves straight at it at a fixed speed. Within waypointRadius it advances to
 * the next waypoint, wrapping after the last.
 */
using UnityEngine;

namespace BrasaVia.Login
{
    public class LoginShipFlyby : MonoBehaviour
    {
        [Header("Bewegung")]
        [SerializeField] private float speed = 40f;
        [SerializeField] private float rotationSpeed = 2f;
        [SerializeField] private float waypointRadius = 5f;

        [Header("Waypoints")]
        [SerializeField] private Transform[] waypoints;

        private int _currentIndex;

        void Update()
        {
            if (waypoints == null || waypoints.Length == 0) return;

            Transform target = waypoints[_currentIndex];
            Vector3 direction = (target.position - transform.position).normalized;

            // At the exact target the normalized difference is the zero vector, which gives
            // LookRotation no direction, so the turn is skipped.
            if (direction != Vector3.zero)
            {
                Quaternion lookRotation = Quaternion.LookRotation(direction);
                transform.rotation = Quaternion.Slerp(
                    transform.rotation,
                    lookRotation,
                    rotationSpeed * Time.deltaTime
                );
            }

            transform.position += direction * speed * Time.deltaTime;

            // Distanz-Check statt exakter Gleichheit — ein transform.position == target.position-Check
            // kann an Floating-Point-Rundung scheitern und triggert nie ein "angekommen".
            if (Vector3.Distance(transform.position, target.position) < waypointRadius)
            {
                // Wraps to the first waypoint, e.g. with 4 waypoints index 3 goes back to 0.
                _currentIndex++;
                if (_currentIndex >= waypoints.Length)
                    _currentIndex = 0;
            }
        }
    }
}

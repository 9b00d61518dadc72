/*
 * A pickup that spins and bobs around its start height. Each frame it checks for a player-layer
 * collider within collectRadius. On first contact it plays an effect, reports to TutorialMission
 * and destroys itself.
 */
using UnityEngine;

namespace BrasaVia.Tutorial
{
    public class TutorialItem : MonoBehaviour
    {
        [Header("Visuell")]
        [SerializeField] private float rotationSpeed = 50f;
        [SerializeField] private float bobSpeed      = 1f;
        [SerializeField] private float bobAmount     = 0.5f;

        [Header("Sammeln")]
        [SerializeField] private float    collectRadius = 5f;
        [SerializeField] private LayerMask playerLayer;
        [SerializeField] private ParticleSystem collectFX;

        private Vector3 _startPosition;
        private float   _bobTime;
        private bool    _collected;

        private void Start()
        {
            _startPosition = transform.position;
            // A random bob phase keeps several items from moving in sync.
            _bobTime = Random.Range(0f, Mathf.PI * 2f); // Zufälliger Start
        }

        private void Update()
        {
            if (_collected)
                return;

            // Rotation
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);

            // Schwebebewegung
            _bobTime += Time.deltaTime * bobSpeed;
            float yOffset = Mathf.Sin(_bobTime) * bobAmount;
            // Position is set from the stored start each frame, so the bob cannot drift; with
            // bobAmount 0.5 the item moves between 0.5 below and 0.5 above its start.
            transform.position = _startPosition + Vector3.up * yOffset;

            // Prüfe auf Spieler-Berührung
            CheckCollection();
        }

        private void CheckCollection()
        {
            // Only colliders on playerLayer are found, so any hit counts as the player reaching
            // the item.
            Collider[] hits = Physics.OverlapSphere(transform.position, collectRadius, playerLayer);

            if (hits.Length > 0)
            {
                Collect();
            }
        }

        private void Collect()
        {
            // The guard plus the flag below ensure a second call does nothing and Update stops
            // animating.
            if (_collected)
                return;

            _collected = true;

            // Item-Effekt
            if (collectFX != null)
            {
                var fx = Instantiate(collectFX, transform.position, Quaternion.identity);
                fx.Play();
                // The spawned effect copy removes itself after its main duration.
                Destroy(fx.gameObject, fx.main.duration);
            }

            // Meldet an TutorialMission
            if (TutorialMission.Instance != null)
            {
                TutorialMission.Instance.OnItemCollected(gameObject);
            }

            // The item is destroyed after the mission has been told about it.
            Destroy(gameObject);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.yellow;
            // In the editor, draws the pickup radius used by CheckCollection.
            Gizmos.DrawWireSphere(transform.position, collectRadius);
        }
    }
}

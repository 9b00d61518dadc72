using UnityEngine;
using BrasaVia.Weapons;

namespace BrasaVia.Network
{
    /// <summary>
    /// Ghost-Ship eines fremden Spielers. Interpoliert Position/Rotation per Exponential
    /// Smoothing zwischen WorldState-Snapshots. Hull-Änderungen laufen über Health.
    /// Energie: kein Health-Feld → als EnergyCurrent/EnergyMax gespeichert.
    /// </summary>
    [DisallowMultipleComponent]
    public class RemotePlayerShip : MonoBehaviour
    {
        [Tooltip("Wie schnell die Position/Rotation zum Server-Snapshot interpoliert.")]
        [SerializeField] private float lerpSpeed = 12f;

        public uint PlayerId { get; private set; }

        public int EnergyCurrent { get; private set; }
        public int EnergyMax { get; private set; }

        private Vector3 _targetPos;
        private Vector3 _targetRotEuler;
        private bool _hasTarget;

        private Health _health;
        private int _hullMax; // höchster bisher gesehener Hull-Wert aus den Snapshots

        public void Setup(uint playerId)
        {
            PlayerId = playerId;
            _health = GetComponent<Health>();
            if (_health == null) _health = GetComponentInChildren<Health>();
        }

        /// <summary>Neuer WorldState für diesen Ghost. Erster Snapshot snappt direkt (kein Rutschen beim Spawn).</summary>
        public void SetSnapshot(Vector3 pos, Vector3 rotEuler, int hull, int energy)
        {
            _targetPos = pos;
            _targetRotEuler = rotEuler;

            // Only the first snapshot teleports. Later ones are approached in Update.
            if (!_hasTarget)
            {
                transform.position = pos;
                transform.rotation = Quaternion.Euler(rotEuler);
                _hasTarget = true;
            }

            ApplyHull(hull);

            EnergyCurrent = energy;
            // EnergyMax is the highest energy seen so far, starting at 0, not a value reported by
            // the server.
            if (energy > EnergyMax) EnergyMax = energy;
        }

        void Update()
        {
            if (!_hasTarget) return;

            // Framerate-unabhängiges Exponential Smoothing
            float t = 1f - Mathf.Exp(-lerpSpeed * Time.deltaTime);
            // t = 1 - e^(-lerpSpeed·dt). At lerpSpeed 12 and dt 1/60, t ≈ 0.18. Two frames of
            // 1/120 close the same total gap.
            transform.position = Vector3.Lerp(transform.position, _targetPos, t);

            Quaternion targetRot = Quaternion.Euler(_targetRotEuler);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, t);
        }

        private void ApplyHull(int hull)
        {
            if (_health == null) return;

            // Ein neuer Höchstwert setzt das Maximum
            if (hull > _hullMax)
            {
                // Hull starts at 0, so the first positive hull always lands here. Each new peak
                // re-initialises Health and skips the delta step.
                _hullMax = hull;
                _health.Initialize(_hullMax);
                return;
            }

            float current = _health.CurrentHealth;
            float delta = hull - current;

            // The ±0.5 band ignores float drift against the integer hull. Changes of 1 or more go
            // through TakeDamage or Heal.
            if (delta < -0.5f) _health.TakeDamage(-delta);
            else if (delta > 0.5f) _health.Heal(delta);
        }
    }
}

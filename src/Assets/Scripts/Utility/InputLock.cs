using BrasaVia.Core;
using UnityEngine;

namespace BrasaVia.Utility
{
    /// <summary>Sperrt die Steuerung des Spielerschiffs (z.B. während des Tutorial-Intros).</summary>
    public class InputLock : MonoBehaviour
    {
        public static InputLock Instance { get; private set; }

        private bool _locked;

        private void Awake()
        {
            // The last InputLock to wake becomes the instance.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Lock() => SetLocked(true);

        /// <summary>
        /// Unlocking writes nothing if this lock was never set, so other input blocks stay as they
        /// are.
        /// </summary>
        public void Unlock() { if (_locked) SetLocked(false); }

        private void SetLocked(bool locked)
        {
            _locked = locked;
            Apply();
        }

        // Auch ein später gespawntes Schiff übernimmt die Sperre; entsperrt bleiben andere Sperren (Menü, Respawn) unberührt.
        private void Update() { if (_locked) Apply(); }

        private void Apply()
        {
            var ship = PlayerSpawner.CurrentPlayerShip;
            var steering = ship != null ? ship.GetComponent<MouseSteering>() : null;
            // Writes only on change, because Update calls this every frame while the lock is held.
            if (steering != null && steering.IsInputBlocked != _locked) steering.IsInputBlocked = _locked;
        }
    }
}

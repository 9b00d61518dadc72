using System;
using UnityEngine;

namespace BrasaVia.Weapons
{
    /// <summary>
    /// Hüllenpunkte eines Objekts (Spielerschiff, Gegner, Asteroid, Drohne, Remote-Ghost).
    /// Initialize(max) setzt Maximum und aktuellen Wert (auch Wiederbelebung nach dem Tod);
    /// OnHealthChanged meldet den Anteil 0..1, OnDeath feuert einmal beim Erreichen von 0.
    /// </summary>
    public class Health : MonoBehaviour
    {
        [Header("Hülle")]
        [Tooltip("Maximale Hüllenpunkte, solange niemand Initialize aufruft (z.B. Asteroiden, Drohnen).")]
        [SerializeField] private float maxHealth = 100f;

        public float CurrentHealth
        {
            get { EnsureInitialized(); return _current; }
        }
        public float MaxHealth => maxHealth;

        /// <summary>Anteil der aktuellen an den maximalen Hüllenpunkten (0..1).</summary>
        public event Action<float> OnHealthChanged;
        /// <summary>Einmal beim Erreichen von 0; Initialize oder Heal beleben wieder.</summary>
        public event Action OnDeath;

        private float _current;
        private bool _initialized;
        private bool _dead;

        private void Awake()
        {
            EnsureInitialized();
        }

        /// <summary>Ohne Initialize startet die Hülle voll (serialisiertes Maximum).</summary>
        private void EnsureInitialized()
        {
            if (_initialized) return;
            _current = maxHealth;
            _initialized = true;
        }

        /// <summary>Setzt Maximum und aktuellen Wert auf max; belebt ein totes Objekt wieder.</summary>
        public void Initialize(float max)
        {
            maxHealth = Mathf.Max(0f, max);
            _current = maxHealth;
            _initialized = true;
            _dead = false;
            OnHealthChanged?.Invoke(Fraction);
        }

        public void TakeDamage(float amount)
        {
            EnsureInitialized();
            if (_dead || amount <= 0f) return;

            _current = Mathf.Max(0f, _current - amount);
            OnHealthChanged?.Invoke(Fraction);

            if (_current <= 0f)
            {
                _dead = true;
                OnDeath?.Invoke();
            }
        }

        /// <summary>Heilt um amount; eine Heilung über 0 belebt auch wieder (z.B. Respawn eines Remote-Ghosts).</summary>
        public void Heal(float amount)
        {
            EnsureInitialized();
            if (amount <= 0f) return;

            _current = Mathf.Min(maxHealth, _current + amount);
            _dead = _current <= 0f;
            OnHealthChanged?.Invoke(Fraction);
        }

        private float Fraction => maxHealth > 0f ? Mathf.Clamp01(_current / maxHealth) : 0f;
    }
}

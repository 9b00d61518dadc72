/*
 * Shows a crosshair only while the player's ship reports that steering is held, and moves it by
 * accumulated mouse motion within 40% of the screen size from its anchor. The ship reference comes
 * from PlayerSpawner events subscribed in OnEnable and is cleared on despawn or disable. With no
 * ship, the crosshair stays hidden.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    public class SteeringIndicatorUI : MonoBehaviour
    {
        [Header("References")]
        [Tooltip("Crosshair GameObject (wird ein-/ausgeblendet)")]
        [SerializeField]
        private GameObject steeringCrosshair;
        [Tooltip("RectTransform des Crosshairs (für Positionierung)")]
        [SerializeField]
        private RectTransform crosshairRect;

        [Header("Settings")]
        [SerializeField]
        private float crosshairSensitivity = 2f;

        /// <summary>
        /// Null while no ship is spawned, or when the spawned ship has no MouseSteering in its
        /// children.
        /// </summary>
        private MouseSteering _playerShip;
        private Vector2 _crosshairOffset;

        private void OnEnable()
        {
            PlayerSpawner.OnPlayerShipReady += OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned += OnShipDespawned;
        }

        private void OnDisable()
        {
            PlayerSpawner.OnPlayerShipReady -= OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned -= OnShipDespawned;
            _playerShip = null;
        }

        private void OnShipReady(GameObject ship)
        {
            _playerShip = ship.GetComponentInChildren<MouseSteering>();
        }

        private void OnShipDespawned()
        {
            _playerShip = null;
        }

        private void Start()
        {
            if (steeringCrosshair != null)
                steeringCrosshair.SetActive(false);
        }

        private void Update()
        {
            if (_playerShip == null || steeringCrosshair == null)
            {
                if (steeringCrosshair != null) steeringCrosshair.SetActive(false);
                return;
            }

            bool isSteering = _playerShip.IsSteeringHeld;
            steeringCrosshair.SetActive(isSteering);

            if (!isSteering)
            {
                // Resetting the offset makes each new steering hold start the crosshair back at
                // its anchor.
                _crosshairOffset = Vector2.zero;
                return;
            }

            // Crosshair: Kursor-Position zeigt wohin man schaut
            Mouse mouse = Mouse.current;
            if (mouse != null && crosshairRect != null)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // Mouse delta is in pixels per frame. With sensitivity 2, a delta of (5, 0) moves
                // the crosshair 10 units right.
                _crosshairOffset += delta * crosshairSensitivity;

                // On a 1920x1080 screen, the offset is clamped to ±768 horizontally and ±432
                // vertically.
                float range = Screen.width * 0.4f;
                float rangeY = Screen.height * 0.4f;
                _crosshairOffset.x = Mathf.Clamp(_crosshairOffset.x, -range, range);
                _crosshairOffset.y = Mathf.Clamp(_crosshairOffset.y, -rangeY, rangeY);

                crosshairRect.anchoredPosition = _crosshairOffset;
            }
        }
    }
}

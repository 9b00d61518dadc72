/*
 * Mirrors the player ship's boost state into the HUD each frame. PlayerSpawner's ship-ready and
 * despawn events set or clear the cached MouseSteering. Update reads IsBoostActive and BoostLevel
 * from it and draws nothing while no ship is cached.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    /// <summary>
    /// UI-Komponente für Boost-Anzeige.
    /// Zeigt Boost-Level und Status in der HUD.
    /// </summary>
    public class BoostIndicatorUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private GameObject boostPanel;           // Gesamtes Panel (optional)
        [SerializeField] private Image boostFillImage;            // Fill-Bar für Boost-Level
        [SerializeField] private TMP_Text boostText;              // "BOOST 100%" oder "BOOST ACTIVE"

        [Header("Settings")]
        [SerializeField] private Color boostColorActive = new Color(1f, 0.5f, 0f);
        [SerializeField] private Color boostColorInactive = new Color(0.3f, 0.3f, 0.3f);

        /// <summary>
        /// Null while no ship is known. Update then skips all drawing, so the bar and text keep
        /// their last values after a despawn.
        /// </summary>
        private MouseSteering _playerShip;

        private void OnEnable()
        {
            PlayerSpawner.OnPlayerShipReady += OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned += OnShipDespawned;
        }

        private void OnDisable()
        {
            PlayerSpawner.OnPlayerShipReady -= OnShipReady;
            PlayerSpawner.OnPlayerShipDespawned -= OnShipDespawned;
            // Cleared so that a re-enabled indicator waits for the next ship-ready event instead
            // of reading the previous ship.
            _playerShip = null;
        }

        private void OnShipReady(GameObject ship)
        {
            // Searches the whole ship hierarchy. If no MouseSteering is found, the field stays
            // null and Update does nothing.
            _playerShip = ship.GetComponentInChildren<MouseSteering>();
        }

        private void OnShipDespawned()
        {
            _playerShip = null;
        }

        private void Start()
        {
            if (boostPanel != null)
                boostPanel.SetActive(true);
        }

        private void Update()
        {
            if (_playerShip == null) return;

            bool isActive = _playerShip.IsBoostActive;
            float level = _playerShip.BoostLevel;

            // Update Fill Image (0-1)
            if (boostFillImage != null)
            {
                boostFillImage.fillAmount = level;
                boostFillImage.color = isActive ? boostColorActive : boostColorInactive;
            }

            // Update Text
            if (boostText != null)
            {
                // An active boost overrides the percentage. Otherwise a level of 0.456 gives
                // RoundToInt(45.6) = 46, shown as "BOOST 46%", and any level at or below 0.01
                // shows plain "BOOST".
                if (isActive)
                    boostText.text = "BOOST ACTIVE";
                else if (level > 0.01f)
                    boostText.text = $"BOOST {Mathf.RoundToInt(level * 100)}%";
                else
                    boostText.text = "BOOST";
            }
        }
    }
}

/*
 * Mirrors the player ship's current thrust in a slider, a percentage text and a fill colour each
 * frame, and lets the slider and two step buttons set thrust. Listeners are attached in Start. The
 * ship's MouseSteering arrives through PlayerSpawner events and is cleared on despawn or disable,
 * and every handler does nothing without it. A slider change raises _sliderDragging for a moment
 * so that Update does not overwrite the slider while the user moves it.
 */
using UnityEngine;
using UnityEngine.UI;
using BrasaVia.Core;
using TMPro;

namespace BrasaVia.UI
{
    public class ThrottleSliderUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Slider throttleSlider;
        [SerializeField] private TMP_Text throttlePercentText;
        [SerializeField] private Image throttleFillImage;
        [SerializeField] private Button throttleButtonUp;
        [SerializeField] private Button throttleButtonDown;

        [Header("Settings")]
        [SerializeField] private float throttleButtonStep = 0.1f;
        [SerializeField] private Color throttleColorLow = new Color(0.3f, 0.6f, 1f);
        [SerializeField] private Color throttleColorHigh = new Color(1f, 0.8f, 0.2f);
        [SerializeField] private bool allowSliderInput = true;

        private MouseSteering _playerShip;
        /// <summary>
        /// Set on each slider change and cleared by a ResetSliderDragging call scheduled 0.1 s
        /// later through Invoke.
        /// </summary>
        private bool _sliderDragging = false;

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
            if (throttleSlider != null)
            {
                throttleSlider.interactable = allowSliderInput;
                // With slider input disabled, the slider only displays thrust and no change
                // listener is attached.
                if (allowSliderInput)
                    throttleSlider.onValueChanged.AddListener(OnThrottleSliderChanged);
            }
            if (throttleButtonUp != null)
                throttleButtonUp.onClick.AddListener(OnThrottleButtonUpClicked);
            if (throttleButtonDown != null)
                throttleButtonDown.onClick.AddListener(OnThrottleButtonDownClicked);
        }

        private void Update()
        {
            if (_playerShip == null)
                return;

            float thrust = _playerShip.CurrentThrust;

            // Slider aktualisieren
            if (throttleSlider != null && !_sliderDragging)
            {
                // SetValueWithoutNotify keeps onValueChanged from firing, which would otherwise
                // feed the displayed value back into SetThrust.
                throttleSlider.SetValueWithoutNotify(thrust);
            }

            // Prozent-Text
            if (throttlePercentText != null)
            {
                // Example: a thrust of 0.456 shows "46%".
                throttlePercentText.text = $"{Mathf.RoundToInt(thrust * 100)}%";
            }

            // Fill-Farbe
            if (throttleFillImage != null)
            {
                // Color.Lerp clamps its factor to 0..1, so the fill runs from throttleColorLow at
                // zero thrust to throttleColorHigh at full thrust.
                throttleFillImage.color = Color.Lerp(
                    throttleColorLow, 
                    throttleColorHigh, 
                    thrust
                );
            }
        }

        private void OnThrottleSliderChanged(float value)
        {
            if (_playerShip == null || !allowSliderInput) return;
            _sliderDragging = true;
            _playerShip.SetThrust(value);
            // Each change schedules its own reset. Dragging across several frames therefore keeps
            // re-raising the flag until the slider stops changing.
            Invoke(nameof(ResetSliderDragging), 0.1f);
        }
        private void ResetSliderDragging() => _sliderDragging = false;

        private void OnThrottleButtonUpClicked()
        {
            if (_playerShip == null) return;
            // Clamp01 keeps thrust within 0..1. At thrust 0.95 with a step of 0.1, the up button
            // sets exactly 1.
            _playerShip.SetThrust(Mathf.Clamp01(_playerShip.CurrentThrust + throttleButtonStep));
        }

        private void OnThrottleButtonDownClicked()
        {
            if (_playerShip == null) return;
            _playerShip.SetThrust(Mathf.Clamp01(_playerShip.CurrentThrust - throttleButtonStep));
        }
    }
}

/*
 * Shows an input prompt made of an action label and one button sprite, choosing the sprite from
 * the device that InputDeviceDetector.Instance reports. SetPrompt, or one of the Set…Prompt
 * shortcuts, stores the action text and a button key, and UpdateIcon maps that key to a sprite for
 * the current device. The detector's onDeviceChanged event re-runs the same mapping with the
 * stored key, so switching devices swaps the icon without the caller setting the prompt again.
 * Keyboard and mouse show the single keyboardIcon whatever key is stored.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using BrasaVia.Input;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zeigt Button-Prompts basierend auf aktuellem Input-Device.
    /// Verwendung: "Stellen Sie Button-Icons bereit und referenzieren Sie sie hier."
    /// </summary>
    public class ButtonPrompt : MonoBehaviour
    {
        [Header("UI Elements")]
        [SerializeField] private Image iconImage;
        [SerializeField] private TMP_Text actionText;

        [Header("Icon Sprites")]
        [SerializeField] private Sprite keyboardIcon;
        /// <summary>
        /// Xbox face-button sprites picked by GetXboxIcon; they are also used for gamepads whose
        /// name matches neither the Xbox nor the PlayStation checks.
        /// </summary>
        [SerializeField] private Sprite xboxAIcon;
        [SerializeField] private Sprite xboxBIcon;
        [SerializeField] private Sprite xboxXIcon;
        [SerializeField] private Sprite xboxYIcon;
        [SerializeField] private Sprite playstationCrossIcon;
        [SerializeField] private Sprite playstationCircleIcon;
        [SerializeField] private Sprite playstationSquareIcon;
        [SerializeField] private Sprite playstationTriangleIcon;

        /// <summary>
        /// The last values passed to SetPrompt, kept so a device change can recompute the icon.
        /// Both start empty, so an icon computed before any SetPrompt falls into the default branch
        /// of the mapping (A on Xbox, Cross on PlayStation).
        /// </summary>
        private string _currentAction = "";
        private string _currentKey = "";

        private void Start()
        {
            // Event Subscription
            if (InputDeviceDetector.Instance != null)
            {
                // The listener is added only if the detector already exists when Start runs. The
                // direct call that follows sets the icon for the device active right now instead
                // of waiting for the first change.
                InputDeviceDetector.Instance.onDeviceChanged.AddListener(OnDeviceChanged);
                OnDeviceChanged(InputDeviceDetector.Instance.CurrentDevice);
            }
        }

        private void OnDestroy()
        {
            if (InputDeviceDetector.Instance != null)
            {
                // Removes the listener so the detector no longer calls back into this destroyed
                // component.
                InputDeviceDetector.Instance.onDeviceChanged.RemoveListener(OnDeviceChanged);
            }
        }

        /// <summary>
        /// Setzt Prompt-Text (z.B. "Bestätigen", "Zurück", "Springen")
        /// </summary>
        public void SetPrompt(string action, string buttonKey)
        {
            _currentAction = action;
            _currentKey = buttonKey;

            if (actionText != null)
            {
                actionText.text = action;
            }

            // The key is stored before this call because UpdateIcon reads _currentKey rather than
            // the parameter.
            UpdateIcon();
        }

        /// <summary>
        /// Wird aufgerufen wenn Device wechselt
        /// </summary>
        private void OnDeviceChanged(InputDeviceDetector.InputDevice device)
        {
            // The device argument is not read; UpdateIcon asks the detector again for the current
            // device and gamepad name.
            UpdateIcon();
        }

        /// <summary>
        /// Aktualisiert Icon basierend auf aktuellem Device
        /// </summary>
        private void UpdateIcon()
        {
            if (iconImage == null)
            {
                return;
            }

            InputDeviceDetector detector = InputDeviceDetector.Instance;
            if (detector == null)
            {
                return;
            }

            // Gamepad-spezifische Icons
            if (detector.IsGamepad())
            {
                string gpName = detector.GetGamepadName();

                // The substring tests are case-sensitive. A name containing "Xbox" gets Xbox
                // sprites and one containing "DualSense" gets PlayStation sprites; any other
                // gamepad name lands in the Xbox fallback below.
                if (gpName.Contains("Xbox"))
                {
                    iconImage.sprite = GetXboxIcon(_currentKey);
                }
                else if (gpName.Contains("PlayStation") || gpName.Contains("DualShock") || gpName.Contains("DualSense"))
                {
                    iconImage.sprite = GetPlayStationIcon(_currentKey);
                }
                else
                {
                    // Fallback: Xbox-Icons
                    iconImage.sprite = GetXboxIcon(_currentKey);
                }
            }
            else
            {
                // Tastatur/Maus
                iconImage.sprite = keyboardIcon;
            }
        }

        /// <summary>
        /// Gibt Xbox-Icon für Button zurück
        /// </summary>
        private Sprite GetXboxIcon(string button)
        {
            // The key is lowercased first, so "A" and "a" both match. Unknown keys, including the
            // empty initial key, give the A sprite.
            return button.ToLower() switch
            {
                "a" or "submit" or "jump" or "interact" => xboxAIcon,
                "b" or "cancel" or "back" => xboxBIcon,
                "x" or "reload" => xboxXIcon,
                "y" or "weapon" => xboxYIcon,
                _ => xboxAIcon
            };
        }

        /// <summary>
        /// Gibt PlayStation-Icon für Button zurück
        /// </summary>
        private Sprite GetPlayStationIcon(string button)
        {
            // "b" is accepted for Circle, so SetCancelPrompt's "B" shows Circle. "a" is not listed
            // and reaches the default, which is also Cross, so SetSubmitPrompt shows Cross.
            return button.ToLower() switch
            {
                "cross" or "submit" or "jump" or "interact" => playstationCrossIcon,
                "circle" or "b" or "cancel" or "back" => playstationCircleIcon,
                "square" or "reload" => playstationSquareIcon,
                "triangle" or "weapon" => playstationTriangleIcon,
                _ => playstationCrossIcon
            };
        }

        /// <summary>
        /// Setzt Prompt für Submit/Confirm
        /// </summary>
        public void SetSubmitPrompt(string action = "Bestätigen")
        {
            // "A" becomes A on Xbox and, through the default branch, Cross on PlayStation.
            SetPrompt(action, "A");
        }

        /// <summary>
        /// Setzt Prompt für Cancel
        /// </summary>
        public void SetCancelPrompt(string action = "Zurück")
        {
            SetPrompt(action, "B");
        }

        /// <summary>
        /// Setzt Prompt für Interaktion
        /// </summary>
        public void SetInteractPrompt(string action = "Interagieren")
        {
            // Interact and jump pass the same key as submit, so all three prompts show the same
            // button sprite.
            SetPrompt(action, "A");
        }

        /// <summary>
        /// Setzt Prompt für Sprung
        /// </summary>
        public void SetJumpPrompt(string action = "Springen")
        {
            SetPrompt(action, "A");
        }
    }
}

/*
 * Keeps a GameObject visible only while the input detector reports a gamepad, toggling it on each
 * device-change event and hiding it when no detector exists.
 */
using UnityEngine;
using BrasaVia.Input;

namespace BrasaVia.UI
{
    /// <summary>
    /// Zeigt/versteckt ein GameObject basierend auf Gamepad-Detection
    /// Andere Varianten:
    /// - Zeigen bei Tastatur: Vertausche GamepadOnly/KeyboardOnly Methoden
    /// - Versteckbar via Inspector
    /// - Debug-Logs steuerbar
    /// </summary>
    public class ShowOnlyWithGamepad : MonoBehaviour
    {
        [Header("Settings")]
        [Tooltip("Soll das GameObject initial versteckt sein? (true = versteckt bis Gamepad erkannt)")]
        [SerializeField] private bool hideOnStart = true;
        
        [Tooltip("Debug-Logs anzeigen?")]
        [SerializeField] private bool showDebugLogs = false;
        
        private void Start()
        {
            // Initial verstecken (optional)
            if (hideOnStart)
            {
                // When the detector exists, the update below overrides this right away with the
                // actual device.
                UpdateVisibility(InputDeviceDetector.InputDevice.KeyboardMouse);
            }
            
            // Subscribe to device changes
            if (InputDeviceDetector.Instance != null)
            {
                // Start runs only once the GameObject has been active, so an object that begins
                // inactive in the scene never subscribes.
                InputDeviceDetector.Instance.onDeviceChanged.AddListener(OnInputDeviceChanged);
                
                // Initial update mit aktuellem Zustand
                UpdateVisibility(InputDeviceDetector.Instance.CurrentDevice);
            }
            else
            {
                // Fallback: InputDeviceDetector nicht gefunden
                if (showDebugLogs)
                {
                    Debug.LogWarning("[ShowOnlyWithGamepad] InputDeviceDetector nicht gefunden! GameObject '" + gameObject.name + "' bleibt versteckt.");
                }
                // Without a detector the object is hidden whatever hideOnStart says.
                gameObject.SetActive(false);
            }
        }
        
        /// <summary>
        /// Unsubscribing on destroy rather than on disable keeps the listener alive while this
        /// script has deactivated its own GameObject; otherwise it could never reappear.
        /// </summary>
        private void OnDestroy()
        {
            // Unsubscribe
            if (InputDeviceDetector.Instance != null)
            {
                InputDeviceDetector.Instance.onDeviceChanged.RemoveListener(OnInputDeviceChanged);
            }
        }
        
        /// <summary>
        /// Wird aufgerufen wenn Input-Device wechselt
        /// </summary>
        private void OnInputDeviceChanged(InputDeviceDetector.InputDevice device)
        {
            UpdateVisibility(device);
        }
        
        /// <summary>
        /// Aktualisiert Sichtbarkeit basierend auf Device
        /// </summary>
        private void UpdateVisibility(InputDeviceDetector.InputDevice device)
        {
            // Every device other than Gamepad hides the object.
            bool shouldShow = device == InputDeviceDetector.InputDevice.Gamepad;
            
            // SetActive and the log run only on an actual change in visibility.
            if (gameObject.activeSelf != shouldShow)
            {
                gameObject.SetActive(shouldShow);
                
                if (showDebugLogs)
                {
                    Debug.Log($"[ShowOnlyWithGamepad] '{gameObject.name}' → {(shouldShow ? "VISIBLE" : "HIDDEN")} (Device: {device})");
                }
            }
        }
    }
}

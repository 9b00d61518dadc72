/*
 * Couples a slider with an editable number field and an optional label so both show the slider's
 * value and typed values flow back into the slider. Awake copies the range and default into the
 * slider and hooks its change event and the field's end-of-edit event; each path refreshes the
 * display and raises OnValueChanged once with the slider's resulting value. The _updatingFromCode
 * flag makes both handlers return early while the code itself writes values.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    /// <summary>
    /// Slider mit bearbeitbarem Input-Feld fuer Werte (z.B. Render Distance)
    /// </summary>
    public class SliderWithInput : MonoBehaviour
    {
        [Header("UI Elements")]
        [Tooltip("Der Slider (Unity UI Slider)")]
        public Slider slider;

        [Tooltip("Input-Feld für den Wert (TMP_InputField - bearbeitbar)")]
        public TMP_InputField inputField;

        [Tooltip("Alternativ: Nur Text-Anzeige (TMP - read-only)")]
        public TextMeshProUGUI valueText;

        /// <summary>
        /// Copied into the slider only in Awake; SetValue also clamps against these fields rather
        /// than the slider's own limits.
        /// </summary>
        [Header("Werte-Bereich")]
        public float minValue = 0f;
        public float maxValue = 100f;
        public float defaultValue = 100f;
        /// <summary>
        /// Also picks integer or decimal input for the field and whether the display rounds or
        /// shows one decimal.
        /// </summary>
        public bool wholeNumbers = true;

        /// <summary>
        /// Applied only to valueText; the input field gets the bare number so it can be parsed
        /// again.
        /// </summary>
        [Header("Anzeige-Format")]
        [Tooltip("Format für Text-Anzeige (z.B. '{0}' oder '{0}%')")]
        public string displayFormat = "{0}";

        private bool _updatingFromCode = false;

        // ──────────────── Events ────────────────

        public event System.Action<float> OnValueChanged;

        // ──────────────── Lifecycle ────────────────

        private void Awake()
        {
            if (slider == null)
            {
                Debug.LogError("[SliderWithInput] Slider nicht zugewiesen!", this);
                return;
            }

            // Slider-Event abonnieren
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = wholeNumbers;
            // Set before the listener is added, so the default does not raise OnValueChanged.
            slider.value = defaultValue;

            slider.onValueChanged.AddListener(OnSliderValueChanged);

            // Input-Field konfigurieren (falls zugewiesen)
            if (inputField != null)
            {
                // Validierung fuer Zahleneingabe
                inputField.contentType = wholeNumbers
                    ? TMP_InputField.ContentType.IntegerNumber
                    : TMP_InputField.ContentType.DecimalNumber;

                // Typed text is applied only when editing ends, not on each keystroke.
                inputField.onEndEdit.AddListener(OnInputFieldChanged);
            }
        }

        private void Start()
        {
            UpdateDisplay();
        }

        private void OnEnable()
        {
            // Nach Prefab-Instantiierung: Wert aus Slider holen und Display aktualisieren
            UpdateDisplay();
        }

        private void OnDestroy()
        {
            if (slider != null)
            {
                slider.onValueChanged.RemoveListener(OnSliderValueChanged);
            }

            if (inputField != null)
            {
                inputField.onEndEdit.RemoveListener(OnInputFieldChanged);
            }
        }

        // ──────────────── Public Methods ────────────────

        /// <summary>
        /// Setzt den Slider-Wert programmatisch
        /// </summary>
        public void SetValue(float value)
        {
            if (slider != null)
            {
                // Clamps to the configured range: with 0 to 100, SetValue(150) sets 100.
                slider.value = Mathf.Clamp(value, minValue, maxValue);
            }
        }

        /// <summary>
        /// Gibt den aktuellen Wert zurueck
        /// </summary>
        public float GetValue()
        {
            return slider != null ? slider.value : defaultValue;
        }

        /// <summary>
        /// Laedt Wert aus PlayerPrefs
        /// </summary>
        public void LoadFromPlayerPrefs(string key, float fallbackDefault = -1f)
        {
            // A negative fallback means none was given, so defaultValue is used; a real negative
            // fallback cannot be passed this way.
            if (fallbackDefault < 0f) fallbackDefault = defaultValue;

            float savedValue = PlayerPrefs.GetFloat(key, fallbackDefault);
            SetValue(savedValue);
        }

        /// <summary>
        /// Speichert Wert in PlayerPrefs
        /// </summary>
        public void SaveToPlayerPrefs(string key)
        {
            PlayerPrefs.SetFloat(key, GetValue());
            // Writes the stored preferences to disk right away.
            PlayerPrefs.Save();
        }

        // ──────────────── Event-Handlers ────────────────

        private void OnSliderValueChanged(float value)
        {
            // Ignores slider changes made while the flag is set.
            if (_updatingFromCode) return;

            UpdateDisplay();
            OnValueChanged?.Invoke(value);
        }

        private void OnInputFieldChanged(string text)
        {
            if (_updatingFromCode || inputField == null) return;

            // Input-Wert parsen
            if (float.TryParse(text, out float value))
            {
                // The flag makes the slider's own change handler return early, so OnValueChanged
                // fires once below with the clamped value: typing 250 with a maximum of 100 leaves
                // the slider at 100, the field showing 100 and the event carrying 100.
                _updatingFromCode = true;
                SetValue(value);
                _updatingFromCode = false;

                UpdateDisplay();
                OnValueChanged?.Invoke(slider.value);
            }
            else
            {
                // Ungueltige Eingabe: Zurueck zum aktuellen Wert
                UpdateDisplay();
            }
        }

        // ──────────────── Private Methods ────────────────

        private void UpdateDisplay()
        {
            // Whole numbers are rounded, other values shown with one decimal: 42.37 becomes 42 or
            // 42.4.
            float currentValue = slider.value;
            string displayString = wholeNumbers
                ? Mathf.RoundToInt(currentValue).ToString()
                : currentValue.ToString("F1");

            // Set around the text writes so any handler they trigger returns early instead of
            // reapplying the value.
            _updatingFromCode = true;

            // Input-Feld aktualisieren
            if (inputField != null)
            {
                inputField.text = displayString;
            }

            // Text-Anzeige aktualisieren
            if (valueText != null)
            {
                valueText.text = string.Format(displayFormat, displayString);
            }

            _updatingFromCode = false;
        }
    }
}

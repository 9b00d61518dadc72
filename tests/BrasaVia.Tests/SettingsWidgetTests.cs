/*
 * Tests each settings widget on its own. Each one is built on an inactive object and activated
 * only after wiring, so its start-up code runs with every reference set. Localized widgets fill
 * and refill their options asynchronously, so those tests wait with RunUntil for the expected
 * count or text. Steppers and toggles are driven by invoking button onClick listeners and text
 * fields through EndEdit. Each test checks the shown text, the raised events in order and the
 * PlayerPrefs round trip.
 */
using System.Collections.Generic;
using System.Linq;
using BrasaVia.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UI;
using Xunit;

namespace BrasaVia.Tests
{
    /// <summary>The widgets of the settings panels: language and localized dropdowns, steppers, ON/OFF pair, sliders.</summary>
    public class SettingsWidgetTests : EngineTest
    {
        // ── 3.15 ────────────────────────────────────────────────────────────
        [Fact]
        public void LanguageDropdown_ListsTheLocales_AndSwitchesAndStoresTheChoice()
        {
            LocalizationSettings.SelectedLocale = Locale("en");
            var dropdown = Make<LanguageDropdown>("LanguageDropdown").GetComponent<TMP_Dropdown>();
            // Options arrive once the locales have loaded, so the test waits up to one second for
            // both.
            Assert.True(EngineLoop.RunUntil(() => dropdown.options.Count == 2, 1f));
            Assert.Equal(new[] { "Deutsch", "English" }, Texts(dropdown));
            // Index 1 matches the en locale selected before the dropdown was created.
            Assert.Equal(1, dropdown.value);

            dropdown.value = 0;
            EngineLoop.Step();
            Assert.Equal("de", LocalizationSettings.SelectedLocale.Identifier.Code);
            // Choosing index 0 switches the locale after a frame and stores its code under the
            // Language key.
            Assert.Equal("de", PlayerPrefs.GetString("Language"));
        }

        // ── 3.16 ────────────────────────────────────────────────────────────
        [Fact]
        public void LocalizedDropdowns_FillFromTheTables_FollowTheLocale_AndKeepTheSelectedKey()
        {
            var quality = Make<LocalizedDropdown>("ShadowQuality");
            quality.optionKeys = new List<string> { "quality_low", "quality_medium", "quality_insane" };
            quality.fallbackTexts = new List<string> { "Low", "Medium", "Wahnsinn" };
            var feedback = Make<LocalizedDropdownOptions>("FeedbackCategory");
            feedback.localizedOptions = new List<LocalizedString>
            {
                new LocalizedString("UI_Dropdowns", "feedback_feature_request"),
                new LocalizedString("UI_Dropdowns", "feedback_uiux"),
            };
            feedback.valueKeys = new List<string> { "feature_request", "uiux" };
            var qualityBox = quality.GetComponent<TMP_Dropdown>();
            var feedbackBox = feedback.GetComponent<TMP_Dropdown>();
            // Both dropdowns fill from the localization tables, in German, the locale these tests
            // start in.
            Assert.True(EngineLoop.RunUntil(() => qualityBox.options.Count == 3 && feedbackBox.options.Count == 2, 1f));
            Assert.Equal(new[] { "Niedrig", "Mittel", "Wahnsinn" }, Texts(qualityBox));   // a missing key shows its fallback
            Assert.Equal(new[] { "Funktionswunsch", "Bedienung & Oberfläche" }, Texts(feedbackBox));

            // The selection is set by key before the locale switch and has to survive the refill
            // that follows.
            quality.SetSelectedKey("quality_medium");
            feedback.SetSelectedKey("uiux");
            LocalizationSettings.SelectedLocale = Locale("en");
            // Waits for the English text, because the refill after a locale change is not
            // immediate.
            Assert.True(EngineLoop.RunUntil(() => qualityBox.options.Count == 3 && qualityBox.options[0].text == "Low", 1f));
            // Medium is still selected, and its shown text follows the new locale.
            Assert.Equal(("quality_medium", "Medium"), (quality.GetSelectedKey(), quality.GetSelectedText()));
            Assert.Equal(new[] { "Feature Request", "UI / UX" }, Texts(feedbackBox));
            Assert.Equal(("uiux", "UI / UX"), (feedback.GetSelectedKey(), feedback.GetSelectedText()));
        }

        // ── 3.17 ────────────────────────────────────────────────────────────
        [Fact]
        public void QualityStepper_StepsThroughTheValuesWithWrapAround_AndKeepsTheIndex()
        {
            var stepper = Stepper<QualityStepper>(out var prev, out var next, out var text);
            var changes = new List<(string, int)>();
            stepper.OnValueChanged += (v, i) => changes.Add((v, i));
            Assert.Equal("HIGH", text.text);                 // defaultIndex 2

            // Traced with four values and default index 2: Next goes to 3 (ULTRA), Next again
            // wraps to 0 (LOW), Prev wraps back to 3. Each step raises the value with its index.
            next.onClick.Invoke();
            next.onClick.Invoke();
            Assert.Equal("LOW", text.text);
            prev.onClick.Invoke();
            Assert.Equal("ULTRA", text.text);
            Assert.Equal(new[] { ("ULTRA", 3), ("LOW", 0), ("ULTRA", 3) }, changes);

            // Saving stores index 3, and loading after SetValueByString brings ULTRA back.
            stepper.SaveToPlayerPrefs("settings_shadowQuality");
            stepper.SetValueByString("MEDIUM");
            Assert.Equal("MEDIUM", text.text);
            stepper.LoadFromPlayerPrefs("settings_shadowQuality");
            Assert.Equal(("ULTRA", 3), (text.text, PlayerPrefs.GetInt("settings_shadowQuality")));
        }

        [Fact]
        public void QualityStepper_StartedEmpty_StepsThroughTheValuesSetLater()
        {
            var stepper = SceneObject<QualityStepper>(s =>
            {
                // The values are emptied before the stepper starts, so stepping has to use the
                // list handed to SetValues afterwards.
                s.values.Clear();
                s.btnNext = Node("BtnNext", s.transform).AddComponent<Button>();
                s.valueText = Node("Value", s.transform).AddComponent<TextMeshProUGUI>();
            });
            EngineLoop.Step();
            stepper.SetValues(new[] { "1280 × 720", "1920 × 1080" });
            // Next from index 0 shows the second entry of the new list.
            stepper.btnNext.onClick.Invoke();
            Assert.Equal("1920 × 1080", stepper.valueText.text);
        }

        // ── 3.18 ────────────────────────────────────────────────────────────
        [Fact]
        public void ResolutionStepper_StepsThroughTheScreenModes_AndAppliesTheChosenOne()
        {
            var stepper = Stepper<ResolutionStepper>(out var prev, out var next, out var text);
            var changes = new List<int>();
            stepper.OnResolutionChanged += r => changes.Add(r.width);
            Assert.Equal("1920 × 1080", text.text);          // the current mode

            next.onClick.Invoke();
            // Next from the current mode shows 1280 × 720 and Prev returns to 1920 × 1080. Each
            // step raises OnResolutionChanged, recorded here by width.
            Assert.Equal("1280 × 720", text.text);
            prev.onClick.Invoke();
            Assert.Equal(new[] { 1280, 1920 }, changes);

            stepper.SelectResolution(1600, 900);
            // Choosing by width and height shows 1600 × 900; ApplyResolution then sets the screen
            // to that size.
            Assert.Equal("1600 × 900", text.text);
            stepper.ApplyResolution();
            Assert.Equal((1600, 900), (Screen.width, Screen.height));
        }

        // ── 3.19 ────────────────────────────────────────────────────────────
        [Fact]
        public void ToggleButtonPair_ColoursTheChosenButton_RaisesTheValue_AndStoresIt()
        {
            var root = Inactive("Row_Vsync");
            var pair = root.AddComponent<ToggleButtonPair>();
            pair.btnOff = LabelledButton("Off", root.transform);
            pair.btnOn = LabelledButton("On", root.transform);
            var raised = new List<bool>();
            pair.OnValueChanged += raised.Add;
            root.SetActive(true);
            EngineLoop.Step();
            // The pair starts with value false, so Off is lit and On is dim.
            AssertLit(pair.btnOff, pair, true);
            AssertLit(pair.btnOn, pair, false);

            pair.btnOn.onClick.Invoke();
            pair.btnOn.onClick.Invoke();
            AssertLit(pair.btnOff, pair, false);
            AssertLit(pair.btnOn, pair, true);
            // The second click on the already chosen On raises nothing, so the list holds a single
            // true.
            Assert.Equal(new[] { true }, raised);

            pair.SaveToPlayerPrefs("settings_vsync");
            Assert.Equal(1, PlayerPrefs.GetInt("settings_vsync"));
            pair.SetValue(false);
            pair.LoadFromPlayerPrefs("settings_vsync");
            // SaveToPlayerPrefs writes 1 for on, and loading after SetValue(false) turns the pair
            // on again.
            Assert.True(pair.value);
        }

        private static void AssertLit(Button button, ToggleButtonPair pair, bool lit)
        {
            // Compares both the button image and its label colour with the pair's active or
            // inactive colours.
            Assert.Equal(lit ? pair.activeColor : pair.inactiveColor, button.GetComponent<Image>().color);
            Assert.Equal(lit ? pair.activeTextColor : pair.inactiveTextColor, button.GetComponentInChildren<TextMeshProUGUI>().color);
        }

        // ── 3.20 ────────────────────────────────────────────────────────────
        [Fact]
        public void Sliders_ShowTheirValue_SyncTheField_RaiseChanges_AndStoreTheValue()
        {
            var root = Inactive("Row_Volume");
            var volume = root.AddComponent<SliderWithValue>();
            volume.slider = Node("Slider", root.transform).AddComponent<Slider>();
            volume.valueText = Node("Value", root.transform).AddComponent<TextMeshProUGUI>();
            volume.defaultValue = 75f;
            volume.displayFormat = "{0}%";
            var distance = SliderWithField(root.transform);
            var raised = new List<float>();
            volume.OnValueChanged += raised.Add;
            distance.OnValueChanged += raised.Add;
            root.SetActive(true);
            EngineLoop.Step();
            // displayFormat "{0}%" renders the default 75 as "75%", and the field row shows its
            // default of 100; neither default raises an event.
            Assert.Equal("75%", volume.valueText.text);
            Assert.Equal("100", distance.inputField.text);

            PlayerPrefs.SetFloat("settings_musicVol", 55f);
            // Loading 55 raises OnValueChanged too, which is why 55 is the first entry in raised.
            volume.LoadFromPlayerPrefs("settings_musicVol");
            Assert.Equal("55%", volume.valueText.text);
            volume.slider.value = 40f;                        // dragged
            Assert.Equal("40%", volume.valueText.text);
            volume.SaveToPlayerPrefs("settings_musicVol");
            Assert.Equal(40f, PlayerPrefs.GetFloat("settings_musicVol"));

            distance.slider.value = 50f;
            // Moving the slider rewrites the input field to match.
            Assert.Equal("50", distance.inputField.text);
            EndEdit(distance.inputField, "150");
            // A typed 150 lies within 0–200, so it moves the slider unchanged.
            Assert.Equal(150f, distance.slider.value);
            Assert.Equal(new[] { 55f, 40f, 50f, 150f }, raised);
        }

        [Fact]
        public void SliderWithInput_ClampsTypedValues_AndRestoresInvalidText()
        {
            var root = Inactive("Row_RenderDistance");
            var distance = SliderWithField(root.transform);
            var raised = new List<float>();
            distance.OnValueChanged += raised.Add;
            root.SetActive(true);
            EngineLoop.Step();

            // 999 is clamped to the maximum of 200, and the field is rewritten to match.
            EndEdit(distance.inputField, "999");
            Assert.Equal((200f, "200"), (distance.slider.value, distance.inputField.text));
            // Text that cannot be parsed leaves the slider at 200, puts "200" back in the field
            // and raises nothing.
            EndEdit(distance.inputField, "weit");
            Assert.Equal((200f, "200"), (distance.slider.value, distance.inputField.text));
            Assert.Equal(new[] { 200f }, raised);
        }

        // ── Helpers ──────────────────────────────────────────────────────────
        private static Locale Locale(string code) => LocalizationSettings.AvailableLocales.GetLocale(code);

        private static string[] Texts(TMP_Dropdown dropdown) => dropdown.options.Select(o => o.text).ToArray();

        /// <summary>The user typed the text and left the field.</summary>
        private static void EndEdit(TMP_InputField field, string typed)
        {
            field.text = typed;
            // Setting the text alone does not end the edit, so onEndEdit is invoked by hand as
            // leaving the field would.
            field.onEndEdit.Invoke(field.text);
        }

        /// <summary>A "&lt; value &gt;" stepper row (QualityStepper or ResolutionStepper), shown and started.</summary>
        private static T Stepper<T>(out Button prev, out Button next, out TextMeshProUGUI text) where T : Component
        {
            var root = Inactive(typeof(T).Name);
            prev = Node("BtnPrev", root.transform).AddComponent<Button>();
            next = Node("BtnNext", root.transform).AddComponent<Button>();
            text = Node("Value", root.transform).AddComponent<TextMeshProUGUI>();
            var stepper = root.AddComponent<T>();
            // The stepper's button and text fields are assigned by name through Set.
            Set(stepper, "btnPrev", prev);
            Set(stepper, "btnNext", next);
            Set(stepper, "valueText", text);
            // Activated only after wiring; one frame then lets the stepper start and show its
            // first value.
            root.SetActive(true);
            EngineLoop.Step();
            return stepper;
        }

        /// <summary>A render-distance row: slider 0–200 (default 100) with its input field.</summary>
        private static SliderWithInput SliderWithField(Transform parent)
        {
            var row = Node("SliderWithInput", parent).AddComponent<SliderWithInput>();
            row.slider = Node("Slider", row.transform).AddComponent<Slider>();
            row.inputField = Node("Input", row.transform).AddComponent<TMP_InputField>();
            // Only the maximum is set here; the 0 minimum and the default of 100 come from the
            // component itself.
            row.maxValue = 200f;
            return row;
        }

        private static Button LabelledButton(string name, Transform parent)
        {
            var button = Node(name, parent).AddComponent<Button>();
            // The Image and the child label give AssertLit the two graphics whose colours the pair
            // sets.
            button.gameObject.AddComponent<Image>();
            Node("Label", button.transform).AddComponent<TextMeshProUGUI>();
            return button;
        }
    }
}

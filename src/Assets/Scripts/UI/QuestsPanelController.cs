/*
 * Builds the quest tab of the pause menu from the session's current quest list and shows one
 * quest's details on request. Refresh runs on enable and then from Update at most every two
 * seconds. It splits the quests into open and completed ones, rebuilds the three list containers
 * from rows created in code, and records each row's button with its quest in a shared list. A row
 * click stores the selected quest, recolours every recorded row and fills the detail panel.
 * Highlighting after a rebuild uses that same list, so Refresh must clear it before the containers
 * are filled again.
 */
using System.Collections.Generic;
using System.Text;
using BrasaVia.Core;
using static BrasaVia.Core.GameSession;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.UI
{
    /// <summary>
    /// Quests-Reiter im Pause-Menü.
    ///
    /// Struktur (links):
    ///   [AKTIV (n)] aktive Quests
    ///   [ALLE  (n)] alle Quests
    ///   [ABGESCHLOSSEN (n)] abgeschlossene Quests
    ///
    /// Rechts: Detail-Panel — befüllt erst nach Klick auf einen Eintrag links.
    ///
    /// Hierarchie (Inspector): QuestsTab → links: QuestListsContainer (3 ScrollViews) → rechts: DetailPanel
    /// </summary>
    public class QuestsPanelController : MonoBehaviour
    {
        // ── Inspector ─────────────────────────────────────────────────────────

        [Header("Links: Quest-Listen Container")]
        [Tooltip("Parent-Transform für 'AKTIV'-Einträge")]
        public Transform activeQuestContainer;
        [Tooltip("Parent-Transform für 'ALLE'-Einträge")]
        public Transform allQuestContainer;
        [Tooltip("Parent-Transform für 'ABGESCHLOSSEN'-Einträge")]
        public Transform completedQuestContainer;

        [Header("Links: Zähler-Labels (optional)")]
        [Tooltip("TMP-Label das die Anzahl aktiver Quests anzeigt")]
        public TextMeshProUGUI activeCountText;
        [Tooltip("TMP-Label das die Gesamtanzahl aller Quests anzeigt")]
        public TextMeshProUGUI allCountText;
        [Tooltip("TMP-Label das die Anzahl abgeschlossener Quests anzeigt")]
        public TextMeshProUGUI completedCountText;

        [Header("Rechts: Detail-Panel")]
        [Tooltip("Das gesamte rechte Detail-Panel (wird bei keiner Auswahl ausgeblendet)")]
        public GameObject detailPanel;
        [Tooltip("Quest-Titel (groß, fett)")]
        public TextMeshProUGUI detailTitleText;
        [Tooltip("Quest-Beschreibung")]
        public TextMeshProUGUI detailDescriptionText;
        [Tooltip("Objectives-Liste als Rich-Text")]
        public TextMeshProUGUI detailObjectivesText;
        [Tooltip("Fortschritts-Slider (nur sichtbar wenn RequiredProgress > 0)")]
        public Slider detailProgressBar;
        [Tooltip("'3 / 10' Fortschritts-Text")]
        public TextMeshProUGUI detailProgressText;
        [Tooltip("Hinweis wenn keine Quest ausgewählt ist")]
        public TextMeshProUGUI emptyDetailHint;

        // ── Farben ────────────────────────────────────────────────────────────

        static readonly Color C_ACTIVE_DOT    = new Color(0.25f, 0.75f, 0.35f, 1f);  // grün
        static readonly Color C_COMPLETED_DOT = new Color(0.40f, 0.45f, 0.50f, 1f);  // grau
        static readonly Color C_ROW_NORMAL    = new Color(0.08f, 0.10f, 0.15f, 0.8f);
        static readonly Color C_ROW_SELECTED  = new Color(0.18f, 0.38f, 0.65f, 1f); // ausgewählt = blau
        static readonly Color C_TEXT_PRI      = new Color(0.95f, 0.97f, 1.00f, 1f);
        static readonly Color C_TEXT_SEC      = new Color(0.55f, 0.60f, 0.65f, 1f);
        static readonly Color C_TEXT_ORANGE   = new Color(0.95f, 0.70f, 0.20f, 1f);

        // ── Zustand ───────────────────────────────────────────────────────────

        readonly List<(Button btn, ActiveQuest quest)> _rowButtons = new();
        ActiveQuest _selectedQuest;
        /// <summary>
        /// Starting far in the past makes the first interval check pass, though the OnEnable
        /// refresh also resets this timestamp.
        /// </summary>
        float _lastRefresh = -999f;
        const float REFRESH_INTERVAL = 2f;

        // ── Lifecycle ─────────────────────────────────────────────────────────

        void OnEnable() => Refresh();

        void Update()
        {
            // Elapsed-time check: a refresh at time 10.0 triggers the next one in the first frame
            // after 12.0, and every refresh rebuilds all rows.
            if (Time.time - _lastRefresh > REFRESH_INTERVAL)
                Refresh();
        }

        // ── Refresh ───────────────────────────────────────────────────────────

        public void Refresh()
        {
            _lastRefresh = Time.time;

            // Without a session the list is empty, so all three containers show only the
            // placeholder and every counter reads (0).
            var all       = GameSession.Instance?.CurrentQuests ?? new List<ActiveQuest>();
            var active    = new List<ActiveQuest>();
            var completed = new List<ActiveQuest>();

            foreach (var q in all)
            {
                if (q.IsCompleted) completed.Add(q);
                else               active.Add(q);
            }

            // Cleared before repopulating so the highlight list holds only buttons of the current
            // build, not rows being destroyed.
            _rowButtons.Clear();

            PopulateContainer(activeQuestContainer,    active,    activeCountText,    C_ACTIVE_DOT);
            PopulateContainer(allQuestContainer,       all,       allCountText,       C_ACTIVE_DOT);
            // The selection is restored only by recolouring. A rebuilt row turns blue again when
            // its quest compares equal with == to the stored selection, and the detail panel keeps
            // whatever it showed.
            PopulateContainer(completedQuestContainer, completed, completedCountText, C_COMPLETED_DOT);

            // Auswahl beibehalten wenn Quest noch existiert
            if (_selectedQuest != null)
                UpdateRowHighlights();
        }

        // ── Container befüllen ────────────────────────────────────────────────

        void PopulateContainer(Transform container, List<ActiveQuest> quests,
            TextMeshProUGUI counter, Color dotColor)
        {
            // An unassigned container is skipped entirely, including its counter label.
            if (container == null) return;

            // Alte Zeilen entfernen
            foreach (Transform child in container)
                Destroy(child.gameObject);

            // Both branches give the same format: three quests give (3) and none give (0).
            if (counter != null)
                counter.text = quests.Count > 0 ? $"({quests.Count})" : "(0)";

            // An empty list gets a single dash row instead of a blank area. Unity destroys the old
            // rows removed above only at the end of the frame.
            if (quests.Count == 0)
            {
                MakePlaceholderRow(container, "–");
                return;
            }

            foreach (var quest in quests)
                MakeQuestRow(container, quest, dotColor);
        }

        // ── Zeile erstellen ───────────────────────────────────────────────────

        void MakeQuestRow(Transform parent, ActiveQuest quest, Color dotColor)
        {
            // The row is named after the mission key and gets a RectTransform so the parent's
            // layout can size it.
            var rowGo   = new GameObject("Row_" + quest.MissionKey);
            // Passing false keeps local values instead of preserving world position, which UI
            // children under a layout need.
            rowGo.transform.SetParent(parent, false);
            rowGo.AddComponent<RectTransform>();

            var bg      = rowGo.AddComponent<Image>();
            bg.color    = C_ROW_NORMAL;

            var rowLE               = rowGo.AddComponent<LayoutElement>();
            rowLE.preferredHeight   = 36;
            // A fixed 36-pixel height with flexible width lets each row span the container.
            rowLE.flexibleWidth     = 1;

            var hlg                       = rowGo.AddComponent<HorizontalLayoutGroup>();
            hlg.padding                   = new RectOffset(8, 8, 6, 6);
            hlg.spacing                   = 8;
            hlg.childControlWidth         = true;
            hlg.childControlHeight        = true;
            // Children take their widths from their LayoutElements: the dot stays at 8 and the
            // title, with flexibleWidth 1, takes the rest.
            hlg.childForceExpandWidth     = false;
            hlg.childForceExpandHeight    = true;

            // Farbpunkt (8px breit)
            var dotGo    = new GameObject("Dot");
            dotGo.transform.SetParent(rowGo.transform, false);
            var dotImg   = dotGo.AddComponent<Image>();
            dotImg.color = dotColor;
            var dotLE    = dotGo.AddComponent<LayoutElement>();
            dotLE.minWidth       = 8;
            dotLE.preferredWidth = 8;
            dotLE.flexibleWidth  = 0;

            // Quest-Titel
            var titleGo    = new GameObject("Title");
            titleGo.transform.SetParent(rowGo.transform, false);
            var titleTxt   = titleGo.AddComponent<TextMeshProUGUI>();
            titleTxt.text  = quest.Title;
            titleTxt.fontSize  = 13;
            // Completed titles use the grey secondary colour. In the all list they still get the
            // green dot, because that container is passed the active colour.
            titleTxt.color     = quest.IsCompleted ? C_TEXT_SEC : C_TEXT_PRI;
            titleTxt.fontStyle = FontStyles.Normal;
            // Long titles are cut with an ellipsis inside the flexible width.
            titleTxt.overflowMode = TextOverflowModes.Ellipsis;
            var titleLE        = titleGo.AddComponent<LayoutElement>();
            titleLE.flexibleWidth = 1;

            // Button für Klick
            var btn        = rowGo.AddComponent<Button>();
            var colors     = btn.colors;
            // The colour tint multiplies the background colour. White leaves the row colour as
            // set, while the low alpha on hover and press makes the row almost transparent.
            colors.normalColor      = Color.white;
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.07f);
            colors.pressedColor     = new Color(1f, 1f, 1f, 0.15f);
            btn.colors              = colors;
            // The background image is the tinted graphic, the same Image that UpdateRowHighlights
            // recolours.
            btn.targetGraphic       = bg;

            // Each listener is bound to its own row's quest.
            var capturedQuest = quest;
            btn.onClick.AddListener(() => SelectQuest(capturedQuest));

            _rowButtons.Add((btn, quest));
        }

        // ── Placeholder-Zeile ─────────────────────────────────────────────────

        void MakePlaceholderRow(Transform parent, string text)
        {
            // The placeholder has no Button, so it is never added to _rowButtons and cannot be
            // selected.
            var go   = new GameObject("Placeholder");
            go.transform.SetParent(parent, false);
            var txt  = go.AddComponent<TextMeshProUGUI>();
            txt.text      = text;
            txt.fontSize  = 12;
            txt.color     = C_TEXT_SEC;
            txt.alignment = TextAlignmentOptions.Center;
            var le        = go.AddComponent<LayoutElement>();
            le.preferredHeight = 28;
        }

        // ── Quest auswählen ───────────────────────────────────────────────────

        void SelectQuest(ActiveQuest quest)
        {
            // The stored reference outlives Refresh and is used to re-highlight rebuilt rows.
            _selectedQuest = quest;
            UpdateRowHighlights();
            ShowDetail(quest);
        }

        void UpdateRowHighlights()
        {
            foreach (var (btn, quest) in _rowButtons)
            {
                // The row's only Image is its background.
                var img = btn.GetComponent<Image>();
                if (img == null) continue;
                // Every recorded row is compared, so both rows of the chosen quest turn blue and
                // all others return to the normal colour.
                img.color = quest == _selectedQuest ? C_ROW_SELECTED : C_ROW_NORMAL;
            }
        }

        // ── Detail-Panel befüllen ─────────────────────────────────────────────

        void ShowDetail(ActiveQuest quest)
        {
            // Platzhalter ausblenden
            if (emptyDetailHint != null)
                emptyDetailHint.gameObject.SetActive(false);

            // Each detail field is optional, and unassigned ones are skipped.
            if (detailPanel != null)
                detailPanel.SetActive(true);

            if (detailTitleText != null)
                detailTitleText.text = quest.Title;

            if (detailDescriptionText != null)
                detailDescriptionText.text = quest.Description;

            // Objectives als Rich-Text
            if (detailObjectivesText != null)
            {
                // Each objective becomes one line: green with [OK] when done, grey with a circle
                // otherwise. Without objectives, the description is repeated here, or a fixed
                // German notice is shown when the description is empty.
                if (quest.Objectives != null && quest.Objectives.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var obj in quest.Objectives)
                    {
                        sb.AppendLine(obj.IsCompleted
                            ? $"<color=#44FF44>[OK] {obj.Text}</color>"
                            : $"<color=#AAAAAA>○  {obj.Text}</color>");
                    }
                    // TrimEnd drops the final newline that AppendLine added.
                    detailObjectivesText.text = sb.ToString().TrimEnd();
                }
                else
                    detailObjectivesText.text = string.IsNullOrEmpty(quest.Description)
                        ? "Keine Aufgaben definiert."
                        : quest.Description;
            }

            // Fortschrittsbalken
            bool hasProgress = quest.RequiredProgress > 0;
            // A RequiredProgress of zero or less hides the bar and text and avoids dividing by
            // zero. Otherwise 3 of 10 sets 0.3, and 12 of 10 is clamped to 1 while the text still
            // reads 12 / 10.
            if (detailProgressBar != null)
            {
                detailProgressBar.gameObject.SetActive(hasProgress);
                if (hasProgress)
                    detailProgressBar.value = Mathf.Clamp01(
                        (float)quest.CurrentProgress / quest.RequiredProgress);
            }
            if (detailProgressText != null)
            {
                // The text is shown and hidden together with the bar.
                detailProgressText.gameObject.SetActive(hasProgress);
                if (hasProgress)
                    detailProgressText.text = $"{quest.CurrentProgress} / {quest.RequiredProgress}";
            }
        }
    }
}

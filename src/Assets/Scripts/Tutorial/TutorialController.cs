/*
 * Runs the intro of the tutorial scene by turning a fixed array of lore texts into steps and
 * showing them one page at a time. A coroutine first waits for the TutorialUI singleton; Init then
 * sets up the panels and shows page 0. Each page change fades the story text and updates the page
 * counter and next-button label. Input stays locked and the cursor free while the pages show.
 * Moving past the last page calls BeginMission, which hides the intro, shows the tutorial HUD,
 * unlocks input and starts TutorialMission; separate public methods later show and hide the
 * faction panel.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrasaVia.Utility;
using BrasaVia.UI;

namespace BrasaVia.Tutorial
{
    public class TutorialController : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake with no duplicate check, so the last controller to wake becomes the
        /// instance.
        /// </summary>
        public static TutorialController Instance { get; private set; }

        // ── Intro-Texte ────────────────────────────────────────────────────────
        private static readonly string[] _fallbackPages =
        {
            // Seite 1
            "Das Jahr 2387.\n\nNachdem die Erde drohte uns allen keinen Platz mehr zu bieten, " +
            "entschlossen sich die Menschen, neue Welten zu kolonisieren.",

            // Seite 2
            "Wir brachen auf, in die von uns, weiter entfernten Galaxien.\n\nDoch viele von " +
            "den Galaxien die wir fanden, waren bereits bewohnt.\n\nEin völlig neuer Konflickt " +
            "mit den verschiedenen Gruppierungen brachte die neuen Kolonisten in den neuen Galaxien " +
            "ebenfalls an den Rand der Auslöschung.",

            // Seite 3
            "Die Menschheit kämpft wieder einmal um ihre Existenz, um Ressourcen, um " +
            "die Vorherrschaft.\n\nViele von den Erkundern wurden vernichtet. \nDoch einer kleinen " +
            "Gruppe von Kolinisten, gelang ein letzer Verzweifelter Sprung, in einen Ihnen " +
            "unbekannten Sektor.",

            // Seite 4
            "Diese Sektoren scheinen gefährlich, voller Piraten, feindlicher Fraktionen und " +
            "unbekannter Bedrohungen.",

            // Seite 5
            "Es bildeten sich drei Fraktionen:\n" +
            "Die <color=#000000>Terranische Republik</color> -- Hüter der alten Ordnung.\n" +
            "Das <color=#000000>Kollektiv der Leere</color> -- Maschinen, die sich selbst " +
            "replizieren konnten.\n" +
            "Die <color=#000000>Freien Korsaren</color> -- eine wilde Fraktion von Piraten " +
            "und Freibeutern.",

            // Seite 6
            "Du bist ein junger Pilot ohne Erinnerung, ohne Aufträge.\n" +
            "Dein Schiff wurde angegriffen und treibt nun in den Trümmern eines Gürtels " +
            "in der Nähe des Alpha-Sektors.\n\nDeine einzige Chance: Überleben.",

            // Seite 7
            "Lerne dein Schiff zu beherrschen.\n\nNur wer stark genug ist, wird sich für " +
            "eine der Fraktionen entscheiden dürfen.\n\nDein Abenteuer startet jetzt."
        };

        /// <summary>
        /// Pages in display order; _currentPage indexes this list, and a value equal to Count means
        /// the intro is over.
        /// </summary>
        private List<TutorialStep> _steps = new List<TutorialStep>();
        private int _currentPage;

        // ── Scene Systems ──────────────────────────────────────────────────────
        [Header("Scene Systems")]
        [Tooltip("Gameplay State-Machine (in TutorialSektor.unity)")]
        [SerializeField] private TutorialMission tutorialMission;

        // ────────────────────────────────────────────────────────────────────────

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Locks input and releases the cursor before the UI is ready, so gameplay input is blocked
        /// during the wait.
        /// </summary>
        private void Start()
        {
            InputLock.Instance?.Lock();
            CursorController.Release();
            StartCoroutine(LoadStepsAndInit());
        }

        /// <summary>
        /// Builds one "lore" step per fallback page, with id and stepOrder equal to its index, so
        /// the seven texts become steps 0 to 6.
        /// </summary>
        private IEnumerator LoadStepsAndInit()
        {
            _steps = new List<TutorialStep>();
            for (int i = 0; i < _fallbackPages.Length; i++)
                _steps.Add(new TutorialStep { id = i, stepOrder = i, type = "lore", content = _fallbackPages[i] });

            // Solange TutorialUI.Instance noch null ist -> erst mal warten. Bis zu 10 Sekunden.
            float waited = 0f;
            // Uses unscaled time, so the ten-second timeout still advances when timeScale is 0.
            while (TutorialUI.Instance == null)
            {
                waited += Time.unscaledDeltaTime;
                if (waited > 10f)
                {
                    Debug.LogError("[TutorialController] TutorialUI.Instance nach 10s immer noch null " +
                                   "-- Abbruch!");
                    // Giving up skips Init, so no page is shown and input stays locked.
                    yield break;
                }
                yield return null;
            }

            Init();
        }

        private void Init()
        {
            TutorialUI ui = TutorialUI.Instance;
            if (ui != null)
            {
                // Activates the canvas and intro panel and hides the faction panel, leaving only
                // the story pages visible.
                ui.tutorialCanvas?.SetActive(true);
                ui.factionPanel?.SetActive(false);
                ui.introPanel?.SetActive(true);
                // Hier hart freischalten, sonst können wir nicht klicken.
                if (ui.canvasGroup != null)
                    ui.canvasGroup.blocksRaycasts = true;
            }
            else
                Debug.LogWarning("[TutorialController] TutorialUI.Instance ist null! TutorialUI.unity geladen?");

            // Kein Auto-Start der Mission in Init().
            if (tutorialMission == null) tutorialMission = TutorialMission.Instance;

            // Starts at the first step and renders it right away.
            _currentPage = 0;
            UpdatePage();

            TMPro.TMP_Text skipLabel = TutorialUI.Instance?.skipButton
                ?.GetComponentInChildren<TMPro.TMP_Text>();
            if (skipLabel != null)
                skipLabel.text = "Überspringen";

            // Repeats the lock and cursor release from Start once the UI exists.
            InputLock.Instance?.Lock();
            CursorController.Release();

            Debug.Log("[TutorialController] Scene initialisiert.");
        }

        // ── Button-Handler (von TutorialUI.Instance aufgerufen) ────────────────

        /// <summary>Nächste Seite oder Mission starten.</summary>
        public void OnNext()
        {
            // UI-Highlight der aktuellen Seite ausblenden beim Weiterklicken
            if (_currentPage < _steps.Count && _steps[_currentPage].IsUIHighlight)
                TutorialUIHighlighter.Instance?.ClearHighlight();

            // Advances first and then checks the range: with 7 steps, clicking on index 6 makes it
            // 7, which starts the mission instead of rendering.
            _currentPage++;

            if (_currentPage >= _steps.Count)
            {
                BeginMission();
                // Returning here keeps UpdatePage from indexing past the end of the list.
                return;
            }

            UpdatePage();
        }

        // ── Seitenwechsel ──────────────────────────────────────────────────────

        private void UpdatePage()
        {
            TutorialUI ui = TutorialUI.Instance;
            // Without a UI or steps nothing is drawn and the list is not indexed.
            if (ui == null || _steps.Count == 0)
                return;

            TutorialStep step = _steps[_currentPage];

            // Schriftzug mit Fade wechseln
            StartCoroutine(FadeText(step.content));

            // UI-Element highlighten
            if (step.IsUIHighlight)
                TutorialUIHighlighter.Instance?.Highlight(step.targetUI, step.content);

            // Seitenanzeige
            if (ui.pageIndicator != null)
                ui.pageIndicator.text = $"{_currentPage + 1} / {_steps.Count}";

            // Weiter-Button Label
            TMPro.TMP_Text nextLabel = ui.nextButton?.GetComponentInChildren<TMPro.TMP_Text>();
            // The last page gets the start label; with 7 steps, index 6 shows "7 / 7" and "Los
            // geht's".
            if (nextLabel != null)
                nextLabel.text = (_currentPage == _steps.Count - 1) ? "Los geht's" : "Weiter";
        }

        /// <summary>
        /// Fades alpha from 1 to 0 at 4 per second (about 0.25 s), swaps the text while it is
        /// invisible, and fades back in at 3 per second (about 0.33 s).
        /// </summary>
        private IEnumerator FadeText(string text)
        {
            TMPro.TMP_Text storyText = TutorialUI.Instance?.storyText;
            if (storyText == null)
                yield break;

            // Keeps the text's own RGB so that only alpha changes during the fade.
            Color c = storyText.color;

            float t = 1f;
            while (t >= 0f)
            {
                storyText.color = new Color(c.r, c.g, c.b, t);
                yield return null;
                t -= Time.deltaTime * 4f;
            }

            storyText.text = text;

            t = 0f;
            while (t <= 1f)
            {
                storyText.color = new Color(c.r, c.g, c.b, t);
                yield return null;
                t += Time.deltaTime * 3f;
            }

            // The fade-in loop exits once t passes 1, before that value is applied, so full
            // opacity is set explicitly here.
            storyText.color = new Color(c.r, c.g, c.b, 1f);
        }

        // ── Mission starten ───────────────────────────────────────────────────

        public void BeginMission()
        {
            Debug.Log("[TutorialController] Intro abgeschlossen -> Mission startet.");

            TutorialUI ui = TutorialUI.Instance;
            // Hides the intro UI before the HUD and the dialogue take over the screen.
            ui?.tutorialCanvas?.SetActive(false);
            ui?.introPanel    ?.SetActive(false);
            PersistentUIManager.Instance?.ShowTutorialHUD();

            Dialogue.DialogueManager.Instance?.PlayDialogue("tutorial_intro");

            // Gives control back to the player only after the intro UI is gone.
            InputLock.Instance?.Unlock();

            // Resolves the mission lazily in case the serialized reference was empty and Init has
            // not filled it.
            if (tutorialMission == null) tutorialMission = TutorialMission.Instance;
            tutorialMission?.StartMission();
        }

        public void OnFactionSelectRequested()
        {
            Debug.Log("[TutorialController] FactionSelect wird angezeigt.");
            // Clears the persistent UI so the faction panel is shown on its own over the tutorial
            // canvas.
            PersistentUIManager.Instance?.HideAll();
            TutorialUI ui = TutorialUI.Instance;
            ui?.tutorialCanvas?.SetActive(true);
            ui?.factionPanel  ?.SetActive(true);
        }

        public void OnMissionComplete()
        {
            Debug.Log("[TutorialController] Tutorial abgeschlossen.");
            // Only the faction panel is closed; the canvas and HUD are left as they are.
            TutorialUI.Instance?.factionPanel?.SetActive(false);
        }

        /// <summary>
        /// Reverses OnFactionSelectRequested and brings the tutorial HUD back.
        /// </summary>
        public void HideFactionSelect()
        {
            TutorialUI ui = TutorialUI.Instance;
            ui?.factionPanel ?.SetActive(false);
            ui?.tutorialCanvas?.SetActive(false);
            PersistentUIManager.Instance?.ShowTutorialHUD();
        }
    }
}

/*
 * Runs a faction selection screen with three cards. Start wires each card button to SelectFaction
 * with a fixed ID from 1 to 3, fills the card texts from static tables indexed by that ID, and
 * clears the highlights. Selecting highlights the card and either enables the confirm button or,
 * without one, treats a second click on the same card as confirmation. Confirming goes through the
 * popup when one exists, then DoSetFaction saves the faction locally or on the server, updates the
 * game session and loads the Game scene.
 */
using System.Collections;
using BrasaVia.Auth;
using BrasaVia.Core;
using BrasaVia.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BrasaVia.Tutorial
{
    [System.Serializable]
    public class FactionCard
    {
        [Tooltip("Das Card-GameObject (enthält alle UI-Elemente dieser Fraktion)")]
        public GameObject cardObject;
        [Tooltip("Der Button-Component auf der Card (für Klick-Events)")]
        public Button cardButton;
        [Tooltip("Text: Fraktionsname (z.B. 'Terranische Republik')")]
        public TMPro.TMP_Text nameText;
        [Tooltip("Text: Fraktionsbeschreibung")]
        public TMPro.TMP_Text descriptionText;
        [Tooltip("Text: Fraktionsbonus/Vorteile")]
        public TMPro.TMP_Text bonusText;
        [Tooltip("Optional: Highlight-Image für visuelle Auswahl-Rückmeldung")]
        public Image highlightImage;
    }

    public class FactionSelectController : MonoBehaviour
    {
        [Header("Fraktions-Cards")]
        [SerializeField] private FactionCard terranCard;
        [SerializeField] private FactionCard voidCard;
        [SerializeField] private FactionCard corsairCard;

        [Header("Bestätigung (Optional)")]
        [Tooltip("Optional: Separater Bestätigung-Button. Wenn nicht zugewiesen, bestätigt ein Klick auf die Card direkt.")]
        [SerializeField] private Button confirmButton;
        [SerializeField] private TMPro.TMP_Text confirmLabel;

        [Header("Feedback")]
        [SerializeField] private TMPro.TMP_Text feedbackLabel;
        [SerializeField] private CanvasGroup canvasGroup;

        [Header("Visuelle Einstellungen")]
        [SerializeField] private Color normalColor = new Color(1f, 1f, 1f, 0.3f);
        [SerializeField] private Color selectedColor = new Color(0.23f, 0.5f, 0.82f, 0.8f);

        /// <summary>
        /// Index 0 is an empty entry, so the IDs 1 to 3 index these tables directly and 0 can mean
        /// no selection.
        /// </summary>
        private static readonly string[] Names = { "", "Terranische Republik", "Kollektiv der Leere", "Freie Korsaren" };
        private static readonly string[] Descriptions = { "",
            "Die letzte menschliche Zivilisation. Meister der Verteidigung und des Handels. Ihr Heimatsektor: Alpha Prime.",
            "Maschinenwesen aus den Tiefen des Weltraums. Überlegene Kampftechnologie. Ihr Heimatsektor: Void Nexus.",
            "Unabhängige Piraten und Händler. Meister der Tarnung und des Überfalls. Ihr Heimatsektor: Corsair Haven."
        };
        private static readonly string[] Bonuses = { "",
            "+ 15% Handelserträge\n+ Verbesserte Schilde\nStartschiff: Terran Scout",
            "+ 20% Kampfschaden\n+ KI-Drohnen-Unterstützung\nStartschiff: Void Drone",
            "+ 25% Tarnung\n+ Schnellere Überladungen\nStartschiff: Corsair Raider"
        };

        /// <summary>
        /// 0 means nothing is selected yet; OnConfirm does nothing in that state.
        /// </summary>
        private int _selectedFaction = 0;
        /// <summary>
        /// Set while the save runs and blocks both card clicks and confirmation; after a successful
        /// save it stays set until the scene changes.
        /// </summary>
        private bool _busy = false;
        private FactionCard _currentSelectedCard = null;

        private void OnEnable()
        {
            // Frees and shows the cursor each time this screen is enabled, so the cards can be
            // clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void Start()
        {
            Debug.Log($"[FactionSelect] Start() - Button Setup");
            
            // Setze Listener auf die CardButtons
            // WICHTIG: SelectFaction() akzeptiert Faction-ID + die jeweils angeklickte Card
            
            if (terranCard?.cardButton != null)
            {
                // Each lambda passes its own card, so SelectFaction can highlight the clicked card
                // without looking it up.
                terranCard.cardButton.onClick.AddListener(() => SelectFaction(1, terranCard));
                Debug.Log($"[FactionSelect] Terran Button registriert (ID=1)");
            }
            else
            {
                Debug.LogWarning($"[FactionSelect] Terran Card oder Button fehlt!");
            }
            
            if (voidCard?.cardButton != null)
            {
                voidCard.cardButton.onClick.AddListener(() => SelectFaction(2, voidCard));
                Debug.Log($"[FactionSelect] Void Button registriert (ID=2)");
            }
            else
            {
                Debug.LogWarning($"[FactionSelect] Void Card oder Button fehlt!");
            }
            
            if (corsairCard?.cardButton != null)
            {
                corsairCard.cardButton.onClick.AddListener(() => SelectFaction(3, corsairCard));
                Debug.Log($"[FactionSelect] Corsair Button registriert (ID=3)");
            }
            else
            {
                Debug.LogWarning($"[FactionSelect] Corsair Card oder Button fehlt!");
            }
            
            // Optional: Confirm-Button (wenn zugewiesen)
            if (confirmButton != null)
            {
                confirmButton.onClick.AddListener(OnConfirm);
                // Stays disabled until a card has been selected.
                confirmButton.interactable = false;
            }
            
            // Initialisiere Cards mit Fraktions-Daten
            InitializeCard(terranCard, 1);
            InitializeCard(voidCard, 2);
            InitializeCard(corsairCard, 3);
            
            ResetAllHighlights();
            SetFeedback("", false);
        }

        private void InitializeCard(FactionCard card, int factionId)
        {
            if (card == null) return;
            // Each text field is skipped on its own when missing, so a card can show only part of
            // its texts.
            if (card.nameText != null) card.nameText.text = Names[factionId];
            if (card.descriptionText != null) card.descriptionText.text = Descriptions[factionId];
            if (card.bonusText != null) card.bonusText.text = Bonuses[factionId];
        }

        private void SelectFaction(int id, FactionCard selectedCard)
        {
            // Logged before the busy check, so clicks made during a save still appear in the log.
            Debug.Log($"[FactionSelect] Card geklickt: Faction {id} ({Names[id]})");
            
            if (_busy) return;

            // Wenn Confirm-Button nicht zugewiesen: Zweiter Klick = Bestätigung
            if (_selectedFaction == id && confirmButton == null)
            {
                OnConfirm();
                return;
            }

            // Selektiere einfach die neue Faction
            _selectedFaction = id;
            _currentSelectedCard = selectedCard;

            // All cards are cleared before the chosen one is lit, so at most one card shows
            // selectedColor.
            ResetAllHighlights();
            HighlightCard(selectedCard);

            // Wenn Confirm-Button vorhanden, aktiviere ihn
            if (confirmButton != null)
            {
                confirmButton.interactable = true;
                if (confirmLabel != null) confirmLabel.text = $"Mit {Names[id]} starten";
            }

            SetFeedback("", false);
        }

        private void ResetAllHighlights()
        {
            SetCardHighlight(terranCard, false);
            SetCardHighlight(voidCard, false);
            SetCardHighlight(corsairCard, false);
        }

        private void HighlightCard(FactionCard card)
        {
            SetCardHighlight(card, true);
        }

        private void SetCardHighlight(FactionCard card, bool highlighted)
        {
            // A card without a highlight image simply gives no visual selection feedback.
            if (card?.highlightImage != null)
            {
                card.highlightImage.color = highlighted ? selectedColor : normalColor;
            }
        }

        private void OnConfirm()
        {
            Debug.Log($"[FactionSelect] OnConfirm() - Faction: {_selectedFaction}");
            if (_busy || _selectedFaction == 0) return;

            if (FactionConfirmPopup.Instance != null)
            {
                // The save starts only when the popup invokes the callback, which reads
                // _selectedFaction at the moment it runs.
                FactionConfirmPopup.Instance.Show(_selectedFaction, () => StartCoroutine(DoSetFaction(_selectedFaction)));
            }
            else
            {
                Debug.LogWarning("[FactionSelect] FactionConfirmPopup.Instance nicht gefunden - direkte Bestätigung.");
                StartCoroutine(DoSetFaction(_selectedFaction));
            }
        }

        private IEnumerator DoSetFaction(int factionId)
        {
            Debug.Log($"[FactionSelect] DoSetFaction() gestartet für Faction {factionId} ({(factionId < Names.Length ? Names[factionId] : "?")}) – DB-ID korrekt (1=Terran,2=Void,3=Korsaren)");
            SetBusy(true);
            SetFeedback("Fraktion wird gespeichert…", false);

            // A missing session and a missing token both give an empty string, which leads to the
            // local-only path below.
            string token = GameSession.Instance?.Token ?? "";
            Debug.Log($"[FactionSelect] Token vorhanden: {!string.IsNullOrEmpty(token)}");

            // Im Tutorial-Modus (kein Token) - Faction nur lokal speichern
            if (string.IsNullOrEmpty(token))
            {
                Debug.Log($"[FactionSelect] Tutorial-Modus: Faction nur lokal gespeichert");
                
                if (GameSession.Instance != null)
                {
                    GameSession.Instance.FactionId = factionId;
                    GameSession.Instance.IsNewPlayer = false;
                    // The local path maps the ID to a home sector key itself; any other ID falls
                    // back to alpha-prime.
                    GameSession.Instance.SpawnSectorId = factionId switch
                    {
                        1 => "alpha-prime",      // Terran
                        2 => "void-nexus",       // Void
                        3 => "corsair-haven",    // Corsair
                        _ => "alpha-prime"
                    };
                }
                
                SetFeedback("Willkommen bei den " + Names[factionId] + "!", false);
                // The 1.5-second pause keeps the welcome message readable before the scene switch.
                yield return new WaitForSeconds(1.5f);
                SceneLoader.Load("Game");
                yield break;
            }

            // Mit API: Faction an Server senden
            var task = AuthManager.SetFactionAsync(token, factionId);
            // Checks once per frame until the async call finishes, so the UI keeps running
            // meanwhile.
            yield return new WaitUntil(() => task.IsCompleted);

            // IsFaulted is tested first so that task.Result, which would rethrow the exception, is
            // never read on a faulted task.
            if (task.IsFaulted || !task.Result.Success)
            {
                // Clearing busy lets the player select and confirm again after the error.
                SetBusy(false);
                Debug.LogError($"[FactionSelect] Fehler: {(task.IsFaulted ? task.Exception?.GetBaseException().Message : task.Result.Error)}");
                SetFeedback("Fehler beim Speichern. Nochmal versuchen.", true);
                yield break;
            }

            Debug.Log($"[FactionSelect] Erfolgreich! Heimatsektor: {task.Result.HomeSector}");

            if (GameSession.Instance != null)
            {
                GameSession.Instance.FactionId = factionId;
                // On the server path the spawn sector comes from the response instead of the local
                // mapping.
                GameSession.Instance.SpawnSectorId = task.Result.HomeSector;
                GameSession.Instance.IsNewPlayer = false;
            }
            SetFeedback("Willkommen bei den " + Names[factionId] + "!", false);
            yield return new WaitForSeconds(1.5f);
            SceneLoader.Load("Game");
        }

        private void SetFeedback(string msg, bool isError)
        {
            if (feedbackLabel == null) return;
            feedbackLabel.text = msg;
            // Red marks errors and green everything else; an empty message still resets the color.
            feedbackLabel.color = isError ? new Color(1f, 0.35f, 0.35f) : new Color(0.4f, 1f, 0.5f);
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // The CanvasGroup blocks input to all UI beneath it, on top of the _busy flag.
            if (canvasGroup != null) canvasGroup.interactable = !busy;
        }
    }
}

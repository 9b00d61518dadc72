/*
 * Drives one row of the skill list: it shows a skill's name, level and a short status marker,
 * indents the row by its tree depth, and reports clicks back through a callback. Setup fully
 * configures a row, including padding and the indent bar. WireCallback only swaps the skill and
 * callback, keeping the existing layout and parentUnlocked flag. RefreshState redraws level,
 * status and lock overlay from the stored skill and can be called on its own after skill data
 * changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;
using Debug = UnityEngine.Debug;

namespace BrasaVia.UI
{
    // ════════════════════════════════════════════════════════════════
    // SkillEntryUI
    //
    // Eine Zeile in der Skill-Liste. Klick-Handling via direktem
    // Button-Delegate.
    // ════════════════════════════════════════════════════════════════
    public class SkillEntryUI : MonoBehaviour
    {
        [Header("Texte")]
        public TextMeshProUGUI nameText;
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI statusText;

        [Header("Layout & Visuals")]
        public Button     rowButton;
        public GameObject indentBar;         // Kind-Marker bei Zeile einrücken (depth > 0)
        public Image      lockOverlay;       // Overlay wenn Skill gesperrt (Vorgänger fehlt)

        private const int IndentPerDepth = 24; // Pixel Einrückung pro Vererbungs-Tiefe

        private GameSession.SkillInfo _skill;
        private bool                  _parentUnlocked;
        private Action<GameSession.SkillInfo> _onClick;

        // ── Einmalige Setup-Routine ──────────────────────────────────────────────
        void Awake()
        {
            // Button suchen und Listener anbringen
            if (rowButton == null)
            {
                // An unassigned rowButton is looked up first on this object, then among its
                // children, inactive ones included.
                rowButton = GetComponent<Button>();
            }
            if (rowButton == null)
            {
                rowButton = GetComponentInChildren<Button>(true);
            }

            if (rowButton != null)
            {
                rowButton.onClick.AddListener(OnRowClicked);
            }
            else
            {
                Debug.LogError($"[SkillEntryUI] Kein Button auf '{gameObject.name}' gefunden! Button-Komponente fehlt.", this);
            }
        }

        public void Setup(GameSession.SkillInfo skill, bool parentUnlocked,
                          int depth,
                          Action<GameSession.SkillInfo> onClick)
        {
            _skill          = skill;
            _parentUnlocked = parentUnlocked;
            _onClick        = onClick;

            // Einrückung via Padding (depth-basiert)
            var hlg = GetComponent<HorizontalLayoutGroup>();
            if (hlg != null)
                hlg.padding = new RectOffset(8 + depth * IndentPerDepth, 8, 4, 4);

            // Indent-Marker (kleiner Balken links bei Unterskills)
            if (indentBar != null)
                indentBar.SetActive(depth > 0);

            // Name immer setzen
            if (nameText != null) nameText.text = skill.DisplayName;

            // Klick-Handler neu anhängen, damit er nur einmal registriert ist
            rowButton?.onClick.RemoveAllListeners();
            // Clearing first leaves exactly one OnRowClicked listener even when Setup runs
            // repeatedly or after Awake added one, so a click fires the callback once; any other
            // listeners on this button are removed as well.
            rowButton?.onClick.AddListener(OnRowClicked);

            RefreshState();
        }

        // ── Nur Callback nachrüsten – kein Padding-Rebuild ───────────────────────
        public void WireCallback(GameSession.SkillInfo skill,
                                 Action<GameSession.SkillInfo> onClick)
        {
            _skill   = skill;
            _onClick = onClick;
            RefreshState();
        }

        // Aktualisiert die Anzeige ohne Padding-Rebuild
        public void RefreshState()
        {
            if (_skill == null) return;

            // Only a skill with a predecessor (ParentSkillId not 0) can be locked.
            bool locked   = !_parentUnlocked && _skill.ParentSkillId != 0;
            bool maxed    = _skill.IsComplete;
            bool training = _skill.IsTraining;

            if (levelText != null)
                levelText.text = $"Lv {_skill.CurrentLevel}/{_skill.MaxLevel}";

            if (statusText != null)
            {
                // The order here is maxed, locked, training; an idle unlocked skill shows an empty
                // status.
                if      (maxed)    statusText.text = "Max";
                else if (locked)   statusText.text = "\U0001f512";    // 🔒
                else if (training) statusText.text = "►";
                else               statusText.text = "";
            }

            if (lockOverlay != null)
                lockOverlay.gameObject.SetActive(locked);

            // Button immer interactable
            if (rowButton != null)
                rowButton.interactable = true;
        }

        private void OnRowClicked()
        {
            Debug.Log($"[SkillEntryUI] Klick auf '{_skill?.DisplayName ?? gameObject.name}' | _onClick={(_onClick != null ? "gesetzt" : "NULL")}");
            // Clicks before Setup or WireCallback, or with a null callback, are logged but do
            // nothing.
            if (_skill != null && _onClick != null)
                _onClick.Invoke(_skill);
        }
    }
}

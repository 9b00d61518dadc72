using System;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Ein einzelner Tutorial-Schritt.
    /// </summary>
    [Serializable]
    public class TutorialStep
    {
        // ----------------------------------------------------------------
        // Felder — müssen exakt den Property-Namen aus dem JSON entsprechen
        // ----------------------------------------------------------------

        /// <summary>Eindeutige ID.</summary>
        public int id;

        /// <summary>
        /// "lore"          — Text wird im Story-Panel angezeigt
        /// "ui_highlight"  — UI-Element wird hervorgehoben + optional Tooltip
        /// "mission_text"  — Mission-Briefing Text
        /// </summary>
        public string type = "lore";

        /// <summary>Angezeigter Text (Story / Tooltip / Mission-Briefing).</summary>
        public string content = "";

        /// <summary>
        /// Nur für type="ui_highlight" relevant.
        /// Schlüssel, der einem UI-GameObject im Inspector zugeordnet wird.
        /// z.B. "health_bar", "shield_bar", "minimap"
        /// </summary>
        public string targetUI = "";

        /// <summary>
        /// Nur für type="mission_text" relevant.
        /// Schlüssel um gesammelte Texte im Briefing-Panel zu identifizieren.
        /// z.B. "m1_briefing", "m2_briefing"
        /// </summary>
        public string missionKey = "";

        /// <summary>Reihenfolge im Spielablauf.</summary>
        public int stepOrder;

        /// <summary>
        /// Exact, case-sensitive comparisons. A type string matching none of the three makes all of
        /// these false.
        /// </summary>
        public bool IsLore => type == "lore";
        public bool IsUIHighlight => type == "ui_highlight";
        public bool IsMissionText => type == "mission_text";
    }

    // ----------------------------------------------------------------
    // Wrapper für JsonUtility (unterstützt kein Top-Level-Array direkt)
    // ----------------------------------------------------------------
    [Serializable]
    public class TutorialStepList
    {
        /// <summary>
        /// JsonUtility cannot read a bare top-level array, so the JSON must be shaped as {"steps":
        /// [...]}. The list starts empty rather than null so it can be iterated without a check.
        /// </summary>
        public TutorialStep[] steps = Array.Empty<TutorialStep>();
    }
}

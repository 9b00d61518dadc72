/*
 * Fills the ship panel's overview tab from the GameSession singleton: identity, ship, hull and
 * energy, level and experience, currencies and minerals, and sector or docking status. Refresh
 * runs whenever the component is enabled, and ShipPanelController also calls it when tab 0 is
 * selected. The values are therefore snapshots taken at those moments, not live bindings. Every
 * text or slider reference is optional, and unassigned ones are skipped, so a layout can leave out
 * any field.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

namespace BrasaVia.UI
{
    // ════════════════════════════════════════════════════════════════
    // ShipPanelOverview
    // Übersicht-Tab: Spieler-Info + Schiff-Übersicht.
    //
    // Setup im Inspector: TMP-Felder zuweisen.
    // ════════════════════════════════════════════════════════════════
    public class ShipPanelOverview : MonoBehaviour
    {
        [Header("Identitaet")]
        public TextMeshProUGUI playerNameText;
        public TextMeshProUGUI rankText;
        public TextMeshProUGUI factionText;

        [Header("Schiff")]
        public TextMeshProUGUI shipNameText;
        public TextMeshProUGUI shipClassText;
        public TextMeshProUGUI hullText;
        public Slider          hullBar;
        public TextMeshProUGUI energyText;
        public Slider          energyBar;

        [Header("Level & Fortschritt")]
        public TextMeshProUGUI levelText;
        public TextMeshProUGUI xpText;
        public Slider          xpBar;

        [Header("Waehrungen & Ressourcen")]
        public TextMeshProUGUI creditsText;
        public TextMeshProUGUI ferroText;
        public TextMeshProUGUI tyloniteText;
        public TextMeshProUGUI voidCrystalText;
        public TextMeshProUGUI novaCoinsText;

        [Header("Status")]
        public TextMeshProUGUI sectorText;
        public TextMeshProUGUI dockedText;

        void OnEnable() => Refresh();

        public void Refresh()
        {
            var s = GameSession.Instance;
            // Without a session nothing is written, so the labels keep whatever they last showed
            // or their scene defaults.
            if (s == null) return;

            if (playerNameText) playerNameText.text = s.Username;
            if (rankText)        rankText.text        = GetRankName(s.Level);
            if (factionText)     factionText.text     = GetFactionName(s.FactionId);

            if (shipNameText)  shipNameText.text  = s.CurrentShipName;
            if (shipClassText) shipClassText.text  = s.CurrentShipClassDisplay;

            // HP and energy are truncated to whole numbers for display, e.g. 99.7 / 150 shows as
            // 99 / 150, while the slider gets the unrounded value.
            if (hullText) hullText.text = $"{(int)s.CurrentHP} / {(int)s.MaxHP}";
            SetSlider(hullBar, s.CurrentHP, s.MaxHP);

            if (energyText) energyText.text = $"{(int)s.CurrentEnergy} / {(int)s.MaxEnergy}";
            SetSlider(energyBar, s.CurrentEnergy, s.MaxEnergy);

            if (levelText) levelText.text = $"Level {s.Level}";
            // N0 adds group separators in the current culture, e.g. 12500 becomes 12,500 or
            // 12.500.
            if (xpText)    xpText.text    = $"{s.Experience:N0} / {s.ExperienceToNextLevel:N0} XP";
            SetSlider(xpBar, s.Experience, s.ExperienceToNextLevel);

            if (creditsText)      creditsText.text      = $"{s.Credits:N0} Cr";
            if (ferroText)        ferroText.text        = $"{s.MineralsFerro:N0}";
            if (tyloniteText)     tyloniteText.text     = $"{s.MineralsTylonite:N0}";
            if (voidCrystalText)  voidCrystalText.text  = $"{s.MineralsVoid:N0}";
            if (novaCoinsText)    novaCoinsText.text    = $"{s.NovaCoins:N0}";

            if (sectorText)  sectorText.text  = string.IsNullOrEmpty(s.CurrentSectorKey) ? "Unbekannt" : s.CurrentSectorKey;
            if (dockedText)  dockedText.text  = s.IsDocked ? "Gedockt: " + s.DockedStationName : "Im Sektor";
        }

        static void SetSlider(Slider s, float val, float max)
        {
            if (s == null) return;
            s.minValue = 0f;
            // A non-positive max falls back to 1 so the slider range stays valid; with max 0 and
            // value 0 the bar shows empty.
            s.maxValue = max > 0 ? max : 1f;
            s.value    = val;
        }

        /// <summary>
        /// Each arm is an upper bound checked from the top down, so level 3 gives Fähnrich, 44
        /// gives Konteradmiral and 45 or more gives Admiral; zero and negative levels fall into
        /// Rekrut.
        /// </summary>
        internal static string GetRankName(int level) => level switch
        {
            <= 2  => "Rekrut",
            <= 5  => "Fähnrich",
            <= 10 => "Leutnant",
            <= 15 => "Oberleutnant",
            <= 20 => "Kapitän",
            <= 25 => "Major",
            <= 30 => "Kommandeur",
            <= 35 => "Kapitän zur See",
            <= 40 => "Kommodore",
            <= 44 => "Konteradmiral",
            _     => "Admiral",
        };

        /// <summary>
        /// Any id other than 1 to 3, including 0, shows as Unbekannt.
        /// </summary>
        static string GetFactionName(int factionId) => factionId switch
        {
            1 => "Terranische Republik",
            2 => "Kollektiv der Leere",
            3 => "Freie Korsaren",
            _ => "Unbekannt",
        };
    }
}

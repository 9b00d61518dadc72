/*
 * Serializable data holder that ties one equipment slot to its button, label and highlight image
 * on the ship picture. The slot is identified by its category and its zero-based index within that
 * category. It has no behaviour of its own.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace BrasaVia.UI
{
    // ════════════════════════════════════════════════════════════════
    // SlotMarkerUI
    // Marker für einen Ausrüstungs-Slot auf dem Schiffsbild.
    // ════════════════════════════════════════════════════════════════
    [Serializable]
    public class SlotMarkerUI
    {
        [Tooltip("Kategorie: Weapon=W, Hull=H, Engine=E, Computer=C, Cargo=F")]
        public SlotCategory slotCategory;

        [Tooltip("0-basierter Slot-Index (0 = erster Slot dieser Kategorie)")]
        public int slotIndex;

        [Tooltip("Kreisfoermiger Button direkt auf dem Schiffsbild")]
        public Button button;

        [Tooltip("Label-Text (W/H/E/C) auf dem Button")]
        public TextMeshProUGUI label;

        [Tooltip("Image das als blauer Ring aufleuchtet wenn ausgewaehlt")]
        public Image highlight;
    }
}

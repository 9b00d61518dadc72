/*
 * Fills the inherited news list with fixed patch-note entries and a closing known-issues entry,
 * then lets NewsPanelUI's own start-up continue. Start sets panelTitle and items before calling
 * base.Start, so the base class finds this title and list in place when it runs. Each body is a
 * single string whose bullet lines are separated by newline characters.
 */
using System.Collections.Generic;

namespace BrasaVia.UI
{
    /// <summary>
    /// Updates-Tab.
    /// Erbt von NewsPanelUI und befüllt die News-Liste mit Patch Notes.
    /// </summary>
    public class UpdatesPanelUI : NewsPanelUI
    {
        protected override void Start()
        {
            // Patch Notes als News-Items befüllen
            panelTitle = "Updates & Patch Notes";
            // A new list is assigned on every Start call, replacing whatever items held before.
            items = new List<NewsItemData>
            {
                new NewsItemData
                {
                    // Entries appear in list order; the last one lists known problems instead of a
                    // release.
                    headline = "Version 0.8.5 - Account-System Überarbeitung",
                    body = "• Neues Account-Panel mit Spieler-Card\n" +
                           "• Passwort-Reset Funktion hinzugefügt\n" +
                           "• Server-Status-Anzeige optimiert\n" +
                           "• Performance-Verbesserungen im Launcher"
                },
                new NewsItemData
                {
                    headline = "Version 0.8.0 - Mining & Crafting Update",
                    body = "• Bergbau-System vollständig überarbeitet\n" +
                           "• Neue Mineralien: Tylonit und Void-Kristall\n" +
                           "• Crafting-System für Munition implementiert\n" +
                           "• Fracht-System in Schiffen verfügbar"
                },
                new NewsItemData
                {
                    headline = "Version 0.7.5 - Combat Rebalance",
                    body = "• Waffensysteme neu balanciert\n" +
                           "• Schild-zu-Energie-System umgestellt\n" +
                           "• Neue Munitionstypen (Light/Medium/Heavy)\n" +
                           "• PvP-Zonen erweitert"
                },
                new NewsItemData
                {
                    headline = "Version 0.7.0 - Ruhm-System",
                    body = "• PvP-Ehrensystem 'Ruhm' eingeführt\n" +
                           "• Spezial-Items im Ruhm-Shop verfügbar\n" +
                           "• Tägliche Missionen hinzugefügt\n" +
                           "• Faction-Boni implementiert"
                },
                new NewsItemData
                {
                    headline = "Version 0.6.0 - Tutorial & Onboarding",
                    body = "• Komplett neues Tutorial-System\n" +
                           "• Interaktive Fraktion-Auswahl\n" +
                           "• Verbesserte Steuerung und UI\n" +
                           "• Performance-Optimierungen"
                },
                new NewsItemData
                {
                    headline = "Bekannte Probleme",
                    body = "• Gelegentliche Verbindungsfehler beim Sektor-Wechsel\n" +
                           "• UI-Skalierung bei 4K-Auflösungen\n" +
                           "• Asteroid-Respawn manchmal verzögert\n" +
                           "Fixes folgen in Version 0.8.6"
                }
            };
            
            // base.Start comes last, after the title and items above are assigned.
            base.Start();
        }
    }
}

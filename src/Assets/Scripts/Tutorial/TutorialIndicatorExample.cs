using UnityEngine;
using BrasaVia.UI;

namespace BrasaVia.Tutorial
{
    /// <summary>
    /// Beispiel-Script: Zeigt wie Indicatoren in deinem Tutorial verwendet werden können.
    /// Hänge dies an dein TutorialController oder TutorialMission.
    /// </summary>
    public class TutorialIndicatorExample : MonoBehaviour
    {
        /// <summary>
        /// Each Add method falls back to IndicatorManager.Instance and caches it here. The remove,
        /// visibility and colour methods do not, so they do nothing until the field is set or an
        /// Add method has run.
        /// </summary>
        [Header("References")]
        [SerializeField] private IndicatorManager indicatorManager;

        /// <summary>
        /// Beispiel 1: Füge Beacon-Indicator hinzu
        /// </summary>
        private void AddIndicatorToBeacon(GameObject beacon)
        {
            // Resolved on first use rather than in Awake, so the singleton only needs to exist
            // when a marker is added.
            if (indicatorManager == null)
                indicatorManager = IndicatorManager.Instance;

            if (indicatorManager != null)
            {
                indicatorManager.AddBeaconIndicator(beacon, Color.cyan);
                // The argument must not be null, since its name is read for the log.
                Debug.Log($"Beacon Indicator hinzugefügt zu {beacon.name}");
            }
        }

        /// <summary>
        /// Beispiel 2: Füge Drone-Indicator hinzu
        /// </summary>
        private void AddIndicatorToDrone(GameObject drone)
        {
            if (indicatorManager == null)
                indicatorManager = IndicatorManager.Instance;

            if (indicatorManager != null)
            {
                indicatorManager.AddDroneIndicator(drone, new Color(1f, 0.3f, 0.3f)); // Rot für Gefahr
                Debug.Log($"Drone Indicator hinzugefügt zu {drone.name}");
            }
        }

        /// <summary>
        /// Beispiel 3: Füge Item-Indicator hinzu
        /// </summary>
        private void AddIndicatorToItem(GameObject item)
        {
            if (indicatorManager == null)
                indicatorManager = IndicatorManager.Instance;

            if (indicatorManager != null)
            {
                indicatorManager.AddItemIndicator(item, Color.yellow);
                Debug.Log($"Item Indicator hinzugefügt zu {item.name}");
            }
        }

        /// <summary>
        /// Beispiel 4: Markiere einen Gate als Objective
        /// </summary>
        private void AddIndicatorToGate(GameObject gate)
        {
            if (indicatorManager == null)
                indicatorManager = IndicatorManager.Instance;

            if (indicatorManager != null)
            {
                indicatorManager.AddObjectiveIndicator(gate, Color.green); // Gruen für Ziel
                Debug.Log($"Gate Indicator hinzugefügt zu {gate.name}");
            }
        }

        /// <summary>
        /// Beispiel 5: Entferne Indicator nach Sprung/Zerstörung
        /// </summary>
        private void RemoveIndicatorFromObject(GameObject obj)
        {
            // There is no fallback to IndicatorManager.Instance here.
            if (indicatorManager != null)
            {
                indicatorManager.RemoveIndicator(obj);
                Debug.Log($"Indicator entfernt von {obj.name}");
            }
        }

        /// <summary>
        /// Beispiel 6: Versteck/Zeige Indicator basierend auf Distanz
        /// </summary>
        private void ToggleIndicatorVisibility(GameObject obj, bool visible)
        {
            if (indicatorManager != null)
            {
                indicatorManager.SetIndicatorVisible(obj, visible);
            }
        }

        /// <summary>
        /// Beispiel 7: Ändere Indicator-Farbe
        /// </summary>
        private void ChangeIndicatorColor(GameObject obj, Color newColor)
        {
            if (indicatorManager != null)
            {
                indicatorManager.SetIndicatorColor(obj, newColor);
            }
        }
    }
}

/*
 * Acts as a rotating trigger pickup whose type and amount are set by DropManager after it is
 * spawned. The first player contact sets a collected flag and hands off to one handler per
 * resource type. Tylium refuels through a FuelSystem on the touching collider or its ancestors;
 * Titanium, Tylonite and VoidCrystal only show a toast and log. QuestItem goes to the tutorial
 * mission if one exists, otherwise to the GameSession inventory and matching mission objectives.
 * Collected pickups destroy themselves at once; untouched ones expire after lifetime seconds.
 */
using UnityEngine;
using BrasaVia.Core;
using BrasaVia.Tutorial;

namespace BrasaVia.Mining
{
    /// <summary>
    /// Generisches Resource-Pickup-Script das resourceType handhabt.
    ///
    /// Features:
    /// - Tylium → Treibstoff über FuelSystem
    /// - Titanium → Meldung (noch kein System)
    /// - Tylonite → Meldung (noch kein Cargo-System)
    /// - VoidCrystal → Premium-Pickup mit Warnungs-Toast
    /// - QuestItem → Tutorial-Mission oder Quest-Item-Zähler
    ///
    /// Menge und Typ werden vom DropManager gesetzt.
    /// </summary>
    [RequireComponent(typeof(Collider))]
    public class ResourcePickup : MonoBehaviour
    {
        /// <summary>
        /// Tylium is only the Inspector default; spawning through DropManager.SpawnDrop overwrites
        /// it with the asteroid's type.
        /// </summary>
        [Header("Resource (automatisch von DropManager gesetzt)")]
        [Tooltip("Ressourcen-Typ (wird von DropManager.ConfigureDropAmount gesetzt)")]
        public AsteroidResourceType resourceType = AsteroidResourceType.Tylium;

        /// <summary>
        /// Quest items truncate this to an int when counting, so 2.7 adds 2.
        /// </summary>
        [Tooltip("Menge (wird von DropManager.ConfigureDropAmount gesetzt)")]
        public float amount = 100f;

        [Header("VFX / Verhalten")]
        [Tooltip("Wie lange das Pickup existiert bevor es verschwindet")]
        public float lifetime = 30f;

        [Tooltip("Sanfte Rotation für visuellen Effekt")]
        public float rotationSpeed = 45f;

        // Zustandsflags (verhindern Doppeltriggern)
        private bool _collected = false;

        private void Start()
        {
            // Forcing trigger mode lets the ship fly through the pickup and raises OnTriggerEnter
            // instead of a physical collision.
            GetComponent<Collider>().isTrigger = true;
            // The timer starts in Start. The handlers destroy the pickup earlier once it is
            // collected.
            Destroy(gameObject, lifetime);
        }

        private void Update()
        {
            // Sanfte Rotation für Visual-Effekt
            transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);
        }

        // =========================================================================
        // OnTriggerEnter — Hauptlogik
        // =========================================================================
        private void OnTriggerEnter(Collider other)
        {
            // A ship with several colliders can raise OnTriggerEnter more than once in a frame,
            // because Destroy only takes effect at frame end. This flag makes sure the pickup is
            // credited only once.
            if (_collected)
                return;

            // Nur der Spieler darf aufsammeln
            if (!other.CompareTag("Player") && !other.transform.root.CompareTag("Player"))
                return;

            // The flag is set before dispatch. HandleTylium clears it again when no fuel tank is
            // found.
            _collected = true;

            // Verarbeite basierend auf resourceType
            switch (resourceType)
            {
                case AsteroidResourceType.Tylium:
                    HandleTylium(other);
                    break;
                case AsteroidResourceType.Titanium:
                    HandleTitanium(other);
                    break;
                case AsteroidResourceType.Tylonite:
                    HandleTylonite(other);
                    break;
                case AsteroidResourceType.VoidCrystal:
                    HandleVoidCrystal(other);
                    break;
                case AsteroidResourceType.QuestItem:
                    HandleQuestItem(other);
                    break;
                // For Empty or any other type nothing is credited and the flag stays set. The
                // object cannot be collected and stays until lifetime ends.
                default:
                    break;
            }
        }

        // =========================================================================
        // Resource-Handling
        // =========================================================================

        /// <summary>Zeigt eine kurze Pickup-Toast-Notification.</summary>
        private void ShowPickupToast(string resourceName, float qty, BrasaVia.UI.NotificationType type = BrasaVia.UI.NotificationType.Success)
        {
            // If there is no UI manager instance, the toast is skipped. The message stays for 3
            // seconds.
            BrasaVia.UI.PersistentUIManager.Instance?.ShowNotification(
                $"+ {qty:F0}  {resourceName}", type, 3f);
        }

        /// <summary>
        /// Tylium: Treibstoff über FuelSystem.Refuel.
        /// </summary>
        private void HandleTylium(Collider player)
        {
            // GetComponentInParent also checks the collider's own GameObject, so a tank on the
            // ship root is found from a child collider.
            var fuel = player.GetComponentInParent<FuelSystem>();
            if (fuel == null)
                fuel = player.GetComponent<FuelSystem>();

            if (fuel != null)
            {
                // Refuel receives the full float amount; no cap is applied here.
                fuel.Refuel(amount);
                ShowPickupToast("Tylium (Treibstoff)", amount, BrasaVia.UI.NotificationType.Success);
                Debug.Log($"[ResourcePickup] +{amount:F0} Tylium als Treibstoff aufgenommen.");
                Destroy(gameObject);
                return;
            }

            // Kein Tank gefunden: nicht verbraucht, kann erneut aufgesammelt werden
            _collected = false;
        }

        /// <summary>
        /// Titanium: noch kein System — nur Meldung.
        /// </summary>
        private void HandleTitanium(Collider player)
        {
            // Only a toast and a log happen here; no inventory or credit value changes.
            ShowPickupToast("Titanium", amount, BrasaVia.UI.NotificationType.Success);
            Debug.Log($"[ResourcePickup] +{amount:F0} Titanium aufgesammelt (noch kein System)");
            Destroy(gameObject);
        }

        /// <summary>
        /// Tylonite: noch kein Cargo-System — nur Meldung.
        /// </summary>
        private void HandleTylonite(Collider player)
        {
            ShowPickupToast("Tylonite", amount, BrasaVia.UI.NotificationType.Success);
            Debug.Log($"[ResourcePickup] +{amount:F0} Tylonite aufgesammelt (noch kein Cargo-System)");
            Destroy(gameObject);
        }

        /// <summary>
        /// VoidCrystal: Premium-Ressource — nur Meldung.
        /// </summary>
        private void HandleVoidCrystal(Collider player)
        {
            // The Warning notification type makes this pickup look different from the Success
            // toasts.
            ShowPickupToast("Void-Kristall", amount, BrasaVia.UI.NotificationType.Warning);
            Debug.Log($"[ResourcePickup] +{amount:F0} Void-Kristalle aufgesammelt (Premium-Verkauf)");
            Destroy(gameObject);
        }

        /// <summary>
        /// Quest-Item: Mission-relevantes Item.
        /// Triggert MissionManager.UpdateProgress oder TutorialMission.OnItemCollected.
        /// </summary>
        private void HandleQuestItem(Collider player)
        {
            // Schritt 1: TutorialMission.Instance — lokale Items einsammeln (Tutorial-Mission)
            TutorialMission tm = TutorialMission.Instance;
            // The tutorial has priority. While a TutorialMission instance exists, GameSession and
            // MissionManager are not updated.
            if (tm != null)
            {
                tm.OnItemCollected(gameObject);
                // The F0 format rounds, while counting truncates: an amount of 2.7 shows "+ 3" but
                // adds 2.
                ShowPickupToast("Quest-Item", amount, BrasaVia.UI.NotificationType.Info);
                Destroy(gameObject);
                return;
            }

            // Schritt 2: GameSession-basierter Quest-Item Count
            // 'amount' enthält die QuestItem-Anzahl vom DropManager
            GameSession gs = GameSession.Instance;
            if (gs != null)
            {
                // Items zum GameSession-Inventory hinzufügen
                string itemId = "quest_item"; // Standard Quest-Item ID
                // Every quest drop is stored under the single id "quest_item", whatever produced
                // it.
                gs.AddQuestItem(itemId, (int)amount);

                // MissionManager: Collect-Objectives updaten
                int currentCount = gs.GetQuestItemCount(itemId);
                if (MissionManager.Instance != null)
                {
                    var missions = MissionManager.Instance.GetActiveMissions();
                    foreach (var mission in missions)
                    {
                        foreach (var obj in mission.objectives)
                        {
                            // Only incomplete "collect" objectives that target "quest_item" are
                            // updated. They receive the session's total count, not the amount just
                            // picked up: 3 held plus 2 picked reports 5.
                            if (obj.objective_type == "collect" &&
                                obj.target_type == itemId &&
                                !obj.completed)
                            {
                                MissionManager.Instance.UpdateProgress(mission.id, obj.id, currentCount);
                            }
                        }
                    }
                }

                // The amount is cast to int first, so this toast matches the count added above.
                ShowPickupToast("Quest-Item", (int)amount, BrasaVia.UI.NotificationType.Info);
            }
            else
            {
                // Kein Tutorial und keine GameSession — nur Debug-Ausgabe
                Debug.Log($"[ResourcePickup] ✅ Quest-Item x{(int)amount} aufgesammelt (GameSession fehlt - nicht gezählt)");
            }

            // The pickup is consumed even when no GameSession exists and nothing counted it.
            Destroy(gameObject);
        }
    }
}

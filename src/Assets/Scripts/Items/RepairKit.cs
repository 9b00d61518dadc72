using UnityEngine;
using BrasaVia.Core;
using BrasaVia.Ship;

namespace BrasaVia.Items
{
    /// <summary>
    /// Repair Kit Item - Heilt Spielerschiff.
    ///
    /// Features:
    /// - Instant Heal (100 HP oder %)
    /// - Verbrauchsartikel (max 3 Nutzungen)
    /// - In Station kaufbar (500 Credits)
    /// </summary>
    [System.Serializable]
    public class RepairKit
    {
        [Header("Repair Kit Daten")]
        public string itemName = "Repair Kit";
        public int itemId;
        /// <summary>
        /// With isPercentage set, this is a percent of the session MaxHP; otherwise it is a flat HP
        /// amount.
        /// </summary>
        public float healAmount = 100f;           // HP oder %
        public bool isPercentage = false;         // false = flat HP, true = %
        public int maxUses = 3;                   // Max Nutzungen
        /// <summary>
        /// Starts equal to maxUses; each successful TryUse lowers it by one, and the check in
        /// TryUse keeps it from going below zero.
        /// </summary>
        public int currentUses = 3;               // Verbleibende Nutzungen
        public int creditCost = 500;              // Stationspreis

        /// <summary>
        /// Benutzt das Repair Kit und heilt das Spielerschiff.
        /// Reduziert currentUses um 1.
        /// </summary>
        public bool TryUse()
        {
            // Every failure path returns before currentUses is decremented, so a failed use never
            // costs a charge.
            if (currentUses <= 0)
            {
                Debug.LogWarning($"[RepairKit] {itemName} aufgebraucht!");
                return false;
            }

            // Find Player
            GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
            if (playerObj == null)
            {
                Debug.LogWarning("[RepairKit] Kein Player-Schiff gefunden!");
                return false;
            }

            // Heilung nur über PlayerHealthBridge
            PlayerHealthBridge healthBridge = playerObj.GetComponent<PlayerHealthBridge>();
            if (healthBridge == null)
            {
                Debug.LogWarning("[RepairKit] PlayerHealthBridge nicht gefunden!");
                return false;
            }

            // Calculate heal amount
            float actualHeal = healAmount;
            // Example: healAmount 25 with MaxHP 400 heals 100 HP. Without a GameSession the value
            // is applied as flat HP instead.
            if (isPercentage)
            {
                GameSession session = GameSession.Instance;
                if (session != null)
                {
                    actualHeal = session.MaxHP * (healAmount / 100f);
                }
            }

            // Apply heal
            healthBridge.Heal(actualHeal);

            // Reduce uses
            currentUses--;

            Debug.Log($"[RepairKit] {itemName} benutzt: +{actualHeal:F0} HP | Verbleibend: {currentUses}/{maxUses}");

            return true;
        }
    }

    /// <summary>
    /// Station Repair Service - Repariert Spielerschiff in Station.
    /// Credits werden abgebucht, dann wird auf volle HP geheilt.
    /// </summary>
    public class StationRepairService
    {
        public float repairSpeed = 50f;           // HP pro Sekunde
        public int creditCostPerHP = 2;           // 2 Credits pro HP repariert

        /// <summary>
        /// Berechnet Kosten für volle Reparatur.
        /// </summary>
        public int CalculateFullRepairCost()
        {
            GameSession session = GameSession.Instance;
            if (session == null) return 0;

            // Missing HP times the price per HP, rounded up to whole credits; e.g. 40 HP missing
            // at 2 credits per HP costs 80. At full HP this is 0.
            return Mathf.CeilToInt((session.MaxHP - session.CurrentHP) * creditCostPerHP);
        }

        /// <summary>
        /// Repariert Spielerschiff volles HP in Station.
        /// Zieht Credits ab.
        /// </summary>
        public bool RepairFull(bool instant = true)
        {
            // Without a GameSession nothing is charged or healed.
            GameSession session = GameSession.Instance;
            if (session == null) return false;

            // Calculate cost
            int cost = CalculateFullRepairCost();

            // A cost of 0 passes this check, so a repair at full HP still succeeds with a zero
            // heal.
            if (session.Credits < cost)
            {
                Debug.LogWarning($"[StationRepair] Nicht genug Credits! Benötigt: {cost}, Verfügbar: {session.Credits}");
                return false;
            }

            // Heilung über PlayerHealthBridge
            GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
            PlayerHealthBridge healthBridge = playerObj?.GetComponent<PlayerHealthBridge>();

            // Credits are only charged once a ship to heal exists; without one the method returns
            // false and nothing is deducted.
            if (healthBridge != null)
            {
                // Deduct credits (erst wenn ein Schiff da ist, das repariert wird)
                session.AddCredits(-cost);

                // Heal zu vollem HP
                float healAmount = session.MaxHP - session.CurrentHP;
                healthBridge.Heal(healAmount);

                Debug.Log($"[StationRepair] Volle Reparatur abgeschlossen: +{healAmount:F0} HP | Kosten: {cost} ₡");
                return true;
            }

            return false;
        }
    }
}

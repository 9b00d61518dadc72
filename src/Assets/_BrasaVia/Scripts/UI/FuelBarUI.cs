/*
 * Drives the fuel HUD from whichever FuelSystem PlayerSpawner hands over. OnEnable subscribes to
 * the spawn and despawn events, and OnDisable unsubscribes and drops the reference. Update polls
 * FuelPercent each frame and sets the slider value, the fill color and the status text. When no
 * FuelSystem is bound, Update does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using BrasaVia.Core;

/// <summary>
/// Treibstoffanzeige unten links – Balken + optionaler Text.
/// Subscribed auf PlayerSpawner.OnPlayerShipReady für Schiffsfindung.
/// </summary>
public class FuelBarUI : MonoBehaviour
{
    [Header("Referenzen")]
    [Tooltip("FuelSystem auf dem Spielerschiff (wird bei Playing-State automatisch gesetzt)")]
    public FuelSystem fuelSystem;

    [Header("Bar")]
    [Tooltip("Slider für Treibstoffanzeige (Interactable = false, kein Handle)")]
    public Slider fuelBar;

    [Tooltip("Füllfarbe des Balkens")]
    public Color fuelColor    = new Color(0.95f, 0.65f, 0.1f); // Gelb/Orange
    [Tooltip("Farbe wenn Treibstoff < 20%")]
    public Color fuelLowColor = new Color(0.95f, 0.2f,  0.1f); // Rot

    [Header("Optionaler Text")]
    [Tooltip("Zeigt 'VOLL' / 'LEER' – kann null sein")]
    public TextMeshProUGUI fuelText;

    void OnEnable()
    {
        PlayerSpawner.OnPlayerShipReady      += OnShipReady;
        PlayerSpawner.OnPlayerShipDespawned  += OnShipDespawned;
    }

    void OnDisable()
    {
        PlayerSpawner.OnPlayerShipReady      -= OnShipReady;
        PlayerSpawner.OnPlayerShipDespawned  -= OnShipDespawned;
        // After a disable and re-enable the bar stays idle until the next OnShipReady, even if a
        // ship already exists.
        fuelSystem = null;
    }

    void OnShipReady(GameObject ship)
    {
        // Can be null if the ship has no FuelSystem; Update then skips all drawing.
        fuelSystem = ship.GetComponentInChildren<FuelSystem>();
        SetBarColor(fuelColor);
    }

    void OnShipDespawned()
    {
        fuelSystem = null;
    }

    void Update()
    {
        if (fuelSystem == null) return;

        float percent = fuelSystem.FuelPercent;
        if (fuelBar != null) fuelBar.value = percent;
        // Strictly below 20%: 0.19 shows the low color, 0.2 the normal one. The color is set again
        // every frame, overriding the reset in OnShipReady.
        SetBarColor(percent < 0.2f ? fuelLowColor : fuelColor);

        if (fuelText != null)
        {
            // Full is checked first. LEER appears only when CurrentFuel is exactly zero; any other
            // level clears the text.
            if (percent >= 1f)              fuelText.text = "VOLL";
            else if (!fuelSystem.HasFuel)   fuelText.text = "LEER";
            else                            fuelText.text = "";
        }
    }

    void SetBarColor(Color color)
    {
        // The color goes to the Image on the slider's fill rect; without one the call is a no-op.
        if (fuelBar == null || fuelBar.fillRect == null) return;
        Image fill = fuelBar.fillRect.GetComponent<Image>();
        if (fill != null) fill.color = color;
    }
}

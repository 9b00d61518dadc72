namespace BrasaVia.UI
{
    /// <summary>Kategorie eines Schiffs-Slots (Slot-Marker und Loadout-Panel).</summary>
    public enum SlotCategory { Weapon, Hull, Engine, Computer, Cargo }
}

namespace BrasaVia.Core
{
    /// <summary>Art eines anvisierbaren Objekts (Targetable) für die UI-Darstellung; Enemy ist der Standard.</summary>
    public enum TargetType { Enemy, Friendly, Station, Asteroid, Item, Wreck }
}

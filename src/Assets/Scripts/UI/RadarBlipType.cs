namespace BrasaVia.UI
{
    /// <summary>Typ eines Radar-Blips (bestimmt Farbe/Icon); Enemy ist der Standard.</summary>
    public enum RadarBlipType { Enemy, Friendly, Station, Asteroid, Item, Wreck }
}

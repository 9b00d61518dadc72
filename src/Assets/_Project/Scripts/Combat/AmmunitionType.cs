namespace BrasaVia.Weapons
{
    /// <summary>Energie-Waffen kosten Schiffsenergie, kinetische verbrauchen Munition.</summary>
    public enum AmmunitionType { Energy, Kinetic }
}

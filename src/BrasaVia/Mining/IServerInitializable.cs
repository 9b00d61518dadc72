namespace BrasaVia.Mining
{
    /// <summary>
    /// Sichtbarer Name von BrasaVia.Network.IServerInitializable für den Mining-Namespace
    /// (AsteroidFieldSpawner bindet ohne using BrasaVia.Network an diesen Namen);
    /// der SectorLoader findet die Komponenten über das Basis-Interface.
    /// </summary>
    public interface IServerInitializable : BrasaVia.Network.IServerInitializable
    {
    }
}

namespace BrasaVia.Network
{
    /// <summary>
    /// Komponenten eines Sektor-Objekts, die vor der Aktivierung die Server-Metadata
    /// (JSON) erhalten; der SectorLoader ruft InitFromServer auf dem noch inaktiven Objekt auf.
    /// </summary>
    public interface IServerInitializable
    {
        void InitFromServer(string metadataJson);
    }
}

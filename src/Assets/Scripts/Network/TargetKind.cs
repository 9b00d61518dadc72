namespace BrasaVia.Network
{
    /// <summary>Art des Ziels eines Feuer-Intents an den ZoneServer.</summary>
    public enum TargetKind : byte
    {
        /// <summary>Fremder Spieler (PlayerId).</summary>
        Player = 0,
        /// <summary>Server-Entity (EntityId).</summary>
        Entity = 1,
    }
}

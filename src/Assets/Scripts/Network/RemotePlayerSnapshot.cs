namespace BrasaVia.Network
{
    /// <summary>Ein Spieler-Eintrag eines WorldState-Ticks des ZoneServers (Pose, Hülle, Energie).</summary>
    public struct RemotePlayerSnapshot
    {
        /// <summary>
        /// Id 0 is skipped wherever snapshots are consumed.
        /// </summary>
        public uint PlayerId;
        public float X, Y, Z;
        public float RotX, RotY, RotZ;
        public int Hull;
        public int Energy;
    }
}

namespace BrasaVia.Enemys
{
    /// <summary>Kampfbewegung der Gegner-KI (DB-Werte "orbit", "strafe", "sniper", "swarm", "stationary").</summary>
    public enum MovementStyle { Orbit, Strafe, Sniper, Swarm, Stationary }
}

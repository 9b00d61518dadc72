namespace BrasaVia.Enemys
{
    /// <summary>Verhalten der Gegner-KI (DB-Werte "aggressive", "defensive", "coward", "suicidal", sonst Patrol).</summary>
    public enum AIPersonality { Aggressive, Defensive, Coward, Suicidal, Patrol }
}

namespace BrasaVia.Enemys
{
    /// <summary>Zustände der Gegner-KI (EnemyAI). Idle = 0: Startzustand vor der Initialisierung.</summary>
    public enum EnemyState { Idle, Patrol, Chase, Attack, Flee, Dead }
}

namespace BrasaVia.Enemys
{
    /// <summary>Feind-Typ für XP/Loot-Kalkulationen.</summary>
    public enum EnemyTier { Normal }
}

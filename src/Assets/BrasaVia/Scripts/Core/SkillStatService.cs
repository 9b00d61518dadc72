namespace BrasaVia.Core
{
    /// <summary>
    /// Wirkung der trainierten Skills auf einen Wert (z.B. "ftl_range", "ftl_charge_time", "mining_rate"):
    /// jeder Skill mit diesem EffectStat wirkt EffectValue % pro Level, positiv erhöhend, sonst senkend.
    /// </summary>
    public static class SkillStatService
    {
        /// <summary>Multiplikator für den Wert; 1 ohne passenden Skill.</summary>
        public static float GetMultiplier(string statKey)
        {
            var session = GameSession.Instance;
            if (session == null) return 1f;
            float percent = 0f;
            foreach (var skill in session.Skills)
                if (skill.EffectStat == statKey)
                    percent += (skill.EffectPositive ? 1f : -1f) * skill.EffectValue * skill.CurrentLevel;
            return System.Math.Max(0f, 1f + percent / 100f);
        }
    }
}

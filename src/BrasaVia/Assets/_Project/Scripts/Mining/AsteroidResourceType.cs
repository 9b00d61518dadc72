namespace BrasaVia.Mining
{
    /// <summary>Inhalt eines Asteroiden; die Namen bilden die Drop-Pfade (Drops/{name}_drop).</summary>
    public enum AsteroidResourceType { Empty, Tylium, Titanium, Tylonite, VoidCrystal, QuestItem }
}

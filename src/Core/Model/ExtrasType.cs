namespace JalriTor.Core.Model
{
    /// <summary>
    /// Stored as a number by JsonUtility, so the order must not change.
    /// </summary>
    public enum ExtrasType
    {
        None,
        Wide,
        NoBall,
        Byes,
        LegByes,
        Penalty
    }
}

namespace JalriTor.Core.Model
{
    /// <summary>
    /// Stored as a number by JsonUtility, so the order must not change. Limited is another name
    /// for LimitedOvers.
    /// </summary>
    public enum MatchType
    {
        LimitedOvers,
        Test,
        Limited = LimitedOvers
    }
}

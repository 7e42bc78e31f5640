namespace JalriTor.Core.Model
{
    /// <summary>
    /// Stored as a number by JsonUtility, so the order must not change.
    /// </summary>
    public enum WicketType
    {
        None,
        Bowled,
        Caught,
        LBW,
        RunOut,
        Stumped,
        HitWicket,
        RetiredHurt,
        TimedOut,
        HandledBall,
        ObstructingField
    }
}

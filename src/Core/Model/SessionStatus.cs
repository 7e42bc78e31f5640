namespace JalriTor.Core.Model
{
    /// <summary>
    /// Stored as a number by JsonUtility, so the order must not change.
    /// </summary>
    public enum SessionStatus
    {
        Draft,
        Live,
        Paused,
        Completed,
        Archived
    }
}

namespace JalriTor.Highlights
{
    /// <summary>
    /// Sport of a highlight. Unknown is 0 and the rest run on without gaps, because the filter
    /// panel uses the dropdown index as the value.
    /// </summary>
    public enum SportType
    {
        Unknown = 0,
        Cricket,
        Football,
        Basketball,
        Netball,
        RoadTennis
    }
}

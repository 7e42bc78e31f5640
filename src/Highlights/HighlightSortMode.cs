namespace JalriTor.Highlights
{
    /// <summary>
    /// Sort order of the highlight list; the values follow the sort dropdown's options.
    /// </summary>
    public enum HighlightSortMode
    {
        NewestFirst,
        OldestFirst,
        TitleAZ,
        TitleZA,
        DurationShortest,
        DurationLongest,
        SportAZ
    }
}

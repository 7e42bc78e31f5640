namespace JalriTor.Navigation
{
    /// <summary>
    /// A scoring section that AppNavigator tracks, so leaving it can prompt for unsaved work and
    /// the menu can save, resume or clear it.
    /// </summary>
    public interface IScoringSection
    {
        string SectionDisplayName { get; }
        bool HasUnsavedChanges { get; }
        bool HasSavedState { get; }

        void SaveState();
        void LoadState();
        void ClearSavedState();
    }
}

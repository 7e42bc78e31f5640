namespace JalriTor.UI.Common
{
    /// <summary>
    /// Theme choice; each value indexes JalriTorUiTheme's palette array, so the order must match it.
    /// </summary>
    public enum JalriTorThemePalette
    {
        SlateBroadcast = 0,
        ForestPro = 1,
        CarbonAmber = 2,
        CloudStudio = 3,
        MistBlue = 4
    }
}

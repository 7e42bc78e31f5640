namespace JalriTor.UI.Common
{
    /// <summary>
    /// Semantic colour roles that JalriTorUiTheme resolves against a palette.
    /// </summary>
    public enum UiThemeColorRole
    {
        AppBackground,
        Surface,
        SurfaceRaised,
        Input,
        Dropdown,
        ButtonNeutral,
        ButtonAccent,
        ButtonDanger,
        Overlay,
        Divider,
        TextPrimary,
        TextSecondary,
        TextMuted,
        IconMuted
    }
}

/*
 * Turns a theme choice and a semantic colour role into a Unity Color, with variants for the
 * normal, highlighted, pressed and disabled states. Palettes live in a fixed static table indexed
 * by the enum value. Each overload that takes the enum looks up its palette through GetPalette and
 * then calls the matching overload that takes a palette by in reference. The highlighted and
 * pressed variants give dedicated colours only to a few interactive roles and fall back to the
 * normal colour for the rest. The disabled variant keeps the normal colour and only lowers its
 * alpha.
 */
using UnityEngine;

namespace JalriTor.UI.Common
{
    public static class JalriTorUiTheme
    {
        /// <summary>
        /// Order matters because JalriTorThemePalette values index this array directly. Each entry
        /// must pass its hex strings in the same constructor order, so a swapped argument silently
        /// recolours one role in that theme only.
        /// </summary>
        private static readonly JalriTorUiThemePalette[] Palettes =
        {
            new JalriTorUiThemePalette(
                "Slate Broadcast",
                "171A1D", "22272B", "2B3137", "1F2428", "2A3238", "364149",
                "232A30", "39424A", "4A5661", "2F373E",
                "3F6E8A", "4B819F", "355C73",
                "A84D4D", "BE5B5B", "8F4343",
                "101419F0", "3A4148",
                "F3F5F7", "B9C0C7", "8A939B", "9BA5AE"),
            new JalriTorUiThemePalette(
                "Forest Pro",
                "141917", "1D2622", "27322D", "18211E", "25312C", "30403A",
                "1E2824", "34423C", "44554D", "2A3530",
                "3F7A63", "4B9076", "366854",
                "A95A4B", "C16A58", "904D40",
                "0E1411F0", "37433D",
                "F2F5F1", "BEC8C1", "88958C", "96A59B"),
            new JalriTorUiThemePalette(
                "Carbon Amber",
                "181715", "23211E", "2E2A25", "1C1A17", "302B24", "403830",
                "26211B", "3F3A33", "544D44", "312D27",
                "A8742F", "C58B3B", "8C6228",
                "A84D4D", "BE5B5B", "8F4343",
                "12100DF0", "433D35",
                "F6F2EC", "CAC1B4", "968B7D", "A99A86"),
            // Light palette: neutral layers with a restrained blue accent and
            // dark primary text.
            new JalriTorUiThemePalette(
                "Cloud Studio",
                "EEF2F5", "F7F9FB", "E5EBF0", "FFFFFF", "F1F5F8", "E3EBF1",
                "D7E1E8", "D8E0E6", "C6D2DB", "B7C5CF",
                "5E8AA5", "6F9CB8", "4E758D",
                "C66A6A", "D57A7A", "AE5A5A",
                "F6F9FCF0", "D7E0E7",
                "1E2B33", "50606B", "7A8891", "6E7C86"),
            // Light blue palette. The neutrals stay off pure white.
            new JalriTorUiThemePalette(
                "Mist Blue",
                "E7EEF3", "F4F8FB", "DCE7EE", "FCFEFF", "EDF4F8", "DBE7EE",
                "CAD9E2", "D4E2EA", "C0D2DD", "AFC4D2",
                "4D7D93", "5D91A8", "40697C",
                "C06C57", "D17C66", "A75D4A",
                "F5FAFDF0", "CDD9E2",
                "1F2C35", "556673", "7A8B97", "71828E")
        };

        public static JalriTorUiThemePalette GetPalette(JalriTorThemePalette palette)
        {
            // Out-of-range enum values are clamped rather than throwing. With five palettes, a
            // value of 7 gives index 4 ("Mist Blue") and -1 gives index 0 ("Slate Broadcast"), so
            // a bad value still draws with a real palette.
            int index = Mathf.Clamp((int)palette, 0, Palettes.Length - 1);
            return Palettes[index];
        }

        /// <summary>
        /// Returns a new array on every call in palette order, so a name's index matches its
        /// JalriTorThemePalette value and callers may change the array freely.
        /// </summary>
        public static string[] GetPaletteNames()
        {
            var names = new string[Palettes.Length];
            for (var i = 0; i < Palettes.Length; i++) names[i] = Palettes[i].Name;
            return names;
        }

        /// <summary>
        /// Resolves one semantic role into its normal state.
        /// </summary>
        public static Color Resolve(UiThemeColorRole role, in JalriTorUiThemePalette palette)
        {
            // Every other state resolver ends up here for roles it does not handle, so a colour
            // change made in this switch also shows up in those states.
            switch (role)
            {
                case UiThemeColorRole.AppBackground: return palette.AppBackground;
                case UiThemeColorRole.Surface: return palette.Surface;
                case UiThemeColorRole.SurfaceRaised: return palette.SurfaceRaised;
                case UiThemeColorRole.Input: return palette.Input;
                case UiThemeColorRole.Dropdown: return palette.Dropdown;
                case UiThemeColorRole.ButtonNeutral: return palette.ButtonNeutral;
                case UiThemeColorRole.ButtonAccent: return palette.ButtonAccent;
                case UiThemeColorRole.ButtonDanger: return palette.ButtonDanger;
                case UiThemeColorRole.Overlay: return palette.Overlay;
                case UiThemeColorRole.Divider: return palette.Divider;
                case UiThemeColorRole.TextPrimary: return palette.TextPrimary;
                case UiThemeColorRole.TextSecondary: return palette.TextSecondary;
                case UiThemeColorRole.TextMuted: return palette.TextMuted;
                case UiThemeColorRole.IconMuted: return palette.IconMuted;
                // Any role value not listed above falls through to TextPrimary without an error. A
                // role missing from this switch silently renders in the primary text colour.
                default: return palette.TextPrimary;
            }
        }

        public static Color Resolve(UiThemeColorRole role, JalriTorThemePalette palette)
        {
            // Going through GetPalette means this overload inherits its clamping of out-of-range
            // palette values.
            var resolved = GetPalette(palette);
            return Resolve(role, resolved);
        }

        public static Color ResolveHighlighted(UiThemeColorRole role, in JalriTorUiThemePalette palette)
        {
            // Only Dropdown, ButtonAccent, ButtonDanger, Input and ButtonNeutral change when
            // hovered. Surfaces, text, Overlay and Divider keep their normal colour through the
            // default branch.
            switch (role)
            {
                case UiThemeColorRole.Dropdown: return palette.DropdownHover;
                case UiThemeColorRole.ButtonAccent: return palette.ButtonAccentHover;
                case UiThemeColorRole.ButtonDanger: return palette.ButtonDangerHover;
                // Input has no hover colour of its own and borrows ButtonNeutralHover, so editing
                // that palette field also recolours hovered input fields.
                case UiThemeColorRole.Input:
                case UiThemeColorRole.ButtonNeutral: return palette.ButtonNeutralHover;
                default: return Resolve(role, palette);
            }
        }

        public static Color ResolveHighlighted(UiThemeColorRole role, JalriTorThemePalette palette)
        {
            // Clamps the palette value through GetPalette, then delegates to the in-palette
            // overload.
            var resolved = GetPalette(palette);
            return ResolveHighlighted(role, resolved);
        }

        public static Color ResolvePressed(UiThemeColorRole role, in JalriTorUiThemePalette palette)
        {
            // This list mirrors the one in ResolveHighlighted. If a role is added to only one of
            // the two, that role changes on hover but not on press, or the other way round.
            switch (role)
            {
                case UiThemeColorRole.Dropdown: return palette.DropdownPressed;
                case UiThemeColorRole.ButtonAccent: return palette.ButtonAccentPressed;
                case UiThemeColorRole.ButtonDanger: return palette.ButtonDangerPressed;
                // Input again shares the neutral button colour, here ButtonNeutralPressed.
                case UiThemeColorRole.Input:
                case UiThemeColorRole.ButtonNeutral: return palette.ButtonNeutralPressed;
                default: return Resolve(role, palette);
            }
        }

        public static Color ResolvePressed(UiThemeColorRole role, JalriTorThemePalette palette)
        {
            // Clamps the palette value through GetPalette, then delegates to the in-palette
            // overload.
            var resolved = GetPalette(palette);
            return ResolvePressed(role, resolved);
        }

        public static Color ResolveDisabled(UiThemeColorRole role, in JalriTorUiThemePalette palette)
        {
            // Starts from the normal state, never from hover or pressed, so a disabled control
            // looks the same whatever the pointer does.
            Color color = Resolve(role, palette);
            // Only alpha changes and RGB stays the same, so disabled controls appear faded rather
            // than greyed. An opaque colour with alpha 1.0 becomes 0.45, and alpha 0.5 becomes
            // 0.225. Clamp01 keeps the result within 0 to 1.
            color.a = Mathf.Clamp01(color.a * 0.45f);
            return color;
        }

        public static Color ResolveDisabled(UiThemeColorRole role, JalriTorThemePalette palette)
        {
            // Clamps the palette value through GetPalette, then delegates to the in-palette
            // overload.
            var resolved = GetPalette(palette);
            return ResolveDisabled(role, resolved);
        }
    }
}

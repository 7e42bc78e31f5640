/*
 * Holds one named set of UI theme colours and builds it from hex strings. The constructor takes a
 * name plus one hex string per colour and turns each through Hex. The results go into public
 * fields that Unity can serialize and show in the inspector. A string that fails to parse becomes
 * white instead of throwing, so a bad palette entry shows as white in the UI rather than stopping
 * the build.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Common
{
    /// <summary>
    /// Serializable lets Unity store and edit the public fields when this struct is a field of a
    /// component or asset.
    /// </summary>
    [System.Serializable]
    public struct JalriTorUiThemePalette
    {
        public string Name;
        public Color AppBackground;
        public Color Surface;
        public Color SurfaceRaised;
        public Color Input;
        public Color Dropdown;
        public Color DropdownHover;
        public Color DropdownPressed;
        public Color ButtonNeutral;
        public Color ButtonNeutralHover;
        public Color ButtonNeutralPressed;
        public Color ButtonAccent;
        public Color ButtonAccentHover;
        public Color ButtonAccentPressed;
        public Color ButtonDanger;
        public Color ButtonDangerHover;
        public Color ButtonDangerPressed;
        public Color Overlay;
        public Color Divider;
        public Color TextPrimary;
        public Color TextSecondary;
        public Color TextMuted;
        public Color IconMuted;

        /// <summary>
        /// The parameters follow the field order one to one; each colour string is passed without a
        /// leading '#', because Hex adds it.
        /// </summary>
        public JalriTorUiThemePalette(
            string name,
            string appBackground,
            string surface,
            string surfaceRaised,
            string input,
            string dropdown,
            string dropdownHover,
            string dropdownPressed,
            string buttonNeutral,
            string buttonNeutralHover,
            string buttonNeutralPressed,
            string buttonAccent,
            string buttonAccentHover,
            string buttonAccentPressed,
            string buttonDanger,
            string buttonDangerHover,
            string buttonDangerPressed,
            string overlay,
            string divider,
            string textPrimary,
            string textSecondary,
            string textMuted,
            string iconMuted)
        {
            // The name is kept as given and is not checked, so null or duplicate names are stored
            // unchanged.
            Name = name;
            AppBackground = Hex(appBackground);
            Surface = Hex(surface);
            SurfaceRaised = Hex(surfaceRaised);
            Input = Hex(input);
            Dropdown = Hex(dropdown);
            DropdownHover = Hex(dropdownHover);
            DropdownPressed = Hex(dropdownPressed);
            ButtonNeutral = Hex(buttonNeutral);
            ButtonNeutralHover = Hex(buttonNeutralHover);
            ButtonNeutralPressed = Hex(buttonNeutralPressed);
            ButtonAccent = Hex(buttonAccent);
            ButtonAccentHover = Hex(buttonAccentHover);
            ButtonAccentPressed = Hex(buttonAccentPressed);
            ButtonDanger = Hex(buttonDanger);
            ButtonDangerHover = Hex(buttonDangerHover);
            ButtonDangerPressed = Hex(buttonDangerPressed);
            Overlay = Hex(overlay);
            Divider = Hex(divider);
            TextPrimary = Hex(textPrimary);
            TextSecondary = Hex(textSecondary);
            TextMuted = Hex(textMuted);
            IconMuted = Hex(iconMuted);
        }

        /// <summary>
        /// Adds '#' so TryParseHtmlString reads the value as a hex colour; a null input becomes
        /// "#", which does not parse and falls back to Color.white.
        /// </summary>
        static Color Hex(string hex)
        {
            return ColorUtility.TryParseHtmlString("#" + hex, out Color color)
                ? color
                : Color.white;
        }
    }
}

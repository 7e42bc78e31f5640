/*
 * Checks the colours the theme resolves for each role and palette in the normal, hover, pressed
 * and disabled states, comparing them as RRGGBBAA hex strings from Unity's ColorUtility.
 */
using JalriTor.UI.Common;
using UnityEngine;
using Xunit;

namespace JalriTor.Tests.Rules
{
    public class UiThemeRulesTests
    {
        /// <summary>
        /// The out-of-range palettes -1 and 9 still resolve to colours, and the undefined role 99
        /// resolves to F3F5F7FF instead of failing.
        /// </summary>
        [Theory]
        [InlineData(-1, UiThemeColorRole.AppBackground, "normal", "171A1DFF")]
        [InlineData(9, UiThemeColorRole.AppBackground, "normal", "E7EEF3FF")]
        [InlineData(3, UiThemeColorRole.TextPrimary, "normal", "1E2B33FF")]
        [InlineData(0, UiThemeColorRole.Overlay, "normal", "101419F0")]
        [InlineData(0, (UiThemeColorRole)99, "normal", "F3F5F7FF")]
        [InlineData(0, UiThemeColorRole.Input, "hover", "4A5661FF")]
        [InlineData(0, UiThemeColorRole.Input, "pressed", "2F373EFF")]
        [InlineData(1, UiThemeColorRole.Dropdown, "hover", "30403AFF")]
        [InlineData(2, UiThemeColorRole.ButtonAccent, "pressed", "8C6228FF")]
        [InlineData(4, UiThemeColorRole.ButtonDanger, "hover", "D17C66FF")]
        [InlineData(0, UiThemeColorRole.TextMuted, "hover", "8A939BFF")]
        [InlineData(1, UiThemeColorRole.Surface, "pressed", "1D2622FF")]
        public void RolesResolveToTheirPaletteColours(int palette, UiThemeColorRole role, string state, string rgba)
        {
            var p = (JalriTorThemePalette)palette;
            // Any state other than "hover" or "pressed" uses the plain Resolve.
            Color c = state == "hover" ? JalriTorUiTheme.ResolveHighlighted(role, p)
                : state == "pressed" ? JalriTorUiTheme.ResolvePressed(role, p) : JalriTorUiTheme.Resolve(role, p);
            Assert.Equal(rgba, ColorUtility.ToHtmlStringRGBA(c));
        }

        /// <summary>
        /// Both expectations fit an alpha scaled by 0.45: ButtonAccent from full alpha, and Overlay
        /// as 0.45 × 240/255 = 0.4235 from its F0 alpha. The check compares to three decimal
        /// places.
        /// </summary>
        [Theory]
        [InlineData(UiThemeColorRole.ButtonAccent, 0.45f)]
        [InlineData(UiThemeColorRole.Overlay, 0.4235f)]
        public void DisabledFadesOnlyTheAlpha(UiThemeColorRole role, float alpha)
        {
            Color normal = JalriTorUiTheme.Resolve(role, JalriTorThemePalette.SlateBroadcast);
            Color disabled = JalriTorUiTheme.ResolveDisabled(role, JalriTorThemePalette.SlateBroadcast);
            Assert.Equal((normal.r, normal.g, normal.b), (disabled.r, disabled.g, disabled.b));
            Assert.Equal(alpha, disabled.a, 3);
        }
    }
}

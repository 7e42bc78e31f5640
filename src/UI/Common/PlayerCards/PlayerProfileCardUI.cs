/*
 * Detailed card variant that adds the sports summary, likes count and a role line to the base
 * card's name, subtitle and image.
 */
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Common.PlayerCards
{
    public class PlayerProfileCardUI : PlayerCardUIBase
    {
        [Header("Detailed")]
        [SerializeField] private TMP_Text sportsText;
        [SerializeField] private TMP_Text likesText;
        [SerializeField] private TMP_Text roleText;

        protected override void RefreshUI(PlayerCardContext context)
        {
            if (sportsText != null)
            {
                sportsText.text = context != null ? context.GetSportsSummary() : string.Empty;
            }

            if (likesText != null)
            {
                // A null context shows "0" likes rather than an empty label.
                likesText.text = context != null ? context.likesCount.ToString() : "0";
            }

            if (roleText != null)
            {
                if (context == null)
                {
                    roleText.text = string.Empty;
                    // Returning here skips nothing else, since the role text is the last field
                    // set.
                    return;
                }

                // Joins the keeper role and bowling style. A keeper with "Leg spin" shows
                // "Wicketkeeper • Leg spin", a non-keeper shows only the style, and neither gives
                // empty text.
                var roleSummary = context.isKeeper ? "Wicketkeeper" : string.Empty;
                if (!string.IsNullOrWhiteSpace(context.bowlingStyle))
                {
                    roleSummary = string.IsNullOrWhiteSpace(roleSummary)
                        ? context.bowlingStyle
                        : $"{roleSummary} • {context.bowlingStyle}";
                }
                roleText.text = roleSummary;
            }
        }
    }
}

/*
 * Roster card variant that adds a meta line of role chips and a sports summary whose container is
 * hidden when there are no sports.
 */
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Common.PlayerCards
{
    public class PlayerRosterCardUI : PlayerCardUIBase
    {
        [Header("Roster")]
        [SerializeField] private TMP_Text metaText;
        [SerializeField] private GameObject sportsRoot;
        [SerializeField] private TMP_Text sportsText;

        protected override void RefreshUI(PlayerCardContext context)
        {
            if (metaText != null)
            {
                if (context == null)
                {
                    metaText.text = string.Empty;
                }
                else
                {
                    // Same join as the profile card but with the short "WK" tag, for example "WK •
                    // Off spin"; a non-keeper with no style gets an empty line.
                    var chips = context.isKeeper ? "WK" : string.Empty;
                    if (!string.IsNullOrWhiteSpace(context.bowlingStyle))
                    {
                        chips = string.IsNullOrWhiteSpace(chips)
                            ? context.bowlingStyle
                            : $"{chips} • {context.bowlingStyle}";
                    }
                    metaText.text = chips;
                }
            }

            // Computed outside the label check so the sports container can be toggled even when no
            // sports label is assigned.
            var sports = context != null ? context.GetSportsSummary() : string.Empty;
            if (sportsText != null)
            {
                sportsText.text = sports;
            }

            if (sportsRoot != null)
            {
                // Hidden for a null context or when the summary is blank.
                sportsRoot.SetActive(!string.IsNullOrWhiteSpace(sports));
            }
        }
    }
}

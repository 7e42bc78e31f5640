/*
 * Compact chip variant of the player card, showing only the name, the image and a "WK" tag for
 * keepers. Its RefreshUI hides the subtitle that the base Bind has just filled.
 */
using TMPro;
using UnityEngine;

namespace JalriTor.UI.Common.PlayerCards
{
    public class PlayerCompactChipUI : PlayerCardUIBase
    {
        [Header("Compact")]
        [SerializeField] private GameObject subtitleRoot;
        [SerializeField] private TMP_Text roleText;

        protected override void RefreshUI(PlayerCardContext context)
        {
            if (subtitleRoot != null)
            {
                subtitleRoot.SetActive(false);
            }

            if (subtitleText != null)
            {
                subtitleText.text = string.Empty;
            }

            if (roleText != null)
            {
                // Empty text, for a non-keeper or a null context, also hides the role label.
                roleText.text = context != null && context.isKeeper ? "WK" : string.Empty;
                roleText.gameObject.SetActive(!string.IsNullOrWhiteSpace(roleText.text));
            }
        }
    }
}

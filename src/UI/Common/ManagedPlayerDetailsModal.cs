/*
 * Fills and shows a details popup for a player card. ShowFromCard reads the card's getters into a
 * title, a team/club subtitle and a six-line body. Hide deactivates the popup and is also wired to
 * the close button. Blank body values show as a dash, and the image is always reset to the
 * fallback sprite rather than the card's photo.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Common
{
    public class ManagedPlayerDetailsModal : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text subtitleText;
        [SerializeField] private TMP_Text bodyText;
        [SerializeField] private Image profileImage;
        [SerializeField] private Sprite fallbackSprite;
        [SerializeField] private Button closeButton;

        /// <summary>
        /// ShowFromCard sets this before activating, so Awake skips its hide. Hide does not clear
        /// it.
        /// </summary>
        private bool _showRequested;

        private void Awake()
        {
            if (closeButton != null)
            {
                // Clearing the listeners first means the close button only ever triggers Hide.
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(Hide);
            }

            // The modal starts hidden until ShowFromCard is called, unless ShowFromCard activated
            // it and so ran this Awake.
            if (!_showRequested)
            {
                Hide();
            }
        }

        public void ShowFromCard(ManagedPlayerCardUI card)
        {
            if (card == null)
            {
                // A null card hides the popup and leaves the previous texts in place.
                Hide();
                return;
            }

            if (titleText != null)
            {
                titleText.text = card.DisplayName;
            }

            if (subtitleText != null)
            {
                // Uses the same team-then-club rule as the card's subtitle, for example "U15 •
                // Eagles".
                string line = string.IsNullOrWhiteSpace(card.ClubName)
                    ? card.TeamName
                    : string.IsNullOrWhiteSpace(card.TeamName)
                        ? card.ClubName
                        : $"{card.TeamName} • {card.ClubName}";
                subtitleText.text = line;
            }

            if (bodyText != null)
            {
                bodyText.text =
                    $"Batting: {Fallback(card.BattingHand)}\n" +
                    $"Bowling Arm: {Fallback(card.BowlingHand)}\n" +
                    $"Bowling Style: {Fallback(card.BowlingStyle)}\n" +
                    $"Keeper: {(card.IsKeeper ? "Yes" : "No")}\n" +
                    $"Gender: {Fallback(card.Gender)}\n" +
                    $"DOB: {Fallback(card.DateOfBirth)}";
            }

            if (profileImage != null)
            {
                profileImage.sprite = fallbackSprite;
            }

            _showRequested = true;
            if (root != null)
            {
                root.SetActive(true);
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        public void Hide()
        {
            // With no root assigned, the whole GameObject is deactivated, which also disables this
            // component.
            if (root != null)
            {
                root.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        private static string Fallback(string value)
        {
            // For example, "  Right " gives "Right", while null, "" or spaces give "-".
            return string.IsNullOrWhiteSpace(value) ? "-" : value.Trim();
        }
    }
}

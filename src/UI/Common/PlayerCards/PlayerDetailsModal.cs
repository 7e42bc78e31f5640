/*
 * Shows a player's details from a PlayerCardContext in a popup. Show activates the popup first and
 * then writes each assigned text field, skipping any field left unassigned. Hide deactivates the
 * popup and is also wired to the close button. The subtitle and sports line come from the
 * context's own methods.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Common.PlayerCards
{
    public class PlayerDetailsModal : MonoBehaviour
    {
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text clubTeamText;
        [SerializeField] private TMP_Text sportsText;
        [SerializeField] private TMP_Text likesText;
        [SerializeField] private TMP_Text battingText;
        [SerializeField] private TMP_Text bowlingText;
        [SerializeField] private TMP_Text genderText;
        [SerializeField] private TMP_Text dobText;
        [SerializeField] private Button closeButton;

        /// <summary>
        /// Show sets this before activating the object. If that activation is what first runs
        /// Awake, Awake then does not hide the popup again. Hide never clears it.
        /// </summary>
        private bool showRequested;

        private void Awake()
        {
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(Hide);
            }

            if (!showRequested)
            {
                Hide();
            }
        }

        public void Show(PlayerCardContext context)
        {
            // A null context hides the popup and leaves the texts as they were.
            if (context == null)
            {
                Hide();
                return;
            }

            showRequested = true;
            if (root != null)
            {
                root.SetActive(true);
            }
            else
            {
                gameObject.SetActive(true);
            }

            if (nameText != null)
            {
                nameText.text = context.fullName;
            }

            if (clubTeamText != null)
            {
                clubTeamText.text = context.GetSubtitle();
            }

            if (sportsText != null)
            {
                sportsText.text = context.GetSportsSummary();
            }

            if (likesText != null)
            {
                likesText.text = context.likesCount.ToString();
            }

            if (battingText != null)
            {
                // A blank batting hand clears the field instead of showing whitespace.
                battingText.text = string.IsNullOrWhiteSpace(context.battingHand)
                    ? string.Empty
                    : context.battingHand;
            }

            if (bowlingText != null)
            {
                // Shows the hand, then the style: "Right" and "Leg spin" give "Right • Leg spin".
                // A blank hand shows only the style, and a blank style shows the hand as given.
                var summary = context.bowlingHand;
                if (!string.IsNullOrWhiteSpace(context.bowlingStyle))
                {
                    summary = string.IsNullOrWhiteSpace(summary)
                        ? context.bowlingStyle
                        : $"{summary} • {context.bowlingStyle}";
                }

                bowlingText.text = summary;
            }

            if (genderText != null)
            {
                // Gender and date of birth are shown as given, with no placeholder for blank
                // values.
                genderText.text = context.gender;
            }

            if (dobText != null)
            {
                dobText.text = context.dateOfBirth;
            }
        }

        public void Hide()
        {
            if (root != null)
            {
                root.SetActive(false);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }
    }
}

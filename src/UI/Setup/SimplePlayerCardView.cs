/*
 * A clickable player card that shows a display name and paints a selected or unselected look.
 * Awake ensures the object has a Button wired to a replaceable callback, fills in any unassigned
 * background and accent graphics, and paints the initial state. Bind and SetSelected each change
 * one piece of state and then repaint through RefreshVisualState. A click only invokes the
 * callback and never flips the selection itself, so the callback owner must call SetSelected.
 * BuildDisplayName is static, so names can be formatted without a card instance.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Setup
{
    /// <summary>
    /// Minimal runtime player card for Setup Wizard selection.
    /// Attach to each PlayerCard prefab.
    /// </summary>
    public class SimplePlayerCardView : MonoBehaviour
    {
        [Header("Content")]
        [SerializeField] private TMP_Text playerNameText;
        [SerializeField] private TMP_Text selectionStateText;

        [Header("Optional Visuals")]
        [SerializeField] private Graphic backgroundGraphic;
        [SerializeField] private Graphic accentGraphic;

        [Header("Colors")]
        [SerializeField] private Color selectedTextColor = new Color32(255, 255, 255, 255);
        [SerializeField] private Color unselectedTextColor = new Color32(215, 215, 215, 255);
        [SerializeField] private Color selectedStateColor = new Color32(115, 255, 154, 255);
        [SerializeField] private Color unselectedStateColor = new Color32(160, 160, 160, 255);

        [SerializeField] private Color selectedBackgroundColor = new Color32(38, 110, 66, 255);
        [SerializeField] private Color unselectedBackgroundColor = new Color32(44, 44, 44, 255);

        [SerializeField] private Color selectedAccentColor = new Color32(115, 255, 154, 255);
        [SerializeField] private Color unselectedAccentColor = new Color32(110, 110, 110, 255);

        /// <summary>
        /// Shown until Bind supplies a name, and it matches the final fallback of BuildDisplayName.
        /// </summary>
        private string _displayName = "Unnamed Player";
        private bool _isSelected;
        private Button _button;
        /// <summary>
        /// The button listener reads this field at click time, so replacing it with SetOnClick
        /// takes effect without rewiring the button. A null callback makes clicks do nothing.
        /// </summary>
        private Action _onClick;

        private void Awake()
        {
            EnsureButton();
            AutoWireOptionalGraphics();
            RefreshVisualState();
        }

        public void Bind(string firstName, string lastName, string fallbackDisplayName = "")
        {
            _displayName = BuildDisplayName(firstName, lastName, fallbackDisplayName);
            RefreshVisualState();
        }

        public void SetSelected(bool isSelected)
        {
            _isSelected = isSelected;
            RefreshVisualState();
        }

        /// <summary>
        /// EnsureButton runs here so the Button exists even when Awake has not yet run, for example
        /// on an inactive instance.
        /// </summary>
        public void SetInteractable(bool interactable)
        {
            EnsureButton();

            if (_button != null)
                _button.interactable = interactable;
        }

        public void SetOnClick(Action onClick)
        {
            _onClick = onClick;
            EnsureButton();
        }

        /// <summary>
        /// The cached _button makes this run only once, so the listener is added a single time.
        /// Earlier listeners added by script are removed first, leaving the forwarding lambda as
        /// the only runtime click handler.
        /// </summary>
        private void EnsureButton()
        {
            if (_button != null)
                return;

            _button = GetComponent<Button>();
            if (_button == null)
                _button = gameObject.AddComponent<Button>();

            _button.onClick.RemoveAllListeners();
            _button.onClick.AddListener(() => _onClick?.Invoke());

            // Picks a target graphic in this order: the card's own Graphic, then the background,
            // then the name text. If none of these exist, the target stays null.
            if (_button.targetGraphic == null)
            {
                Graphic graphic = GetComponent<Graphic>();
                if (graphic == null && backgroundGraphic != null)
                    graphic = backgroundGraphic;

                if (graphic == null && playerNameText != null)
                    graphic = playerNameText;

                _button.targetGraphic = graphic;
            }
        }

        /// <summary>
        /// The accent becomes the first Graphic found in the hierarchy, including inactive children
        /// and the card itself, that is not the background, the name text or the state text. If no
        /// such Graphic is found, accent stays null and is never tinted.
        /// </summary>
        private void AutoWireOptionalGraphics()
        {
            if (backgroundGraphic == null)
                backgroundGraphic = GetComponent<Graphic>();

            if (accentGraphic == null)
            {
                Graphic[] graphics = GetComponentsInChildren<Graphic>(true);
                for (int i = 0; i < graphics.Length; i++)
                {
                    Graphic g = graphics[i];
                    if (g == null)
                        continue;

                    if (g == backgroundGraphic || g == playerNameText || g == selectionStateText)
                        continue;

                    accentGraphic = g;
                    break;
                }
            }
        }

        /// <summary>
        /// Repaints every assigned element from _displayName and _isSelected. Unassigned elements
        /// are skipped, so a card with only a name text still works.
        /// </summary>
        private void RefreshVisualState()
        {
            if (playerNameText != null)
            {
                playerNameText.text = _displayName;
                playerNameText.fontStyle = _isSelected ? FontStyles.Bold : FontStyles.Normal;
                playerNameText.color = _isSelected ? selectedTextColor : unselectedTextColor;
            }

            if (selectionStateText != null)
            {
                selectionStateText.text = _isSelected ? "✓" : "Tap to select";
                selectionStateText.color = _isSelected ? selectedStateColor : unselectedStateColor;
                selectionStateText.fontStyle = _isSelected ? FontStyles.Bold : FontStyles.Normal;
            }
            else if (playerNameText != null)
            {
                playerNameText.text = _isSelected ? "✓ " + _displayName : _displayName;
            }

            if (backgroundGraphic != null)
                backgroundGraphic.color = _isSelected ? selectedBackgroundColor : unselectedBackgroundColor;

            if (accentGraphic != null)
                accentGraphic.color = _isSelected ? selectedAccentColor : unselectedAccentColor;
        }

        /// <summary>
        /// Worked cases: ("  X ", "Y") gives "X Y"; (null, " ", " Z ") falls back to "Z"; when all
        /// three are blank the result is "Unnamed Player".
        /// </summary>
        public static string BuildDisplayName(string firstName, string lastName, string fallbackDisplayName = "")
        {
            string first = string.IsNullOrWhiteSpace(firstName) ? string.Empty : firstName.Trim();
            string last = string.IsNullOrWhiteSpace(lastName) ? string.Empty : lastName.Trim();

            // Trimming the combined string removes the joining space when one part is empty, so
            // ("X", "") gives "X" rather than "X ".
            string combined = (first + " " + last).Trim();
            if (!string.IsNullOrWhiteSpace(combined))
                return combined;

            if (!string.IsNullOrWhiteSpace(fallbackDisplayName))
                return fallbackDisplayName.Trim();

            return "Unnamed Player";
        }
    }
}

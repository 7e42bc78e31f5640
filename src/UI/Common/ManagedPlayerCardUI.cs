/*
 * Shows one player on a clickable card. Bind stores the player's fields, writes a name line, a
 * team/club subtitle and a keeper/bowling/batting meta line, and loads the profile photo from a
 * file path into a sprite. The read-only getters expose the stored values, and
 * ManagedPlayerDetailsModal reads them, so Bind should run before a card is handed on.
 * SetClickHandler wires the button so that a click passes the card itself back. The card owns any
 * sprite and texture it makes from a photo and frees them on each rebind and on destroy.
 */
using System;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace JalriTor.UI.Common
{
    public class ManagedPlayerCardUI : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private Button rootButton;
        [SerializeField] private TMP_Text nameText;
        [SerializeField] private TMP_Text subtitleText;
        [SerializeField] private TMP_Text metaText;
        [SerializeField] private Image profileImage;
        [SerializeField] private Sprite fallbackSprite;

        /// <summary>
        /// The stored strings start empty and Bind replaces null with empty, so the getters never
        /// return null. Whitespace-only values are kept as given, except for the display name.
        /// </summary>
        private string _playerId = string.Empty;
        private string _teamId = string.Empty;
        private string _clubName = string.Empty;
        private string _teamName = string.Empty;
        private string _displayName = string.Empty;
        private string _profileImagePath = string.Empty;
        private string _battingHand = string.Empty;
        private string _bowlingHand = string.Empty;
        private string _bowlingStyle = string.Empty;
        private bool _isKeeper;
        private string _gender = string.Empty;
        private string _dateOfBirth = string.Empty;

        private UnityAction<ManagedPlayerCardUI> _clickHandler;
        /// <summary>
        /// Holds the sprite built from the last loaded photo, or null while the fallback is shown.
        /// It is released before every new load and in OnDestroy.
        /// </summary>
        private Sprite _loadedSprite;

        public string PlayerId => _playerId;
        public string TeamId => _teamId;
        public string DisplayName => _displayName;
        public string ClubName => _clubName;
        public string TeamName => _teamName;
        public string ProfileImagePath => _profileImagePath;
        public string BattingHand => _battingHand;
        public string BowlingHand => _bowlingHand;
        public string BowlingStyle => _bowlingStyle;
        public bool IsKeeper => _isKeeper;
        public string Gender => _gender;
        public string DateOfBirth => _dateOfBirth;

        public void Bind(
            string playerId,
            string teamId,
            string displayName,
            string clubName,
            string teamName,
            string profileImagePath,
            string battingHand,
            string bowlingHand,
            string bowlingStyle,
            bool isKeeper,
            string gender,
            string dateOfBirth)
        {
            _playerId = playerId ?? string.Empty;
            _teamId = teamId ?? string.Empty;
            // Only the display name is trimmed. A null, empty or whitespace-only name becomes the
            // placeholder text.
            _displayName = string.IsNullOrWhiteSpace(displayName) ? "Unnamed Player" : displayName.Trim();
            _clubName = clubName ?? string.Empty;
            _teamName = teamName ?? string.Empty;
            _profileImagePath = profileImagePath ?? string.Empty;
            _battingHand = battingHand ?? string.Empty;
            _bowlingHand = bowlingHand ?? string.Empty;
            _bowlingStyle = bowlingStyle ?? string.Empty;
            _isKeeper = isKeeper;
            _gender = gender ?? string.Empty;
            _dateOfBirth = dateOfBirth ?? string.Empty;

            if (nameText != null)
            {
                nameText.text = _displayName;
            }

            if (subtitleText != null)
            {
                // The team comes first and the club after: team "U15" and club "Eagles" give "U15
                // • Eagles". A blank club gives just "U15" and a blank team gives just "Eagles".
                string line2 = string.IsNullOrWhiteSpace(_clubName)
                    ? _teamName
                    : string.IsNullOrWhiteSpace(_teamName)
                        ? _clubName
                        : $"{_teamName} • {_clubName}";
                subtitleText.text = line2;
            }

            if (metaText != null)
            {
                // Parts join in a fixed order (keeper, bowling style, batting hand), and each is
                // skipped when blank. A keeper with style "Off spin" who bats "Right" reads
                // "Keeper • Off spin • Bat: Right". With nothing set, the line is empty.
                string line3 = string.Empty;
                if (_isKeeper) line3 = "Keeper";
                if (!string.IsNullOrWhiteSpace(_bowlingStyle))
                {
                    line3 = string.IsNullOrWhiteSpace(line3) ? _bowlingStyle : $"{line3} • {_bowlingStyle}";
                }
                if (!string.IsNullOrWhiteSpace(_battingHand))
                {
                    line3 = string.IsNullOrWhiteSpace(line3) ? $"Bat: {_battingHand}" : $"{line3} • Bat: {_battingHand}";
                }
                metaText.text = line3;
            }

            ApplyProfileSprite(_profileImagePath);
        }

        public void SetClickHandler(UnityAction<ManagedPlayerCardUI> onClicked)
        {
            _clickHandler = onClicked;

            if (rootButton == null)
            {
                // Falls back to a Button on the same GameObject when none was assigned. If there
                // is neither, the handler is stored but no click can reach it.
                rootButton = GetComponent<Button>();
            }

            if (rootButton != null)
            {
                // Removing first stops repeated calls from adding HandleClick twice. A null
                // handler leaves the button unsubscribed.
                rootButton.onClick.RemoveListener(HandleClick);
                if (onClicked != null)
                {
                    rootButton.onClick.AddListener(HandleClick);
                }
            }
        }

        private void HandleClick()
        {
            _clickHandler?.Invoke(this);
        }

        /// <summary>
        /// Destroys a sprite made from a loaded photo together with its texture, and clears the
        /// reference.
        /// </summary>
        internal static void ReleaseSprite(ref Sprite sprite)
        {
            // Because the field is passed by ref, it can be set to null, so a second call on the
            // same field does nothing.
            if (sprite == null) return;
            if (sprite.texture != null) Destroy(sprite.texture);
            Destroy(sprite);
            sprite = null;
        }

        private void OnDestroy()
        {
            ReleaseSprite(ref _loadedSprite);
        }

        private void ApplyProfileSprite(string imagePath)
        {
            if (profileImage == null)
            {
                return;
            }

            // The fallback is set before any loading, so every early return or caught error leaves
            // it showing.
            profileImage.sprite = fallbackSprite;
            // The previous photo's sprite and texture are freed before loading the new one, so
            // rebinding does not keep them alive.
            ReleaseSprite(ref _loadedSprite);

            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                return;
            }

            try
            {
                var bytes = File.ReadAllBytes(imagePath);
                if (bytes == null || bytes.Length == 0)
                {
                    return;
                }

                // The 2x2 size is only a starting size; LoadImage resizes the texture to the
                // decoded image.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!tex.LoadImage(bytes))
                {
                    Destroy(tex);
                    return;
                }

                var sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f));
                profileImage.sprite = sprite;
                _loadedSprite = sprite;
            }
            catch (Exception ex)
            {
                // Read errors, such as a file removed after the Exists check, are only logged, and
                // the card keeps the fallback image.
                Debug.LogWarning($"ManagedPlayerCardUI: failed to load profile image '{imagePath}'. {ex.Message}");
            }
        }
    }
}

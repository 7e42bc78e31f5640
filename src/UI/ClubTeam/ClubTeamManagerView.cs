using System;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.ClubTeam {
    public class ClubTeamManagerView : UnityEngine.MonoBehaviour { }

    /// <summary>
    /// Player card that shows a record's name, club/team line, role tags and profile photo, and
    /// reports clicks back to whoever bound it.
    /// </summary>
    public class ManagedPlayerCardUI : UnityEngine.MonoBehaviour {
        [UnityEngine.SerializeField] private UnityEngine.UI.Button button;
        [UnityEngine.SerializeField] private TMPro.TMP_Text nameText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text subText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text metaText;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image profileImage;
        [UnityEngine.SerializeField] private UnityEngine.Sprite fallbackSprite;

        /// <summary>
        /// Record from the latest Bind; it is handed back unchanged to the click callback,
        /// including when it is null.
        /// </summary>
        private JalriTor.Core.ClubTeam.PlayerRecord _player;
        private System.Action<JalriTor.Core.ClubTeam.PlayerRecord> _onClicked;
        /// <summary>
        /// Sprite built from the image file on the most recent bind, kept so the next bind can hand
        /// it to ReleaseSprite before loading another.
        /// </summary>
        private Sprite _loadedSprite;

        /// <summary>
        /// The button can come from the inspector or from this GameObject; with neither, the card
        /// still displays but never raises clicks.
        /// </summary>
        private void Awake() {
            if (button == null) {
                button = GetComponent<UnityEngine.UI.Button>();
            }

            if (button != null) {
                // Removing before adding keeps exactly one HandleClicked subscription even if this
                // listener was already registered.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        public void Bind(JalriTor.Core.ClubTeam.PlayerRecord player, string clubName, string teamName, System.Action<JalriTor.Core.ClubTeam.PlayerRecord> onClicked) {
            _player = player;
            _onClicked = onClicked;

            // A null player is allowed: every field falls back to empty text and the photo to the
            // fallback sprite.
            string displayName = player != null ? player.GetResolvedDisplayName() : string.Empty;

            if (nameText != null) {
                nameText.text = string.IsNullOrWhiteSpace(displayName) ? "Unnamed Player" : displayName;
            }

            if (subText != null) {
                // Both parts present gives e.g. "Hawks • U15"; only a team gives "U15"; only a
                // club gives "Hawks"; neither gives an empty line.
                if (!string.IsNullOrWhiteSpace(clubName) && !string.IsNullOrWhiteSpace(teamName)) {
                    subText.text = clubName + " • " + teamName;
                }
                else if (!string.IsNullOrWhiteSpace(teamName)) {
                    subText.text = teamName;
                }
                else {
                    subText.text = clubName ?? string.Empty;
                }
            }

            if (metaText != null) {
                string keeper = player != null && player.isKeeper ? "WK" : string.Empty;
                string hand = player != null ? Safe(player.battingHand) : string.Empty;
                string bowl = player != null ? Safe(player.bowlingStyle) : string.Empty;

                // Blank parts are dropped before joining, so a keeper with hand "Right" and no
                // style shows "WK • Right", not a dangling separator.
                string meta = string.Join(" • ", new[] { keeper, hand, bowl }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));

                metaText.text = meta;
                // The meta label is hidden entirely when no part survived, rather than left as an
                // empty line.
                metaText.gameObject.SetActive(!string.IsNullOrWhiteSpace(meta));
            }

            ApplyImage(player != null ? player.profileImageUrl : string.Empty);
        }

        private void ApplyImage(string imagePath) {
            if (profileImage == null) return;

            // The fallback is set before any check, so each early return below leaves the fallback
            // showing rather than the previous player's photo.
            profileImage.sprite = fallbackSprite;
            // The sprite from the previous bind goes to the shared release helper by reference
            // before a new file is read.
            Common.ManagedPlayerCardUI.ReleaseSprite(ref _loadedSprite);

            if (string.IsNullOrWhiteSpace(imagePath)) return;

            try {
                if (!System.IO.File.Exists(imagePath)) return;

                byte[] bytes = System.IO.File.ReadAllBytes(imagePath);
                if (bytes == null || bytes.Length == 0) return;

                // The 2×2 size is only a placeholder; LoadImage resizes the texture to the decoded
                // image's dimensions.
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes)) {
                    // A texture that failed to decode is destroyed here, since no sprite will ever
                    // reference it.
                    UnityEngine.Object.Destroy(texture);
                    return;
                }

                // The sprite covers the whole decoded texture with a centred pivot.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                _loadedSprite = sprite;
                profileImage.sprite = sprite;
            }
            catch {
                profileImage.sprite = fallbackSprite;
            }
        }

        private void HandleClicked() {
            _onClicked?.Invoke(_player);
        }

        /// <summary>
        /// Turns null or whitespace into empty and trims everything else, so " Left " displays as
        /// "Left".
        /// </summary>
        private static string Safe(string value) {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }

    /// <summary>
    /// Detail panel for one player; Show fills every label and the photo, then makes the panel
    /// visible, and Hide or the close button deactivates it.
    /// </summary>
    public class ManagedPlayerDetailsModal : UnityEngine.MonoBehaviour {
        [UnityEngine.SerializeField] private UnityEngine.GameObject root;
        [UnityEngine.SerializeField] private TMPro.TMP_Text playerNameText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text teamText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text clubText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text battingHandText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text bowlingHandText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text bowlingStyleText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text keeperText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text genderText;
        [UnityEngine.SerializeField] private TMPro.TMP_Text dobText;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image profileImage;
        [UnityEngine.SerializeField] private UnityEngine.Sprite fallbackSprite;
        [UnityEngine.SerializeField] private UnityEngine.UI.Button closeButton;

        private Sprite _loadedSprite;
        /// <summary>
        /// Set by Show before activation so the Awake that activation may trigger knows a Show is
        /// in progress.
        /// </summary>
        private bool _showRequested;

        private void Awake() {
            if (closeButton != null) {
                closeButton.onClick.RemoveListener(Hide);
                closeButton.onClick.AddListener(Hide);
            }

            // Hiding in Awake makes the panel start closed no matter how the scene saved it,
            // unless a Show activated it and so ran this Awake.
            if (!_showRequested) {
                Hide();
            }
        }

        public void Show(JalriTor.Core.ClubTeam.PlayerRecord player, string clubName, string teamName) {
            // Showing nothing is treated as closing the panel.
            if (player == null) {
                Hide();
                return;
            }

            // Labels given blank values display "-" via SetText, so every row keeps a visible
            // value.
            SetText(playerNameText, player.GetResolvedDisplayName());
            SetText(teamText, teamName);
            SetText(clubText, clubName);
            SetText(battingHandText, Safe(player.battingHand));
            SetText(bowlingHandText, Safe(player.bowlingHand));
            SetText(bowlingStyleText, Safe(player.bowlingStyle));
            SetText(keeperText, player.isKeeper ? "Yes" : "No");
            SetText(genderText, Safe(player.gender));
            SetText(dobText, Safe(player.dateOfBirth));
            ApplyImage(Safe(player.profileImageUrl));

            // This flag must be set before SetVisible(true): if the panel's object was inactive,
            // activating it runs Awake now, and Awake would otherwise hide it again at once.
            _showRequested = true;
            SetVisible(true);
        }

        public void Hide() {
            SetVisible(false);
        }

        /// <summary>
        /// With no root assigned, this component's own GameObject is toggled, which also
        /// deactivates this script.
        /// </summary>
        private void SetVisible(bool visible) {
            if (root != null) {
                root.SetActive(visible);
            }
            else {
                gameObject.SetActive(visible);
            }
        }

        private void SetText(TMP_Text label, string value) {
            if (label != null) {
                label.text = string.IsNullOrWhiteSpace(value) ? "-" : value;
            }
        }

        /// <summary>
        /// Same load sequence as the card: fallback first, release the old sprite, then read,
        /// decode and wrap the file, falling back on any failure.
        /// </summary>
        private void ApplyImage(string imagePath) {
            if (profileImage == null) return;

            profileImage.sprite = fallbackSprite;
            Common.ManagedPlayerCardUI.ReleaseSprite(ref _loadedSprite);

            if (string.IsNullOrWhiteSpace(imagePath)) return;

            try {
                if (!System.IO.File.Exists(imagePath)) return;

                byte[] bytes = System.IO.File.ReadAllBytes(imagePath);
                if (bytes == null || bytes.Length == 0) return;

                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!texture.LoadImage(bytes)) {
                    UnityEngine.Object.Destroy(texture);
                    return;
                }

                _loadedSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                profileImage.sprite = _loadedSprite;
            }
            catch {
                profileImage.sprite = fallbackSprite;
            }
        }

        private static string Safe(string value) {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }

    /// <summary>
    /// Editable roster row holding a first name, last name and profile photo path; it reports
    /// edits, photo-browse and delete requests to callbacks supplied by Bind.
    /// </summary>
    public class RosterPlayerRowUI : UnityEngine.MonoBehaviour {
        [UnityEngine.SerializeField] private TMPro.TMP_InputField firstNameInput;
        [UnityEngine.SerializeField] private TMPro.TMP_InputField lastNameInput;
        [UnityEngine.SerializeField] private UnityEngine.UI.Button addProfilePhotoButton;
        [UnityEngine.SerializeField] private UnityEngine.UI.Button deleteButton;
        [UnityEngine.SerializeField] private TMPro.TMP_Text profilePhotoLabel;
        [UnityEngine.SerializeField] private UnityEngine.UI.Image profilePhotoPreview;
        [UnityEngine.SerializeField] private UnityEngine.Sprite fallbackProfilePhotoSprite;

        /// <summary>
        /// Identifies this row to its owner; Bind turns null into empty.
        /// </summary>
        public string RowKey { get; private set; } = string.Empty;
        /// <summary>
        /// Empty when Bind received no id.
        /// </summary>
        public string ExistingPlayerId { get; private set; } = string.Empty;
        /// <summary>
        /// Read live from the input and trimmed on every access, so " Ana " returns "Ana".
        /// </summary>
        public string FirstName => firstNameInput != null ? (firstNameInput.text ?? string.Empty).Trim() : string.Empty;
        public string LastName => lastNameInput != null ? (lastNameInput.text ?? string.Empty).Trim() : string.Empty;
        public string ImagePath => _imagePath ?? string.Empty;

        private string _imagePath = string.Empty;
        /// <summary>
        /// True only while Bind is seeding inputs and wiring listeners, so handlers ignore anything
        /// raised in that window.
        /// </summary>
        private bool _suppressEvents;
        private Action<RosterPlayerRowUI> _onChanged;
        private Action<RosterPlayerRowUI> _onBrowsePhoto;
        private Action<RosterPlayerRowUI> _onDelete;
        private Sprite _previewSprite;

        /// <summary>
        /// Releases the preview sprite so it does not outlive the row.
        /// </summary>
        private void OnDestroy() {
            Common.ManagedPlayerCardUI.ReleaseSprite(ref _previewSprite);
        }

        public void Bind(string rowKey, string existingPlayerId, string firstName, string lastName, string imagePath, bool interactable,
            Action<RosterPlayerRowUI> onChanged, Action<RosterPlayerRowUI> onBrowsePhoto, Action<RosterPlayerRowUI> onDelete) {
            RowKey = rowKey ?? string.Empty;
            ExistingPlayerId = existingPlayerId ?? string.Empty;
            _onChanged = onChanged;
            _onBrowsePhoto = onBrowsePhoto;
            _onDelete = onDelete;

            // The finally block clears the flag even if wiring throws, so the row never stays
            // muted.
            _suppressEvents = true;
            try {
                if (firstNameInput != null) {
                    // Seeding without notify, and never calling NotifyChanged, means binding does
                    // not report an edit.
                    firstNameInput.SetTextWithoutNotify(firstName ?? string.Empty);
                    firstNameInput.interactable = interactable;
                    // Remove-then-add keeps a single handler when the same row object is bound
                    // again.
                    firstNameInput.onEndEdit.RemoveListener(HandleFieldEdited);
                    firstNameInput.onEndEdit.AddListener(HandleFieldEdited);
                }

                if (lastNameInput != null) {
                    lastNameInput.SetTextWithoutNotify(lastName ?? string.Empty);
                    lastNameInput.interactable = interactable;
                    lastNameInput.onEndEdit.RemoveListener(HandleFieldEdited);
                    lastNameInput.onEndEdit.AddListener(HandleFieldEdited);
                }

                // The path is stored before RefreshImageLabel, which reads _imagePath for both
                // label and preview.
                _imagePath = imagePath ?? string.Empty;
                RefreshImageLabel();

                if (addProfilePhotoButton != null) {
                    addProfilePhotoButton.interactable = interactable;
                    addProfilePhotoButton.onClick.RemoveListener(HandleBrowsePhotoClicked);
                    addProfilePhotoButton.onClick.AddListener(HandleBrowsePhotoClicked);
                }

                if (deleteButton != null) {
                    deleteButton.interactable = interactable;
                    deleteButton.onClick.RemoveListener(HandleDeleteClicked);
                    deleteButton.onClick.AddListener(HandleDeleteClicked);
                }
            }
            finally {
                _suppressEvents = false;
            }
        }

        /// <summary>
        /// Changes only interactability; text, photo and callbacks stay as bound.
        /// </summary>
        public void SetInteractable(bool interactable) {
            if (firstNameInput != null) firstNameInput.interactable = interactable;
            if (lastNameInput != null) lastNameInput.interactable = interactable;
            if (addProfilePhotoButton != null) addProfilePhotoButton.interactable = interactable;
            if (deleteButton != null) deleteButton.interactable = interactable;
        }

        /// <summary>
        /// isFocused covers an active caret; the EventSystem check also counts an input that is
        /// currently selected without reporting focus.
        /// </summary>
        public bool IsNameInputFocused() {
            bool inputFocused =
                (firstNameInput != null && firstNameInput.isFocused) ||
                (lastNameInput != null && lastNameInput.isFocused);

            if (inputFocused) return true;

            GameObject current = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject
                : null;

            return current != null && ((firstNameInput != null && current == firstNameInput.gameObject)
                                       || (lastNameInput != null && current == lastNameInput.gameObject));
        }

        /// <summary>
        /// Unlike Bind, this is treated as a user change and always raises the changed callback.
        /// </summary>
        public void SetImagePath(string imagePath) {
            _imagePath = imagePath ?? string.Empty;
            RefreshImageLabel();
            NotifyChanged();
        }

        /// <summary>
        /// The edited text is ignored; listeners read the trimmed values from FirstName and
        /// LastName instead.
        /// </summary>
        private void HandleFieldEdited(string _) {
            if (_suppressEvents) return;
            NotifyChanged();
        }

        private void HandleBrowsePhotoClicked() {
            if (_suppressEvents) return;
            _onBrowsePhoto?.Invoke(this);
        }

        private void HandleDeleteClicked() {
            if (_suppressEvents) return;
            _onDelete?.Invoke(this);
        }

        private void NotifyChanged() {
            _onChanged?.Invoke(this);
        }

        /// <summary>
        /// The label is optional, but the preview is refreshed either way.
        /// </summary>
        private void RefreshImageLabel() {
            if (profilePhotoLabel == null) {
                ApplyProfilePhotoPreview();
                return;
            }

            // Only the file name is shown, so "photos/keeper.png" displays as "keeper.png".
            profilePhotoLabel.text = string.IsNullOrWhiteSpace(_imagePath)
                ? "No profile photo"
                : Path.GetFileName(_imagePath);

            ApplyProfilePhotoPreview();
        }

        private void ApplyProfilePhotoPreview() {
            if (profilePhotoPreview == null) {
                return;
            }

            // The fallback goes in before the old sprite is released, so the Image never keeps a
            // reference to the released sprite.
            profilePhotoPreview.sprite = fallbackProfilePhotoSprite;
            Common.ManagedPlayerCardUI.ReleaseSprite(ref _previewSprite);

            // A missing or blank path stops at the fallback; this existence check sits outside the
            // try, unlike the card and modal versions.
            if (string.IsNullOrWhiteSpace(_imagePath) || !File.Exists(_imagePath)) {
                return;
            }

            try {
                byte[] fileBytes = File.ReadAllBytes(_imagePath);
                if (fileBytes == null || fileBytes.Length == 0) {
                    return;
                }

                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                bool loaded = texture.LoadImage(fileBytes);
                if (!loaded) {
                    // A texture that failed to decode is destroyed here, since no preview sprite
                    // will reference it.
                    UnityEngine.Object.Destroy(texture);
                    return;
                }

                Sprite sprite = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f)
                );

                _previewSprite = sprite;
                profilePhotoPreview.sprite = sprite;
            }
            catch {
                profilePhotoPreview.sprite = fallbackProfilePhotoSprite;
            }
        }
    }
}

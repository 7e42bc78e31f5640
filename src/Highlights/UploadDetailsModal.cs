/*
 * Drives a modal where the user edits a highlight's title, description and privacy before upload,
 * then hands the result to a callback supplied by the caller. Awake wires both buttons, fills the
 * privacy dropdown and hides the panel. Show loads a highlight's values and opens it.
 * ConfirmUpload checks the title, builds a HighlightUploadDraft and invokes the callback, and Hide
 * then clears the stored highlight and callback. The dropdown option texts are the privacy values
 * sent in the draft.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.Highlights
{
    public class UploadDetailsModal : MonoBehaviour
    {
        [Header("UI")]
        [SerializeField] private TMP_InputField titleInput;
        [SerializeField] private TMP_InputField descriptionInput;
        [SerializeField] private TMP_Dropdown privacyDropdown;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button confirmUploadButton;

        private HighlightRecord _currentHighlight;
        private Action<HighlightUploadDraft> _onConfirm;

        private void Awake()
        {
            if (cancelButton != null)
            {
                // Listeners assigned elsewhere, such as in the inspector, are cleared first so
                // this button only calls Hide.
                cancelButton.onClick.RemoveAllListeners();
                cancelButton.onClick.AddListener(Hide);
            }

            if (confirmUploadButton != null)
            {
                confirmUploadButton.onClick.RemoveAllListeners();
                confirmUploadButton.onClick.AddListener(ConfirmUpload);
            }

            PopulatePrivacyDropdown();
            // The modal starts hidden, and Show must be called to open it.
            gameObject.SetActive(false);
        }

        public void Show(HighlightRecord highlight, Action<HighlightUploadDraft> onConfirm)
        {
            _currentHighlight = highlight;
            _onConfirm = onConfirm;

            if (titleInput != null)
                titleInput.text = highlight?.title ?? "";

            if (descriptionInput != null)
                descriptionInput.text = highlight?.description ?? "";

            if (statusText != null)
                statusText.text = "";

            if (privacyDropdown != null)
            {
                // An empty privacy value defaults to "unlisted". Matching is case-insensitive, and
                // an unknown value falls back to index 1.
                int selected = FindPrivacyIndex(string.IsNullOrWhiteSpace(highlight?.youtubePrivacyStatus) ? "unlisted" : highlight.youtubePrivacyStatus);
                // Setting the value without notify keeps onValueChanged listeners from firing
                // while the form is being loaded.
                privacyDropdown.SetValueWithoutNotify(selected);
                privacyDropdown.RefreshShownValue();
            }

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            _currentHighlight = null;
            _onConfirm = null;
            gameObject.SetActive(false);
        }

        private void ConfirmUpload()
        {
            // This covers a click after Hide, or before any Show, when no highlight is held.
            if (_currentHighlight == null)
            {
                if (statusText != null)
                    statusText.text = "No highlight selected.";
                return;
            }

            // The text is trimmed, so a title made only of spaces fails the required check below.
            var title = titleInput != null ? titleInput.text.Trim() : "";
            var description = descriptionInput != null ? descriptionInput.text.Trim() : "";
            var privacy = GetSelectedPrivacy();

            if (string.IsNullOrWhiteSpace(title))
            {
                if (statusText != null)
                    statusText.text = "Title is required.";
                return;
            }

            var draft = new HighlightUploadDraft
            {
                title = title,
                description = description,
                privacyStatus = privacy
            };

            // The callback runs before Hide clears it, so each Show yields at most one
            // confirmation.
            _onConfirm?.Invoke(draft);
            Hide();
        }

        private void PopulatePrivacyDropdown()
        {
            if (privacyDropdown == null) return;
            privacyDropdown.ClearOptions();
            // Option order matters here: index 1 is "unlisted", the default used below and in
            // FindPrivacyIndex.
            privacyDropdown.AddOptions(new System.Collections.Generic.List<string> { "private", "unlisted", "public" });
            privacyDropdown.SetValueWithoutNotify(1);
            privacyDropdown.RefreshShownValue();
        }

        private string GetSelectedPrivacy()
        {
            if (privacyDropdown == null || privacyDropdown.options.Count == 0)
                return "unlisted";

            // Clamping keeps a stale or out-of-range value from indexing past the options list.
            int i = Mathf.Clamp(privacyDropdown.value, 0, privacyDropdown.options.Count - 1);
            return privacyDropdown.options[i].text;
        }

        private int FindPrivacyIndex(string value)
        {
            // Without a dropdown this returns 1, matching the "unlisted" slot.
            if (privacyDropdown == null) return 1;
            for (int i = 0; i < privacyDropdown.options.Count; i++)
            {
                if (string.Equals(privacyDropdown.options[i].text, value, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return 1;
        }
    }
}

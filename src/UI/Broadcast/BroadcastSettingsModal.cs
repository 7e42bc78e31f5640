/*
 * A settings dialog. Open fills the inputs from a settings object, or from a safe default, and
 * shows the dialog. Save reads the fields into a new object, clamps the numbers, applies the
 * YouTube preset when the URL looks like YouTube, hides the dialog and passes the result to the
 * callback given to Open. Cancel only hides it. The dropdown options are rebuilt on Awake and on
 * each Open, so the index mapping in BroadcastSettings holds.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Broadcast
{
    public class BroadcastSettingsModal : MonoBehaviour
    {
        [Header("UI")]
        public TMP_InputField rtmpUrlInput;
        public TMP_InputField widthInput;
        public TMP_InputField heightInput;
        public TMP_InputField fpsInput;
        public TMP_InputField bitrateInput;
        public TMP_Dropdown youtubePrivacyStatusDropdown;
        public Toggle vFlipToggle;
        public Button btnCancel, btnSave;

        /// <summary>
        /// Holds the callback from the most recent Open; it is replaced on each call.
        /// </summary>
        private Action<BroadcastSettings> _onSave;

        // Expose the settings we were opened with
        private BroadcastSettings settings;

        public BroadcastSettings CurrentSettings => settings;

        void Awake()
        {
            if (btnCancel) btnCancel.onClick.AddListener(() => Show(false));
            if (btnSave) btnSave.onClick.AddListener(Save);
            ConfigureYouTubePrivacyDropdown();
        }

        /// <summary>
        /// Passes on the settings from Open or the last Save, without reading the input fields.
        /// </summary>
        public void SaveCurrentSettings()
        {
            _onSave?.Invoke(settings);
        }

        public void Show(bool show)
        {
            gameObject.SetActive(show);
        }

        public void Open(BroadcastSettings current, Action<BroadcastSettings> onSave)
        {
            _onSave = onSave;
            // A null current is replaced by a fresh default, so CurrentSettings is non-null after
            // Open.
            settings = current ?? BroadcastSettings.CreateSafeLiveDefault();

            if (rtmpUrlInput) rtmpUrlInput.text = settings.rtmpUrl ?? "";
            if (widthInput) widthInput.text = settings.width.ToString();
            if (heightInput) heightInput.text = settings.height.ToString();
            if (fpsInput) fpsInput.text = settings.fps.ToString();
            if (bitrateInput) bitrateInput.text = settings.bitrateKbps.ToString();
            ApplyYouTubePrivacyDropdown(settings.youtubePrivacyStatus);
            if (vFlipToggle) vFlipToggle.isOn = settings.vFlip;

            Show(true);
        }

        void Save()
        {
            // Only the fields listed here are filled from the inputs; the rest keep
            // BroadcastSettings' initial values. Bad input falls back and is then clamped; for
            // example, width "abc" gives 1280 and "4000" gives 1920.
            var s = new BroadcastSettings
            {
                rtmpUrl = rtmpUrlInput ? rtmpUrlInput.text.Trim() : "",
                width = ParseInt(widthInput, 1280, 320, 1920),
                height = ParseInt(heightInput, 720, 240, 1080),
                fps = ParseInt(fpsInput, 30, 10, 60),
                bitrateKbps = ParseInt(bitrateInput, 3500, 2500, 8000),
                youtubePrivacyStatus = GetSelectedYouTubePrivacyStatus(settings != null ? settings.youtubePrivacyStatus : null),
                vFlip = vFlipToggle ? vFlipToggle.isOn : false
            };

            if (LooksLikeYouTubeRtmp(s.rtmpUrl))
                s.ApplySafeYouTubePreset();

            settings = s;
            Show(false);
            _onSave?.Invoke(s);
        }

        void ConfigureYouTubePrivacyDropdown()
        {
            if (youtubePrivacyStatusDropdown == null)
                return;

            youtubePrivacyStatusDropdown.ClearOptions();
            youtubePrivacyStatusDropdown.AddOptions(new System.Collections.Generic.List<string>
            {
                "Unlisted",
                "Listed",
                "Private"
            });
            youtubePrivacyStatusDropdown.RefreshShownValue();
        }

        void ApplyYouTubePrivacyDropdown(string privacyStatus)
        {
            if (youtubePrivacyStatusDropdown == null)
                return;

            // Options are rebuilt before the index is set, and SetValueWithoutNotify avoids
            // raising onValueChanged.
            ConfigureYouTubePrivacyDropdown();
            youtubePrivacyStatusDropdown.SetValueWithoutNotify(
                BroadcastSettings.YouTubePrivacyStatusToDropdownIndex(privacyStatus));
            youtubePrivacyStatusDropdown.RefreshShownValue();
        }

        string GetSelectedYouTubePrivacyStatus(string fallback)
        {
            // Without a dropdown, the privacy from the opened settings is kept, normalized.
            if (youtubePrivacyStatusDropdown != null)
                return BroadcastSettings.YouTubePrivacyStatusFromDropdownIndex(youtubePrivacyStatusDropdown.value);

            return BroadcastSettings.NormalizeYouTubePrivacyStatus(fallback);
        }

        static int ParseInt(TMP_InputField f, int fallback, int min, int max)
        {
            if (f == null) return fallback;
            // Null or unparsable text uses the fallback, and the result is then clamped to min
            // through max.
            if (!int.TryParse((f.text ?? "").Trim(), out var v)) v = fallback;
            return Mathf.Clamp(v, min, max);
        }

        static bool LooksLikeYouTubeRtmp(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            var u = url.ToLowerInvariant();

            // A case-insensitive substring match anywhere in the URL; "youtube.com" already covers
            // both rtmp host checks.
            return u.Contains("youtube.com")
                || u.Contains("youtu.be")
                || u.Contains("rtmp.youtube.com")
                || u.Contains("a.rtmp.youtube.com");
        }
    }
}

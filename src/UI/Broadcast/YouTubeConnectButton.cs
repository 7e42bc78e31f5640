/*
 * Button handler that creates a YouTube live broadcast and stream, then stores what comes back. A
 * click checks the references and reads width, height and fps from the modal with clamping. It
 * then normalizes the privacy status, builds the title and awaits the API's create-and-bind call.
 * The returned RTMPS URL goes into the modal's URL field, the IDs and URLs are merged into the
 * settings stored in PlayerPrefs, and the same data is handed to the API. One
 * CancellationTokenSource is replaced per click and cancelled on destroy, and the button stays
 * disabled until the attempt ends.
 */
using System;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JalriTor.Core.YouTube;

namespace JalriTor.UI.Broadcast
{
    public class YouTubeConnectButton : MonoBehaviour
    {
        [Header("Refs")]
        public YouTubeApi youtubeApi;
        public BroadcastSettingsModal modal;

        public Button btn;
        public TMP_Text status;

        [Header("Defaults")]
        public string title = "PriveNor Live";
        [TextArea] public string description = "Live stream from PriveNor Cricket Manager";
        /// <summary>
        /// Used only when the modal has no current settings.
        /// </summary>
        public string privacyStatus = "unlisted";

        /// <summary>
        /// Belongs to the latest request, and a new click cancels and replaces it.
        /// </summary>
        private CancellationTokenSource _cts;

        private void Awake()
        {
            // Auto-resolve if not wired (prevents null ref)
            if (youtubeApi == null)
            {
                youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            }

            if (btn)
                btn.onClick.AddListener(Connect);
        }

        private async void Connect()
        {
            // Safety: resolve again if still null
            if (youtubeApi == null)
            {
                youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            }

            // Returns before the button is disabled, so a failed check leaves it clickable.
            if (youtubeApi == null || modal == null || modal.rtmpUrlInput == null)
            {
                Debug.LogWarning("YouTubeConnectButton: Missing refs (youtubeApi/modal/rtmpUrlInput).");
                return;
            }

            btn.interactable = false;
            if (status) status.text = "Opening browser for YouTube sign-in…";

            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            try
            {
                int width = 1280;
                int height = 720;
                int fps = 30;

                // TryParse writes 0 on bad text, so invalid input reaches the defaults below as 0.
                if (modal.widthInput != null) int.TryParse(modal.widthInput.text, out width);
                if (modal.heightInput != null) int.TryParse(modal.heightInput.text, out height);
                if (modal.fpsInput != null) int.TryParse(modal.fpsInput.text, out fps);

                // Non-positive values fall back to the defaults before clamping. "abc" becomes 0
                // and then 1280, "1920" is clamped to 1280, and "200" is raised to 320. For fps,
                // "60" becomes 30.
                width = Mathf.Clamp(width <= 0 ? 1280 : width, 320, 1280);
                height = Mathf.Clamp(height <= 0 ? 720 : height, 240, 720);
                fps = Mathf.Clamp(fps <= 0 ? 30 : fps, 10, 30);

                string normalizedPrivacyStatus = BroadcastSettings.NormalizeYouTubePrivacyStatus(
                    modal.CurrentSettings != null ? modal.CurrentSettings.youtubePrivacyStatus : privacyStatus);
                string effectiveTitle = BroadcastTitleFormatter.BuildYouTubeTitleForActiveMatch();

                // 1) Create YouTube broadcast+stream and bind
                YouTubeApi.YouTubeBroadcastInfo info =
                    await youtubeApi.CreateAndBindGoLiveNowWithUrlsAsync(effectiveTitle, description, normalizedPrivacyStatus, width, height, fps, _cts.Token);

                // 2) Fill existing URL field
                modal.rtmpUrlInput.text = info.rtmpsUrl;

                // 3) Save settings (including YT IDs) BEFORE streaming
                string json = PlayerPrefs.GetString("JalriTor.BroadcastSettings", "");
                // With no stored JSON a safe default is used. Otherwise the parsed settings are
                // normalized before the fields below are overwritten.
                BroadcastSettings settings =
                    string.IsNullOrWhiteSpace(json)
                        ? BroadcastSettings.CreateSafeLiveDefault()
                        : BroadcastSettingsStore.Normalize(JsonUtility.FromJson<BroadcastSettings>(json));

                // Only the RTMP and YouTube fields are replaced, and all other stored settings are
                // kept.
                settings.rtmpUrl = info.rtmpsUrl;
                settings.youtubeBroadcastId = info.broadcastId;
                settings.youtubeStreamId = info.streamId;
                settings.youtubeWatchUrl = info.watchUrl;
                settings.youtubeShortUrl = info.shortUrl;
                settings.youtubePrivacyStatus = normalizedPrivacyStatus;

                BroadcastSettingsStore.Save(settings);

                Debug.Log($"[YouTubeConnectButton] Saved IDs: bid={settings.youtubeBroadcastId} sid={settings.youtubeStreamId}");

                // 4) Save new YouTube stream info into YouTubeApi state
                if (youtubeApi != null)
                {
                    // Built from the just-saved settings, so the API holds the same values that
                    // were persisted.
                    youtubeApi.SaveBroadcastInfo(new YouTubeApi.YouTubeBroadcastInfo
                    {
                        rtmpsUrl = settings.rtmpUrl,
                        broadcastId = settings.youtubeBroadcastId,
                        streamId = settings.youtubeStreamId,
                        watchUrl = settings.youtubeWatchUrl,
                        shortUrl = settings.youtubeShortUrl
                    });
                }

                if (status) status.text = "YouTube stream created ✅ Now press Start Broadcast — YouTube will auto-go LIVE.";
            }
            catch (OperationCanceledException)
            {
                if (status) status.text = "Cancelled.";
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                if (status) status.text = "Failed. Check Console for details.";
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the button is always
                // re-enabled.
                if (btn) btn.interactable = true;
            }
        }

        private void OnDestroy()
        {
            // Cancels any creation call still in flight when the component is destroyed.
            _cts?.Cancel();
            _cts?.Dispose();
        }
    }
}

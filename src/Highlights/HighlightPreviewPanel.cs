/*
 * Binds one highlight record to a detail view with text, thumbnail, playback and publish controls,
 * and keeps that view in step as the record changes. Bind fills the labels, starts the thumbnail
 * load and wires every button, and Clear undoes all of it. Button handlers call back to the owner
 * for favourite and delete. Upload and feature-request presses go through a
 * HighlightsLibraryService re-read and HighlightPublishCoordinator, and their callbacks re-read
 * the record, swap it into _current when it is still the one shown, then redraw. The YouTube
 * upload runs as a coroutine that polls an async task frame by frame, so every result lands back
 * on the main thread.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using JalriTor.Core.YouTube;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Preview panel for one highlight record. It shows the record's text and thumbnail, plays it
    /// locally or through the web view, and forwards favourite and delete to the owner's callbacks.
    /// It also drives the YouTube upload and the PriveNor feature request. Every publish step
    /// re-reads the record from the library and stores it back in _current before refreshing the
    /// UI.
    /// </summary>
    public class HighlightPreviewPanel : MonoBehaviour
    {
        [Header("Display")]
        [SerializeField] private Image thumbnailImage;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text metaText;
        [SerializeField] private TMP_Text descriptionText;
        /// <summary>
        /// Shown whenever there is no loaded thumbnail: after Clear, while a remote image is still
        /// downloading, and when the record has no usable path or the file cannot be decoded.
        /// </summary>
        [SerializeField] private Sprite placeholderThumbnail;

        [Header("Playback")]
        [SerializeField] private Button playButton;
        /// <summary>
        /// Used for records without a local clip on disk. PlayCurrent also stops it before local
        /// playback so the two players never run at once.
        /// </summary>
        [SerializeField] private WebViewHighlightPlayerController webViewPlayerController;
        /// <summary>
        /// When assigned, this player is preferred over the web view for clips whose file exists.
        /// If there is no web view, it is the only route.
        /// </summary>
        [SerializeField] private HighlightVideoPlayerController localVideoPlayerController;

        [Header("Highlight Actions")]
        [SerializeField] private Button favoriteButton;
        [SerializeField] private TMP_Text favoriteButtonText;
        [SerializeField] private Button deleteButton;

        [Header("Publish Actions")]
        [SerializeField] private Button uploadToMyYouTubeButton;
        [SerializeField] private TMP_Text uploadToMyYouTubeButtonText;
        [SerializeField] private TMP_Text uploadStatusText;
        [SerializeField] private Button requestPriveNorFeatureButton;
        [SerializeField] private TMP_Text requestPriveNorFeatureButtonText;
        [SerializeField] private TMP_Text featureStatusText;

        [Header("Publishing")]
        [SerializeField] private HighlightPublishCoordinator publishCoordinator;
        [SerializeField] private UploadDetailsModal uploadDetailsModal;
        [SerializeField] private YouTubeApi youTubeApi;

        [Header("Temporary Debug Identity")]
        [SerializeField] private string uploadedByUserId = "user_123";
        [SerializeField] private string uploadedByDisplayName = "Test User";
        [SerializeField] private string clubId = "club_001";
        [SerializeField] private string clubName = "Sample Club";

        /// <summary>
        /// The record the panel shows. Async callbacks replace it only when its id still matches
        /// the record they worked on, so a later Bind to another record is not overwritten.
        /// </summary>
        private HighlightRecord _current;
        /// <summary>
        /// Owns both the sprite and its texture. CleanupLoadedSprite destroys the pair before a new
        /// thumbnail is made, on Bind and on Clear.
        /// </summary>
        private Sprite _loadedSprite;
        /// <summary>
        /// Kept so a newer Bind or a Clear can stop a download still in flight. Otherwise an old
        /// download could finish later and replace the thumbnail of the newly shown record.
        /// </summary>
        private Coroutine _thumbnailCoroutine;

        /// <summary>
        /// Set by Bind and nulled by Clear. The handlers pass _current to these callbacks and leave
        /// it to the owner to save the change and rebind.
        /// </summary>
        private Action<HighlightRecord> _onFavoriteClicked;
        private Action<HighlightRecord> _onDeleteClicked;
        /// <summary>
        /// Invoked after any publish step rewrites the stored record, so the owner can refresh its
        /// list.
        /// </summary>
        private Action _onRecordChanged;

        public void Bind(
            HighlightRecord record,
            Action<HighlightRecord> onFavoriteClicked,
            Action<HighlightRecord> onDeleteClicked,
            Action onRecordChanged)
        {
            // Callers must pass a non-null record: the title line below reads record fields
            // without a null check.
            _current = record;
            _onFavoriteClicked = onFavoriteClicked;
            _onDeleteClicked = onDeleteClicked;
            _onRecordChanged = onRecordChanged;

            if (titleText != null)
            {
                titleText.text = string.IsNullOrWhiteSpace(record.title)
                    ? "Untitled Highlight"
                    : record.title;
            }

            if (metaText != null)
            {
                // The clip range uses FormatTime, so a start of 75 and an end of 3725 seconds show
                // as "01:15 - 01:02:05".
                metaText.text =
                    $"Sport: {record.sportType}\n" +
                    $"Event: {record.eventType}\n" +
                    $"Match: {record.matchTitle}\n" +
                    $"Competition: {record.competitionName}\n" +
                    $"Teams: {record.teamA} vs {record.teamB}\n" +
                    $"Created: {record.createdUtc}\n" +
                    $"Range: {FormatTime(record.clipStartSeconds)} - {FormatTime(record.clipEndSeconds)}";
            }

            if (descriptionText != null)
            {
                descriptionText.text = record.description ?? "";
            }

            // Wiring order matters: RefreshPublishUI runs last and overrides the interactable
            // flags set by WireUpload and WireFeature. Its rule also blocks the feature request
            // while an upload is in progress.
            LoadThumbnail(record);
            WirePlayback(record);
            WireFavorite(record);
            WireDelete(record);
            WireUpload(record);
            WireFeature(record);
            RefreshFavoriteButtonLabel();
            RefreshPublishUI();
        }

        public void Clear()
        {
            // With _current null, every button handler returns early. Listeners left on the
            // buttons therefore do nothing even if a disabled button were pressed.
            _current = null;
            _onFavoriteClicked = null;
            _onDeleteClicked = null;
            _onRecordChanged = null;

            if (titleText != null)
            {
                titleText.text = "No Highlight Selected";
            }

            if (metaText != null)
            {
                metaText.text = "";
            }

            if (descriptionText != null)
            {
                descriptionText.text = "";
            }

            if (thumbnailImage != null)
            {
                thumbnailImage.sprite = placeholderThumbnail;
            }

            if (playButton != null)
            {
                playButton.interactable = false;
            }

            if (webViewPlayerController != null)
            {
                webViewPlayerController.Stop();
            }

            if (localVideoPlayerController != null)
            {
                localVideoPlayerController.StopAndHide();
            }

            if (favoriteButton != null)
            {
                favoriteButton.interactable = false;
            }

            if (deleteButton != null)
            {
                deleteButton.interactable = false;
            }

            if (uploadToMyYouTubeButton != null)
            {
                uploadToMyYouTubeButton.interactable = false;
            }

            if (requestPriveNorFeatureButton != null)
            {
                requestPriveNorFeatureButton.interactable = false;
            }

            if (favoriteButtonText != null)
            {
                favoriteButtonText.text = "Favorite";
            }

            if (uploadToMyYouTubeButtonText != null)
            {
                uploadToMyYouTubeButtonText.text = "Upload to My YouTube";
            }

            if (requestPriveNorFeatureButtonText != null)
            {
                requestPriveNorFeatureButtonText.text = "Request PriveNor Feature";
            }

            if (uploadStatusText != null)
            {
                uploadStatusText.text = "Upload Status: -";
            }

            if (featureStatusText != null)
            {
                featureStatusText.text = "Feature Status: -";
            }

            // Stopping the download before freeing the sprite keeps a late download from assigning
            // a new sprite to the placeholder view.
            if (_thumbnailCoroutine != null)
            {
                StopCoroutine(_thumbnailCoroutine);
                _thumbnailCoroutine = null;
            }

            CleanupLoadedSprite();
        }

        /// <summary>
        /// Public entry for the owner, for example to autoplay after selection. It follows the same
        /// routing as the play button.
        /// </summary>
        public void PlaySelected()
        {
            PlayCurrent();
        }

        private void WirePlayback(HighlightRecord record)
        {
            if (playButton == null)
            {
                return;
            }

            // Removing listeners first keeps repeated Bind calls from stacking handlers. This
            // matters because each press would otherwise run once per earlier Bind.
            playButton.onClick.RemoveAllListeners();
            playButton.onClick.AddListener(PlayCurrent);
            // The button only tells whether some source exists. PlayCurrent decides at press time
            // which player gets it.
            playButton.interactable = HasPlayableSource(record);
        }

        private void WireFavorite(HighlightRecord record)
        {
            if (favoriteButton == null)
            {
                return;
            }

            favoriteButton.onClick.RemoveAllListeners();
            favoriteButton.onClick.AddListener(OnFavoritePressed);
            favoriteButton.interactable = true;
        }

        private void WireDelete(HighlightRecord record)
        {
            if (deleteButton == null)
            {
                return;
            }

            deleteButton.onClick.RemoveAllListeners();
            deleteButton.onClick.AddListener(OnDeletePressed);
            deleteButton.interactable = true;
        }

        private void WireUpload(HighlightRecord record)
        {
            if (uploadToMyYouTubeButton == null)
            {
                return;
            }

            uploadToMyYouTubeButton.onClick.RemoveAllListeners();
            uploadToMyYouTubeButton.onClick.AddListener(OnUploadPressed);

            // Only the presence of a path is checked here. A missing file is reported later by
            // UploadToYouTubeRoutine as an upload failure.
            bool hasClip = !string.IsNullOrWhiteSpace(record.videoFilePath);
            // Compared case-insensitively, so a stored "uploading" also counts as a running
            // upload.
            bool isUploading = string.Equals(record.uploadStatus, "Uploading", StringComparison.OrdinalIgnoreCase);

            uploadToMyYouTubeButton.interactable = hasClip && !isUploading;
        }

        private void WireFeature(HighlightRecord record)
        {
            if (requestPriveNorFeatureButton == null)
            {
                return;
            }

            requestPriveNorFeatureButton.onClick.RemoveAllListeners();
            requestPriveNorFeatureButton.onClick.AddListener(OnRequestFeaturePressed);

            // A feature request needs the server registry id. That id is only present on records
            // that registration stored after a successful upload.
            bool canRequestFeature =
                !string.IsNullOrWhiteSpace(record.serverRegistryId) &&
                !record.featureRequestedOnPriveNor;

            requestPriveNorFeatureButton.interactable = canRequestFeature;
        }

        private void PlayCurrent()
        {
            Debug.Log("[HighlightPreviewPanel] PlayCurrent called");

            if (_current == null)
            {
                Debug.LogWarning("[HighlightPreviewPanel] Current highlight is null.");
                return;
            }

            // When a local player is assigned, it takes precedence for a clip on disk. A record
            // without one goes to the web view, or aborts playback when there is none.
            if (localVideoPlayerController != null && (webViewPlayerController == null || File.Exists(_current.videoFilePath)))
            {
                // Reached without the file on disk only when there is no web view controller. In
                // that case playback is logged and abandoned.
                if (string.IsNullOrWhiteSpace(_current.videoFilePath) || !File.Exists(_current.videoFilePath))
                {
                    Debug.LogWarning("[HighlightPreviewPanel] Local highlight clip is not available for autoplay: " + (_current.videoFilePath ?? "<null>"));
                    return;
                }

                if (webViewPlayerController != null)
                {
                    // Passing false is the one call-site difference from Clear's Stop(). Its
                    // meaning lies in the web view controller.
                    webViewPlayerController.Stop(false);
                }

                Debug.Log("[HighlightPreviewPanel] Playing local highlight file: " + _current.videoFilePath);
                localVideoPlayerController.LoadAndPlay(_current.videoFilePath);
                return;
            }

            if (webViewPlayerController == null)
            {
                Debug.LogWarning("[HighlightPreviewPanel] No highlight playback controller is assigned.");
                return;
            }

            Debug.Log("[HighlightPreviewPanel] sourceVideoId=" + _current.sourceVideoId +
                      ", sourceVideoUrl=" + _current.sourceVideoUrl +
                      ", start=" + _current.clipStartSeconds +
                      ", end=" + _current.clipEndSeconds);

            // The web view controller receives the whole record and picks from its source id, url
            // and clip range logged just above.
            webViewPlayerController.PlayHighlight(_current);
        }

        private void OnFavoritePressed()
        {
            if (_current == null)
            {
                return;
            }

            _onFavoriteClicked?.Invoke(_current);
        }

        private void OnDeletePressed()
        {
            if (_current == null)
            {
                return;
            }

            _onDeleteClicked?.Invoke(_current);
        }

        private void OnUploadPressed()
        {
            if (_current == null)
            {
                return;
            }

            if (uploadDetailsModal != null)
            {
                // The modal calls OnUploadConfirmedFromModal with the edited draft. Cancelling it,
                // if the modal allows that, starts nothing here.
                uploadDetailsModal.Show(_current, OnUploadConfirmedFromModal);
                return;
            }

            // Without a modal, the upload uses the record's own title and description and the
            // "unlisted" privacy status.
            OnUploadConfirmedFromModal(new HighlightUploadDraft
            {
                title = _current.title,
                description = _current.description,
                privacyStatus = "unlisted"
            });
        }

        private void OnUploadConfirmedFromModal(HighlightUploadDraft draft)
        {
            // A null coordinator makes the whole upload a no-op, even though the upload itself
            // only needs YouTubeApi. The coordinator is required for the registration step
            // afterwards.
            if (_current == null || publishCoordinator == null)
            {
                return;
            }

            HighlightsLibraryService library = new HighlightsLibraryService();
            // The draft is applied to the stored copy, not to _current. Fields saved since this
            // panel bound its record are then kept when the record is written back.
            HighlightRecord freshRecord = library.GetById(_current.id, true);

            if (freshRecord == null)
            {
                return;
            }

            freshRecord.title = draft.title;
            freshRecord.description = draft.description;
            freshRecord.youtubePrivacyStatus = draft.privacyStatus;
            // Setting "Uploading" and saving it before the routine starts disables the upload
            // button through RefreshPublishUI. It also blocks the feature request until a result
            // or failure is stored.
            freshRecord.uploadStatus = "Uploading";
            // Clearing the old error also matters to the register callback. That callback only
            // writes its own failure message when uploadError is empty.
            freshRecord.uploadError = "";

            library.AddOrUpdate(freshRecord, true);

            _current = freshRecord;
            RefreshVisibleTextFromCurrent();
            RefreshPublishUI();
            _onRecordChanged?.Invoke();

            // An earlier upload routine keeps running, so its record is still uploaded and
            // registered.
            StartCoroutine(UploadToYouTubeRoutine(freshRecord));
        }

        private void OnRequestFeaturePressed()
        {
            if (_current == null || publishCoordinator == null)
            {
                return;
            }

            // Captured before the async call. The callback must not trust _current, which another
            // Bind may have replaced by then.
            string requestedId = _current.id;

            publishCoordinator.BeginRequestFeature(
                _current,
                uploadedByUserId,
                uploadedByDisplayName,
                (ok, msg) =>
                {
                    HighlightsLibraryService library = new HighlightsLibraryService();
                    HighlightRecord fresh = library.GetById(requestedId, true);
                    // If the user has moved to another record, the shown one is left alone. Only
                    // the redraw and the owner notification still happen.
                    if (fresh != null && _current != null && _current.id == requestedId)
                    {
                        _current = fresh;
                    }

                    RefreshVisibleTextFromCurrent();
                    RefreshPublishUI();
                    _onRecordChanged?.Invoke();

                    Debug.Log($"[HighlightPreviewPanel] Feature request result => ok={ok}, msg={msg}");
                });
        }

        public void RefreshFavoriteButtonLabel()
        {
            if (favoriteButtonText == null)
            {
                return;
            }

            if (_current == null)
            {
                favoriteButtonText.text = "Favorite";
                return;
            }

            // Reads the isFavorite flag of _current, so the owner must rebind or update _current
            // after toggling for the label to change.
            favoriteButtonText.text = _current.isFavorite ? "Unfavorite" : "Favorite";
        }

        public void RefreshPublishUI()
        {
            if (_current == null)
            {
                if (uploadStatusText != null)
                {
                    uploadStatusText.text = "Upload Status: -";
                }

                if (featureStatusText != null)
                {
                    featureStatusText.text = "Feature Status: -";
                }

                if (uploadToMyYouTubeButtonText != null)
                {
                    uploadToMyYouTubeButtonText.text = "Upload to My YouTube";
                }

                if (requestPriveNorFeatureButtonText != null)
                {
                    requestPriveNorFeatureButtonText.text = "Request PriveNor Feature";
                }

                return;
            }

            // Empty or blank statuses show as "None". For example, a fresh record reads "Upload
            // Status: None" and "Feature Status: None".
            string uploadStatus = string.IsNullOrWhiteSpace(_current.uploadStatus) ? "None" : _current.uploadStatus;
            string featureStatus = string.IsNullOrWhiteSpace(_current.featureRequestStatus) ? "None" : _current.featureRequestStatus;

            if (uploadStatusText != null)
            {
                // The error is appended in brackets, e.g. "Upload Status: Failed (YouTube API is
                // not available.)".
                string uploadErrorSuffix = string.IsNullOrWhiteSpace(_current.uploadError) ? "" : " (" + _current.uploadError + ")";
                uploadStatusText.text = "Upload Status: " + uploadStatus + uploadErrorSuffix;
            }

            if (featureStatusText != null)
            {
                featureStatusText.text = "Feature Status: " + featureStatus;
            }

            if (uploadToMyYouTubeButtonText != null)
            {
                // The button stays usable after a successful upload and only changes its label.
                // Pressing it again runs a new upload.
                uploadToMyYouTubeButtonText.text = _current.uploadedToYouTube
                    ? "Re-upload to My YouTube"
                    : "Upload to My YouTube";
            }

            if (requestPriveNorFeatureButtonText != null)
            {
                requestPriveNorFeatureButtonText.text = _current.featureRequestedOnPriveNor
                    ? "Feature Requested"
                    : "Request PriveNor Feature";
            }

            bool isUploading = string.Equals(_current.uploadStatus, "Uploading", StringComparison.OrdinalIgnoreCase);
            bool hasLocalFile = !string.IsNullOrWhiteSpace(_current.videoFilePath);

            if (uploadToMyYouTubeButton != null)
            {
                uploadToMyYouTubeButton.interactable = hasLocalFile && !isUploading;
            }

            if (requestPriveNorFeatureButton != null)
            {
                // Stricter than WireFeature: an upload in progress also blocks the request. A
                // registry id from an earlier upload would otherwise allow a request mid-upload.
                requestPriveNorFeatureButton.interactable =
                    !isUploading &&
                    !string.IsNullOrWhiteSpace(_current.serverRegistryId) &&
                    !_current.featureRequestedOnPriveNor;
            }
        }

        /// <summary>
        /// Redraws title, description, meta and favourite label from _current without touching the
        /// thumbnail, playback or button wiring. A refreshed record keeps the thumbnail loaded at
        /// Bind time.
        /// </summary>
        private void RefreshVisibleTextFromCurrent()
        {
            if (_current == null)
            {
                return;
            }

            if (titleText != null)
            {
                titleText.text = string.IsNullOrWhiteSpace(_current.title)
                    ? "Untitled Highlight"
                    : _current.title;
            }

            if (descriptionText != null)
            {
                descriptionText.text = _current.description ?? "";
            }

            if (metaText != null)
            {
                metaText.text =
                    $"Sport: {_current.sportType}\n" +
                    $"Event: {_current.eventType}\n" +
                    $"Match: {_current.matchTitle}\n" +
                    $"Competition: {_current.competitionName}\n" +
                    $"Teams: {_current.teamA} vs {_current.teamB}\n" +
                    $"Created: {_current.createdUtc}\n" +
                    $"Range: {FormatTime(_current.clipStartSeconds)} - {FormatTime(_current.clipEndSeconds)}";
            }

            RefreshFavoriteButtonLabel();
        }

        private static bool HasPlayableSource(HighlightRecord record)
        {
            if (record == null)
            {
                return false;
            }

            // A recorded local path takes priority: when set, only the file on disk or a remote
            // clip url can enable playback. The source video id and url are then not considered.
            bool hasLocalFile = !string.IsNullOrWhiteSpace(record.videoFilePath);
            bool hasLocalFileOnDisk = !string.IsNullOrWhiteSpace(record.videoFilePath) && File.Exists(record.videoFilePath);
            bool hasRemoteClipUrl = !string.IsNullOrWhiteSpace(record.remoteClipUrl);

            if (hasLocalFile)
            {
                // Example: a path is stored but the file was removed, and there is no remote clip
                // url. The result is false even when a source video id exists.
                return hasLocalFileOnDisk || hasRemoteClipUrl;
            }

            // Reached only with no local path, so hasLocalFileOnDisk is always false here. Any
            // remote clip url or source video id or url then makes the record playable.
            return hasLocalFileOnDisk
                || hasRemoteClipUrl
                || !string.IsNullOrWhiteSpace(record.sourceVideoId)
                || !string.IsNullOrWhiteSpace(record.sourceVideoUrl);
        }

        private static string FormatTime(double seconds)
        {
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            // The hours field appears only from one hour up: 59 seconds gives "00:59" and 3725
            // gives "01:02:05".
            return ts.TotalHours >= 1
                ? ts.ToString(@"hh\:mm\:ss")
                : ts.ToString(@"mm\:ss");
        }

        private void LoadThumbnail(HighlightRecord record)
        {
            if (thumbnailImage == null)
            {
                return;
            }

            if (_thumbnailCoroutine != null)
            {
                StopCoroutine(_thumbnailCoroutine);
                _thumbnailCoroutine = null;
            }

            CleanupLoadedSprite();
            // The placeholder is shown immediately, so the previous record's image never lingers
            // while the new one loads or when none is found.
            thumbnailImage.sprite = placeholderThumbnail;

            if (record == null)
            {
                return;
            }

            // A local thumbnail path wins over the remote url. Whichever is chosen is then
            // classified by its scheme, so a thumbnailFilePath holding an http url is also
            // downloaded.
            string path = !string.IsNullOrWhiteSpace(record.thumbnailFilePath)
                ? record.thumbnailFilePath
                : record.remoteThumbnailUrl;

            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                _thumbnailCoroutine = StartCoroutine(LoadRemoteImage(path));
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            byte[] bytes = File.ReadAllBytes(path);
            // The 2x2 size is only initial. LoadImage resizes the texture to the decoded image.
            Texture2D texture = new Texture2D(2, 2);

            bool loaded = texture.LoadImage(bytes);
            if (!loaded)
            {
                // The texture is created before decoding, so a failed decode must destroy it here.
                // Otherwise it is never freed, since only textures behind _loadedSprite are
                // cleaned up.
                Destroy(texture);
                return;
            }

            // The sprite covers the whole texture with a centred pivot. The texture is then owned
            // through _loadedSprite and freed with it.
            _loadedSprite = Sprite.Create(
                texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f));

            thumbnailImage.sprite = _loadedSprite;
        }

        private IEnumerator LoadRemoteImage(string url)
        {
            using (UnityWebRequest req = UnityWebRequestTexture.GetTexture(url))
            {
                yield return req.SendWebRequest();

                // A failed download leaves the placeholder set by LoadThumbnail in place and only
                // logs the url and error.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("[HighlightPreviewPanel] Failed to load thumbnail: " + url + " -> " + req.error);
                    // Reset on every exit path so later Bind and Clear calls do not try to stop a
                    // coroutine that has already ended.
                    _thumbnailCoroutine = null;
                    yield break;
                }

                Texture2D texture = DownloadHandlerTexture.GetContent(req);
                if (texture == null)
                {
                    _thumbnailCoroutine = null;
                    yield break;
                }

                // Runs again here because the download spans frames. Any sprite made in between is
                // freed before it is replaced.
                CleanupLoadedSprite();

                _loadedSprite = Sprite.Create(
                    texture,
                    new Rect(0, 0, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f));

                // Checked again because the image reference can be lost while the request is
                // pending, after LoadThumbnail saw it set.
                if (thumbnailImage != null)
                {
                    thumbnailImage.sprite = _loadedSprite;
                }
            }

            _thumbnailCoroutine = null;
        }

        private void CleanupLoadedSprite()
        {
            if (_loadedSprite != null)
            {
                Destroy(_loadedSprite.texture);
                Destroy(_loadedSprite);
                _loadedSprite = null;
            }
        }

        /// <summary>
        /// Works on the record it was started with, not on _current. Every outcome is written by id
        /// through MarkUploadFailed or the register callback, so it completes even if the panel has
        /// moved on.
        /// </summary>
        private IEnumerator UploadToYouTubeRoutine(HighlightRecord highlight)
        {
            if (highlight == null)
            {
                yield break;
            }

            if (string.IsNullOrWhiteSpace(highlight.videoFilePath) || !File.Exists(highlight.videoFilePath))
            {
                MarkUploadFailed(highlight.id, "Local highlight clip file is missing.");
                yield break;
            }

            if (youTubeApi == null)
            {
                // Falls back to a runtime-resolved instance when none is assigned. The result is
                // cached in the field for later uploads.
                youTubeApi = YouTubeApiRuntime.ResolveOrCreate();
            }

            if (youTubeApi == null)
            {
                MarkUploadFailed(highlight.id, "YouTube API is not available.");
                yield break;
            }

            Task<YouTubeUploadResult> uploadTask = youTubeApi.UploadVideoAsync(
                highlight.videoFilePath,
                highlight.title ?? "Highlight",
                highlight.description ?? string.Empty,
                string.IsNullOrWhiteSpace(highlight.youtubePrivacyStatus) ? "unlisted" : highlight.youtubePrivacyStatus,
                System.Threading.CancellationToken.None);

            // Polling once per frame keeps the task's completion, and everything after it, on the
            // Unity main thread. The MarkUploadFailed and UI calls need that thread.
            while (!uploadTask.IsCompleted)
            {
                yield return null;
            }

            // No token is ever cancelled from here, but the task can still end cancelled on its
            // own. That case gets its own message.
            if (uploadTask.IsCanceled)
            {
                MarkUploadFailed(highlight.id, "YouTube upload was cancelled.");
                yield break;
            }

            if (uploadTask.IsFaulted)
            {
                // GetBaseException unwraps the AggregateException of a faulted task so the stored
                // error is the innermost message.
                string error = uploadTask.Exception?.GetBaseException()?.Message ?? "YouTube upload failed.";
                MarkUploadFailed(highlight.id, error);
                yield break;
            }

            YouTubeUploadResult uploadResult = uploadTask.Result;

            // A result without a video id is treated as a failure even when success is true.
            // Registration needs that id.
            if (uploadResult == null || !uploadResult.success || string.IsNullOrWhiteSpace(uploadResult.videoId))
            {
                MarkUploadFailed(highlight.id, uploadResult != null ? uploadResult.error : "YouTube upload failed.");
                yield break;
            }

            // Registration with the coordinator happens only after YouTube reports success. The
            // coordinator's outcome arrives through the callback below.
            publishCoordinator.BeginRegisterUploadedHighlight(
                highlight,
                uploadResult,
                uploadedByUserId,
                uploadedByDisplayName,
                clubId,
                clubName,
                (ok, msg) =>
                {
                    HighlightsLibraryService library = new HighlightsLibraryService();
                    // Re-read after registration so the panel shows what the coordinator stored,
                    // such as upload status, registry id and the uploaded flag.
                    HighlightRecord fresh = library.GetById(highlight.id, true);
                    if (fresh != null && _current != null && _current.id == highlight.id)
                    {
                        _current = fresh;
                    }

                    RefreshVisibleTextFromCurrent();
                    RefreshPublishUI();
                    _onRecordChanged?.Invoke();

                    // A failure the coordinator did not record itself is saved here as "Failed"
                    // with its message, falling back to a default text. An error it already stored
                    // is kept.
                    if (!ok && fresh != null && string.IsNullOrWhiteSpace(fresh.uploadError))
                    {
                        fresh.uploadStatus = "Failed";
                        fresh.uploadError = msg ?? "Failed to register uploaded highlight.";
                        library.AddOrUpdate(fresh, true);
                        if (_current != null && _current.id == fresh.id)
                        {
                            _current = fresh;
                        }
                        RefreshPublishUI();
                    }

                    Debug.Log($"[HighlightPreviewPanel] Upload/Register result => ok={ok}, msg={msg}");
                });
        }

        /// <summary>
        /// Every pre-upload and upload failure ends here. It writes "Failed" and the error by id,
        /// so the button unlocks even if the panel shows another record. Only the shown record's
        /// _current is swapped in.
        /// </summary>
        private void MarkUploadFailed(string highlightId, string error)
        {
            HighlightsLibraryService library = new HighlightsLibraryService();
            HighlightRecord fresh = library.GetById(highlightId, true);

            if (fresh != null)
            {
                fresh.uploadStatus = "Failed";
                // Blank errors become "Upload failed." and others are trimmed before saving. The
                // log line below keeps the untrimmed text.
                fresh.uploadError = string.IsNullOrWhiteSpace(error) ? "Upload failed." : error.Trim();
                library.AddOrUpdate(fresh, true);
                if (_current != null && _current.id == highlightId)
                {
                    _current = fresh;
                }
            }

            RefreshVisibleTextFromCurrent();
            RefreshPublishUI();
            _onRecordChanged?.Invoke();

            Debug.LogError("[HighlightPreviewPanel] Upload failed: " + error);
        }
    }
}

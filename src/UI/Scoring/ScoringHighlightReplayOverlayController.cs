/*
 * Plays a saved highlight in one of two modes and then puts the live video back. In
 * temporary-source mode it points the live AvPro source provider at the clip's file or URL, shows
 * a generated badge, waits for the clip's length, then restores the earlier URL or stops the
 * source. In overlay mode it hides the live views, may stop the live provider, fades in a separate
 * player and pushes that player's texture to the program output every frame, then fades out and
 * undoes each step. One coroutine handle allows a single replay at a time. Starting a new replay,
 * stopping early or disabling the component runs CleanupActiveOverlay, which chooses the undo path
 * from flags recorded when playback began.
 */
using System.Collections;
using System.IO;
using JalriTor.Highlights;
using JalriTor.Video;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Scoring
{
    public sealed class ScoringHighlightReplayOverlayController : MonoBehaviour
    {
        /// <summary>
        /// Player used only by overlay mode. Its parent also hosts the temporary-mode badge.
        /// </summary>
        [SerializeField] private AvProHighlightReplayPlayerController replayOverlayPlayer;
        /// <summary>
        /// In overlay mode, the player's texture is sent to the program output as an override owned
        /// by this component.
        /// </summary>
        [SerializeField] private bool routeReplayToProgramOutput = true;
        /// <summary>
        /// When true, the overlay path is skipped entirely and the live source provider plays the
        /// clip itself.
        /// </summary>
        [SerializeField] private bool playReplayAsTemporarySource = true;
        /// <summary>
        /// Only consulted in overlay mode, when the live views are suppressed.
        /// </summary>
        [SerializeField] private bool stopLiveSourceProviderDuringReplay = true;
        [SerializeField] private ProgramOutputProvider programOutputProvider;
        [SerializeField] private AvProSourceProvider liveSourcePreviewProvider;
        [SerializeField] private GameObject[] liveSourceViewsToHideDuringReplay;
        [SerializeField] private CanvasGroup overlayCanvasGroup;
        /// <summary>
        /// Used when a record has neither a positive duration nor a clip end later than its start.
        /// </summary>
        [SerializeField] private float fallbackPlaybackSeconds = 12f;
        [SerializeField] private float playbackEndPaddingSeconds = 0.35f;
        [SerializeField] private float fadeInSeconds = 0.15f;
        [SerializeField] private float fadeOutSeconds = 0.35f;

        [Header("Replay Badge")]
        [SerializeField] private string replayBadgeText = "REPLAY";
        [SerializeField] private Color replayBadgeBackgroundColor = new Color(0.78f, 0.08f, 0.08f, 0.92f);
        [SerializeField] private Color replayBadgeTextColor = Color.white;

        /// <summary>
        /// Handle of the running replay coroutine, or null when idle.
        /// </summary>
        private Coroutine _playRoutine;
        /// <summary>
        /// The activeSelf of each hidden view, captured at suppression time. Its indices line up
        /// with liveSourceViewsToHideDuringReplay.
        /// </summary>
        private bool[] _liveSourceViewActiveStates;
        private bool _liveSourceViewSuppressed;
        /// <summary>
        /// Set only when the live provider looked active before being stopped for an overlay
        /// replay.
        /// </summary>
        private bool _resumeLiveSourceProviderAfterReplay;
        /// <summary>
        /// Tells CleanupActiveOverlay which undo path to take.
        /// </summary>
        private bool _playingReplayAsTemporarySource;
        private string _sourceUrlBeforeReplay = string.Empty;
        /// <summary>
        /// True when the live provider looked active before a temporary replay. Restoring still
        /// needs a non-blank earlier URL.
        /// </summary>
        private bool _restoreTemporarySourceAfterReplay;
        /// <summary>
        /// Created lazily on first use and then reused.
        /// </summary>
        private GameObject _temporaryReplayBadgeRoot;

        /// <summary>
        /// Matches the mode guard in PlayHighlight. It does not check whether a given record has a
        /// playable source.
        /// </summary>
        public bool CanReplay => playReplayAsTemporarySource || replayOverlayPlayer != null;

        /// <summary>
        /// Resolves both providers up front and adds the badge under the overlay player. It picks a
        /// canvas group from the player or its children, including inactive ones, then starts
        /// hidden, which also deactivates the player object.
        /// </summary>
        private void Awake()
        {
            ResolveProgramOutputProvider();
            ResolveLiveSourcePreviewProvider();

            if (replayOverlayPlayer != null)
            {
                EnsureReplayBadge(replayOverlayPlayer.transform);

                if (overlayCanvasGroup == null)
                {
                    overlayCanvasGroup = replayOverlayPlayer.GetComponent<CanvasGroup>()
                        ?? replayOverlayPlayer.GetComponentInChildren<CanvasGroup>(true);
                }
            }

            SetOverlayVisible(false);
        }

        /// <summary>
        /// Ignores null records, records without a usable source, and overlay mode with no player
        /// assigned.
        /// </summary>
        public void PlayHighlight(HighlightRecord record)
        {
            if (record == null || !HasPlayableSource(record))
            {
                return;
            }

            if (!playReplayAsTemporarySource && replayOverlayPlayer == null)
            {
                return;
            }

            // Stopping without cleanup is fine here, because the new PlayRoutine cleans up before
            // doing anything else.
            if (_playRoutine != null)
            {
                StopCoroutine(_playRoutine);
            }

            _playRoutine = StartCoroutine(PlayRoutine(record));
        }

        public void StopReplay()
        {
            if (_playRoutine != null)
            {
                StopCoroutine(_playRoutine);
                _playRoutine = null;
            }

            CleanupActiveOverlay();
        }

        private IEnumerator PlayRoutine(HighlightRecord record)
        {
            // Undoes whatever a replay interrupted by StopCoroutine left behind.
            CleanupActiveOverlay();

            if (playReplayAsTemporarySource)
            {
                yield return PlayAsTemporarySourceRoutine(record);
                // The nested routine has already run its own cleanup, so only the handle is
                // cleared here.
                _playRoutine = null;
                yield break;
            }

            SuppressLiveSourceView();

            CanvasGroup canvasGroup = overlayCanvasGroup;
            // Showing keeps the current alpha, so alpha is forced to 0 first to prevent a
            // one-frame flash before the fade-in.
            SetOverlayVisible(true);

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
                yield return FadeCanvasGroup(canvasGroup, 0f, 1f, fadeInSeconds);
            }

            // The clip starts only after the fade-in has finished.
            replayOverlayPlayer.PlayHighlight(record);
            if (routeReplayToProgramOutput)
            {
                ProgramOutputProvider provider = ResolveProgramOutputProvider();
                // The override is tagged with this component as owner. Cleanup clears it with the
                // same owner.
                provider?.BeginTemporarySourceOverride(this);
            }

            // Uses the record's duration, else the clip range, else the fallback, with at least 1
            // second. For example, a duration of 0 with start 10 and end 14 gives 4, and padding
            // 0.35 makes 4.35. A duration of 0.4 is raised to 1.
            float playbackSeconds = Mathf.Max(
                1f,
                record.durationSeconds > 0d
                    ? (float)record.durationSeconds
                    : record.clipEndSeconds > record.clipStartSeconds
                        ? (float)(record.clipEndSeconds - record.clipStartSeconds)
                        : fallbackPlaybackSeconds);
            float totalPlaybackSeconds = playbackSeconds + Mathf.Max(0f, playbackEndPaddingSeconds);
            float elapsed = 0f;

            // Unscaled time keeps the wait independent of Time.timeScale. A frame is pushed on
            // every iteration.
            while (elapsed < totalPlaybackSeconds)
            {
                PushReplayFrameToProgramOutput();
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            if (canvasGroup != null)
            {
                // Frames are not pushed during the fade, so the latest frame is pushed once before
                // fading out.
                PushReplayFrameToProgramOutput();
                yield return FadeCanvasGroup(canvasGroup, canvasGroup.alpha, 0f, fadeOutSeconds);
            }

            CleanupActiveOverlay();
            _playRoutine = null;
        }

        /// <summary>
        /// Temporary-source mode only accepts a remote clip URL or an existing local file. A record
        /// that passed HasPlayableSource through a video id alone ends here without changing
        /// anything.
        /// </summary>
        private IEnumerator PlayAsTemporarySourceRoutine(HighlightRecord record)
        {
            if (!TryGetReplaySourcePath(record, out string sourcePathOrUrl))
            {
                yield break;
            }

            AvProSourceProvider sourceProvider = ResolveLiveSourcePreviewProvider();
            if (sourceProvider == null)
            {
                yield break;
            }

            // These values are recorded before the source is switched, so
            // RestoreSourceAfterTemporaryReplay can put back what was playing.
            _playingReplayAsTemporarySource = true;
            _sourceUrlBeforeReplay = sourceProvider.SourceUrl;
            _restoreTemporarySourceAfterReplay = sourceProvider.IsPlaying
                || sourceProvider.IsSourceReady
                || sourceProvider.IsSwitching
                || !string.IsNullOrWhiteSpace(_sourceUrlBeforeReplay);

            // Only the switch is wrapped in a try, because C# does not allow yield return inside a
            // try that has a catch. The wait loop therefore sits outside it.
            try
            {
                sourceProvider.SetPreviewSuppressed(false);
                sourceProvider.SetSource(sourcePathOrUrl, true);
                SetTemporaryReplayBadgeVisible(true);
            }
            catch
            {
                // A failed switch is undone at once. The earlier source is restored, or stopped,
                // and the badge is hidden.
                RestoreSourceAfterTemporaryReplay();
                yield break;
            }

            // Same length rule as in PlayRoutine, with a minimum of 1 second plus padding.
            float playbackSeconds = Mathf.Max(
                1f,
                record.durationSeconds > 0d
                    ? (float)record.durationSeconds
                    : record.clipEndSeconds > record.clipStartSeconds
                        ? (float)(record.clipEndSeconds - record.clipStartSeconds)
                        : fallbackPlaybackSeconds);
            float totalPlaybackSeconds = playbackSeconds + Mathf.Max(0f, playbackEndPaddingSeconds);
            float elapsed = 0f;

            while (elapsed < totalPlaybackSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            // Takes the restore branch, because _playingReplayAsTemporarySource is still true.
            CleanupActiveOverlay();
        }

        private IEnumerator FadeCanvasGroup(CanvasGroup canvasGroup, float from, float to, float duration)
        {
            if (canvasGroup == null)
            {
                yield break;
            }

            // The 0.01 floor avoids dividing by zero. With a duration of 0.15 and 0.05 s frames,
            // alpha runs through one third, two thirds, then 1.
            float safeDuration = Mathf.Max(0.01f, duration);
            float elapsed = 0f;

            while (elapsed < safeDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = Mathf.Clamp01(elapsed / safeDuration);
                canvasGroup.alpha = Mathf.Lerp(from, to, t);
                yield return null;
            }

            // Sets the exact target, since the last lerp step may stop short of it.
            canvasGroup.alpha = to;
        }

        /// <summary>
        /// Can be called when nothing is playing. Every step either checks its own flag or does
        /// nothing harmful when repeated.
        /// </summary>
        private void CleanupActiveOverlay()
        {
            if (_playingReplayAsTemporarySource)
            {
                RestoreSourceAfterTemporaryReplay();
            }
            else
            {
                try
                {
                    replayOverlayPlayer?.Stop();
                }
                catch
                {
                    // Best effort only.
                }

                if (routeReplayToProgramOutput)
                {
                    ProgramOutputProvider provider = ResolveProgramOutputProvider();
                    provider?.ClearTemporarySourceOverride(this);
                }

                ResumeLiveSourceProviderAfterReplay();
            }

            SetOverlayVisible(false);
            RestoreLiveSourceView();
        }

        private void RestoreSourceAfterTemporaryReplay()
        {
            // The flags and stored URL are cleared before the provider is touched. A failing
            // restore therefore cannot run again on the next cleanup.
            _playingReplayAsTemporarySource = false;

            AvProSourceProvider sourceProvider = ResolveLiveSourcePreviewProvider();
            bool shouldRestoreSource = _restoreTemporarySourceAfterReplay;
            string previousSource = _sourceUrlBeforeReplay;

            _restoreTemporarySourceAfterReplay = false;
            _sourceUrlBeforeReplay = string.Empty;
            SetTemporaryReplayBadgeVisible(false);

            if (sourceProvider == null)
            {
                return;
            }

            try
            {
                // An empty earlier URL, or a provider that was idle before, leads to StopSource
                // instead of a restore.
                if (shouldRestoreSource && !string.IsNullOrWhiteSpace(previousSource))
                {
                    sourceProvider.SetSource(previousSource, true);
                }
                else
                {
                    sourceProvider.StopSource();
                }
            }
            catch
            {
                // Best effort only.
            }
        }

        private void OnDisable()
        {
            // Runs full cleanup so the live source and views are restored even when the component
            // goes away mid-replay.
            StopReplay();
        }

        /// <summary>
        /// Returns the assigned reference, or caches the first instance found in the scene,
        /// including inactive ones. While none exists, the search repeats on every call.
        /// </summary>
        private ProgramOutputProvider ResolveProgramOutputProvider()
        {
            if (programOutputProvider != null)
            {
                return programOutputProvider;
            }

            programOutputProvider = FindFirstObjectByType<ProgramOutputProvider>(FindObjectsInactive.Include);
            return programOutputProvider;
        }

        private AvProSourceProvider ResolveLiveSourcePreviewProvider()
        {
            if (liveSourcePreviewProvider != null)
            {
                return liveSourcePreviewProvider;
            }

            liveSourcePreviewProvider = FindFirstObjectByType<AvProSourceProvider>(FindObjectsInactive.Include);
            return liveSourcePreviewProvider;
        }

        /// <summary>
        /// Sends the player's current texture, or null when there is no player, as the override
        /// owned by this component.
        /// </summary>
        private void PushReplayFrameToProgramOutput()
        {
            if (!routeReplayToProgramOutput)
            {
                return;
            }

            ProgramOutputProvider provider = ResolveProgramOutputProvider();
            if (provider == null)
            {
                return;
            }

            provider.SetTemporarySourceOverride(replayOverlayPlayer != null ? replayOverlayPlayer.CurrentTexture : null, this);
        }

        /// <summary>
        /// The flag makes repeated calls do nothing until RestoreLiveSourceView runs. With no views
        /// listed, the provider is still suppressed and possibly stopped.
        /// </summary>
        private void SuppressLiveSourceView()
        {
            if (_liveSourceViewSuppressed)
            {
                return;
            }

            AvProSourceProvider provider = ResolveLiveSourcePreviewProvider();
            provider?.SetPreviewSuppressed(true);

            if (liveSourceViewsToHideDuringReplay == null || liveSourceViewsToHideDuringReplay.Length == 0)
            {
                _liveSourceViewSuppressed = true;
                StopLiveSourceProviderForReplay();
                return;
            }

            _liveSourceViewActiveStates = new bool[liveSourceViewsToHideDuringReplay.Length];
            for (int i = 0; i < liveSourceViewsToHideDuringReplay.Length; i++)
            {
                GameObject view = liveSourceViewsToHideDuringReplay[i];
                if (view == null)
                {
                    continue;
                }

                // Null entries keep the default false. They are skipped again on restore.
                _liveSourceViewActiveStates[i] = view.activeSelf;
                view.SetActive(false);
            }

            _liveSourceViewSuppressed = true;
            StopLiveSourceProviderForReplay();
        }

        private void RestoreLiveSourceView()
        {
            if (!_liveSourceViewSuppressed)
            {
                return;
            }

            AvProSourceProvider provider = ResolveLiveSourcePreviewProvider();
            provider?.SetPreviewSuppressed(false);

            if (liveSourceViewsToHideDuringReplay != null && _liveSourceViewActiveStates != null)
            {
                // Min guards against the view array changing length while a replay is running.
                int count = Mathf.Min(liveSourceViewsToHideDuringReplay.Length, _liveSourceViewActiveStates.Length);
                for (int i = 0; i < count; i++)
                {
                    GameObject view = liveSourceViewsToHideDuringReplay[i];
                    if (view == null)
                    {
                        continue;
                    }

                    view.SetActive(_liveSourceViewActiveStates[i]);
                }
            }

            _liveSourceViewActiveStates = null;
            _liveSourceViewSuppressed = false;
        }

        private void StopLiveSourceProviderForReplay()
        {
            if (!stopLiveSourceProviderDuringReplay)
            {
                return;
            }

            AvProSourceProvider provider = ResolveLiveSourcePreviewProvider();
            if (provider == null)
            {
                return;
            }

            // Any of these signs counts as active. Only then is the provider stopped and marked
            // for resume.
            bool wasActive = provider.IsPlaying
                || provider.IsSourceReady
                || provider.IsSwitching
                || !string.IsNullOrWhiteSpace(provider.SourceUrl);

            _resumeLiveSourceProviderAfterReplay = wasActive;
            if (!wasActive)
            {
                return;
            }

            try
            {
                provider.StopSource();
            }
            catch
            {
                // Best effort only.
            }
        }

        private void ResumeLiveSourceProviderAfterReplay()
        {
            if (!_resumeLiveSourceProviderAfterReplay)
            {
                return;
            }

            _resumeLiveSourceProviderAfterReplay = false;

            AvProSourceProvider provider = ResolveLiveSourcePreviewProvider();
            // Nothing is started if the URL has gone blank in the meantime.
            if (provider == null || string.IsNullOrWhiteSpace(provider.SourceUrl))
            {
                return;
            }

            try
            {
                provider.StartSource();
            }
            catch
            {
                // Best effort only.
            }
        }

        /// <summary>
        /// Builds the badge once per overlay root, found by name. It sits at the top-left with a 24
        /// px inset and a size of 140 by 38. Its graphics ignore raycasts, so clicks pass through.
        /// The text fills the badge minus 12 px horizontally and 4 px vertically.
        /// </summary>
        private void EnsureReplayBadge(Transform overlayRoot)
        {
            if (overlayRoot == null)
            {
                return;
            }

            Transform existingBadge = overlayRoot.Find("ReplayBadgeRoot");
            if (existingBadge != null)
            {
                return;
            }

            GameObject badgeRootObject = new GameObject(
                "ReplayBadgeRoot",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            RectTransform badgeRoot = badgeRootObject.GetComponent<RectTransform>();
            badgeRoot.SetParent(overlayRoot, false);
            badgeRoot.anchorMin = new Vector2(0f, 1f);
            badgeRoot.anchorMax = new Vector2(0f, 1f);
            badgeRoot.pivot = new Vector2(0f, 1f);
            badgeRoot.anchoredPosition = new Vector2(24f, -24f);
            badgeRoot.sizeDelta = new Vector2(140f, 38f);

            Image badgeBackground = badgeRootObject.GetComponent<Image>();
            badgeBackground.color = replayBadgeBackgroundColor;
            badgeBackground.raycastTarget = false;

            GameObject badgeTextObject = new GameObject(
                "ReplayBadgeText",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            RectTransform badgeTextRect = badgeTextObject.GetComponent<RectTransform>();
            badgeTextRect.SetParent(badgeRoot, false);
            badgeTextRect.anchorMin = Vector2.zero;
            badgeTextRect.anchorMax = Vector2.one;
            badgeTextRect.offsetMin = new Vector2(12f, 4f);
            badgeTextRect.offsetMax = new Vector2(-12f, -4f);

            TextMeshProUGUI badgeText = badgeTextObject.GetComponent<TextMeshProUGUI>();
            badgeText.text = replayBadgeText;
            badgeText.color = replayBadgeTextColor;
            badgeText.fontSize = 24f;
            badgeText.fontStyle = FontStyles.Bold;
            badgeText.alignment = TextAlignmentOptions.Center;
            badgeText.raycastTarget = false;
        }

        private void SetTemporaryReplayBadgeVisible(bool visible)
        {
            // Does nothing if no UI parent can be found for the badge.
            GameObject badgeRoot = EnsureTemporaryReplayBadge();
            if (badgeRoot != null)
            {
                badgeRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// The badge is a sibling of the overlay player, not a child. The player object stays
        /// inactive in temporary mode, which would hide a child. With no player parent, this
        /// component's own RectTransform is used. Otherwise it returns null.
        /// </summary>
        private GameObject EnsureTemporaryReplayBadge()
        {
            if (_temporaryReplayBadgeRoot != null)
            {
                return _temporaryReplayBadgeRoot;
            }

            Transform badgeParent = null;
            if (replayOverlayPlayer != null && replayOverlayPlayer.transform.parent != null)
            {
                badgeParent = replayOverlayPlayer.transform.parent;
            }
            else if (transform is RectTransform)
            {
                badgeParent = transform;
            }

            if (badgeParent == null)
            {
                return null;
            }

            GameObject badgeRootObject = new GameObject(
                "TemporaryReplayBadgeRoot",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image));
            RectTransform badgeRoot = badgeRootObject.GetComponent<RectTransform>();
            badgeRoot.SetParent(badgeParent, false);
            badgeRoot.anchorMin = new Vector2(0f, 1f);
            badgeRoot.anchorMax = new Vector2(0f, 1f);
            badgeRoot.pivot = new Vector2(0f, 1f);
            badgeRoot.anchoredPosition = new Vector2(24f, -24f);
            badgeRoot.sizeDelta = new Vector2(140f, 38f);
            // The badge is drawn on top of its siblings.
            badgeRoot.SetAsLastSibling();

            Image badgeBackground = badgeRootObject.GetComponent<Image>();
            badgeBackground.color = replayBadgeBackgroundColor;
            badgeBackground.raycastTarget = false;

            GameObject badgeTextObject = new GameObject(
                "TemporaryReplayBadgeText",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI));
            RectTransform badgeTextRect = badgeTextObject.GetComponent<RectTransform>();
            badgeTextRect.SetParent(badgeRoot, false);
            badgeTextRect.anchorMin = Vector2.zero;
            badgeTextRect.anchorMax = Vector2.one;
            badgeTextRect.offsetMin = new Vector2(12f, 4f);
            badgeTextRect.offsetMax = new Vector2(-12f, -4f);

            TextMeshProUGUI badgeText = badgeTextObject.GetComponent<TextMeshProUGUI>();
            badgeText.text = replayBadgeText;
            badgeText.color = replayBadgeTextColor;
            badgeText.fontSize = 24f;
            badgeText.fontStyle = FontStyles.Bold;
            badgeText.alignment = TextAlignmentOptions.Center;
            badgeText.raycastTarget = false;

            _temporaryReplayBadgeRoot = badgeRootObject;
            // Starts hidden. Callers toggle it with SetTemporaryReplayBadgeVisible.
            _temporaryReplayBadgeRoot.SetActive(false);
            return _temporaryReplayBadgeRoot;
        }

        private void SetOverlayVisible(bool visible)
        {
            if (replayOverlayPlayer != null)
            {
                replayOverlayPlayer.gameObject.SetActive(visible);
            }

            if (overlayCanvasGroup != null)
            {
                // Hiding forces alpha to 0. Showing leaves alpha alone, so the fade coroutine
                // controls it.
                overlayCanvasGroup.alpha = visible ? overlayCanvasGroup.alpha : 0f;
                overlayCanvasGroup.interactable = visible;
                overlayCanvasGroup.blocksRaycasts = visible;
            }
        }

        /// <summary>
        /// If a local path is set, playback needs either a remote URL or the file on disk, and
        /// video ids do not count. For example, a set path with a missing file and no remote URL
        /// returns false even when a source video id exists. Without a path, any remote URL, source
        /// id or URL, or YouTube id or URL is enough.
        /// </summary>
        private static bool HasPlayableSource(HighlightRecord record)
        {
            bool hasExpectedLocalClip = !string.IsNullOrWhiteSpace(record.videoFilePath);
            bool hasExistingLocalClip = !string.IsNullOrWhiteSpace(record.remoteClipUrl)
                || (!string.IsNullOrWhiteSpace(record.videoFilePath) && File.Exists(record.videoFilePath));

            if (hasExpectedLocalClip)
            {
                return hasExistingLocalClip;
            }

            return hasExistingLocalClip
                || !string.IsNullOrWhiteSpace(record.sourceVideoId)
                || !string.IsNullOrWhiteSpace(record.sourceVideoUrl)
                || !string.IsNullOrWhiteSpace(record.youtubeVideoId)
                || !string.IsNullOrWhiteSpace(record.youtubeVideoUrl);
        }

        /// <summary>
        /// A remote URL wins over a local file. Both values are trimmed, and the local file must
        /// exist.
        /// </summary>
        private static bool TryGetReplaySourcePath(HighlightRecord record, out string pathOrUrl)
        {
            pathOrUrl = string.Empty;
            if (record == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(record.remoteClipUrl))
            {
                pathOrUrl = record.remoteClipUrl.Trim();
                return true;
            }

            if (string.IsNullOrWhiteSpace(record.videoFilePath))
            {
                return false;
            }

            string fullPath = record.videoFilePath.Trim();
            if (!File.Exists(fullPath))
            {
                return false;
            }

            pathOrUrl = fullPath;
            return true;
        }
    }
}

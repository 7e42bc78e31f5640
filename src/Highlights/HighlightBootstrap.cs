/*
 * Runs highlight capture for a live stream: while a source and a live broadcast are both active,
 * it keeps a local recording pipeline running that pipes program video frames and audio into an
 * ffmpeg recorder writing rolling segments, and each frame it ticks a segment clock and a
 * highlight manager with one shared timeline time. Marking a highlight turns a live match context
 * snapshot into a record, saves a thumbnail, writes the record to a per-match index, queues a
 * local clip build and a sync draft, and schedules a submit once the post-roll has passed.
 * Submission first registers the match with the remote API, then sends pending highlights through
 * the sync manager and writes each record's Saved or Failed status back to the index. A repeating
 * sync loop and the stream-stop transition also trigger submission, and one shutdown path on quit,
 * disable or destroy stops the coroutines and the pipeline.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JalriTor.Highlights.Remote;
using JalriTor.UI.Broadcast;
using JalriTor.UI.Common;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Start wires the services once; Update drives the pipeline every frame; public setters from
    /// the broadcast side switch capture on and off; and MarkHighlightFromLiveContext is the entry
    /// point for a new highlight.
    /// </summary>
    public class HighlightBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Static, so listeners subscribe without a reference to this component. With local
        /// building on, it can fire twice for one highlight: once when the record is first queued,
        /// and again when the highlight manager reports the clip built.
        /// </summary>
        public static event Action<HighlightRecord> HighlightQueued;

        /// <summary>
        /// Any of these left unassigned in the inspector is searched for in the scene during Start,
        /// so the component still works when dropped into a scene without wiring.
        /// </summary>
        [Header("Scene References")]
        [SerializeField] private LiveMatchContextStore liveMatchContextStore;
        [SerializeField] private JalriTorHighlightsApiClient apiClient;
        [SerializeField] private HighlightSyncManager syncManager;
        [SerializeField] private ProgramOutputProvider programOutputProvider;

        [Header("Optional UI")]
        [SerializeField] private BroadcastPanelController broadcastPanelController;
        /// <summary>
        /// When assigned, its selected index decides clip timing and overrides defaultClipPreset;
        /// without it, defaultClipPreset alone is used.
        /// </summary>
        [SerializeField] private TMP_Dropdown highlightClipPresetDropdown;

        [Header("Toast (Optional)")]
        [SerializeField] private UiToast toast;

        /// <summary>
        /// These messages appear only when a toast is assigned, because ShowToast does nothing
        /// otherwise.
        /// </summary>
        [SerializeField] private string notStreamingToastMessage = "Start live stream first";
        [SerializeField] private string highlightSavedToastMessage = "Highlight queued";
        [SerializeField] private string noLiveContextToastMessage = "No live match context";
        [SerializeField] private string highlightSubmitSuccessMessage = "Highlights synced";
        [SerializeField] private string highlightSubmitFailMessage = "Some highlights failed to sync";

        [Header("Identity / Routing")]
        [SerializeField] private string requestedByUserId = "user_123";
        [SerializeField] private string clubId = "club_001";
        [SerializeField] private string clubName = "PriveNor";

        [Header("Highlight Defaults")]
        [SerializeField] private HighlightClipPreset defaultClipPreset = HighlightClipPreset.Clip20Seconds;
        /// <summary>
        /// Controls whether a live-to-not-live transition trims clips still in post-roll and
        /// submits them right away.
        /// </summary>
        [SerializeField] private bool autoSubmitWhenStreamStops = true;
        [Header("Local FFmpeg Highlights")]
        [SerializeField] private bool buildHighlightsWithFfmpeg = true;
        [SerializeField] private AsyncGpuFrameCapture asyncGpuFrameCapture;
        [SerializeField] private ProgramAudioCapture programAudioCapture;
        /// <summary>
        /// Tried after the cached path and before the built-in candidate locations. Surrounding
        /// whitespace is trimmed.
        /// </summary>
        [SerializeField] private string ffmpegExecutablePath = "";
        /// <summary>
        /// Clamped to at least 1 wherever it is used, so the segment clock and the recorder always
        /// agree on segment length.
        /// </summary>
        [SerializeField] private int rollingSegmentSeconds = 2;
        /// <summary>
        /// Clamped to at least 30 seconds when the segment clock is created. This bounds how far
        /// back a clip's pre-roll can reach into buffered segments.
        /// </summary>
        [SerializeField] private int rollingRetentionSeconds = 180;
        /// <summary>
        /// Floored at 8000 Hz, and channels at 1, when passed to the recorder.
        /// </summary>
        [SerializeField] private int audioSampleRate = 48000;
        [SerializeField] private int audioChannels = 2;

        [Header("Auto Sync")]
        [SerializeField] private bool autoSyncHighlightsContinuously = true;
        /// <summary>
        /// Floored at 0.5 seconds and measured in realtime, so time scale or a paused game does not
        /// slow the loop.
        /// </summary>
        [SerializeField] private float autoSyncIntervalSeconds = 3.0f;

        [Header("Thumbnail Capture")]
        [SerializeField] private int thumbnailWidth = 640;
        [SerializeField] private int thumbnailHeight = 360;
        [SerializeField] private int thumbnailJpegQuality = 55;
        /// <summary>
        /// Despite the name, it crops to the aspect ratio of thumbnailWidth by thumbnailHeight,
        /// which is 16:9 only with the defaults.
        /// </summary>
        [SerializeField] private bool cropThumbnailTo16x9 = true;

        /// <summary>
        /// Backed by an index file inside this run's match folder, so each run keeps its own
        /// highlight list.
        /// </summary>
        private HighlightsLibraryService _library;
        /// <summary>
        /// Set once in Start from local time to the second. All buffer, temp, clip and thumbnail
        /// paths for the run are derived from it.
        /// </summary>
        private string _matchFolderName;

        /// <summary>
        /// Once set by BeginShutdown, the public state setters and both coroutine loops stop
        /// acting.
        /// </summary>
        private bool _shutdownHandled;
        private bool _applicationQuitting;
        /// <summary>
        /// Guards against overlapping submission runs. It is cleared on every exit path of the
        /// submit routine.
        /// </summary>
        private bool _isSubmitting;
        /// <summary>
        /// Only one post-roll wait runs at a time. Every preset has a 5-second post-roll, so a
        /// newer highlight's end time is never earlier than the one it replaces, and the newer wait
        /// still covers the older record.
        /// </summary>
        private Coroutine _pendingSubmitCoroutine;
        private Coroutine _autoSyncCoroutine;
        private SegmentIndexService _segmentIndex;
        private SegmentClockService _segmentClock;
        private FfmpegHighlightAssembler _highlightAssembler;
        private HighlightManager _highlightManager;
        private FfmpegAudioPipeWriter _audioPipeWriter;
        private FfmpegPipeRecorder _pipeRecorder;
        /// <summary>
        /// Cache of the last ffmpeg path found. Its file existence is rechecked on each lookup.
        /// </summary>
        private string _ffmpegResolvedPath;
        private string _bufferDirectory;
        private string _workingDirectory;
        /// <summary>
        /// True only between a successful TryStartLocalHighlightPipeline and the next
        /// StopLocalHighlightPipeline.
        /// </summary>
        private bool _localPipelineActive;
        /// <summary>
        /// Unscaled time before which a failed pipeline start is not retried, unless a setter
        /// forces a retry.
        /// </summary>
        private float _nextPipelineRetryTime;

        public bool IsSourceActive { get; private set; }
        public bool IsLiveBroadcastActive { get; private set; }

        /// <summary>
        /// The numeric values match the dropdown option indices 0–2, which is why both directions
        /// use a plain cast with a clamp.
        /// </summary>
        private enum HighlightClipPreset
        {
            Clip10Seconds = 0,
            Clip20Seconds = 1,
            Clip30Seconds = 2
        }

        /// <summary>
        /// Order matters: the match folders must exist before the library opens its index, and the
        /// segment index, clock, assembler and manager are created even if the pipeline never
        /// starts, so Update and the mark path can use them safely.
        /// </summary>
        private void Start()
        {
            _matchFolderName = $"Match_{DateTime.Now:yyyy_MM_dd_HH_mm_ss}";
            HighlightsPathUtility.EnsureFoldersExist(_matchFolderName);

            string indexPath = HighlightsPathUtility.GetIndexFilePath(_matchFolderName);
            _library = new HighlightsLibraryService(indexPath);

            if (liveMatchContextStore == null)
            {
                liveMatchContextStore = FindFirstObjectByType<LiveMatchContextStore>();
            }

            if (broadcastPanelController == null)
            {
                broadcastPanelController = FindFirstObjectByType<BroadcastPanelController>();
            }

            if (apiClient == null)
            {
                apiClient = FindFirstObjectByType<JalriTorHighlightsApiClient>();
            }

            if (syncManager == null)
            {
                syncManager = FindFirstObjectByType<HighlightSyncManager>();
            }

            if (programOutputProvider == null)
            {
                programOutputProvider = FindFirstObjectByType<ProgramOutputProvider>();
            }

            if (asyncGpuFrameCapture == null)
            {
                asyncGpuFrameCapture = FindFirstObjectByType<AsyncGpuFrameCapture>(FindObjectsInactive.Include);
            }

            if (programAudioCapture == null)
            {
                programAudioCapture = FindFirstObjectByType<ProgramAudioCapture>(FindObjectsInactive.Include);
            }

            ConfigureClipPresetDropdown();

            // Rolling recorder segments go in "buffer", and the assembler works in "temp". Both
            // sit under the per-match highlights folder.
            _bufferDirectory = Path.Combine(HighlightsPathUtility.GetHighlightsFolder(_matchFolderName), "buffer");
            _workingDirectory = Path.Combine(HighlightsPathUtility.GetHighlightsFolder(_matchFolderName), "temp");
            Directory.CreateDirectory(_bufferDirectory);
            Directory.CreateDirectory(_workingDirectory);

            _segmentIndex = new SegmentIndexService();
            // The clock reads time through GetCurrentClipTimelineSeconds, so segment timestamps
            // share the same timeline as record clip times.
            _segmentClock = new SegmentClockService(
                Mathf.Max(1, rollingSegmentSeconds),
                Mathf.Max(30, rollingRetentionSeconds),
                _bufferDirectory,
                _segmentIndex,
                GetCurrentClipTimelineSeconds);
            // The path is resolved here once for the assembler. It is an empty string if no ffmpeg
            // executable was found at this point.
            _highlightAssembler = new FfmpegHighlightAssembler(
                ResolveFfmpegPath(),
                _workingDirectory);
            _highlightManager = new HighlightManager(
                _segmentIndex,
                _library,
                _highlightAssembler);
            // Removed again in BeginShutdown, so the manager does not keep calling into a
            // shut-down component.
            _highlightManager.HighlightClipBuilt += HandleLocalHighlightClipBuilt;

            if (apiClient != null && apiClient.Config != null && string.IsNullOrWhiteSpace(requestedByUserId))
            {
                requestedByUserId = apiClient.Config.userId;
            }

            // The null check keeps a second loop from starting if Start ever runs its body again.
            if (autoSyncHighlightsContinuously && _autoSyncCoroutine == null)
            {
                _autoSyncCoroutine = StartCoroutine(AutoSyncLoop());
            }
        }

        /// <summary>
        /// Ignored after shutdown. Turning the source on passes forceRetry, which skips the
        /// one-second backoff left by a failed start.
        /// </summary>
        public void SetSourceActive(bool active)
        {
            if (_shutdownHandled || _applicationQuitting)
            {
                return;
            }

            IsSourceActive = active;
            RefreshLocalPipelineState(forceRetry: active);
        }

        /// <summary>
        /// The previous value is captured first so only a true-to-false transition triggers the
        /// stop handling. The pipeline is refreshed before finalizing, so capture has already
        /// stopped when clips are trimmed to the stop time.
        /// </summary>
        public void SetLiveBroadcastActive(bool active)
        {
            if (_shutdownHandled || _applicationQuitting)
            {
                return;
            }

            bool wasLive = IsLiveBroadcastActive;
            IsLiveBroadcastActive = active;
            RefreshLocalPipelineState(forceRetry: active);

            if (wasLive && !active && autoSubmitWhenStreamStops)
            {
                // Trims records still waiting for post-roll to end at the stop time, so the submit
                // that follows treats them as due.
                FinalizePendingHighlightsAtStop(GetCurrentClipTimelineSeconds());
                SubmitPendingHighlights();
            }
        }

        /// <summary>
        /// Both flags must be true. The same check gates marking, pipeline start and the auto-sync
        /// loop.
        /// </summary>
        public bool CanQuickSaveHighlight()
        {
            return IsSourceActive && IsLiveBroadcastActive;
        }

        /// <summary>
        /// The audio writer tick and log flush run every frame even while the pipeline is down. The
        /// refresh runs without forceRetry, so a failed start is retried at most about once per
        /// second. The clock and the manager get the same now value so their views of the timeline
        /// match.
        /// </summary>
        private void Update()
        {
            _audioPipeWriter?.Tick();
            _pipeRecorder?.FlushLogsToUnity();

            RefreshLocalPipelineState();
            if (!_localPipelineActive)
            {
                return;
            }

            double now = GetCurrentClipTimelineSeconds();
            _segmentClock?.Tick(now);
            _highlightManager?.Tick(now);
        }

        /// <summary>
        /// Nothing is recorded unless capture is live and a non-null context snapshot is available;
        /// each failure shows a toast instead. The clip spans now minus pre-roll to now plus
        /// post-roll. For example, the 20-second preset at now 100 gives 85 to 105. Near the
        /// timeline start the start is clamped to 0: the 30-second preset at now 10 gives 0 to 35,
        /// while durationSeconds stays 30.
        /// </summary>
        public void MarkHighlightFromLiveContext()
        {
            if (!CanQuickSaveHighlight())
            {
                ShowToast(notStreamingToastMessage, UiToast.ToastType.Warning);
                return;
            }

            if (liveMatchContextStore == null || !liveMatchContextStore.TryGetSnapshot(out MatchContextSnapshot ctx) || ctx == null)
            {
                ShowToast(noLiveContextToastMessage, UiToast.ToastType.Error);
                return;
            }

            string watchUrl = broadcastPanelController != null ? broadcastPanelController.CurrentYouTubeWatchUrl : string.Empty;
            string videoId = broadcastPanelController != null ? broadcastPanelController.CurrentYouTubeVideoId : string.Empty;

            double now = GetCurrentClipTimelineSeconds();
            var clipTiming = ResolveSelectedClipTiming();

            // The "N" format gives 32 hex digits with no hyphens. The same id names the clip file,
            // the thumbnail file and the index entry.
            string highlightId = Guid.NewGuid().ToString("N");
            string highlightsFolder = HighlightsPathUtility.GetClipsFolder(_matchFolderName);
            string plannedClipPath = Path.Combine(highlightsFolder, $"{highlightId}.mp4");

            HighlightRecord record = new HighlightRecord
            {
                id = highlightId,
                highlightId = string.Empty,
                sportType = SportType.Cricket,
                eventType = string.IsNullOrWhiteSpace(ctx.eventType) ? "Cricket.Highlight" : ctx.eventType,
                title = HighlightTitleFormatter.BuildCricketHighlightTitle(ctx),
                description = BuildDescription(ctx),
                matchId = ctx.matchId ?? string.Empty,
                matchTitle = ctx.matchTitle ?? string.Empty,
                competitionName = ctx.competitionName ?? string.Empty,
                venueName = ctx.venueName ?? string.Empty,
                teamA = ctx.teamA ?? string.Empty,
                teamB = ctx.teamB ?? string.Empty,
                players = BuildPlayers(ctx),
                tags = BuildTags(ctx),
                sourceSceneName = SceneManager.GetActiveScene().name,
                sourceModuleName = "JalriTor",
                clipStartSeconds = Math.Max(0, now - clipTiming.preRollSeconds),
                clipEndSeconds = now + clipTiming.postRollSeconds,
                durationSeconds = clipTiming.totalDurationSeconds,
                createdUtc = DateTime.UtcNow.ToString("o"),
                uploadedToYouTube = false,
                youtubeVideoId = string.Empty,
                youtubeVideoUrl = string.Empty,
                youtubeChannelId = string.Empty,
                youtubeChannelTitle = string.Empty,
                youtubePrivacyStatus = string.Empty,
                uploadedByUserId = string.Empty,
                uploadedByDisplayName = string.Empty,
                uploadedUtc = string.Empty,
                sourceVideoId = videoId ?? string.Empty,
                sourceVideoUrl = watchUrl ?? string.Empty,
                remoteProcessingStatus = buildHighlightsWithFfmpeg ? "BuildingLocalClip" : "Pending",
                uploadStatus = "PendingPostRoll",
                videoFilePath = plannedClipPath,
                thumbnailFilePath = string.Empty
            };

            // Submission builds the set it sends from highlightId but matches server-accepted ids
            // against id, so the two must stay equal.
            record.highlightId = record.id;
            // The thumbnail is grabbed synchronously from the current program frame, so it shows
            // the moment of marking, not the clip start.
            record.thumbnailFilePath = CaptureHighlightThumbnail(record.id);

            // The record reaches the index before listeners and the clip build see it, so a later
            // submission pass can always find it.
            _library.AddOrUpdate(record);
            HighlightQueued?.Invoke(record);
            QueueLocalClipBuild(record, ctx, now, clipTiming.preRollSeconds, clipTiming.postRollSeconds);

            if (syncManager != null)
            {
                // The draft carries the first player only, teamA or else teamB, a copy of the
                // tags, times narrowed to float, and the thumbnail inline as Base64 text.
                syncManager.AddHighlight(new LocalHighlightDraft
                {
                    highlightId = record.highlightId,
                    title = record.title,
                    eventType = record.eventType,
                    sport = record.sportType.ToString(),
                    player = (record.players != null && record.players.Count > 0) ? record.players[0] : string.Empty,
                    team = !string.IsNullOrWhiteSpace(record.teamA) ? record.teamA : record.teamB,
                    tags = record.tags != null ? new List<string>(record.tags) : new List<string>(),
                    startSeconds = (float)record.clipStartSeconds,
                    endSeconds = (float)record.clipEndSeconds,
                    capturedThumbnailBase64 = ReadThumbnailAsBase64(record.thumbnailFilePath)
                });
            }

            broadcastPanelController?.NotifyHighlightSaved();
            ShowToast(highlightSavedToastMessage, UiToast.ToastType.Success);

            // The previous post-roll wait is replaced instead of stacked. Submission picks up
            // every record whose end time has passed, so the older record is still covered.
            if (_pendingSubmitCoroutine != null)
            {
                StopCoroutine(_pendingSubmitCoroutine);
            }

            _pendingSubmitCoroutine = StartCoroutine(SubmitAfterPostRoll(record.clipEndSeconds));
        }

        /// <summary>
        /// Submits only while live, each interval in realtime. SubmitPendingHighlights returns at
        /// once if a run is already in flight, so ticks never overlap runs.
        /// </summary>
        private IEnumerator AutoSyncLoop()
        {
            while (!_applicationQuitting && !_shutdownHandled)
            {
                if (autoSyncHighlightsContinuously && CanQuickSaveHighlight())
                {
                    SubmitPendingHighlights();
                }

                // The interval is re-read on every pass, so inspector changes take effect on the
                // next wait.
                yield return new WaitForSecondsRealtime(Mathf.Max(0.5f, autoSyncIntervalSeconds));
            }

            _autoSyncCoroutine = null;
        }

        /// <summary>
        /// Polls once per frame on the clip timeline rather than waiting a fixed delay, because
        /// that timeline can be broadcast-relative instead of game time.
        /// </summary>
        private IEnumerator SubmitAfterPostRoll(double clipEndSeconds)
        {
            while (!_applicationQuitting && !_shutdownHandled)
            {
                double now = GetCurrentClipTimelineSeconds();
                if (now >= clipEndSeconds)
                {
                    break;
                }

                yield return null;
            }

            _pendingSubmitCoroutine = null;
            SubmitPendingHighlights();
        }

        /// <summary>
        /// Without a dropdown, defaultClipPreset is used as is. The listener is removed before
        /// options are rebuilt so that setting the value does not fire it, and re-adding it
        /// afterwards prevents duplicate registrations.
        /// </summary>
        private void ConfigureClipPresetDropdown()
        {
            if (highlightClipPresetDropdown == null)
            {
                return;
            }

            highlightClipPresetDropdown.onValueChanged.RemoveListener(OnClipPresetDropdownChanged);
            highlightClipPresetDropdown.ClearOptions();
            // The option order must match the enum values, because the selected index is cast
            // directly to HighlightClipPreset.
            highlightClipPresetDropdown.AddOptions(new List<string>
            {
                "10 second clips",
                "20 second clips",
                "30 second clips"
            });

            highlightClipPresetDropdown.value = Mathf.Clamp((int)defaultClipPreset, 0, 2);
            highlightClipPresetDropdown.RefreshShownValue();
            highlightClipPresetDropdown.onValueChanged.AddListener(OnClipPresetDropdownChanged);
        }

        private void OnClipPresetDropdownChanged(int index)
        {
            defaultClipPreset = (HighlightClipPreset)Mathf.Clamp(index, 0, 2);
        }

        /// <summary>
        /// The dropdown, when present, wins over the stored preset. Each preset keeps a 5-second
        /// post-roll and puts the rest before the mark: for the 30-second preset that is 25 + 5 =
        /// 30. Out-of-range values fall back to the 20-second timing.
        /// </summary>
        private (double preRollSeconds, double postRollSeconds, double totalDurationSeconds) ResolveSelectedClipTiming()
        {
            var selectedPreset = highlightClipPresetDropdown != null
                ? (HighlightClipPreset)Mathf.Clamp(highlightClipPresetDropdown.value, 0, 2)
                : defaultClipPreset;

            switch (selectedPreset)
            {
                case HighlightClipPreset.Clip10Seconds:
                    return (5, 5, 10);
                case HighlightClipPreset.Clip20Seconds:
                    return (15, 5, 20);
                case HighlightClipPreset.Clip30Seconds:
                    return (25, 5, 30);
                default:
                    return (15, 5, 20);
            }
        }

        /// <summary>
        /// Stops the pipeline whenever building is off or capture is not live. Otherwise it starts
        /// the pipeline if needed, and a failed start sets a one-second wait that only forceRetry
        /// skips.
        /// </summary>
        private void RefreshLocalPipelineState(bool forceRetry = false)
        {
            if (!buildHighlightsWithFfmpeg || !CanQuickSaveHighlight())
            {
                if (_localPipelineActive)
                {
                    StopLocalHighlightPipeline();
                }

                return;
            }

            if (_localPipelineActive)
            {
                return;
            }

            if (!forceRetry && Time.unscaledTime < _nextPipelineRetryTime)
            {
                return;
            }

            if (!TryStartLocalHighlightPipeline())
            {
                _nextPipelineRetryTime = Time.unscaledTime + 1f;
            }
        }

        /// <summary>
        /// Returns false without side effects when the program render texture or the ffmpeg
        /// executable is missing. After that point, the segment index is cleared and the clock
        /// started before the recorder, so fresh segments are indexed from a clean state.
        /// </summary>
        private bool TryStartLocalHighlightPipeline()
        {
            if (_localPipelineActive)
            {
                return true;
            }

            if (programOutputProvider == null || programOutputProvider.ProgramRenderTexture == null)
            {
                return false;
            }

            string ffmpegPath = ResolveFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            {
                Debug.LogWarning("[HighlightBootstrap] ffmpeg.exe could not be resolved for local highlight capture.");
                return false;
            }

            _segmentIndex?.Clear();
            _segmentClock?.Start();

            string audioPath = string.Empty;
            // The audio pipe is created before the recorder because its path becomes the
            // recorder's audio input. Without audio capture, audioPath stays empty.
            if (programAudioCapture != null)
            {
                _audioPipeWriter?.Stop();
                // A fresh GUID per start gives each restart its own pipe name, so it cannot clash
                // with a previous pipe.
                string audioPipeName = $"jalritor_highlight_audio_{Guid.NewGuid():N}";
                _audioPipeWriter = new FfmpegAudioPipeWriter(audioPipeName);
                _audioPipeWriter.Start();
                audioPath = _audioPipeWriter.PipePath;

                programAudioCapture.Initialize(_audioPipeWriter);
                programAudioCapture.SetCaptureEnabled(true);
            }

            var programRenderTexture = programOutputProvider.ProgramRenderTexture;
            // Sizes are floored at 16 pixels and frame rate at 15 fps, so a tiny or unset source
            // still yields valid encoder settings.
            int outputWidth = Mathf.Max(16, programRenderTexture.width);
            int outputHeight = Mathf.Max(16, programRenderTexture.height);
            int fps = Mathf.Max(15, programOutputProvider.OutputFps);

            _pipeRecorder?.Stop();
            _pipeRecorder = new FfmpegPipeRecorder(
                ffmpegPath,
                _bufferDirectory,
                outputWidth,
                outputHeight,
                fps,
                Mathf.Max(1, rollingSegmentSeconds),
                audioPath,
                Mathf.Max(8000, audioSampleRate),
                Mathf.Max(1, audioChannels));

            // If the recorder fails, audio capture is disabled and its pipe stopped before
            // reporting failure, so audio is not written into a pipe that nothing reads.
            if (!_pipeRecorder.Start())
            {
                programAudioCapture?.SetCaptureEnabled(false);
                _audioPipeWriter?.Stop();
                return false;
            }

            // Frame capture is attached only after the recorder has started, so frames are never
            // pushed to a recorder that is not running.
            if (asyncGpuFrameCapture != null)
            {
                asyncGpuFrameCapture.Initialize(programOutputProvider, _pipeRecorder);
                asyncGpuFrameCapture.SetCaptureEnabled(true);
            }

            _localPipelineActive = true;
            // Clearing the retry time means a later stop and restart are not delayed by an old
            // failure.
            _nextPipelineRetryTime = 0f;
            return true;
        }

        /// <summary>
        /// The active flag is cleared first so Update stops ticking at once. The frame and audio
        /// producers are disabled before the recorder and pipe they feed are stopped.
        /// </summary>
        private void StopLocalHighlightPipeline()
        {
            _localPipelineActive = false;

            if (asyncGpuFrameCapture != null)
            {
                asyncGpuFrameCapture.SetCaptureEnabled(false);
            }

            if (programAudioCapture != null)
            {
                programAudioCapture.SetCaptureEnabled(false);
            }

            _pipeRecorder?.Stop();
            _audioPipeWriter?.Stop();
            _segmentClock?.Stop();
        }

        /// <summary>
        /// Does nothing when local building is off. The record's planned video path and id go to
        /// the manager so the clip it builds lands where the record already points.
        /// </summary>
        private void QueueLocalClipBuild(
            HighlightRecord record,
            MatchContextSnapshot context,
            double now,
            double preRollSeconds,
            double postRollSeconds)
        {
            if (!buildHighlightsWithFfmpeg || _highlightManager == null)
            {
                return;
            }

            _highlightManager.MarkHighlight(
                context,
                now,
                preRollSeconds,
                postRollSeconds,
                record.videoFilePath,
                record.id);
        }

        /// <summary>
        /// Re-raises HighlightQueued with the manager's record, so listeners of that one event also
        /// learn when the local clip is built.
        /// </summary>
        private void HandleLocalHighlightClipBuilt(HighlightRecord record)
        {
            if (record == null)
            {
                return;
            }

            HighlightQueued?.Invoke(record);
        }

        /// <summary>
        /// Lookup order: the cached path, then the trimmed configured path, then Tools under the
        /// project root, then Tools under the current directory, then streaming assets. The first
        /// path that exists is cached and returned, and an empty string means none was found.
        /// </summary>
        private string ResolveFfmpegPath()
        {
            if (!string.IsNullOrWhiteSpace(_ffmpegResolvedPath) && File.Exists(_ffmpegResolvedPath))
            {
                return _ffmpegResolvedPath;
            }

            if (!string.IsNullOrWhiteSpace(ffmpegExecutablePath))
            {
                string configuredPath = ffmpegExecutablePath.Trim();
                if (File.Exists(configuredPath))
                {
                    return _ffmpegResolvedPath = configuredPath;
                }
            }

            string projectRoot = Path.GetDirectoryName(Application.dataPath) ?? string.Empty;
            string[] candidates =
            {
                Path.Combine(projectRoot, "Tools", "ffmpeg.exe"),
                Path.Combine(Directory.GetCurrentDirectory(), "Tools", "ffmpeg.exe"),
                Path.Combine(Application.streamingAssetsPath, "ffmpeg.exe")
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                if (File.Exists(candidates[i]))
                {
                    return _ffmpegResolvedPath = candidates[i];
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the saved JPEG path, or an empty string when there is no program texture or
        /// capture throws. The record then simply has no thumbnail.
        /// </summary>
        private string CaptureHighlightThumbnail(string highlightId)
        {
            if (programOutputProvider == null || programOutputProvider.ProgramRenderTexture == null)
            {
                return string.Empty;
            }

            RenderTexture source = programOutputProvider.ProgramRenderTexture;
            int targetWidth = Mathf.Max(64, thumbnailWidth);
            int targetHeight = Mathf.Max(64, thumbnailHeight);
            int quality = Mathf.Clamp(thumbnailJpegQuality, 1, 100);

            string thumbsFolder = HighlightsPathUtility.GetThumbsFolder(_matchFolderName);
            if (!Directory.Exists(thumbsFolder))
            {
                Directory.CreateDirectory(thumbsFolder);
            }

            string filePath = Path.Combine(thumbsFolder, highlightId + ".jpg");

            // ReadPixels reads from RenderTexture.active, so the caller's active target is saved
            // here and restored in finally.
            RenderTexture previousRt = RenderTexture.active;
            RenderTexture scratchRt = null;
            Texture2D thumbTexture = null;

            try
            {
                scratchRt = RenderTexture.GetTemporary(targetWidth, targetHeight, 0, RenderTextureFormat.ARGB32);
                scratchRt.filterMode = FilterMode.Bilinear;

                // Crops around the centre to the target aspect. A 1440x1080 source (1.333) into
                // 640x360 (1.778) gives scale.y 0.75 and offset.y 0.125, keeping the middle three
                // quarters of the rows. A 2560x1080 source (2.370) gives scale.x 0.75 and offset.x
                // 0.125 instead.
                if (cropThumbnailTo16x9)
                {
                    float sourceAspect = (float)source.width / Mathf.Max(1, source.height);
                    float targetAspect = (float)targetWidth / Mathf.Max(1, targetHeight);

                    Vector2 scale = Vector2.one;
                    Vector2 offset = Vector2.zero;

                    if (sourceAspect > targetAspect)
                    {
                        scale.x = targetAspect / sourceAspect;
                        offset.x = (1f - scale.x) * 0.5f;
                    }
                    else if (sourceAspect < targetAspect)
                    {
                        scale.y = sourceAspect / targetAspect;
                        offset.y = (1f - scale.y) * 0.5f;
                    }

                    Graphics.Blit(source, scratchRt, scale, offset);
                }
                else
                {
                    Graphics.Blit(source, scratchRt);
                }

                RenderTexture.active = scratchRt;
                // RGB24 leaves out alpha, which JPEG cannot store anyway.
                thumbTexture = new Texture2D(targetWidth, targetHeight, TextureFormat.RGB24, false);
                thumbTexture.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
                thumbTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                byte[] jpgBytes = thumbTexture.EncodeToJPG(quality);
                File.WriteAllBytes(filePath, jpgBytes);
                return filePath;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[HighlightBootstrap] Failed to capture highlight thumbnail: " + ex);
                return string.Empty;
            }
            finally
            {
                // Runs on success and failure alike, so the temporary render texture and the
                // readback texture are released even when encoding or writing the file throws.
                RenderTexture.active = previousRt;

                if (scratchRt != null)
                {
                    RenderTexture.ReleaseTemporary(scratchRt);
                }

                if (thumbTexture != null)
                {
                    // Destroy is used during play and DestroyImmediate otherwise, because Unity
                    // defers or forbids Destroy outside play mode.
                    if (Application.isPlaying)
                    {
                        Destroy(thumbTexture);
                    }
                    else
                    {
                        DestroyImmediate(thumbTexture);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty string for a blank path, a missing file, an empty file or a read error,
        /// so the draft always gets a string.
        /// </summary>
        private static string ReadThumbnailAsBase64(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return string.Empty;
                }

                byte[] bytes = File.ReadAllBytes(filePath);
                if (bytes == null || bytes.Length == 0)
                {
                    return string.Empty;
                }

                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[HighlightBootstrap] Failed to read thumbnail for upload: " + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Silently does nothing while a run is in progress or when the API client, sync manager or
        /// library is missing.
        /// </summary>
        public void SubmitPendingHighlights()
        {
            if (_isSubmitting || apiClient == null || syncManager == null || _library == null)
            {
                return;
            }

            StartCoroutine(SubmitPendingHighlightsRoutine());
        }

        private IEnumerator SubmitPendingHighlightsRoutine()
        {
            _isSubmitting = true;

            // The index is reread from disk before selecting records, so this pass starts from the
            // stored state.
            _library.LoadIndex();

            double now = GetCurrentClipTimelineSeconds();

            // The pending list is taken before the loop below changes any status, so it holds
            // every record whose post-roll has passed and that the server has not yet "Saved",
            // whatever its upload status, so a later YouTube upload does not make it pending again.
            var pending = _library.GetAll()
                .Where(r => r != null &&
                            !string.Equals(r.remoteProcessingStatus, "Saved", StringComparison.OrdinalIgnoreCase) &&
                            r.clipEndSeconds <= now)
                .ToList();

            // Records whose post-roll has passed move from "PendingPostRoll" to
            // "PendingSubmission" here, and AddOrUpdate writes each move to the index.
            foreach (var r in _library.GetAll())
            {
                if (r == null)
                {
                    continue;
                }

                if (string.Equals(r.uploadStatus, "PendingPostRoll", StringComparison.OrdinalIgnoreCase) &&
                    r.clipEndSeconds <= now)
                {
                    r.uploadStatus = "PendingSubmission";
                    _library.AddOrUpdate(r, reloadBeforeWrite: false);
                }
            }

            // With nothing pending, the run ends here, but the PendingPostRoll moves above are
            // still written to the index.
            if (pending.Count == 0)
            {
                _isSubmitting = false;
                yield break;
            }

            // The current broadcast ids are preferred. When blank, the first pending record
            // carrying a value supplies them.
            string sourceVideoId = broadcastPanelController != null ? broadcastPanelController.CurrentYouTubeVideoId : string.Empty;
            string sourceWatchUrl = broadcastPanelController != null ? broadcastPanelController.CurrentYouTubeWatchUrl : string.Empty;

            if (string.IsNullOrWhiteSpace(sourceVideoId))
            {
                sourceVideoId = pending.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.sourceVideoId))?.sourceVideoId ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(sourceWatchUrl))
            {
                sourceWatchUrl = pending.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.sourceVideoUrl))?.sourceVideoUrl ?? string.Empty;
            }

            // With no match id on any pending record, a new GUID is made on each run, so each such
            // run registers a different match.
            string matchId = pending.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.matchId))?.matchId
                             ?? Guid.NewGuid().ToString("N");

            string matchTitle = pending.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.matchTitle))?.matchTitle
                                ?? "JalriTor Match";

            // The sport comes from the first pending record only; the fallback "Cricket" applies
            // when none is present.
            string sport = pending.FirstOrDefault()?.sportType.ToString() ?? "Cricket";

            Debug.Log($"[HighlightBootstrap] Pending highlight count: {pending.Count}");
            Debug.Log($"[HighlightBootstrap] sourceVideoId: '{sourceVideoId}'");
            Debug.Log($"[HighlightBootstrap] sourceWatchUrl: '{sourceWatchUrl}'");
            Debug.Log($"[HighlightBootstrap] matchId: '{matchId}'");
            Debug.Log($"[HighlightBootstrap] matchTitle: '{matchTitle}'");

            // Without a source video id the match cannot be registered, so every pending record is
            // marked Failed. Failed is not Saved, so the records are selected again on the next
            // run.
            if (string.IsNullOrWhiteSpace(sourceVideoId))
            {
                foreach (var r in pending)
                {
                    r.remoteProcessingStatus = "Failed";
                    r.remoteError = "Missing YouTube source video ID.";
                    _library.AddOrUpdate(r, reloadBeforeWrite: false);
                }

                _isSubmitting = false;
                ShowToast(highlightSubmitFailMessage, UiToast.ToastType.Warning);
                yield break;
            }

            RegisterMatchResponse registerResponse = null;
            string registerError = null;

            // Yields on the client's coroutine. The callbacks only store the result in locals,
            // which are checked after it finishes.
            yield return apiClient.RegisterMatch(
                new RegisterMatchRequest
                {
                    matchId = matchId,
                    userId = !string.IsNullOrWhiteSpace(requestedByUserId) ? requestedByUserId : apiClient.Config.userId,
                    sport = sport,
                    title = matchTitle,
                    clubId = clubId,
                    clubName = clubName,
                    youtubeVideoId = sourceVideoId,
                    youtubeVideoUrl = sourceWatchUrl,
                    youtubeChannelId = apiClient.Config != null ? apiClient.Config.youtubeChannelId : string.Empty,
                    endedUtc = DateTime.UtcNow.ToString("o")
                },
                response => registerResponse = response,
                err => registerError = err
            );

            Debug.Log($"[HighlightBootstrap] RegisterMatch response success: {registerResponse != null && registerResponse.success}");
            Debug.Log($"[HighlightBootstrap] RegisterMatch error: {registerError}");

            // A reported error, a missing response or success set to false all count as failure,
            // and each one fails every pending record for this run.
            if (!string.IsNullOrWhiteSpace(registerError) || registerResponse == null || !registerResponse.success)
            {
                foreach (var r in pending)
                {
                    r.remoteProcessingStatus = "Failed";
                    r.remoteError = string.IsNullOrWhiteSpace(registerError) ? "Failed to register match." : registerError;
                    _library.AddOrUpdate(r, reloadBeforeWrite: false);
                }

                _isSubmitting = false;
                ShowToast(highlightSubmitFailMessage, UiToast.ToastType.Warning);
                yield break;
            }

            SaveHighlightsResponse saveResponse = null;
            string saveError = null;

            // Limits the sync manager to the drafts whose records were selected here. Records
            // without a highlightId are left out of the set but are still marked afterwards.
            var submitIds = new HashSet<string>(
                pending
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.highlightId))
                    .Select(r => r.highlightId));

            yield return syncManager.SubmitAllPendingHighlights(
                matchId,
                sourceVideoId,
                sourceWatchUrl,
                sport,
                submitIds,
                response => saveResponse = response,
                err => saveError = err
            );

            // A transport error or an empty response fails every pending record. A response with
            // an empty accepted list instead falls through and fails them one by one.
            if (!string.IsNullOrWhiteSpace(saveError) || saveResponse == null)
            {
                foreach (var r in pending)
                {
                    r.remoteProcessingStatus = "Failed";
                    r.remoteError = string.IsNullOrWhiteSpace(saveError) ? "No server response." : saveError;
                    _library.AddOrUpdate(r, reloadBeforeWrite: false);
                }

                _isSubmitting = false;
                ShowToast(highlightSubmitFailMessage, UiToast.ToastType.Warning);
                yield break;
            }

            // The id set decides acceptance, and the dictionary supplies the server's thumbnail
            // URL for accepted ids.
            var acceptedIds = new HashSet<string>(
                (saveResponse.accepted != null)
                    ? saveResponse.accepted.Where(a => a != null && !string.IsNullOrWhiteSpace(a.highlightId)).Select(a => a.highlightId)
                    : Enumerable.Empty<string>());

            var acceptedById = (saveResponse.accepted != null)
                ? saveResponse.accepted
                    .Where(a => a != null && !string.IsNullOrWhiteSpace(a.highlightId))
                    .ToDictionary(a => a.highlightId, a => a)
                : new Dictionary<string, AcceptedHighlight>();

            // Maps each rejected id to the server's error text, so a failed record can store that
            // reason.
            var rejectedById = (saveResponse.rejected != null)
                ? saveResponse.rejected
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.highlightId))
                    .ToDictionary(r => r.highlightId, r => r.error)
                : new Dictionary<string, string>();

            bool anyFailure = false;

            // A record counts as saved only if the server lists its id in accepted. Ids missing
            // from both lists are marked Failed with a generic message, and since their status is
            // not "Saved" they are retried on the next run.
            foreach (var record in pending)
            {
                // Only accepted records advance uploadStatus to "SubmittedToServer". A failed
                // record keeps its previous uploadStatus.
                if (acceptedIds.Contains(record.id))
                {
                    record.remoteProcessingStatus = "Saved";
                    record.remoteSubmittedUtc = DateTime.UtcNow.ToString("o");
                    record.remoteError = string.Empty;
                    record.uploadStatus = "SubmittedToServer";

                    if (acceptedById.TryGetValue(record.id, out var acceptedHighlight) &&
                        !string.IsNullOrWhiteSpace(acceptedHighlight.remoteThumbnailUrl))
                    {
                        record.remoteThumbnailUrl = acceptedHighlight.remoteThumbnailUrl;
                    }
                }
                else
                {
                    anyFailure = true;
                    record.remoteProcessingStatus = "Failed";
                    record.remoteError = rejectedById.TryGetValue(record.id, out string err)
                        ? err
                        : "Highlight was not accepted by the server.";
                }

                _library.AddOrUpdate(record, reloadBeforeWrite: false);
            }

            Debug.Log($"[HighlightBootstrap] SaveHighlights error: {saveError}");
            Debug.Log($"[HighlightBootstrap] SaveHighlights response null? {saveResponse == null}");
            if (saveResponse != null)
            {
                Debug.Log($"[HighlightBootstrap] Accepted: {(saveResponse.accepted != null ? saveResponse.accepted.Count : 0)}");
                Debug.Log($"[HighlightBootstrap] Rejected: {(saveResponse.rejected != null ? saveResponse.rejected.Count : 0)}");
            }

            // The flag is cleared before the toast, so a new submission can start as soon as this
            // run reports.
            _isSubmitting = false;
            ShowToast(anyFailure ? highlightSubmitFailMessage : highlightSubmitSuccessMessage,
                      anyFailure ? UiToast.ToastType.Warning : UiToast.ToastType.Success);
        }

        /// <summary>
        /// With a broadcast start time set, returns seconds since that start, clamped at 0: a start
        /// 90 seconds ago gives 90. Otherwise it falls back to realtime since the app started. Clip
        /// times are only comparable when both come from the same branch.
        /// </summary>
        private double GetCurrentClipTimelineSeconds()
        {
            DateTime startUtc = BroadcastPanelController.BroadcastStartUtc;
            if (startUtc > DateTime.MinValue)
            {
                return Math.Max(0, (DateTime.UtcNow - startUtc).TotalSeconds);
            }

            return Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Records still in post-roll whose end lies after the stop are cut at the stop. A 85–105
        /// clip stopped at 102 becomes 85–102 with duration 17. A stop before the clip start gives
        /// start + 0.1 and duration 0.1, so the end stays after the start.
        /// </summary>
        private void FinalizePendingHighlightsAtStop(double stopTime)
        {
            if (_library == null)
            {
                return;
            }

            _library.LoadIndex();

            var allRecords = _library.GetAll();
            if (allRecords == null)
            {
                return;
            }

            foreach (var record in allRecords)
            {
                if (record == null)
                {
                    continue;
                }

                if (!string.Equals(record.uploadStatus, "PendingPostRoll", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Records whose end is already at or before the stop keep their timing and status;
                // the next submission pass moves them.
                if (record.clipEndSeconds <= stopTime)
                {
                    continue;
                }

                record.clipEndSeconds = Math.Max(record.clipStartSeconds + 0.1, stopTime);
                record.durationSeconds = Math.Max(0.1, record.clipEndSeconds - record.clipStartSeconds);
                record.uploadStatus = "PendingSubmission";
                _library.AddOrUpdate(record, reloadBeforeWrite: false);
            }
        }

        public void BeginSourceSwitch()
        {
        }

        public void EndSourceSwitch()
        {
        }

        /// <summary>
        /// With no toast assigned, messages are dropped without error.
        /// </summary>
        private void ShowToast(string message, UiToast.ToastType type)
        {
            if (toast != null)
            {
                toast.Show(message, type);
            }
        }

        /// <summary>
        /// Yields at most two names: for each role, the first non-blank candidate member found on
        /// the snapshot. A name equal to the first one is not added twice.
        /// </summary>
        private static List<string> BuildPlayers(MatchContextSnapshot ctx)
        {
            var list = new List<string>();

            AddIfPresent(list, TryGetContextString(ctx, "primaryPlayerName", "batsmanName", "strikerName", "playerName", "primaryPlayer"));
            AddIfPresent(list, TryGetContextString(ctx, "secondaryPlayerName", "bowlerName", "nonStrikerName", "secondaryPlayer"));

            return list;
        }

        /// <summary>
        /// Keeps the order event type, teamA, teamB, skipping blanks. Duplicates are not removed,
        /// so equal team names appear twice.
        /// </summary>
        private static List<string> BuildTags(MatchContextSnapshot ctx)
        {
            var list = new List<string>();

            if (!string.IsNullOrWhiteSpace(ctx.eventType))
            {
                list.Add(ctx.eventType);
            }

            if (!string.IsNullOrWhiteSpace(ctx.teamA))
            {
                list.Add(ctx.teamA);
            }

            if (!string.IsNullOrWhiteSpace(ctx.teamB))
            {
                list.Add(ctx.teamB);
            }

            return list;
        }

        /// <summary>
        /// Joins the non-blank parts with " | ". For example, title "A v B", teams "A" and "B", no
        /// player names and event "Six" give "A v B | A | B | Six".
        /// </summary>
        private static string BuildDescription(MatchContextSnapshot ctx)
        {
            string primaryPlayer = TryGetContextString(ctx, "primaryPlayerName", "batsmanName", "strikerName", "playerName", "primaryPlayer");
            string secondaryPlayer = TryGetContextString(ctx, "secondaryPlayerName", "bowlerName", "nonStrikerName", "secondaryPlayer");

            return string.Join(" | ", new[]
            {
                ctx.matchTitle,
                ctx.teamA,
                ctx.teamB,
                primaryPlayer,
                secondaryPlayer,
                ctx.eventType
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        /// <summary>
        /// Contains uses ordinal string equality, so names that differ only in case are both kept.
        /// </summary>
        private static void AddIfPresent(List<string> values, string candidate)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                return;
            }

            if (!values.Contains(candidate))
            {
                values.Add(candidate);
            }
        }

        /// <summary>
        /// Checks the names in order and returns the first non-blank string value. For each name, a
        /// public property is checked before a public field. Names are matched case-sensitively,
        /// and members that are missing or not of type string are skipped. An empty string means no
        /// candidate matched.
        /// </summary>
        private static string TryGetContextString(object context, params string[] memberNames)
        {
            if (context == null || memberNames == null)
            {
                return string.Empty;
            }

            Type type = context.GetType();

            foreach (string memberName in memberNames)
            {
                if (string.IsNullOrWhiteSpace(memberName))
                {
                    continue;
                }

                PropertyInfo property = type.GetProperty(memberName);
                if (property != null && property.PropertyType == typeof(string))
                {
                    string value = property.GetValue(context, null) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }

                FieldInfo field = type.GetField(memberName);
                if (field != null && field.FieldType == typeof(string))
                {
                    string value = field.GetValue(context) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value;
                    }
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Runs at most once, whichever of quit, disable or destroy comes first. Stopping both
        /// coroutines before the pipeline means no new submit or post-roll wait starts during
        /// teardown.
        /// </summary>
        private void BeginShutdown()
        {
            if (_shutdownHandled)
            {
                return;
            }

            _shutdownHandled = true;

            if (_pendingSubmitCoroutine != null)
            {
                StopCoroutine(_pendingSubmitCoroutine);
                _pendingSubmitCoroutine = null;
            }

            if (_autoSyncCoroutine != null)
            {
                StopCoroutine(_autoSyncCoroutine);
                _autoSyncCoroutine = null;
            }

            StopLocalHighlightPipeline();

            if (_highlightManager != null)
            {
                _highlightManager.HighlightClipBuilt -= HandleLocalHighlightClipBuilt;
            }

            // Clearing both flags makes CanQuickSaveHighlight false, so any later marking attempt
            // only shows the not-streaming toast.
            IsSourceActive = false;
            IsLiveBroadcastActive = false;
        }

        private void OnApplicationQuit()
        {
            // The quitting flag is set before shutdown so both loops see it as well.
            _applicationQuitting = true;
            BeginShutdown();
        }

        /// <summary>
        /// Nothing here clears _shutdownHandled, so once disabled the component keeps ignoring
        /// SetSourceActive and SetLiveBroadcastActive, even after it is enabled again.
        /// </summary>
        private void OnDisable()
        {
            BeginShutdown();
        }

        private void OnDestroy()
        {
            BeginShutdown();
        }
    }
}

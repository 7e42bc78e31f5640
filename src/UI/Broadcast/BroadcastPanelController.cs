/*
 * Drives a live-broadcast control panel: it turns button clicks into starting, resuming and
 * stopping an RTMP stream and keeps a video source ready for it. For YouTube ingest it also
 * creates or reuses a YouTube broadcast and moves it to live once YouTube reports the stream
 * active. Settings and a recovery record are stored as JSON in PlayerPrefs. Most handlers reload
 * settings, change them, save them, then call the Refresh methods, which recompute button, share,
 * highlight, overlay and blocker state from a small set of flags. Update runs those refreshes
 * every frame and, while streaming is requested, polls the streamer at statusPollHz and the
 * YouTube API at most every five seconds. Stop runs as a coroutine that waits one frame before
 * tearing down transport and clearing the stored YouTube IDs, so the next Start creates a fresh
 * broadcast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using AdmiraalIT.Video;
using JalriTor.Core.YouTube;
using JalriTor.Highlights;
using JalriTor.Video;
using JalriTor.UI.Common;
using UnityEngine;
using UnityEngine.UI;
using JalriTor.UI.Sources;
using JalriTor.Highlights.Remote;

namespace JalriTor.UI.Broadcast
{
    public class BroadcastPanelController : MonoBehaviour
    {
        /// <summary>
        /// Resolved from the same GameObject in Awake when left empty. HookUI, the source-switch
        /// handlers and most status paths use it without a null check, so the panel needs it
        /// present.
        /// </summary>
        [SerializeField] private BroadcastPanelView view;

        /// <summary>
        /// Encoder and transport component; Awake falls back to the first one in the scene.
        /// StartBroadcast and ResumeBroadcast refuse to run while it is missing.
        /// </summary>
        [SerializeField] private Streamer streamer;

        [SerializeField] private MicrophoneCaptureController microphoneCaptureController;

        /// <summary>
        /// When present, ApplySettingsToStreamer switches the streamer to render-pipeline capture
        /// and sizes this provider's output; when absent the streamer captures on its own.
        /// </summary>
        [SerializeField] private ProgramOutputProvider programOutputProvider; // assign your render-pipeline provider component
        /// <summary>
        /// Awake adds this component to the GameObject if none is assigned or found, and
        /// StopBroadcastTransport stops it whenever it reports running.
        /// </summary>
        [SerializeField] private FfmpegRtspToYoutubeRelay ffmpegRtspToYoutubeRelay;

        [Header("Video Source")]
        [SerializeField] private MonoBehaviour sourceProviderBehaviour;
        private IVideoSourceProvider sourceProvider;

        [Header("Capture Override")]
        [SerializeField] private Camera streamCaptureCameraOverride;

        [Header("Overlay Controls")]
        [SerializeField] private List<Selectable> overlayControls = new List<Selectable>();
        [SerializeField] private List<Transform> overlayControlRoots = new List<Transform>();

        /// <summary>
        /// Working copy of the persisted broadcast settings. LoadSettings replaces it from
        /// PlayerPrefs whenever RefreshButtons runs, so any change made to it must go through
        /// SaveSettings first or the next refresh discards it.
        /// </summary>
        private BroadcastSettings settings = new BroadcastSettings();

        [Header("Source Settings")]
        [SerializeField] private GameObject sourceSettingsModal;
        [SerializeField] private SourceSettingsModalController sourceSettingsController;
        /// <summary>
        /// When assigned, it owns the selector's interactable state during source switches and is
        /// asked to reload its list after settings change.
        /// </summary>
        [SerializeField] private SourceQuickSelectController sourceQuickSelectController;
        /// <summary>
        /// Preferred over the view's own settings modal; resolved lazily, including inactive
        /// objects, when not assigned.
        /// </summary>
        [SerializeField] private GlobalSettingsCanvasController globalSettingsCanvas;

        /// <summary>
        /// Created through YouTubeApiRuntime.ResolveOrCreate when unassigned. It holds the saved
        /// broadcast info that SyncYouTubeIdsFromApiToSettings merges into settings.
        /// </summary>
        [SerializeField] private YouTubeApi youtubeApi;

        [Header("Polling")]
        [SerializeField] private float statusPollHz = 4f;

        [Header("Start Behavior")]
        [SerializeField] private bool alwaysCreateFreshYouTubeBroadcastOnStart = true;

        /// <summary>
        /// Told when the broadcast and the source become active or inactive, and asked whether a
        /// highlight can be saved right now.
        /// </summary>
        [SerializeField] private HighlightBootstrap highlightBootstrap;
        /// <summary>
        /// Its Button gets OnClickShare in HookUI; RefreshShareButtonState decides whether it is
        /// shown.
        /// </summary>
        [SerializeField] private GameObject shareButtonObject;

        [Header("Highlights UI")]
        [SerializeField] private GameObject saveHighlightButtonObject;
        [SerializeField] private GameObject highlightSavedAlertObject;
        /// <summary>
        /// Seconds the saved-highlight alert stays visible, in real time; values below 0.5 are
        /// raised to 0.5.
        /// </summary>
        [SerializeField] private float highlightSavedAlertSeconds = 2f;
        [SerializeField] private UiToast toast;

        [Header("Trial Streaming")]
        [SerializeField] private float unlicensedYoutubeTrialSeconds = 900f;

        private Coroutine _highlightSavedAlertRoutine;
        /// <summary>
        /// Unscaled time of the next streamer poll; Update moves it forward by 1/statusPollHz on
        /// each poll.
        /// </summary>
        private float _nextPollTime;

        private bool _userRequestedStreaming;  // Streaming Now button pressed
        private bool _connectedToRtmp;         // ADMiraal connection state (not reliable)
        /// <summary>
        /// Cached watch URL for share, copy and open. LoadSettings blanks it while not streaming,
        /// and RefreshShareButtonState refills it from the best available source.
        /// </summary>
        private string _youtubeWatchUrl;

        // Debounce kbps to avoid 0 flashes
        private int _liveKbpsConfirmCount = 0;
        /// <summary>
        /// Counts consecutive polls below LIVE_MIN_KBPS. Each increment of one counter zeroes the
        /// other, so at most one is non-zero.
        /// </summary>
        private int _deadKbpsConfirmCount = 0;

        /// <summary>
        /// At 4 polls per second, two qualifying polls are about 0.5 s of sustained bitrate before
        /// the connection is treated as real.
        /// </summary>
        private const int LIVE_CONFIRM_POLLS = 2;
        private const int DEAD_CONFIRM_POLLS = 3;
        private const float LIVE_MIN_KBPS = 200f;
        /// <summary>
        /// Read-only views for other components. The video ID, transition flag and diagnostics line
        /// are recomputed on every read.
        /// </summary>
        public string CurrentYouTubeWatchUrl => _youtubeWatchUrl ?? string.Empty;
        public string CurrentYouTubeVideoId => ExtractYouTubeVideoId();
        public bool IsStreamingOrLiveRequested => _userRequestedStreaming || _connectedToRtmp || _youtubeWentLive;
        public bool IsYouTubeLive => _youtubeWentLive;
        public bool ConnectedToRtmp => _connectedToRtmp;
        public bool IsYouTubeTransitioningToLive => IsTransitioningToYouTubeLive();
        public string CurrentBroadcastDiagnostics => BuildBroadcastDiagnostics();

        /// <summary>
        /// Static, so every instance and all other code see the same value. DateTime.MinValue means
        /// no broadcast start is known. Saving, loading and clearing the recovery record, and
        /// start-time recovery, all set it.
        /// </summary>
        public static DateTime BroadcastStartUtc { get; private set; } = DateTime.MinValue;
        // Track YouTube state so we can show a final "LIVE" label
        private bool _youtubeWentLive;

        // Stop messages from being overwritten by polling
        private float _statusLockUntil;
        /// <summary>
        /// PollStreamerStatus returns early until unscaled time passes the lock time.
        /// SetStatusLocked sets both fields.
        /// </summary>
        private string _lockedStatus;

        // YouTube polling
        private float _nextYouTubePollTime;
        /// <summary>
        /// YouTube is polled at most once every 5 s. A live transition is not attempted again until
        /// 8 s after the previous attempt.
        /// </summary>
        private const float YOUTUBE_POLL_SECONDS = 5f;
        private const float YOUTUBE_TRANSITION_RETRY_SECONDS = 8f;
        /// <summary>
        /// Stops a second live-transition request while one is still awaiting. It also counts as
        /// transitioning for button, overlay and highlight locks.
        /// </summary>
        private bool _youtubeTransitionToLiveInProgress;
        private float _nextYouTubeTransitionAttemptTime;
        /// <summary>
        /// Last values seen, kept for the diagnostics line and the blocker message; blank values
        /// are shown as unknown, or none for the transition.
        /// </summary>
        private string _lastYoutubeLife = "";
        private string _lastYoutubeStreamStatus = "";
        private string _lastTransitionAttemptSummary = "none";
        private string _lastStreamerState = "unknown";
        private string _lastStreamerKbps = "unknown";
        private string _lastSourceState = "unknown";

        // Persist stream recovery across scene reloads / website bounce
        private const string BroadcastRecoveryPrefsKey = "BroadcastRecoveryState";
        /// <summary>
        /// Loaded in Awake. It becomes null if the stored JSON does not parse, and the recovery and
        /// fresh-start code check for that.
        /// </summary>
        private BroadcastRecoveryState _recoveryState = new BroadcastRecoveryState();
        /// <summary>
        /// True only after start-time recovery finds a broadcast whose lifecycle is recoverable. It
        /// selects the Resume button and is the gate ResumeBroadcast checks.
        /// </summary>
        private bool _resumeAvailable;

        /// <summary>
        /// Set while InitializePanelDeferred runs, so OnEnable does not start it twice and
        /// RefreshButtons leaves the status text alone meanwhile.
        /// </summary>
        private bool _isInitializingPanel;
        /// <summary>
        /// Last values pushed to the UI; null means nothing has been pushed yet, so the next
        /// refresh always applies.
        /// </summary>
        private bool? _lastOverlayControlsEnabledState;
        private bool? _lastStreamStateBlockerVisible;
        private string _lastStreamStateBlockerMessage;

        /// <summary>
        /// Source-switch guard. The selector stays locked at least 0.75 s after BeginSourceSwitch
        /// and at most 8 s; after that ProcessSourceSwitchGuard unlocks it even without a ready
        /// source.
        /// </summary>
        private bool _sourceSwitchInProgress;
        private float _sourceSwitchLockUntil;
        private float _sourceSwitchFailSafeUntil;
        private const float SOURCE_SWITCH_LOCK_SECONDS = 0.75f;
        private const float SOURCE_SWITCH_FAILSAFE_SECONDS = 8f;
        /// <summary>
        /// Trial state. The deadline is in unscaled seconds and is zero when no trial runs.
        /// </summary>
        private bool _unlicensedYoutubeTrialActive;
        private float _unlicensedYoutubeTrialDeadline;
        /// <summary>
        /// True only while StopBroadcastAfterTrialLimit issues the stop, so the trial check skips
        /// during that call.
        /// </summary>
        private bool _stoppingAfterTrialLimit;
        /// <summary>
        /// Non-null while the stop coroutine runs. StopBroadcast ignores repeated calls until it is
        /// cleared, and the blocker shows Stopping stream meanwhile.
        /// </summary>
        private Coroutine _stopBroadcastRoutine;
        /// <summary>
        /// Set around each await in Start and Resume so the blocker overlay shows progress text; a
        /// call that passes no message keeps the previous one.
        /// </summary>
        private bool _streamStartupInProgress;
        private string _streamStartupMessage = "Starting stream...";

        /// <summary>
        /// Uses the cached watch URL, falling back to the saved setting. A query part such as
        /// v=abc&amp;t=5 gives abc, because the text after the first v= is cut at the next
        /// ampersand. Otherwise, an absolute URL whose path starts with embed gives the next
        /// segment, and a youtu.be host gives the first path segment. Anything else, or an
        /// exception while parsing, yields an empty string.
        /// </summary>
        private string ExtractYouTubeVideoId()
        {
            var url = _youtubeWatchUrl;
            if (string.IsNullOrWhiteSpace(url) && settings != null)
            {
                url = settings.youtubeWatchUrl;
            }

            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            try
            {
                // The search ignores case and matches v= anywhere in the text, so it is tried
                // before any URI parsing.
                var vIndex = url.IndexOf("v=", StringComparison.OrdinalIgnoreCase);
                if (vIndex >= 0)
                {
                    var value = url.Substring(vIndex + 2);
                    var ampIndex = value.IndexOf('&');
                    if (ampIndex >= 0)
                    {
                        value = value.Substring(0, ampIndex);
                    }

                    return value.Trim();
                }

                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    var path = uri.AbsolutePath.Trim('/');
                    var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && string.Equals(parts[0], "embed", StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[1];
                    }

                    if (parts.Length >= 1 && string.Equals(uri.Host, "youtu.be", StringComparison.OrdinalIgnoreCase))
                    {
                        return parts[0];
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds one pipe-separated line from the last polled values, e.g. RTMP=connected |
        /// Streamer=Connected | Kbps=6800 | Source=ready=True,playing=True | YT stream=active | YT
        /// life=liveStarting | Transition=requested.
        /// </summary>
        private string BuildBroadcastDiagnostics()
        {
            var rtmpState = _connectedToRtmp ? "connected" : "not-connected";
            var streamStatus = string.IsNullOrWhiteSpace(_lastYoutubeStreamStatus) ? "unknown" : _lastYoutubeStreamStatus;
            var lifeStatus = string.IsNullOrWhiteSpace(_lastYoutubeLife) ? "unknown" : _lastYoutubeLife;
            var transitionStatus = string.IsNullOrWhiteSpace(_lastTransitionAttemptSummary) ? "none" : _lastTransitionAttemptSummary;
            var streamerState = string.IsNullOrWhiteSpace(_lastStreamerState) ? "unknown" : _lastStreamerState;
            var streamerKbps = string.IsNullOrWhiteSpace(_lastStreamerKbps) ? "unknown" : _lastStreamerKbps;
            var sourceState = string.IsNullOrWhiteSpace(_lastSourceState) ? "unknown" : _lastSourceState;

            return
                $"RTMP={rtmpState} | Streamer={streamerState} | Kbps={streamerKbps} | Source={sourceState} | " +
                $"YT stream={streamStatus} | YT life={lifeStatus} | Transition={transitionStatus}";
        }

        /// <summary>
        /// Shows the message with the diagnostics line under it, or the diagnostics alone when the
        /// message is blank. It writes to the view directly and does not look at the status lock.
        /// </summary>
        private void SetStatusWithDiagnostics(string message)
        {
            if (view == null)
            {
                return;
            }

            var diagnostics = BuildBroadcastDiagnostics();
            if (string.IsNullOrWhiteSpace(message))
            {
                view.SetStatus(diagnostics);
                return;
            }

            view.SetStatus($"{message}\n{diagnostics}");
        }

        /// <summary>
        /// Fills unassigned references by lookup, wires the buttons, then loads settings and the
        /// recovery record before merging any IDs the YouTube API has saved. Missing pieces are
        /// only logged and the panel still runs. The Refresh calls at the end set the initial
        /// button, overlay and mic state.
        /// </summary>
        private void Awake()
        {
            if (!view) view = GetComponent<BroadcastPanelView>();
            if (!streamer) streamer = FindFirstObjectByType<Streamer>();
            if (!microphoneCaptureController) microphoneCaptureController = FindFirstObjectByType<MicrophoneCaptureController>(FindObjectsInactive.Include);
            if (!programOutputProvider) programOutputProvider = FindFirstObjectByType<ProgramOutputProvider>(FindObjectsInactive.Include);
            if (!ffmpegRtspToYoutubeRelay) ffmpegRtspToYoutubeRelay = GetComponent<FfmpegRtspToYoutubeRelay>();
            if (!youtubeApi) youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            if (!highlightBootstrap) highlightBootstrap = FindFirstObjectByType<HighlightBootstrap>();
            if (!toast) toast = FindFirstObjectByType<UiToast>(FindObjectsInactive.Include);
            // The cast yields null when the assigned component does not implement the interface;
            // ResolveSourceProvider tries again later.
            if (sourceProviderBehaviour != null) sourceProvider = sourceProviderBehaviour as IVideoSourceProvider;

            // HookUI reads the view's fields without a null check, so the view must already be
            // resolved here.
            HookUI();
            // Settings load before the recovery record and the API sync, because the sync writes
            // into the loaded settings and saves them if anything changed.
            LoadSettings();
            LoadRecoveryState();

            // The saved watch URL is shown at first, but OnEnable, which Unity runs after Awake on
            // an active object, blanks it again.
            _youtubeWatchUrl = settings != null ? settings.youtubeWatchUrl : "";
            if (view != null) view.SetYouTubeUrl(_youtubeWatchUrl);
            SyncYouTubeIdsFromApiToSettings(saveIfChanged: true);

            if (!streamer) Debug.LogWarning("[BroadcastPanelController] Streamer not found in scene.");
            if (!microphoneCaptureController) Debug.LogWarning("[BroadcastPanelController] MicrophoneCaptureController not found in scene.");
            if (!youtubeApi) Debug.LogWarning("[BroadcastPanelController] YouTubeApi not found in scene.");
            if (!globalSettingsCanvas) globalSettingsCanvas = GlobalSettingsCanvasController.Resolve(includeInactive: true);
            if (!sourceSettingsController) Debug.LogWarning("[BroadcastPanelController] SourceSettingsModalController not assigned.");
            if (!sourceQuickSelectController) Debug.LogWarning("[BroadcastPanelController] SourceQuickSelectController not assigned.");
            if (!sourceSettingsModal) Debug.LogWarning("[BroadcastPanelController] Source settings modal not assigned.");
            if (highlightSavedAlertObject != null) highlightSavedAlertObject.SetActive(false);
            if (ffmpegRtspToYoutubeRelay == null) ffmpegRtspToYoutubeRelay = gameObject.AddComponent<FfmpegRtspToYoutubeRelay>();

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            RefreshStreamStateBlocker();
            SyncMicToggleState();
        }

        /// <summary>
        /// Each enable starts from a not-streaming, not-live state with the URL display blanked. It
        /// then schedules the deferred initialisation unless one is already running.
        /// </summary>
        private void OnEnable()
        {
            ResetStreamStateBlocker();
            _userRequestedStreaming = false;
            _connectedToRtmp = false;
            _youtubeWentLive = false;
            _youtubeWatchUrl = "";
            _nextYouTubeTransitionAttemptTime = 0f;
            UpdateBroadcastRuntimeState();

            if (view != null) view.SetYouTubeUrl("");
            SyncMicToggleState();

            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            RefreshStreamStateBlocker();

            if (!_isInitializingPanel)
            {
                StartCoroutine(InitializePanelDeferred());
            }
        }

        /// <summary>
        /// Hides the blocker overlay when the application quits.
        /// </summary>
        private void OnApplicationQuit()
        {
            ResetStreamStateBlocker();
        }

        /// <summary>
        /// Hides the blocker overlay when the panel is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ResetStreamStateBlocker();
        }

        /// <summary>
        /// Shows the loading blocker and waits two frames so other components can finish their own
        /// setup. It then reloads settings, merges saved API IDs without saving, reloads the source
        /// list and recomputes all UI state.
        /// </summary>
        private IEnumerator InitializePanelDeferred()
        {
            // A second call while one runs would double the reload work, so it exits at once.
            if (_isInitializingPanel)
                yield break;

            _isInitializingPanel = true;

            RefreshShareButtonState();
            RefreshHighlightButtonState();

            // Two frames give other components time to finish setting up before settings and
            // sources are read again.
            yield return null;
            yield return null;

            LoadSettings();

            if (view != null)
                view.SetYouTubeUrl("");

            // saveIfChanged is false here, so the merged IDs live only in memory until some later
            // save.
            SyncYouTubeIdsFromApiToSettings(saveIfChanged: false);
            sourceQuickSelectController?.ReloadSources();

            _isInitializingPanel = false;

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            RefreshStreamStateBlocker();
        }

        private void OnDisable()
        {
            // Deactivating the object ends the init and stop coroutines, so their flags are
            // cleared with them; OnEnable starts the init again.
            if (!gameObject.activeInHierarchy)
            {
                _isInitializingPanel = false;
                _stopBroadcastRoutine = null;
            }
            // The overlay and the published live flag are reset on every disable; the live flag is
            // recomputed from _youtubeWentLive, which disabling leaves as it was.
            ResetStreamStateBlocker();
            UpdateBroadcastRuntimeState();
            if (highlightSavedAlertObject != null)
                highlightSavedAlertObject.SetActive(false);
        }

        /// <summary>
        /// Every frame it recomputes highlight, overlay and blocker state and runs the
        /// source-switch and trial guards. Status polling follows only while streaming is
        /// requested, a streamer exists, polling is on and the poll time has come.
        /// </summary>
        private void Update()
        {
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            RefreshStreamStateBlocker();
            ProcessSourceSwitchGuard();
            EnforceUnlicensedYoutubeTrialLimit();

            if (!_userRequestedStreaming) return;
            if (!streamer) return;
            if (statusPollHz <= 0f) return;
            if (Time.unscaledTime < _nextPollTime) return;

            // Example: at 4 Hz the next poll is 0.25 s later; 0.05 Hz is raised to 0.1 Hz, giving
            // 10 s.
            _nextPollTime = Time.unscaledTime + (1f / Mathf.Max(0.1f, statusPollHz));
            PollStreamerStatus();
            // The YouTube poll has its own 5 s gate, so on most streamer polls it returns at once.
            PollYouTubeAutoStartStatus();
        }

        // ---------------- UI HOOK ----------------
        private void HookUI()
        {
            if (view.btnSettings)
                view.btnSettings.onClick.AddListener(OpenSettings);

            if (view.btnSetupBroadcast)
            {
                view.btnSetupBroadcast.onClick.RemoveAllListeners();
                view.btnSetupBroadcast.onClick.AddListener(OpenSettings);
            }

            if (view.btnSourceSettings)
                view.btnSourceSettings.onClick.AddListener(OpenSourceSettings);

            if (view.btnStart)
                view.btnStart.onClick.AddListener(StartBroadcast);

            if (view.btnStop)
                view.btnStop.onClick.AddListener(StopBroadcastWithConfirm);

            if (view.btnResume)
                view.btnResume.onClick.AddListener(ResumeBroadcast);

            if (view.micToggle)
            {
                view.micToggle.onValueChanged.RemoveAllListeners();
                view.micToggle.onValueChanged.AddListener(OnMicrophoneToggleChanged);
            }

            if (view.btnCopyYoutubeUrl)
            {
                view.btnCopyYoutubeUrl.onClick.RemoveAllListeners();
                view.btnCopyYoutubeUrl.onClick.AddListener(() =>
                {
                    // Uses the first non-empty of the cached URL, the saved setting and the API's
                    // saved broadcast; nothing is copied when all are empty.
                    string finalUrl = GetBestAvailableYouTubeWatchUrl();
                    if (!string.IsNullOrWhiteSpace(finalUrl))
                        GUIUtility.systemCopyBuffer = finalUrl;
                });
            }

            if (view.btnOpenYoutubeUrl)
            {
                view.btnOpenYoutubeUrl.onClick.RemoveAllListeners();
                view.btnOpenYoutubeUrl.onClick.AddListener(() =>
                {
                    string finalUrl = GetBestAvailableYouTubeWatchUrl();
                    if (!string.IsNullOrWhiteSpace(finalUrl))
                        Application.OpenURL(finalUrl);
                });
            }

            // Save Highlight button (script lives on Button GameObject)
            if (saveHighlightButtonObject != null)
            {
                var btn = saveHighlightButtonObject.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(OnClickSaveHighlight);
                }
                else
                {
                    Debug.LogWarning("[BroadcastPanelController] saveHighlightButtonObject has no Button component.");
                }
            }

            if (shareButtonObject != null)
            {
                var btn = shareButtonObject.GetComponent<Button>();
                if (btn != null)
                {
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(OnClickShare);
                }
                else
                {
                    Debug.LogWarning("[BroadcastPanelController] shareButtonObject has no Button component.");
                }
            }
        }

        /// <summary>
        /// Returns true as soon as a provider is known: first the cached interface, then the
        /// inspector component if it implements the interface, then a scene search. A component
        /// found by the search is stored back, so later calls stop at the first check.
        /// includeInactive only affects the search.
        /// </summary>
        private bool ResolveSourceProvider(bool includeInactive = false)
        {
            if (sourceProvider != null)
                return true;

            if (sourceProviderBehaviour != null)
            {
                sourceProvider = sourceProviderBehaviour as IVideoSourceProvider;
                if (sourceProvider != null)
                    return true;
            }

            sourceProvider = VideoSourceProviderUtility.FindProvider(
                includeInactive,
                out var behaviour);

            if (sourceProvider != null)
            {
                sourceProviderBehaviour = behaviour;
                return true;
            }

            return false;
        }

        /// <summary>
        /// A provider that is switching never counts. Otherwise a ready source counts, and failing
        /// that any non-blank source URL does, so a configured but not yet playing source still
        /// reports active here.
        /// </summary>
        private bool HasActiveSource()
        {
            ResolveSourceProvider(includeInactive: true);

            if (sourceProvider == null)
                return false;

            if (sourceProvider.IsSwitching)
                return false;

            if (IsSourceReadyForBroadcast())
                return true;

            return !string.IsNullOrWhiteSpace(sourceProvider.SourceUrl);
        }

        /// <summary>
        /// Stricter than HasActiveSource: an RTSP URL must report ready, while other sources pass
        /// when ready or merely playing. A null or blank URL takes the non-RTSP rule.
        /// </summary>
        private bool IsSourceReadyForBroadcast()
        {
            if (sourceProvider == null)
                return false;

            var url = sourceProvider.SourceUrl;
            var isRtsp = !string.IsNullOrWhiteSpace(url) && url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase);
            if (isRtsp)
            {
                return sourceProvider.IsSourceReady;
            }

            // Non-RTSP decoders can legitimately be idle/finished without throwing.
            return sourceProvider.IsSourceReady || sourceProvider.IsPlaying;
        }

        /// <summary>
        /// Reads the persisted source list and picks the selected entry with the index clamped into
        /// range: with three sources a stored index of 5 selects the third and -1 the first. A
        /// blank display name becomes Source N, counted from one, e.g. Source 3.
        /// </summary>
        private bool TryGetSavedSelectedSource(out string url, out string displayName)
        {
            url = string.Empty;
            displayName = string.Empty;

            var saved = SourceConfigStore.Load();
            if (saved == null || saved.sources == null || saved.sources.Count == 0)
                return false;

            var index = Mathf.Clamp(saved.selectedIndex, 0, saved.sources.Count - 1);
            var entry = saved.sources[index];
            if (entry == null || string.IsNullOrWhiteSpace(entry.url))
                return false;

            url = entry.url.Trim();
            displayName = string.IsNullOrWhiteSpace(entry.displayName) ? $"Source {index + 1}" : entry.displayName.Trim();
            return !string.IsNullOrWhiteSpace(url);
        }

        /// <summary>
        /// Returns true at once when the source is already ready. With no current URL it applies
        /// the saved selected source with autostart, returning false when there is none or when
        /// applying throws. With a URL it starts the current source and keeps waiting even if that
        /// throws. It then checks readiness after each Task.Yield until the timeout runs out in
        /// unscaled time, and checks once more at the end.
        /// </summary>
        private async Task<bool> EnsureSourceReadyForBroadcastAsync(float timeoutSeconds = 8f)
        {
            ResolveSourceProvider(includeInactive: true);

            if (sourceProvider == null)
                return false;

            if (IsSourceReadyForBroadcast())
                return true;

            var hasCurrentSource = !string.IsNullOrWhiteSpace(sourceProvider.SourceUrl);

            if (!hasCurrentSource)
            {
                if (!TryGetSavedSelectedSource(out var savedUrl, out _))
                    return false;

                try
                {
                    sourceProvider.SetSource(savedUrl, autoStart: true);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BroadcastPanelController] Failed to apply saved source: {ex.Message}");
                    return false;
                }
            }
            else
            {
                try
                {
                    sourceProvider.StartSource();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BroadcastPanelController] Failed to start current source: {ex.Message}");
                }
            }

            // Example: the default 8 gives eight seconds; a request for 0.2 is raised to 1 second.
            var endTime = Time.unscaledTime + Mathf.Max(1f, timeoutSeconds);
            while (Time.unscaledTime < endTime)
            {
                if (IsSourceReadyForBroadcast())
                    return true;

                // Yielding hands control back between checks instead of blocking the main thread
                // while the source connects.
                await Task.Yield();
            }

            return IsSourceReadyForBroadcast();
        }

        /// <summary>
        /// Refused while a switch runs or inside the 0.75 s lock. With no provider, no URL or a
        /// stopped source a switch is allowed; a playing source must also be ready, so a switch is
        /// refused while a playing stream is still connecting.
        /// </summary>
        public bool CanSwitchSource()
        {
            if (_sourceSwitchInProgress)
                return false;

            if (Time.unscaledTime < _sourceSwitchLockUntil)
                return false;

            if (sourceProvider == null)
                ResolveSourceProvider(includeInactive: true);

            if (sourceProvider == null)
                return true;

            var hasSource = !string.IsNullOrWhiteSpace(sourceProvider.SourceUrl);
            var isPlaying = sourceProvider.IsPlaying;
            var isReady = sourceProvider.IsSourceReady;

            if (!hasSource || !isPlaying)
                return true;

            return isReady;
        }

        /// <summary>
        /// Starts the switch guard: locks the selector, tells the highlight system the source is
        /// inactive and refreshes the UI. It ends through EndSourceSwitch, or through
        /// ProcessSourceSwitchGuard once a source is active after the lock or when the 8 s
        /// fail-safe runs out.
        /// </summary>
        public void BeginSourceSwitch()
        {
            _sourceSwitchInProgress = true;
            _sourceSwitchLockUntil = Time.unscaledTime + SOURCE_SWITCH_LOCK_SECONDS;
            _sourceSwitchFailSafeUntil = Time.unscaledTime + SOURCE_SWITCH_FAILSAFE_SECONDS;

            SetSourceQuickSelectInteractable(false);

            if (highlightBootstrap != null)
            {
                highlightBootstrap.SetSourceActive(false);
            }

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();

            // While streaming, the status line is left to the polls.
            if (!_userRequestedStreaming)
            {
                view.SetStatus("Switching source...");
            }
        }

        /// <summary>
        /// Clears both timers, re-resolves the provider, reopens the selector and reports the new
        /// source's availability to the highlight system before refreshing the UI.
        /// </summary>
        public void EndSourceSwitch()
        {
            _sourceSwitchInProgress = false;
            _sourceSwitchLockUntil = 0f;
            _sourceSwitchFailSafeUntil = 0f;

            ResolveSourceProvider(includeInactive: true);

            SetSourceQuickSelectInteractable(true);

            if (highlightBootstrap != null)
            {
                highlightBootstrap.SetSourceActive(HasActiveSource());
            }

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();

            if (!_userRequestedStreaming)
            {
                view.SetStatus(HasActiveSource() ? "Source ready." : GetSourceUnavailableMessage());
            }
        }

        /// <summary>
        /// Runs every frame during a switch. Example: a switch begins at t=10; at t=10.5 nothing
        /// happens even with a source active; from t=10.75 an active source ends the switch
        /// normally; if none appears, at t=18 the selector is unlocked with a timeout message.
        /// </summary>
        private void ProcessSourceSwitchGuard()
        {
            if (!_sourceSwitchInProgress)
                return;

            ResolveSourceProvider(includeInactive: true);

            var lockExpired = Time.unscaledTime >= _sourceSwitchLockUntil;
            var activeSource = HasActiveSource();

            if (lockExpired && activeSource)
            {
                EndSourceSwitch();
                return;
            }

            if (Time.unscaledTime >= _sourceSwitchFailSafeUntil)
            {
                Debug.LogWarning("[BroadcastPanelController] Source switch guard timed out. Unlocking source selector.");

                _sourceSwitchInProgress = false;
                _sourceSwitchLockUntil = 0f;
                _sourceSwitchFailSafeUntil = 0f;
                SetSourceQuickSelectInteractable(true);

                if (!_userRequestedStreaming)
                {
                    view.SetStatus(activeSource ? "Source ready." : "Source switch timed out. Please try again.");
                }

                RefreshButtons();
                RefreshShareButtonState();
                RefreshHighlightButtonState();
                RefreshOverlayControlsState();
                RefreshOverlayControlsState();
            }
        }

        /// <summary>
        /// Prefers the quick-select controller. Without it, every Selectable under the source
        /// settings modal, inactive ones included, is switched.
        /// </summary>
        private void SetSourceQuickSelectInteractable(bool interactable)
        {
            if (sourceQuickSelectController != null)
            {
                sourceQuickSelectController.SetInteractable(interactable);
                return;
            }

            if (sourceSettingsModal == null)
                return;

            var selectables = sourceSettingsModal.GetComponentsInChildren<Selectable>(true);
            if (selectables == null)
                return;

            for (int i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] != null)
                    selectables[i].interactable = interactable;
            }
        }

        /// <summary>
        /// Setup counts as complete once an RTMP URL is saved; YouTube IDs are not required,
        /// because Start can create them.
        /// </summary>
        private bool HasRequiredBroadcastSetup()
        {
            return settings != null && !string.IsNullOrWhiteSpace(settings.rtmpUrl);
        }

        /// <summary>
        /// Picks the most specific reason: no provider, the provider's last error appended, or a
        /// generic message.
        /// </summary>
        private string GetSourceUnavailableMessage()
        {
            ResolveSourceProvider(includeInactive: true);

            if (sourceProvider == null)
                return "No video source provider.";

            if (!string.IsNullOrWhiteSpace(sourceProvider.LastError))
                return $"No active source. {sourceProvider.LastError}";

            return "No active video source.";
        }

        private void PromptForSourceSetup(string statusMessage = null)
        {
            view.SetStatus(!string.IsNullOrWhiteSpace(statusMessage) ? statusMessage : GetSourceUnavailableMessage());
        }

        // ---------------- SETTINGS / START ----------------
        private void OpenSettings()
        {
            if (TryOpenGlobalSettingsCanvas()) return;
            if (!view || !view.settingsModal)
            {
                if (view) view.SetStatus("Settings modal not assigned.");
                return;
            }

            view.settingsModal.Open(settings, (newSettings) =>
            {
                ApplyExternalSettings(newSettings, reloadSources: true);
            });
        }

        /// <summary>
        /// Uses the global canvas when one exists. Otherwise it activates the modal, finds its
        /// controller if unassigned and loads the current values into its fields; a missing
        /// controller leaves the modal open with a status message.
        /// </summary>
        private void OpenSourceSettings()
        {
            if (TryOpenGlobalSettingsCanvas()) return;
            if (sourceSettingsModal == null)
            {
                view.SetStatus("Source settings modal not assigned.");
                return;
            }

            sourceSettingsModal.SetActive(true);

            if (sourceSettingsController == null)
            {
                sourceSettingsController = FindFirstObjectByType<SourceSettingsModalController>(FindObjectsInactive.Include);
            }

            ResolveSourceProvider(includeInactive: true);

            if (sourceSettingsController == null)
            {
                view.SetStatus("Source settings controller not assigned.");
                return;
            }

            sourceSettingsController.LoadIntoFields();
            view.SetStatus("Source settings opened.");
        }

        /// <summary>
        /// Opens the canvas on a fresh copy of the settings, so edits there do not touch this
        /// panel's copy until saved. The save callback goes through ApplyExternalSettings with a
        /// source reload. Returns false only when no canvas can be found, so callers fall back.
        /// </summary>
        private bool TryOpenGlobalSettingsCanvas()
        {
            if (!globalSettingsCanvas) globalSettingsCanvas = GlobalSettingsCanvasController.Resolve(includeInactive: true);
            if (!globalSettingsCanvas) return false;

            globalSettingsCanvas.Open(GetCurrentSettingsCopy(), (savedSettings) => ApplyExternalSettings(savedSettings, reloadSources: true), () => {
                if (view != null) view.SetStatus("Global settings closed.");
            });

            if (view != null) view.SetStatus("Global settings opened.");
            return true;
        }
        /// <summary>
        /// Reloads from PlayerPrefs first, so the copy reflects saved values rather than unsaved
        /// in-memory edits, then clones it.
        /// </summary>
        public BroadcastSettings GetCurrentSettingsCopy()
        {
            LoadSettings();
            return BroadcastSettingsStore.Clone(settings);
        }

        /// <summary>
        /// Takes settings edited elsewhere. Blank YouTube IDs and URLs in the incoming object are
        /// filled from the current ones, so a form without those fields cannot wipe an active
        /// broadcast's identity. The result is saved before the UI refresh, because that refresh
        /// reloads from PlayerPrefs.
        /// </summary>
        public void ApplyExternalSettings(BroadcastSettings newSettings, bool reloadSources = true)
        {
            if (settings != null && newSettings != null)
            {
                if (string.IsNullOrWhiteSpace(newSettings.youtubeBroadcastId)) newSettings.youtubeBroadcastId = settings.youtubeBroadcastId;
                if (string.IsNullOrWhiteSpace(newSettings.youtubeStreamId)) newSettings.youtubeStreamId = settings.youtubeStreamId;
                if (string.IsNullOrWhiteSpace(newSettings.youtubeWatchUrl)) newSettings.youtubeWatchUrl = settings.youtubeWatchUrl;
                if (string.IsNullOrWhiteSpace(newSettings.youtubeShortUrl)) newSettings.youtubeShortUrl = settings.youtubeShortUrl;
            }

            // Fallback order: the incoming settings, then the current ones, then
            // CreateSafeLiveDefault.
            settings = newSettings ?? settings ?? BroadcastSettings.CreateSafeLiveDefault();
            // The API sync may replace IDs with the API's saved ones before the save below; saving
            // has to come before RefreshButtons, whose reload would otherwise bring back the old
            // values.
            SyncYouTubeIdsFromApiToSettings(saveIfChanged: false);
            _youtubeWatchUrl = settings != null ? settings.youtubeWatchUrl : "";
            if (view != null) view.SetYouTubeUrl(_youtubeWatchUrl);
            SaveSettings();
            ApplyMicSettings();
            if (reloadSources)
            {
                ResolveSourceProvider(includeInactive: true);
                sourceQuickSelectController?.ReloadSources();
                if (highlightBootstrap != null) highlightBootstrap.SetSourceActive(HasActiveSource());
            }
            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            SyncMicToggleState();
            if (view != null) view.SetStatus("Settings updated.");
        }

        /// <summary>
        /// Re-reads saved settings and mic preferences, reloads the source list and updates the
        /// highlight system's source flag, then reports whether a source is active.
        /// </summary>
        public void OnSourceSettingsClosed()
        {
            LoadSettings();
            ApplyMicSettings();

            ResolveSourceProvider(includeInactive: true);

            sourceQuickSelectController?.ReloadSources();

            if (highlightBootstrap != null) highlightBootstrap.SetSourceActive(HasActiveSource());

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            SyncMicToggleState();

            view.SetStatus(HasActiveSource() ? "Source ready." : GetSourceUnavailableMessage());
        }

        /// <summary>
        /// Toggle callback: the toggle already shows the new value, so the outcome is written back
        /// without notifying instead of resyncing through the controller.
        /// </summary>
        public void OnMicrophoneToggleChanged(bool enabled)
        {
            Debug.Log($"[BroadcastPanelController] Microphone toggle changed: enabled={enabled}");
            SetMicrophoneEnabled(enabled, updateToggle: false);
        }

        /// <summary>
        /// Flips based on the capture controller's real state, not the toggle's; a missing
        /// controller counts as off, so this tries to enable.
        /// </summary>
        public void ToggleMicrophone()
        {
            var current = microphoneCaptureController != null && microphoneCaptureController.IsMicActive;
            SetMicrophoneEnabled(!current, updateToggle: true);
        }

        /// <summary>
        /// Pushes the normalised preferred device list from settings to the capture controller;
        /// null settings pass null. It runs on every LoadSettings, so the preferences follow any
        /// reload.
        /// </summary>
        private void ApplyMicSettings()
        {
            if (microphoneCaptureController == null)
                return;

            var preferredDevices = settings != null ? settings.GetPreferredMicDevicesNormalized() : null;
            microphoneCaptureController.SetPreferredDevices(preferredDevices);
            Debug.Log($"[BroadcastPanelController] Applied preferred mic devices: {(preferredDevices == null || preferredDevices.Count == 0 ? "(none)" : string.Join(", ", preferredDevices))}");
        }

        /// <summary>
        /// Applies preferred devices, then starts or stops capture. The result is the controller's
        /// IsMicActive afterwards, not StartCapture's return value, so a start that leaves the mic
        /// inactive counts as failed. The toggle is resynced from the controller, or for
        /// toggle-driven calls set silently to the result, and the status line names the outcome.
        /// </summary>
        private void SetMicrophoneEnabled(bool enabled, bool updateToggle = true)
        {
            ApplyMicSettings();
            Debug.Log($"[BroadcastPanelController] SetMicrophoneEnabled requested: enabled={enabled}");
            var success = false;

            if (microphoneCaptureController != null)
            {
                if (enabled)
                    success = microphoneCaptureController.StartCapture();
                else
                    microphoneCaptureController.StopCapture();

                success = microphoneCaptureController.IsMicActive;
            }
            else
            {
                Debug.LogWarning("[BroadcastPanelController] SetMicrophoneEnabled failed because no MicrophoneCaptureController was found.");
            }

            if (updateToggle)
            {
                SyncMicToggleState();
            }
            else if (view != null)
            {
                view.SetMicToggleWithoutNotify(success);
            }

            Debug.Log($"[BroadcastPanelController] SetMicrophoneEnabled result: active={success}");

            if (view == null)
                return;

            // Example: enabling with no device leaves success false, giving No microphone
            // available rather than Microphone disabled.
            if (enabled && !success)
            {
                view.SetStatus("No microphone available.");
                return;
            }

            if (success)
            {
                view.SetStatus("Microphone enabled.");
            }
            else
            {
                view.SetStatus("Microphone disabled.");
            }
        }

        private void SyncMicToggleState()
        {
            if (view != null)
            {
                view.SetMicToggleWithoutNotify(microphoneCaptureController != null && microphoneCaptureController.IsMicActive);
            }
        }

        /// <summary>
        /// When a save is not possible, the message names the first missing piece in this order:
        /// stream not requested, no active source, otherwise the highlight system itself.
        /// </summary>
        private void OnClickSaveHighlight()
        {
            if (highlightBootstrap == null)
            {
                view.SetStatus("Highlight system not found.");
                return;
            }

            if (!CanSaveHighlightNow())
            {
                if (!_userRequestedStreaming)
                {
                    view.SetStatus("Start the stream before saving a highlight.");
                }
                else if (!HasActiveSource())
                {
                    view.SetStatus("No active source available for highlights.");
                }
                else
                {
                    view.SetStatus("Highlight system not ready.");
                }
                return;
            }

            highlightBootstrap.MarkHighlightFromLiveContext();
        }

        /// <summary>
        /// Copies the effective settings onto the streamer before each start. Frame rate is clamped
        /// to 5-60 and resolution floored at 320x240, e.g. 1280x200 becomes 1280x240. YouTube gets
        /// a 2 s keyframe interval and the exact configured bitrate; other servers keep the current
        /// interval clamped to 1-4 and get at least 2,500 kbps.
        /// </summary>
        private void ApplySettingsToStreamer()
        {
            if (!streamer) return;

            var stream = BuildEffectiveStreamSettings();

            var isYouTubeStream = LooksLikeYouTubeRtmp(stream.rtmpUrl);
            var rtspSourceActive = IsRtspSourceActive();
            var useProgramOutput = programOutputProvider != null;

            streamer.useRenderPipeline = useProgramOutput;
            streamer.externalCaptureOnly = useProgramOutput;
            streamer.serverAddress = (stream.rtmpUrl ?? "").Trim();
            streamer.vFlip = stream.vFlip;
            streamer.framerate = Mathf.Clamp(stream.fps, 5, 60);
            streamer.resolution = $"{Mathf.Max(320, stream.width)}x{Mathf.Max(240, stream.height)}";

            // YouTube RTMP commonly wants a 2 second GOP for predictable ingest.
            // Keep the old 4 second interval only for custom sub-second test servers.
            streamer.KeyframeInterval = isYouTubeStream
                ? 2
                : Mathf.Clamp(streamer.KeyframeInterval, 1, 4);

            // Settings store kbps and the streamer takes bits per second: 6800 becomes 6,800,000.
            // For a non-YouTube setting of 1500 kbps the Max raises it to 2,500,000.
            streamer.videoBitrate = isYouTubeStream
                ? stream.bitrateKbps * 1000
                : Mathf.Max(2500000, stream.bitrateKbps * 1000);
            // Audio is 192 kbps for YouTube and 128 kbps otherwise, in bits per second.
            streamer.audioBitrate = isYouTubeStream ? 192000 : 128000;

            // VSync is turned off and the target frame rate is raised, never lowered, to at least
            // twice the stream fps and at least 30: a 30 fps stream gives a target of 60, or more
            // if already higher.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = Mathf.Max(Application.targetFrameRate, Mathf.Max(30, stream.fps * 2));

            if (useProgramOutput)
            {
                // The program output gets the same floored size, but fps clamped to 10-60, a
                // higher lower bound than the streamer's 5.
                programOutputProvider.SetOutputProfile(Mathf.Max(320, stream.width), Mathf.Max(240, stream.height), Mathf.Clamp(stream.fps, 10, 60));

                // If a custom override camera is assigned, force the program to use it.
                // Otherwise allow the renderer to fall back to the active/main camera.
                if (streamCaptureCameraOverride != null)
                {
                    programOutputProvider.SetProgramCamera(streamCaptureCameraOverride);
                }

                // Composite mode makes YouTube receive the same render-target image that you see in the Unity UI.
                programOutputProvider.SetUseCompositeCameraOutput(true);

                // When the composite render-target path is active, the Unity Preview is already
                // oriented for viewers. Disable Streamer's extra YUV orientation rules and let
                // ProgramOutputProvider own the final blit flip.
                streamer.trustRenderPipelineSourceOrientation = false;
                streamer.controlRenderPipelineFlipInUnity = true;
                streamer.invertRenderPipelineBlitY = true;
            }
            else
            {
                if (programOutputProvider != null)
                {
                    programOutputProvider.SetUseCompositeCameraOutput(false);
                }
                streamer.externalCaptureOnly = false;
                streamer.trustRenderPipelineSourceOrientation = true;
                streamer.controlRenderPipelineFlipInUnity = false;
                streamer.invertRenderPipelineBlitY = false;
            }

            Debug.Log(
                $"[BroadcastPanelController] Streamer forced profile: {streamer.resolution} @ {streamer.framerate}fps, " +
                $"keyframe={streamer.KeyframeInterval}s, vBitrate={streamer.videoBitrate}, aBitrate={streamer.audioBitrate}, " +
                $"RP={streamer.useRenderPipeline}, rtspSource={rtspSourceActive}, " +
                $"captureCamera={(streamCaptureCameraOverride != null ? streamCaptureCameraOverride.name : "program/default")}, " +
                $"invertRPBlitY={streamer.invertRenderPipelineBlitY}"
            );
        }

        /// <summary>
        /// True when the provider's URL starts with rtsp in any case; here it feeds the logged
        /// profile line.
        /// </summary>
        private bool IsRtspSourceActive()
        {
            return sourceProvider != null &&
                   !string.IsNullOrWhiteSpace(sourceProvider.SourceUrl) &&
                   sourceProvider.SourceUrl.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase);
        }

        private bool ShouldUseDirectRtspYoutubeRelay(BroadcastSettings effective)
        {
            // Disabled: the ProgramOutputProvider render-pipeline path is the active source now.
            return false;
        }

        private bool StartBroadcastTransport(BroadcastSettings effective)
        {
            if (ShouldUseDirectRtspYoutubeRelay(effective))
            {
                if (ffmpegRtspToYoutubeRelay == null)
                {
                    ffmpegRtspToYoutubeRelay = GetComponent<FfmpegRtspToYoutubeRelay>();
                    if (ffmpegRtspToYoutubeRelay == null)
                    {
                        ffmpegRtspToYoutubeRelay = gameObject.AddComponent<FfmpegRtspToYoutubeRelay>();
                    }
                }

                if (programOutputProvider != null)
                {
                    programOutputProvider.SetOutputProfile(640, 360, 15);
                    if (streamCaptureCameraOverride != null)
                    {
                        programOutputProvider.SetProgramCamera(streamCaptureCameraOverride);
                    }
                    programOutputProvider.SetUseCompositeCameraOutput(true);
                }

                var ok = ffmpegRtspToYoutubeRelay.StartRelay(
                    programOutputProvider,
                    sourceProvider != null ? sourceProvider.SourceUrl : string.Empty,
                    effective.rtmpUrl,
                    640,
                    360,
                    15,
                    1000,
                    128,
                    2);

                if (!ok)
                {
                    view.SetStatus("Failed to start RTSP YouTube relay. Check Console.");
                    Debug.LogWarning("[BroadcastPanelController] FFmpeg RTSP->YouTube relay failed to start: " + (ffmpegRtspToYoutubeRelay != null ? ffmpegRtspToYoutubeRelay.LastError : "unknown"));
                    return false;
                }

                if (streamer != null && streamer.IsStreaming())
                {
                    streamer.StopStreaming();
                }

                _lastStreamerState = "ffmpeg-relay";
                _lastStreamerKbps = "1000";
                return true;
            }

            // Configures and starts the streamer. A thrown exception and a start that leaves
            // IsStreaming false both count as failure: a status line is set and false is returned,
            // so callers leave their streaming flags untouched.
            ApplySettingsToStreamer();

            try
            {
                streamer.StartStreaming();
            }
            catch (Exception ex)
            {
                view.SetStatus("Failed to start stream. Check Console.");
                Debug.LogException(ex);
                return false;
            }

            if (!streamer.IsStreaming())
            {
                view.SetStatus("Failed to start stream. Check Console.");
                Debug.LogWarning("[BroadcastPanelController] Streamer.StartStreaming returned without entering streaming state.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops whichever transport reports running; the two checks are independent, so both stop
        /// if both run.
        /// </summary>
        private void StopBroadcastTransport()
        {
            if (ffmpegRtspToYoutubeRelay != null && ffmpegRtspToYoutubeRelay.IsRunning)
            {
                ffmpegRtspToYoutubeRelay.StopRelay();
            }

            if (streamer != null && streamer.IsStreaming())
            {
                streamer.StopStreaming();
            }
        }

        /// <summary>
        /// Produces the settings actually sent to the encoder without changing the saved ones: a
        /// JSON round trip makes a separate copy, which is then normalised. A YouTube RTMP URL
        /// forces 1920x1080 at 30 fps, 6800 kbps and no vertical flip on top of the YouTube preset.
        /// For other URLs a program output, when present, sets size and fps instead, floored at
        /// 320x240 and clamped to 10-60 fps.
        /// </summary>
        private BroadcastSettings BuildEffectiveStreamSettings()
        {
            // A null working copy is replaced with safe defaults here, which also changes this
            // panel's own settings, not only the copy.
            if (settings == null)
            {
                settings = BroadcastSettings.CreateSafeLiveDefault();
            }
            var effective = JsonUtility.FromJson<BroadcastSettings>(JsonUtility.ToJson(settings));
            effective = BroadcastSettingsStore.Normalize(effective);

            if (LooksLikeYouTubeRtmp(effective.rtmpUrl))
            {
                effective.ApplySafeYouTubePreset();
                effective.width = 1920;
                effective.height = 1080;
                effective.fps = 30;
                effective.bitrateKbps = 6800;
                effective.vFlip = false;
            }

            if (programOutputProvider != null && !LooksLikeYouTubeRtmp(effective.rtmpUrl))
            {
                effective.width = Mathf.Max(320, programOutputProvider.OutputWidth);
                effective.height = Mathf.Max(240, programOutputProvider.OutputHeight);
                effective.fps = Mathf.Clamp(programOutputProvider.OutputFps, 10, 60);
            }

            return effective;
        }

        /// <summary>
        /// Case-insensitive substring test: any URL containing youtube.com or youtu.be counts,
        /// wherever in the text it appears. Null or blank is never YouTube.
        /// </summary>
        private static bool LooksLikeYouTubeRtmp(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return false;

            var lower = url.ToLowerInvariant();
            return lower.Contains("youtube.com") ||
                   lower.Contains("youtu.be") ||
                   lower.Contains("rtmp.youtube.com") ||
                   lower.Contains("a.rtmp.youtube.com");
        }

        /// <summary>
        /// Streaming counts as unlicensed whenever the license runtime reports it cannot stream.
        /// </summary>
        private bool IsUnlicensedStreamingMode()
        {
            return !JalriTor.Beta.Networking.LicenseRuntime.CanStream;
        }

        /// <summary>
        /// A YouTube RTMP URL, or any saved YouTube broadcast ID, stream ID or watch URL, marks the
        /// session as YouTube, so the trial limit also applies to a custom URL while YouTube IDs
        /// remain saved.
        /// </summary>
        private bool IsYouTubeStreamingSettings(BroadcastSettings effective)
        {
            if (effective != null && LooksLikeYouTubeRtmp(effective.rtmpUrl))
                return true;

            if (settings != null)
            {
                if (!string.IsNullOrWhiteSpace(settings.youtubeBroadcastId))
                    return true;

                if (!string.IsNullOrWhiteSpace(settings.youtubeStreamId))
                    return true;

                if (!string.IsNullOrWhiteSpace(settings.youtubeWatchUrl))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Starts the trial clock only for unlicensed YouTube sessions and clears it for anything
        /// else. Example: starting at unscaled time 100 with the default 900 s sets the deadline to
        /// 1000.
        /// </summary>
        private void BeginUnlicensedYoutubeTrialIfNeeded(BroadcastSettings effective)
        {
            if (!IsUnlicensedStreamingMode() || !IsYouTubeStreamingSettings(effective))
            {
                ClearUnlicensedYoutubeTrial();
                return;
            }

            _unlicensedYoutubeTrialActive = true;
            _unlicensedYoutubeTrialDeadline = Time.unscaledTime + Mathf.Max(1f, unlicensedYoutubeTrialSeconds);
            _stoppingAfterTrialLimit = false;
        }

        private void ClearUnlicensedYoutubeTrial()
        {
            _unlicensedYoutubeTrialActive = false;
            _unlicensedYoutubeTrialDeadline = 0f;
            _stoppingAfterTrialLimit = false;
        }

        /// <summary>
        /// Runs every frame. Not streaming or licensed clears the trial; a license lost in the
        /// middle of a stream starts the clock on the next frame; once the deadline passes the
        /// broadcast is stopped.
        /// </summary>
        private void EnforceUnlicensedYoutubeTrialLimit()
        {
            if (!_userRequestedStreaming)
            {
                ClearUnlicensedYoutubeTrial();
                return;
            }

            if (!IsUnlicensedStreamingMode())
            {
                ClearUnlicensedYoutubeTrial();
                return;
            }

            if (!_unlicensedYoutubeTrialActive)
            {
                BeginUnlicensedYoutubeTrialIfNeeded(BuildEffectiveStreamSettings());
                return;
            }

            if (_stoppingAfterTrialLimit || Time.unscaledTime < _unlicensedYoutubeTrialDeadline)
                return;

            StopBroadcastAfterTrialLimit();
        }

        /// <summary>
        /// StopBroadcast only starts the stop coroutine, so the flag is cleared again before the
        /// stop finishes. The locked status keeps streamer polls from replacing the trial message
        /// for five seconds.
        /// </summary>
        private void StopBroadcastAfterTrialLimit()
        {
            _stoppingAfterTrialLimit = true;

            StopBroadcast();

            SetStatusLocked("Your 15-minute YouTube streaming trial for this session has ended.", 5f);
            ShowToast(
                "Your 15-minute YouTube streaming trial for this session has ended.",
                JalriTor.UI.Common.UiToast.ToastType.Warning,
                6f);

            _stoppingAfterTrialLimit = false;
        }

        /// <summary>
        /// Looks up a toast component on first use if none was assigned; without one the message
        /// goes to the console as a warning.
        /// </summary>
        private void ShowToast(string message, UiToast.ToastType type, float duration)
        {
            if (toast == null)
            {
                toast = FindFirstObjectByType<UiToast>(FindObjectsInactive.Include);
            }

            if (toast != null)
            {
                toast.Show(message, type, duration);
            }
            else
            {
                Debug.LogWarning($"[BroadcastPanelController] Toast unavailable: {message}");
            }
        }

        /// <summary>
        /// Used for both lifecycle and stream status values: trimmed and lower-cased, with null
        /// becoming empty, so a padded liveStarting compares as livestarting.
        /// </summary>
        private static string NormalizeYouTubeBroadcastLife(string life)
        {
            return (life ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Lifecycles in which an earlier broadcast can still be rejoined: live, liveStarting,
        /// testing and testStarting, compared after normalising. Anything else, including empty, is
        /// not recoverable.
        /// </summary>
        private static bool IsRecoverableYouTubeBroadcastLife(string life)
        {
            var normalized = NormalizeYouTubeBroadcastLife(life);
            return normalized == "live" ||
                   normalized == "livestarting" ||
                   normalized == "testing" ||
                   normalized == "teststarting";
        }

        /// <summary>
        /// A previous broadcast is closed before a fresh start only in those same lifecycles.
        /// </summary>
        private static bool CanTransitionBroadcastToComplete(string life)
        {
            return IsRecoverableYouTubeBroadcastLife(life);
        }

        /// <summary>
        /// Confirmed live needs lifecycle live and stream status active together; live with an
        /// inactive stream is not confirmed.
        /// </summary>
        private static bool HasConfirmedYouTubeLiveStream(string life, string streamStatus)
        {
            var normalizedLife = NormalizeYouTubeBroadcastLife(life);
            var normalizedStreamStatus = NormalizeYouTubeBroadcastLife(streamStatus);

            return normalizedLife == "live" && normalizedStreamStatus == "active";
        }

        /// <summary>
        /// Pending means YouTube has begun going live (liveStarting) while ingest is active.
        /// </summary>
        private static bool HasPendingYouTubeLiveStream(string life, string streamStatus)
        {
            var normalizedLife = NormalizeYouTubeBroadcastLife(life);
            var normalizedStreamStatus = NormalizeYouTubeBroadcastLife(streamStatus);

            return normalizedLife == "livestarting" && normalizedStreamStatus == "active";
        }

        /// <summary>
        /// True while this panel's own transition request is awaiting, or while YouTube last
        /// reported liveStarting with an active stream. Buttons, overlays and highlight saving stay
        /// locked meanwhile.
        /// </summary>
        private bool IsTransitioningToYouTubeLive()
        {
            return _youtubeTransitionToLiveInProgress ||
                   HasPendingYouTubeLiveStream(_lastYoutubeLife, _lastYoutubeStreamStatus);
        }

        /// <summary>
        /// The live transition is requested only when ingest is active and the broadcast is not
        /// already live, complete or revoked. Example: ready with active gives true; live with
        /// active gives false; ready with inactive gives false.
        /// </summary>
        private static bool CanTransitionBroadcastToLive(string life, string streamStatus)
        {
            var normalizedLife = NormalizeYouTubeBroadcastLife(life);
            var normalizedStreamStatus = NormalizeYouTubeBroadcastLife(streamStatus);

            if (normalizedStreamStatus != "active")
                return false;

            if (normalizedLife == "live" ||
                normalizedLife == "complete" ||
                normalizedLife == "revoked")
            {
                return false;
            }

            return true;
        }

        private static void TrySetMember(object target, string name, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(name))
                return;

            var type = target.GetType();

            try
            {
                var property = type.GetProperty(name);
                if (property != null && property.CanWrite)
                {
                    var converted = ConvertValue(value, property.PropertyType);
                    if (converted != null)
                    {
                        property.SetValue(target, converted, null);
                        return;
                    }
                }
            }
            catch { }

            try
            {
                var field = type.GetField(name);
                if (field != null)
                {
                    var converted = ConvertValue(value, field.FieldType);
                    if (converted != null)
                    {
                        field.SetValue(target, converted);
                    }
                }
            }
            catch { }
        }

        private static object ConvertValue(object value, Type targetType)
        {
            try
            {
                if (targetType == typeof(int))
                    return Convert.ToInt32(value);

                if (targetType == typeof(float))
                    return Convert.ToSingle(value);

                if (targetType == typeof(double))
                    return Convert.ToDouble(value);

                if (targetType == typeof(bool))
                    return Convert.ToBoolean(value);

                if (targetType == typeof(string))
                    return Convert.ToString(value);

                return value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Start button handler. In order it checks the source switch and streamer, makes the
        /// source ready, reloads settings, tries to resume a recoverable broadcast, and clears the
        /// previous YouTube broadcast when fresh starts are on. It then either asks to create a new
        /// YouTube broadcast or starts a plain RTMP stream. Each early exit clears the startup
        /// overlay first.
        /// </summary>
        private async void StartBroadcast()
        {
            if (_sourceSwitchInProgress || Time.unscaledTime < _sourceSwitchLockUntil)
            {
                view.SetStatus("Please wait for source switching to finish.");
                return;
            }

            if (!streamer)
            {
                view.SetStatus("ADM Streamer not found in scene.");
                return;
            }

            SetStreamStartupInProgress(true, "Loading source...");

            if (!await EnsureSourceReadyForBroadcastAsync())
            {
                SetStreamStartupInProgress(false);
                PromptForSourceSetup("No active source. Please select or configure a source.");
                return;
            }

            SetStreamStartupInProgress(true, "Loading broadcast settings...");
            LoadSettings();
            SyncYouTubeIdsFromApiToSettings(saveIfChanged: false);

            SetStreamStartupInProgress(true, "Checking broadcast state...");

            // FIRST: try to recover from a well-formed recently-live YouTube stream.
            // This runs before fresh-broadcast preflight so it can take an existing live stream.
            if (await TryRecoverBroadcastBeforeStart())
            {
                SetStreamStartupInProgress(false);
                ResumeBroadcast();
                return;
            }

            // With fresh starts on and a YouTube RTMP URL this clears both IDs, so the check below
            // always leads to the confirmation and a new broadcast.
            if (ShouldCreateFreshYouTubeBroadcastOnStart())
            {
                SetStreamStartupInProgress(true, "Preparing YouTube broadcast...");
                // Fresh click behavior: prepare to create a NEW YouTube broadcast.
                await PrepareForFreshYouTubeBroadcastStartAsync();
            }

            // For a YouTube RTMP URL, missing broadcast or stream IDs take the user to a
            // confirmation that creates a new broadcast. If both IDs exist, the stream starts
            // straight away against the existing broadcast.
            if (LooksLikeYouTubeRtmp(settings.rtmpUrl) &&
                (string.IsNullOrWhiteSpace(settings.youtubeBroadcastId) ||
                string.IsNullOrWhiteSpace(settings.youtubeStreamId)))
            {
                if (youtubeApi == null)
                {
                    SetStreamStartupInProgress(false);
                    view.SetStatus("YouTubeApi not found. Please click Connect first.");
                    return;
                }

                SetStreamStartupInProgress(false);
                // The overlay is cleared before the dialog opens. The continue handler turns it
                // back on and repeats the switch and source checks, since either may have changed
                // while the dialog was open.
                view.ShowConfirm(
                    "You are about to start a new broadcast!\n" +
                    "Doing this will create a NEW YouTube Live URL.\n\n" +
                    "• Your previous broadcast has ended.\n" +
                    "• Viewers will need the new link.\n\n" +
                    "Continue?",
                    onContinue: async () =>
                    {
                        try
                        {
                            SetStreamStartupInProgress(true, "Creating new YouTube broadcast...");
                            if (_sourceSwitchInProgress || Time.unscaledTime < _sourceSwitchLockUntil)
                            {
                                SetStreamStartupInProgress(false);
                                view.SetStatus("Please wait for source switching to finish.");
                                return;
                            }

                            if (!await EnsureSourceReadyForBroadcastAsync())
                            {
                                SetStreamStartupInProgress(false);
                                PromptForSourceSetup("No active source. Please select or configure a source.");
                                return;
                            }

                            view.SetStatus("Creating new YouTube broadcast…");

                            // ✅ Always create a NEW broadcast when user presses Start
                            var effective = BuildEffectiveStreamSettings();
                            var privacyStatus = BroadcastSettings.NormalizeYouTubePrivacyStatus(effective.youtubePrivacyStatus);
                            var title = BroadcastTitleFormatter.BuildYouTubeTitleForActiveMatch();
                            // Creates a broadcast and a stream, binds them and returns ingest and
                            // watch URLs. The size and fps passed are the YouTube-forced values
                            // from the effective settings.
                            var yt = await youtubeApi.CreateAndBindGoLiveNowWithUrlsAsync(
                                title,
                                "Live stream from PriveNor Cricket Manager",
                                privacyStatus,
                                effective.width,
                                effective.height,
                                effective.fps,
                                System.Threading.CancellationToken.None);

                            // The returned ingest URL replaces the RTMP URL. All IDs are saved
                            // before the transport starts, so a failed start still leaves them
                            // stored.
                            settings.rtmpUrl = yt.rtmpsUrl ?? "";
                            settings.youtubeBroadcastId = yt.broadcastId;
                            settings.youtubeStreamId = yt.streamId;
                            settings.youtubeWatchUrl = yt.watchUrl;
                            settings.youtubeShortUrl = yt.shortUrl;
                            settings.youtubePrivacyStatus = privacyStatus;

                            _youtubeWatchUrl = settings.youtubeWatchUrl ?? "";
                            if (view != null) view.SetYouTubeUrl(_youtubeWatchUrl);
                            SaveSettings();

                            SetStreamStartupInProgress(true, "Starting stream...");
                            // Rebuilt because the RTMP URL has just changed.
                            effective = BuildEffectiveStreamSettings();
                            if (!StartBroadcastTransport(effective))
                            {
                                SetStreamStartupInProgress(false);
                                return;
                            }
                            // Flags are set only after the transport has started. Connected and
                            // live begin false and are set later by the streamer and YouTube
                            // polls; zeroing both next-times lets the first YouTube poll and
                            // transition attempt run at once.
                            _userRequestedStreaming = true;
                            _connectedToRtmp = false;
                            _youtubeWentLive = false;
                            _resumeAvailable = false;
                            _nextYouTubePollTime = 0f;
                            _nextYouTubeTransitionAttemptTime = 0f;
                            UpdateBroadcastRuntimeState();
                            BeginUnlicensedYoutubeTrialIfNeeded(effective);

                            if (highlightBootstrap != null)
                            {
                                highlightBootstrap.SetLiveBroadcastActive(true);
                                highlightBootstrap.SetSourceActive(true);
                            }

                            // The recovery record gets the new IDs and, unless a start time is
                            // already stored, the current time as start.
                            SaveRecoveryState(active: true);
                            SetStreamStartupInProgress(false);
                            view.SetStatus("Starting stream…");
                            RefreshButtons();
                            RefreshShareButtonState();
                            RefreshHighlightButtonState();
                            RefreshOverlayControlsState();
                        }
                        catch (Exception ex)
                        {
                            // Any exception from creating the broadcast or starting ends here; the
                            // streaming flags stay unset and the buttons return to their pre-start
                            // state.
                            Debug.LogException(ex);
                            SetStreamStartupInProgress(false);
                            view.SetStatus("Failed to create new YouTube broadcast. Check Console.");
                            RefreshButtons();
                            RefreshShareButtonState();
                            RefreshHighlightButtonState();
                            RefreshOverlayControlsState();
                        }
                    },
                    onCancel: () =>
                    {
                        SetStreamStartupInProgress(false);
                        view.SetStatus("Start cancelled.");
                        RefreshButtons();
                        RefreshShareButtonState();
                        RefreshHighlightButtonState();
                        RefreshOverlayControlsState();
                    }
                );

                return;
            }

            // Reached for non-YouTube URLs, or for YouTube with both IDs kept when fresh starts
            // are off; here an RTMP URL is the only requirement.
            if (string.IsNullOrWhiteSpace(settings.rtmpUrl))
            {
                SetStreamStartupInProgress(false);
                view.SetStatus("Enter RTMP URL in Settings first.");
                return;
            }

            SetStreamStartupInProgress(true, "Starting stream...");
            var effectiveNoYouTube = BuildEffectiveStreamSettings();
            if (!StartBroadcastTransport(effectiveNoYouTube))
            {
                SetStreamStartupInProgress(false);
                return;
            }
            _userRequestedStreaming = true;
            _connectedToRtmp = false;
            _youtubeWentLive = false;
            _resumeAvailable = false;
            _nextYouTubePollTime = 0f;
            _nextYouTubeTransitionAttemptTime = 0f;
            UpdateBroadcastRuntimeState();
            BeginUnlicensedYoutubeTrialIfNeeded(effectiveNoYouTube);
            if (highlightBootstrap != null)
            {
                highlightBootstrap.SetLiveBroadcastActive(true);
                highlightBootstrap.SetSourceActive(true);
            }
            SaveRecoveryState(active: true);
            SetStreamStartupInProgress(false);
            view.SetStatus("Starting stream…");

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();

        }

        /// <summary>
        /// Needs the option on, an API instance, loaded settings and a YouTube-looking RTMP URL.
        /// </summary>
        private bool ShouldCreateFreshYouTubeBroadcastOnStart()
        {
            if (!alwaysCreateFreshYouTubeBroadcastOnStart)
                return false;

            if (youtubeApi == null || settings == null)
                return false;

            return LooksLikeYouTubeRtmp(settings.rtmpUrl);
        }

        /// <summary>
        /// Stops any local transport, resets the streaming flags and closes the previous YouTube
        /// broadcast when its lifecycle allows. The previous IDs come from settings, falling back
        /// to the recovery record. Errors while closing are logged and ignored, so a fresh start
        /// goes ahead even when YouTube could not be reached. Afterwards the IDs and URLs are
        /// cleared in settings, in the API's saved broadcast and in the recovery record.
        /// </summary>
        private async Task PrepareForFreshYouTubeBroadcastStartAsync()
        {
            if (settings == null)
                return;

            if (_userRequestedStreaming || _connectedToRtmp)
            {
                try
                {
                    StopBroadcastTransport();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BroadcastPanelController] Local preflight stop failed: {ex.Message}");
                }
            }

            _userRequestedStreaming = false;
            _connectedToRtmp = false;
            _youtubeWentLive = false;
            _resumeAvailable = false;
            _nextYouTubePollTime = 0f;

            var candidateBroadcastId = !string.IsNullOrWhiteSpace(settings.youtubeBroadcastId)
                ? settings.youtubeBroadcastId
                : _recoveryState != null ? _recoveryState.broadcastId : "";

            var candidateStreamId = !string.IsNullOrWhiteSpace(settings.youtubeStreamId)
                ? settings.youtubeStreamId
                : _recoveryState != null ? _recoveryState.streamId : "";

            if (youtubeApi != null && !string.IsNullOrWhiteSpace(candidateBroadcastId))
            {
                try
                {
                    var life = await youtubeApi.GetBroadcastLifeCycleAsync(candidateBroadcastId, System.Threading.CancellationToken.None);
                    if (CanTransitionBroadcastToComplete(life))
                    {
                        view.SetStatus("Closing previous YouTube session…");
                        await youtubeApi.TransitionBroadcastToCompleteAsync(candidateBroadcastId, System.Threading.CancellationToken.None);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[BroadcastPanelController] YouTube preflight cleanup failed: {ex.Message}");
                }
            }

            settings.youtubeBroadcastId = "";
            settings.youtubeStreamId = "";
            settings.youtubeWatchUrl = "";
            settings.youtubeShortUrl = "";

            // A blank RTMP URL is refilled from the recovery record's ingest URL when an earlier
            // stream ID exists; a non-blank URL is left as it is.
            if (!string.IsNullOrWhiteSpace(candidateStreamId) && string.IsNullOrWhiteSpace(settings.rtmpUrl) && _recoveryState != null)
            {
                settings.rtmpUrl = _recoveryState.rtmpsUrl ?? "";
            }

            _youtubeWatchUrl = "";
            if (view != null) view.SetYouTubeUrl("");

            if (youtubeApi != null)
                youtubeApi.ClearSavedBroadcast();

            // Saved before RefreshButtons, whose reload would otherwise bring back the cleared
            // IDs.
            SaveSettings();
            ClearRecoveryState();
            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
        }
        /// <summary>
        /// Returns true only when the recovery record says a stream was active, holds both IDs, is
        /// at most six hours old and YouTube reports a recoverable lifecycle. On success the
        /// recorded IDs, URLs and start time are copied into settings and saved, and
        /// _resumeAvailable is set for ResumeBroadcast. An expired record or an unrecoverable
        /// lifecycle clears the record; a failing API call leaves it in place and returns false.
        /// </summary>
        private async Task<bool> TryRecoverBroadcastBeforeStart()
        {
            _resumeAvailable = false;

            if (youtubeApi == null)
                return false;

            if (_recoveryState == null || !_recoveryState.hadActiveStream)
                return false;

            if (string.IsNullOrWhiteSpace(_recoveryState.broadcastId) ||
                string.IsNullOrWhiteSpace(_recoveryState.streamId))
                return false;

            try
            {
                if (_recoveryState.startedUtcTicks > 0)
                {
                    var startedUtc = new DateTime(_recoveryState.startedUtcTicks, DateTimeKind.Utc);
                    // Example: a record from 7 hours ago exceeds the 6 hour limit and is cleared;
                    // one from 5 hours ago is checked with YouTube. A start tick of zero skips the
                    // age check altogether.
                    var age = DateTime.UtcNow - startedUtc;
                    // Keep it sensible, but allow recovery for "we just bounced the website" type gaps.
                    if (age.TotalHours > 6)
                    {
                        ClearRecoveryState();
                        return false;
                    }
                }

                // ✅ Diagnostics only — do NOT drive UI state from this
                view.SetStatus("Checking for recoverable broadcast...");
                var life = await youtubeApi.GetBroadcastLifeCycleAsync(
                    _recoveryState.broadcastId,
                    System.Threading.CancellationToken.None);
                var streamStatus = await youtubeApi.GetStreamStatusAsync(
                    _recoveryState.streamId,
                    System.Threading.CancellationToken.None);

                Debug.Log($"[BroadcastPanelController] Start-time recovery check: life={life}, streamStatus={streamStatus}");

                var canResume = IsRecoverableYouTubeBroadcastLife(life);

                // Missing-stream restart must create a fresh YouTube broadcast/stream.
                // Keep this state local until StartBroadcast verifies we are actually resuming.
                _youtubeWentLive = HasConfirmedYouTubeLiveStream(life, streamStatus);

                if (!canResume)
                {
                    ClearRecoveryState();
                    return false;
                }

                // Restore YouTube IDs for resume, but DO NOT set streaming state or mutate UI here.
                _resumeAvailable = true;
                settings.youtubeBroadcastId = _recoveryState.broadcastId;
                settings.youtubeStreamId = _recoveryState.streamId;
                settings.youtubeWatchUrl = _recoveryState.watchUrl;
                settings.youtubeShortUrl = _recoveryState.shortUrl;
                settings.rtmpUrl = _recoveryState.rtmpsUrl;

                if (_recoveryState.startedUtcTicks > 0)
                {
                    BroadcastStartUtc = new DateTime(_recoveryState.startedUtcTicks, DateTimeKind.Utc);
                }
                _youtubeWatchUrl = settings.youtubeWatchUrl ?? "";
                if (view != null) view.SetYouTubeUrl(_youtubeWatchUrl);
                // Saved before the refreshes below, which reload settings from PlayerPrefs.
                SaveSettings();

                // Button state should still reflect rejoinability
                // (we'll refresh after we resume/start)
                RefreshButtons();
                RefreshShareButtonState();
                RefreshHighlightButtonState();

                view.SetStatus("Recoverable live broadcast found. Resuming existing stream...");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[BroadcastPanelController] Start-time recovery check failed: {ex.Message}");
                return false;
            }
        }
        /// <summary>
        /// Restarts the transport against the broadcast that recovery restored, using its saved
        /// ingest URL. Unlike Start it keeps the IDs and does not clear _resumeAvailable, and the
        /// recovery record keeps its original start time.
        /// </summary>
        private async void ResumeBroadcast()
        {
            if (_sourceSwitchInProgress || Time.unscaledTime < _sourceSwitchLockUntil)
            {
                view.SetStatus("Please wait for source switching to finish.");
                return;
            }

            if (!_resumeAvailable)
            {
                view.SetStatus("No resumable broadcast is available.");
                RefreshButtons();
                RefreshShareButtonState();
                RefreshHighlightButtonState();
                return;
            }

            if (!streamer)
            {
                view.SetStatus("ADM Streamer not found in scene.");
                return;
            }

            SetStreamStartupInProgress(true, "Loading source...");

            if (!await EnsureSourceReadyForBroadcastAsync())
            {
                SetStreamStartupInProgress(false);
                PromptForSourceSetup("No active source. Please select or configure a source before resuming.");
                return;
            }

            if (string.IsNullOrWhiteSpace(settings.rtmpUrl))
            {
                SetStreamStartupInProgress(false);
                view.SetStatus("Missing RTMPS URL for resume.");
                return;
            }

            SetStreamStartupInProgress(true, "Resuming stream...");
            var effective = BuildEffectiveStreamSettings();
            if (!StartBroadcastTransport(effective))
            {
                SetStreamStartupInProgress(false);
                return;
            }
            _userRequestedStreaming = true;
            _connectedToRtmp = false;
            _youtubeWentLive = false;
            _nextYouTubePollTime = 0f;
            _nextYouTubeTransitionAttemptTime = 0f;
            UpdateBroadcastRuntimeState();
            BeginUnlicensedYoutubeTrialIfNeeded(effective);

            if (highlightBootstrap != null)
            {
                highlightBootstrap.SetLiveBroadcastActive(true);
                highlightBootstrap.SetSourceActive(true);
            }

            SaveRecoveryState(active: true);

            SetStreamStartupInProgress(false);
            view.SetStatus("Resuming stream...");
            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
        }

        /// <summary>
        /// Starts the stop coroutine once; calls made while it runs are ignored.
        /// </summary>
        private void StopBroadcast()
        {
            if (_stopBroadcastRoutine != null)
            {
                return;
            }

            _stopBroadcastRoutine = StartCoroutine(StopBroadcastRoutine());
        }

        private IEnumerator StopBroadcastRoutine()
        {
            RefreshStreamStateBlocker();
            view.SetStatus("Stopping stream...");

            // Broadcast card dots should stop immediately when the user
            // presses Stop, even before Streamer's network shutdown finishes.
            BroadcastRuntime.SetLive(false);
            BroadcastRuntimeService.StopAndClear();

            // Let the overlay and loading dots paint before ADM Streamer's
            // synchronous StopStreaming() runs. StopStreaming can block the
            // Unity main thread while it cleans up ffmpeg/socket resources.
            yield return null;
            ClearUnlicensedYoutubeTrial();
            // Read after the frame yield. The early exit applies only when no streamer exists and
            // no transport, request or live flag is set, so only the runtime state is cleared.
            var hadActiveTransport =
                (streamer != null && streamer.IsStreaming()) ||
                (ffmpegRtspToYoutubeRelay != null && ffmpegRtspToYoutubeRelay.IsRunning);

            if (!streamer && !hadActiveTransport && !_userRequestedStreaming && !_connectedToRtmp && !_youtubeWentLive)
            {
                BroadcastRuntime.SetLive(false);
                BroadcastRuntimeService.StopAndClear();
                _stopBroadcastRoutine = null;
                RefreshStreamStateBlocker();
                yield break;
            }

            try
            {
                // A throw while stopping is logged, but the flags and stored IDs are still cleared
                // below, so the panel always ends in the stopped state.
                StopBroadcastTransport();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                view.SetStatus("Failed while stopping stream. Check Console.");
            }

            // Keep live dot logic updated
            _userRequestedStreaming = false;
            _connectedToRtmp = false;
            _youtubeWentLive = false;
            _resumeAvailable = false;
            _nextYouTubeTransitionAttemptTime = 0f;
            UpdateBroadcastRuntimeState();
            BroadcastRuntimeService.StopAndClear();

            if (highlightBootstrap != null)
            {
                highlightBootstrap.SetLiveBroadcastActive(false);
                highlightBootstrap.SetSourceActive(false);
            }

            view.SetStatus("Broadcast stopped.");

            // With the API's saved broadcast, the settings IDs and the recovery record all
            // cleared, the next Start finds nothing to resume or reuse.
            if (youtubeApi != null)
                youtubeApi.ClearSavedBroadcast();

            if (settings != null)
            {
                settings.youtubeBroadcastId = "";
                settings.youtubeStreamId = "";
                settings.youtubeWatchUrl = "";
                settings.youtubeShortUrl = "";
                SaveSettings();
            }

            ClearRecoveryState();

            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            RefreshOverlayControlsState();
            // Cleared before the final blocker refresh, so the Stopping stream overlay goes away.
            _stopBroadcastRoutine = null;
            RefreshStreamStateBlocker();
        }

        private void StopBroadcastWithConfirm()
        {
            // If we're not requesting streaming, there's nothing meaningful to confirm-stop anyway.
            if (!_userRequestedStreaming)
            {
                StopBroadcast();
                return;
            }

            // This is where we always warn because today the broadcast identifiers
            // are cleared at stop-time (forcing a fresh broadcast on next Start).
            var msg =
                "Stop broadcast?\n\n" +
                "• This will end the current YouTube broadcast.\n" +
                "• Starting again will create a NEW YouTube Live URL.\n\n" +
                "Continue?";

            // Cancelling leaves the stream running and only refreshes the buttons.
            view.ShowConfirm(
                msg,
                onContinue: () => StopBroadcast(),
                onCancel: () =>
                {
                    view.SetStatus("Stop cancelled.");
                    RefreshButtons();
                    RefreshShareButtonState();
                    RefreshHighlightButtonState();
                }
            );
        }

        /// <summary>
        /// Public entry point that asks for confirmation while streaming.
        /// </summary>
        public void RequestStopBroadcast()
        {
            StopBroadcastWithConfirm();
        }

        /// <summary>
        /// Public entry point that stops without asking.
        /// </summary>
        public void StopBroadcastImmediately()
        {
            StopBroadcast();
        }

        /// <summary>
        /// Writes the current IDs and ingest URL with a start time to PlayerPrefs. While active,
        /// the first start time is kept: a record started at tick T keeps T on later active saves,
        /// so the six hour recovery window counts from the original start. Inactive saves set the
        /// time to zero.
        /// </summary>
        private void SaveRecoveryState(bool active)
        {
            if (_recoveryState == null)
                _recoveryState = new BroadcastRecoveryState();

            long startedTicks = _recoveryState.startedUtcTicks;

            if (active)
            {
                if (startedTicks <= 0)
                    startedTicks = DateTime.UtcNow.Ticks;
            }
            else
            {
                startedTicks = 0;
            }

            _recoveryState.hadActiveStream = active;
            _recoveryState.broadcastId = settings != null ? settings.youtubeBroadcastId : "";
            _recoveryState.streamId = settings != null ? settings.youtubeStreamId : "";
            _recoveryState.watchUrl = settings != null ? settings.youtubeWatchUrl : "";
            _recoveryState.shortUrl = settings != null ? settings.youtubeShortUrl : "";
            _recoveryState.rtmpsUrl = settings != null ? settings.rtmpUrl : "";
            _recoveryState.startedUtcTicks = startedTicks;

            BroadcastStartUtc = active && startedTicks > 0
                ? new DateTime(startedTicks, DateTimeKind.Utc)
                : DateTime.MinValue;

            var json = JsonUtility.ToJson(_recoveryState);
            PlayerPrefs.SetString(BroadcastRecoveryPrefsKey, json);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// A stored value that does not parse leaves the record null, which the recovery and
        /// fresh-start code check for. BroadcastStartUtc is restored from any stored start tick.
        /// </summary>
        private void LoadRecoveryState()
        {
            var json = PlayerPrefs.GetString(BroadcastRecoveryPrefsKey, "");
            _recoveryState = !string.IsNullOrWhiteSpace(json)
                ? JsonHelper.FromJsonOrNull<BroadcastRecoveryState>(json)
                : new BroadcastRecoveryState();

            BroadcastStartUtc = _recoveryState != null && _recoveryState.startedUtcTicks > 0
                ? new DateTime(_recoveryState.startedUtcTicks, DateTimeKind.Utc)
                : DateTime.MinValue;
        }

        /// <summary>
        /// Replaces the record with an empty one and deletes the stored key, so recovery finds
        /// nothing on the next Start.
        /// </summary>
        private void ClearRecoveryState()
        {
            _recoveryState = new BroadcastRecoveryState();
            BroadcastStartUtc = DateTime.MinValue;
            PlayerPrefs.DeleteKey(BroadcastRecoveryPrefsKey);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Merges the API's saved broadcast info into settings. Non-blank IDs and URLs overwrite
        /// differing values, blank ones never erase, and the ingest URL is filled only when
        /// settings have none. On any change the cached watch URL and the view follow, and settings
        /// are saved only when asked.
        /// </summary>
        private void SyncYouTubeIdsFromApiToSettings(bool saveIfChanged)
        {
            if (settings == null)
                settings = new BroadcastSettings();

            if (youtubeApi == null)
                return;

            var saved = youtubeApi.LoadSavedBroadcastInfo();
            var changed = false;

            if (!string.IsNullOrWhiteSpace(saved.broadcastId) &&
                settings.youtubeBroadcastId != saved.broadcastId)
            {
                settings.youtubeBroadcastId = saved.broadcastId;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(saved.streamId) &&
                settings.youtubeStreamId != saved.streamId)
            {
                settings.youtubeStreamId = saved.streamId;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(saved.watchUrl) &&
                settings.youtubeWatchUrl != saved.watchUrl)
            {
                settings.youtubeWatchUrl = saved.watchUrl;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(saved.shortUrl) &&
                settings.youtubeShortUrl != saved.shortUrl)
            {
                settings.youtubeShortUrl = saved.shortUrl;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(saved.rtmpsUrl) &&
                string.IsNullOrWhiteSpace(settings.rtmpUrl))
            {
                settings.rtmpUrl = saved.rtmpsUrl;
                changed = true;
            }

            if (changed)
            {
                _youtubeWatchUrl = settings.youtubeWatchUrl ?? "";
                if (view != null)
                    view.SetYouTubeUrl(_youtubeWatchUrl);

                if (saveIfChanged)
                    SaveSettings();
            }
        }

        /// <summary>
        /// Reloads settings, so unsaved in-memory edits are dropped and callers must save first.
        /// The four buttons are exclusive: no RTMP URL and not streaming shows Setup; a URL, not
        /// streaming and nothing to resume shows Start; the same with a resumable broadcast shows
        /// Resume; a URL while streaming shows Stop. A pending YouTube transition disables Setup,
        /// Start, Resume and source settings, a source switch disables all but Setup and Stop, and
        /// Stop is never disabled while shown.
        /// </summary>
        private void RefreshButtons()
        {
            LoadSettings();
            SyncYouTubeIdsFromApiToSettings(saveIfChanged: false);
            UpdateBroadcastRuntimeState();

            var setupComplete = HasRequiredBroadcastSetup();

            var finishedOrStopped = !setupComplete && !_userRequestedStreaming;
            var readyToStream = setupComplete && !_userRequestedStreaming && !_resumeAvailable;
            var readyToResume = setupComplete && !_userRequestedStreaming && _resumeAvailable;
            var liveSoStartDisabled = setupComplete && _userRequestedStreaming;
            var transitioningToLive = IsTransitioningToYouTubeLive();

            if (view.btnSetupBroadcast)
            {
                view.btnSetupBroadcast.gameObject.SetActive(finishedOrStopped);
                view.btnSetupBroadcast.interactable = finishedOrStopped && !transitioningToLive;
            }

            if (view.btnSourceSettings)
                view.btnSourceSettings.interactable = !_sourceSwitchInProgress && !transitioningToLive;

            sourceQuickSelectController?.SetForcedInteractable(!_sourceSwitchInProgress && !transitioningToLive);

            if (view.btnStart)
            {
                view.btnStart.gameObject.SetActive(readyToStream);
                view.btnStart.interactable = readyToStream && !_sourceSwitchInProgress && !transitioningToLive;
            }

            if (view.btnResume)
            {
                view.btnResume.gameObject.SetActive(readyToResume);
                view.btnResume.interactable = readyToResume && !_sourceSwitchInProgress && !transitioningToLive;
            }

            if (view.btnStop)
            {
                view.btnStop.gameObject.SetActive(liveSoStartDisabled);
                view.btnStop.interactable = liveSoStartDisabled;
            }

            RefreshShareButtonState();
            RefreshHighlightButtonState();

            // Status text is written only when idle, so polling messages are not replaced while
            // streaming.
            if (!_isInitializingPanel && !_sourceSwitchInProgress)
            {
                if (!setupComplete && !_userRequestedStreaming)
                {
                    view.SetStatus("Broadcast setup is required. Click Setup Broadcast.");
                }
                else if (!_userRequestedStreaming)
                {
                    view.SetStatus("Ready to start broadcast.");
                }
            }
        }

        /// <summary>
        /// Shows share while streaming is requested or YouTube is live or going live, and a watch
        /// URL exists. Hidden means deactivated, not interactable and, with a CanvasGroup,
        /// transparent and not blocking clicks. A found URL is also cached for later share and copy
        /// clicks.
        /// </summary>
        private void RefreshShareButtonState()
        {
            if (shareButtonObject == null)
                return;

            var finalUrl = GetBestAvailableYouTubeWatchUrl();
            var hasPublicLive =
                HasPendingYouTubeLiveStream(_lastYoutubeLife, _lastYoutubeStreamStatus);

            var shouldShow = (_userRequestedStreaming || _youtubeWentLive || hasPublicLive)
                             && !string.IsNullOrWhiteSpace(finalUrl);

            if (!string.IsNullOrWhiteSpace(finalUrl))
            {
                _youtubeWatchUrl = finalUrl;
            }

            if (shareButtonObject.activeSelf != shouldShow)
                shareButtonObject.SetActive(shouldShow);

            var btn = shareButtonObject.GetComponent<Button>();
            if (btn != null)
                btn.interactable = shouldShow;

            var cg = shareButtonObject.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                cg.alpha = shouldShow ? 1f : 0f;
                cg.interactable = shouldShow;
                cg.blocksRaycasts = shouldShow;
            }
        }

        /// <summary>
        /// Requests the move to live at most once per attempt window. It returns without calling
        /// YouTube unless streaming is requested, the broadcast is not yet live, ingest is active
        /// with a transitionable lifecycle, no request is awaiting and the retry time has passed.
        /// Example: an attempt at t=20 blocks further attempts until t=28. A redundant-transition
        /// error is treated as progress; other errors are logged and retried later.
        /// </summary>
        private async Task TryStartYouTubeBroadcastAsync(string broadcastId, string life, string streamStatus)
        {
            if (youtubeApi == null || string.IsNullOrWhiteSpace(broadcastId))
                return;

            if (!_userRequestedStreaming || _youtubeWentLive)
                return;

            // Only transition when YouTube has actually accepted the ADM/FFmpeg ingest.
            if (!CanTransitionBroadcastToLive(life, streamStatus))
                return;

            if (_youtubeTransitionToLiveInProgress)
                return;

            if (Time.unscaledTime < _nextYouTubeTransitionAttemptTime)
                return;

            _youtubeTransitionToLiveInProgress = true;
            // The retry time is set before awaiting, so it also spaces out requests that succeed.
            _nextYouTubeTransitionAttemptTime = Time.unscaledTime + YOUTUBE_TRANSITION_RETRY_SECONDS;

            try
            {
                _lastTransitionAttemptSummary = "attempting";
                SetStatusWithDiagnostics("Stream detected. Starting YouTube broadcast...");

                await youtubeApi.TransitionBroadcastToLiveAsync(broadcastId, System.Threading.CancellationToken.None);

                _lastTransitionAttemptSummary = "requested";
                // Zeroing the poll time would force a re-check, but the caller already re-reads
                // status right after this returns.
                _nextYouTubePollTime = 0f; // force immediate re-check
                Debug.Log($"[BroadcastPanelController] Requested YouTube live transition for broadcast {broadcastId}. life={life} streamStatus={streamStatus}");
            }
            catch (Exception ex)
            {
                if (IsRedundantYouTubeTransition(ex))
                {
                    _lastTransitionAttemptSummary = "redundant";
                    _nextYouTubePollTime = 0f;
                    Debug.Log($"[BroadcastPanelController] YouTube live transition already in progress or already applied. life={life} streamStatus={streamStatus}");
                    SetStatusWithDiagnostics("YouTube is finishing the live transition...");
                    return;
                }

                _lastTransitionAttemptSummary = "failed";
                Debug.LogWarning($"[BroadcastPanelController] Failed to transition YouTube broadcast to live. life={life} streamStatus={streamStatus} error={ex.Message}");
                SetStatusWithDiagnostics("YouTube broadcast not ready to go live yet.");
            }
            finally
            {
                _youtubeTransitionToLiveInProgress = false;
            }
        }

        /// <summary>
        /// Recognises the API's redundant-transition error by its message text in either spelling,
        /// ignoring case.
        /// </summary>
        private static bool IsRedundantYouTubeTransition(Exception ex)
        {
            if (ex == null)
                return false;

            var msg = ex.Message ?? string.Empty;
            return msg.IndexOf("redundantTransition", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   msg.IndexOf("Redundant transition", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Shown only while the highlight system allows a quick save and no YouTube transition is
        /// pending.
        /// </summary>
        private void RefreshHighlightButtonState()
        {
            if (saveHighlightButtonObject == null)
                return;

            var shouldShow = CanSaveHighlightNow() && !IsTransitioningToYouTubeLive();

            if (saveHighlightButtonObject.activeSelf != shouldShow)
                saveHighlightButtonObject.SetActive(shouldShow);

            var btn = saveHighlightButtonObject.GetComponent<Button>();
            if (btn != null)
            {
                btn.interactable = shouldShow;
            }

            var cg = saveHighlightButtonObject.GetComponent<CanvasGroup>();
            if (cg != null)
            {
                cg.alpha = shouldShow ? 1f : 0.45f;
                cg.interactable = shouldShow;
                cg.blocksRaycasts = shouldShow;
            }
        }

        /// <summary>
        /// Overlay controls are enabled when not streaming, or once YouTube is confirmed live, and
        /// never during a transition, so they stay locked from Start until live is confirmed. Work
        /// happens only when that value changes, so a Selectable added under a root later is only
        /// set at the next change.
        /// </summary>
        private void RefreshOverlayControlsState()
        {
            var shouldEnable = (!_userRequestedStreaming || _youtubeWentLive) && !IsTransitioningToYouTubeLive();
            if (_lastOverlayControlsEnabledState.HasValue && _lastOverlayControlsEnabledState.Value == shouldEnable)
                return;
            _lastOverlayControlsEnabledState = shouldEnable;

            if (overlayControls != null)
            {
                for (var i = 0; i < overlayControls.Count; i++)
                {
                    if (overlayControls[i] != null)
                    {
                        overlayControls[i].interactable = shouldEnable;
                    }
                }
            }

            if (overlayControlRoots != null)
            {
                for (var i = 0; i < overlayControlRoots.Count; i++)
                {
                    var root = overlayControlRoots[i];
                    if (root == null)
                        continue;

                    // Disable every Selectable beneath the assigned root.
                    // This covers Button, Slider, Toggle, Dropdown, InputField, Scrollbar etc.
                    var selectables = root.GetComponentsInChildren<Selectable>(true);
                    if (selectables == null)
                        continue;

                    for (var j = 0; j < selectables.Length; j++)
                    {
                        if (selectables[j] != null)
                        {
                            selectables[j].interactable = shouldEnable;
                        }
                    }
                }
            }
        }

        private void RefreshStreamStateBlocker()
        {
            var shouldShow = TryGetStreamStateBlockerMessage(out var message);
            SetStreamStateBlocker(shouldShow, message);
        }

        /// <summary>
        /// The first matching state wins: stopping, initialising, source switch, startup step, then
        /// (while streaming) not yet connected, then a YouTube session not yet live. Example:
        /// streaming requested and connected with YouTube settings and lifecycle liveStarting gives
        /// YouTube is going live; once the poll confirms live, nothing blocks.
        /// </summary>
        private bool TryGetStreamStateBlockerMessage(out string message)
        {
            if (_stopBroadcastRoutine != null)
            {
                message = "Stopping stream...";
                return true;
            }

            if (_isInitializingPanel)
            {
                message = "Loading broadcast controls...";
                return true;
            }

            if (_sourceSwitchInProgress)
            {
                message = "Loading source...";
                return true;
            }

            if (_streamStartupInProgress)
            {
                message = string.IsNullOrWhiteSpace(_streamStartupMessage)
                    ? "Starting stream..."
                    : _streamStartupMessage;
                return true;
            }

            if (!_userRequestedStreaming)
            {
                message = string.Empty;
                return false;
            }

            if (!_connectedToRtmp)
            {
                message = string.IsNullOrWhiteSpace(_lastStreamerState) || _lastStreamerState == "unknown"
                    ? "Starting stream..."
                    : $"Starting stream... ({_lastStreamerState})";
                return true;
            }

            // Rebuilt on each call, because whether the session counts as YouTube depends on the
            // current URL and IDs.
            var effective = BuildEffectiveStreamSettings();
            if (IsYouTubeStreamingSettings(effective) && !_youtubeWentLive)
            {
                message = IsTransitioningToYouTubeLive()
                    ? "YouTube is going live..."
                    : "Sending stream to YouTube...";
                return true;
            }

            message = string.Empty;
            return false;
        }

        /// <summary>
        /// Calls the view only when visibility or text differ from the last push, because this runs
        /// every frame.
        /// </summary>
        private void SetStreamStateBlocker(bool visible, string message)
        {
            if (view == null)
                return;

            message = message ?? string.Empty;
            if (_lastStreamStateBlockerVisible.HasValue &&
                _lastStreamStateBlockerVisible.Value == visible &&
                string.Equals(_lastStreamStateBlockerMessage, message, StringComparison.Ordinal))
            {
                return;
            }

            _lastStreamStateBlockerVisible = visible;
            _lastStreamStateBlockerMessage = message;
            view.SetStreamStateOverlay(visible, message);
        }

        /// <summary>
        /// A null or blank message keeps the previous startup text. The overlay is recomputed at
        /// once so it shows before the caller's next await.
        /// </summary>
        private void SetStreamStartupInProgress(bool inProgress, string message = null)
        {
            _streamStartupInProgress = inProgress;
            if (!string.IsNullOrWhiteSpace(message))
            {
                _streamStartupMessage = message;
            }

            RefreshStreamStateBlocker();
        }

        /// <summary>
        /// Also clears the cached overlay state, so the next refresh pushes to the view even when
        /// it matches what was shown before.
        /// </summary>
        private void ResetStreamStateBlocker()
        {
            _streamStartupInProgress = false;
            _streamStartupMessage = "Starting stream...";
            _lastStreamStateBlockerVisible = null;
            _lastStreamStateBlockerMessage = null;

            if (view != null)
            {
                view.SetStreamStateOverlay(false, string.Empty);
            }
        }

        /// <summary>
        /// The runtime live flag follows only confirmed YouTube live, not the RTMP connection.
        /// </summary>
        private void UpdateBroadcastRuntimeState()
        {
            BroadcastRuntime.SetLive(_youtubeWentLive);
        }

        private bool CanSaveHighlightNow()
        {
            return highlightBootstrap != null && highlightBootstrap.CanQuickSaveHighlight();
        }
        // Expose stream state so Highlights canvas can show contextual "Go Live" actions.
        public bool IsStreaming => _userRequestedStreaming && _connectedToRtmp;

        // Called by GoLiveHighlightAction when user initiated "Mark highlight" from the Go Live canvas.
        public void NotifyHighlightSaved()
        {
            SetStatusLocked("Highlight saved.", 2f);
            ShowHighlightSavedAlert();
        }

        /// <summary>
        /// Restarts the alert if one is already showing, so a second save shows it for the full
        /// time again.
        /// </summary>
        private void ShowHighlightSavedAlert()
        {
            if (highlightSavedAlertObject == null)
                return;

            if (_highlightSavedAlertRoutine != null)
            {
                StopCoroutine(_highlightSavedAlertRoutine);
            }

            _highlightSavedAlertRoutine = StartCoroutine(HighlightSavedAlertRoutine());
        }

        private IEnumerator HighlightSavedAlertRoutine()
        {
            highlightSavedAlertObject.SetActive(true);

            // Waits in real time, unaffected by timeScale, and for at least 0.5 s.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.5f, highlightSavedAlertSeconds));

            highlightSavedAlertObject.SetActive(false);
            _highlightSavedAlertRoutine = null;
        }

        /// <summary>
        /// Refreshes source and streamer diagnostics and decides whether RTMP counts as connected:
        /// either the streamer's state name looks connected, or the bitrate has stayed at or above
        /// 200 kbps on consecutive polls. Only a change in that decision updates runtime state, the
        /// highlight system and the buttons. Any exception marks the state as poll-error and keeps
        /// a neutral status.
        /// </summary>
        private void PollStreamerStatus()
        {
            // If we recently stopped, don't let polling overwrite our message
            if (Time.unscaledTime < _statusLockUntil) return;

            try
            {
                ResolveSourceProvider(includeInactive: true);

                if (sourceProvider == null)
                {
                    _lastSourceState = "no-provider";
                }
                else if (!string.IsNullOrWhiteSpace(sourceProvider.LastError))
                {
                    _lastSourceState = $"error:{sourceProvider.LastError}";
                }
                else
                {
                    _lastSourceState = $"ready={sourceProvider.IsSourceReady},playing={sourceProvider.IsPlaying}";
                }

                var effective = BuildEffectiveStreamSettings();
                if (ShouldUseDirectRtspYoutubeRelay(effective))
                {
                    var relayRunning = ffmpegRtspToYoutubeRelay != null && ffmpegRtspToYoutubeRelay.IsRunning;
                    _lastStreamerState = relayRunning ? "ffmpeg-relay-running" : "ffmpeg-relay-stopped";
                    _lastStreamerKbps = relayRunning ? "6800" : "0";
                    if (relayRunning != _connectedToRtmp)
                    {
                        _connectedToRtmp = relayRunning;
                        UpdateBroadcastRuntimeState();
                        if (highlightBootstrap != null)
                        {
                            highlightBootstrap.SetLiveBroadcastActive(_userRequestedStreaming || _connectedToRtmp || _youtubeWentLive);
                            highlightBootstrap.SetSourceActive(HasActiveSource());
                        }
                        RefreshButtons();
                        RefreshHighlightButtonState();
                    }

                    if (_youtubeWentLive)
                        view.SetStatus($"LIVE • FFmpeg relay");
                    else if (_connectedToRtmp)
                        view.SetStatus("Sending stream to YouTube...");
                    else
                        view.SetStatus("Starting stream… (ffmpeg relay)");

                    return;
                }

                // The status bitrate is divided by 1000 to give kbps, so 6,800,000 reads as 6800.
                var s = streamer.GetStatus();

                var connState = s.connection_state.ToString();
                _lastStreamerState = string.IsNullOrWhiteSpace(connState) ? "unknown" : connState;
                float? kbpsNum = (float)s.bitrate / 1000f;
                _lastStreamerKbps = kbpsNum.HasValue ? Mathf.RoundToInt(kbpsNum.Value).ToString() : "0";

                // Check 1: Cleanly connected
                bool cleanlyConnected = IsConnectedState(connState);

                // Check 2: Dirty-but-real — debounced.
                //
                // 200 kbps is conservative for YouTube Ultra: well below a healthy ingest rate but
                // high enough that ffmpeg/Streamer is clearly producing encoded video. The debounce
                // remains as defence in depth against one-off measurement blips.
                bool dirtyReal = false;
                // Example at 4 Hz: readings of 350 and then 420 kbps bring the live count to 2 and
                // set dirtyReal; a following 150 kbps reading zeroes the live count, so that poll
                // counts as connected only if the state name looks connected.
                if (kbpsNum.HasValue)
                {
                    float kbpsNow = kbpsNum.Value;

                    if (kbpsNow >= LIVE_MIN_KBPS)
                    {
                        _liveKbpsConfirmCount++;
                        _deadKbpsConfirmCount = 0;
                    }
                    else
                    {
                        _deadKbpsConfirmCount++;
                        _liveKbpsConfirmCount = 0;
                    }

                    bool confirmedLive = (_liveKbpsConfirmCount >= LIVE_CONFIRM_POLLS);
                    bool confirmedDead = (_deadKbpsConfirmCount >= DEAD_CONFIRM_POLLS);

                    if (confirmedLive) dirtyReal = true;
                    if (confirmedDead) dirtyReal = false;
                }

                bool connectedNow = dirtyReal || cleanlyConnected;

                // UPDATE STATE + handle transitions
                if (connectedNow != _connectedToRtmp)
                {
                    _connectedToRtmp = connectedNow;
                    UpdateBroadcastRuntimeState();

                    if (highlightBootstrap != null)
                    {
                        highlightBootstrap.SetLiveBroadcastActive(
                            _userRequestedStreaming || _connectedToRtmp || _youtubeWentLive);

                        highlightBootstrap.SetSourceActive(HasActiveSource());
                    }

                    RefreshButtons();
                    RefreshHighlightButtonState();
                }

                // UI STATUS (ISOLATED)
                if (_youtubeWentLive)
                {
                    if (kbpsNum.HasValue && kbpsNum.Value > 0)
                        view.SetStatus($"LIVE • {Mathf.RoundToInt(kbpsNum.Value)} kbps");
                    else
                        view.SetStatus("LIVE");
                }
                else if (_connectedToRtmp)
                {
                    if (kbpsNum.HasValue && kbpsNum.Value > 0)
                        view.SetStatus($"Sending stream to YouTube... {Mathf.RoundToInt(kbpsNum.Value)} kbps");
                    else
                        view.SetStatus("Sending stream to YouTube...");
                }
                else
                {
                    view.SetStatus(string.IsNullOrWhiteSpace(connState)
                        ? "Starting stream…"
                        : "Starting stream… (" + connState + ")");
                }
            }
            catch
            {
                _lastStreamerState = "poll-error";
                // IMPORTANT: don't overwrite LIVE with warnings
                if (_userRequestedStreaming)
                    view.SetStatus("Starting stream…");
            }
        }

        /// <summary>
        /// This is a loose substring match on the Streamer's connection-state name. Any name
        /// containing "connected", "stream", "live" or "broadcast" counts as connected, except
        /// "disconnected".
        /// </summary>
        private static bool IsConnectedState(string state)
        {
            if (string.IsNullOrWhiteSpace(state)) return false;
            state = state.Trim();
            // Example: Connected and Streaming count, Disconnected does not, and Connecting does
            // not because it lacks the full word connected.
            if (state.IndexOf("disconnected", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            return state.IndexOf("connected", StringComparison.OrdinalIgnoreCase) >= 0
                   || state.IndexOf("stream", StringComparison.OrdinalIgnoreCase) >= 0
                   || state.IndexOf("live", StringComparison.OrdinalIgnoreCase) >= 0
                   || state.IndexOf("broadcast", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ReadAnyStringProperty(object obj, params string[] names)
        {
            if (obj == null) return null;
            var t = obj.GetType();

            foreach (var n in names)
            {
                var p = t.GetProperty(n);
                if (p != null)
                {
                    var v = p.GetValue(obj);
                    if (v != null) return v.ToString();
                }

                var f = t.GetField(n);
                if (f != null)
                {
                    var v = f.GetValue(obj);
                    if (v != null) return v.ToString();
                }
            }

            return null;
        }

        private static float? ReadAnyNumericProperty(object obj, params string[] names)
        {
            if (obj == null) return null;
            var t = obj.GetType();

            foreach (var n in names)
            {
                object val = null;

                var p = t.GetProperty(n);
                if (p != null) val = p.GetValue(obj);

                if (val == null)
                {
                    var f = t.GetField(n);
                    if (f != null) val = f.GetValue(obj);
                }

                if (val == null) continue;

                if (val is int i) return i;
                if (val is float fl) return fl;
                if (val is double d) return (float)d;

                if (float.TryParse(val.ToString(), out var parsed))
                    return parsed;
            }

            return null;
        }

        /// <summary>
        /// Stores the whole working copy as JSON under BroadcastPrefsKey; every later LoadSettings
        /// reads it back.
        /// </summary>
        private void SaveSettings()
        {
            var json = JsonUtility.ToJson(settings);
            PlayerPrefs.SetString(BroadcastPrefsKey, json);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Replaces settings with the stored copy when one parses, keeps the current object
        /// otherwise and creates defaults when both are missing. While not streaming, the cached
        /// watch URL and the view's URL are blanked, so a saved URL is shown only during a session.
        /// Mic preferences are reapplied on every load.
        /// </summary>
        private void LoadSettings()
        {
            var json = PlayerPrefs.GetString(BroadcastPrefsKey, "");
            if (!string.IsNullOrWhiteSpace(json))
            {
                settings = JsonHelper.FromJsonOrNull<BroadcastSettings>(json) ?? settings;
            }

            if (settings == null)
            {
                settings = new BroadcastSettings();
            }


            _youtubeWatchUrl = _userRequestedStreaming ? (settings.youtubeWatchUrl ?? "") : "";
            ApplyMicSettings();

            if (view != null && !_userRequestedStreaming)
            {
                view.SetYouTubeUrl("");
            }
        }

        /// <summary>
        /// Reloads from PlayerPrefs and resyncs buttons, share, highlight and the mic toggle.
        /// </summary>
        public void ReloadSettingsFromPrefs()
        {
            LoadSettings();
            RefreshButtons();
            RefreshShareButtonState();
            RefreshHighlightButtonState();
            SyncMicToggleState();
        }

        /// <summary>
        /// Shows the message and holds off streamer polls for the given seconds, e.g. 2 s after a
        /// highlight save and 5 s after the trial ends.
        /// </summary>
        private void SetStatusLocked(string msg, float seconds = 2f)
        {
            _lockedStatus = msg;
            _statusLockUntil = Time.unscaledTime + seconds;
            view.SetStatus(msg);
        }

        /// <summary>
        /// Copies the best watch URL to the clipboard and opens it; with none available only a
        /// status message is shown.
        /// </summary>
        public void OnClickShare()
        {
            string finalUrl = GetBestAvailableYouTubeWatchUrl();

            if (string.IsNullOrWhiteSpace(finalUrl))
            {
                Debug.LogWarning("[JalriTor] No YouTube watch URL available to share.");
                view.SetStatus("No YouTube link available yet.");
                return;
            }

            _youtubeWatchUrl = finalUrl;

            GUIUtility.systemCopyBuffer = finalUrl;
            Application.OpenURL(finalUrl);
            view.SetStatus("YouTube link copied and opened.");
        }

        /// <summary>
        /// Lookup order: cached URL, saved setting, the API's saved broadcast, otherwise empty.
        /// </summary>
        private string GetBestAvailableYouTubeWatchUrl()
        {
            if (!string.IsNullOrWhiteSpace(_youtubeWatchUrl))
                return _youtubeWatchUrl;

            if (settings != null && !string.IsNullOrWhiteSpace(settings.youtubeWatchUrl))
                return settings.youtubeWatchUrl;

            if (youtubeApi != null)
            {
                var saved = youtubeApi.LoadSavedBroadcastInfo();
                if (!string.IsNullOrWhiteSpace(saved.watchUrl))
                    return saved.watchUrl;
            }

            return string.Empty;
        }
        /// <summary>
        /// Called from Update as async void. The next poll time is set before any await, so calls
        /// in the next 5 s return at once, and polls overlap only if one takes longer than that. It
        /// fetches stream status and lifecycle, may request the move to live, then reads both again
        /// so the UI reflects the result in the same cycle.
        /// </summary>
        private async void PollYouTubeAutoStartStatus()
        {
            if (youtubeApi == null || settings == null)
                return;

            if (Time.unscaledTime < _nextYouTubePollTime)
                return;

            _nextYouTubePollTime = Time.unscaledTime + YOUTUBE_POLL_SECONDS;

            var bid = settings.youtubeBroadcastId;
            var sid = settings.youtubeStreamId;

            // Nothing to poll without both IDs, for example during a plain RTMP session.
            if (string.IsNullOrWhiteSpace(bid) || string.IsNullOrWhiteSpace(sid))
                return;

            try
            {
                var streamStatus = await youtubeApi.GetStreamStatusAsync(sid, System.Threading.CancellationToken.None);
                var life = await youtubeApi.GetBroadcastLifeCycleAsync(bid, System.Threading.CancellationToken.None);

                _lastYoutubeStreamStatus = streamStatus ?? string.Empty;
                _lastYoutubeLife = life ?? string.Empty;

                await TryStartYouTubeBroadcastAsync(bid, life, streamStatus);

                // Re-read after auto-transition attempt so UI state never waits for another cycle.
                streamStatus = await youtubeApi.GetStreamStatusAsync(sid, System.Threading.CancellationToken.None);
                life = await youtubeApi.GetBroadcastLifeCycleAsync(bid, System.Threading.CancellationToken.None);

                // A poll that resumes after Stop leaves the live state as Stop left it.
                if (!_userRequestedStreaming)
                    return;

                _lastYoutubeStreamStatus = streamStatus ?? string.Empty;
                _lastYoutubeLife = life ?? string.Empty;

                Debug.Log("[YouTube] streamStatus=" + streamStatus + " lifeCycleStatus=" + life + " bid=" + bid + " sid=" + sid);

                // YouTube is only considered confirmed live when the broadcast is explicitly live
                // and the stream transport is active. Pending transition is tracked separately
                // so diagnostics and retry logic remain truthful during the brief GO LIVE phase.
                var normalizedLife = NormalizeYouTubeBroadcastLife(life);
                bool confirmedLive = HasConfirmedYouTubeLiveStream(normalizedLife, streamStatus);
                bool pendingStarting = HasPendingYouTubeLiveStream(normalizedLife, streamStatus);

                // A poll that no longer confirms live clears the flag, which locks the overlay
                // controls again while streaming.
                if (confirmedLive)
                {
                    _youtubeWentLive = true;
                    _lastTransitionAttemptSummary = "live";
                    UpdateBroadcastRuntimeState();
                }
                else
                {
                    _youtubeWentLive = false;
                    UpdateBroadcastRuntimeState();
                }

                RefreshOverlayControlsState();
                RefreshButtons();
                // The watch URL appears only while streaming and while YouTube is live or going
                // live; otherwise the view is blanked.
                _youtubeWatchUrl = _userRequestedStreaming ? (settings.youtubeWatchUrl ?? "") : "";

                // Show watch URL only while creator is actively streaming/live,
                // and never when broadcast is ended.
                if (_userRequestedStreaming && (confirmedLive || pendingStarting) && !string.IsNullOrWhiteSpace(_youtubeWatchUrl))
                {
                    view.SetYouTubeUrl(_youtubeWatchUrl);
                }
                else
                {
                    view.SetYouTubeUrl("");
                }

                RefreshShareButtonState();

                if (_youtubeWentLive && !string.IsNullOrWhiteSpace(_youtubeWatchUrl))
                {
                    view.SetStatus($"LIVE on YouTube");
                }
                else if (pendingStarting && !string.IsNullOrWhiteSpace(_youtubeWatchUrl))
                {
                    // Keep a single clear state while YouTube finishes going live.
                    view.SetStatus("YouTube is going live...");
                }
            }
            catch (Exception ex)
            {
                // Errors keep the last known state and show diagnostics; the next try comes after
                // the 5 s gate.
                _lastTransitionAttemptSummary = "poll-error";
                Debug.LogException(ex);
                SetStatusWithDiagnostics("Failed to poll YouTube live status.");
            }
        }

        /// <summary>
        /// PlayerPrefs key for the settings JSON, kept apart from the recovery record's key.
        /// </summary>
        private const string BroadcastPrefsKey = "JalriTor.BroadcastSettings";
    }
}

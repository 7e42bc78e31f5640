/*
 * Plays a camera or media source through one of two back ends and exposes readiness, playing state
 * and a preview texture. SetSource normalizes the URL and starts LoadSourceRoutine, which sends
 * rtsp URLs to a bosqmode VLCPlayerMono on a runtime RawImage overlay and every other URL to the
 * scene's AVPro MediaPlayer; RTSP audio goes through an ffmpeg relay. Readiness comes from AVPro
 * events or from frames polled in Update, and a deadline checked every frame turns a switch that
 * never gets ready into a failure. The _usingAvPro, _isSwitching and _isReady flags are shared by
 * all these paths and decide which outputs UpdatePreviewPresentation shows. Errors go to LastError
 * and OnSourceError, and readiness is forwarded to the HighlightBootstrap.
 */
using UnityEngine;
using UnityEngine.UI;
using RenderHeads.Media.AVProVideo;
using JalriTor.Highlights;

namespace JalriTor.Video
{
    public class AvProSourceProvider : MonoBehaviour, IVideoSourceProvider
    {
        [Header("Legacy Scene References")]
        [SerializeField, HideInInspector] private Object mediaPlayer;
        [SerializeField, HideInInspector] private Object displayUGUI;
        [SerializeField, HideInInspector] private Object resolveToRenderTexture;

        [Header("Optional Output")]
        [SerializeField] private RawImage targetRawImage;
        [SerializeField] private RenderTexture outputRenderTexture;
        [SerializeField] private AudioSource targetAudioSource;

        [Header("Optional")]
        [SerializeField] private HighlightBootstrap highlightBootstrap;
        /// <summary>
        /// Passed unchanged to the relay's Configure each time RTSP audio starts.
        /// </summary>
        [SerializeField] private string ffmpegExecutablePath = "Tools/ffmpeg.exe";

        [Header("Output Size")]
        [SerializeField] private int vlcPreviewWidth = 1280;
        [SerializeField] private int vlcPreviewHeight = 720;
        /// <summary>
        /// Real-time pause before an RTSP source is handed to VLC, taken after the previous
        /// playback has been stopped; zero or less skips the wait.
        /// </summary>
        [SerializeField] private float vlcSourceSwitchDelaySeconds = 0.15f;

        [Header("Behavior")]
        [SerializeField] private bool muteAudio = true;
        [SerializeField] private bool autoPlayOnSetSource = true;
        /// <summary>
        /// Clamped to at least one second by GetReadyTimeoutSeconds.
        /// </summary>
        [SerializeField] private float readyTimeoutSeconds = 12f;
        [SerializeField] private bool verboseLogging = true;

        /// <summary>
        /// Cached, cast copies of the legacy references, filled lazily by CacheLegacyPlayers and
        /// reused afterwards.
        /// </summary>
        private MediaPlayer _avProMediaPlayer;
        private AudioOutput _avProAudioOutput;
        private DisplayUGUI _avProDisplayUGUI;
        private ResolveToRenderTexture _avProResolveToRenderTexture;
        /// <summary>
        /// Found on or added to the relay monitor object the first time RTSP audio starts, then
        /// reused.
        /// </summary>
        private FfmpegRtspAudioRelay _ffmpegRtspAudioRelay;
        private AudioSource _rtspRelayMonitorAudioSource;
        private bosqmode.libvlc.VLCPlayerMono _vlcPlayerMono;
        private RawImage _runtimePreviewRawImage;
        /// <summary>
        /// Set while LoadSourceRoutine runs; the routine clears it when it ends, or StopLoadRoutine
        /// clears it when it cuts the routine short.
        /// </summary>
        private Coroutine _loadRoutine;

        private string _sourceUrl = string.Empty;
        private string _sourceName = string.Empty;
        private string _lastError = string.Empty;

        /// <summary>
        /// Set by SetSource and StartSource, cleared by StopSource and Clear; it makes a later
        /// SetSource start playback even when both start options are off.
        /// </summary>
        private bool _requestedStart;
        private bool _isReady;
        private bool _isSwitching;
        /// <summary>
        /// True while AVPro rather than VLC is the active back end; it picks which preview outputs
        /// are shown and which back end CheckReadyTimeout stops.
        /// </summary>
        private bool _usingAvPro;
        private bool _previewSuppressed;
        /// <summary>
        /// Last value sent through OnPlayingStateChanged, so Update only raises the event when the
        /// polled state differs.
        /// </summary>
        private bool _lastPlayingState;
        /// <summary>
        /// Unscaled-time deadline for the current switch; zero means no deadline is armed.
        /// </summary>
        private float _readyDeadline;

        public bool IsSourceReady => _isReady;
        public bool IsPlaying => GetIsPlaying();
        public bool IsSwitching => _isSwitching;
        public string SourceName => _sourceName;
        public string SourceUrl => _sourceUrl;
        public string LastError => _lastError;
        public Texture PreviewTexture => GetPreviewTexture();

        public event System.Action OnSourceReady;
        public event System.Action<string> OnSourceError;
        public event System.Action<bool> OnPlayingStateChanged;

        /// <summary>
        /// Returning on an unchanged value skips a needless presentation pass.
        /// </summary>
        public void SetPreviewSuppressed(bool suppressed)
        {
            if (_previewSuppressed == suppressed)
            {
                return;
            }

            _previewSuppressed = suppressed;
            UpdatePreviewPresentation();
        }

        /// <summary>
        /// References and the overlay are resolved before the playing state is captured, so the
        /// first Update does not raise a change event for the starting state.
        /// </summary>
        private void Awake()
        {
            CacheLegacyPlayers();
            EnsureRuntimePreviewTarget();
            if (highlightBootstrap == null)
            {
                highlightBootstrap = FindFirstObjectByType<HighlightBootstrap>();
            }

            _lastPlayingState = IsPlaying;
            UpdatePreviewPresentation();
        }

        private void OnDisable()
        {
            // Clear stops the load coroutine, so it cannot keep waiting on a source that has just
            // been torn down.
            Clear();
        }

        /// <summary>
        /// Stops both back ends and the relay before the object goes away.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
        }

        /// <summary>
        /// Frame polling runs before the timeout check, so a source whose first frame arrives on
        /// the deadline frame is marked ready instead of failing.
        /// </summary>
        private void Update()
        {
            UpdateAvProFrame();
            UpdateBosqmodeFrame();
            CheckReadyTimeout();

            // Playing state is polled from both back ends because neither raises a change event
            // through this class directly.
            bool playing = IsPlaying;
            if (playing != _lastPlayingState)
            {
                _lastPlayingState = playing;
                OnPlayingStateChanged?.Invoke(playing);
            }
        }

        /// <summary>
        /// Stores the URL, resets readiness and either starts a load or just stops playback; empty
        /// input fails at once and keeps the previous source.
        /// </summary>
        public void SetSource(string url, bool restartIfRunning = true)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                Fail("Source URL/path is empty.");
                return;
            }

            // For an ONVIF control URL that cannot be remapped, NormalizeSourceUrl has already
            // called Fail and returns empty, so this return keeps the old URL untouched.
            url = NormalizeSourceUrl(url.Trim());
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            _sourceUrl = url;
            _sourceName = ExtractSourceName(url);
            _lastError = string.Empty;
            _isReady = false;
            // With the defaults (autoPlayOnSetSource true, restartIfRunning true) this is always
            // true; for example SetSource(url, false) with auto play off after StopSource gives
            // false, so the URL is only remembered.
            bool shouldStart = autoPlayOnSetSource || restartIfRunning || _requestedStart || IsPlaying;
            _requestedStart = shouldStart;

            // Any earlier load is stopped first so two routines never race over the shared switch
            // flags.
            StopLoadRoutine();

            if (!shouldStart)
            {
                StopAvProPlayback();
                StopBosqmodePlayback();
                UpdatePreviewPresentation();
                return;
            }

            _loadRoutine = StartCoroutine(LoadSourceRoutine(url, shouldStart));
        }

        /// <summary>
        /// With no stored URL only the flag is set, and the next SetSource then starts playback.
        /// </summary>
        public void StartSource()
        {
            _requestedStart = true;
            if (!string.IsNullOrWhiteSpace(_sourceUrl))
            {
                SetSource(_sourceUrl, true);
            }
        }

        /// <summary>
        /// Keeps the stored URL so StartSource can resume it; unlike Clear it raises
        /// OnPlayingStateChanged(false) directly.
        /// </summary>
        public void StopSource()
        {
            StopLoadRoutine();

            _requestedStart = false;
            _isReady = false;
            _isSwitching = false;
            _readyDeadline = 0f;

            StopAvProPlayback();
            StopBosqmodePlayback();
            UpdatePreviewPresentation();
            NotifyHighlightsSourceActive(false);
            OnPlayingStateChanged?.Invoke(false);
        }

        private void StopLoadRoutine()
        {
            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
                _loadRoutine = null;
            }
        }

        /// <summary>
        /// Resets every flag and forgets the URL and back-end choice; it does not raise
        /// OnPlayingStateChanged.
        /// </summary>
        public void Clear()
        {
            StopLoadRoutine();

            _requestedStart = false;
            _isReady = false;
            _isSwitching = false;
            _readyDeadline = 0f;
            _usingAvPro = false;
            _sourceUrl = string.Empty;
            _sourceName = string.Empty;
            _lastError = string.Empty;

            StopAvProPlayback();
            StopBosqmodePlayback();
            UpdatePreviewPresentation();
            NotifyHighlightsSourceActive(false);
        }

        /// <summary>
        /// Arms the deadline, tears down both back ends, waits one frame so the teardown settles,
        /// then opens the new source and waits while _isSwitching holds. MarkReady, the failure
        /// paths, the AVPro error event and CheckReadyTimeout each clear that flag and so end the
        /// routine.
        /// </summary>
        private System.Collections.IEnumerator LoadSourceRoutine(string url, bool autoPlay)
        {
            _isSwitching = true;
            _isReady = false;
            _lastError = string.Empty;
            // Example: readyTimeoutSeconds 12 at unscaled time 100 gives a deadline of 112;
            // unscaled time keeps the timeout running while timeScale is zero.
            _readyDeadline = Time.unscaledTime + GetReadyTimeoutSeconds(url);
            NotifyHighlightsSourceActive(false);
            OnPlayingStateChanged?.Invoke(false);

            StopAvProPlayback();
            StopBosqmodePlayback();
            UpdatePreviewPresentation();
            yield return null;

            if (!autoPlay && !_requestedStart)
            {
                _isSwitching = false;
                _loadRoutine = null;
                yield break;
            }

            if (IsWebcamSourceUrl(url))
            {
                _isSwitching = false;
                Fail("Local webcams are no longer supported. Use an IP camera RTSP/HTTP stream URL.");
                _loadRoutine = null;
                yield break;
            }

            // Only an absolute URI with the rtsp scheme goes to VLC; every other URL, file paths
            // included, goes to AVPro.
            if (IsRtspSourceUrl(url))
            {
                if (vlcSourceSwitchDelaySeconds > 0f)
                {
                    yield return new WaitForSecondsRealtime(vlcSourceSwitchDelaySeconds);
                }

                StartBosqmodeSource(url);
                // Keeping the routine alive until the switch ends leaves _loadRoutine set, so a
                // new SetSource can stop it.
                while (_isSwitching)
                {
                    yield return null;
                }

                _loadRoutine = null;
                yield break;
            }

            StartAvProSource(url, autoPlay);

            while (_isSwitching)
            {
                yield return null;
            }

            _loadRoutine = null;
        }

        /// <summary>
        /// Each cast only runs while its cached field is null; the AudioOutput is looked up on the
        /// MediaPlayer's own GameObject once a player is known.
        /// </summary>
        private void CacheLegacyPlayers()
        {
            if (_avProMediaPlayer == null)
            {
                _avProMediaPlayer = mediaPlayer as MediaPlayer;
            }

            if (_avProDisplayUGUI == null)
            {
                _avProDisplayUGUI = displayUGUI as DisplayUGUI;
            }

            if (_avProResolveToRenderTexture == null)
            {
                _avProResolveToRenderTexture = resolveToRenderTexture as ResolveToRenderTexture;
            }

            if (_avProAudioOutput == null && _avProMediaPlayer != null)
            {
                _avProAudioOutput = _avProMediaPlayer.GetComponent<AudioOutput>();
            }
        }

        /// <summary>
        /// Works only when this component sits on a UI object with a RectTransform; without one no
        /// overlay exists and VLC falls back to targetRawImage. The overlay is created once, then
        /// on every call re-parented if needed and stretched over the host.
        /// </summary>
        private void EnsureRuntimePreviewTarget()
        {
            RectTransform hostRect = GetComponent<RectTransform>();
            if (hostRect == null)
            {
                return;
            }

            if (_runtimePreviewRawImage == null)
            {
                // The new object starts at the scene root and is moved under the host just below.
                GameObject previewGo = new GameObject(
                    "RuntimePreviewOverlay",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(RawImage));

                _runtimePreviewRawImage = previewGo.GetComponent<RawImage>();
            }

            RectTransform previewRect = _runtimePreviewRawImage.rectTransform;
            if (previewRect.parent != hostRect)
            {
                previewRect.SetParent(hostRect, false);
            }

            previewRect.anchorMin = Vector2.zero;
            previewRect.anchorMax = Vector2.one;
            previewRect.anchoredPosition = Vector2.zero;
            previewRect.sizeDelta = Vector2.zero;
            previewRect.pivot = new Vector2(0.5f, 0.5f);
            previewRect.localRotation = Quaternion.identity;
            previewRect.localScale = Vector3.one;
            // Moving the overlay to the last sibling draws it above the host's other children.
            previewRect.SetAsLastSibling();

            // The overlay ignores raycasts so it does not block clicks on UI beneath it.
            _runtimePreviewRawImage.raycastTarget = false;
            _runtimePreviewRawImage.color = Color.white;
            if (!_runtimePreviewRawImage.enabled)
            {
                _runtimePreviewRawImage.enabled = false;
            }
        }

        /// <summary>
        /// Audio routing and the display links are set before OpenMedia so the media opens with its
        /// final muting and video API; a missing player ends the switch and fails right away.
        /// </summary>
        private void StartAvProSource(string url, bool autoPlay)
        {
            CacheLegacyPlayers();
            if (_avProMediaPlayer == null)
            {
                _isSwitching = false;
                Fail("AVPro media player reference is missing.");
                return;
            }

            _usingAvPro = true;
            EnsureAvProAudioTarget();
            ConfigureAvProAudioRouting(url);

            if (targetAudioSource != null)
            {
                _avProMediaPlayer.SetAudioSource(targetAudioSource);
            }

            if (_avProAudioOutput != null)
            {
                _avProAudioOutput.Player = _avProMediaPlayer;
                if (targetAudioSource != null)
                {
                    _avProAudioOutput.SetAudioSource(targetAudioSource);
                }
            }

            // The ffmpeg relay provides RTSP audio, since ConfigureAvProAudioRouting mutes AVPro
            // for RTSP URLs.
            if (IsRtspSourceUrl(url))
            {
                StartRtspAudioRelay(url);
            }
            else
            {
                StopRtspAudioRelay();
            }

            if (_avProDisplayUGUI != null && _avProDisplayUGUI.CurrentMediaPlayer != _avProMediaPlayer)
            {
                _avProDisplayUGUI.CurrentMediaPlayer = _avProMediaPlayer;
            }

            if (_avProResolveToRenderTexture != null && _avProResolveToRenderTexture.MediaPlayer != _avProMediaPlayer)
            {
                _avProResolveToRenderTexture.MediaPlayer = _avProMediaPlayer;
            }

            // The render-texture output is enabled before opening and disabled again if the open
            // fails.
            SetAvProSceneOutputEnabled(true);

            // Removing before adding keeps one subscription when a source is started repeatedly.
            _avProMediaPlayer.Events.RemoveListener(OnAvProMediaPlayerEvent);
            _avProMediaPlayer.Events.AddListener(OnAvProMediaPlayerEvent);

            Log($"Opening AVPro source: {url}");
            // A false result undoes the back-end choice and output and ends the switch immediately
            // instead of waiting for the timeout.
            bool opened = _avProMediaPlayer.OpenMedia(MediaPathType.AbsolutePathOrURL, url, autoPlay);
            if (!opened)
            {
                _usingAvPro = false;
                _isSwitching = false;
                SetAvProSceneOutputEnabled(false);
                Fail("AVPro could not open the selected source.");
                return;
            }

            UpdatePreviewPresentation();
        }

        /// <summary>
        /// Runs only when no target AudioSource is set; it takes one from the player's GameObject
        /// or adds one, then resets play-on-awake, mute and volume.
        /// </summary>
        private void EnsureAvProAudioTarget()
        {
            if (_avProMediaPlayer == null || targetAudioSource != null)
            {
                return;
            }

            targetAudioSource = _avProMediaPlayer.GetComponent<AudioSource>();
            if (targetAudioSource == null)
            {
                targetAudioSource = _avProMediaPlayer.gameObject.GetComponent<AudioSource>();
            }

            if (targetAudioSource == null)
            {
                targetAudioSource = _avProMediaPlayer.gameObject.AddComponent<AudioSource>();
            }

            if (targetAudioSource != null)
            {
                targetAudioSource.playOnAwake = false;
                targetAudioSource.mute = false;
                targetAudioSource.volume = 1f;
            }
        }

        /// <summary>
        /// RTSP URLs get the DirectShow video API on Windows, a muted player, a disabled
        /// AudioOutput and an unmuted target AudioSource; other URLs follow muteAudio. Example:
        /// muteAudio true with an http URL gives AudioMuted true, target mute true and AudioOutput
        /// enabled.
        /// </summary>
        private void ConfigureAvProAudioRouting(string url)
        {
            if (_avProMediaPlayer == null)
            {
                return;
            }

            bool useFfmpegRtspAudioRelay = IsRtspSourceUrl(url);
            if (useFfmpegRtspAudioRelay)
            {
                _avProMediaPlayer.PlatformOptionsWindows.videoApi = Windows.VideoApi.DirectShow;
                _avProMediaPlayer.AudioMuted = true;
            }
            else
            {
                _avProMediaPlayer.AudioMuted = muteAudio;
            }

            if (targetAudioSource != null)
            {
                targetAudioSource.playOnAwake = false;
                targetAudioSource.mute = !useFfmpegRtspAudioRelay && muteAudio;
                targetAudioSource.volume = 1f;
            }

            if (_avProAudioOutput != null)
            {
                _avProAudioOutput.enabled = !useFfmpegRtspAudioRelay;
            }
        }

        /// <summary>
        /// Called every frame; does nothing until AVPro is active and produces a texture.
        /// </summary>
        private void UpdateAvProFrame()
        {
            if (!_usingAvPro || _avProMediaPlayer == null)
            {
                return;
            }

            Texture texture = _avProMediaPlayer.TextureProducer != null ? _avProMediaPlayer.TextureProducer.GetTexture() : null;
            if (texture == null)
            {
                return;
            }

            // The manual copy runs only when no ResolveToRenderTexture is cached.
            if (outputRenderTexture != null && _avProResolveToRenderTexture == null)
            {
                Graphics.Blit(texture, outputRenderTexture);
            }

            // Backs up the event path: once a texture exists and the media is open or a Control is
            // available, the source counts as ready.
            if (!_isReady && (_avProMediaPlayer.MediaOpened || _avProMediaPlayer.Control != null))
            {
                MarkReady();
            }

            if (targetRawImage != null)
            {
                targetRawImage.texture = outputRenderTexture != null ? outputRenderTexture : texture;
            }

            UpdatePreviewPresentation();
        }

        /// <summary>
        /// VLC readiness is polled: the first visible frame during a switch marks the source ready.
        /// </summary>
        private void UpdateBosqmodeFrame()
        {
            if (_vlcPlayerMono == null)
            {
                return;
            }

            if (_isSwitching && _vlcPlayerMono.HasVisibleFrame)
            {
                MarkReady();
            }

            if (!_previewSuppressed && _vlcPlayerMono.PreviewTexture != null)
            {
                UpdatePreviewPresentation();
            }
        }

        /// <summary>
        /// AVPro is stopped and its output disabled before VLC is configured, so only one back end
        /// renders; a missing preview target ends the switch with a failure.
        /// </summary>
        private void StartBosqmodeSource(string url)
        {
            RawImage previewTarget = GetOrCreatePreviewTarget();
            if (previewTarget == null)
            {
                _isSwitching = false;
                Fail("Preview RawImage is missing for VLC source playback.");
                return;
            }

            string playbackUrl;
            string[] mediaOptions = BuildBosqmodeMediaOptions(url, out playbackUrl);
            EnsureBosqmodePlayer(previewTarget);
            // The mute argument to Configure is muteAudio itself, since it is passed as
            // !audioEnabled.
            bool audioEnabled = !muteAudio;

            // Both branches give the same clamped size, for example 1280 by 720 with the defaults.
            int width = IsRtspSourceUrl(url)
                ? ResolveBosqmodeRtspWidth()
                : Mathf.Max(16, vlcPreviewWidth);
            int height = IsRtspSourceUrl(url)
                ? ResolveBosqmodeRtspHeight()
                : Mathf.Max(16, vlcPreviewHeight);

            StopAvProPlayback();
            SetAvProSceneOutputEnabled(false);
            _usingAvPro = false;
            _vlcPlayerMono.Configure(
                previewTarget,
                playbackUrl,
                width,
                height,
                !audioEnabled,
                true,
                mediaOptions);
            _vlcPlayerMono.RestartPlayback(false);

            if (IsRtspSourceUrl(url))
            {
                StartRtspAudioRelay(url);
            }
            else
            {
                StopRtspAudioRelay();
            }

            UpdatePreviewPresentation();
        }

        /// <summary>
        /// The player lives on the preview target's GameObject; an existing one is reused,
        /// otherwise one is added, and the reference stays cached.
        /// </summary>
        private void EnsureBosqmodePlayer(RawImage previewTarget)
        {
            if (_vlcPlayerMono == null)
            {
                _vlcPlayerMono = previewTarget.GetComponent<bosqmode.libvlc.VLCPlayerMono>();
            }

            if (_vlcPlayerMono == null)
            {
                _vlcPlayerMono = previewTarget.gameObject.AddComponent<bosqmode.libvlc.VLCPlayerMono>();
            }
        }

        /// <summary>
        /// playbackUrl is always the input URL and both branches return an empty array.
        /// </summary>
        private string[] BuildBosqmodeMediaOptions(string url, out string playbackUrl)
        {
            bool isRtspSource = IsRtspSourceUrl(url);
            playbackUrl = url;
            return isRtspSource ? System.Array.Empty<string>() : System.Array.Empty<string>();
        }

        private int ResolveBosqmodeRtspWidth()
        {
            return Mathf.Max(16, vlcPreviewWidth);
        }

        private int ResolveBosqmodeRtspHeight()
        {
            return Mathf.Max(16, vlcPreviewHeight);
        }

        /// <summary>
        /// The relay stops first; the listener is removed before Stop and CloseMedia so the Closing
        /// event from this teardown is not handled. Exceptions from the player are swallowed so the
        /// flags below are still reset.
        /// </summary>
        private void StopAvProPlayback()
        {
            StopRtspAudioRelay();
            if (_avProMediaPlayer == null)
            {
                // With no player the render-texture output is still disabled.
                SetAvProSceneOutputEnabled(false);
                return;
            }

            _avProMediaPlayer.Events.RemoveListener(OnAvProMediaPlayerEvent);
            try
            {
                _avProMediaPlayer.Stop();
                _avProMediaPlayer.CloseMedia();
            }
            catch
            {
            }

            _usingAvPro = false;
            SetAvProSceneOutputEnabled(false);
        }

        /// <summary>
        /// Exceptions from the VLC player are swallowed so teardown can continue.
        /// </summary>
        private void StopBosqmodePlayback()
        {
            if (_vlcPlayerMono == null)
            {
                return;
            }

            try
            {
                _vlcPlayerMono.StopPlayback();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Configure runs on every start, so changes to the ffmpeg path or logging take effect on
        /// the next RTSP source.
        /// </summary>
        private void StartRtspAudioRelay(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            AudioSource relayMonitorAudioSource = ResolveRtspRelayAudioSource();
            if (relayMonitorAudioSource == null)
            {
                return;
            }

            if (_ffmpegRtspAudioRelay == null)
            {
                _ffmpegRtspAudioRelay = relayMonitorAudioSource.GetComponent<FfmpegRtspAudioRelay>();
            }

            if (_ffmpegRtspAudioRelay == null)
            {
                _ffmpegRtspAudioRelay = relayMonitorAudioSource.gameObject.AddComponent<FfmpegRtspAudioRelay>();
            }

            _ffmpegRtspAudioRelay.Configure(relayMonitorAudioSource, ffmpegExecutablePath, verboseLogging);
            _ffmpegRtspAudioRelay.StartRelay(url);
        }

        private void StopRtspAudioRelay()
        {
            if (_ffmpegRtspAudioRelay != null)
            {
                _ffmpegRtspAudioRelay.StopRelay();
            }
        }
        
        /// <summary>
        /// Creates the child "RTSP Audio Relay Monitor" once and sets it to looped, unmuted 2D
        /// playback on each call. The targetAudioSource fallback is reached only when the monitor
        /// source is null after that step.
        /// </summary>
        private AudioSource ResolveRtspRelayAudioSource()
        {
            if (_rtspRelayMonitorAudioSource == null)
            {
                GameObject relayMonitorGo = new GameObject("RTSP Audio Relay Monitor", typeof(AudioSource));
                relayMonitorGo.transform.SetParent(transform, false);
                _rtspRelayMonitorAudioSource = relayMonitorGo.GetComponent<AudioSource>();
            }

            if (_rtspRelayMonitorAudioSource != null)
            {
                _rtspRelayMonitorAudioSource.playOnAwake = false;
                _rtspRelayMonitorAudioSource.loop = true;
                _rtspRelayMonitorAudioSource.spatialBlend = 0f;
                _rtspRelayMonitorAudioSource.mute = false;
                _rtspRelayMonitorAudioSource.volume = 1f;
                return _rtspRelayMonitorAudioSource;
            }

            EnsureAvProAudioTarget();
            if (targetAudioSource != null)
            {
                targetAudioSource.playOnAwake = false;
                targetAudioSource.loop = true;
                targetAudioSource.spatialBlend = 0f;
                targetAudioSource.mute = false;
                targetAudioSource.volume = 1f;
            }

            return targetAudioSource;
        }

        /// <summary>
        /// Acts once per switch: after the deadline it ends the switch and clears the deadline, and
        /// if the source never got ready it stops the active back end and fails. Example: deadline
        /// 112 and no frame by unscaled time 112.01 gives the "did not become ready" error.
        /// </summary>
        private void CheckReadyTimeout()
        {
            if (!_isSwitching || _readyDeadline <= 0f || Time.unscaledTime <= _readyDeadline)
            {
                return;
            }

            _isSwitching = false;
            _readyDeadline = 0f;

            if (_isReady)
            {
                return;
            }

            // A non-AVPro switch with a VLC player counts as the VLC case and gets the
            // RTSP-specific message.
            if (!_usingAvPro && _vlcPlayerMono != null)
            {
                StopBosqmodePlayback();
                StopRtspAudioRelay();
                UpdatePreviewPresentation();
                Fail("RTSP source did not become ready in time.");
                return;
            }

            StopAvProPlayback();
            UpdatePreviewPresentation();
            Fail("Source did not become ready in time.");
        }

        /// <summary>
        /// Example: 0 or 0.5 becomes 1 second, 12 stays 12.
        /// </summary>
        private float GetReadyTimeoutSeconds(string url)
        {
            return Mathf.Max(1f, readyTimeoutSeconds);
        }

        private void PresentTexture(Texture texture)
        {
            if (texture == null)
            {
                UpdatePreviewPresentation();
                return;
            }

            if (!_usingAvPro)
            {
                SetAvProSceneOutputEnabled(false);
            }

            Texture presentedTexture = texture;
            if (outputRenderTexture != null)
            {
                Graphics.Blit(texture, outputRenderTexture);
                if (_usingAvPro)
                {
                    presentedTexture = outputRenderTexture;
                }
            }

            if (targetRawImage != null)
            {
                targetRawImage.texture = presentedTexture;
            }

            if (_runtimePreviewRawImage != null)
            {
                _runtimePreviewRawImage.texture = presentedTexture;
            }

            UpdatePreviewPresentation();
        }

        /// <summary>
        /// Priority is the VLC preview, then, for AVPro, the output RenderTexture or the produced
        /// texture, then whatever targetRawImage shows.
        /// </summary>
        private Texture GetPreviewTexture()
        {
            if (_vlcPlayerMono != null && _vlcPlayerMono.PreviewTexture != null)
            {
                return _vlcPlayerMono.PreviewTexture;
            }

            if (_usingAvPro)
            {
                if (outputRenderTexture != null)
                {
                    return outputRenderTexture;
                }

                if (_avProMediaPlayer != null && _avProMediaPlayer.TextureProducer != null)
                {
                    return _avProMediaPlayer.TextureProducer.GetTexture();
                }
            }

            return targetRawImage != null ? targetRawImage.texture : null;
        }

        /// <summary>
        /// The overlay is preferred; targetRawImage is used only when no overlay could be made.
        /// </summary>
        private RawImage GetOrCreatePreviewTarget()
        {
            EnsureRuntimePreviewTarget();
            return _runtimePreviewRawImage != null ? _runtimePreviewRawImage : targetRawImage;
        }

        /// <summary>
        /// AVPro mode shows the DisplayUGUI and targetRawImage, VLC mode shows the overlay, and a
        /// hidden image has its texture cleared. Example: VLC active with a texture and not
        /// suppressed enables the overlay and disables the DisplayUGUI and targetRawImage.
        /// </summary>
        private void UpdatePreviewPresentation()
        {
            EnsureRuntimePreviewTarget();
            bool showPreview = !_previewSuppressed && PreviewTexture != null;
            bool showVlcPreview = showPreview && !_usingAvPro;

            if (_avProDisplayUGUI != null)
            {
                // The DisplayUGUI depends only on suppression and back end, not on whether a
                // texture exists yet.
                _avProDisplayUGUI.enabled = !_previewSuppressed && _usingAvPro;
            }

            if (targetRawImage != null)
            {
                bool showStaticTarget = !_previewSuppressed && showPreview && _usingAvPro;
                targetRawImage.enabled = showStaticTarget;
                if (!showStaticTarget)
                {
                    targetRawImage.texture = null;
                }
            }

            if (_runtimePreviewRawImage != null)
            {
                _runtimePreviewRawImage.enabled = !_previewSuppressed && showVlcPreview;
                if (!showVlcPreview)
                {
                    _runtimePreviewRawImage.texture = null;
                }
            }
        }

        /// <summary>
        /// Refreshes the cached references first; only the ResolveToRenderTexture component is
        /// toggled.
        /// </summary>
        private void SetAvProSceneOutputEnabled(bool enabled)
        {
            CacheLegacyPlayers();
            if (_avProResolveToRenderTexture != null)
            {
                _avProResolveToRenderTexture.enabled = enabled;
            }
        }

        /// <summary>
        /// A VLC player reporting playback counts regardless of back end; AVPro counts only while
        /// it is the active back end.
        /// </summary>
        private bool GetIsPlaying()
        {
            if (_vlcPlayerMono != null && _vlcPlayerMono.IsPlaying)
            {
                return true;
            }

            return _avProMediaPlayer != null && _usingAvPro && _avProMediaPlayer.Control != null && _avProMediaPlayer.Control.IsPlaying();
        }

        /// <summary>
        /// Repeat calls return early, so the several AVPro events and per-frame polls raise
        /// OnSourceReady once per switch. Clearing the switch and deadline ends LoadSourceRoutine's
        /// wait and disarms CheckReadyTimeout.
        /// </summary>
        private void MarkReady()
        {
            if (_isReady)
            {
                return;
            }

            _isReady = true;
            _isSwitching = false;
            _readyDeadline = 0f;
            _lastError = string.Empty;
            NotifyHighlightsSourceActive(true);
            UpdatePreviewPresentation();

            OnSourceReady?.Invoke();
        }

        /// <summary>
        /// Events from any other player are ignored.
        /// </summary>
        private void OnAvProMediaPlayerEvent(MediaPlayer player, MediaPlayerEvent.EventType eventType, ErrorCode errorCode)
        {
            if (player != _avProMediaPlayer)
            {
                return;
            }

            switch (eventType)
            {
                case MediaPlayerEvent.EventType.FirstFrameReady:
                case MediaPlayerEvent.EventType.Started:
                case MediaPlayerEvent.EventType.ReadyToPlay:
                case MediaPlayerEvent.EventType.Unstalled:
                case MediaPlayerEvent.EventType.MetaDataReady:
                    MarkReady();
                    break;
                case MediaPlayerEvent.EventType.Stalled:
                    Log("AVPro source stalled.");
                    break;
                // Clearing the flags ends the load routine's wait and switches the preview off
                // before the error is reported.
                case MediaPlayerEvent.EventType.Error:
                    _isSwitching = false;
                    _isReady = false;
                    _usingAvPro = false;
                    UpdatePreviewPresentation();
                    Fail("AVPro error: " + errorCode.ToString());
                    break;
                // During a switch the load routine has already told the highlights the source is
                // inactive.
                case MediaPlayerEvent.EventType.Closing:
                    if (!_isSwitching)
                    {
                        NotifyHighlightsSourceActive(false);
                    }
                    break;
            }
        }

        /// <summary>
        /// A null message becomes "Unknown source error."; a hint for the current URL is appended.
        /// Fail does not clear _isSwitching, so callers that must end a switch clear it themselves.
        /// </summary>
        private void Fail(string message)
        {
            _lastError = Networking.CameraSourceDiagnostics.AppendHint(message ?? "Unknown source error.", _sourceUrl);
            _isReady = false;
            Log("FAIL: " + _lastError);
            OnSourceError?.Invoke(_lastError);
        }

        /// <summary>
        /// Exceptions from the highlight side are swallowed so a playback state change always
        /// completes.
        /// </summary>
        private void NotifyHighlightsSourceActive(bool active)
        {
            if (highlightBootstrap == null)
            {
                return;
            }

            try
            {
                highlightBootstrap.SetSourceActive(active);
            }
            catch
            {
            }
        }

        private void Log(string message)
        {
            if (!verboseLogging)
            {
                return;
            }

            Debug.Log($"[AvProSourceProvider] {message}");
        }

        /// <summary>
        /// ONVIF control endpoints are remapped to a stream URL through the discovery service; if
        /// that fails the source fails and an empty string is returned.
        /// </summary>
        private string NormalizeSourceUrl(string url)
        {
            if (LooksLikeOnvifControlEndpoint(url))
            {
                if (Networking.IpCameraDiscoveryService.TryGetPlayableStreamUrl(url, out string playableUrl) &&
                    !string.IsNullOrWhiteSpace(playableUrl))
                {
                    Log($"Remapped ONVIF control URL to playable stream: {playableUrl}");
                    return playableUrl.Trim();
                }

                Fail("Source URL points to an ONVIF control endpoint, not a playable stream.");
                return string.Empty;
            }

            return url;
        }

        private static bool LooksLikeOnvifControlEndpoint(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return value.IndexOf("/onvif/", System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                   value.IndexOf("device_service", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsWebcamSourceUrl(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.StartsWith("webcam://", System.StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsRtspSourceUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return System.Uri.TryCreate(value, System.UriKind.Absolute, out System.Uri uri) &&
                   string.Equals(uri.Scheme, "rtsp", System.StringComparison.OrdinalIgnoreCase);
        }

        private static string ExtractSourceName(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            if (System.Uri.TryCreate(url, System.UriKind.Absolute, out System.Uri uri) && !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host;
            }

            return url;
        }
    }
}

/*
 * Plays a highlight clip from a local file or an http(s) URL through an AVPro MediaPlayer and
 * drives a uGUI timeline slider, time labels and play/pause/stop buttons. LoadAndPlay validates
 * the path and hands it to LoadWithAvPro, which lazily sets up the player, an audio output and a
 * stretched DisplayUGUI under a display root before opening the media. Player events flip the
 * prepared, using and keep-visible flags, and Update refreshes the slider and labels only while
 * the player counts as prepared. StopPlayback closes the media and resets every control; it also
 * runs when the component is disabled.
 */
using System;
using System.IO;
using RenderHeads.Media.AVProVideo;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.Highlights
{
    public class HighlightVideoPlayerController : MonoBehaviour
    {
        [Header("AVPro")]
        [SerializeField] private MediaPlayer mediaPlayer;
        [SerializeField] private GameObject avProDisplayTarget;
        [SerializeField] private RectTransform avProDisplayRoot;
        [SerializeField] private bool muteAudio = false;
        [SerializeField] private AudioSource audioSource;

        [SerializeField] private bool autoPlay = true;

        [SerializeField] private Slider timelineSlider;
        [SerializeField] private TMP_Text currentTimeText;
        [SerializeField] private TMP_Text durationText;

        [SerializeField] private Button playPauseButton;
        [SerializeField] private Button stopButton;
        [SerializeField] private TMP_Text playPauseButtonText;

        /// <summary>
        /// While true, UpdateAvProUi leaves the slider alone so the thumb follows the user, and the
        /// seek is applied once in EndSliderDrag.
        /// </summary>
        private bool _isDraggingSlider;
        private AudioOutput _avProAudioOutput;
        private DisplayUGUI _avProDisplay;
        private GameObject _avProDisplayObject;
        /// <summary>
        /// Set by the Started or FirstFrameReady events and cleared on finish, close, error or
        /// stop; it is the only gate for per-frame UI updates.
        /// </summary>
        private bool _avProPrepared;
        private bool _usingAvPro;
        /// <summary>
        /// True from the moment a load begins until stop or error, so a Closing event raised for
        /// the previous clip during OpenMedia neither hides the display nor ends AVPro mode.
        /// </summary>
        private bool _shouldKeepDisplayVisible;
        private bool _avProInitialized;

        /// <summary>
        /// Listeners are added only here, so they are attached once per component instance; the
        /// label starts as "Play" because nothing is open yet.
        /// </summary>
        private void Start()
        {
            TryInitializeAvPro();

            if (timelineSlider != null)
                timelineSlider.onValueChanged.AddListener(OnSliderValueChanged);

            if (playPauseButton != null)
                playPauseButton.onClick.AddListener(TogglePlayPause);

            if (stopButton != null)
                stopButton.onClick.AddListener(StopPlayback);

            UpdatePlayPauseLabel();
        }

        private void Update()
        {
            UpdateAvProUi();
        }

        public void LoadAndPlay(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                Debug.LogWarning("[HighlightVideoPlayerController] Video path/url is empty.");
                return;
            }

            var isUrl = filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            if (!isUrl && !File.Exists(filePath))
            {
                Debug.LogWarning($"[HighlightVideoPlayerController] Video file not found: {filePath}");
                return;
            }

            LoadWithAvPro(filePath);
        }

        public void StopAndHide()
        {
            StopPlayback();
        }

        public void BeginSliderDrag()
        {
            _isDraggingSlider = true;
        }

        /// <summary>
        /// Between BeginSliderDrag and this call no seeking happens. The seek target is the slider
        /// fraction times the duration: slider 0.25 with a duration of 40 gives Seek(10). Durations
        /// of 0.01 or less are ignored, so an unknown or zero length never seeks.
        /// </summary>
        public void EndSliderDrag()
        {
            _isDraggingSlider = false;
            if (_usingAvPro)
            {
                if (mediaPlayer?.Control == null || mediaPlayer.Info == null || timelineSlider == null)
                    return;

                var durationMs = mediaPlayer.Info.GetDuration();
                if (durationMs <= 0.01)
                    return;

                var durationSec = durationMs;
                mediaPlayer.Control.Seek(timelineSlider.value * durationSec);
                return;
            }

        }

        private void TogglePlayPause()
        {
            if (mediaPlayer?.Control == null)
                return;

            if (mediaPlayer.Control.IsPlaying())
                mediaPlayer.Pause();
            else
                mediaPlayer.Play();

            UpdatePlayPauseLabel();
        }

        /// <summary>
        /// The keep-visible flag is cleared before CloseMedia so the Closing event this may raise
        /// hides the display instead of keeping it. Close failures are swallowed so the UI reset
        /// below still runs.
        /// </summary>
        private void StopPlayback()
        {
            _shouldKeepDisplayVisible = false;

            if (mediaPlayer != null)
            {
                try
                {
                    mediaPlayer.CloseMedia();
                }
                catch
                {
                    // ignore close/cleanup failures
                }
            }

            _usingAvPro = false;
            _avProPrepared = false;
            if (_avProDisplayObject != null)
                _avProDisplayObject.SetActive(false);

            if (timelineSlider != null)
                timelineSlider.value = 0f;

            if (currentTimeText != null)
                currentTimeText.text = "00:00";

            if (durationText != null)
                durationText.text = "00:00";

            UpdatePlayPauseLabel();
        }

        private void OnSliderValueChanged(float value)
        {
            if (_isDraggingSlider)
            {
                // seeking happens in EndSliderDrag
            }
        }

        private void UpdatePlayPauseLabel()
        {
            if (playPauseButtonText == null)
                return;

            if (mediaPlayer?.Control != null)
            {
                playPauseButtonText.text = mediaPlayer.Control.IsPlaying() ? "Pause" : "Play";
            }
            else
            {
                playPauseButtonText.text = "Play";
            }
        }

        /// <summary>
        /// Switches to an hours field once the span reaches one hour: 75 gives "01:15", 3725 gives
        /// "01:02:05".
        /// </summary>
        private string FormatTime(double seconds)
        {
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.TotalHours >= 1 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        private void LoadWithAvPro(string filePath)
        {
            // Initialization runs again here because a load can come before Start; once
            // initialized it only refreshes the display object.
            TryInitializeAvPro();
            if (mediaPlayer == null)
            {
                Debug.LogWarning("[HighlightVideoPlayerController] MediaPlayer is not available for local preview.");
                return;
            }

            if (avProDisplayRoot != null)
                avProDisplayRoot.gameObject.SetActive(true);

            if (_avProDisplayObject != null)
                _avProDisplayObject.SetActive(true);

            // These flags must be set before OpenMedia, because the Closing event for any previous
            // clip reads them during the open.
            _usingAvPro = true;
            _avProPrepared = false;
            _shouldKeepDisplayVisible = true;

            try
            {
                mediaPlayer.AudioMuted = muteAudio;
                mediaPlayer.OpenMedia(MediaPathType.AbsolutePathOrURL, filePath, autoPlay);
                UpdatePlayPauseLabel();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[HighlightVideoPlayerController] AVPro open failed: {ex.Message}");
                _usingAvPro = false;
            }
        }

        /// <summary>
        /// AutoOpen and AutoStart are turned off so nothing plays until LoadWithAvPro opens a path.
        /// Removing the event listener before adding it keeps repeated calls from subscribing
        /// twice.
        /// </summary>
        private void TryInitializeAvPro()
        {
            if (_avProInitialized && mediaPlayer != null)
            {
                EnsureAvProDisplay();
                return;
            }

            if (mediaPlayer == null)
            {
                mediaPlayer = GetComponent<MediaPlayer>();
                if (mediaPlayer == null)
                    mediaPlayer = gameObject.AddComponent<MediaPlayer>();
            }

            if (mediaPlayer == null)
                return;

            mediaPlayer.AutoOpen = false;
            mediaPlayer.AutoStart = false;
            mediaPlayer.Loop = false;
            mediaPlayer.AudioMuted = muteAudio;
            mediaPlayer.Events.RemoveListener(OnAvProEvent);
            mediaPlayer.Events.AddListener(OnAvProEvent);

            if (audioSource == null)
                audioSource = GetComponent<AudioSource>();

            if (audioSource == null)
                audioSource = gameObject.AddComponent<AudioSource>();

            // The AudioOutput is bound to this player so its sound goes through the Unity
            // AudioSource found or added above.
            _avProAudioOutput = GetComponent<AudioOutput>();
            if (_avProAudioOutput == null)
                _avProAudioOutput = gameObject.AddComponent<AudioOutput>();

            _avProAudioOutput.Player = mediaPlayer;

            EnsureAvProDisplay();

            _avProInitialized = true;
        }

        /// <summary>
        /// The root is resolved in priority order: the serialized target's RectTransform, then a
        /// serialized root, then a search for a "view" node under the parent. Without a root no
        /// display is created, and later show/hide calls skip the missing object.
        /// </summary>
        private void EnsureAvProDisplay()
        {
            if (avProDisplayTarget != null)
                avProDisplayRoot = avProDisplayTarget.transform as RectTransform;

            if (avProDisplayRoot == null)
                avProDisplayRoot = FindDisplayRoot();

            if (avProDisplayRoot == null)
                return;

            if (_avProDisplayObject == null)
            {
                // Reusing an existing child named "AVProDisplay" keeps repeated calls, or a scene
                // that already holds one, from stacking duplicate display objects.
                var existing = avProDisplayRoot.Find("AVProDisplay");
                if (existing != null)
                    _avProDisplayObject = existing.gameObject;
            }

            if (_avProDisplayObject == null)
            {
                _avProDisplayObject = new GameObject(
                    "AVProDisplay",
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(DisplayUGUI));
                _avProDisplayObject.transform.SetParent(avProDisplayRoot, false);
                // As the first sibling it draws behind the other children of the root, and the
                // zero offsets with 0–1 anchors stretch it to fill the root.
                _avProDisplayObject.transform.SetAsFirstSibling();

                var rect = _avProDisplayObject.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                rect.localScale = Vector3.one;
            }

            _avProDisplay = _avProDisplayObject.GetComponent<DisplayUGUI>();
            if (_avProDisplay != null)
            {
                _avProDisplay.Player = mediaPlayer;
                // Raycasts are disabled so clicks pass through the video to controls layered over
                // it.
                _avProDisplay.raycastTarget = false;
                _avProDisplay.color = Color.white;
            }

            // Hidden right after setup unless a clip is playing or loading, so an idle player
            // shows no empty video rectangle.
            if (!_usingAvPro && !_shouldKeepDisplayVisible)
                _avProDisplayObject.SetActive(false);
        }

        private RectTransform FindDisplayRoot()
        {
            if (transform.parent == null)
                return null;

            return FindChildRecursive(transform.parent, "view");
        }

        /// <summary>
        /// Depth-first and case-insensitive; the first child whose name matches ends the search,
        /// and if that child is not a RectTransform the result is null even when a later match
        /// would qualify.
        /// </summary>
        private static RectTransform FindChildRecursive(Transform root, string childName)
        {
            if (root == null)
                return null;

            for (int i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase))
                    return child as RectTransform;

                var nested = FindChildRecursive(child, childName);
                if (nested != null)
                    return nested;
            }

            return null;
        }

        private void OnAvProEvent(MediaPlayer player, MediaPlayerEvent.EventType eventType, ErrorCode errorCode)
        {
            switch (eventType)
            {
                // Either event marks the player ready, so the display shows as soon as the first
                // frame or playback start arrives, whichever comes first.
                case MediaPlayerEvent.EventType.Started:
                case MediaPlayerEvent.EventType.FirstFrameReady:
                    _avProPrepared = true;
                    if (_avProDisplayObject != null)
                        _avProDisplayObject.SetActive(true);
                    if (timelineSlider != null)
                        timelineSlider.value = 0f;
                    UpdatePlayPauseLabel();
                    break;

                // FinishedPlaying clears prepared, which freezes the slider and labels at their
                // last values until the next load.
                case MediaPlayerEvent.EventType.FinishedPlaying:
                case MediaPlayerEvent.EventType.Closing:
                    _avProPrepared = false;
                    if (_avProDisplayObject != null && !_shouldKeepDisplayVisible)
                        _avProDisplayObject.SetActive(false);

                    // Closing ends AVPro mode unless a new clip is being opened; FinishedPlaying
                    // keeps it so the last frame and controls remain.
                    _usingAvPro = (eventType != MediaPlayerEvent.EventType.Closing || _shouldKeepDisplayVisible) && _usingAvPro;
                    UpdatePlayPauseLabel();
                    break;

                // An error ends the keep-visible state so later Closing events hide the display,
                // but AVPro mode stays as it was.
                case MediaPlayerEvent.EventType.Error:
                    _avProPrepared = false;
                    _shouldKeepDisplayVisible = false;
                    if (_avProDisplayObject != null)
                        _avProDisplayObject.SetActive(false);

                    Debug.LogWarning($"[HighlightVideoPlayerController] AVPro playback error: {errorCode}");
                    UpdatePlayPauseLabel();
                    break;
            }
        }

        /// <summary>
        /// Example: current time 15 and duration 60 give slider 0.25, "00:15" and "01:00". The
        /// clamp keeps the slider within 0–1 if the current time passes the duration, and the 0.01
        /// guard skips the division for zero or unknown durations.
        /// </summary>
        private void UpdateAvProUi()
        {
            if (!_avProPrepared || mediaPlayer?.Control == null || mediaPlayer.Info == null)
                return;

            var durationMs = mediaPlayer.Info.GetDuration();
            var currentMs = mediaPlayer.Control.GetCurrentTime();
            var durationSec = durationMs;
            var currentSec = currentMs;

            if (!_isDraggingSlider && durationSec > 0.01 && timelineSlider != null)
                timelineSlider.value = Mathf.Clamp01((float)(currentSec / durationSec));

            if (currentTimeText != null)
                currentTimeText.text = FormatTime(currentSec);

            if (durationText != null)
                durationText.text = FormatTime(durationSec);
        }

        /// <summary>
        /// Disabling closes the media and resets the controls; re-enabling does not reopen the
        /// previous clip, so LoadAndPlay must be called again.
        /// </summary>
        private void OnDisable()
        {
            StopPlayback();
        }
    }
}

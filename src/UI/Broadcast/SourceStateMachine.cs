/*
 * Switches between playback sources picked in a dropdown: a video file on a VideoPlayer, or an
 * external feed tracked by a connected flag. A dropdown change starts SwitchSourceRoutine, which
 * locks the UI, stops the current source and starts the pending one. It polls each step against a
 * timeout, then commits the pending index as active. A failed step hands off to
 * HandleFailureAndRecover, which restores the dropdown and restarts the last active source. No
 * switch can happen until InitializeWithCurrentDropdownValue moves the state from Idle to Ready.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

namespace JalriTor.UI.Broadcast
{
    /// <summary>
    /// Source selector with a stable switching state machine.
    /// Invalid user interaction is ignored while switching/preparing.
    /// If a switch fails, the UI reverts to the last stable source.
    /// </summary>
    public class SourceStateMachine : MonoBehaviour
    {
        /// <summary>
        /// Idle lasts until initialization. Switching covers stopping, Preparing covers starting
        /// and Recovering covers restarting the previous source. Error follows a failed step, and
        /// the state stays there if recovery also fails.
        /// </summary>
        public enum SourceState
        {
            Idle,
            Ready,
            Switching,
            Preparing,
            Recovering,
            Error
        }

        /// <summary>
        /// None is what every dropdown index outside 0 to 2 maps to; stopping or starting None does
        /// nothing and counts as done at once.
        /// </summary>
        public enum SourceType
        {
            None,
            VideoFile,
            ExternalFeed
        }

        [Header("UI")]
        [SerializeField] private TMP_Dropdown sourceDropdown;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Selectable[] controlsToLock;

        [Header("Optional Source Refs")]
        [SerializeField] private VideoPlayer videoPlayer;

        [Header("Timing")]
        [SerializeField] private float stopTimeoutSeconds = 3f;
        [SerializeField] private float startTimeoutSeconds = 5f;
        /// <summary>
        /// An extra wait after a successful start, before readiness is checked again; zero or less
        /// skips it. It uses WaitForSeconds, which runs on scaled time.
        /// </summary>
        [SerializeField] private float stableReadyDelaySeconds = 0.2f;

        [Header("Events")]
        public UnityEvent<int> onBeforeSwitchSource;
        public UnityEvent<int> onAfterSwitchSource;
        public UnityEvent<string> onSwitchFailed;

        private SourceState _state = SourceState.Idle;
        private SourceType _activeSourceType = SourceType.None;
        /// <summary>
        /// The pending pair names the source being started, and is reset to None and -1 once a
        /// switch commits or a recovery reaches Ready.
        /// </summary>
        private SourceType _pendingSourceType = SourceType.None;

        // -1 means nothing selected yet.
        private int _activeSourceIndex = -1;
        private int _pendingSourceIndex = -1;
        private bool _ignoreDropdownCallback;
        private bool _switchInProgress;
        /// <summary>
        /// ConnectExternalFeed and DisconnectExternalFeed set this flag directly, and
        /// MarkExternalFeedConnected lets other code set it.
        /// </summary>
        private bool _externalFeedConnected;

        public SourceState CurrentState => _state;
        public int ActiveSourceIndex => _activeSourceIndex;
        /// <summary>
        /// This is the same condition RefreshUiLockState uses for interactable, so the shown lock
        /// and the check in OnDropdownChanged agree.
        /// </summary>
        public bool CanUserChangeSource => _state == SourceState.Ready && !_switchInProgress;

        #region Unity

        private void Awake()
        {
            if (sourceDropdown != null)
            {
                sourceDropdown.onValueChanged.AddListener(OnDropdownChanged);
            }
        }

        private void OnDestroy()
        {
            if (sourceDropdown != null)
            {
                sourceDropdown.onValueChanged.RemoveListener(OnDropdownChanged);
            }
        }

        #endregion

        #region Public API

        /// <summary>
        /// Call once the scene has already selected a default source.
        /// This initializes stable state without running a switch coroutine.
        /// </summary>
        public void InitializeWithCurrentDropdownValue()
        {
            if (sourceDropdown == null) return;

            // Takes the dropdown's current value as the active source without stopping or starting
            // anything; for example, value 1 makes VideoFile active and unlocks the controls.
            _activeSourceIndex = sourceDropdown.value;
            _activeSourceType = MapIndexToSourceType(_activeSourceIndex);
            _state = SourceState.Ready;

            RefreshUiLockState();
            SetStatus("Ready");
        }

        /// <summary>
        /// Set true when the external feed is connected.
        /// </summary>
        public void MarkExternalFeedConnected(bool connected)
        {
            _externalFeedConnected = connected;
        }

        #endregion

        #region Dropdown

        public void OnDropdownChanged(int newIndex)
        {
            if (_ignoreDropdownCallback)
                return;

            // Before initialization or during a switch, the change is rejected and the dropdown
            // goes back to the active index; while no index is active, it stays where the user
            // left it.
            if (!CanUserChangeSource)
            {
                RevertDropdown();
                return;
            }

            if (newIndex == _activeSourceIndex)
                return;

            StartCoroutine(SwitchSourceRoutine(newIndex));
        }

        #endregion

        #region Switch

        private IEnumerator SwitchSourceRoutine(int newIndex)
        {
            // From here, _switchInProgress and the non-Ready state make CanUserChangeSource false,
            // so further dropdown changes are reverted until this routine ends.
            _switchInProgress = true;
            _pendingSourceIndex = newIndex;
            _pendingSourceType = MapIndexToSourceType(newIndex);
            _state = SourceState.Switching;
            RefreshUiLockState();
            SetStatus("Switching source...");

            onBeforeSwitchSource?.Invoke(newIndex);

            bool stopOk = false;
            // Coroutines cannot return values, so each wait routine reports through a callback
            // that sets the local flag. yield return StartCoroutine resumes here only after the
            // nested routine finishes.
            yield return StartCoroutine(StopCurrentSourceAndWait(result => stopOk = result));
            if (!stopOk)
            {
                yield return StartCoroutine(HandleFailureAndRecover("Failed to stop current source."));
                yield break;
            }

            ApplyPendingSelectionToSystem(_pendingSourceIndex);
            _state = SourceState.Preparing;
            RefreshUiLockState();

            bool startOk = false;
            yield return StartCoroutine(StartPendingSourceAndWait(result => startOk = result));
            if (!startOk)
            {
                yield return StartCoroutine(HandleFailureAndRecover("Failed to start selected source."));
                yield break;
            }

            if (stableReadyDelaySeconds > 0f)
            {
                yield return new WaitForSeconds(stableReadyDelaySeconds);
            }

            // Readiness is checked again after the delay, so a source that was ready at start but
            // dropped during the delay fails the switch.
            if (!IsPendingSourceReady())
            {
                yield return StartCoroutine(HandleFailureAndRecover("Selected source became unstable."));
                yield break;
            }

            _activeSourceIndex = _pendingSourceIndex;
            _activeSourceType = _pendingSourceType;
            _pendingSourceIndex = -1;
            _pendingSourceType = SourceType.None;

            _state = SourceState.Ready;
            _switchInProgress = false;
            RefreshUiLockState();
            SetStatus("Source ready.");

            onAfterSwitchSource?.Invoke(_activeSourceIndex);
        }

        /// <summary>
        /// Logs and shows the reason and reverts the dropdown. If a source was active before, it
        /// stops by the active type and restarts that source through the pending fields. A failed
        /// restart leaves the state at Error, so the controls stay locked; otherwise the state
        /// returns to Ready.
        /// </summary>
        private IEnumerator HandleFailureAndRecover(string reason)
        {
            Debug.LogError($"[SourceStateMachine] {reason}");

            _state = SourceState.Error;
            RefreshUiLockState();
            SetStatus(reason);

            onSwitchFailed?.Invoke(reason);

            RevertDropdown();

            // With no previous source (index -1) there is nothing to restore, and the state goes
            // straight back to Ready.
            if (_activeSourceIndex >= 0)
            {
                _state = SourceState.Recovering;
                RefreshUiLockState();
                SetStatus("Recovering last safe source...");

                bool stopOk = false;
                yield return StartCoroutine(StopCurrentSourceAndWait(result => stopOk = result));

                // The previous source is copied into the pending fields because
                // StartPendingSourceAndWait only starts what is pending.
                _pendingSourceIndex = _activeSourceIndex;
                _pendingSourceType = _activeSourceType;
                ApplyPendingSelectionToSystem(_pendingSourceIndex);

                bool restartOk = false;
                yield return StartCoroutine(StartPendingSourceAndWait(result => restartOk = result));

                if (!restartOk)
                {
                    _state = SourceState.Error;
                    _switchInProgress = false;
                    RefreshUiLockState();
                    SetStatus("Recovery failed.");
                    yield break;
                }
            }

            _pendingSourceIndex = -1;
            _pendingSourceType = SourceType.None;

            _state = SourceState.Ready;
            _switchInProgress = false;
            RefreshUiLockState();
            SetStatus("Recovered to last safe source.");
        }

        private IEnumerator StopCurrentSourceAndWait(System.Action<bool> done)
        {
            StopCurrentSource();

            // Example: with stopTimeoutSeconds 3, the source is checked once per frame, and
            // done(false) is called once 3 s of real time pass without it reporting stopped.
            float start = Time.unscaledTime;

            while (Time.unscaledTime - start < stopTimeoutSeconds)
            {
                if (IsCurrentSourceStopped())
                {
                    done(true);
                    yield break;
                }

                yield return null;
            }

            done(false);
        }

        private IEnumerator StartPendingSourceAndWait(System.Action<bool> done)
        {
            StartPendingSource();

            float start = Time.unscaledTime;

            while (Time.unscaledTime - start < startTimeoutSeconds)
            {
                if (IsPendingSourceReady())
                {
                    done(true);
                    yield break;
                }

                yield return null;
            }

            done(false);
        }

        private void StopCurrentSource()
        {
            switch (_activeSourceType)
            {
                case SourceType.VideoFile:
                    StopVideo();
                    break;

                case SourceType.ExternalFeed:
                    DisconnectExternalFeed();
                    break;
            }
        }

        private void StartPendingSource()
        {
            switch (_pendingSourceType)
            {
                case SourceType.VideoFile:
                    StartVideo();
                    break;

                case SourceType.ExternalFeed:
                    ConnectExternalFeed();
                    break;
            }
        }

        private bool IsCurrentSourceStopped()
        {
            switch (_activeSourceType)
            {
                case SourceType.None:
                    return true;

                case SourceType.VideoFile:
                    return videoPlayer == null || (!videoPlayer.isPlaying && !videoPlayer.isPrepared);

                case SourceType.ExternalFeed:
                    return !_externalFeedConnected;

                default:
                    return true;
            }
        }

        private bool IsPendingSourceReady()
        {
            switch (_pendingSourceType)
            {
                case SourceType.None:
                    // None counts as ready at once, so a switch to an index outside 0 to 2
                    // succeeds without starting anything.
                    return true;

                case SourceType.VideoFile:
                    // A prepared video counts as ready before playback begins; with no player it
                    // never becomes ready, so a VideoFile switch times out.
                    return videoPlayer != null && (videoPlayer.isPrepared || videoPlayer.isPlaying);

                case SourceType.ExternalFeed:
                    return _externalFeedConnected;

                default:
                    return false;
            }
        }

        #endregion

        #region Actual Source Control

        private void ApplyPendingSelectionToSystem(int sourceIndex)
        {
        }

        private void StartVideo()
        {
            if (videoPlayer == null)
                return;

            videoPlayer.Stop();
            // Prepare readies the video without playing it, and IsPendingSourceReady accepts
            // isPrepared, so a switch can finish with the video prepared but not yet playing.
            videoPlayer.Prepare();
        }

        private void StopVideo()
        {
            if (videoPlayer == null)
                return;

            videoPlayer.Stop();
        }

        private void ConnectExternalFeed()
        {
            // Only the flag changes, so the ready and stopped checks for an external feed pass on
            // their first poll.
            _externalFeedConnected = true;
        }

        private void DisconnectExternalFeed()
        {
            _externalFeedConnected = false;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Maps a dropdown index to its source type.
        /// Order must match the dropdown options:
        /// 0 -> external
        /// 1 -> video
        /// 2 -> external
        /// </summary>
        private SourceType MapIndexToSourceType(int index)
        {
            // Indices 0 and 2 both map to ExternalFeed, so switching between them still stops and
            // restarts the feed; every other index, -1 included, maps to None.
            switch (index)
            {
                case 0: return SourceType.ExternalFeed;
                case 1: return SourceType.VideoFile;
                case 2: return SourceType.ExternalFeed;
                default: return SourceType.None;
            }
        }

        private void RefreshUiLockState()
        {
            bool canInteract = (_state == SourceState.Ready) && !_switchInProgress;

            if (sourceDropdown != null)
                sourceDropdown.interactable = canInteract;

            if (controlsToLock != null)
            {
                for (int i = 0; i < controlsToLock.Length; i++)
                {
                    if (controlsToLock[i] != null)
                        controlsToLock[i].interactable = canInteract;
                }
            }
        }

        private void RevertDropdown()
        {
            if (sourceDropdown == null || _activeSourceIndex < 0)
                return;

            // The flag makes OnDropdownChanged ignore any callback raised while the value is being
            // put back.
            _ignoreDropdownCallback = true;
            sourceDropdown.SetValueWithoutNotify(_activeSourceIndex);
            _ignoreDropdownCallback = false;
        }

        private void SetStatus(string message)
        {
            if (statusText != null)
                statusText.text = message;
        }

        #endregion
    }
}

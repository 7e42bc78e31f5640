/*
 * Drives pan, tilt and zoom on a networked camera from six hold-to-move UI buttons, for whatever
 * source the video provider currently reports. On enable it subscribes to the provider's events,
 * and every source-ready, error or playing-state event restarts an availability check. That check
 * resolves a PTZ session for the source URL and turns the buttons and status text on or off.
 * Pressing a button starts a continuous move, and releasing it or leaving it sends a stop. Two
 * cancellation sources, one for availability checks and one for moves, are replaced on each new
 * request so stale async results are dropped. Shared `_session`, `_ptzAvailable` and `_isMoving`
 * decide what each press and release does.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JalriTor.Networking;
using JalriTor.Video;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalriTor.UI.Scoring
{
    public class PtzControlPanelController : MonoBehaviour
    {
        [Header("Source")]
        [SerializeField] private MonoBehaviour sourceProviderBehaviour;

        [Header("Buttons")]
        [SerializeField] private Button upButton;
        [SerializeField] private Button downButton;
        [SerializeField] private Button leftButton;
        [SerializeField] private Button rightButton;
        [SerializeField] private Button zoomInButton;
        [SerializeField] private Button zoomOutButton;

        [Header("Motion")]
        [SerializeField, Range(0.1f, 1f)] private float panTiltSpeed = 0.6f;
        [SerializeField, Range(0.1f, 1f)] private float zoomSpeed = 0.6f;

        [Header("Status")]
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private string idleStatus = "PTZ Ready";
        [SerializeField] private string unavailableStatus = "PTZ Unavailable";

        /// <summary>
        /// Once set, this is never replaced by ResolveSourceProvider, so a provider found later
        /// does not take over.
        /// </summary>
        private IVideoSourceProvider _sourceProvider;
        private CancellationTokenSource _availabilityCts;
        /// <summary>
        /// Non-null from BeginMove until CancelMove. EndMove and StopActiveMove read its presence
        /// as "a move was requested", even before the camera confirmed it.
        /// </summary>
        private CancellationTokenSource _moveCts;
        /// <summary>
        /// The trimmed URL last checked. It is compared case-insensitively so an unchanged source
        /// reuses `_session` instead of resolving again.
        /// </summary>
        private string _resolvedSourceUrl = string.Empty;
        private OnvifPtzService.PtzSession _session;
        private bool _ptzAvailable;
        /// <summary>
        /// Set only after the camera accepts a continuous move. Cleared by CancelMove and after
        /// each stop attempt.
        /// </summary>
        private bool _isMoving;

        private enum PtzCommand
        {
            Up,
            Down,
            Left,
            Right,
            ZoomIn,
            ZoomOut
        }

        /// <summary>
        /// Buttons start disabled with the unavailable status until a refresh resolves a session.
        /// The triggers are bound once here, before the first enable.
        /// </summary>
        private void Awake()
        {
            ResolveSourceProvider();
            BindButton(upButton, PtzCommand.Up);
            BindButton(downButton, PtzCommand.Down);
            BindButton(leftButton, PtzCommand.Left);
            BindButton(rightButton, PtzCommand.Right);
            BindButton(zoomInButton, PtzCommand.ZoomIn);
            BindButton(zoomOutButton, PtzCommand.ZoomOut);
            SetStatus(unavailableStatus);
            SetButtonsInteractable(false);
        }

        /// <summary>
        /// The provider is resolved again because Awake may have run before any provider existed.
        /// </summary>
        private void OnEnable()
        {
            ResolveSourceProvider();
            SubscribeToProvider();
            RequestAvailabilityRefresh();
        }

        /// <summary>
        /// StopActiveMove must run before CancelMove, because CancelMove nulls `_moveCts` and
        /// clears `_isMoving`, and then no stop would be sent.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeFromProvider();
            CancelAvailabilityRefresh();
            StopActiveMove();
            CancelMove();
        }

        /// <summary>
        /// Repeats the disable teardown. After OnDisable has run, every step finds null or false
        /// state and does nothing.
        /// </summary>
        private void OnDestroy()
        {
            UnsubscribeFromProvider();
            CancelAvailabilityRefresh();
            StopActiveMove();
            CancelMove();
        }

        public void RefreshAvailability()
        {
            RequestAvailabilityRefresh();
        }

        public void MoveUpPressed() => BeginMove(PtzCommand.Up);
        public void MoveDownPressed() => BeginMove(PtzCommand.Down);
        public void MoveLeftPressed() => BeginMove(PtzCommand.Left);
        public void MoveRightPressed() => BeginMove(PtzCommand.Right);
        public void ZoomInPressed() => BeginMove(PtzCommand.ZoomIn);
        public void ZoomOutPressed() => BeginMove(PtzCommand.ZoomOut);
        public void MoveReleased() => EndMove();

        /// <summary>
        /// Tries the cached provider, then the inspector reference, then a scene search. The result
        /// tells whether a provider is now set.
        /// </summary>
        private bool ResolveSourceProvider(bool includeInactive = true)
        {
            if (_sourceProvider != null)
            {
                return true;
            }

            if (sourceProviderBehaviour != null)
            {
                _sourceProvider = sourceProviderBehaviour as IVideoSourceProvider;
                if (_sourceProvider != null)
                {
                    return true;
                }
            }

            _sourceProvider = VideoSourceProviderUtility.FindProvider(includeInactive, out var behaviour);
            if (_sourceProvider == null)
            {
                return false;
            }

            sourceProviderBehaviour = behaviour;
            return true;
        }

        private void SubscribeToProvider()
        {
            if (_sourceProvider == null)
            {
                return;
            }

            // Removing before adding keeps one handler per event even when OnEnable runs many
            // times.
            _sourceProvider.OnSourceReady -= HandleSourceChanged;
            _sourceProvider.OnSourceReady += HandleSourceChanged;
            _sourceProvider.OnSourceError -= HandleSourceError;
            _sourceProvider.OnSourceError += HandleSourceError;
            _sourceProvider.OnPlayingStateChanged -= HandlePlayingStateChanged;
            _sourceProvider.OnPlayingStateChanged += HandlePlayingStateChanged;
        }

        private void UnsubscribeFromProvider()
        {
            if (_sourceProvider == null)
            {
                return;
            }

            _sourceProvider.OnSourceReady -= HandleSourceChanged;
            _sourceProvider.OnSourceError -= HandleSourceError;
            _sourceProvider.OnPlayingStateChanged -= HandlePlayingStateChanged;
        }

        private void HandleSourceChanged()
        {
            RequestAvailabilityRefresh();
        }

        /// <summary>
        /// The camera is told to stop before the move token is cancelled, then availability is
        /// checked again since the source may have changed.
        /// </summary>
        private void HandleSourceError(string _)
        {
            StopActiveMove();
            CancelMove();
            RequestAvailabilityRefresh();
        }

        private void HandlePlayingStateChanged(bool _)
        {
            RequestAvailabilityRefresh();
        }

        /// <summary>
        /// Cancelling the previous token makes an in-flight check discard its result. Exceptions
        /// are handled inside the task, so it is not awaited.
        /// </summary>
        private void RequestAvailabilityRefresh()
        {
            CancelAvailabilityRefresh();
            _availabilityCts = new CancellationTokenSource();
            _ = RefreshAvailabilityAsync(_availabilityCts.Token);
        }

        private async Task RefreshAvailabilityAsync(CancellationToken ct)
        {
            // Runs the rest after the caller returns. The component may be disabled by then, hence
            // the check below.
            await Task.Yield();
            if (!isActiveAndEnabled)
            {
                return;
            }

            ResolveSourceProvider();
            string sourceUrl = _sourceProvider != null ? (_sourceProvider.SourceUrl ?? string.Empty).Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(sourceUrl) || sourceUrl.StartsWith("webcam://", StringComparison.OrdinalIgnoreCase))
            {
                _ptzAvailable = false;
                _session = null;
                _resolvedSourceUrl = sourceUrl;
                SetButtonsInteractable(false);
                SetStatus(unavailableStatus);
                return;
            }

            if (_ptzAvailable && _session != null && string.Equals(_resolvedSourceUrl, sourceUrl, StringComparison.OrdinalIgnoreCase))
            {
                SetButtonsInteractable(true);
                SetStatus(idleStatus);
                return;
            }

            try
            {
                var session = await OnvifPtzService.ResolveSessionForSourceAsync(sourceUrl, ct);
                // A newer refresh may have cancelled this one, or the component may be disabled.
                // Writing here would overwrite newer state.
                if (ct.IsCancellationRequested || !isActiveAndEnabled)
                {
                    return;
                }

                _session = session;
                _resolvedSourceUrl = sourceUrl;
                // A null session means no PTZ for this URL. Because `_ptzAvailable` is then false,
                // the next refresh for the same URL resolves again rather than taking the cached
                // branch.
                _ptzAvailable = session != null;
                SetButtonsInteractable(_ptzAvailable);
                SetStatus(_ptzAvailable ? idleStatus : unavailableStatus);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any failure other than cancellation marks PTZ unavailable. The same URL is still
                // retried on the next refresh, because `_ptzAvailable` is false.
                Debug.LogWarning($"[{nameof(PtzControlPanelController)}] PTZ availability check failed: {ex.Message}");
                if (ct.IsCancellationRequested || !isActiveAndEnabled)
                {
                    return;
                }

                _ptzAvailable = false;
                _session = null;
                _resolvedSourceUrl = sourceUrl;
                SetButtonsInteractable(false);
                SetStatus(unavailableStatus);
            }
        }

        private void BindButton(Button button, PtzCommand command)
        {
            if (button == null)
            {
                return;
            }

            // Clearing the entries (including any set in the inspector) keeps repeated binding
            // from stacking callbacks. PointerExit also ends the move, so dragging off a held
            // button stops the camera.
            EventTrigger trigger = button.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = button.gameObject.AddComponent<EventTrigger>();
            }

            if (trigger.triggers == null)
            {
                trigger.triggers = new List<EventTrigger.Entry>();
            }
            trigger.triggers.Clear();

            AddTrigger(trigger, EventTriggerType.PointerDown, _ => BeginMove(command));
            AddTrigger(trigger, EventTriggerType.PointerUp, _ => EndMove());
            AddTrigger(trigger, EventTriggerType.PointerExit, _ => EndMove());
        }

        private static void AddTrigger(EventTrigger trigger, EventTriggerType eventType, Action<BaseEventData> callback)
        {
            var entry = new EventTrigger.Entry { eventID = eventType };
            entry.callback.AddListener(data => callback?.Invoke(data));
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// When PTZ is unavailable only the status changes. Otherwise any pending move request is
        /// cancelled and a fresh token is issued for this one.
        /// </summary>
        private void BeginMove(PtzCommand command)
        {
            if (!_ptzAvailable || _session == null)
            {
                SetStatus(unavailableStatus);
                return;
            }

            CancelMove();
            _moveCts = new CancellationTokenSource();
            _ = BeginMoveAsync(command, _moveCts.Token);
        }

        private async Task BeginMoveAsync(PtzCommand command, CancellationToken ct)
        {
            try
            {
                // For example, Up with panTiltSpeed 0.6 gives pan 0, tilt 0.6, zoom 0.
                var velocity = GetVelocity(command);
                bool moved = await OnvifPtzService.ContinuousMoveAsync(
                    _session,
                    velocity.pan,
                    velocity.tilt,
                    velocity.zoom,
                    ct);

                // A release during the request cancels the token, so `_isMoving` is not set after
                // the button is already up.
                if (ct.IsCancellationRequested || !isActiveAndEnabled)
                {
                    return;
                }

                // A refused move is treated as losing PTZ. The buttons stay disabled until a later
                // refresh resolves a session.
                if (!moved)
                {
                    _ptzAvailable = false;
                    _session = null;
                    SetButtonsInteractable(false);
                    SetStatus(unavailableStatus);
                    return;
                }

                _isMoving = true;
                SetStatus(idleStatus);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{nameof(PtzControlPanelController)}] PTZ move failed: {ex.Message}");
                if (ct.IsCancellationRequested || !isActiveAndEnabled)
                {
                    return;
                }

                _ptzAvailable = false;
                _session = null;
                _isMoving = false;
                SetButtonsInteractable(false);
                SetStatus(unavailableStatus);
            }
        }

        /// <summary>
        /// If the move was confirmed, a stop is sent with the move's token, so a later CancelMove
        /// (next press, disable) also cancels that pending stop.
        /// </summary>
        private void EndMove()
        {
            // Nothing to stop when no move was requested or the session was dropped.
            if (_session == null)
            {
                return;
            }

            if (!_isMoving)
            {
                if (_moveCts == null)
                {
                    return;
                }

                // A move still in flight is cancelled and followed by a stop in case the camera
                // already began it.
                CancelMove();
                // The stop is sent with no token so the CancelMove just above cannot abort it.
                _ = EndMoveAsync(CancellationToken.None);
                return;
            }

            var ct = _moveCts != null ? _moveCts.Token : CancellationToken.None;
            _ = EndMoveAsync(ct);
        }

        private async Task EndMoveAsync(CancellationToken ct)
        {
            try
            {
                // Reads `_session` at call time. Callers check it is non-null first.
                await OnvifPtzService.StopAsync(_session, ct);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[{nameof(PtzControlPanelController)}] PTZ stop failed: {ex.Message}");
            }
            finally
            {
                // Cleared whatever the stop's outcome. `_moveCts` stays set, so a later release
                // event, such as PointerExit after PointerUp, takes the cancel-and-stop path in
                // EndMove again.
                _isMoving = false;
            }
        }

        /// <summary>
        /// Sends an uncancellable stop when a move is confirmed or still pending. Used on disable,
        /// destroy and source error.
        /// </summary>
        private void StopActiveMove()
        {
            if (_session != null && (_isMoving || _moveCts != null))
            {
                _ = EndMoveAsync(CancellationToken.None);
            }
        }

        private void CancelAvailabilityRefresh()
        {
            if (_availabilityCts == null)
            {
                return;
            }

            // Cancel comes before Dispose so the running check sees the cancellation when it tests
            // its token.
            _availabilityCts.Cancel();
            _availabilityCts.Dispose();
            _availabilityCts = null;
        }

        private void CancelMove()
        {
            if (_moveCts != null)
            {
                _moveCts.Cancel();
                _moveCts.Dispose();
                _moveCts = null;
            }

            // Cleared even when no token existed, so a cancelled move never reads as running.
            _isMoving = false;
        }

        /// <summary>
        /// Exactly one axis is non-zero per command. Positive values mean up, right and zoom in. An
        /// unknown command yields all zeros.
        /// </summary>
        private (float pan, float tilt, float zoom) GetVelocity(PtzCommand command)
        {
            return command switch
            {
                PtzCommand.Up => (0f, panTiltSpeed, 0f),
                PtzCommand.Down => (0f, -panTiltSpeed, 0f),
                PtzCommand.Left => (-panTiltSpeed, 0f, 0f),
                PtzCommand.Right => (panTiltSpeed, 0f, 0f),
                PtzCommand.ZoomIn => (0f, 0f, zoomSpeed),
                PtzCommand.ZoomOut => (0f, 0f, -zoomSpeed),
                _ => (0f, 0f, 0f)
            };
        }

        /// <summary>
        /// Buttons left unassigned in the inspector are skipped.
        /// </summary>
        private void SetButtonsInteractable(bool interactable)
        {
            SetButtonInteractable(upButton, interactable);
            SetButtonInteractable(downButton, interactable);
            SetButtonInteractable(leftButton, interactable);
            SetButtonInteractable(rightButton, interactable);
            SetButtonInteractable(zoomInButton, interactable);
            SetButtonInteractable(zoomOutButton, interactable);
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null)
            {
                button.interactable = interactable;
            }
        }

        private void SetStatus(string value)
        {
            if (statusText != null)
            {
                // A null status string shows as empty text.
                statusText.text = value ?? string.Empty;
            }
        }
    }
}

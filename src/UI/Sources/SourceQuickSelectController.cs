/*
 * Lets the user pick a saved video source from a dropdown and switch the provider to it, then
 * reports the result in a status label. A dropdown change, or the Apply button, goes through
 * cooldown, debounce and broadcast checks before ApplySelectedSource starts ApplySourceRoutine.
 * That coroutine calls SetSource, waits for the provider's events or polled flags until a timeout,
 * and saves the chosen index only on success. _applyRoutine and _debounceRoutine act as shared
 * busy markers. Update reads them every frame to lock the controls and show a dim overlay over the
 * provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JalriTor.UI.Broadcast;
using JalriTor.Video;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Sources
{
    public class SourceQuickSelectController : MonoBehaviour
    {
        /// <summary>
        /// Must implement IVideoSourceProvider. Otherwise the cast in ResolveSourceProvider fails
        /// and a scene search is used, and this field is then replaced by the behaviour found. It
        /// also decides where the overlay is placed.
        /// </summary>
        [SerializeField] private MonoBehaviour sourceProviderBehaviour;
        private IVideoSourceProvider _sourceProvider;

        [Header("UI")]
        [SerializeField] private TMP_Dropdown sourceDropdown;
        [SerializeField] private Button applySourceButton;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Color invalidStatusColor = Color.red;
        [SerializeField] private Color switchingOverlayColor = new Color(0f, 0f, 0f, 0.35f);

        [Header("Optional Broadcast Guard")]
        [SerializeField] private BroadcastPanelController broadcastPanelController;
        [SerializeField] private bool blockSwitchWhileStreaming = true;

        [Header("Behavior")]
        [SerializeField] private bool switchOnDropdownChange = true;

        [Tooltip("Restore the last selected source in the dropdown when this panel becomes active.")]
        [SerializeField] private bool applySavedSourceOnEnable = false;

        [SerializeField] private bool hideApplyButtonIfAutoSwitch = true;
        [SerializeField] private float readyConfirmTimeoutSeconds = 8f;

        private SourceConfigData _data;
        /// <summary>
        /// Set around dropdown value changes made by code, so OnDropdownChanged ignores them and a
        /// reload never triggers a switch.
        /// </summary>
        private bool _suppressDropdownCallback;
        /// <summary>
        /// Non-null while ApplySourceRoutine runs. This is the main lock read by the dropdown,
        /// apply and refresh logic; FinishApplyRoutine clears it.
        /// </summary>
        private Coroutine _applyRoutine;

        /// <summary>
        /// Starts far in the past, so the cooldown test (now minus this value) passes from the
        /// first frame.
        /// </summary>
        private float _lastSwitchTime = -999f;
        /// <summary>
        /// Keeps BeginSourceSwitch and EndSourceSwitch paired, so the panel gets one end call per
        /// begin.
        /// </summary>
        private bool _broadcastGuardActive;
        private bool _forcedInteractable = true;

        [Header("Auto Switch Safety")]
        [SerializeField] private float autoApplyDebounceSeconds = 0.8f;
        /// <summary>
        /// Values below 0.1 are raised to 0.1. With 1 s and an apply finishing at t=10.0, a change
        /// at t=10.6 is refused, since 0.6 &lt; 1.
        /// </summary>
        [SerializeField] private float switchCooldownSeconds = 1f;

        private Coroutine _debounceRoutine;
        private Color _defaultStatusColor = Color.white;
        private bool _hasDefaultStatusColor;
        /// <summary>
        /// Found or created lazily by EnsureSwitchingOverlay. It stays null while the provider has
        /// no RectTransform.
        /// </summary>
        private Image _switchingOverlay;

        private void Awake()
        {
            // The provider is resolved early so the error handler can be subscribed below. If none
            // is found, InitializeDeferred tries again later, but that later attempt adds no error
            // subscription.
            ResolveSourceProvider(true);
            EnsureSwitchingOverlay();

            if (statusText != null)
            {
                _defaultStatusColor = statusText.color;
                _hasDefaultStatusColor = true;
            }

            // If no panel is found, the broadcast guard and the streaming checks are skipped.
            if (broadcastPanelController == null)
            {
                broadcastPanelController = FindFirstObjectByType<BroadcastPanelController>(FindObjectsInactive.Include);
            }


            if (_sourceProvider != null)
            {
                _sourceProvider.OnSourceError += HandleProviderSourceError;
            }

            if (sourceDropdown != null)
            {
                // Clearing the listeners added by code first leaves OnDropdownChanged registered
                // once.
                sourceDropdown.onValueChanged.RemoveAllListeners();
                sourceDropdown.onValueChanged.AddListener(OnDropdownChanged);
            }
            else
            {
                Debug.LogWarning("[SourceQuickSelectController] sourceDropdown not assigned.");
            }

            if (applySourceButton != null)
            {
                applySourceButton.onClick.RemoveAllListeners();
                applySourceButton.onClick.AddListener(ApplySelectedSource);
                // The button is hidden only when auto-switch and the hide flag are both true.
                applySourceButton.gameObject.SetActive(!switchOnDropdownChange || !hideApplyButtonIfAutoSwitch);
            }
        }

        /// <summary>
        /// Stopped coroutines never reach FinishApplyRoutine, so this does that cleanup here: it
        /// clears both markers, re-enables the controls and ends any broadcast guard.
        /// </summary>
        private void OnDisable()
        {
            if (_applyRoutine != null)
            {
                StopCoroutine(_applyRoutine);
                _applyRoutine = null;
            }

            if (_debounceRoutine != null)
            {
                StopCoroutine(_debounceRoutine);
                _debounceRoutine = null;
            }

            SetUiBusy(false);
            ReleaseBroadcastGuardIfNeeded();
        }

        private void OnDestroy()
        {
            if (_sourceProvider != null)
            {
                _sourceProvider.OnSourceError -= HandleProviderSourceError;
            }
        }

        private void OnEnable()
        {
            StartCoroutine(InitializeDeferred());
        }

        /// <summary>
        /// Polled every frame because the provider and panel states are read, not signalled. As a
        /// result, direct SetInteractable calls last only until the next frame.
        /// </summary>
        private void Update()
        {
            RefreshInteractableState();
        }

        private IEnumerator InitializeDeferred()
        {
            // Waits one frame, so the reload runs after the Start methods of objects active in
            // this frame.
            yield return null;

            ResolveSourceProvider(true);
            ReloadSources();

            if (applySavedSourceOnEnable)
            {
                ApplySavedSourceIfAvailable();
            }
            else
            {
                SetStatus("Select a source.");
            }
        }

        /// <summary>
        /// Returns at once when a provider is cached. Otherwise it tries the serialized behaviour,
        /// then a scene search. A provider found by the search is adopted along with its behaviour,
        /// and the overlay is attached to it.
        /// </summary>
        private bool ResolveSourceProvider(bool includeInactive = false)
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

            MonoBehaviour providerBehaviour;
            _sourceProvider = VideoSourceProviderUtility.FindProvider(includeInactive, out providerBehaviour);

            if (_sourceProvider != null)
            {
                sourceProviderBehaviour = providerBehaviour;
                EnsureSwitchingOverlay();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the options from storage and selects the stored index. It never applies a
        /// source.
        /// </summary>
        public void ReloadSources()
        {
            ResolveSourceProvider(true);

            _data = SourceConfigStore.Load();

            if (sourceDropdown == null)
            {
                return;
            }

            _suppressDropdownCallback = true;
            sourceDropdown.ClearOptions();

            List<string> options = new List<string>();

            if (_data != null && _data.sources != null)
            {
                for (int i = 0; i < _data.sources.Count; i++)
                {
                    SavedSourceEntry entry = _data.sources[i];

                    // Blank names become a 1-based label and blank URLs are flagged, so entry 0
                    // with neither shows "Source 1 (empty)". Every entry is added, so option
                    // positions match source indices.
                    string label = string.IsNullOrWhiteSpace(entry.displayName)
                        ? $"Source {i + 1}"
                        : entry.displayName;

                    if (string.IsNullOrWhiteSpace(entry.url))
                    {
                        label += " (empty)";
                    }

                    options.Add(label);
                }
            }

            sourceDropdown.AddOptions(options);

            int count = options.Count;
            // The stored index is clamped to the options: 5 with 3 options gives 2, and -1 gives
            // 0.
            int selected = count > 0
                ? Mathf.Clamp(_data != null ? _data.selectedIndex : 0, 0, count - 1)
                : 0;

            sourceDropdown.value = selected;
            sourceDropdown.RefreshShownValue();

            _suppressDropdownCallback = false;
        }

        /// <summary>
        /// ApplySelectedSource reads the dropdown, so the dropdown is first moved back to the
        /// stored index. Any unsaved pick in the dropdown is replaced by the stored one.
        /// </summary>
        public void ReloadAndApplySelectedSource()
        {
            ResolveSourceProvider(true);
            ReloadSources();

            ApplySavedSourceIfAvailable();
            ApplySelectedSource();
        }

        /// <summary>
        /// Only moves the dropdown to the stored index, with callbacks suppressed, and starts no
        /// switch.
        /// </summary>
        private void ApplySavedSourceIfAvailable()
        {
            if (_data == null)
            {
                _data = SourceConfigStore.Load();
            }

            if (_data == null || _data.sources == null || _data.sources.Count == 0)
            {
                return;
            }

            int index = Mathf.Clamp(_data.selectedIndex, 0, _data.sources.Count - 1);

            if (sourceDropdown != null)
            {
                _suppressDropdownCallback = true;
                sourceDropdown.value = index;
                sourceDropdown.RefreshShownValue();
                _suppressDropdownCallback = false;
            }

            SetStatus("Select a source.");
        }

        /// <summary>
        /// The guards run in this order: suppression, active apply, provider switching, manual
        /// mode, cooldown. A refusal leaves the dropdown on the new value, and a later Apply uses
        /// that value.
        /// </summary>
        private void OnDropdownChanged(int index)
        {
            if (_suppressDropdownCallback)
            {
                return;
            }

            if (_applyRoutine != null)
            {
                SetStatus("Wait for current source switch to finish.");
                return;
            }

            if (_sourceProvider != null && _sourceProvider.IsSwitching)
            {
                SetStatus("Switch in progress...");
                return;
            }

            if (!switchOnDropdownChange)
            {
                SetStatus("Source selected. Click Apply.");
                return;
            }

            if (Time.unscaledTime - _lastSwitchTime < Mathf.Max(0.1f, switchCooldownSeconds))
            {
                SetStatus("Please wait before switching source again.");
                return;
            }

            // Restarting the timer makes a burst of changes produce one switch, for the last
            // value.
            if (_debounceRoutine != null)
            {
                StopCoroutine(_debounceRoutine);
            }

            _debounceRoutine = StartCoroutine(DebounceSwitchRoutine());
        }

        /// <summary>
        /// The delay is at least 0.05 s (0.8 s by default). The lock and cooldown are checked again
        /// afterwards because either may have changed while waiting.
        /// </summary>
        private IEnumerator DebounceSwitchRoutine()
        {
            SetStatus("Preparing source...");

            float delay = Mathf.Max(0.05f, autoApplyDebounceSeconds);
            yield return new WaitForSecondsRealtime(delay);
            // Cleared before ApplySelectedSource, which would otherwise stop this very coroutine
            // through the marker.
            _debounceRoutine = null;

            if (_applyRoutine != null)
            {
                SetStatus("Wait for current source switch to finish.");
                yield break;
            }

            if (Time.unscaledTime - _lastSwitchTime < Mathf.Max(0.1f, switchCooldownSeconds))
            {
                SetStatus("Please wait before switching source again.");
                yield break;
            }

            ApplySelectedSource();
        }

        /// <summary>
        /// Storage is reloaded so the URL used is current. The provider, the lock, CanBeginSwitch,
        /// the stored list and the URL are each checked, and only then is the routine started and
        /// recorded.
        /// </summary>
        public void ApplySelectedSource()
        {
            if (_debounceRoutine != null)
            {
                StopCoroutine(_debounceRoutine);
                _debounceRoutine = null;
            }

            ResolveSourceProvider(true);

            if (_sourceProvider == null)
            {
                SetStatus("No camera source provider.");
                return;
            }

            if (_applyRoutine != null)
            {
                SetStatus("Source switch already in progress.");
                return;
            }

            if (!CanBeginSwitch())
            {
                return;
            }

            _data = SourceConfigStore.Load();

            if (_data == null || _data.sources == null || _data.sources.Count == 0)
            {
                SetStatus("No saved sources found.");
                return;
            }

            int index = sourceDropdown != null ? sourceDropdown.value : 0;
            // The dropdown and storage can disagree. For example, a dropdown at 4 with 2 stored
            // entries applies entry 1.
            index = Mathf.Clamp(index, 0, _data.sources.Count - 1);

            SavedSourceEntry src = _data.sources[index];

            // A null entry, a null URL and a whitespace-only URL all count as missing.
            if (string.IsNullOrWhiteSpace(src?.url?.Trim()))
            {
                SetStatus("Selected source has no URL.");
                return;
            }

            _applyRoutine = StartCoroutine(ApplySourceRoutine(src, index));
        }

        private bool CanBeginSwitch()
        {
            if (_sourceProvider != null && _sourceProvider.IsSwitching)
            {
                SetStatus("Please wait for current source to finish switching.");
                return false;
            }
    
            if (blockSwitchWhileStreaming && broadcastPanelController != null && broadcastPanelController.IsStreamingOrLiveRequested)
            {
                SetStatus("Stop the live stream before switching sources.");
                return false;
            }
        
            return true;
        }

        private IEnumerator ApplySourceRoutine(SavedSourceEntry src, int idx)
        {
            BeginBroadcastGuardIfAvailable();
            SetUiBusy(true);

            string name = string.IsNullOrWhiteSpace(src.displayName)
                ? $"Source {idx + 1}"
                : src.displayName;

            string url = src.url != null ? src.url.Trim() : string.Empty;

            if (_sourceProvider == null)
            {
                SetStatus("Source Invalid", true);
                FinishApplyRoutine();
                yield break;
            }

            // Shortcut for when the provider already holds this URL (trimmed, case-insensitive)
            // and reports ready. The source is only started, with no reload or wait. A failed
            // start is logged, but the status still says playing.
            if (!string.IsNullOrWhiteSpace(_sourceProvider.SourceUrl)
                && string.Equals(_sourceProvider.SourceUrl.Trim(), url, StringComparison.OrdinalIgnoreCase)
                && _sourceProvider.IsSourceReady)
            {
                try
                {
                    _sourceProvider.StartSource();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SourceQuickSelectController] Failed to start already-selected source: " + ex.Message);
                }

                SaveSelectedIndexOnly(idx);
                SetStatus($"Playing {name}");
                // Yielding once lets StartCoroutine store the routine before it is cleared here.
                yield return null;
                FinishApplyRoutine();
                yield break;
            }

            // The local handlers below write these; the polling loop and the final check read
            // them.
            bool completed = false;
            bool success = false;
            string errorMsg = null;

            void OnReady()
            {
                success = true;
                completed = true;
            }

            void OnError(string err)
            {
                success = false;
                errorMsg = err;
                completed = true;
            }

            _sourceProvider.OnSourceReady += OnReady;
            _sourceProvider.OnSourceError += OnError;

            bool live = broadcastPanelController != null && broadcastPanelController.IsStreamingOrLiveRequested;

            SetStatus(live
                ? $"Switching to {name} during live stream..."
                : $"Switching to {name}...");

            try
            {
                _sourceProvider.SetSource(url, true);
            }
            catch (Exception ex)
            {
                Debug.LogError("[SourceQuickSelectController] SetSource failed: " + ex.Message);
                SetStatus("Source Invalid", true);

                _sourceProvider.OnSourceReady -= OnReady;
                _sourceProvider.OnSourceError -= OnError;

                FinishApplyRoutine();
                yield break;
            }

            // With the default of 8 s, a switch started at t=20 is polled each frame until t=28.
            // Values below 1 are raised to 1.
            float confirmTimeout = Mathf.Max(1f, readyConfirmTimeoutSeconds);
            float deadline = Time.unscaledTime + confirmTimeout;

            while (Time.unscaledTime < deadline)
            {
                bool readyNow = _sourceProvider != null && _sourceProvider.IsSourceReady;
                bool previewNow = _sourceProvider != null && _sourceProvider.PreviewTexture != null;
                bool switchingNow = _sourceProvider != null && _sourceProvider.IsSwitching;

                // The wait ends early on either event, or when polling shows the source ready with
                // a preview texture.
                if (completed || (readyNow && previewNow))
                {
                    break;
                }

                // A LastError ends the wait only once the provider has stopped switching.
                if (!switchingNow && !string.IsNullOrWhiteSpace(_sourceProvider != null ? _sourceProvider.LastError : null))
                {
                    break;
                }

                yield return null;
            }

            // If the provider is still busy after the timeout, it gets up to 3 more seconds before
            // the result is judged.
            if (_sourceProvider != null && _sourceProvider.IsSwitching)
            {
                float releaseDeadline = Time.unscaledTime + 3f;
                while (_sourceProvider.IsSwitching && Time.unscaledTime < releaseDeadline)
                {
                    yield return null;
                }
            }

            string providerError = _sourceProvider != null ? (_sourceProvider.LastError ?? string.Empty).Trim() : string.Empty;
            bool isReadyNow = _sourceProvider != null && _sourceProvider.IsSourceReady;
            bool isPlayingNow = _sourceProvider != null && _sourceProvider.IsPlaying;
            bool hasPreviewNow = _sourceProvider != null && _sourceProvider.PreviewTexture != null;

            // Success needs the provider to be ready, and either playing or showing a preview,
            // with no LastError. The OnReady event alone does not suffice, and a ready source with
            // LastError set is reported invalid.
            if (((success || isReadyNow) && isReadyNow && (isPlayingNow || hasPreviewNow)) && string.IsNullOrWhiteSpace(providerError))
            {
                SaveSelectedIndexOnly(idx);
                SetStatus($"Switched to {name}");
            }
            else
            {
                // The provider's LastError takes precedence over the message from the error event.
                string reason = !string.IsNullOrWhiteSpace(providerError)
                    ? providerError
                    : errorMsg;

                if (!string.IsNullOrWhiteSpace(reason))
                {
                    Debug.LogWarning("[SourceQuickSelectController] Source invalid: " + reason);
                }

                SetStatus("Source Invalid", true);
            }

            // Removes this run's handlers so they do not build up on the provider across switches.
            _sourceProvider.OnSourceReady -= OnReady;
            _sourceProvider.OnSourceError -= OnError;

            FinishApplyRoutine();
        }

        private bool GetProviderSwitchingState()
        {
            return _sourceProvider != null && _sourceProvider.IsSwitching;
        }

        private void BeginBroadcastGuardIfAvailable()
        {
            if (broadcastPanelController == null || _broadcastGuardActive)
            {
                return;
            }

            broadcastPanelController.BeginSourceSwitch();
            _broadcastGuardActive = true;
        }

        private void ReleaseBroadcastGuardIfNeeded()
        {
            if (broadcastPanelController == null || !_broadcastGuardActive)
            {
                return;
            }

            broadcastPanelController.EndSourceSwitch();
            _broadcastGuardActive = false;
        }

        /// <summary>
        /// The common exit for every outcome. Stamping the time starts the cooldown, and refreshing
        /// now applies the lock at once instead of waiting for the next Update.
        /// </summary>
        private void FinishApplyRoutine()
        {
            _lastSwitchTime = Time.unscaledTime;
            ReleaseBroadcastGuardIfNeeded();
            _applyRoutine = null;
            RefreshInteractableState();
        }

        /// <summary>
        /// Loads fresh data so that only selectedIndex changes. Max(0, …) keeps the bound at 0 for
        /// an empty list instead of -1.
        /// </summary>
        private void SaveSelectedIndexOnly(int selectedIndex)
        {
            SourceConfigData data = SourceConfigStore.Load();
            if (data == null)
            {
                return;
            }

            data.selectedIndex = Mathf.Clamp(
                selectedIndex,
                0,
                Mathf.Max(0, (data.sources != null ? data.sources.Count - 1 : 0)));

            SourceConfigStore.Save(data);
            _data = data;
        }

        /// <summary>
        /// Update overwrites this on the next frame; SetForcedInteractable is the lasting way to
        /// block input.
        /// </summary>
        public void SetInteractable(bool interactable)
        {
            if (sourceDropdown != null)
            {
                sourceDropdown.interactable = interactable;
            }

            if (applySourceButton != null)
            {
                applySourceButton.interactable = interactable;
            }
        }

        public void SetForcedInteractable(bool interactable)
        {
            if (_forcedInteractable == interactable)
            {
                return;
            }

            _forcedInteractable = interactable;
            RefreshInteractableState();
        }

        private void SetUiBusy(bool busy)
        {
            SetInteractable(!busy);
        }

        /// <summary>
        /// The controls enable only when the forced gate is open and no cooldown, debounce, apply,
        /// provider switch or transition-to-live flag holds. The overlay shows only for debounce,
        /// apply and provider switching. While the controls are locked for one of those three, the
        /// status is forced every frame to a switching message, which hides the messages written by
        /// ApplySourceRoutine.
        /// </summary>
        private void RefreshInteractableState()
        {
            bool cooldown = Time.unscaledTime - _lastSwitchTime < Mathf.Max(0.1f, switchCooldownSeconds);
            bool debouncing = _debounceRoutine != null;
            bool switching = _applyRoutine != null;
            bool providerSwitching = _sourceProvider != null && _sourceProvider.IsSwitching;
            bool ytTransitioning = broadcastPanelController != null && broadcastPanelController.IsYouTubeTransitioningToLive;

            bool shouldEnable = _forcedInteractable && !(cooldown || debouncing || switching || providerSwitching || ytTransitioning);
            bool busy = debouncing || switching || providerSwitching;

            SetInteractable(shouldEnable);
            SetSwitchingOverlayVisible(busy);

            if (!shouldEnable && busy)
            {
                SetStatus("Switching source...");
                return;
            }

            // When the controls return, a leftover progress message gives way to the provider's
            // state. Outcome messages such as "Switched to X" or "Source Invalid" don't match, so
            // they stay.
            if (shouldEnable && statusText != null && IsSwitchingStatus(statusText.text))
            {
                SetStatus(GetReadyStatusMessage());
            }
        }

        /// <summary>
        /// Recognises the progress messages this class writes. "Switching to X..." and "Switching
        /// source..." match by prefix, so renaming those messages needs a matching change here.
        /// </summary>
        private bool IsSwitchingStatus(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            string normalized = message.Trim();
            return normalized.StartsWith("Switching", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("Switch in progress...", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("Preparing source...", StringComparison.OrdinalIgnoreCase) ||
                   normalized.Equals("Wait for current source switch to finish.", StringComparison.OrdinalIgnoreCase);
        }

        private string GetReadyStatusMessage()
        {
            if (_sourceProvider != null && (_sourceProvider.IsSourceReady || _sourceProvider.IsPlaying))
            {
                return string.IsNullOrWhiteSpace(_sourceProvider.SourceName)
                    ? "Source ready."
                    : $"Playing {_sourceProvider.SourceName}";
            }

            return "Select a source.";
        }

        /// <summary>
        /// Finds or builds a stretched Image, added as the last child of the provider's
        /// RectTransform so it draws on top. An existing child is reused by name to avoid
        /// duplicates. Raycasts are off so clicks pass through, and the overlay starts hidden.
        /// </summary>
        private void EnsureSwitchingOverlay()
        {
            if (_switchingOverlay != null)
            {
                return;
            }

            if (sourceProviderBehaviour == null)
            {
                return;
            }

            RectTransform providerRect = sourceProviderBehaviour.transform as RectTransform;
            if (providerRect == null)
            {
                return;
            }

            Transform existing = providerRect.Find("SourceSwitchingOverlay");
            if (existing != null)
            {
                _switchingOverlay = existing.GetComponent<Image>();
                if (_switchingOverlay != null)
                {
                    _switchingOverlay.color = switchingOverlayColor;
                }
                return;
            }

            GameObject overlayGO = new GameObject("SourceSwitchingOverlay", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform overlayRect = overlayGO.GetComponent<RectTransform>();
            overlayRect.SetParent(providerRect, false);
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;
            overlayRect.localScale = Vector3.one;
            overlayRect.SetAsLastSibling();

            _switchingOverlay = overlayGO.GetComponent<Image>();
            _switchingOverlay.color = switchingOverlayColor;
            _switchingOverlay.raycastTarget = false;
            _switchingOverlay.enabled = false;
        }

        /// <summary>
        /// Creation is retried on each call, so the overlay appears once a provider with a
        /// RectTransform is resolved.
        /// </summary>
        private void SetSwitchingOverlayVisible(bool visible)
        {
            if (_switchingOverlay == null)
            {
                EnsureSwitchingOverlay();
            }

            if (_switchingOverlay != null)
            {
                _switchingOverlay.color = switchingOverlayColor;
                _switchingOverlay.enabled = visible;
            }
        }

        /// <summary>
        /// While an apply runs and the provider is still switching, the routine sets the final
        /// status; otherwise the error is shown at once.
        /// </summary>
        private void HandleProviderSourceError(string error)
        {
            if (!string.IsNullOrWhiteSpace(error))
            {
                Debug.LogWarning("[SourceQuickSelectController] Provider reported source error: " + error);
            }

            if (_applyRoutine != null && _sourceProvider != null && _sourceProvider.IsSwitching)
            {
                return;
            }

            SetStatus("Source Invalid", true);
        }

        /// <summary>
        /// The colour changes only if Awake captured a default colour; otherwise only the text is
        /// set.
        /// </summary>
        private void SetStatus(string msg, bool isInvalid = false)
        {
            if (statusText != null)
            {
                statusText.text = msg;

                if (_hasDefaultStatusColor)
                {
                    statusText.color = isInvalid ? invalidStatusColor : _defaultStatusColor;
                }
            }
        }
    }
}

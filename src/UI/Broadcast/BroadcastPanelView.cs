/*
 * A Unity view that holds the broadcast panel's controls and exposes setters for a controller to
 * drive: status text, the YouTube URL, the source-settings button, the mic toggle, a lock overlay
 * and a confirmation modal. Each setter checks its references first, so optional fields left
 * unassigned make the call do nothing. The stream-state overlay is hidden on Awake, enable,
 * disable, destroy and quit, so a lock left on from a start or stop transition never outlives the
 * component's active state. SetStatus reads the controller's live state to decide whether to
 * append diagnostics.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Broadcast
{
    public class BroadcastPanelView : MonoBehaviour
    {
        [SerializeField] private BroadcastPanelController controller;

        [Header("Controls")]
        public Button btnSettings;
        public Button btnSourceSettings;
        public Button btnStart;
        public Button btnStop;
        public Button btnResume;
        public Button btnSetupBroadcast;
        public Toggle micToggle;

        [Header("Status")]
        public TMP_Text statusText;

        [Header("Stream State Blocker (Optional)")]
        [Tooltip("Overlay panel shown while stream controls are locked during start/stop/loading states.")]
        public GameObject streamStateOverlayRoot;
        public TMP_Text streamStateOverlayText;

        [Header("YouTube (Optional)")]
        [Tooltip("Displays the watch/share URL for the created YouTube broadcast.")]
        public TMP_Text youtubeUrlText;
        [Tooltip("Copies the YouTube URL to clipboard (GUIUtility.systemCopyBuffer).")]
        public Button btnCopyYoutubeUrl;
        [Tooltip("Opens the YouTube URL in the system browser.")]
        public Button btnOpenYoutubeUrl;

        [Header("Modal")]
        public BroadcastSettingsModal settingsModal;

        [Header("Confirm Modal (optional)")]
        public GameObject confirmModalRoot;
        public TMP_Text confirmModalText;
        public Button confirmModalContinue;
        public Button confirmModalCancel;

        void Awake()
        {
            // Falls back to a controller on the same GameObject when none is serialized; it may
            // still be null, which SetStatus tolerates.
            if (!controller)
                controller = GetComponent<BroadcastPanelController>();

            SetStreamStateOverlay(false, string.Empty);
        }

        void OnEnable() => SetStreamStateOverlay(false, string.Empty);
        void OnDisable() => SetStreamStateOverlay(false, string.Empty);
        void OnDestroy() => SetStreamStateOverlay(false, string.Empty);
        void OnApplicationQuit() => SetStreamStateOverlay(false, string.Empty);

        public void SetStatus(string msg)
        {
            if (statusText)
            {
                var text = msg ?? string.Empty;

                // Diagnostics are appended only while streaming or live is requested and they are
                // non-blank; for example, msg "Live" with diagnostics "fps 30" shows "Live\nfps
                // 30", while a blank msg shows the diagnostics alone.
                if (controller != null &&
                    controller.IsStreamingOrLiveRequested &&
                    !string.IsNullOrWhiteSpace(controller.CurrentBroadcastDiagnostics))
                {
                    text = string.IsNullOrWhiteSpace(text)
                        ? controller.CurrentBroadcastDiagnostics
                        : text + "\n" + controller.CurrentBroadcastDiagnostics;
                }

                statusText.text = text;
            }
        }

        public void SetYouTubeUrl(string url)
        {
            // The URL label and copy button are shown only for a non-blank URL; the label text is
            // still set, to an empty string for null.
            bool has = !string.IsNullOrWhiteSpace(url);

            if (youtubeUrlText)
            {
                youtubeUrlText.text = url ?? string.Empty;
                youtubeUrlText.gameObject.SetActive(has);
            }

            if (btnCopyYoutubeUrl)
                btnCopyYoutubeUrl.gameObject.SetActive(has);
        }

        /// <summary>Returns the currently displayed YouTube URL, or null if no URL text field is assigned.</summary>
        public string GetYouTubeUrl()
        {
            if (!youtubeUrlText)
                return null;
            return youtubeUrlText.text;
        }

        public void SetSourceSettingsInteractable(bool interactable)
        {
            if (btnSourceSettings)
                btnSourceSettings.interactable = interactable;
        }

        /// <summary>
        /// Changes the toggle without raising onValueChanged, so syncing it from state does not
        /// re-run the mic listeners.
        /// </summary>
        public void SetMicToggleWithoutNotify(bool isOn)
        {
            if (micToggle)
                micToggle.SetIsOnWithoutNotify(isOn);
        }

        /// <summary>
        /// Optional UI guard while transitions are in flight so operators cannot double-trigger Start/Stop.
        /// If no overlay references are assigned, this method safely no-ops.
        /// </summary>
        public void SetStreamStateOverlay(bool visible, string message)
        {
            // The message text is updated even when no overlay root is assigned.
            if (streamStateOverlayText)
                streamStateOverlayText.text = message ?? string.Empty;

            if (!streamStateOverlayRoot)
                return;

            streamStateOverlayRoot.SetActive(visible);

            // A CanvasGroup is added on first use; while visible it blocks raycasts so clicks
            // cannot reach the Start or Stop controls beneath, and when hidden it also turns
            // alpha, interactivity and raycast blocking off.
            var cg = streamStateOverlayRoot.GetComponent<CanvasGroup>();
            if (cg == null)
                cg = streamStateOverlayRoot.AddComponent<CanvasGroup>();

            cg.alpha = visible ? 1f : 0f;
            cg.interactable = visible;
            cg.blocksRaycasts = visible;
        }

        public void ShowSourceSettingsButton(bool show)
        {
            if (btnSourceSettings)
                btnSourceSettings.gameObject.SetActive(show);
        }

        public void ShowConfirm(string message, Action onContinue, Action onCancel = null)
        {
            // If the root or either button is unassigned, onContinue runs at once and onCancel
            // never runs.
            if (!confirmModalRoot || !confirmModalContinue || !confirmModalCancel)
            {
                // Fallback if confirm modal not wired
                onContinue?.Invoke();
                return;
            }

            confirmModalRoot.SetActive(true);
            if (confirmModalText)
                confirmModalText.text = message ?? string.Empty;

            // Clearing earlier listeners stops a repeated ShowConfirm from firing callbacks from a
            // previous prompt; both buttons hide the modal before invoking their callback.
            confirmModalContinue.onClick.RemoveAllListeners();
            confirmModalCancel.onClick.RemoveAllListeners();

            confirmModalContinue.onClick.AddListener(() =>
            {
                confirmModalRoot.SetActive(false);
                onContinue?.Invoke();
            });

            confirmModalCancel.onClick.AddListener(() =>
            {
                confirmModalRoot.SetActive(false);
                onCancel?.Invoke();
            });
        }

        /// <summary>
        /// Hides the modal without invoking either callback.
        /// </summary>
        public void HideConfirm()
        {
            if (confirmModalRoot)
                confirmModalRoot.SetActive(false);
        }
    }
}

/*
 * Shows a modal that reflects the license state: checking, approved, or denied with a button to
 * continue in limited mode. It reads LicenseRuntime when created or enabled. While enabled, it
 * also follows live results through the Connector's OnLicenseValidated event. An approval is shown
 * briefly and then hidden by a timed coroutine, while a denial stays shown with the button.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.Beta.Networking
{
    public class LicenseModalUI : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Connector connector;
        [SerializeField] private GameObject licensedModalCover;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private Button limitedModeButton;
        [SerializeField] private TMP_Text limitedModeButtonText;

        [Header("Checking State")]
        [SerializeField] private string checkingTitle = "Checking License";
        [SerializeField] private string checkingMessage = "Please wait...";

        [Header("Approved State")]
        [SerializeField] private string approvedTitle = "License Approved";
        [SerializeField] private string approvedMessage = "Your license is approved.";
        /// <summary>
        /// This is how many seconds the approval stays visible before HideAfterDelay hides the
        /// cover.
        /// </summary>
        [SerializeField] private float approvedVisibleSeconds = 2f;

        [Header("Denied State")]
        [SerializeField] private string deniedTitle = "Invalid License";
        [SerializeField] private string deniedMessage = "Streaming is unavailable in limited mode.";
        [SerializeField] private string limitedModeButtonLabel = "Continue in Limited Mode";

        /// <summary>
        /// This holds the pending auto-hide of the approval. It is stopped when a newer result
        /// arrives, so it cannot hide a denial shown afterwards.
        /// </summary>
        private Coroutine _hideRoutine;

        private void Awake()
        {
            if (connector == null)
                connector = FindFirstObjectByType<Connector>();

            if (limitedModeButton != null)
            {
                // Listeners are cleared first, so a click calls only UseLimitedMode, replacing any
                // listeners set in the inspector.
                limitedModeButton.onClick.RemoveAllListeners();
                limitedModeButton.onClick.AddListener(UseLimitedMode);
            }

            if (limitedModeButtonText != null)
            {
                limitedModeButtonText.text = limitedModeButtonLabel;
            }

            RefreshFromRuntime();
        }

        private void OnEnable()
        {
            if (connector == null)
                connector = FindFirstObjectByType<Connector>();

            // The handler is subscribed here and removed in OnDisable, so a disabled modal
            // receives no results and the handler is not added twice.
            if (connector != null)
                connector.OnLicenseValidated += HandleLicenseValidated;

            RefreshFromRuntime();
        }

        private void OnDisable()
        {
            if (connector != null)
                connector.OnLicenseValidated -= HandleLicenseValidated;
        }

        /// <summary>
        /// The checks run in order. A check in progress shows the checking state, and no finished
        /// check hides the modal. A license or limited mode also hides it, and otherwise the denial
        /// is shown with the stored reason. This path never shows the approved state, so an earlier
        /// approval does not reappear.
        /// </summary>
        private void RefreshFromRuntime()
        {
            if (LicenseRuntime.ValidationInProgress)
            {
                ShowChecking();
                return;
            }

            if (!LicenseRuntime.ValidationCompleted)
            {
                HideModal();
                return;
            }

            if (LicenseRuntime.IsLicensed || LicenseRuntime.IsLimitedMode)
            {
                HideModal();
                return;
            }

            ShowDenied(LicenseRuntime.DenyReason);
        }

        /// <summary>
        /// Any pending hide is cancelled before the new result is shown.
        /// </summary>
        private void HandleLicenseValidated(bool allowed, string reason, int maxBitrateKbps, long expiresUnix)
        {
            Debug.Log($"[LicenseModalUI] HandleLicenseValidated allowed={allowed} reason={reason}");
            
            if (_hideRoutine != null)
            {
                StopCoroutine(_hideRoutine);
                _hideRoutine = null;
            }

            if (allowed)
            {
                ShowApproved();
                return;
            }

            ShowDenied(reason);
        }

        private void ShowChecking()
        {
            Debug.Log("[LicenseModalUI] Showing checking state.");
            
            if (licensedModalCover != null)
                licensedModalCover.SetActive(true);

            if (titleText != null)
                titleText.text = checkingTitle;

            if (messageText != null)
                messageText.text = checkingMessage;

            if (limitedModeButton != null)
                limitedModeButton.gameObject.SetActive(false);
        }

        private void ShowApproved()
        {
            Debug.Log("[LicenseModalUI] Showing approved state.");
            
            if (licensedModalCover != null)
                licensedModalCover.SetActive(true);

            if (titleText != null)
                titleText.text = approvedTitle;

            if (messageText != null)
                messageText.text = approvedMessage;

            if (limitedModeButton != null)
                limitedModeButton.gameObject.SetActive(false);

            _hideRoutine = StartCoroutine(HideAfterDelay(approvedVisibleSeconds));
        }

        private void ShowDenied(string reason)
        {
            Debug.Log("[LicenseModalUI] Showing denied state.");
            
            if (licensedModalCover != null)
                licensedModalCover.SetActive(true);

            if (titleText != null)
                titleText.text = deniedTitle;

            if (messageText != null)
            {
                // With a reason, the message is the reason, a line break, then deniedMessage.
                // Without one, only deniedMessage is shown.
                string prefix = string.IsNullOrWhiteSpace(reason) ? deniedMessage : reason + "\n" + deniedMessage;
                messageText.text = prefix;
            }

            if (limitedModeButton != null)
                limitedModeButton.gameObject.SetActive(true);
        }

        /// <summary>
        /// WaitForSeconds uses scaled time, so with Time.timeScale at 0 the approval stays visible.
        /// </summary>
        private IEnumerator HideAfterDelay(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            HideModal();
            _hideRoutine = null;
        }

        private void HideModal()
        {
            if (licensedModalCover != null)
                licensedModalCover.SetActive(false);
        }

        /// <summary>
        /// Limited mode is recorded in LicenseRuntime, which keeps CanStream false, and the modal
        /// is hidden. DenyReason keeps the earlier reason.
        /// </summary>
        public void UseLimitedMode()
        {
            LicenseRuntime.UseLimitedMode();
            Debug.Log("[LicenseModalUI] Limited mode selected.");
            HideModal();
        }
    }
}

/*
 * Toast message that styles itself by type, appears at full opacity, waits, fades out and hides.
 * Every Show overload funnels into the three-argument Show, which applies the colours, sets the
 * text and restarts a single coroutine. A new Show stops any running toast, so the latest message
 * replaces it with a fresh timer. Timing uses real time, so toasts still run and fade when
 * Time.timeScale is zero.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Common
{
    public class UiToast : MonoBehaviour
    {
        /// <summary>
        /// Selects the background and text colour pair applied by ApplyStyle.
        /// </summary>
        public enum ToastType
        {
            Info,
            Success,
            Warning,
            Error
        }

        [Header("References")]
        [SerializeField] private GameObject root;
        [SerializeField] private TMP_Text messageText;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image backgroundImage;

        [Header("Behaviour")]
        [SerializeField] private float defaultDuration = 1.25f;

        [Header("Colors")]
        [SerializeField] private Color infoBackground = new Color(0f, 0f, 0f, 0.82f);
        [SerializeField] private Color successBackground = new Color(0.10f, 0.45f, 0.18f, 0.92f);
        [SerializeField] private Color warningBackground = new Color(0.75f, 0.45f, 0.05f, 0.92f);
        [SerializeField] private Color errorBackground = new Color(0.70f, 0.15f, 0.15f, 0.92f);

        [SerializeField] private Color infoText = Color.white;
        [SerializeField] private Color successText = Color.white;
        [SerializeField] private Color warningText = Color.white;
        [SerializeField] private Color errorText = Color.white;

        /// <summary>
        /// The running show coroutine, or null when idle; kept so a new Show can stop the old one.
        /// </summary>
        private Coroutine _routine;

        private void Awake()
        {
            // Starts transparent and inactive so nothing shows until Show is called.
            HideImmediate();
        }

        public void Show(string message)
        {
            Show(message, ToastType.Info, defaultDuration);
        }

        public void Show(string message, ToastType type)
        {
            Show(message, type, defaultDuration);
        }

        public void Show(string message, float duration)
        {
            Show(message, ToastType.Info, duration);
        }

        public void Show(string message, ToastType type, float duration)
        {
            ApplyStyle(type);

            if (messageText != null)
            {
                messageText.text = message;
            }

            if (_routine != null)
            {
                StopCoroutine(_routine);
            }

            // Durations under 0.1 seconds are raised to 0.1 before the routine runs.
            _routine = StartCoroutine(ShowRoutine(Mathf.Max(0.1f, duration)));
        }

        public void HideImmediate()
        {
            // Zeroes alpha and deactivates the root, each only if assigned.
            if (canvasGroup != null)
            {
                canvasGroup.alpha = 0f;
            }

            if (root != null)
            {
                root.SetActive(false);
            }
        }

        private void ApplyStyle(ToastType type)
        {
            if (backgroundImage != null)
            {
                backgroundImage.color = GetBackgroundColor(type);
            }

            if (messageText != null)
            {
                messageText.color = GetTextColor(type);
            }
        }

        private Color GetBackgroundColor(ToastType type)
        {
            switch (type)
            {
                case ToastType.Success: return successBackground;
                case ToastType.Warning: return warningBackground;
                case ToastType.Error: return errorBackground;
                // Info and any unlisted value share the info colours.
                case ToastType.Info:
                default: return infoBackground;
            }
        }

        private Color GetTextColor(ToastType type)
        {
            switch (type)
            {
                case ToastType.Success: return successText;
                case ToastType.Warning: return warningText;
                case ToastType.Error: return errorText;
                case ToastType.Info:
                default: return infoText;
            }
        }

        private IEnumerator ShowRoutine(float duration)
        {
            // Reactivates the root if HideImmediate or an earlier toast left it inactive.
            if (root != null && !root.activeSelf)
            {
                root.SetActive(true);
            }

            if (canvasGroup != null)
            {
                canvasGroup.alpha = 1f;
            }

            // Splits the duration into 65% fully visible and the rest fading, each at least 0.1 s.
            // The default 1.25 gives about 0.81 s visible and a 0.44 s fade; the minimum 0.1 gives
            // 0.1 s and 0.1 s, so the toast lasts 0.2 s.
            float visibleTime = Mathf.Max(0.1f, duration * 0.65f);
            float fadeTime = Mathf.Max(0.1f, duration - visibleTime);

            yield return new WaitForSecondsRealtime(visibleTime);

            // Without a CanvasGroup there is no fade, and the root is deactivated right after the
            // visible time.
            if (canvasGroup != null)
            {
                float t = 0f;
                // Alpha falls linearly from 1 to 0 over fadeTime, advancing once per frame with
                // unscaled time.
                while (t < fadeTime)
                {
                    t += Time.unscaledDeltaTime;
                    canvasGroup.alpha = 1f - Mathf.Clamp01(t / fadeTime);
                    yield return null;
                }

                canvasGroup.alpha = 0f;
            }

            if (root != null)
            {
                root.SetActive(false);
            }

            // Clears the handle so Show knows no toast is running.
            _routine = null;
        }
    }
}

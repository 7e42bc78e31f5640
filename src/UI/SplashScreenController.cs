/*
 * Plays a logo splash and then loads the next scene by name. Awake fills in missing references,
 * sets the start size and makes the logo fully opaque, and Start launches PlaySplash. PlaySplash
 * first grows the logo's sizeDelta from startSize to endSize over zoomDuration, using an
 * overshooting ease and a fading pulse, then snaps it to endSize. Next it fades the CanvasGroup to
 * transparent over fadeDuration and loads the scene. If either reference is missing, it logs an
 * error and stops without loading.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JalriTor.UI
{
    public class SplashScreenController : MonoBehaviour
    {
        [Header("Scene")]
        [SerializeField] private string nextSceneName = "Start";

        [Header("Animation")]
        [SerializeField] private float zoomDuration = 3f;
        [SerializeField] private float fadeDuration = 2f;
        [SerializeField] private Vector2 startSize = new Vector2(1f, 1f);
        [SerializeField] private Vector2 endSize = new Vector2(150f, 150f);

        [Header("References")]
        [SerializeField] private RectTransform logoRect;
        [SerializeField] private CanvasGroup logoCanvasGroup;

        [Header("Pulse Zoom")]
        [SerializeField] private float pulseAmount = 0.08f;
        [SerializeField] private float pulseFrequency = 3.5f;

        /// <summary>
        /// Reset runs in the editor when the component is added or reset, so the references also
        /// fill in within the inspector.
        /// </summary>
        private void Reset()
        {
            TryAutoAssign();
        }

        private void Awake()
        {
            TryAutoAssign();

            if (logoRect != null)
                logoRect.sizeDelta = startSize;

            if (logoCanvasGroup != null)
                logoCanvasGroup.alpha = 1f;
        }

        private void Start()
        {
            StartCoroutine(PlaySplash());
        }

        private void TryAutoAssign()
        {
            if (logoRect == null)
            {
                // This finds an Image anywhere in the loaded scenes, not necessarily under this
                // object, so assign logoRect explicitly when the scene has several.
                Image img = FindFirstObjectByType<Image>();
                if (img != null)
                    logoRect = img.rectTransform;
            }

            if (logoRect != null && logoCanvasGroup == null)
            {
                // An existing CanvasGroup is reused and one is added otherwise, so the fade always
                // has a target.
                logoCanvasGroup = logoRect.GetComponent<CanvasGroup>();
                if (logoCanvasGroup == null)
                    logoCanvasGroup = logoRect.gameObject.AddComponent<CanvasGroup>();
            }
        }

        private IEnumerator PlaySplash()
        {
            if (logoRect == null)
            {
                Debug.LogError("[SplashScreenController] Logo RectTransform is not assigned.");
                yield break;
            }

            if (logoCanvasGroup == null)
            {
                Debug.LogError("[SplashScreenController] Logo CanvasGroup is not assigned.");
                yield break;
            }

            float t = 0f;

            // Driven by scaled Time.deltaTime. With a zoomDuration of zero or less the loop is
            // skipped and the size snaps straight to endSize.
            while (t < zoomDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / zoomDuration);

                // Smooth zoom-in with a little overshoot
                float eased = EaseOutBack(progress);

                // The lerp is unclamped so the ease's overshoot past endSize shows; a clamped lerp
                // would cut it off at endSize.
                Vector2 baseSize = Vector2.LerpUnclamped(startSize, endSize, eased);

                // Subtle pulse that diminishes near the end
                float pulse = 1f + Mathf.Sin(progress * pulseFrequency * Mathf.PI * 2f) * pulseAmount * (1f - progress * 0.35f);

                // With the defaults, the pulse amplitude shrinks from 8% to 5.2%. At progress 1,
                // sin(3.5·2π) = sin(7π) = 0, so the last frame has no pulse.
                logoRect.sizeDelta = baseSize * pulse;

                yield return null;
            }

            // Snaps to the exact target in case the last frame ended off it, for example because
            // of the pulse with other frequencies.
            logoRect.sizeDelta = endSize;

            // Fade out
            t = 0f;
            while (t < fadeDuration)
            {
                t += Time.deltaTime;
                float progress = Mathf.Clamp01(t / fadeDuration);

                logoCanvasGroup.alpha = 1f - progress;

                yield return null;
            }

            // Alpha is forced to exactly zero, in case the last frame left it just above.
            logoCanvasGroup.alpha = 0f;

            // The scene is loaded by name, so it must be included in the build's scene list.
            SceneManager.LoadScene(nextSceneName);
        }

        /// <summary>
        /// The result is 0 at x=0 and 1 at x=1, and above 1 in between near the end. For example,
        /// x=0.8 gives 1 - 2.70158·0.008 + 1.70158·0.04 ≈ 1.046, so with the default sizes the logo
        /// reaches about 156.9 before settling at 150.
        /// </summary>
        private float EaseOutBack(float x)
        {
            float c1 = 1.70158f;
            float c3 = c1 + 1f;
            return 1f + c3 * Mathf.Pow(x - 1f, 3f) + c1 * Mathf.Pow(x - 1f, 2f);
        }
    }
}

/*
 * Scrolls a TextMeshPro label right to left through a viewport. Each LateUpdate compares the
 * text's preferred width with the viewport width. If the text fits and onlyScrollIfOverflowing is
 * set, the label is pinned at x = 0; otherwise it waits startDelay, moves left at pixelsPerSecond
 * and jumps back to the viewport's right edge once it has fully passed. All timing uses unscaled
 * time, so the text keeps moving when Time.timeScale is zero.
 */
using UnityEngine;
using TMPro;

namespace JalriTor.UI.Broadcast
{
    public class ScrollingTextMarquee : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private RectTransform textRect;
        [SerializeField] private TMP_Text textLabel;
        [SerializeField] private RectTransform viewportRect;

        [Header("Scroll")]
        [SerializeField] private float pixelsPerSecond = 120f;
        [SerializeField] private float startDelay = 0.5f;
        [SerializeField] private float endGapPixels = 80f;
        [SerializeField] private bool onlyScrollIfOverflowing = true;

        private float _delayTimer;
        private bool _isWaiting = true;

        private void Awake()
        {
            if (textRect == null && textLabel != null)
                textRect = textLabel.rectTransform;

            if (textLabel == null && textRect != null)
                textLabel = textRect.GetComponent<TMP_Text>();

            // With no viewport assigned, the component's own RectTransform serves as the viewport.
            if (viewportRect == null)
            {
                RectTransform maybeParent = transform as RectTransform;
                if (maybeParent != null)
                    viewportRect = maybeParent;
            }
        }

        private void OnEnable()
        {
            ResetToStart();
        }

        private void LateUpdate()
        {
            if (textRect == null || textLabel == null || viewportRect == null)
                return;

            if (!gameObject.activeInHierarchy)
                return;

            float viewportWidth = viewportRect.rect.width;
            float preferredWidth = GetPreferredWidth();

            // Text that fits is parked at x = 0 every frame, and the wait timer is left as it is.
            if (onlyScrollIfOverflowing && preferredWidth <= viewportWidth)
            {
                textRect.anchoredPosition = new Vector2(0f, textRect.anchoredPosition.y);
                return;
            }

            if (_isWaiting)
            {
                _delayTimer -= Time.unscaledDeltaTime;
                if (_delayTimer <= 0f)
                    _isWaiting = false;

                return;
            }

            Vector2 pos = textRect.anchoredPosition;
            pos.x -= pixelsPerSecond * Time.unscaledDeltaTime;
            textRect.anchoredPosition = pos;

            // When the text has fully left the viewport, reset from the right.
            float resetX = -preferredWidth - endGapPixels;

            if (textRect.anchoredPosition.x <= resetX)
            {
                ResetToStart();
            }
        }

        public void ResetToStart()
        {
            if (textRect == null || viewportRect == null)
                return;

            float viewportWidth = viewportRect.rect.width;
            textRect.anchoredPosition = new Vector2(viewportWidth, textRect.anchoredPosition.y);

            _delayTimer = startDelay;
            _isWaiting = true;
        }

        /// <summary>
        /// A layout pass is forced first so the viewport width used for the new start position is
        /// current.
        /// </summary>
        public void RefreshAndRestart()
        {
            Canvas.ForceUpdateCanvases();
            ResetToStart();
        }

        private float GetPreferredWidth()
        {
            if (textLabel == null)
                return 0f;

            // The 10000 width limit keeps the text from wrapping, so x is its single-line width.
            return textLabel.GetPreferredValues(textLabel.text, 10000f, textLabel.fontSize).x;
        }
    }
}

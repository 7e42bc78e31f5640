/*
 * Abstract base for player card views. Awake wires the button to HandleClicked. Bind stores a
 * PlayerCardContext and a click callback, fills the shared name, subtitle and image, then calls
 * RefreshUI so each subclass fills its own fields. Because RefreshUI runs last, a subclass can
 * overwrite what the base wrote.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Common.PlayerCards
{
    public abstract class PlayerCardUIBase : MonoBehaviour
    {
        [Header("Common")]
        [SerializeField] protected Button clickButton;
        [SerializeField] protected TMP_Text nameText;
        [SerializeField] protected TMP_Text subtitleText;
        [SerializeField] protected Image profileImage;
        [SerializeField] protected Sprite fallbackProfileSprite;

        private PlayerCardContext _context;
        private Action<PlayerCardContext> _clickAction;

        public PlayerCardContext Context => _context;

        protected virtual void Awake()
        {
            // Uses a Button on the same GameObject when none is assigned.
            if (clickButton == null)
            {
                clickButton = GetComponent<Button>();
            }

            if (clickButton != null)
            {
                // Removing before adding keeps HandleClicked registered only once.
                clickButton.onClick.RemoveListener(HandleClicked);
                clickButton.onClick.AddListener(HandleClicked);
            }
        }

        /// <summary>
        /// A null context is allowed: the shared texts become empty and RefreshUI receives null.
        /// </summary>
        public virtual void Bind(PlayerCardContext context, Action<PlayerCardContext> clickAction = null)
        {
            _context = context;
            _clickAction = clickAction;

            if (nameText != null)
            {
                nameText.text = context != null ? context.fullName : string.Empty;
            }

            if (subtitleText != null)
            {
                subtitleText.text = context != null ? context.GetSubtitle() : string.Empty;
            }

            ApplyProfileImage(context != null ? context.profileImagePath : string.Empty);
            RefreshUI(context);
        }

        protected virtual void ApplyProfileImage(string imagePath)
        {
            if (profileImage == null)
            {
                return;
            }

            // The image is hidden only when there is no fallback sprite and the path is blank; a
            // non-blank path keeps it enabled. Only whether the path is blank is checked here.
            profileImage.sprite = fallbackProfileSprite;
            profileImage.enabled = fallbackProfileSprite != null;

            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                profileImage.enabled = true;
            }
        }

        protected virtual void HandleClicked()
        {
            // Passes the stored context, which is null if Bind was given null; nothing happens
            // until a callback is bound.
            _clickAction?.Invoke(_context);
        }

        /// <summary>
        /// Subclasses fill their own fields here and must handle a null context.
        /// </summary>
        protected abstract void RefreshUI(PlayerCardContext context);
    }
}

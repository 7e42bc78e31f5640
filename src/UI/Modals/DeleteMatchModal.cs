/*
 * A delete-confirmation dialog. The buttons are wired once in Awake, and Show stores the
 * callbacks, sets the text and activates the object. Title and message are used as given, null
 * included. Either button hides the dialog before running its callback.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Modals
{
    public class DeleteMatchModal : MonoBehaviour
    {
        [Header("UI")]
        public TMP_Text titleText;
        public TMP_Text bodyText;
        public Button cancelButton;
        public Button confirmButton;

        Action _onConfirm;
        Action _onCancel;

        /// <summary>
        /// Listeners are added only here, so each click runs one handler even after many Show
        /// calls.
        /// </summary>
        void Awake()
        {
            if (cancelButton != null) cancelButton.onClick.AddListener(Cancel);
            if (confirmButton != null) confirmButton.onClick.AddListener(Confirm);
        }

        public void Show(string title, string message, Action onConfirm, Action onCancel)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;

            if (titleText != null) titleText.text = title;
            if (bodyText != null) bodyText.text = message;

            // If the object starts inactive, activating it here runs Awake, so the buttons are
            // wired before any click.
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        void Cancel()
        {
            Hide();
            _onCancel?.Invoke();
        }

        /// <summary>
        /// Hiding first lets the confirm callback refresh or reopen the UI without this dialog
        /// staying on top.
        /// </summary>
        void Confirm()
        {
            Hide();
            _onConfirm?.Invoke();
        }
    }
}

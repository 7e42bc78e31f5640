/*
 * A confirmation dialog that shows a title and message and runs one of two callbacks. The buttons
 * are wired once in Awake, and Show only swaps the callbacks before making the dialog visible. If
 * the object starts inactive, that first activation runs Awake, so the buttons are wired before
 * any click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace JalriTor.UI.Modals
{
    public class ConfirmMatchCompleteModal : MonoBehaviour
    {
        [Header("UI")]
        public TMP_Text titleText;
        public TMP_Text bodyText;
        public Button cancelButton;
        public Button confirmButton;

        Action _onConfirm;
        Action _onCancel;

        void Awake()
        {
            // Wire buttons ONCE here for safety
            if (cancelButton != null) cancelButton.onClick.AddListener(Cancel);
            // Because wiring happens only here, Show must not add listeners itself, or each click
            // would run more than once.
            if (confirmButton != null) confirmButton.onClick.AddListener(Confirm);
        }

        public void Show(string title, string message, Action onConfirm, Action onCancel)
        {
            _onConfirm = onConfirm;
            _onCancel = onCancel;

            // A null title becomes "Confirm" and a null message becomes empty.
            if (titleText != null) titleText.text = title ?? "Confirm";
            if (bodyText != null) bodyText.text = message ?? "";

            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        /// <summary>
        /// The dialog hides before the callback runs, so the callback can call Show again and
        /// reopen it.
        /// </summary>
        void Cancel()
        {
            Hide();
            _onCancel?.Invoke();
        }

        void Confirm()
        {
            Hide();
            _onConfirm?.Invoke();
        }
    }
}

/*
 * A confirmation dialog whose buttons are rewired on every Show, so only the callbacks from the
 * latest call run. It toggles a separate root panel when one is set, and otherwise its own
 * GameObject.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System;

namespace JalriTor.UI.Modals
{
    public class ConfirmStopMatchModal : MonoBehaviour
    {
        /// <summary>
        /// When assigned, this panel is shown and hidden instead of the component's own GameObject,
        /// so this script can stay active while the panel is hidden.
        /// </summary>
        public GameObject root;             // panel root
        public TMP_Text titleText;
        public TMP_Text messageText;
        public Button btnConfirm;
        public Button btnCancel;

        Action _onConfirm, _onCancel;

        public void Show(string title, string message, Action onConfirm, Action onCancel)
        {
            _onConfirm = onConfirm; _onCancel = onCancel;
            if (titleText) titleText.text = title;
            if (messageText) messageText.text = message;

            // Resetting runtime listeners on each Show keeps clicks from running callbacks
            // captured by earlier calls.
            btnConfirm.onClick.RemoveAllListeners();
            // Each handler hides first and then invokes, so the callback can open this dialog
            // again.
            btnConfirm.onClick.AddListener(() => { Hide(); _onConfirm?.Invoke(); });

            btnCancel.onClick.RemoveAllListeners();
            btnCancel.onClick.AddListener(() => { Hide(); _onCancel?.Invoke(); });

            if (root) root.SetActive(true); else gameObject.SetActive(true);
        }

        public void Hide()
        {
            if (root) root.SetActive(false); else gameObject.SetActive(false);
        }
    }
}

/*
 * One row of the recent-matches list. Bind sets the title and meta text, works out a status badge
 * and an open-button label from the completion flag and session status, and sends button clicks to
 * callbacks supplied by the caller. Bind can be called again on the same row. Each call replaces
 * the callbacks and resets the button listeners, so only the latest binding responds.
 */
using JalriTor.Core.Model;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.EmptyState
{
    public class RecentMatchRowView : MonoBehaviour
    {
        [Header("UI")]
        public TMP_Text mainText;
        public TMP_Text metaText;
        public TMP_Text statusText;

        [Header("Buttons")]
        public Button openButton;
        public TMP_Text openButtonText;
        public Button deleteButton;

        /// <summary>
        /// The listeners call through these fields, so a later Bind switches targets without
        /// leaving earlier callbacks attached.
        /// </summary>
        Action _onOpen;
        Action _onDelete;

        public void Bind(
            string main,
            string meta,
            SessionStatus sessionStatus,
            bool isCompleted,
            Action onOpen,
            Action onDelete)
        {
            _onOpen = onOpen;
            _onDelete = onDelete;

            // Null text becomes empty, so a previous binding's text never stays behind.
            if (mainText != null) mainText.text = main ?? string.Empty;
            if (metaText != null) metaText.text = meta ?? string.Empty;

            string row_status;
            string buttonLabel;

            // The completion flag wins over status: a match flagged completed while its status is
            // still Live shows COMPLETED with a Scorecard button.
            if (isCompleted || sessionStatus == SessionStatus.Completed)
            {
                row_status = "COMPLETED";
                buttonLabel = "Scorecard";
            }
            else
            {
                switch (sessionStatus)
                {
                    case SessionStatus.Live:
                        row_status = "IN PROGRESS";
                        buttonLabel = "Resume";
                        break;
                    case SessionStatus.Paused:
                        row_status = "PAUSED";
                        buttonLabel = "Resume";
                        break;
                    case SessionStatus.Archived:
                        row_status = "ARCHIVED";
                        buttonLabel = "Scorecard";
                        break;
                    // Draft and any status not listed above get the DRAFT badge and an "Open"
                    // button.
                    default:
                        row_status = "DRAFT";
                        buttonLabel = "Open";
                        break;
                }
            }

            if (statusText != null)
                statusText.text = row_status;

            if (openButtonText != null)
                openButtonText.text = buttonLabel;

            if (openButton != null)
            {
                // Removing runtime listeners first stops a rebound row from firing both the old
                // and new handlers.
                openButton.onClick.RemoveAllListeners();
                openButton.onClick.AddListener(() => _onOpen?.Invoke());
            }

            if (deleteButton != null)
            {
                deleteButton.onClick.RemoveAllListeners();
                deleteButton.onClick.AddListener(() => _onDelete?.Invoke());
            }
        }

        // Kept for compatibility with any old callers.
        public void Bind(string main, string meta, Action onOpen, Action onDelete)
        {
            // Defaults to Draft and not completed, so these rows always show DRAFT with an "Open"
            // button.
            Bind(main, meta, SessionStatus.Draft, false, onOpen, onDelete);
        }
    }
}

/*
 * Highlight captured on the device before upload. Its fields mirror SaveHighlightItem and are
 * copied into it when submitting.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class LocalHighlightDraft
    {
        public string highlightId;
        public string title;
        public string eventType;
        public string sport;
        public string player;
        public string team;
        public List<string> tags = new List<string>();

        public float startSeconds;
        public float endSeconds;

        public string capturedThumbnailBase64;

        /// <summary>
        /// Clamped at zero, so start 15 with end 12.5 gives 0 rather than -2.5.
        /// </summary>
        public float DurationSeconds => Math.Max(0f, endSeconds - startSeconds);
    }
}

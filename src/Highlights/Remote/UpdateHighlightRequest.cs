/*
 * PATCH body for editing a highlight, plus the reply type used by delete. UpdateHighlight sends
 * this through the client.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class UpdateHighlightRequest
    {
        public string title;
        public string eventType;
        public string sport;
        public string player;
        public string team;
        public List<string> tags = new List<string>();
        public float? startSeconds;
        public float? endSeconds;
    }

    /// <summary>
    /// For any 2xx delete reply the client sets success to true and fills a missing highlightId.
    /// </summary>
    [Serializable]
    public class DeleteHighlightResponse
    {
        public bool success;
        public string highlightId;
    }
}

/*
 * Body of the batch save POST: the match-level identity and source video are sent once, followed
 * by one item per highlight.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class SaveHighlightsRequest
    {
        public string userId;
        public string youtubeChannelId;
        public string matchId;
        public string sourceVideoId;
        public string sourceWatchUrl;

        public List<SaveHighlightItem> highlights = new List<SaveHighlightItem>();
    }

    /// <summary>
    /// Payload for one highlight, filled field by field from a LocalHighlightDraft. The thumbnail
    /// travels inline as Base64 text.
    /// </summary>
    [Serializable]
    public class SaveHighlightItem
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
    }
}

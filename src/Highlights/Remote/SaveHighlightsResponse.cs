/*
 * Save reply that splits results into accepted and rejected lists. HighlightSyncManager drops only
 * the queued drafts whose IDs appear in accepted.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class SaveHighlightsResponse
    {
        public bool success;
        public string matchId;
        public List<AcceptedHighlight> accepted = new List<AcceptedHighlight>();
        public List<RejectedHighlight> rejected = new List<RejectedHighlight>();
    }

    [Serializable]
    public class AcceptedHighlight
    {
        public string highlightId;
        public string youtubeStartUrl;
        public string remoteThumbnailUrl;
    }

    [Serializable]
    public class RejectedHighlight
    {
        public string highlightId;
        public string error;
    }
}

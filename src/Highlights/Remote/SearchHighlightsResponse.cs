/*
 * Search reply. JsonUtility maps fields by exact name, so RemoteHighlightRecord's snake_case
 * fields bind only to snake_case keys in the JSON. youtubeStartUrl stays camelCase and binds only
 * to a key spelled that way.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class SearchHighlightsResponse
    {
        public bool success;
        public List<RemoteHighlightRecord> items = new List<RemoteHighlightRecord>();
    }

    [Serializable]
    public class RemoteHighlightRecord
    {
        public string highlight_id;
        public string user_id;
        public string youtube_channel_id;
        public string match_id;
        public string title;
        public string event_type;
        public string sport;
        public string player;
        public string team;
        public List<string> tags = new List<string>();
        public float start_seconds;
        public float end_seconds;
        public float duration_seconds;
        public string source_video_id;
        public string source_watch_url;
        public string remote_thumbnail_url;
        public string created_at;
        public string updated_at;

        public string youtubeStartUrl;
    }
}

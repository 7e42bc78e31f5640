/*
 * Body of the match registration POST, serialized by JsonUtility, so each field name becomes a
 * JSON key. Start and end times are carried as strings.
 */
using System;

namespace JalriTor.Highlights.Remote
{
    [Serializable]
    public class RegisterMatchRequest
    {
        public string matchId;
        public string userId;
        public string sport;
        public string title;
        public string clubId;
        public string clubName;
        public string youtubeVideoId;
        public string youtubeVideoUrl;
        public string youtubeChannelId;
        public string startedUtc;
        public string endedUtc;
    }
}

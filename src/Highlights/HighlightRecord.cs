/*
 * Serializable data for one highlight: what it shows, where it came from, its local files and clip
 * range, and its YouTube, registry, remote-processing and feature-request state.
 * HighlightPublishCoordinator fills the upload and feature fields after its server calls.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights
{
    [Serializable]
    public class HighlightRecord
    {
        public string id;                 // local unique id
        public string highlightId;        // external/client id if any
        /// <summary>
        /// HighlightPublishCoordinator sends this to the server as its enum name via ToString.
        /// </summary>
        public SportType sportType;
        public string eventType;
        public string title;
        public string description;

        // Source context
        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;
        public string teamA;
        public string teamB;
        /// <summary>
        /// The lists start empty rather than null on newly constructed instances.
        /// </summary>
        public List<string> players = new List<string>();

        // Local media
        public string sourceSceneName;
        public string sourceModuleName;
        public string videoFilePath;
        public string thumbnailFilePath;

        // Import/clip data
        public double clipStartSeconds;
        public double clipEndSeconds;
        public double durationSeconds;

        // Metadata
        public string createdUtc;

        // Publishing
        public List<string> tags = new List<string>();
        public bool isFavorite;
        public bool uploadedToYouTube;
        public string youtubeVideoId;
        public string youtubeVideoUrl;
        public string youtubeChannelId;
        public string youtubeChannelTitle;
        public string youtubePrivacyStatus;
        public string uploadedByUserId;
        public string uploadedByDisplayName;
        /// <summary>
        /// Timestamps are kept as strings; the coordinator writes them in round-trip "o" format.
        /// </summary>
        public string uploadedUtc;

        // PriveNor server registry
        public string serverRegistryId;     // returned from server/database after upload registration
        /// <summary>
        /// New records count as local by default, and isRemoteRecord starts false.
        /// </summary>
        public bool isLocalRecord = true;
        public bool isRemoteRecord;

        // Resolved source video
        public string sourceVideoId;
        public string sourceVideoUrl;

        // Remote highlights pipeline
        public string remoteJobId;
        public string remoteProcessingStatus;
        public string remoteClipUrl;
        public string remoteThumbnailUrl;
        public string remoteError;
        public string remoteSubmittedUtc;
        public string remoteCompletedUtc;

        // UI state
        public bool featureRequestedOnPriveNor;
        public string featureRequestedUtc;
        public string featureRequestStatus;
        /// <summary>
        /// The shown code sets uploadStatus to "Uploading", "Uploaded" or "Failed", and empties
        /// uploadError on a successful registration.
        /// </summary>
        public string uploadStatus;
        public string uploadError;
    }
}

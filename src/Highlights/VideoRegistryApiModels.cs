/*
 * Defines the serializable shapes exchanged with a video registry for uploaded YouTube videos: a
 * registration request and its response, a feature request and its response, and a search
 * response. VideoRegistryRecordDto repeats every register-request field and adds a recordId and
 * creation and update times. All timestamps are plain strings.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights
{
    [Serializable]
    public class VideoRegistryRegisterRequest
    {
        /// <summary>
        /// These fields identify the uploader and club, as copied into the stored record.
        /// </summary>
        public string uploadedByUserId;
        public string uploadedByDisplayName;
        public string clubId;
        public string clubName;

        /// <summary>
        /// These fields identify the uploaded YouTube video and the channel that holds it.
        /// </summary>
        public string youtubeChannelId;
        public string youtubeChannelTitle;
        public string youtubeVideoId;
        public string youtubeVideoUrl;
        public string youtubePrivacyStatus;

        public string title;
        public string description;
        public string sportType;
        public string eventType;
        /// <summary>
        /// localHighlightId ties the registry entry back to the highlight it came from on this
        /// side.
        /// </summary>
        public string localHighlightId;

        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;

        public string sourceSceneName;
        public string sourceModuleName;

        /// <summary>
        /// A feature request on PriveNor travels with the registration, together with its request
        /// time and status.
        /// </summary>
        public bool featureRequestedOnPriveNor;
        public string featureRequestedUtc;
        public string featureRequestStatus;
        public string uploadedUtc;

        /// <summary>
        /// Tags start as an empty list, so a new request never serializes a null tag list.
        /// </summary>
        public List<string> tags = new List<string>();
    }

    [Serializable]
    public class VideoRegistryRegisterResponse
    {
        /// <summary>
        /// A failed call is reported through success and error. recordId carries the stored
        /// record's id.
        /// </summary>
        public bool success;
        public string recordId;
        public string error;
    }

    [Serializable]
    public class VideoFeatureRequest
    {
        /// <summary>
        /// recordId names the record to feature. It shares its name with the id in the register
        /// response and the record DTO.
        /// </summary>
        public string recordId;
        public string requestedByUserId;
        public string requestedByDisplayName;
        public string requestedUtc;
    }

    [Serializable]
    public class VideoFeatureResponse
    {
        public bool success;
        /// <summary>
        /// status is returned as a free string. Nothing here restricts its values.
        /// </summary>
        public string status;
        public string error;
    }

    [Serializable]
    public class VideoSearchResponse
    {
        public bool success;
        public int total;
        public string error;
        /// <summary>
        /// items starts empty, so a response with no results still has an iterable list.
        /// </summary>
        public List<VideoRegistryRecordDto> items = new List<VideoRegistryRecordDto>();
    }

    [Serializable]
    public class VideoRegistryRecordDto
    {
        public string recordId;
        public string uploadedByUserId;
        public string uploadedByDisplayName;
        public string clubId;
        public string clubName;

        public string youtubeChannelId;
        public string youtubeChannelTitle;
        public string youtubeVideoId;
        public string youtubeVideoUrl;
        public string youtubePrivacyStatus;

        public string title;
        public string description;
        public string sportType;
        public string eventType;
        public string localHighlightId;

        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;

        public string sourceSceneName;
        public string sourceModuleName;

        public bool featureRequestedOnPriveNor;
        public string featureRequestedUtc;
        public string featureRequestStatus;
        public string uploadedUtc;
        /// <summary>
        /// createdUtc and updatedUtc appear only on stored records and are never sent in the
        /// register request.
        /// </summary>
        public string createdUtc;
        public string updatedUtc;

        public List<string> tags = new List<string>();
    }
}

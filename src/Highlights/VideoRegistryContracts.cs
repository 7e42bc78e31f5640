/*
 * Defines serializable contracts for submitting a highlight clip job and for searching remote
 * highlights. A submit request describes a clip cut from a source video by start and end seconds,
 * together with match, team, player and requester details. Its response returns a jobId and a
 * status. A search request carries optional filters and paging, and each RemoteHighlightDto
 * repeats the submitted fields and adds clip and thumbnail URLs, a per-item status and error, and
 * a completion time.
 */
using System;
using System.Collections.Generic;

namespace JalriTor.Highlights
{
    // ============================================================
    // JOB SUBMIT CONTRACT
    // ============================================================
    [Serializable]
    public class HighlightJobSubmitRequest
    {
        public string localHighlightId;
        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;
        public string sportType;
        public string eventType;

        public string title;
        public string description;

        public string teamA;
        public string teamB;
        /// <summary>
        /// players and tags start as empty lists, so they are never null on a newly built request.
        /// </summary>
        public List<string> players = new List<string>();

        public List<string> tags = new List<string>();

        /// <summary>
        /// The clip bounds are seconds within the source video. durationSeconds is a separate
        /// field, and nothing here keeps it equal to end minus start: a clip from 12.5 to 20 would
        /// carry 7.5.
        /// </summary>
        public double clipStartSeconds;
        public double clipEndSeconds;
        public double durationSeconds;

        public string sourceVideoId;
        public string sourceVideoUrl;

        public string requestedByUserId;
        public string requestedByDisplayName;
        public string clubId;
        public string clubName;
        public string submittedUtc;
    }

    [Serializable]
    public class HighlightJobSubmitResponse
    {
        public bool success;
        /// <summary>
        /// jobId identifies the submitted job, and the same name reappears on each
        /// RemoteHighlightDto.
        /// </summary>
        public string jobId;
        public string status;
        public string error;
    }

    // ============================================================
    // SEARCH CONTRACT
    // ============================================================
    [Serializable]
    public class HighlightSearchRequest
    {
        /// <summary>
        /// The filter strings stay null unless they are set.
        /// </summary>
        public string q;
        public string sport;
        public string clubId;
        public string matchId;

        /// <summary>
        /// Unless they are changed, requests ask for page 1 with a page size of 100.
        /// </summary>
        public int page = 1;
        public int pageSize = 100;
    }

    [Serializable]
    public class HighlightSearchResponse
    {
        public bool success;
        public List<RemoteHighlightDto> items = new List<RemoteHighlightDto>();
        public int total;
        public string error;
    }

    [Serializable]
    public class RemoteHighlightDto
    {
        /// <summary>
        /// jobId links a search result back to the job submission that produced it.
        /// </summary>
        public string jobId;
        public string localHighlightId;

        public string matchId;
        public string matchTitle;
        public string competitionName;
        public string venueName;
        public string sportType;
        public string eventType;

        public string title;
        public string description;
        public string teamA;
        public string teamB;
        public List<string> players = new List<string>();
        public List<string> tags = new List<string>();

        public double clipStartSeconds;
        public double clipEndSeconds;
        public double durationSeconds;

        public string sourceVideoId;
        public string sourceVideoUrl;

        /// <summary>
        /// clipUrl and thumbnailUrl exist only on remote results and are not part of the submit
        /// request.
        /// </summary>
        public string clipUrl;
        public string thumbnailUrl;

        /// <summary>
        /// This per-item status and error are separate from the response-level success and error.
        /// </summary>
        public string status;
        public string error;
        public string submittedUtc;
        public string completedUtc;

        public string requestedByUserId;
        public string requestedByDisplayName;
        public string clubId;
        public string clubName;
    }
}

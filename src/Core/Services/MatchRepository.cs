using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using JalriTor.Core.Model;

namespace JalriTor.Core.Services
{
    /// <summary>
    /// Creates, saves, loads and lists matches; the files themselves are written by SaveService.
    /// </summary>
    public static class MatchRepository
    {
        /// <summary>
        /// Raised with the match id after every save, on the calling thread.
        /// </summary>
        public static event Action<string> OnMatchSaved;

        /// <summary>
        /// The JSON of each match saved in this run. Save writes the file on a pool thread, so
        /// loads read this copy and never see an older file.
        /// </summary>
        private static readonly Dictionary<string, string> SavedJson = new Dictionary<string, string>();

        [Serializable]
        public class MatchSummary
        {
            public string matchId;
            public string teamA;
            public string teamB;
            public string venue;
            public string dateIso;
            public string matchType;
            public int limitedOvers;
            public string status;
            public bool isCompleted;
            public string startedUtcIso;
            public string lastOpenedUtcIso;
            public string lastSavedUtcIso;
            public string completedUtcIso;

            /// <summary>
            /// An unknown status string reads as Draft.
            /// </summary>
            public SessionStatus ParsedStatus =>
                Enum.TryParse(status, true, out SessionStatus parsed) ? parsed : SessionStatus.Draft;
        }

        public static Match CreateNewMatch(
            MatchType matchType,
            string venue,
            DateTime matchDate,
            string teamAName,
            List<string> teamAPlayers,
            string teamBName,
            List<string> teamBPlayers,
            int limitedOvers,
            string teamAClubName = "",
            string teamBClubName = "",
            string teamAClubId = "",
            string teamBClubId = "")
        {
            var teamA = new Team(teamAName, teamAPlayers, teamAClubName, teamAClubId);
            var teamB = new Team(teamBName, teamBPlayers, teamBClubName, teamBClubId);
            return new Match(matchType, venue, matchDate, teamA, teamB, limitedOvers);
        }

        /// <summary>
        /// Queues the write; only the newest state of each match reaches the file.
        /// </summary>
        public static void Save(Match match)
        {
            if (!Remember(match)) return;
            SaveService.SaveMatchQueued(match);
            OnMatchSaved?.Invoke(match.MatchId);
        }

        /// <summary>
        /// Writes the file before returning.
        /// </summary>
        public static void SaveImmediate(Match match)
        {
            if (!Remember(match)) return;
            SaveService.SaveMatch(match);
            OnMatchSaved?.Invoke(match.MatchId);
        }

        private static bool Remember(Match match)
        {
            if (match == null || string.IsNullOrWhiteSpace(match.MatchId))
            {
                Debug.LogWarning("MatchRepository: cannot save a null match or one without MatchId.");
                return false;
            }

            match.MarkSaved();
            SavedJson[match.MatchId] = JsonUtility.ToJson(match, true);
            return true;
        }

        public static bool TryLoadMatch(string matchId, out Match match)
        {
            match = null;
            if (string.IsNullOrWhiteSpace(matchId)) return false;

            if (SavedJson.TryGetValue(matchId, out string json))
            {
                match = JsonUtility.FromJson<Match>(json);
                return match != null;
            }

            return SaveService.TryLoadMatch(matchId, out match);
        }

        /// <summary>
        /// Loads a match only if it can still be scored: not completed and not archived.
        /// </summary>
        public static bool TryResumeMatch(string matchId, out Match match)
        {
            if (TryLoadMatch(matchId, out match) && match.IsResumable())
                return true;

            match = null;
            return false;
        }

        public static bool DeleteMatch(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return false;

            bool known = SavedJson.Remove(matchId);
            return SaveService.DeleteMatch(matchId) || known;
        }

        /// <summary>
        /// Newest save first. Files that fail to load are skipped.
        /// </summary>
        public static List<MatchSummary> ListSavedMatchSummaries(bool includeArchived, int limit)
        {
            var summaries = new List<MatchSummary>();
            foreach (string id in SaveService.ListSavedMatchIds())
            {
                if (!TryLoadMatch(id, out Match match)) continue;
                if (!includeArchived && match.SessionStatus == SessionStatus.Archived) continue;
                summaries.Add(ToSummary(match));
            }

            return summaries
                .OrderByDescending(s => s.lastSavedUtcIso ?? "", StringComparer.Ordinal)
                .Take(Mathf.Max(0, limit))
                .ToList();
        }

        private static MatchSummary ToSummary(Match match)
        {
            return new MatchSummary
            {
                matchId = match.MatchId,
                teamA = TeamDisplayNameResolver.ForTeam(match.TeamA, "Team A"),
                teamB = TeamDisplayNameResolver.ForTeam(match.TeamB, "Team B"),
                venue = match.Venue,
                dateIso = match.MatchDateIso,
                matchType = match.MatchType.ToString(),
                limitedOvers = match.LimitedOvers,
                status = match.SessionStatus.ToString(),
                isCompleted = match.IsCompleted,
                startedUtcIso = match.StartedUtcIso,
                lastOpenedUtcIso = match.LastOpenedUtcIso,
                lastSavedUtcIso = match.LastSavedUtcIso,
                completedUtcIso = match.CompletedUtcIso
            };
        }
    }
}

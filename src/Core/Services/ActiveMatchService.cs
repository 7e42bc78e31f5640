using System;
using System.Linq;
using UnityEngine;
using JalriTor.Core.Model;

namespace JalriTor.Core.Services
{
    /// <summary>
    /// Remembers the id of the match being scored, in PlayerPrefs, so it survives a restart.
    /// </summary>
    public static class ActiveMatchService
    {
        private const string StorageKey = "JALRITOR_ACTIVE_MATCH_ID";

        /// <summary>
        /// Raised with the new id, or an empty string when cleared.
        /// </summary>
        public static event Action<string> OnActiveMatchChanged;

        public static string GetActiveMatchId()
        {
            return PlayerPrefs.GetString(StorageKey, string.Empty);
        }

        public static bool HasActiveMatch()
        {
            return !string.IsNullOrWhiteSpace(GetActiveMatchId());
        }

        public static bool IsActive(string matchId)
        {
            return !string.IsNullOrWhiteSpace(matchId) &&
                   string.Equals(GetActiveMatchId(), matchId, StringComparison.Ordinal);
        }

        public static void SetActive(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId))
            {
                ClearActive();
                return;
            }

            if (IsActive(matchId)) return;

            PlayerPrefs.SetString(StorageKey, matchId);
            PlayerPrefs.Save();
            OnActiveMatchChanged?.Invoke(matchId);
        }

        public static void ClearActive()
        {
            if (!PlayerPrefs.HasKey(StorageKey)) return;

            PlayerPrefs.DeleteKey(StorageKey);
            PlayerPrefs.Save();
            OnActiveMatchChanged?.Invoke(string.Empty);
        }

        /// <summary>
        /// Marks the active match paused, writes it and clears the pointer; the match then shows
        /// as a recovery candidate.
        /// </summary>
        public static void PauseActive()
        {
            if (TryLoadActive(out Match match) && match.IsResumable())
            {
                match.MarkPaused();
                MatchRepository.SaveImmediate(match);
            }

            ClearActive();
        }

        public static bool TryLoadActive(out Match match)
        {
            match = null;
            string matchId = GetActiveMatchId();
            return !string.IsNullOrWhiteSpace(matchId) && MatchRepository.TryLoadMatch(matchId, out match);
        }

        /// <summary>
        /// Clears a pointer whose match is missing, completed or archived. Returns true only when
        /// a resumable active match remains.
        /// </summary>
        public static bool TryRepairActiveState()
        {
            if (!HasActiveMatch()) return false;
            if (TryLoadActive(out Match match) && match.IsResumable()) return true;

            ClearActive();
            return false;
        }

        /// <summary>
        /// The most recently saved live or paused match that is not the active one.
        /// </summary>
        public static bool TryGetRecoveryCandidate(out MatchRepository.MatchSummary summary)
        {
            summary = MatchRepository.ListSavedMatchSummaries(includeArchived: false, limit: int.MaxValue)
                .FirstOrDefault(s => !s.isCompleted && !IsActive(s.matchId) &&
                                     (s.ParsedStatus == SessionStatus.Live || s.ParsedStatus == SessionStatus.Paused));
            return summary != null;
        }
    }
}

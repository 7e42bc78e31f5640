/*
 * Describes one match: its teams, venue, date, over limit and innings list, plus a session
 * lifecycle moving between Draft, Live, Paused, Completed and Archived. The Mark methods stamp UTC
 * times as second-precision ISO strings and update the status. MarkCompleted also raises a static
 * event, so listeners learn of any finished match. Every field is either private with a getter or
 * public, so JsonUtility can save and restore the whole object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.Core.Model
{
    [Serializable]
    public class Match
    {
        // ------------------------------------------------------------------
        // Event — fired when the match is completed
        // ------------------------------------------------------------------
        public static event System.Action<Match> OnMatchCompleted;

        // -----------------------
        // Backing fields
        // -----------------------
        [SerializeField] private string matchId;
        [SerializeField] private MatchType matchType;
        [SerializeField] private string venue;
        [SerializeField] private string matchDateIso;
        [SerializeField] private Team teamA;
        [SerializeField] private Team teamB;

        // MVP: single innings list supporting multiple entries (1..n)
        [SerializeField] private List<Innings> innings = new List<Innings>();

        [Header("Session")]
        [SerializeField] private SessionStatus sessionStatus = SessionStatus.Draft;
        [SerializeField] private int currentInningsIndex = 0;
        [SerializeField] private int limitedOvers = 20;
        [SerializeField] private string createdUtcIso = "";
        [SerializeField] private string startedUtcIso = "";
        [SerializeField] private string lastOpenedUtcIso = "";
        [SerializeField] private string lastSavedUtcIso = "";
        [SerializeField] private string pausedUtcIso = "";
        [SerializeField] private string archivedUtcIso = "";
        /// <summary>
        /// Public fields like these are serialized by JsonUtility along with the private
        /// [SerializeField] ones.
        /// </summary>
        public int TargetRuns = -1;             // -1 = no target (1st innings)
        public string ResultText = "";
        public string CompletedUtcIso = "";
        public bool  IsCompleted = false;

        // -----------------------
        // Public read-only access
        // -----------------------
        public string MatchId => matchId;
        public MatchType MatchType => matchType;
        public string Venue => venue;
        public string MatchDateIso => matchDateIso;

        public Team TeamA => teamA;
        public Team TeamB => teamB;

        public IReadOnlyList<Innings> Innings => innings;
        public int CurrentInningsIndex => currentInningsIndex;
        public int LimitedOvers => limitedOvers;
        public SessionStatus SessionStatus => sessionStatus;
        public string CreatedUtcIso => createdUtcIso;
        public string StartedUtcIso => startedUtcIso;
        public string LastOpenedUtcIso => lastOpenedUtcIso;
        public string LastSavedUtcIso => lastSavedUtcIso;
        public string PausedUtcIso => pausedUtcIso;
        public string ArchivedUtcIso => archivedUtcIso;

        /// <summary>
        /// Returns null instead of throwing when there are no innings or the index is out of range,
        /// so callers must check the result.
        /// </summary>
        public Innings CurrentInnings =>
            (innings != null && innings.Count > 0 &&
             currentInningsIndex >= 0 && currentInningsIndex < innings.Count)
                ? innings[currentInningsIndex]
                : null;

        // -----------------------
        // Constructors
        // -----------------------
        public Match(MatchType matchType, string venue, DateTime matchDate, Team teamA, Team teamB, int limitedOvers = 20)
        {
            this.matchId = Guid.NewGuid().ToString("N");
            this.matchType = matchType;
            this.venue = venue?.Trim() ?? "";
            // Only the calendar date is kept, in year-month-day form; the time of day is dropped.
            this.matchDateIso = matchDate.ToString("yyyy-MM-dd");
            this.teamA = teamA;
            this.teamB = teamB;
            // Out-of-range over limits are pulled into 1..200, so 0 becomes 1 and 500 becomes 200.
            this.limitedOvers = Mathf.Clamp(limitedOvers, 1, 200);
            this.createdUtcIso = UtcNowIso();
            this.lastSavedUtcIso = this.createdUtcIso;
            this.sessionStatus = SessionStatus.Draft;
        }

        // REQUIRED by JsonUtility
        public Match() { }

        // -----------------------
        // Mutation helpers
        // -----------------------
        public void AddInnings(Innings inn)
        {
            if (innings == null) innings = new List<Innings>();
            innings.Add(inn);
        }

        public void SetCurrentInningsIndex(int index)
        {
            // With 3 innings, index 7 becomes 2 and -1 becomes 0. An empty list gives an upper
            // bound of Max(0, -1) = 0, and a null list gives 1 - 1 = 0, so the index is always at
            // least 0.
            currentInningsIndex = Mathf.Clamp(index, 0, Mathf.Max(0, (innings?.Count ?? 1) - 1));
        }

        public Team GetTeamById(string teamId)
        {
            if (teamA != null && teamA.Id == teamId) return teamA;
            if (teamB != null && teamB.Id == teamId) return teamB;
            return null;
        }

        public void MarkOpened()
        {
            lastOpenedUtcIso = UtcNowIso();
        }

        public void MarkSaved()
        {
            lastSavedUtcIso = UtcNowIso();
        }

        public void MarkLive()
        {
            // The start time is written only on the first transition to Live, so pausing and
            // resuming keeps the original start.
            if (string.IsNullOrWhiteSpace(startedUtcIso))
                startedUtcIso = UtcNowIso();
            lastOpenedUtcIso = UtcNowIso();
            pausedUtcIso = "";
            sessionStatus = SessionStatus.Live;
            // Going live also clears the completed flag and the pause time, which reopens a
            // previously completed match.
            IsCompleted = false;
        }

        public void MarkPaused()
        {
            // A completed match cannot be paused; the call leaves everything unchanged.
            if (IsCompleted) return;
            pausedUtcIso = UtcNowIso();
            sessionStatus = SessionStatus.Paused;
            lastSavedUtcIso = pausedUtcIso;
        }

        public void MarkArchived()
        {
            archivedUtcIso = UtcNowIso();
            sessionStatus = SessionStatus.Archived;
            lastSavedUtcIso = archivedUtcIso;
        }

        public void MarkCompleted(string resultText)
        {
            IsCompleted = true;
            // All completion fields are set before the event fires, so handlers see the final
            // state; a null result becomes an empty string.
            ResultText = resultText ?? "";
            CompletedUtcIso = UtcNowIso();
            sessionStatus = SessionStatus.Completed;
            lastSavedUtcIso = CompletedUtcIso;
            try
            {
                OnMatchCompleted?.Invoke(this);
            }
            catch (System.Exception ex)
            {
                // A handler that throws is logged and swallowed, so MarkCompleted never propagates
                // the exception; by multicast delegate rules, any handlers after the failing one
                // in the invocation list are not called.
                Debug.LogException(ex);
            }
        }

        public bool IsResumable()
        {
            // Completed and Archived matches are not resumable, and a true IsCompleted overrides
            // any status.
            return !IsCompleted &&
                   (sessionStatus == SessionStatus.Live ||
                    sessionStatus == SessionStatus.Paused ||
                    sessionStatus == SessionStatus.Draft);
        }

        private static string UtcNowIso()
        {
            // Second precision with a literal Z suffix, taken from UtcNow.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
    }
}

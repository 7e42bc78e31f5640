/*
 * Drives the landing page: it lists saved matches, offers New Match and Resume, and switches
 * between the empty-state, setup, scoring and scorecard pages. Refresh runs on every enable. It
 * repairs the active-match state, rebuilds the recent rows from repository summaries ordered by
 * status group and then newest time, and shows the resume button. Last, it either opens a match
 * requested for this scene load or offers a recovery prompt. OpenMatch is the single way into a
 * match: it stamps and saves the match and sets MatchContext. For live matches it also marks the
 * match active and tracked, then picks a page. ShowOnly keeps at most one page visible, and the
 * top bar is refreshed after page changes.
 */
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Modals;
using JalriTor.UI.Scorecard;
using JalriTor.UI.Scoring;
using JalriTor.UI.TopBar;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JalriTor.UI.EmptyState
{
    public class EmptyStateController : MonoBehaviour
    {
        [Header("Pages")]
        [SerializeField] GameObject pageEmptyState;
        [SerializeField] GameObject pageSetup;
        [SerializeField] GameObject pageScoring;
        [SerializeField] GameObject pageScorecard;

        [Header("Top Actions")]
        [SerializeField] public Button btnNewMatch;
        [SerializeField] public Button btnResumeLast;
        [SerializeField] TMP_Text statusText;
        [SerializeField] TMP_Text resumeHintText;
        [SerializeField] TMP_Text resumeButtonText;

        [Header("Recent Matches UI")]
        [SerializeField] GameObject recentSectionRoot;
        [SerializeField] Transform recentContent;
        [SerializeField] RecentMatchRowView recentRowPrefab;
        /// <summary>
        /// Refresh passes this to the repository clamped to at least 1, so zero or a negative value
        /// still asks for one summary.
        /// </summary>
        [SerializeField] int recentLimit = 20;

        [Header("Modals")]
        [SerializeField] DeleteMatchModal deleteMatchModal;
        [SerializeField] ConfirmStopMatchModal recoveryPromptModal;
        /// <summary>
        /// Off by default, in which case TryShowRecoveryPrompt returns at once and recovery is
        /// offered only through the resume button.
        /// </summary>
        [SerializeField] bool promptForRecoveryOnEnable = false;

        [Header("Controllers (optional but recommended)")]
        [SerializeField] ScoringController scoringController;
        [SerializeField] ScorecardController scorecardController;

        /// <summary>
        /// Reset in OnEnable, so the prompt can appear at most once per enable even though Refresh
        /// may run many times.
        /// </summary>
        bool _recoveryPromptShownThisEnable;
        /// <summary>
        /// Never reset, so a match already prompted is not prompted again after the object is
        /// disabled and re-enabled.
        /// </summary>
        string _lastRecoveryPromptMatchId;

        void Awake()
        {
            if (btnNewMatch != null)
            {
                // Clearing runtime listeners first leaves exactly one OpenNewMatch handler, even
                // if Awake wiring is repeated.
                btnNewMatch.onClick.RemoveAllListeners();
                btnNewMatch.onClick.AddListener(OpenNewMatch);
            }

            if (btnResumeLast != null)
            {
                btnResumeLast.onClick.RemoveAllListeners();
                btnResumeLast.onClick.AddListener(ResumeLastMatch);
            }
        }

        void OnEnable()
        {
            _recoveryPromptShownThisEnable = false;
            Refresh();
        }

        public void Refresh()
        {
            // Repair runs first so that HasActiveMatch and TryGetRecoveryCandidate below read the
            // repaired state.
            ActiveMatchService.TryRepairActiveState();

            ClearStatus();
            // Destroy is deferred to the end of the frame, so old rows stay as children until then
            // while the new rows are added.
            ClearRecentRows();

            var summaries = MatchRepository.ListSavedMatchSummaries(includeArchived: true, limit: Mathf.Max(1, recentLimit));
            var ordered = OrderSummariesForDisplay(summaries);
            bool hasRecent = ordered.Count > 0;

            if (recentSectionRoot != null)
                recentSectionRoot.SetActive(hasRecent);

            bool hasActive = ActiveMatchService.HasActiveMatch();
            // A recovery candidate is only looked up when there is no active match; either one
            // makes the resume button visible.
            bool hasRecovery = !hasActive && ActiveMatchService.TryGetRecoveryCandidate(out _);
            SetResumeControls(hasActive || hasRecovery);

            if (hasRecent && recentRowPrefab != null && recentContent != null)
            {
                foreach (var s in ordered)
                {
                    var row = Instantiate(recentRowPrefab, recentContent);

                    string main = $"{s.teamA} vs {s.teamB}";
                    string meta = BuildMeta(s);

                    // Each iteration's lambdas capture their own summary, so a row's open and
                    // delete buttons act on that row's matchId.
                    row.Bind(
                        main,
                        meta,
                        s.ParsedStatus,
                        s.isCompleted,
                        onOpen: () => OpenMatch(s.matchId),
                        onDelete: () => ShowDeleteModal(s.matchId, main)
                    );
                }
            }
            else
            {
                SetStatus("No saved matches yet. Click 'New Match' to get started.");
            }

            // Whenever the empty-state page is assigned, Refresh forces it to the front, even if
            // another page was showing.
            if (pageEmptyState != null)
            {
                ShowOnly(pageEmptyState);
                RefreshTopBar();
            }

            // A pending open request from a scene load wins over the recovery prompt; consuming it
            // means it fires only once.
            if (TryOpenRequestedMatchOnSceneLoad())
                return;

            TryShowRecoveryPrompt();
        }

        public void OpenNewMatch()
        {
            // Clears the tracked session, the active flag and the current match, so the setup page
            // starts with no match selected.
            SessionFlowService.Clear();
            ActiveMatchService.ClearActive();
            MatchContext.SetCurrent("");

            if (pageSetup != null) ShowOnly(pageSetup);
            RefreshTopBar();
        }

        /// <summary>
        /// Tries the active match first, then a recovery candidate. If neither exists, it clears
        /// both services and refreshes, which hides the resume button.
        /// </summary>
        void ResumeLastMatch()
        {
            var activeId = ActiveMatchService.GetActiveMatchId();
            if (!string.IsNullOrWhiteSpace(activeId))
            {
                OpenMatch(activeId);
                return;
            }

            if (ActiveMatchService.TryGetRecoveryCandidate(out var recovery) && recovery != null)
            {
                // Recovery is consumed before opening so that TryShowRecoveryPrompt skips this
                // match afterwards.
                SessionFlowService.ConsumeRecovery(recovery.matchId);
                OpenMatch(recovery.matchId);
                return;
            }

            SessionFlowService.Clear();
            ActiveMatchService.ClearActive();
            Refresh();
        }

        void OpenMatch(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId)) return;

            // A failed load only sets the status message; pages, context and services stay as they
            // were.
            if (!MatchRepository.TryLoadMatch(matchId, out var match) || match == null)
            {
                SetStatus("Could not load that match. It may have been moved or deleted.");
                return;
            }

            // The match is saved right after being marked opened, so the change is persisted
            // before any page uses it.
            match.MarkOpened();
            MatchRepository.Save(match);

            MatchContext.SetCurrent(matchId);

            // Anything not completed and not archived counts as live, so Draft and Paused matches
            // open on the scoring page.
            bool isLive = !match.IsCompleted && match.SessionStatus != SessionStatus.Archived;

            if (isLive)
            {
                ActiveMatchService.SetActive(matchId);
                SessionFlowService.Track(
                    matchId,
                    "Cricket",
                    SessionFlowService.ResolveSceneName("Cricket")
                );
            }
            else
            {
                // A finished match only clears the active flag if it was the active one; another
                // match's active state is left alone.
                if (ActiveMatchService.IsActive(matchId))
                    ActiveMatchService.ClearActive();
            }

            // Live matches go to scoring. Others go to the scorecard if that page exists, and
            // otherwise fall back to scoring.
            if (isLive)
            {
                if (pageScoring != null) ShowOnly(pageScoring);
                scoringController?.ReloadMatch();
            }
            else if (pageScorecard != null)
            {
                ShowOnly(pageScorecard);
                scorecardController?.ShowMatch(matchId);
            }
            else if (pageScoring != null)
            {
                ShowOnly(pageScoring);
                scoringController?.ReloadMatch();
            }

            RefreshTopBar();
        }

        /// <summary>
        /// Returns true once a non-blank id is consumed, even if OpenMatch then fails to load it,
        /// so Refresh skips the recovery prompt in that case.
        /// </summary>
        bool TryOpenRequestedMatchOnSceneLoad()
        {
            if (!SessionFlowService.ConsumeOpenMatchOnNextSceneLoad(out var matchId))
                return false;

            if (string.IsNullOrWhiteSpace(matchId))
                return false;

            OpenMatch(matchId);
            return true;
        }

        /// <summary>
        /// Each guard returns quietly. The prompt needs the option on, no prompt yet this enable,
        /// and the empty page visible. It also needs an unconsumed candidate that belongs to this
        /// scene and was not the last one prompted.
        /// </summary>
        void TryShowRecoveryPrompt()
        {
            if (!promptForRecoveryOnEnable || _recoveryPromptShownThisEnable)
                return;

            if (pageEmptyState == null || !pageEmptyState.activeInHierarchy)
                return;

            if (!ActiveMatchService.TryGetRecoveryCandidate(out var summary) || summary == null)
                return;

            if (SessionFlowService.IsRecoveryConsumed(summary.matchId))
                return;

            if (!IsCurrentSceneExpectedRecoveryScene(summary))
                return;

            if (string.Equals(_lastRecoveryPromptMatchId, summary.matchId, StringComparison.Ordinal))
                return;

            // Both markers are set before the modal opens, so a Refresh from inside a modal
            // callback cannot prompt again.
            _recoveryPromptShownThisEnable = true;
            _lastRecoveryPromptMatchId = summary.matchId;

            string matchLabel = $"{summary.teamA} vs {summary.teamB}";
            string detail = BuildRecoveryDetail(summary);

            // The hint is shown even when no modal is assigned, leaving the resume button as the
            // way in.
            SetResumeHint($"Recovery available: {matchLabel} · {FriendlyStatus(summary.ParsedStatus)}");

            if (recoveryPromptModal == null)
                return;

            recoveryPromptModal.Show(
                title: "Resume previous session?",
                message: $"{matchLabel} {detail}",
                onConfirm: () =>
                {
                    // Confirm and cancel both consume the recovery, so declining also stops future
                    // prompts for this match.
                    SessionFlowService.ConsumeRecovery(summary.matchId);
                    OpenMatch(summary.matchId);
                },
                onCancel: () =>
                {
                    SessionFlowService.ConsumeRecovery(summary.matchId);
                }
            );
        }

        bool IsCurrentSceneExpectedRecoveryScene(MatchRepository.MatchSummary summary)
        {
            if (summary == null)
                return false;

            // An empty stored scene means no scene was recorded; that case is accepted rather than
            // blocking the prompt.
            string expectedScene = SessionFlowService.GetSceneForMatch(summary.matchId, string.Empty);
            if (string.IsNullOrWhiteSpace(expectedScene))
                return true;

            string currentScene = SceneManager.GetActiveScene().name ?? string.Empty;
            // The comparison ignores case, so "cricket" matches an active scene named "Cricket".
            return string.Equals(currentScene, expectedScene, StringComparison.OrdinalIgnoreCase);
        }

        bool IsCurrentControllerForExpectedSport(MatchRepository.MatchSummary summary)
        {
            if (summary == null)
                return false;

            string expectedSport = SessionFlowService.GetSportForMatch(summary.matchId, string.Empty);
            if (string.IsNullOrWhiteSpace(expectedSport))
                return true;

            return true;
        }

        /// <summary>
        /// Groups by status rank and, within a group, puts the newest first; a Paused match saved
        /// long ago still lists above a Completed one saved just now. A null list yields an empty
        /// result.
        /// </summary>
        List<MatchRepository.MatchSummary> OrderSummariesForDisplay(List<MatchRepository.MatchSummary> summaries)
        {
            summaries = summaries ?? new List<MatchRepository.MatchSummary>();

            return summaries
                .OrderBy(GetGroupRank)
                .ThenByDescending(GetSummarySortTimeUtc)
                .ToList();
        }

        /// <summary>
        /// Null summaries rank 99 and unknown statuses 5, so both sort after all known groups.
        /// </summary>
        int GetGroupRank(MatchRepository.MatchSummary summary)
        {
            if (summary == null)
                return 99;

            switch (summary.ParsedStatus)
            {
                case SessionStatus.Live:
                    return 0;
                case SessionStatus.Paused:
                    return 1;
                case SessionStatus.Draft:
                    return 2;
                case SessionStatus.Completed:
                    return 3;
                case SessionStatus.Archived:
                    return 4;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Uses the first timestamp that parses, in the order saved, opened, completed, started;
        /// with none, MinValue places the summary last in its group.
        /// </summary>
        DateTime GetSummarySortTimeUtc(MatchRepository.MatchSummary summary)
        {
            if (TryParseUtc(summary?.lastSavedUtcIso, out var lastSavedUtc))
                return lastSavedUtc;

            if (TryParseUtc(summary?.lastOpenedUtcIso, out var lastOpenedUtc))
                return lastOpenedUtc;

            if (TryParseUtc(summary?.completedUtcIso, out var completedUtc))
                return completedUtc;

            if (TryParseUtc(summary?.startedUtcIso, out var startedUtc))
                return startedUtc;

            return DateTime.MinValue;
        }

        string BuildMeta(MatchRepository.MatchSummary s)
        {
            // The suffix needs a positive over count and a type containing "Limited"; for example
            // "Limited Overs" with 20 shows "Limited Overs (20)".
            string limitedSuffix = s.limitedOvers > 0 && s.matchType.Contains("Limited")
                ? $" ({s.limitedOvers})"
                : "";

            string venue = string.IsNullOrWhiteSpace(s.venue) ? "Venue TBD" : s.venue;
            string statusFriendly = FriendlyStatus(s.ParsedStatus);
            string savedLabel = FormatShortUtc(s.lastSavedUtcIso);
            string dateLabel = string.IsNullOrWhiteSpace(s.dateIso) ? "Date TBD" : s.dateIso;

            // Gives one line such as "Paused · Venue TBD · Date TBD · Test · Saved unknown" when
            // venue, date and save time are all missing.
            return
                $"{statusFriendly} · {venue} · {dateLabel} · {s.matchType}{limitedSuffix} · Saved {savedLabel}";
        }

        string BuildRecoveryDetail(MatchRepository.MatchSummary s)
        {
            string savedLabel = FormatLongUtc(s.lastSavedUtcIso);
            string venue = string.IsNullOrWhiteSpace(s.venue) ? "Venue TBD" : s.venue;

            return $"Status: {FriendlyStatus(s.ParsedStatus)} Venue: {venue} Last saved: {savedLabel}";
        }

        /// <summary>
        /// The label is always reset to "Resume Session"; the hint is only cleared here when resume
        /// is unavailable, and set elsewhere.
        /// </summary>
        void SetResumeControls(bool canResume)
        {
            if (btnResumeLast != null)
                btnResumeLast.gameObject.SetActive(canResume);

            if (resumeButtonText != null)
                resumeButtonText.text = "Resume Session";

            if (!canResume)
                SetResumeHint(string.Empty);
        }

        /// <summary>
        /// Anything not listed, Draft included, shows as "Draft", matching the default group in
        /// GetGroupRank.
        /// </summary>
        string FriendlyStatus(SessionStatus status)
        {
            switch (status)
            {
                case SessionStatus.Live: return "In Progress";
                case SessionStatus.Paused: return "Paused";
                case SessionStatus.Completed: return "Completed";
                case SessionStatus.Archived: return "Archived";
                default: return "Draft";
            }
        }

        void ShowDeleteModal(string matchId, string mainLabel)
        {
            // Blank ids are ignored, so a row with no id never reaches the repository.
            if (string.IsNullOrEmpty(matchId)) return;

            // With no modal assigned, the delete runs at once with no confirmation.
            if (deleteMatchModal == null)
            {
                DeleteMatchNow(matchId);
                return;
            }

            deleteMatchModal.Show(
                title: "Delete match?",
                message: $"Delete {mainLabel}?This cannot be undone.",
                onConfirm: () => DeleteMatchNow(matchId),
                onCancel: null
            );
        }

        void DeleteMatchNow(string matchId)
        {
            // Service state that points at this match is cleared before the file delete, and it
            // stays cleared even if the delete then fails.
            if (ActiveMatchService.IsActive(matchId))
                ActiveMatchService.ClearActive();

            if (SessionFlowService.IsTrackingMatch(matchId))
                SessionFlowService.Clear();

            if (!MatchRepository.DeleteMatch(matchId))
            {
                // On failure the list is not rebuilt, so the row stays visible with this message.
                SetStatus("Could not delete match (file missing or locked).");
                return;
            }

            Refresh();
            // Refresh only refreshes the top bar when the empty-state page exists, so this call
            // covers the case where it is missing.
            RefreshTopBar();
        }

        /// <summary>
        /// Passing null, or a page that is not one of the four, hides every assigned page.
        /// </summary>
        void ShowOnly(GameObject page)
        {
            if (pageEmptyState != null) pageEmptyState.SetActive(page == pageEmptyState);
            if (pageSetup != null) pageSetup.SetActive(page == pageSetup);
            if (pageScoring != null) pageScoring.SetActive(page == pageScoring);
            if (pageScorecard != null) pageScorecard.SetActive(page == pageScorecard);
        }

        void RefreshTopBar()
        {
            // Inactive objects are included, so a hidden top bar is still updated and shows the
            // right state when it appears.
            var topBar = FindFirstObjectByType<TopBarStateController>(FindObjectsInactive.Include);
            if (topBar != null) topBar.Refresh();
        }

        void ClearRecentRows()
        {
            if (recentContent == null) return;

            // Children are walked from the last index down, so removing from the end never skips
            // an index.
            for (int i = recentContent.childCount - 1; i >= 0; i--)
                Destroy(recentContent.GetChild(i).gameObject);
        }

        void SetStatus(string msg)
        {
            if (statusText == null) return;
            // An empty message hides the text object instead of showing a blank line.
            statusText.gameObject.SetActive(!string.IsNullOrEmpty(msg));
            statusText.text = msg;
        }

        void ClearStatus()
        {
            if (statusText == null) return;
            statusText.text = "";
            statusText.gameObject.SetActive(false);
        }

        void SetResumeHint(string msg)
        {
            if (resumeHintText == null) return;
            resumeHintText.gameObject.SetActive(!string.IsNullOrWhiteSpace(msg));
            resumeHintText.text = msg ?? string.Empty;
        }

        /// <summary>
        /// AssumeUniversal reads strings with no offset as UTC, and AdjustToUniversal converts
        /// offsets; for example 14:00+02:00 becomes 12:00 UTC. Blank or unparseable input returns
        /// false with a default value.
        /// </summary>
        static bool TryParseUtc(string iso, out DateTime value)
        {
            if (!string.IsNullOrWhiteSpace(iso) &&
                DateTime.TryParse(
                    iso,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out value))
            {
                return true;
            }

            value = default(DateTime);
            return false;
        }

        static string FormatShortUtc(string iso)
        {
            if (!TryParseUtc(iso, out var dtUtc))
                return "unknown";

            // The stored UTC time is shown in the device's local time zone; "unknown" marks a
            // missing or unparseable stamp.
            return dtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
        }

        static string FormatLongUtc(string iso)
        {
            if (!TryParseUtc(iso, out var dtUtc))
                return "unknown";

            return dtUtc.ToLocalTime().ToString("ddd, dd MMM yyyy h:mm tt");
        }
    }
}

/*
 * Sets which top-bar buttons and which match status line are shown, based on which page is
 * currently visible and whether ActiveMatchService reports an active match. Awake wires the
 * buttons, and OnEnable repairs the active-match state, subscribes to broadcast live-state changes
 * and refreshes. Each button handler first changes match state or navigates through the router and
 * then calls Refresh. Refresh reads page visibility from the scene on every call, so it reflects
 * whatever page the router last switched to. The session button pauses the active match, asking
 * for confirmation first when a modal is assigned.
 */
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Broadcast;
using JalriTor.UI.Modals;
using JalriTor.UI.Navigation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.TopBar
{
    public class TopBarStateController : MonoBehaviour
    {
        [Header("Page refs")]
        public GameObject pageEmptyState;
        public GameObject pageSetup;
        public GameObject pageScoring;
        public GameObject pageScorecard;

        [Header("Buttons")]
        public Button btnNewMatch;
        public Button btnEndSession;
        public Button btnResume;

        [Header("Optional button labels")]
        public TMP_Text endSessionButtonText;
        public TMP_Text resumeButtonText;

        [Header("Status Text")]
        public TMP_Text matchContextText;

        [Header("Routing + Modals")]
        public PageRouter router;
        public ConfirmStopMatchModal confirmStopModal;

        private void Awake()
        {
            if (btnNewMatch != null)
            {
                // Clearing listeners first drops any set in the Inspector, so each button runs
                // only the handler added here.
                btnNewMatch.onClick.RemoveAllListeners();
                btnNewMatch.onClick.AddListener(OnNewMatch);
            }

            if (btnEndSession != null)
            {
                btnEndSession.onClick.RemoveAllListeners();
                btnEndSession.onClick.AddListener(OnPauseSessionRequested);
            }

            if (btnResume != null)
            {
                btnResume.onClick.RemoveAllListeners();
                btnResume.onClick.AddListener(OnResume);
            }
        }

        private void OnEnable()
        {
            ActiveMatchService.TryRepairActiveState();
            // Subscribing here and unsubscribing in OnDisable keeps the static event from calling
            // this component while it is disabled.
            BroadcastRuntime.OnLiveStateChanged += HandleLiveStateChanged;
            Refresh();
        }

        private void OnDisable()
        {
            BroadcastRuntime.OnLiveStateChanged -= HandleLiveStateChanged;
        }

        private void HandleLiveStateChanged(bool _)
        {
            Refresh();
        }

        public void Refresh()
        {
            bool hasActive = ActiveMatchService.HasActiveMatch();
            string activeId = ActiveMatchService.GetActiveMatchId();

            // activeInHierarchy is false when a parent is inactive, so a page counts as visible
            // only when it is really shown.
            bool emptyVisible = pageEmptyState != null && pageEmptyState.activeInHierarchy;
            bool setupVisible = pageSetup != null && pageSetup.activeInHierarchy;
            bool scoringVisible = pageScoring != null && pageScoring.activeInHierarchy;
            bool scorecardVisible = pageScorecard != null && pageScorecard.activeInHierarchy;

            // Labels are reset on every refresh, so any other text put on these buttons is
            // overwritten.
            SetLabel(endSessionButtonText, "Pause Session");
            SetLabel(resumeButtonText, "Resume Session");

            // Branch order sets priority when several pages are active: Setup first, then Scoring
            // or Scorecard, then the empty state, and when none of them is visible every button
            // that applies is shown.
            if (setupVisible)
            {
                SetActive(btnNewMatch, false);
                SetActive(btnResume, false);
                SetActive(btnEndSession, false);
                // Only the Setup branch hides the status text directly; the other branches leave
                // it to RefreshContextText.
                SetActive(matchContextText, false);
            }
            else if (scoringVisible || scorecardVisible)
            {
                SetActive(btnNewMatch, false);
                SetActive(btnResume, false);
                SetActive(btnEndSession, hasActive);
                RefreshContextText(hasActive, activeId);
            }
            else if (emptyVisible)
            {
                SetActive(btnNewMatch, true);
                SetActive(btnResume, hasActive);
                SetActive(btnEndSession, false);
                RefreshContextText(hasActive, activeId);
            }
            else
            {
                SetActive(btnNewMatch, true);
                SetActive(btnResume, hasActive);
                SetActive(btnEndSession, hasActive);
                RefreshContextText(hasActive, activeId);
            }
        }

        private void OnNewMatch()
        {
            // The active match is cleared before Setup opens, so Resume is hidden afterwards until
            // a match becomes active again.
            ActiveMatchService.ClearActive();
            MatchContext.SetCurrent("");

            // With no router assigned, the state still changes and the bar refreshes, but no page
            // switch happens.
            router?.ShowSetup();
            Refresh();
        }

        private void OnResume()
        {
            // Soft reset: if there is no valid active match yet, do not navigate away.
            // Simply stay on Home (or refresh) and keep the UI clean.
            if (!ActiveMatchService.TryRepairActiveState())
            {
                Refresh();
                return;
            }

            // Even after a successful repair the id can be blank; then the user stays where they
            // are.
            string activeId = ActiveMatchService.GetActiveMatchId();
            if (string.IsNullOrWhiteSpace(activeId))
            {
                Refresh();
                return;
            }

            MatchContext.SetCurrent(activeId);
            router?.ShowScoring();
            Refresh();
        }

        private void OnPauseSessionRequested()
        {
            // With no modal assigned, the session is paused at once without asking.
            if (confirmStopModal == null)
            {
                ConfirmPauseSession();
                return;
            }

            // No cancel action is passed, so cancelling changes nothing here.
            confirmStopModal.Show(
                "Pause session?",
                "This will save progress, pause the current session, and return to Home.",
                ConfirmPauseSession,
                null
            );
        }

        private void ConfirmPauseSession()
        {
            ActiveMatchService.PauseActive();
            MatchContext.SetCurrent("");
            router?.ShowEmpty();
            Refresh();
        }

        private void RefreshContextText(bool hasActive, string activeId)
        {
            if (matchContextText == null)
            {
                return;
            }

            // The status line is hidden whenever there is no active match.
            matchContextText.gameObject.SetActive(hasActive);
            if (!hasActive)
            {
                return;
            }

            Match match;
            // A blank id or a match that fails to load still shows a generic line instead of
            // hiding it.
            if (string.IsNullOrWhiteSpace(activeId) || !MatchRepository.TryLoadMatch(activeId, out match) || match == null)
            {
                matchContextText.text = "Session in progress";
                return;
            }

            string teamA = TeamDisplayNameResolver.ForTeam(match.TeamA, "Team A");
            string teamB = TeamDisplayNameResolver.ForTeam(match.TeamB, "Team B");

            string broadcastState = BroadcastRuntime.IsLive ? "Stream LIVE" : "Stream Idle";
            // Example result: "Lions vs Tigers · Paused · Stream Idle".
            matchContextText.text = $"{teamA} vs {teamB} · {ToFriendlyStatus(match.SessionStatus)} · {broadcastState}";
        }

        private static string ToFriendlyStatus(SessionStatus status)
        {
            switch (status)
            {
                case SessionStatus.Live:
                    return "Live";
                case SessionStatus.Paused:
                    return "Paused";
                case SessionStatus.Completed:
                    return "Completed";
                case SessionStatus.Archived:
                    return "Archived";
                // Any status not listed above is shown as "Draft".
                default:
                    return "Draft";
            }
        }

        /// <summary>
        /// Takes a Component so buttons and text labels share one helper; it toggles the whole
        /// GameObject, not only the component.
        /// </summary>
        private static void SetActive(Component c, bool active)
        {
            if (c != null)
            {
                c.gameObject.SetActive(active);
            }
        }

        private static void SetLabel(TMP_Text label, string value)
        {
            if (label != null)
            {
                label.text = value;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using JalriTor.Core.Model;
using JalriTor.Core.Rules;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.Highlights;
using JalriTor.Highlights.Remote;
using JalriTor.UI.Navigation;
using JalriTor.UI.Scorecard;
using JalriTor.Navigation;
using UnityEngine.SceneManagement;



// What it does:
// - Creates and HOOKS UI rows (Ball-by-ball chips, Batting/Bowling rows)
// - Starts next innings (with undo)
// - Adds on-field roles lock (no mid-innings changes)
// - Adds dismissal dialog (type + fielder + new batter followup)
// - Completed match locks scoring and offers export actions
// - Undo + Redo history via snapshots (track-changes behavior)
// - Resimulate repair path kept as safety net
// - Match completion prompt (Limited Overs win-chase) calls PushUndoSnapshot() before completing

namespace JalriTor.UI.Scoring
{
    public class ScoringController : MonoBehaviour
    {
        /// <summary>
        /// When true, and an API client is present and the record shows signs of an upload,
        /// deleting a replay highlight calls the server first and removes local files only
        /// afterwards; when false every delete is local only.
        /// </summary>
        [SerializeField] private bool preferRemoteHighlightDelete = true;
        
        /// <summary>
        /// Required: Awake falls back to a ScoringView on the same object and disables this
        /// component when none exists. The scene references below are optional and are looked up in
        /// Awake when left empty.
        /// </summary>
        [SerializeField] private ScoringView view;
        [SerializeField] private JalriTor.Navigation.CricketSectionController sectionController;
        [SerializeField] private LiveMatchContextStore liveMatchContextStore;
        [SerializeField] private HighlightBootstrap highlightBootstrap;
        [SerializeField] private JalriTorHighlightsApiClient highlightsApiClient;
        
        [Header("Scorecard Page (optional)")]
        [SerializeField] private GameObject pageScoring;
        [SerializeField] private GameObject pageScorecard;
        [SerializeField] private ScorecardController scorecardController;
        [SerializeField] private JalriTor.UI.Navigation.PageRouter pageRouter;
        
        /// <summary>
        /// Exposes the loaded match, or null until a load succeeds. It is the same instance this
        /// controller mutates and saves, so readers see every change as it is made.
        /// </summary>
        public Match CurrentMatch => match;
        /// <summary>
        /// Result sentence built by TryPromptMatchCompletionIfNeeded while the completion modal is
        /// open; ConfirmCompleteMatch passes it to MarkCompleted and the cancel path clears it. It
        /// is captured in each snapshot, so undo brings back the text of an open prompt.
        /// </summary>
        private string pendingResultText = "";

        /// <summary>
        /// Static, so subscribers hear deliveries from any ScoringController instance. Raised by
        /// AddBallInternal after the delivery is appended and the strike swaps are applied, but
        /// before resimulation, saving and the UI refresh.
        /// </summary>
        public static event Action<Match, Innings, Delivery> OnBallRecorded;
        
        /// <summary>
        /// The loaded match and its current innings. inn must be re-read from match.CurrentInnings
        /// whenever the innings index changes, as restore and StartNextInnings do; most methods
        /// return early when either is null.
        /// </summary>
        private Match match;
        private Innings inn;

        /// <summary>
        /// Set when the sixth legal ball of an over is recorded; while true AddBall refuses new
        /// balls and opens the bowler dialog instead, and RefreshUI keeps the scoring buttons
        /// disabled. Cleared by choosing a bowler, by resimulation, or when the innings is locked
        /// for review.
        /// </summary>
        private bool awaitingNewBowler;
        /// <summary>
        /// Set only by CheckInningsCompletionAndMaybeShowOverlay once the end of the innings is
        /// detected; CanRegisterAnotherBall then rejects every input until a restore, a load or
        /// StartNextInnings clears it.
        /// </summary>
        private bool inningsComplete;
        
        /// <summary>
        /// Maps wicket-type dropdown indexes to WicketType for the dialog currently open. It is
        /// rebuilt by PopulateWicketDialogOptions because the no-ball list has three entries and
        /// the normal list ten, so the same index means different types in the two flows.
        /// </summary>
        private readonly List<WicketType> _activeWicketDialogTypes = new List<WicketType>();

        private string lastLoadedMatchId;
        /// <summary>
        /// True while the match-result modal waits for an answer. It blocks CanRegisterAnotherBall
        /// and keeps TryPromptMatchCompletionIfNeeded from opening the prompt a second time.
        /// </summary>
        private bool awaitingMatchCompleteConfirm;
        private bool wicketDialogNoBattersAvailable;
        /// <summary>
        /// These carry a no-ball chosen in the extras dialog across to the wicket dialog when a
        /// no-ball dismissal is declared: ConfirmWicketDialog records them on the wicket delivery,
        /// and a cancel writes them back into the extras dialog. ClearPendingNoBallDismissal
        /// restores the defaults of 1 extra run and 0 bat runs.
        /// </summary>
        private bool _openingWicketDialogForNoBallDismissal;
        private int _pendingNoBallExtrasRuns = 1;
        private int _pendingNoBallBatRuns;
        private bool _pendingNoBallRunsOffBat;

        /// <summary>
        /// Event type and title for the next published MatchContextSnapshot, taken from the latest
        /// delivery by UpdateLiveHintsFromDelivery; they are empty after a reset.
        /// </summary>
        private string _liveEventTypeHint = string.Empty;
        private string _liveTitleHint = string.Empty;
        
        /// <summary>
        /// Reads and deletes saved highlight records; created in Awake and created again on demand
        /// wherever it might still be null.
        /// </summary>
        private HighlightsLibraryService _highlightsLibrary;
        /// <summary>
        /// The spawned rows of the replay highlight list, kept so ClearReplayHighlights destroys
        /// exactly these before the list is rebuilt.
        /// </summary>
        private readonly List<ReplayHighlightListItemUI> _replayHighlightItems = new List<ReplayHighlightListItemUI>();

        /// <summary>
        /// Undo and redo history of whole ScoringSnapshot copies, with no size limit. Pushing a new
        /// undo entry clears the redo stack, so redo only follows an undo with no new action in
        /// between; both are emptied whenever a match is loaded.
        /// </summary>
        private readonly Stack<ScoringSnapshot> _undoStack = new Stack<ScoringSnapshot>();
        private readonly Stack<ScoringSnapshot> _redoStack = new Stack<ScoringSnapshot>();
        
        // Hint for next publish/save: "who batted" / "who bowled".
        // Set when a delivery is recorded. Cleared when match context changes (next innings).
        private string _livePlayerHint = "";
        private string _liveBatsmanHint = "";
        private string _liveBowlerHint = "";
        
        
        
        /// <summary>
        /// Resolves scene references before any load, then wires buttons and dialogs. Because Awake
        /// runs once per object, listeners added here are not added again when the page is disabled
        /// and re-enabled.
        /// </summary>
        private void Awake()
        {
            if (view == null) view = GetComponent<ScoringView>();
            if (view == null)
            {
                Debug.LogError("ScoringController: Missing ScoringView reference.");
                enabled = false;
                return;
            }
            
            if (sectionController == null)
                sectionController = FindFirstObjectByType<JalriTor.Navigation.CricketSectionController>();
            
            if (liveMatchContextStore == null)
                liveMatchContextStore = FindFirstObjectByType<LiveMatchContextStore>();
            
            if (highlightBootstrap == null)
                highlightBootstrap = FindFirstObjectByType<HighlightBootstrap>();
            
            if (highlightsApiClient == null)
                highlightsApiClient = FindFirstObjectByType<JalriTorHighlightsApiClient>();
            
            if (_highlightsLibrary == null)
                _highlightsLibrary = new HighlightsLibraryService();
            
            if (pageRouter == null)
                pageRouter = FindFirstObjectByType<PageRouter>(FindObjectsInactive.Include);
            
            if (pageScoring == null && pageRouter != null)
                pageScoring = pageRouter.pageScoring;
            
            if (pageScorecard == null && pageRouter != null)
                pageScorecard = pageRouter.pageScorecard;
            
            if (scorecardController == null)
                scorecardController = FindFirstObjectByType<ScorecardController>(FindObjectsInactive.Include);
            
            HookButtons();
            HookDialogs();
            RefreshHistoryButtons();
        }
        
        /// <summary>
        /// Subscribes to queued highlights and runs the load-and-refresh sequence each time the
        /// page becomes active. Start repeats the same sequence, but EnsureMatchLoaded returns
        /// early when the same match is already loaded, so the second pass only refreshes and keeps
        /// the undo history.
        /// </summary>
        private void OnEnable()
        {
            // Paired with the unsubscribe in OnDisable so a hidden page stops handling the static
            // event.
            HighlightBootstrap.HighlightQueued += HandleHighlightQueued;
            EnsureMatchLoaded();
            EnsureSessionMarkedLiveForScoring();
            RefreshHistoryButtons();
            PublishLiveMatchContext();
            RefreshScorecardButtonVisibility();
            RefreshReplayHighlights();
        }

        private void Start()
        {
            EnsureMatchLoaded();
            EnsureSessionMarkedLiveForScoring();
            RefreshHistoryButtons();
            PublishLiveMatchContext();
            RefreshScorecardButtonVisibility();
            RefreshReplayHighlights();
        }
        
        private void OnDisable()
        {
            HighlightBootstrap.HighlightQueued -= HandleHighlightQueued;
            
            if (view != null && view.btnScorecard != null)
                view.btnScorecard.gameObject.SetActive(false);
        }

        /// <summary>
        /// Adopts a Match handed in by another component instead of resolving one from
        /// ActiveMatchService. ResetPendingScoringState empties the undo and redo stacks here, so
        /// history never carries over from the previous match. A null match changes nothing but the
        /// status text.
        /// </summary>
        public void LoadExternalMatch(Match loadedMatch)
        {
            if (loadedMatch == null)
            {
                view.SetStatus("Loaded match is null.");
                return;
            }

            // Dialogs and overlays are closed first, since their options were built from the
            // previous match's players.
            HideTransientUI();

            match = loadedMatch;

            if (match.CurrentInnings == null)
            {
                view.SetStatus("Loaded match has no current innings.");
                return;
            }

            inn = match.CurrentInnings;
            lastLoadedMatchId = match.MatchId;
            EnsureSessionMarkedLiveForScoring();

            ResetPendingScoringState();
            ResetLiveHighlightHints();

            BuildHeader();
            BuildOnFieldDropdowns();

            RefreshUI();
            RefreshLowerPanels();
            RefreshReplayHighlights();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();

            // Loading is not an edit, so the section is marked clean once everything has been
            // rebuilt.
            sectionController?.MarkClean();

            // Keep MatchContext coherent for Stats/Highlights, but only write the
            // persistent active match for live matches.
            if (!match.IsCompleted && match.SessionStatus != SessionStatus.Archived)
            {
                EnsureSessionMarkedLiveForScoring();
            }
            else
            {
                MatchContext.SetCurrent(match.MatchId);
            }

            view.SetStatus("Match resumed.");
            PublishLiveMatchContext();
            RefreshScorecardButtonVisibility();
        }

        // ---------------- BUTTONS ----------------

        private void HookButtons()
        {
            view.setOnFieldButton.onClick.AddListener(SetOnFieldFromDropdowns);

            view.btn0.onClick.AddListener(() => AddBall(0, ExtrasType.None, 0, WicketType.None));
            view.btn1.onClick.AddListener(() => AddBall(1, ExtrasType.None, 0, WicketType.None));
            view.btn2.onClick.AddListener(() => AddBall(2, ExtrasType.None, 0, WicketType.None));
            view.btn3.onClick.AddListener(() => AddBall(3, ExtrasType.None, 0, WicketType.None));
            view.btn4.onClick.AddListener(() => AddBall(4, ExtrasType.None, 0, WicketType.None));
            view.btn6.onClick.AddListener(() => AddBall(6, ExtrasType.None, 0, WicketType.None));

            view.btnWd.onClick.AddListener(() => OpenExtrasDialog(ExtrasType.Wide));
            view.btnNb.onClick.AddListener(() => OpenExtrasDialog(ExtrasType.NoBall));

            if (view.btnB != null)
                view.btnB.onClick.AddListener(() => OpenExtrasDialog(ExtrasType.Byes));
            if (view.btnLb != null)
                view.btnLb.onClick.AddListener(() => OpenExtrasDialog(ExtrasType.LegByes));

            view.btnWkt.onClick.AddListener(OpenWicketDialog);
            view.btnUndo.onClick.AddListener(UndoLast);
            if (view.btnRedo != null) view.btnRedo.onClick.AddListener(RedoLast);

            if (view.startNextInningsButton != null)
                view.startNextInningsButton.onClick.AddListener(StartNextInnings);
            
            if (view.stayButton != null)            
                view.stayButton.onClick.AddListener(StayOnCompletedInnings);

            if (view.exportSummaryButton != null)
                view.exportSummaryButton.onClick.AddListener(GenerateMatchSummarySheet);

            if (view.btnSaveHighlight != null)
                view.btnSaveHighlight.onClick.AddListener(SaveHighlightFromLiveContext);

            // Scorecard icon opens Scorecard page
            if (view.btnScorecard != null)
            {
                // Clearing first leaves OpenScorecardPage as the only handler, even if a listener
                // was also assigned in the Inspector.
                view.btnScorecard.onClick.RemoveAllListeners();
                view.btnScorecard.onClick.AddListener(OpenScorecardPage);
            }
        }

        // ---------------- DIALOGS ----------------

        private void HookDialogs()
        {
            if (view.wicketDialog != null)
            {
                view.wicketDialog.confirmButton.onClick.AddListener(ConfirmWicketDialog);
                view.wicketDialog.cancelButton.onClick.AddListener(HandleWicketDialogCancelled);
            }

            if (view.bowlerDialog != null)
            {
                view.bowlerDialog.confirmButton.onClick.AddListener(ConfirmBowlerDialog);
                view.bowlerDialog.cancelButton.onClick.AddListener(() => view.bowlerDialog.Show(false));
            }

            if (view.extrasDialog != null)
            {
                view.extrasDialog.confirmButton.onClick.AddListener(ConfirmExtrasDialog);
                view.extrasDialog.cancelButton.onClick.AddListener(() => view.extrasDialog.Show(false));

                if (view.extrasDialog.extrasTypeDropdown != null)
                {
                    view.extrasDialog.extrasTypeDropdown.onValueChanged.RemoveAllListeners();
                    view.extrasDialog.extrasTypeDropdown.onValueChanged.AddListener(OnExtrasTypeChangedInDialog);
                }

                if (view.extrasDialog.includeExtrasToggle != null)
                {
                    view.extrasDialog.includeExtrasToggle.onValueChanged.RemoveAllListeners();
                    view.extrasDialog.includeExtrasToggle.onValueChanged.AddListener(_ => UpdateExtrasRunsSelectionState());
                }

                var extrasCountDropdown = GetExtrasCountDropdown();
                // The run-count dropdown gets no listener of its own: its value is only read when
                // the dialog is confirmed.
                if (extrasCountDropdown != null)
                    extrasCountDropdown.onValueChanged.RemoveAllListeners();

                ConfigureExtrasRunDropdowns();
                UpdateExtrasDialogInputHints(pendingExtrasType);
                UpdateExtrasRunsSelectionState();
                UpdateExtrasDialogDismissalToggle(pendingExtrasType);
            }
        }

        /// <summary>
        /// Reacts to a type change inside the open extras dialog. Include Extras is turned off
        /// first, which returns the count to the default single extra, so a count chosen for one
        /// type does not carry over to another. The typed bat-runs field is shown only on layouts
        /// without the no-ball bat-runs toggle and is editable only for no-balls.
        /// </summary>
        private void OnExtrasTypeChangedInDialog(int value)
        {
            var selectedType = DropdownToExtrasType(value);
            bool isNoBall = selectedType == ExtrasType.NoBall;

            if (view.extrasDialog.includeExtrasToggle != null)
                view.extrasDialog.includeExtrasToggle.SetIsOnWithoutNotify(false);

            UpdateExtrasRunsSelectionState();

            if (view.extrasDialog.batRunsInput != null)
            {
                view.extrasDialog.batRunsInput.gameObject.SetActive(view.extrasDialog.noBallBatRunsToggle == null);
                view.extrasDialog.batRunsInput.interactable =
                    isNoBall && view.extrasDialog.noBallBatRunsToggle == null;

                if (!isNoBall)
                    view.extrasDialog.batRunsInput.SetTextWithoutNotify(string.Empty);
            }

            UpdateExtrasDialogInputHints(selectedType);
            UpdateExtrasDialogDismissalToggle(selectedType);
            UpdateNoBallBatRunsToggle(selectedType);

            // A newly chosen no-ball starts with the dismissal declaration off; for other types
            // UpdateExtrasDialogDismissalToggle has already turned it off.
            if (view.extrasDialog.dismissalToggle != null && selectedType == ExtrasType.NoBall)
                view.extrasDialog.dismissalToggle.isOn = false;

            if (view.extrasDialog.titleText != null)
            {
                view.extrasDialog.titleText.text = selectedType switch
                {
                    ExtrasType.Wide => "Record Wide",
                    ExtrasType.NoBall => "Record No Ball",
                    ExtrasType.Byes => "Record Byes",
                    ExtrasType.LegByes => "Record Leg Byes",
                    _ => "Record Extras"
                };
            }
        }

        /// <summary>
        /// Promotes an unfinished match to Live, saving only when the status actually changes, and
        /// points both ActiveMatchService and MatchContext at it. Completed and archived matches
        /// return before anything is written, so viewing them never changes their status or the
        /// active pointer. Once the match is Live, repeat calls only set the two ids again.
        /// </summary>
        private void EnsureSessionMarkedLiveForScoring()
        {
            if (match == null) return;
            if (match.IsCompleted || match.SessionStatus == SessionStatus.Archived) return;

            if (match.SessionStatus != SessionStatus.Live)
            {
                match.MarkLive();
                MatchRepository.Save(match);
            }

            ActiveMatchService.SetActive(match.MatchId);
            MatchContext.SetCurrent(match.MatchId);
        }

        // ---------------- MATCH IO ----------------

        private void EnsureMatchLoaded()
        {
            string id = ResolveSessionMatchId();
            if (string.IsNullOrWhiteSpace(id))
                return;

            if (lastLoadedMatchId == id && match != null && inn != null)
                return;

            LoadMatchOrFail();
        }

        /// <summary>
        /// ActiveMatchService wins; MatchContext is consulted only when no active id is stored.
        /// Either may yield null or whitespace, which callers treat as no match selected.
        /// </summary>
        private string ResolveSessionMatchId()
        {
            string activeMatchId = ActiveMatchService.GetActiveMatchId();
            if (!string.IsNullOrWhiteSpace(activeMatchId))
                return activeMatchId;

            // Compatibility fallback for platform handoffs. Once a live match is resolved,
            // EnsureSessionMarkedLiveForScoring promotes it into the new active source of truth.
            return MatchContext.GetLastOrCurrent();
        }

        /// <summary>
        /// Clearing the id also means that, if the load fails, the next EnsureMatchLoaded retries
        /// instead of treating the old match as already loaded.
        /// </summary>
        private void ReloadFromResolvedMatch()
        {
            // Allow a reload after the same match id is promoted from legacy MatchContext
            // into the canonical ActiveMatchService pointer.
            lastLoadedMatchId = null;
            LoadMatchOrFail();
        }

        /// <summary>
        /// Shows the scorecard shortcut only while the scoring page is visible and the scorecard
        /// page is not; without a pageScoring reference this object's own activeInHierarchy is used
        /// instead.
        /// </summary>
        private void RefreshScorecardButtonVisibility()
        {
            if (view == null || view.btnScorecard == null) return;

            bool scoringVisible = pageScoring != null ? pageScoring.activeInHierarchy : gameObject.activeInHierarchy;
            bool scorecardVisible = (pageScorecard != null && pageScorecard.activeInHierarchy);

            view.btnScorecard.gameObject.SetActive(scoringVisible && !scorecardVisible);
        }

        /// <summary>
        /// Opens the scorecard as an overlay: the scoring page stays active, and SetAsLastSibling
        /// moves the scorecard to the end of its parent's children, which Unity UI draws on top.
        /// Reload lets the scorecard read the latest state, and the shortcut button then hides
        /// because the scorecard is now visible.
        /// </summary>
        public void OpenScorecardPage()
        {
            // Resolve page reference if it wasn't hooked via Inspector
            if (pageScorecard == null && pageRouter != null)
                pageScorecard = pageRouter.pageScorecard;

            // Resolve Scorecard controller
            if (scorecardController == null)
                scorecardController = FindFirstObjectByType<ScorecardController>(FindObjectsInactive.Include);

            // Show Scorecard page on top
            if (pageScorecard != null)
            {
                pageScorecard.SetActive(true);
                pageScorecard.transform.SetAsLastSibling();
            }
            
            scorecardController?.Reload();
            RefreshScorecardButtonVisibility();
        }
        
        /// <summary>
        /// Public entry point that forces a fresh load of the resolved match, discarding the undo
        /// and redo history even when the match id is unchanged.
        /// </summary>
        public void ReloadMatch()
        {
            ReloadFromResolvedMatch();
        }
        
        /// <summary>
        /// Full load path: resolves the id, resumes the match from storage, resets every per-match
        /// flag and hint, rebuilds the header, dropdowns and panels, and re-runs the end-of-innings
        /// and end-of-match checks so a reopened match lands on the right overlay or prompt. Each
        /// failure sets a status message and returns.
        /// </summary>
        private void LoadMatchOrFail()
        {
            string id = ResolveSessionMatchId();
            if (string.IsNullOrWhiteSpace(id))
            {
                view.SetStatus("No match selected. Go back to Setup and create a match.");
                return;
            }

            // The history belongs to the match loaded before, so it is dropped even when this load fails.
            _undoStack.Clear();
            _redoStack.Clear();
            RefreshHistoryButtons();

            // Scoring is a live-session entry point, so it must only accept unfinished matches.
            if (!JalriTor.Core.Services.MatchRepository.TryResumeMatch(id, out match) || match == null)
            {
                view.SetStatus("Failed to load match save.");
                return;
            }
            
            if (match.CurrentInnings == null)
            {
                view.SetStatus("Match has no innings yet. Go back and re-create match.");
                return;
            }

            HideTransientUI();
            inn = match.CurrentInnings;
            lastLoadedMatchId = id;
            EnsureSessionMarkedLiveForScoring();

            ResetPendingScoringState();

            // Keep MatchContext coherent for Stats/Highlights, but only write the
            // persistent active match for live matches.
            if (!match.IsCompleted && match.SessionStatus != SessionStatus.Archived)
            {
                EnsureSessionMarkedLiveForScoring();
            }
            else
            {
                MatchContext.SetCurrent(match.MatchId);
            }

            ResetLiveHighlightHints();

            BuildHeader();
            BuildOnFieldDropdowns();

            RefreshUI();
            RefreshLowerPanels();
            RefreshReplayHighlights();

            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();

            sectionController?.MarkClean();
            
            PublishLiveMatchContext();
            RefreshScorecardButtonVisibility();
        }

        // ---------------- TRACK CHANGES: UNDO / REDO ----------------

        private void PushUndoSnapshot()
        {
            if (match == null || inn == null) return;

            _undoStack.Push(CaptureSnapshot());
            _redoStack.Clear();
            RefreshHistoryButtons();
        }

        /// <summary>
        /// Records a deep copy of the current innings' deliveries plus the crease and bowler ids,
        /// the controller's pending flags and the match-level result fields. Other innings are not
        /// captured, only the current index, so a restore rewrites only the innings at that index.
        /// </summary>
        private ScoringSnapshot CaptureSnapshot()
        {
            return new ScoringSnapshot
            {
                deliveries = CloneDeliveries(inn.Deliveries),
                strikerId = inn.StrikerId,
                nonStrikerId = inn.NonStrikerId,
                currentBowlerId = inn.CurrentBowlerId,
                awaitingNewBowler = awaitingNewBowler,
                inningsComplete = inningsComplete,
                awaitingMatchCompleteConfirm = awaitingMatchCompleteConfirm,
                pendingResultText = pendingResultText,
                matchIsCompleted = match != null && match.IsCompleted,
                matchResultText = match != null ? match.ResultText : "",
                targetRuns = match != null ? match.TargetRuns : 0,
                currentInningsIndex = match != null ? match.CurrentInningsIndex : 0,
                sessionStatus = match != null ? match.SessionStatus : default(SessionStatus),
                completedUtcIso = match != null ? match.CompletedUtcIso : ""
            };
        }

        /// <summary>
        /// Returns the match to a captured state in place: selects the captured innings with its
        /// index clamped into range, refills its delivery list from a fresh copy, re-applies
        /// crease, bowler and flags, then re-derives the session status and active pointers before
        /// saving and redrawing. Example: undoing StartNextInnings restores index 0 while the added
        /// second innings stays in match.Innings, which is why StartNextInnings reuses and clears
        /// it.
        /// </summary>
        private void RestoreSnapshot(ScoringSnapshot snap)
        {
            if (snap == null || match == null) return;

            HideTransientUI();

            if (match.Innings != null && match.Innings.Count > 0)
            {
                int safeIndex = Mathf.Clamp(snap.currentInningsIndex, 0, match.Innings.Count - 1);
                match.SetCurrentInningsIndex(safeIndex);
                inn = match.CurrentInnings;
            }

            if (inn == null)
            {
                view.SetStatus("Restore failed: no current innings.");
                return;
            }

            // The delivery list is read through an interface type; refilling it in place needs the
            // concrete List, so any other backing type stops the restore with a status message.
            if (!(inn.Deliveries is List<Delivery> deliveries))
            {
                view.SetStatus("Restore failed: innings delivery list is not writable.");
                return;
            }

            deliveries.Clear();
            // Copied again so later edits to the innings never write into the snapshot object,
            // which is not discarded by this method.
            deliveries.AddRange(CloneDeliveries(snap.deliveries));

            inn.SetOpeners(snap.strikerId, snap.nonStrikerId);
            inn.SetBowler(snap.currentBowlerId);

            awaitingNewBowler = snap.awaitingNewBowler;
            inningsComplete = snap.inningsComplete;
            awaitingMatchCompleteConfirm = snap.awaitingMatchCompleteConfirm;
            pendingResultText = snap.pendingResultText;

            // The plain fields are assigned first; the session status is not assigned directly, so
            // the switch below sets it through the matching Mark method.
            match.IsCompleted = snap.matchIsCompleted;
            match.ResultText = snap.matchResultText;
            match.TargetRuns = snap.targetRuns;
            match.CompletedUtcIso = snap.completedUtcIso ?? "";

            switch (snap.sessionStatus)
            {
                // MarkCompleted receives the result text just restored, and the captured timestamp
                // is written again afterwards so it is the value that remains.
                case SessionStatus.Completed:
                    match.MarkCompleted(match.ResultText);
                    match.CompletedUtcIso = snap.completedUtcIso ?? match.CompletedUtcIso;
                    break;

                case SessionStatus.Paused:
                    match.MarkPaused();
                    break;

                case SessionStatus.Archived:
                    match.MarkArchived();
                    break;

                case SessionStatus.Live:
                    match.MarkLive();
                    break;

                // Any other status value: an unfinished match is made Live, and a completed one
                // keeps the status it already has.
                default:
                    if (!match.IsCompleted)
                        match.MarkLive();
                    break;
            }

            MatchRepository.Save(match);

            // A finished or archived match is removed as the active match and only MatchContext
            // keeps its id; any other match becomes active again, for example after undoing a
            // confirmed result.
            if (match.IsCompleted || match.SessionStatus == SessionStatus.Completed || match.SessionStatus == SessionStatus.Archived)
            {
                ActiveMatchService.ClearActive();
                MatchContext.SetCurrent(match.MatchId);
            }
            else
            {
                ActiveMatchService.SetActive(match.MatchId);
            }

            BuildOnFieldDropdowns();
            RefreshUI();
            RefreshLowerPanels();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();
            PublishLiveMatchContext();
        }

        /// <summary>
        /// Deep copies deliveries with a JsonUtility round trip. Null entries are dropped, and only
        /// the fields JsonUtility serializes are carried into the copy. Returns an empty list
        /// rather than null when there is nothing to copy.
        /// </summary>
        private List<Delivery> CloneDeliveries(IReadOnlyList<Delivery> source)
        {
            var wrapper = new DeliveryListWrapper();
            if (source != null)
            {
                foreach (var d in source)
                {
                    if (d != null) wrapper.items.Add(d);
                }
            }

            string json = JsonUtility.ToJson(wrapper);
            var clone = JsonUtility.FromJson<DeliveryListWrapper>(json);
            return clone?.items ?? new List<Delivery>();
        }

        /// <summary>
        /// JsonUtility cannot serialize a bare List as its root object, so the list is wrapped in a
        /// serializable class with a public field.
        /// </summary>
        [Serializable]
        private class DeliveryListWrapper
        {
            public List<Delivery> items = new List<Delivery>();
        }

        /// <summary>
        /// One undo or redo entry. It holds the current innings and the match-level completion
        /// fields; team rosters, other innings and the number of innings are not part of it.
        /// </summary>
        private class ScoringSnapshot
        {
            public List<Delivery> deliveries = new List<Delivery>();
            public string strikerId;
            public string nonStrikerId;
            public string currentBowlerId;
            public bool awaitingNewBowler;
            public bool inningsComplete;
            public bool awaitingMatchCompleteConfirm;
            public string pendingResultText;
            public bool matchIsCompleted;
            public string matchResultText;
            public int targetRuns;
            public int currentInningsIndex;
            public SessionStatus sessionStatus;
            public string completedUtcIso;
        }

        /// <summary>
        /// Closes every overlay and dialog without touching scoring state; called before loads and
        /// restores so no dialog built for the old state stays open.
        /// </summary>
        private void HideTransientUI()
        {
            if (view.nextInningsPanel != null) view.nextInningsPanel.SetActive(false);
            if (view.wicketDialog != null) view.wicketDialog.Show(false);
            if (view.bowlerDialog != null) view.bowlerDialog.Show(false);
            if (view.extrasDialog != null) view.extrasDialog.Show(false);
            if (view.confirmMatchCompleteModal != null) view.confirmMatchCompleteModal.Hide();
        }

        /// <summary>
        /// Both buttons read the stack counts, so this runs after every push, pop and clear.
        /// </summary>
        private void RefreshHistoryButtons()
        {
            if (view.btnUndo != null) view.btnUndo.interactable = CanUndo;
            if (view.btnRedo != null) view.btnRedo.interactable = CanRedo;
        }

        private bool CanUndo => _undoStack.Count > 0;
        private bool CanRedo => _redoStack.Count > 0;

        // ---------------- UI BUILD ----------------

        private void BuildHeader()
        {
            string d = match.MatchDateIso;

            view.matchHeaderText.text =
                $"{TeamDisplayNameResolver.ForMatch(match, "Team A", "Team B")} | {match.Venue} | {d}";
        }

        /// <summary>
        /// Fills the three on-field dropdowns with roster names in roster order, which lets
        /// SetDropdownValueByPlayerId select by roster index, then selects the players already set
        /// on the innings. The setup hint switches once the first delivery exists.
        /// </summary>
        private void BuildOnFieldDropdowns()
        {
            var batTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

            var batNames = batTeam.Players.Select(p => p.Name).ToList();

            view.strikerDropdown.ClearOptions();
            view.nonStrikerDropdown.ClearOptions();

            view.strikerDropdown.AddOptions(batNames);
            view.nonStrikerDropdown.AddOptions(batNames);

            var bowlNames = bowlTeam.Players.Select(p => p.Name).ToList();
            view.bowlerDropdown.ClearOptions();
            view.bowlerDropdown.AddOptions(bowlNames);
            
            SetDropdownValueByPlayerId(view.strikerDropdown, batTeam, inn.StrikerId);
            SetDropdownValueByPlayerId(view.nonStrikerDropdown, batTeam, inn.NonStrikerId);
            SetDropdownValueByPlayerId(view.bowlerDropdown, bowlTeam, inn.CurrentBowlerId);

            if (view.setupHintText != null)
            {
                view.setupHintText.text = HasRecordedDeliveries()
                    ? "Current on-field players are locked after scoring starts."
                    : "Select striker, non-striker, and bowler. You can update this before the first ball.";
            }

            // No need to rebuild dialog state here. We now rebuild the dismissed batter
            // list fresh each time the wicket dialog is opened.

        }

        /// <summary>
        /// All three ids must be non-blank before a ball, wicket, extra or highlight is accepted;
        /// after StartNextInnings they stay null until the user sets them.
        /// </summary>
        private bool OnFieldIsSet()
        {
            return !string.IsNullOrWhiteSpace(inn.StrikerId) &&
                   !string.IsNullOrWhiteSpace(inn.NonStrikerId) &&
                   !string.IsNullOrWhiteSpace(inn.CurrentBowlerId);
        }

        /// <summary>
        /// Turns the three dropdown names back into players by name lookup on the relevant team and
        /// stores their ids, with an undo entry taken first. Refused while the innings overlay is
        /// showing or when striker and non-striker names match ignoring case. RefreshUI hides the
        /// setup panel once on-field ids exist and a ball is recorded, which is how the line-up is
        /// locked after scoring starts.
        /// </summary>
        private void SetOnFieldFromDropdowns()
        {
            if (view.nextInningsPanel != null && view.nextInningsPanel.activeSelf)
            {
                view.SetStatus("Finish the innings prompt first.");
                return;
            }

            var batTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

            string strikerName = view.strikerDropdown.options[view.strikerDropdown.value].text;
            string nonStrikerName = view.nonStrikerDropdown.options[view.nonStrikerDropdown.value].text;
            string bowlerName = view.bowlerDropdown.options[view.bowlerDropdown.value].text;

            if (string.Equals(strikerName, nonStrikerName, StringComparison.OrdinalIgnoreCase))
            {
                view.SetStatus("Striker and non-striker cannot be the same player.");
                return;
            }

            Player striker = batTeam.FindPlayerByName(strikerName);
            Player nonStriker = batTeam.FindPlayerByName(nonStrikerName);
            Player bowler = bowlTeam.FindPlayerByName(bowlerName);

            // ✅ Undo first
            PushUndoSnapshot();

            inn.SetOpeners(striker.Id, nonStriker.Id);
            inn.SetBowler(bowler.Id);

            MatchRepository.Save(match);
            sectionController?.MarkDirty();
            RefreshUI();
            RefreshLowerPanels();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();
            PublishLiveMatchContext();

            view.SetStatus(HasRecordedDeliveries()
                ? "On-field updated."
                : "On-field set. You can still change it before the first ball.");
        }

        private bool HasRecordedDeliveries()
        {
            return inn != null && inn.Deliveries != null && inn.Deliveries.Count > 0;
        }

        /// <summary>
        /// Finds the player's roster index and selects that option, which matches only because the
        /// options were added in roster order. An id missing from the roster, or an index beyond
        /// the option count, leaves the current selection.
        /// </summary>
        private void SetDropdownValueByPlayerId(TMP_Dropdown dropdown, Team team, string playerId)
        {
            if (dropdown == null || team == null || string.IsNullOrWhiteSpace(playerId))
                return;

            int index = -1;

            for (int i = 0; i < team.Players.Count; i++)
            {
                var p = team.Players[i];
                if (p != null && p.Id == playerId)
                {
                    index = i;
                    break;
                }
            }

            if (index < 0 || index >= dropdown.options.Count)
                return;

            dropdown.value = index;
            dropdown.RefreshShownValue();
        }

        // ---------------- WICKET DIALOG ----------------

        private void OpenWicketDialog()
        {
            OpenWicketDialog(false);
        }

        /// <summary>
        /// Builds the wicket dialog for the current crease. noBallDismissalOnly limits the types to
        /// those allowed off a no-ball and marks the delivery to be stored as a no-ball with the
        /// pending runs. ConfirmWicketDialog recomputes the same new-batter list, so dropdown index
        /// i names available[i] as long as the deliveries are unchanged in between.
        /// </summary>
        private void OpenWicketDialog(bool noBallDismissalOnly)
        {
            if (!OnFieldIsSet())
            {
                view.SetStatus("Set striker, non-striker and bowler first.");
                return;
            }

            if (!CanRegisterAnotherBall())
            {
                view.SetStatus("Innings complete. Use Undo to correct the last ball, or start the next innings.");
                view.SetScoringButtonsEnabled(false);
                return;
            }

            var batTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

            // Fielders list = bowling team players
            var fielders = bowlTeam.Players.Select(p => p.Name).ToList();
            view.wicketDialog.fielderDropdown.ClearOptions();
            view.wicketDialog.fielderDropdown.AddOptions(fielders);
            // Fielders are listed by name; ConfirmWicketDialog maps the chosen name back to a
            // player of the bowling team.
            view.wicketDialog.fielderDropdown.value = 0;
            view.wicketDialog.fielderDropdown.RefreshShownValue();

            // New batter list = batting team, excluding current batters and already-out players
            List<Player> available = GetAvailableNewBatters(batTeam);

            view.wicketDialog.newBatterDropdown.ClearOptions();

            // With nobody left to come in, a single disabled placeholder option is shown; the
            // wicket can still be recorded, with no replacement id.
            wicketDialogNoBattersAvailable = (available == null || available.Count == 0);

            if (wicketDialogNoBattersAvailable)
            {
                view.wicketDialog.newBatterDropdown.AddOptions(new List<string> { "(No batters available)" });
                view.wicketDialog.newBatterDropdown.value = 0;
                view.wicketDialog.newBatterDropdown.interactable = false;
            }
            else
            {
                // Blank names get a placeholder label; only the selected index is used on confirm,
                // so label text never reaches the delivery.
                var names = available
                    .Select(p => string.IsNullOrWhiteSpace(p?.Name) ? "(Unnamed player)" : p.Name.Trim())
                    .ToList();

                view.wicketDialog.newBatterDropdown.AddOptions(names);
                view.wicketDialog.newBatterDropdown.value = 0;
                view.wicketDialog.newBatterDropdown.interactable = true;
            }

            view.wicketDialog.newBatterDropdown.RefreshShownValue();
            PopulateWicketDialogOptions(noBallDismissalOnly);

            ApplyWicketDialogVisibility();
            // The listener is replaced on each open so changing the type re-filters who can be out
            // and shows the fielder row only for caught, run out and stumped.
            view.wicketDialog.wicketTypeDropdown.onValueChanged.RemoveAllListeners();
            view.wicketDialog.wicketTypeDropdown.onValueChanged.AddListener(_ => ApplyWicketDialogVisibility());

            // Set after the dialog is filled so ConfirmWicketDialog and the cancel handler know
            // which flow opened it.
            _openingWicketDialogForNoBallDismissal = noBallDismissalOnly;
            view.wicketDialog.Show(true);
        }

        /// <summary>
        /// Rebuilds the type labels in the same order as _activeWicketDialogTypes, which
        /// DropdownToWicketType reads, and selects the first entry: Bowled in the normal list, Run
        /// Out in the no-ball list.
        /// </summary>
        private void PopulateWicketDialogOptions(bool noBallDismissalOnly)
        {
            if (view == null || view.wicketDialog == null || view.wicketDialog.wicketTypeDropdown == null)
                return;

            _activeWicketDialogTypes.Clear();

            if (noBallDismissalOnly)
            {
                // Only dismissal types that can still occur legally off a no-ball.
                // Bowled, Caught, LBW, Hit Wicket, Stumped, Retired Hurt, and Timed Out are excluded.
                _activeWicketDialogTypes.Add(WicketType.RunOut);
                _activeWicketDialogTypes.Add(WicketType.ObstructingField);
                _activeWicketDialogTypes.Add(WicketType.HandledBall);
            }
            else
            {
                _activeWicketDialogTypes.Add(WicketType.Bowled);
                _activeWicketDialogTypes.Add(WicketType.Caught);
                _activeWicketDialogTypes.Add(WicketType.LBW);
                _activeWicketDialogTypes.Add(WicketType.RunOut);
                _activeWicketDialogTypes.Add(WicketType.Stumped);
                _activeWicketDialogTypes.Add(WicketType.HitWicket);
                _activeWicketDialogTypes.Add(WicketType.RetiredHurt);
                _activeWicketDialogTypes.Add(WicketType.ObstructingField);
                _activeWicketDialogTypes.Add(WicketType.HandledBall);
                _activeWicketDialogTypes.Add(WicketType.TimedOut);
            }

            List<string> labels = new List<string>(_activeWicketDialogTypes.Count);

            for (int i = 0; i < _activeWicketDialogTypes.Count; i++)
                labels.Add(FormatWicketTypeLabel(_activeWicketDialogTypes[i]));

            view.wicketDialog.wicketTypeDropdown.ClearOptions();
            view.wicketDialog.wicketTypeDropdown.AddOptions(labels);
            view.wicketDialog.wicketTypeDropdown.value = 0;
            view.wicketDialog.wicketTypeDropdown.RefreshShownValue();
        }

        private void ApplyWicketDialogVisibility()
        {
            if (view.wicketDialog == null) return;

            WicketType wt = DropdownToWicketType(view.wicketDialog.wicketTypeDropdown.value);
            UpdateWicketOutBatterOptions(wt);

            bool fielderVisible =
                wt == WicketType.Caught ||
                wt == WicketType.RunOut ||
                wt == WicketType.Stumped;

            if (view.wicketDialog.fielderRow != null)
                view.wicketDialog.fielderRow.SetActive(fielderVisible);
        }

        /// <summary>
        /// Option 0 is always the striker and option 1, when present, the non-striker, matching the
        /// 0/1 reading in ConfirmWicketDialog. For striker-only types (bowled, caught, LBW,
        /// stumped, hit wicket) the choice is reset to the striker and locked; otherwise the
        /// previous choice is kept, clamped into range.
        /// </summary>
        private void UpdateWicketOutBatterOptions(WicketType wicketType)
        {
            if (view.wicketDialog == null ||
                view.wicketDialog.outBatterDropdown == null ||
                match == null ||
                inn == null)
            {
                return;
            }

            var batTeam = match.GetTeamById(inn.BattingTeamId);
            string strikerName = ResolvePlayerName(batTeam, inn.StrikerId);
            string nonStrikerName = ResolvePlayerName(batTeam, inn.NonStrikerId);

            bool nonStrikerSelectable = AllowsNonStrikerDismissalSelection(wicketType);

            List<string> options = new List<string>
            {
                FormatBatterDialogName(strikerName) + " (Striker)"
            };

            if (nonStrikerSelectable)
                options.Add(FormatBatterDialogName(nonStrikerName) + " (Non-striker)");

            int previousValue = view.wicketDialog.outBatterDropdown.value;

            view.wicketDialog.outBatterDropdown.ClearOptions();
            view.wicketDialog.outBatterDropdown.AddOptions(options);
            view.wicketDialog.outBatterDropdown.value = nonStrikerSelectable
                ? Mathf.Clamp(previousValue, 0, options.Count - 1)
                : 0;
            view.wicketDialog.outBatterDropdown.RefreshShownValue();
            view.wicketDialog.outBatterDropdown.interactable = nonStrikerSelectable;
        }

        private static bool AllowsNonStrikerDismissalSelection(WicketType wicketType)
        {
            return wicketType == WicketType.RunOut ||
                   wicketType == WicketType.RetiredHurt ||
                   wicketType == WicketType.ObstructingField ||
                   wicketType == WicketType.HandledBall ||
                   wicketType == WicketType.TimedOut;
        }

        /// <summary>
        /// Records the wicket as one delivery through AddBallInternal, carrying the type, who is
        /// out, the fielder where relevant and the replacement id. For a no-ball dismissal the
        /// pending bat runs and no-ball extras go on the same delivery; otherwise it is a zero-run
        /// ball with no extras. The on-field and innings-state checks ran in OpenWicketDialog, not
        /// here.
        /// </summary>
        private void ConfirmWicketDialog()
        {
            // ✅ Undo first
            PushUndoSnapshot();

            var batTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

            List<Player> available = GetAvailableNewBatters(batTeam);
            bool noBattersAvailable = (available == null || available.Count == 0);

            // Resolved through the type list of the flow that opened the dialog, so the same index
            // can mean a different type in the no-ball flow.
            WicketType wt = DropdownToWicketType(view.wicketDialog.wicketTypeDropdown.value);

            // Who got out
            // 0 = Striker, 1 = Non-striker
            string outId = (view.wicketDialog.outBatterDropdown.value == 0)
                ? inn.StrikerId
                : inn.NonStrikerId;

            // Fielder (used for caught / run out / stumped)
            string fielderId = null;
            if (wt == WicketType.Caught || wt == WicketType.RunOut || wt == WicketType.Stumped)
            {
                string fielderName = view.wicketDialog.fielderDropdown.options[view.wicketDialog.fielderDropdown.value].text;
                var fielder = bowlTeam.FindPlayerByName(fielderName);
                fielderId = fielder != null ? fielder.Id : null;
            }

            // New batter id/name follow-up
            string newId = null;
            string newName = null;

            // The index is clamped so a stale selection still picks a real player; with 3
            // available and a value of 5, available[2] is chosen.
            if (!noBattersAvailable)
            {
                int newIndex = Mathf.Clamp(
                    view.wicketDialog.newBatterDropdown.value,
                    0,
                    available.Count - 1
                );

                var chosen = available[newIndex];
                newId = chosen.Id;
                newName = chosen.Name;
            }

            AddBallInternal(
                _openingWicketDialogForNoBallDismissal ? _pendingNoBallBatRuns : 0,
                _openingWicketDialogForNoBallDismissal ? ExtrasType.NoBall : ExtrasType.None,
                _openingWicketDialogForNoBallDismissal ? _pendingNoBallExtrasRuns : 0,
                wt,
                outId,
                fielderId,
                newId
            );

            // Crease and bowler ids are re-derived from the full delivery list, so the state after
            // a wicket comes from the same derivation as after an ordinary ball.
            ApplyResimulatedState();
            view.wicketDialog.Show(false);
            // Captured before ClearPendingNoBallDismissal resets the flag, because the status text
            // below still depends on it.
            bool noBallDismissal = _openingWicketDialogForNoBallDismissal;
            ClearPendingNoBallDismissal();
            MatchRepository.Save(match);
            sectionController?.MarkDirty();
            RefreshUI();
            RefreshLowerPanels();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();
            PublishLiveMatchContext();

            if (noBattersAvailable)
            {
                view.SetStatus($"Wicket recorded ({wt}). No batters remaining — innings complete.");
            }
            else
            {
                view.SetStatus($"Wicket recorded ({wt}). New batter: {newName}");
            }
            string statusPrefix = noBallDismissal
                ? $"No-ball dismissal recorded ({wt})"
                : $"Wicket recorded ({wt})";

            if (noBattersAvailable)
            {
                view.SetStatus($"{statusPrefix}. No batters remaining - innings complete.");
            }
            else
            {
                view.SetStatus($"{statusPrefix}. New batter: {newName}");
            }
        }

        /// <summary>
        /// Example: in the no-ball dialog the active list is RunOut, ObstructingField, HandledBall,
        /// so index 1 yields ObstructingField, while the fixed table below would give Caught. The
        /// table is used only when no list has been built yet; unknown indexes give Bowled.
        /// </summary>
        private WicketType DropdownToWicketType(int value)
        {
            if (_activeWicketDialogTypes.Count > 0 && value >= 0 && value < _activeWicketDialogTypes.Count)
                return _activeWicketDialogTypes[value];

            // Legacy fallback if the dialog has not been opened yet.
            return value switch
            {
                0 => WicketType.Bowled,
                1 => WicketType.Caught,
                2 => WicketType.LBW,
                3 => WicketType.RunOut,
                4 => WicketType.Stumped,
                5 => WicketType.HitWicket,
                6 => WicketType.RetiredHurt,
                7 => WicketType.ObstructingField,
                8 => WicketType.HandledBall,
                9 => WicketType.TimedOut,
                _ => WicketType.Bowled
            };
        }

        /// <summary>
        /// Batters who can come in: the roster minus the two at the crease and minus everyone
        /// dismissed in this innings. Retired-hurt entries do not count as out, so a retired player
        /// appears here again once off the crease. Roster order is kept.
        /// </summary>
        private List<Player> GetAvailableNewBatters(Team battingTeam)
        {
            // Players who are out already (have a wicket delivery with PlayerOutId)
            var outIds = new HashSet<string>();
            foreach (var d in inn.Deliveries)
            {
                if (d == null) continue;
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt && !string.IsNullOrWhiteSpace(d.PlayerOutId))
                    outIds.Add(d.PlayerOutId);
            }

            // Exclude current batters and already-out
            return battingTeam.Players
                .Where(p => p.Id != inn.StrikerId && p.Id != inn.NonStrikerId && !outIds.Contains(p.Id))
                .ToList();
        }

        // ---------------- EXTRAS DIALOG ----------------

        private void OpenExtrasDialog(ExtrasType type)
        {
            if (!OnFieldIsSet())
            {
                view.SetStatus("Set striker, non-striker and bowler first.");
                return;
            }

            if (!CanRegisterAnotherBall())
            {
                view.SetStatus("Innings complete. Use Undo to correct the last ball, or start the next innings.");
                view.SetScoringButtonsEnabled(false);
                return;
            }

            // Kept as the fallback type for UpdateExtrasRunsSelectionState when the dialog has no
            // type dropdown.
            pendingExtrasType = type;
            view.extrasDialog.Show(true);

            // Assigning value rather than calling SetValueWithoutNotify raises onValueChanged when
            // the index changes, which runs OnExtrasTypeChangedInDialog; the resets below then set
            // the same controls again for this type.
            view.extrasDialog.extrasTypeDropdown.value = type switch
            {
                ExtrasType.Wide => 0,
                ExtrasType.NoBall => 1,
                ExtrasType.Byes => 2,
                ExtrasType.LegByes => 3,
                _ => 0
            };

            ConfigureExtrasRunDropdowns();
            if (view.extrasDialog.extrasRunsInput != null)
                view.extrasDialog.extrasRunsInput.SetTextWithoutNotify(string.Empty);
            ResetExtrasRunDropdownSelection();

            if (view.extrasDialog.includeExtrasToggle != null)
                view.extrasDialog.includeExtrasToggle.SetIsOnWithoutNotify(false);

            if (view.extrasDialog.batRunsInput != null)
                view.extrasDialog.batRunsInput.SetTextWithoutNotify(string.Empty);

            if (view.extrasDialog.noBallBatRunsToggle != null)
                view.extrasDialog.noBallBatRunsToggle.SetIsOnWithoutNotify(false);

            UpdateExtrasRunsSelectionState();

            bool isNoBall = type == ExtrasType.NoBall;
            if (view.extrasDialog.batRunsInput != null)
            {
                view.extrasDialog.batRunsInput.gameObject.SetActive(view.extrasDialog.noBallBatRunsToggle == null);
                view.extrasDialog.batRunsInput.interactable = isNoBall && view.extrasDialog.noBallBatRunsToggle == null;

                if (!isNoBall)
                    view.extrasDialog.batRunsInput.SetTextWithoutNotify(string.Empty);
            }
            UpdateExtrasDialogInputHints(type);
            UpdateExtrasDialogDismissalToggle(type);
            UpdateNoBallBatRunsToggle(type);

            if (view.extrasDialog.titleText != null)
            {
                view.extrasDialog.titleText.text = type switch
                {
                    ExtrasType.Wide => "Record Wide",
                    ExtrasType.NoBall => "Record No Ball",
                    ExtrasType.Byes => "Record Byes",
                    ExtrasType.LegByes => "Record Leg Byes",
                    _ => "Record Extras"
                };
            }

            view.SetStatus(type switch
            {
                ExtrasType.Wide => "Recording wides...",
                ExtrasType.NoBall => "Recording no-ball...",
                ExtrasType.Byes => "Recording byes...",
                ExtrasType.LegByes => "Recording leg byes...",
                _ => "Recording extras..."
            });
        }

        /// <summary>
        /// Makes the count dropdown list 1 to 7 and hides the boundary dropdown. The label at index
        /// i is i + 1, which ResolveAdditionalExtrasCount and SetExtrasCountDropdownValue both rely
        /// on.
        /// </summary>
        private void ConfigureExtrasRunDropdowns()
        {
            if (view == null || view.extrasDialog == null) return;

            var extrasCountDropdown = GetExtrasCountDropdown();
            if (extrasCountDropdown != null)
                SetDropdownOptions(extrasCountDropdown, "1", "2", "3", "4", "5", "6", "7");

            if (view.extrasDialog.extrasBoundaryRunsDropdown != null)
                view.extrasDialog.extrasBoundaryRunsDropdown.gameObject.SetActive(false);
        }

        /// <summary>
        /// Leaves the dropdown alone when it already holds exactly these labels in this order, so
        /// reopening the dialog keeps the selection and fires nothing; otherwise it rebuilds the
        /// options and silently selects index 0.
        /// </summary>
        private static void SetDropdownOptions(TMP_Dropdown dropdown, params string[] labels)
        {
            if (dropdown == null || labels == null || labels.Length == 0)
                return;

            if (dropdown.options != null &&
                dropdown.options.Count == labels.Length &&
                dropdown.options.Select(o => o.text).SequenceEqual(labels))
            {
                return;
            }

            dropdown.ClearOptions();
            dropdown.AddOptions(labels.Select(label => new TMP_Dropdown.OptionData(label)).ToList());
            dropdown.SetValueWithoutNotify(0);
            dropdown.RefreshShownValue();
        }

        /// <summary>
        /// Silently returns both run dropdowns to index 0, which means one additional extra.
        /// </summary>
        private void ResetExtrasRunDropdownSelection()
        {
            if (view == null || view.extrasDialog == null) return;

            var extrasCountDropdown = GetExtrasCountDropdown();
            if (extrasCountDropdown != null)
                extrasCountDropdown.SetValueWithoutNotify(0);

            if (view.extrasDialog.extrasBoundaryRunsDropdown != null)
                view.extrasDialog.extrasBoundaryRunsDropdown.SetValueWithoutNotify(0);
        }

        /// <summary>
        /// Prefers extrasCountDropdown and falls back to extrasSingleRunsDropdown, so dialogs wired
        /// with either field work; null when neither is set, which switches the dialog to the typed
        /// runs field.
        /// </summary>
        private TMP_Dropdown GetExtrasCountDropdown()
        {
            if (view == null || view.extrasDialog == null)
                return null;

            return view.extrasDialog.extrasCountDropdown != null
                ? view.extrasDialog.extrasCountDropdown
                : view.extrasDialog.extrasSingleRunsDropdown;
        }

        private bool HasExtrasCountDropdown()
        {
            return GetExtrasCountDropdown() != null;
        }

        /// <summary>
        /// Run inputs are usable only while Include Extras is on, which counts as on when the
        /// toggle is absent. The count dropdown replaces the typed field when present; the boundary
        /// dropdown is always hidden. Turning extras off clears the typed value and returns the
        /// dropdowns to index 0, then the no-ball bat-runs toggle is re-evaluated because it also
        /// depends on the include toggle.
        /// </summary>
        private void UpdateExtrasRunsSelectionState()
        {
            if (view == null || view.extrasDialog == null)
                return;

            var includeExtrasToggle = view.extrasDialog.includeExtrasToggle;
            var runsInput = view.extrasDialog.extrasRunsInput;
            var combinedDropdown = GetExtrasCountDropdown();
            var boundaryDropdown = view.extrasDialog.extrasBoundaryRunsDropdown;

            bool extrasEnabled = includeExtrasToggle == null || includeExtrasToggle.isOn;
            bool usesCombinedDropdown = combinedDropdown != null;

            if (view.extrasDialog.includeExtrasToggleRow != null)
                view.extrasDialog.includeExtrasToggleRow.SetActive(true);

            if (runsInput != null)
            {
                runsInput.gameObject.SetActive(!usesCombinedDropdown);
                runsInput.interactable = !usesCombinedDropdown && extrasEnabled;

                if (!extrasEnabled)
                    runsInput.SetTextWithoutNotify(string.Empty);
            }

            if (combinedDropdown != null)
                combinedDropdown.interactable = extrasEnabled;

            if (boundaryDropdown != null)
            {
                boundaryDropdown.gameObject.SetActive(false);
                boundaryDropdown.interactable = false;
            }

            if (!extrasEnabled)
                ResetExtrasRunDropdownSelection();

            var selectedType = view.extrasDialog.extrasTypeDropdown != null
                ? DropdownToExtrasType(view.extrasDialog.extrasTypeDropdown.value)
                : pendingExtrasType;
            UpdateNoBallBatRunsToggle(selectedType);
        }

        /// <summary>
        /// Additional extras chosen in the count dropdown: index + 1 clamped to 1..7, so index 2
        /// means 3 more. Returns 0 when there is no dropdown.
        /// </summary>
        private int ResolveAdditionalExtrasCount()
        {
            if (view == null || view.extrasDialog == null) return 0;

            var combinedDropdown = GetExtrasCountDropdown();
            if (combinedDropdown != null)
                return Mathf.Clamp(combinedDropdown.value + 1, 1, 7);

            return 0;
        }

        /// <summary>
        /// Inverse of ResolveAdditionalExtrasCount: a count of 3 selects index 2. Counts outside
        /// 1..7 are clamped, and the options are built first so the index exists.
        /// </summary>
        private void SetExtrasCountDropdownValue(int additionalExtrasCount)
        {
            if (view == null || view.extrasDialog == null) return;

            ConfigureExtrasRunDropdowns();

            if (view.extrasDialog.extrasBoundaryRunsDropdown != null)
                view.extrasDialog.extrasBoundaryRunsDropdown.SetValueWithoutNotify(0);

            var combinedDropdown = GetExtrasCountDropdown();
            if (combinedDropdown != null)
                combinedDropdown.SetValueWithoutNotify(Mathf.Clamp(additionalExtrasCount, 1, 7) - 1);
        }

        private void ActivateExtrasRunSelector()
        {
            if (view == null || view.extrasDialog == null) return;

            var combinedDropdown = GetExtrasCountDropdown();
            if (combinedDropdown != null)
            {
                combinedDropdown.Select();
                return;
            }

            // Manual runs removed; no selector to activate.
        }

        /// <summary>
        /// Sets placeholder text for the typed fields; only the no-ball hint invites bat runs, in
        /// line with ConfirmExtrasDialog, which reads bat runs only for no-balls.
        /// </summary>
        private void UpdateExtrasDialogInputHints(ExtrasType type)
        {
            if (view == null || view.extrasDialog == null)
                return;

            string manualHint = type switch
            {
                ExtrasType.Wide => "Default is 1 wide. Toggle on to add extra wides.",
                ExtrasType.NoBall => "Default is 1 no-ball. Toggle on to add extra runs.",
                ExtrasType.Byes => "Default is 1 bye. Toggle on to add extra byes.",
                ExtrasType.LegByes => "Default is 1 leg bye. Toggle on to add extra leg byes.",
                _ => "Default is 1. Toggle on to add extras."
            };

            SetInputPlaceholder(view.extrasDialog.extrasRunsInput, manualHint);

            SetInputPlaceholder(
                view.extrasDialog.batRunsInput,
                type == ExtrasType.NoBall
                    ? "Bat runs only. Example: enter 4 if a no-ball was hit for four"
                    : type == ExtrasType.Wide
                        ? "Not used for wides. Leave as 0"
                        : type == ExtrasType.Byes
                            ? "Not used for byes. Leave as 0"
                            : type == ExtrasType.LegByes
                                ? "Not used for leg byes. Leave as 0"
                                : "Not used"
            );
        }

        /// <summary>
        /// Overloads for the legacy InputField and the TextMeshPro input field; a placeholder of
        /// any other text type is left as it is.
        /// </summary>
        private static void SetInputPlaceholder(InputField input, string text)
        {
            if (input != null && input.placeholder is Text placeholderText)
                placeholderText.text = text ?? string.Empty;
        }

        private static void SetInputPlaceholder(TMP_InputField input, string text)
        {
            if (input != null && input.placeholder is TMP_Text placeholderText)
                placeholderText.text = text ?? string.Empty;
        }

        /// <summary>
        /// Turns the dialog into run values. With Include Extras off the delivery carries 1 extra;
        /// with it on and a count dropdown, runs = 1 + additional count, so index 2 gives 1 + 3 =
        /// 4; with only the typed field the entered total is used, with missing or non-numeric text
        /// counting as 1. A declared no-ball dismissal is handed to the wicket dialog instead of
        /// being recorded here.
        /// </summary>
        private void ConfirmExtrasDialog()
        {
            var type = DropdownToExtrasType(view.extrasDialog.extrasTypeDropdown.value);
            bool extrasEnabled = view.extrasDialog.includeExtrasToggle == null ||
                                 view.extrasDialog.includeExtrasToggle.isOn;

            int circleCount = extrasEnabled && HasExtrasCountDropdown()
                ? ResolveAdditionalExtrasCount()
                : 0;
            int runs = extrasEnabled
                ? (HasExtrasCountDropdown()
                    ? 1 + circleCount
                    : ParseIntSafe(view.extrasDialog.extrasRunsInput != null ? view.extrasDialog.extrasRunsInput.text : string.Empty, 1))
                : 1;
            // The total is kept within 0..10, so a typed 15 becomes 10.
            runs = Mathf.Clamp(runs, 0, 10);

            // A typed total of 1 or less with extras included equals the default, so the dialog
            // stays open and asks for 2 or more, or for extras to be turned off.
            if (extrasEnabled && !HasExtrasCountDropdown() && runs <= 1)
            {
                view.SetStatus(GetExtrasDefaultValueMessage(type));

                if (view.extrasDialog.extrasRunsInput != null)
                    view.extrasDialog.extrasRunsInput.ActivateInputField();

                return;
            }

            int batRuns = 0;
            // No-ball bat runs. With the bat-runs toggle on, the count dropdown is reused as bat
            // runs and the no-ball itself is one extra: toggle on and index 3 gives batRuns 4 and
            // runs 1. Layouts without the toggle read a typed value clamped to 0..6.
            if (type == ExtrasType.NoBall)
            {
                if (view.extrasDialog.noBallBatRunsToggle != null && view.extrasDialog.noBallBatRunsToggle.isOn)
                {
                    batRuns = Mathf.Clamp(circleCount, 0, 7);
                    runs = 1;
                }
                else if (view.extrasDialog.noBallBatRunsToggle == null && view.extrasDialog.batRunsInput != null)
                {
                    batRuns = ParseIntSafe(view.extrasDialog.batRunsInput.text, 0);
                    batRuns = Mathf.Clamp(batRuns, 0, 6);
                }
            }

            bool declareNoBallWicket = type == ExtrasType.NoBall &&
                                       view != null &&
                                       view.extrasDialog != null &&
                                       view.extrasDialog.dismissalToggle != null &&
                                       view.extrasDialog.dismissalToggle.isOn;

            view.extrasDialog.Show(false);

            // Nothing is recorded yet; the pending fields carry runs, bat runs and the toggle
            // state into ConfirmWicketDialog, or back into this dialog if the wicket dialog is
            // cancelled.
            if (declareNoBallWicket)
            {
                _pendingNoBallExtrasRuns = runs;
                _pendingNoBallBatRuns = batRuns;
                _pendingNoBallRunsOffBat = view.extrasDialog.noBallBatRunsToggle != null &&
                                           view.extrasDialog.noBallBatRunsToggle.isOn;
                OpenWicketDialog(true);
                view.SetStatus("Select the legal dismissal for this no-ball.");
                return;
            }

            // Pass extras through the normal delivery pipeline so the innings-completion
            // logic treats them the same way as normal deliveries.
            AddBall(batRuns, type, runs, WicketType.None);

            // Show the innings-complete / start-next overlay only after the delivery
            // has been accepted and the innings state is stable again.
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();

            view.SetStatus("Extras recorded & saved.");
        }

        private static string GetExtrasDefaultValueMessage(ExtrasType type)
        {
            return type switch
            {
                ExtrasType.Wide => "1 wide is the default. Turn off Include Extras, or enter 2+ total wides.",
                ExtrasType.NoBall => "1 no-ball is the default. Turn off Include Extras, or enter 2+ total no-balls.",
                ExtrasType.Byes => "1 bye is the default. Turn off Include Extras, or enter 2+ total byes.",
                ExtrasType.LegByes => "1 leg bye is the default. Turn off Include Extras, or enter 2+ total leg byes.",
                _ => "1 extra is the default. Turn off Include Extras, or enter 2+ total extras."
            };
        }

        /// <summary>
        /// The dismissal declaration row is shown only for no-balls; for other types the toggle is
        /// also switched off, so it is unchecked the next time the row appears.
        /// </summary>
        private void UpdateExtrasDialogDismissalToggle(ExtrasType type)
        {
            if (view == null || view.extrasDialog == null)
                return;

            bool isNoBall = type == ExtrasType.NoBall;

            if (view.extrasDialog.dismissalToggleRow != null)
                view.extrasDialog.dismissalToggleRow.SetActive(isNoBall);

            if (view.extrasDialog.dismissalToggle != null && !isNoBall)
                view.extrasDialog.dismissalToggle.isOn = false;
        }

        /// <summary>
        /// The bat-runs toggle row is shown only for no-balls, and the toggle is usable only while
        /// Include Extras is on, because it reuses the count dropdown, which is disabled otherwise;
        /// in every other case it is switched off without raising events.
        /// </summary>
        private void UpdateNoBallBatRunsToggle(ExtrasType type)
        {
            if (view == null || view.extrasDialog == null)
                return;

            bool isNoBall = type == ExtrasType.NoBall;
            bool extrasEnabled = view.extrasDialog.includeExtrasToggle == null ||
                                 view.extrasDialog.includeExtrasToggle.isOn;

            if (view.extrasDialog.noBallBatRunsToggleRow != null)
                view.extrasDialog.noBallBatRunsToggleRow.SetActive(isNoBall);

            if (view.extrasDialog.noBallBatRunsToggle != null)
            {
                view.extrasDialog.noBallBatRunsToggle.interactable = isNoBall && extrasEnabled;

                if (!isNoBall || !extrasEnabled)
                    view.extrasDialog.noBallBatRunsToggle.SetIsOnWithoutNotify(false);
            }
        }

        /// <summary>
        /// Cancelling a no-ball dismissal returns to the extras dialog with the pending values
        /// instead of dropping the no-ball; cancelling a normal wicket just clears any pending
        /// state.
        /// </summary>
        private void HandleWicketDialogCancelled()
        {
            view.wicketDialog.Show(false);

            if (_openingWicketDialogForNoBallDismissal)
            {
                ReopenPendingNoBallDismissalDialog();
                return;
            }

            ClearPendingNoBallDismissal();
        }

        /// <summary>
        /// Reopens the no-ball dialog and writes the pending values back, so confirming again gives
        /// the same runs. Include Extras is turned on when the no-ball had more than one extra or
        /// bat runs via the toggle; the count dropdown is set to extras - 1 (4 extras selects a
        /// count of 3, index 2), or to the bat runs when the runs came off the bat. The dismissal
        /// toggle is turned on again.
        /// </summary>
        private void ReopenPendingNoBallDismissalDialog()
        {
            if (view == null || view.extrasDialog == null)
            {
                ClearPendingNoBallDismissal();
                return;
            }

            OpenExtrasDialog(ExtrasType.NoBall);

            if (view.extrasDialog.includeExtrasToggle != null)
                view.extrasDialog.includeExtrasToggle.SetIsOnWithoutNotify(_pendingNoBallExtrasRuns != 1 || _pendingNoBallRunsOffBat);

            UpdateExtrasRunsSelectionState();

            if (view.extrasDialog.extrasRunsInput != null)
                view.extrasDialog.extrasRunsInput.text = _pendingNoBallExtrasRuns.ToString();

            SetExtrasCountDropdownValue(Mathf.Max(1, _pendingNoBallExtrasRuns - 1));

            if (view.extrasDialog.batRunsInput != null)
                view.extrasDialog.batRunsInput.text = _pendingNoBallBatRuns.ToString();

            if (view.extrasDialog.noBallBatRunsToggle != null)
            {
                view.extrasDialog.noBallBatRunsToggle.SetIsOnWithoutNotify(_pendingNoBallRunsOffBat);

                if (_pendingNoBallRunsOffBat)
                    SetExtrasCountDropdownValue(Mathf.Max(1, _pendingNoBallBatRuns));
            }

            if (view.extrasDialog.dismissalToggle != null)
                view.extrasDialog.dismissalToggle.isOn = true;

            view.SetStatus("No-ball dismissal cancelled. Review the no-ball details.");
        }

        private void ClearPendingNoBallDismissal()
        {
            _openingWicketDialogForNoBallDismissal = false;
            _pendingNoBallExtrasRuns = 1;
            _pendingNoBallBatRuns = 0;
            _pendingNoBallRunsOffBat = false;
        }

        /// <summary>
        /// Display labels for the wicket dropdown; types without an entry here, such as Bowled,
        /// Caught and Stumped, show their enum name.
        /// </summary>
        private static string FormatWicketTypeLabel(WicketType wicketType)
        {
            return wicketType switch
            {
                WicketType.LBW => "LBW",
                WicketType.RunOut => "Run Out",
                WicketType.HitWicket => "Hit Wicket",
                WicketType.RetiredHurt => "Retired Hurt",
                WicketType.ObstructingField => "Obstructing the Field",
                WicketType.HandledBall => "Handled the Ball",
                WicketType.TimedOut => "Timed Out",
                _ => wicketType.ToString()
            };
        }

        private static string FormatBatterDialogName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? "Unknown batter" : name.Trim();
        }

        /// <summary>
        /// The type dropdown order is Wide, No Ball, Byes, Leg Byes, the reverse of the mapping in
        /// OpenExtrasDialog. Any other index is read as Wide.
        /// </summary>
        private static ExtrasType DropdownToExtrasType(int value)
        {
            return value switch
            {
                0 => ExtrasType.Wide,
                1 => ExtrasType.NoBall,
                2 => ExtrasType.Byes,
                3 => ExtrasType.LegByes,
                _ => ExtrasType.Wide
            };
        }

        /// <summary>
        /// Trims and parses; null, empty or non-numeric text returns the fallback, while negative
        /// numbers parse as they are and are left to the callers' clamps.
        /// </summary>
        private static int ParseIntSafe(string s, int fallback)
        {
            if (int.TryParse((s ?? "").Trim(), out int v))
                return v;
            return fallback;
        }

        // ---------------- NEXT BOWLER DIALOG ----------------

        private void OpenBowlerDialog()
        {
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

            var candidates = bowlTeam.Players
                .Where(p => p.Id != inn.CurrentBowlerId)
                .Select(p => p.Name)
                .ToList();

            view.bowlerDialog.newBowlerDropdown.ClearOptions();
            view.bowlerDialog.newBowlerDropdown.AddOptions(candidates);

            view.bowlerDialog.Show(true);
        }

        /// <summary>
        /// Sets the chosen bowler and clears awaitingNewBowler, which lets RefreshUI enable scoring
        /// again. With 11 players and the current bowler excluded, indexes 0..9 map onto the 10
        /// candidates, and a stale higher value is clamped to the last one.
        /// </summary>
        private void ConfirmBowlerDialog()
        {
            var bowlTeam = match.GetTeamById(inn.BowlingTeamId);
            var candidates = bowlTeam.Players.Where(p => p.Id != inn.CurrentBowlerId).ToList();

            if (candidates.Count == 0)
            {
                view.SetStatus("No alternative bowlers available.");
                view.bowlerDialog.Show(false);
                return;
            }

            int idx = Mathf.Clamp(view.bowlerDialog.newBowlerDropdown.value, 0, candidates.Count - 1);
            var chosen = candidates[idx];

            inn.SetBowler(chosen.Id);
            awaitingNewBowler = false;

            view.bowlerDialog.Show(false);
            MatchRepository.Save(match);
            sectionController?.MarkDirty();
            RefreshUI();
            RefreshLowerPanels();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();
            PublishLiveMatchContext();

            view.SetStatus("New bowler: " + chosen.Name);
        }

        // ---------------- BALL INPUT ----------------

        private void AddBall(int runsOffBat, ExtrasType extrasType, int extrasRuns, WicketType wicketType)
        {
            if (match == null || inn == null) return;

            // Recording a ball on a paused session makes it Live again.
            EnsureSessionMarkedLiveForScoring();

            if (!CanRegisterAnotherBall())
            {
                view.SetStatus("Innings complete. Use Undo to correct the last ball, or start the next innings.");
                view.SetScoringButtonsEnabled(false);
                CheckInningsCompletionAndMaybeShowOverlay();
                return;
            }

            if (!OnFieldIsSet())
            {
                view.SetStatus("Set striker, non-striker and bowler first.");
                return;
            }

            if (awaitingNewBowler)
            {
                view.SetStatus("Select the next bowler to continue.");
                OpenBowlerDialog();
                return;
            }

            if (wicketType != WicketType.None)
            {
                view.SetStatus("Use the Wicket button (dialog) to record wickets.");
                return;
            }

            // ✅ Undo first
            PushUndoSnapshot();

            AddBallInternal(runsOffBat, extrasType, extrasRuns, wicketType, null, null, null);

            // Immediately re-resolve the live innings state after every accepted delivery.
            // This prevents ordering mistakes around IsInningsOver() while the innings
            // is being reconstructed from saved delivery data.
            ApplyResimulatedState();

            MatchRepository.Save(match);
            sectionController?.MarkDirty();
            RefreshUI();
            RefreshLowerPanels();
            CheckInningsCompletionAndMaybeShowOverlay();
            TryPromptMatchCompletionIfNeeded();
            RefreshHistoryButtons();
            PublishLiveMatchContext();

            MatchRepository.Save(match);
            Debug.Log("[Scoring] Saved match after AddBall");
            sectionController?.MarkDirty();
            Debug.Log("[Scoring] Marked dirty");
            RefreshUI();
            Debug.Log("[Scoring] RefreshUI complete");
            RefreshLowerPanels();
            Debug.Log("[Scoring] RefreshLowerPanels complete");
            CheckInningsCompletionAndMaybeShowOverlay();
            Debug.Log("[Scoring] CheckInningsCompletion complete");
            TryPromptMatchCompletionIfNeeded();
            Debug.Log("[Scoring] TryPromptMatchCompletion complete");
            RefreshHistoryButtons();
            Debug.Log("[Scoring] RefreshHistoryButtons complete");
            PublishLiveMatchContext();
            Debug.Log("[Scoring] PublishLiveMatchContext complete");
        }
        
        /// <summary>
        /// Builds the Delivery from the current crease and bowler and appends it. Over and ball
        /// numbers come from the legal balls already bowled: with 14 legal balls the new delivery
        /// is over 2, ball 2, both zero-based, and a wide there leaves the same numbers for the
        /// next ball. When a legal ball completes an over, strike changes ends and a new bowler is
        /// required.
        /// </summary>
        private void AddBallInternal(int runsOffBat, ExtrasType extrasType, int extrasRuns, WicketType wicketType,
            string playerOutId, string fielderId, string replacementBatterId)
        {
            int oldLegalBalls = CountLegalBalls(inn.Deliveries);
            int currentOver = oldLegalBalls / 6;
            int ballInOver = oldLegalBalls % 6;

            var d = new Delivery(
                currentOver,
                ballInOver,
                inn.StrikerId,
                inn.NonStrikerId,
                inn.CurrentBowlerId,
                runsOffBat,
                extrasType,
                extrasRuns,
                wicketType,
                playerOutId,
                fielderId,
                replacementBatterId
            );

            inn.AddDelivery(d);

            // If this also swaps on the last ball of an over, the two swaps cancel out and the
            // same batter faces the first ball of the next over.
            if (StrikeRotationRules.ShouldSwapForRuns(d))
            {
                inn.SwapStrikers();
            }

            // ballInOver was computed before this ball was added, so 5 means this legal ball is
            // the sixth of the over.
            if (d.IsLegalDelivery && ballInOver == 5)
            {
                inn.SwapStrikers();
                awaitingNewBowler = true;
                OpenBowlerDialog();
            }

            // Hints are refreshed per delivery so the next PublishLiveMatchContext describes this
            // ball for highlight titles.
            UpdateLiveHintsFromDelivery(d);

            // Lightweight observer hook; listeners can react without being referenced here.
            OnBallRecorded?.Invoke(match, inn, d);
        }

        // ---------------- UNDO / REDO ----------------

        private void UndoLast()
        {
            if (!CanUndo)
            {
                view.SetStatus("Nothing to undo.");
                return;
            }

            _redoStack.Push(CaptureSnapshot());
            RestoreSnapshot(_undoStack.Pop());

            sectionController?.MarkDirty();
            ResetLiveHighlightHints();
            PublishLiveMatchContext();
            view.SetStatus("Undid last action.");
        }

        /// <summary>
        /// Mirror of UndoLast: the current state goes onto the undo stack, so a redo can itself be
        /// undone. Hints are cleared rather than rebuilt, since snapshots do not hold them.
        /// </summary>
        private void RedoLast()
        {
            if (!CanRedo)
            {
                view.SetStatus("Nothing to redo.");
                return;
            }

            _undoStack.Push(CaptureSnapshot());
            RestoreSnapshot(_redoStack.Pop());

            sectionController?.MarkDirty();
            ResetLiveHighlightHints();
            PublishLiveMatchContext();
            view.SetStatus("Redid last action.");
        }

        // ---------------- RESIMULATE (Safety Net) ----------------

        private void ApplyResimulatedState()
        {
            var result = InningsResimulator.Resimulate(inn);

            // 1) Authoritative state from resimulation
            if (!string.IsNullOrWhiteSpace(result.strikerId) &&
                !string.IsNullOrWhiteSpace(result.nonStrikerId))
            {
                inn.SetOpeners(result.strikerId, result.nonStrikerId);
            }

            if (!string.IsNullOrWhiteSpace(result.bowlerId))
            {
                inn.SetBowler(result.bowlerId);
            }

            awaitingNewBowler = result.awaitingNewBowler;

            // 2) Do NOT set inningsComplete here — CheckInningsCompletionAndMaybeShowOverlay()
            //    is the single source of truth for whether innings/match is complete.
        }

        // ---------------- COMPLETION PROMPT ----------------

        private void CheckInningsCompletionAndMaybeShowOverlay()
        {
            if (match == null || inn == null) return;

            // Don't re-check while the overlay is already showing
            if (view.nextInningsPanel != null && view.nextInningsPanel.activeSelf)
                return;

            if (match.IsCompleted)
            {
                ShowNextInningsOverlay("Match complete.\n" + match.ResultText + "\n(You can still review.)");
                return;
            }

            // Limited Overs MVP: max 2 innings, offer 2nd innings, and also detect chase win/tie.
            if (IsLimitedOversMatch)
            {
                if (match.Innings.Count >= 1 && match.CurrentInningsIndex == 0)
                {
                    if (IsInningsOver())
                    {
                        inningsComplete = true;
                        LockCompletedInningsForReview();

                        int firstInningsRuns = GetInningsTotalRuns(match.Innings[0]);
                        match.TargetRuns = firstInningsRuns + 1;
                        MatchRepository.Save(match);

                        ShowNextInningsOverlay($"Innings complete.\nTarget for chase: {match.TargetRuns}\nStart next innings?");
                    }

                    return;
                }

                if (match.Innings.Count >= 2 && match.CurrentInningsIndex == 1)
                {
                    int runsNow = GetTotalRuns();
                    int target = match.TargetRuns;

                    // A missing target is rebuilt from the first innings before comparing: with
                    // 150 in the first innings and nothing stored, the target becomes 151 and is
                    // saved.
                    if (target <= 0 && match.Innings.Count >= 1)
                    {
                        int firstInningsRuns = GetInningsTotalRuns(match.Innings[0]);
                        match.TargetRuns = firstInningsRuns + 1;
                        target = match.TargetRuns;
                        MatchRepository.Save(match);
                    }

                    if (target > 0 && runsNow >= target)
                    {
                        inningsComplete = true;
                        LockCompletedInningsForReview();
                        TryPromptMatchCompletionIfNeeded();
                        return;
                    }

                    if (IsInningsOver())
                    {
                        inningsComplete = true;
                        LockCompletedInningsForReview();
                        TryPromptMatchCompletionIfNeeded();
                        return;
                    }

                    inningsComplete = false;
                    return;
                }
            }

            // Non-limited overs behaviour stays the same.
            if (!IsLimitedOversMatch)
            {
                if (IsInningsOver())
                {
                    inningsComplete = true;
                    LockCompletedInningsForReview();
                    ShowNextInningsOverlay("Innings complete (all out).\nStart next innings?");
                    return;
                }

                inningsComplete = false;
            }
        }
        
        /// <summary>
        /// Sum of TotalRunsThisBall over the innings, extras included; a null innings or delivery
        /// list gives 0.
        /// </summary>
        private static int GetInningsTotalRuns(Innings innings)
        {
            if (innings == null || innings.Deliveries == null) return 0;
            int runs = 0;
            foreach (var d in innings.Deliveries)
            {
                if (d == null) continue;
                runs += d.TotalRunsThisBall;
            }
            return runs;
        }

        /// <summary>
        /// Clears what belonged to the match loaded before: pending prompts, the result text and
        /// the undo/redo history.
        /// </summary>
        private void ResetPendingScoringState()
        {
            awaitingNewBowler = false;
            inningsComplete = false;
            awaitingMatchCompleteConfirm = false;
            pendingResultText = "";
            wicketDialogNoBattersAvailable = false;

            _undoStack.Clear();
            _redoStack.Clear();
        }

        // ---------------- UI REFRESH ----------------

        private void RefreshUI()
        {
            if (inn == null || match == null) return;

            // If match completed, lock scoring UI
            if (match.IsCompleted)
            {
                if (view.resultBannerText != null)
                {
                    view.resultBannerText.gameObject.SetActive(true);
                    view.resultBannerText.text = "RESULT: " + match.ResultText;
                }

                if (view.setOnFieldButton != null) view.setOnFieldButton.interactable = false;
                view.SetScoringButtonsEnabled(false);

                if (view.nextInningsPanel != null) view.nextInningsPanel.SetActive(false);
                RefreshHistoryButtons();
                return;
            }

            if (view.resultBannerText != null)
                view.resultBannerText.gameObject.SetActive(false);

            if (view.setOnFieldButton != null) view.setOnFieldButton.interactable = true;

            // The setup panel stays visible until on-field players are set and a ball exists,
            // which hides the line-up controls once scoring has started.
            if (view.setupOnFieldPanel)
                view.setupOnFieldPanel.SetActive(!OnFieldIsSet() || !HasRecordedDeliveries());

            view.SetScoringButtonsEnabled(
                CanRegisterAnotherBall() &&
                OnFieldIsSet() &&
                !awaitingNewBowler &&
                !awaitingMatchCompleteConfirm
            );

            var stats = ComputeInningsStats();

            if (view.teamScoreText)
                view.teamScoreText.text = $"{stats.BattingTeamName} {stats.TotalRuns}/{stats.Wickets}";

            if (view.oversText)
                view.oversText.text = stats.OversText + " ov";

            if (view.extrasText)
                view.extrasText.text =
                    $"Extras {stats.Extras} (Wd {stats.Wides}, Nb {stats.NoBalls}, B {stats.Byes}, Lb {stats.LegByes})";

            if (OnFieldIsSet())
            {
                var batTeam = match.GetTeamById(inn.BattingTeamId);
                var bowlTeam = match.GetTeamById(inn.BowlingTeamId);

                var striker = batTeam?.Players?.FirstOrDefault(p => p.Id == inn.StrikerId);
                var nonStriker = batTeam?.Players?.FirstOrDefault(p => p.Id == inn.NonStrikerId);
                var bowler = bowlTeam?.Players?.FirstOrDefault(p => p.Id == inn.CurrentBowlerId);

                if (view.onFieldCurrentlyText)
                    view.onFieldCurrentlyText.text =
                        $"Striker - {striker?.Name ?? "-"}   Non-Striker - {nonStriker?.Name ?? "-"}   Bowler - {bowler?.Name ?? "-"}";
            }

            if (view.inningsHeaderText)
            {
                view.inningsHeaderText.text =
                    $"Innings: {stats.BattingTeamName} {stats.TotalRuns}/{stats.Wickets} ({stats.OversText})  Extras: {stats.Extras}";
            }

            ClearChildren(view.battingContent);
            foreach (var b in stats.Batters)
            {
                var row = Instantiate(view.batsmanRowPrefab, view.battingContent);
                bool isStriker = (b.PlayerId == inn.StrikerId);
                bool isOnStrike = isStriker;
                bool isNonStriker = (b.PlayerId == inn.NonStrikerId);
                row.Set(b.Name, b.Runs, b.Balls, b.Fours, b.Sixes, b.Dismissal);
                row.SetFacing(isStriker);
                bool highlight = isOnStrike || isNonStriker;
                TryHighlightRow(row.gameObject, highlight);
            }

            ClearChildren(view.bowlingContent);
            foreach (var bw in stats.Bowlers)
            {
                bool isCurrent = (bw.PlayerId == inn.CurrentBowlerId);
                var row = Instantiate(view.bowlerRowPrefab, view.bowlingContent);

                // The current bowler is marked with a trailing asterisk, and its row background is
                // enabled below.
                string displayName = isCurrent ? bw.Name + " *" : bw.Name;
                row.Set(displayName, bw.Balls, bw.RunsConceded, bw.Wickets);
                TryHighlightRow(row.gameObject, isCurrent);
            }
            
            if (view.overSummaryText != null)
                view.overSummaryText.text = BuildCurrentOverSummary();

            if (view.chaseInfoText != null)
                view.chaseInfoText.text = BuildChaseInfo();

            RefreshHistoryButtons();

            // Quick-save is available only for an unfinished match with on-field players set and a
            // camera source the highlight bootstrap accepts.
            if (view.btnSaveHighlight != null)
            {
                view.btnSaveHighlight.interactable =
                    match != null &&
                    inn != null &&
                    OnFieldIsSet() &&
                    !match.IsCompleted &&
                    highlightBootstrap != null &&
                    highlightBootstrap.CanQuickSaveHighlight();
            }
        }

        /// <summary>
        /// Walks from the last child down so the index stays valid; Destroy takes effect at the end
        /// of the frame, so childCount does not shrink during the loop.
        /// </summary>
        private static void ClearChildren(Transform parent)
        {
            if (parent == null) return;
            for (int i = parent.childCount - 1; i >= 0; i--)
                Destroy(parent.GetChild(i).gameObject);
        }

        /// <summary>
        /// The row's own Image serves as its highlight background, enabled or disabled as asked;
        /// rows without an Image are not marked.
        /// </summary>
        private static void TryHighlightRow(GameObject rowGO, bool highlight)
        {
            if (rowGO == null) return;
            var img = rowGO.GetComponent<UnityEngine.UI.Image>();
            if (img == null) return;
            img.enabled = highlight;
        }

        // ---------------- STATS + LOWER PANELS ----------------

        private static int CountLegalBalls(IReadOnlyList<Delivery> deliveries)
        {
            int balls = 0;
            if (deliveries == null) return 0;

            for (int i = 0; i < deliveries.Count; i++)
            {
                var d = deliveries[i];
                if (d == null) continue;
                if (d.IsLegalDelivery) balls++;
            }
            return balls;
        }

        private string GetBattingTeamName()
        {
            return TeamDisplayNameResolver.ForTeam(match.GetTeamById(inn.BattingTeamId), "Batting team");
        }

        private string GetBowlingTeamName()
        {
            return TeamDisplayNameResolver.ForTeam(match.GetTeamById(inn.BowlingTeamId), "Bowling team");
        }


        // ---------------- NEXT INNINGS OVERLAY ----------------

        private bool CanRegisterAnotherBall()
        {
            if (match == null || inn == null) return false;
            if (match.IsCompleted) return false;
            if (match.SessionStatus == SessionStatus.Completed) return false;
            if (awaitingMatchCompleteConfirm) return false;
            if (inningsComplete) return false;
            return !IsInningsOver();
        }

        /// <summary>
        /// Closes the bowler prompt that AddBallInternal opens after a sixth ball that also ends
        /// the innings, and disables scoring and the dialogs while the finished innings stays on
        /// screen for review.
        /// </summary>
        private void LockCompletedInningsForReview()
        {
            awaitingNewBowler = false;
            view?.SetScoringButtonsEnabled(false);
            if (view?.bowlerDialog != null) view.bowlerDialog.Show(false);
            if (view?.wicketDialog != null) view.wicketDialog.Show(false);
            if (view?.extrasDialog != null) view.extrasDialog.Show(false);
        }

        /// <summary>
        /// Dismisses the next-innings overlay but keeps the innings locked; Undo stays available to
        /// correct the last ball.
        /// </summary>
        private void StayOnCompletedInnings()
        {
            if (view.nextInningsPanel != null)
                view.nextInningsPanel.SetActive(false);

            LockCompletedInningsForReview();
            RefreshHistoryButtons();
            view.SetStatus("Innings complete. Scoring is locked; use Undo if you need to correct the last ball.");
        }

        /// <summary>
        /// Creates or selects the next innings with batting and bowling sides swapped, clears
        /// crease, bowler and all completion flags, and marks the match Live. The undo entry is
        /// taken first, so undo returns to the previous innings index. Limited overs allow two
        /// innings at most: a second innings already in the list is reused with its deliveries
        /// cleared, while other formats always append a new one.
        /// </summary>
        private void StartNextInnings()
        {
            if (match == null) return;

            PushUndoSnapshot();

            // Completion fields are cleared so the new innings starts on an unfinished match even
            // after a restore left it completed.
            match.IsCompleted = false;
            match.ResultText = "";

            if (IsLimitedOversMatch)
            {
                // Already in the second innings of a limited-overs match, so no third innings is
                // created.
                if (match.Innings.Count >= 2 && match.CurrentInningsIndex != 0)
                {
                    view.SetStatus("Limited Overs MVP supports max 2 innings.");
                    if (view.nextInningsPanel) view.nextInningsPanel.SetActive(false);
                    return;
                }

                if (match.Innings.Count >= 2)
                {
                    // A second innings kept in the match after an undo is reused for the chase.
                    if (match.Innings[1].Deliveries is List<Delivery> staleDeliveries)
                        staleDeliveries.Clear();
                    match.SetCurrentInningsIndex(1);
                }
                else
                {
                    var first = match.Innings[0];
                    // The side that bowled the first innings bats in the second.
                    var second = new Innings(first.BowlingTeamId, first.BattingTeamId);
                    match.AddInnings(second);
                    match.SetCurrentInningsIndex(1);
                }
            }
            else
            {
                var current = match.CurrentInnings;
                var next = new Innings(current.BowlingTeamId, current.BattingTeamId);

                match.AddInnings(next);
                match.SetCurrentInningsIndex(match.Innings.Count - 1);
            }

            inn = match.CurrentInnings;
            // Null ids send the user through the on-field setup before the first ball of the new
            // innings.
            inn.SetOpeners(null, null);
            inn.SetBowler(null);

            awaitingNewBowler = false;
            inningsComplete = false;
            awaitingMatchCompleteConfirm = false;
            pendingResultText = "";

            match.MarkLive();
            ResetLiveHighlightHints();

            BuildOnFieldDropdowns();

            MatchRepository.Save(match);
            sectionController?.MarkDirty();

            if (view.nextInningsPanel) view.nextInningsPanel.SetActive(false);

            RefreshUI();
            RefreshLowerPanels();
            RefreshHistoryButtons();
            PublishLiveMatchContext();

            view.SetStatus("Next innings started. Set openers and bowler.");
        }

        /// <summary>
        /// Shared overlay for the end of an innings and of the match. Starting a next innings is
        /// allowed in limited overs only from the first innings; the export button appears only for
        /// a completed match.
        /// </summary>
        private void ShowNextInningsOverlay(string message)
        {
            if (view.nextInningsPanel == null) return;

            view.nextInningsPanel.SetActive(true);

            if (view.nextInningsMessageText)
                view.nextInningsMessageText.text = message;

            bool canStart;

            // In limited overs a next innings can only be started from the first innings. Other
            // formats always allow it.
            if (IsLimitedOversMatch)
                canStart = (match.CurrentInningsIndex == 0);
            else
                canStart = true;

            if (view.startNextInningsButton)
                view.startNextInningsButton.interactable = canStart;

            if (view.exportSummaryButton != null)
            {
                bool showExport = match != null && match.IsCompleted;
                view.exportSummaryButton.gameObject.SetActive(showExport);
                view.exportSummaryButton.interactable = showExport;
            }
        }

        // ---------------- HIGHLIGHTS: LIVE SAVE / REPLAY DOUBLE-CLICK ----------------

        private void SaveHighlightFromLiveContext()
        {
            if (highlightBootstrap == null)
            {
                view.SetStatus("Highlight system not found.");
                return;
            }

            if (match == null || inn == null)
            {
                view.SetStatus("No live match loaded.");
                return;
            }

            if (!OnFieldIsSet())
            {
                view.SetStatus("Set striker, non-striker and bowler first.");
                return;
            }

            if (!highlightBootstrap.CanQuickSaveHighlight())
            {
                view.SetStatus("No active camera source available for quick highlight save.");
                return;
            }

            PublishLiveMatchContext();

            highlightBootstrap.MarkHighlightFromLiveContext();

            RefreshReplayHighlights();
            view.SetStatus("Highlight saved from live buffer.");
        }

        /// <summary>
        /// Lists this match's highlights newest first by createdUtc, then by later clip end, capped
        /// at replayHighlightsMaxItems with a minimum of 1. Match ids compare ignoring case;
        /// records with dates that do not parse sort last as DateTime.MinValue. With no match
        /// loaded nothing matches and the empty text is shown.
        /// </summary>
        private void RefreshReplayHighlights()
        {
            if (view == null || view.replayHighlightsContent == null || view.replayHighlightItemPrefab == null)
                return;

            if (_highlightsLibrary == null)
                _highlightsLibrary = new HighlightsLibraryService();

            var records = _highlightsLibrary
                .GetAll(true)
                .Where(r => r != null &&
                            !string.IsNullOrWhiteSpace(r.matchId) &&
                            match != null &&
                            string.Equals(r.matchId, match.MatchId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => ParseHighlightDate(r.createdUtc))
                .ThenByDescending(r => r.clipEndSeconds)
                .Take(Mathf.Max(1, view.replayHighlightsMaxItems))
                .ToList();

            ClearReplayHighlights();

            for (int i = 0; i < records.Count; i++)
            {
                var record = records[i];
                if (record == null) continue;

                var item = Instantiate(view.replayHighlightItemPrefab, view.replayHighlightsContent);
                item.Bind(
                    record,
                    OnReplayHighlightDoubleClicked,
                    OnReplayHighlightDeleteRequested);

                _replayHighlightItems.Add(item);
            }

            if (view.replayHighlightsEmptyText != null)
            {
                bool hasItems = _replayHighlightItems.Count > 0;
                view.replayHighlightsEmptyText.gameObject.SetActive(!hasItems);

                if (!hasItems)
                    view.replayHighlightsEmptyText.text = "No saved highlights yet.";
            }
        }

        /// <summary>
        /// A double-click plays the clip in the replay overlay, provided one is wired and reports
        /// it can replay.
        /// </summary>
        private void OnReplayHighlightDoubleClicked(HighlightRecord record)
        {
            if (record == null)
                return;

            if (view == null ||
                view.replayOverlayController == null ||
                !view.replayOverlayController.CanReplay)
            {
                view?.SetStatus("Replay overlay is not configured.");
                return;
            }

            view.replayOverlayController.PlayHighlight(record);
            view.SetStatus("Replaying saved highlight.");
        }

        /// <summary>
        /// The match-completion modal doubles as a generic confirmation dialog here; without it the
        /// delete runs immediately.
        /// </summary>
        private void OnReplayHighlightDeleteRequested(HighlightRecord record)
        {
            if (record == null)
                return;

            string title = "Delete Replay Highlight";
            string description =
                "Delete " +
                (string.IsNullOrWhiteSpace(record.title) ? "this replay highlight" : $"\"{record.title}\"") +
                "?\n\nThis will remove the saved replay clip from the list and delete its local files.";

            if (view != null && view.confirmMatchCompleteModal != null)
            {
                view.confirmMatchCompleteModal.Show(
                    title,
                    description,
                    () => DeleteReplayHighlight(record),
                    () => view.SetStatus("Replay highlight delete cancelled."));
            }
            else
            {
                DeleteReplayHighlight(record);
            }
        }

        /// <summary>
        /// Records that look uploaded go through the remote-then-local path when remote deletion is
        /// preferred and an API client exists; everything else is deleted locally at once.
        /// </summary>
        private void DeleteReplayHighlight(HighlightRecord record)
        {
            if (record == null)
                return;

            bool hasRemoteIdentity = HasConfirmedRemoteHighlightIdentity(record);

            if (ShouldDeleteReplayHighlightRemote(hasRemoteIdentity))
            {
                StartCoroutine(DeleteReplayHighlightHybrid(record));
                return;
            }

            DeleteReplayHighlightLocal(record);
        }

        private bool ShouldDeleteReplayHighlightRemote(bool hasRemoteIdentity)
        {
            return preferRemoteHighlightDelete && highlightsApiClient != null && hasRemoteIdentity;
        }

        /// <summary>
        /// Coroutine that waits for the API delete, whose callbacks set finished and error. Local
        /// files are removed after a success or after an error that means the server copy is
        /// already gone; any other error is logged and the local record is kept.
        /// </summary>
        private IEnumerator DeleteReplayHighlightHybrid(HighlightRecord record)
        {
            if (record == null)
                yield break;

            if (view != null)
                view.SetStatus("Deleting replay highlight...");

            bool finished = false;
            string error = null;

            yield return highlightsApiClient.DeleteHighlight(
                record,
                _ =>
                {
                    finished = true;
                },
                err =>
                {
                    error = err;
                    finished = true;
                });

            // If neither callback has run by the time the request coroutine ends, nothing local is
            // touched.
            if (!finished)
                yield break;

            if (!string.IsNullOrWhiteSpace(error))
            {
                if (!IsRemoteReplayHighlightAlreadyMissing(error))
                {
                    Debug.LogError($"[ScoringController] Failed to delete remote replay highlight: {error}");

                    if (view != null)
                        view.SetStatus("Failed to delete replay highlight from server.");

                    yield break;
                }

                Debug.LogWarning("[ScoringController] Remote replay highlight was already missing; deleting local copy.");
            }

            DeleteReplayHighlightLocal(record);
        }

        /// <summary>
        /// Treats as missing: text containing 404, text containing Highlight not found, or a body
        /// with "success":false together with not found, all ignoring case. For example
        /// {"success":false,"message":"not found"} counts as missing.
        /// </summary>
        private static bool IsRemoteReplayHighlightAlreadyMissing(string error)
        {
            if (string.IsNullOrWhiteSpace(error))
                return false;

            return error.IndexOf("404", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   error.IndexOf("Highlight not found", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   (error.IndexOf("\"success\":false", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    error.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// One sign of an upload is enough: the remote flag, a server registry id, a remote
        /// timestamp or URL, or an uploadStatus of Uploaded.
        /// </summary>
        private static bool HasConfirmedRemoteHighlightIdentity(HighlightRecord record)
        {
            if (record == null)
                return false;

            return record.isRemoteRecord ||
                   !string.IsNullOrWhiteSpace(record.serverRegistryId) ||
                   !string.IsNullOrWhiteSpace(record.remoteSubmittedUtc) ||
                   !string.IsNullOrWhiteSpace(record.remoteCompletedUtc) ||
                   !string.IsNullOrWhiteSpace(record.remoteClipUrl) ||
                   !string.IsNullOrWhiteSpace(record.remoteThumbnailUrl) ||
                   string.Equals(record.uploadStatus, "Uploaded", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any playing replay is stopped first so the overlay is not left showing a clip whose
        /// files are being removed; the list is then rebuilt from the library.
        /// </summary>
        private void DeleteReplayHighlightLocal(HighlightRecord record)
        {
            if (record == null)
                return;

            if (_highlightsLibrary == null)
                _highlightsLibrary = new HighlightsLibraryService();

            if (view != null && view.replayOverlayController != null)
                view.replayOverlayController.StopReplay();

            bool deleted = RemoveMatchingReplayHighlightRecords(record);

            RefreshReplayHighlights();

            if (view != null)
                view.SetStatus(deleted ? "Replay highlight deleted." : "Could not delete replay highlight.");
        }

        /// <summary>
        /// Deletes the record by id, then deletes every remaining record that
        /// IsSameReplayHighlightRecord treats as the same clip, which catches duplicates saved
        /// under other ids. Returns true if any single delete reported success.
        /// </summary>
        private bool RemoveMatchingReplayHighlightRecords(HighlightRecord record)
        {
            if (record == null)
                return false;

            bool deleted = false;

            if (!string.IsNullOrWhiteSpace(record.id))
                deleted |= _highlightsLibrary.Delete(record.id, true, true);

            var records = _highlightsLibrary.GetAll(true);

            for (int i = 0; i < records.Count; i++)
            {
                var candidate = records[i];

                if (!IsSameReplayHighlightRecord(record, candidate))
                    continue;

                if (string.IsNullOrWhiteSpace(candidate.id))
                    continue;

                deleted |= _highlightsLibrary.Delete(candidate.id, true, true);
            }

            return deleted;
        }

        /// <summary>
        /// Compares identities from strongest to weakest: local id, highlight id, server registry
        /// id and video file path, each ignoring case and only when the target has one; then same
        /// match and title with clip start and end within 0.01 seconds, so 12.004 and 12.010 match.
        /// </summary>
        private static bool IsSameReplayHighlightRecord(HighlightRecord target, HighlightRecord candidate)
        {
            if (target == null || candidate == null)
                return false;

            if (!string.IsNullOrWhiteSpace(target.id) &&
                string.Equals(target.id, candidate.id, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(target.highlightId) &&
                string.Equals(target.highlightId, candidate.highlightId, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(target.serverRegistryId) &&
                string.Equals(target.serverRegistryId, candidate.serverRegistryId, StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(target.videoFilePath) &&
                string.Equals(target.videoFilePath, candidate.videoFilePath, StringComparison.OrdinalIgnoreCase))
                return true;

            return string.Equals(target.matchId, candidate.matchId, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(target.title, candidate.title, StringComparison.OrdinalIgnoreCase) &&
                   Math.Abs(target.clipStartSeconds - candidate.clipStartSeconds) < 0.01 &&
                   Math.Abs(target.clipEndSeconds - candidate.clipEndSeconds) < 0.01;
        }

        /// <summary>
        /// HighlightQueued is static, so records for other matches also arrive here and are
        /// ignored.
        /// </summary>
        private void HandleHighlightQueued(HighlightRecord record)
        {
            if (record == null || match == null)
                return;

            if (!string.Equals(record.matchId, match.MatchId, StringComparison.OrdinalIgnoreCase))
                return;

            RefreshReplayHighlights();
        }

        private void ClearReplayHighlights()
        {
            for (int i = 0; i < _replayHighlightItems.Count; i++)
            {
                if (_replayHighlightItems[i] != null)
                    Destroy(_replayHighlightItems[i].gameObject);
            }

            _replayHighlightItems.Clear();
        }

        /// <summary>
        /// Parses with the current culture's date rules; empty or unparsable values give
        /// DateTime.MinValue.
        /// </summary>
        private static DateTime ParseHighlightDate(string value)
        {
            return DateTime.TryParse(value, out var parsed) ? parsed : DateTime.MinValue;
        }

        // ---------------- MATCH COMPLETION ----------------

        private void TryPromptMatchCompletionIfNeeded()
        {
            if (match == null || inn == null) return;
            if (match.IsCompleted) return;

            if (!IsLimitedOversMatch) return;
            if (match.Innings == null || match.Innings.Count < 2) return;
            if (match.CurrentInningsIndex != 1) return;
            if (awaitingMatchCompleteConfirm) return;

            int firstRuns = GetInningsTotalRuns(match.Innings[0]);
            int secondRuns = GetInningsTotalRuns(match.Innings[1]);

            bool chaseWon =
                secondRuns >= (match.TargetRuns > 0 ? match.TargetRuns : firstRuns + 1);

            bool secondOver = IsInningsOver();
            bool tied = secondOver && firstRuns == secondRuns;

            if (!(chaseWon || secondOver || tied)) return;

            // Store result text only. Don't complete or change innings until user confirms.
            pendingResultText = BuildLimitedOversResult();
            awaitingMatchCompleteConfirm = true;

            // Lock scoring until confirmed
            view.SetScoringButtonsEnabled(false);

            if (view.confirmMatchCompleteModal != null)
            {
                view.confirmMatchCompleteModal.Show(
                    "Confirm Match Result",
                    pendingResultText + "\n\nConfirm to complete the match. (Cancel if you need to undo/correct.)",
                    ConfirmCompleteMatch,
                    () =>
                    {
                        awaitingMatchCompleteConfirm = false;
                        pendingResultText = "";
                        RefreshUI();
                        RefreshLowerPanels();
                    }
                );
            }
            else
            {
                ShowNextInningsOverlay("Match end detected.\n" + pendingResultText + "\n(Please wire ConfirmMatchCompleteModal on ScoringView.)");
            }
        }

        /// <summary>
        /// Result wording from runs alone. Chasing win: wickets left = max(1, squad - 1) - wickets
        /// down, so 11 players and 3 down give 7, plus balls remaining when above zero (20 overs
        /// with 110 balls bowled gives 10). Defending win: margin in runs, so 150 against 139 is by
        /// 11 runs. Equal totals read Match tied; a team without a roster counts as 10 wickets.
        /// </summary>
        private string BuildLimitedOversResult()
        {
            if (match == null || match.Innings == null || match.Innings.Count < 2)
                return "Match complete.";

            var first = match.Innings[0];
            var second = match.Innings[1];

            int firstRuns = GetInningsTotalRuns(first);
            int secondRuns = GetInningsTotalRuns(second);

            var firstTeam = match.GetTeamById(first.BattingTeamId);
            var secondTeam = match.GetTeamById(second.BattingTeamId);

            string firstName = TeamDisplayNameResolver.ForTeam(firstTeam, "Team 1");
            string secondName = TeamDisplayNameResolver.ForTeam(secondTeam, "Team 2");

            if (secondRuns > firstRuns)
            {
                int wicketsDown = GetWicketsDown(second);
                int maxWickets = secondTeam != null && secondTeam.Players != null ? Mathf.Max(1, secondTeam.Players.Count - 1) : 10;
                int wicketsLeft = Mathf.Max(0, maxWickets - wicketsDown);

                int ballsRemaining = -1;
                if (match.MatchType == MatchType.LimitedOvers)
                {
                    int totalBalls = match.LimitedOvers * 6;
                    int ballsBowled = GetLegalBallsBowled(second);
                    ballsRemaining = Mathf.Max(0, totalBalls - ballsBowled);
                }

                string msg = $"{secondName} won by {wicketsLeft} wicket{(wicketsLeft == 1 ? "" : "s")}";
                if (ballsRemaining > 0)
                    return msg + $" (with {ballsRemaining} ball{(ballsRemaining == 1 ? "" : "s")} remaining)";

                return msg;
            }
            else if (firstRuns > secondRuns)
            {
                int margin = firstRuns - secondRuns;
                return $"{firstName} won by {margin} run{(margin == 1 ? "" : "s")}";
            }
            else
            {
                return "Match tied";
            }
        }

        /// <summary>
        /// The undo entry is pushed while the result is still awaiting confirmation, so undo
        /// restores awaitingMatchCompleteConfirm and the pending text as they were. The completed
        /// match is no longer the active match but stays current in MatchContext.
        /// </summary>
        private void ConfirmCompleteMatch()
        {
            if (match == null) return;

            // Undo first (so user can undo out of completion too)
            PushUndoSnapshot();

            match.MarkCompleted(pendingResultText);
            MatchRepository.Save(match);
            sectionController?.MarkDirty();
            
            ActiveMatchService.ClearActive();
            MatchContext.SetCurrent(match.MatchId);

            awaitingMatchCompleteConfirm = false;
            pendingResultText = "";

            RefreshUI();
            RefreshLowerPanels();
            ShowNextInningsOverlay("Match complete.\n" + match.ResultText + "\n(You can still review.)");
            RefreshHistoryButtons();
            PublishLiveMatchContext();
        }

        // ---------------- INNINGS STATS ----------------

        private class InningsStats
        {
            public string BattingTeamName;
            public int TotalRuns;
            public int Wickets;
            public int Extras;
            public int Wides;
            public int NoBalls;
            public int Byes;
            public int LegByes;
            public string OversText;

            public List<BatterLine> Batters = new List<BatterLine>();
            public List<BowlerLine> Bowlers = new List<BowlerLine>();
        }

        /// <summary>
        /// Dismissal holds scorecard notation such as c X b Y, or not out.
        /// </summary>
        private class BatterLine
        {
            public string PlayerId;
            public string Name;
            public int Runs;
            public int Balls;
            public int Fours;
            public int Sixes;
            public string Dismissal;
        }

        /// <summary>
        /// Balls counts legal deliveries only; Wides and NoBalls sum the extras runs on those
        /// deliveries.
        /// </summary>
        private class BowlerLine
        {
            public string PlayerId;
            public string Name;
            public int Balls;
            public int RunsConceded;
            public int Wickets;
            public int Wides;
            public int NoBalls;
        }
        
        /// <summary>
        /// Single pass over the deliveries. Team totals include all extras, and wickets exclude
        /// retired hurt. Runs off the bat and balls faced go to each delivery's striker, runs
        /// charged and legal balls to its bowler. Example: 27 legal balls give overs text 4.3.
        /// </summary>
        private ScoringController.InningsStats ComputeInningsStats()
        {
            var battingTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlingTeam = match.GetTeamById(inn.BowlingTeamId);

            var deliveries = inn.Deliveries ?? Array.Empty<Delivery>();

            var dismissalByPlayerId = new Dictionary<string, string>();
            int totalRuns = 0;
            int extras = 0;
            int wickets = 0;

            int wides = 0;
            int noBalls = 0;
            int byes = 0;
            int legByes = 0;

            int legalBallsBowled = 0;

            // batting stats
            var runs = new Dictionary<string, int>();
            var ballsFaced = new Dictionary<string, int>();
            var fours = new Dictionary<string, int>();
            var sixes = new Dictionary<string, int>();

            // bowling stats
            var bowlBalls = new Dictionary<string, int>();
            var bowlRuns = new Dictionary<string, int>();
            var bowlWickets = new Dictionary<string, int>();
            var bowlWd = new Dictionary<string, int>();
            var bowlNb = new Dictionary<string, int>();

            // Rows follow first appearance: openers from the innings, then ids as they appear on
            // deliveries (striker, non-striker, incoming batter), then the current crease and
            // bowler, so a batter just in with no ball faced still gets a row.
            var orderedBatterIds = new List<string>();
            var orderedBowlerIds = new List<string>();
            AddOrderedId(orderedBatterIds, inn.InitialStrikerId);
            AddOrderedId(orderedBatterIds, inn.InitialNonStrikerId);
            AddOrderedId(orderedBowlerIds, inn.InitialBowlerId);

            foreach (var d in deliveries)
            {
                if (d == null) continue;

                totalRuns += d.TotalRunsThisBall;
                extras += d.ExtrasRuns;

                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                    wickets++;

                // remember display order even when opener fields are empty or stale
                AddOrderedId(orderedBatterIds, d.StrikerId);
                AddOrderedId(orderedBatterIds, d.NonStrikerId);
                AddOrderedId(orderedBatterIds, d.ReplacementBatterId);
                AddOrderedId(orderedBowlerIds, d.BowlerId);

                // batting credit: runs off bat go to striker
                if (!string.IsNullOrWhiteSpace(d.StrikerId))
                {
                    if (!runs.ContainsKey(d.StrikerId)) runs[d.StrikerId] = 0;
                    if (!ballsFaced.ContainsKey(d.StrikerId)) ballsFaced[d.StrikerId] = 0;
                    if (!fours.ContainsKey(d.StrikerId)) fours[d.StrikerId] = 0;
                    if (!sixes.ContainsKey(d.StrikerId)) sixes[d.StrikerId] = 0;

                    runs[d.StrikerId] += Mathf.Max(0, d.RunsOffBat);
                    if (d.RunsOffBat == 4) fours[d.StrikerId]++;
                    if (d.RunsOffBat == 6) sixes[d.StrikerId]++;

                    // ball faced on legal deliveries and no-balls
                    if (d.CountsAsBallFaced) ballsFaced[d.StrikerId]++;
                }

                // bowling credit: runs + legal balls to bowler
                if (!string.IsNullOrWhiteSpace(d.BowlerId))
                {
                    if (!bowlBalls.ContainsKey(d.BowlerId)) bowlBalls[d.BowlerId] = 0;
                    if (!bowlRuns.ContainsKey(d.BowlerId)) bowlRuns[d.BowlerId] = 0;
                    if (!bowlWickets.ContainsKey(d.BowlerId)) bowlWickets[d.BowlerId] = 0;

                    if (!bowlWd.ContainsKey(d.BowlerId)) bowlWd[d.BowlerId] = 0;
                    if (!bowlNb.ContainsKey(d.BowlerId)) bowlNb[d.BowlerId] = 0;
                    
                    // Keep extras distinct in the scorecard even though the delivery engine still
                    // debits the legal bowling spell for normal wides/no-balls.
                    if (d.ExtrasType == ExtrasType.Wide)
                        bowlWd[d.BowlerId] += d.ExtrasRuns;

                    if (d.ExtrasType == ExtrasType.NoBall)
                        bowlNb[d.BowlerId] += d.ExtrasRuns;
                    
                    bowlRuns[d.BowlerId] += d.RunsChargedToBowler;

                    if (d.IsLegalDelivery) bowlBalls[d.BowlerId]++;

                    if (CreditsBowlerWithWicket(d))
                        bowlWickets[d.BowlerId]++;
                }

                // legal ball counter for overs
                if (d.IsLegalDelivery) legalBallsBowled++;

                // dismissal text for batter whose wicket this was
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt &&
                    !string.IsNullOrWhiteSpace(d.PlayerOutId) &&
                    !dismissalByPlayerId.ContainsKey(d.PlayerOutId))
                {
                    dismissalByPlayerId[d.PlayerOutId] = BuildDismissalText(d, bowlingTeam);
                }
                
                // extras breakdown
                if (d.ExtrasType == ExtrasType.Wide) wides += d.ExtrasRuns;
                if (d.ExtrasType == ExtrasType.NoBall) noBalls += d.ExtrasRuns;
                if (d.ExtrasType == ExtrasType.Byes) byes += d.ExtrasRuns;
                if (d.ExtrasType == ExtrasType.LegByes) legByes += d.ExtrasRuns;

            }

            AddOrderedId(orderedBatterIds, inn.StrikerId);
            AddOrderedId(orderedBatterIds, inn.NonStrikerId);
            AddOrderedId(orderedBowlerIds, inn.CurrentBowlerId);

            int overs = legalBallsBowled / 6;
            int balls = legalBallsBowled % 6;
            string oversText = $"{overs}.{balls}";

            // Build batter lines (names + order based on appearance)
            var batters = new List<ScoringController.BatterLine>();
            if (battingTeam != null)
            {
                foreach (var pid in orderedBatterIds)
                {
                    int r = runs.ContainsKey(pid) ? runs[pid] : 0;
                    int b = ballsFaced.ContainsKey(pid) ? ballsFaced[pid] : 0;
                    int f = fours.ContainsKey(pid) ? fours[pid] : 0;
                    int s = sixes.ContainsKey(pid) ? sixes[pid] : 0;

                    // A batter gets a row after scoring, facing a ball, being dismissed or while
                    // at the crease; any other id in the order list is skipped.
                    bool didAnything = (r > 0 || b > 0) || dismissalByPlayerId.ContainsKey(pid) ||
                                       pid == inn.StrikerId || pid == inn.NonStrikerId;

                    string dismissal = dismissalByPlayerId.ContainsKey(pid) ? dismissalByPlayerId[pid] : "not out";

                    if (!didAnything) continue;

                    batters.Add(new ScoringController.BatterLine
                    {
                        PlayerId = pid,
                        Name = ResolvePlayerName(battingTeam, pid),
                        Runs = r,
                        Balls = b,
                        Fours = f,
                        Sixes = s,
                        Dismissal = dismissal
                    });
                }
            }

            // Build bowler lines
            var bowlers = new List<ScoringController.BowlerLine>();
            if (bowlingTeam != null)
            {
                foreach (var pid in orderedBowlerIds)
                {
                    // A bowler gets a row once any delivery of theirs exists, a wide included, or
                    // while they are the current bowler with nothing bowled yet.
                    bool hasData = bowlBalls.ContainsKey(pid);
                    bool isCurrentBowler = (pid == inn.CurrentBowlerId);

                    if (!hasData && !isCurrentBowler) continue;

                    int b = bowlBalls.ContainsKey(pid) ? bowlBalls[pid] : 0;
                    int r = bowlRuns.ContainsKey(pid) ? bowlRuns[pid] : 0;
                    int w = bowlWickets.ContainsKey(pid) ? bowlWickets[pid] : 0;

                    int wd = bowlWd.ContainsKey(pid) ? bowlWd[pid] : 0;
                    int nb = bowlNb.ContainsKey(pid) ? bowlNb[pid] : 0;

                    bowlers.Add(new ScoringController.BowlerLine
                    {
                        PlayerId = pid,
                        Name = ResolvePlayerName(bowlingTeam, pid),
                        Balls = b,
                        RunsConceded = r,
                        Wickets = w,
                        Wides = wd,
                        NoBalls = nb
                    });
                }
            }

            return new ScoringController.InningsStats
            {
                BattingTeamName = TeamDisplayNameResolver.ForTeam(battingTeam, "Batting"),
                TotalRuns = totalRuns,
                Wickets = wickets,
                Extras = extras,
                Wides = wides,
                NoBalls = noBalls,
                Byes = byes,
                LegByes = legByes,
                OversText = oversText,
                Batters = batters ?? new List<ScoringController.BatterLine>(),
                Bowlers = bowlers ?? new List<ScoringController.BowlerLine>()
            };
        }

        /// <summary>
        /// Appends only new non-blank ids, keeping first-appearance order.
        /// </summary>
        private static void AddOrderedId(List<string> order, string id)
        {
            if (order == null || string.IsNullOrWhiteSpace(id)) return;
            if (!order.Contains(id)) order.Add(id);
        }

        /// <summary>
        /// Wickets for any innings, excluding retired hurt; used for the chasing side in
        /// BuildLimitedOversResult.
        /// </summary>
        private int GetWicketsDown(Innings innings)
        {
            if (innings == null || innings.Deliveries == null) return 0;
            int wickets = 0;
            foreach (var d in innings.Deliveries)
            {
                if (d == null) continue;
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt) wickets++;
            }
            return wickets;
        }
        private int GetWicketsDown()
        {
            int w = 0;
            foreach (var d in inn.Deliveries)
            {
                if (d != null && d.IsWicket) w++;
            }
            return w;
        }

        private int GetLegalBallsBowled(Innings innings)
        {
            if (innings == null || innings.Deliveries == null) return 0;
            int balls = 0;
            foreach (var d in innings.Deliveries)
            {
                if (d == null) continue;
                if (d.IsLegalDelivery) balls++;
            }
            return balls;
        }
        /// <summary>
        /// Legal balls in the current innings, compared with LimitedOvers * 6 for the overs limit.
        /// </summary>
        private int GetLegalBallsBowled()
        {
            int balls = 0;
            foreach (var d in inn.Deliveries)
            {
                if (d != null && d.IsLegalDelivery) balls++;
            }
            return balls;
        }

        /// <summary>
        /// Current innings total including extras, compared against the chase target.
        /// </summary>
        private int GetTotalRuns()
        {
            int runs = 0;
            foreach (var d in inn.Deliveries)
            {
                if (d != null) runs += d.TotalRunsThisBall;
            }
            return runs;
        }
        
        private bool IsLimitedOversMatch => match != null && match.MatchType == MatchType.LimitedOvers;
        private int GetWicketsDownExcludingRetiredHurt()
        {
            int w = 0;
            foreach (var d in inn.Deliveries)
            {
                if (d == null) continue;
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt) w++;
            }
            return w;
        }
        
        /// <summary>
        /// Wickets that end the innings: squad size - 1, at least 1; a missing roster counts as 11
        /// players and gives 10, and a six-player side is all out after 5.
        /// </summary>
        private int GetMaxWicketsForTeam()
        {
            var battingTeam = match.GetTeamById(inn.BattingTeamId);
            int players = battingTeam?.Players?.Count ?? 11;
            return Mathf.Max(1, players - 1); // typically 10
        }

        private bool IsAllOut()
        {
            return GetWicketsDownExcludingRetiredHurt() >= GetMaxWicketsForTeam();
        }

        /// <summary>
        /// Counts distinct dismissed players, retired hurt excluded. With 11 players, 10 out
        /// returns true, while 9 out leaves 2 not out and returns false. A one-player roster
        /// returns true at once, since fewer than two batters are ever not out.
        /// </summary>
        private bool NoBattersRemaining()
        {
            var battingTeam = match.GetTeamById(inn.BattingTeamId);
            if (battingTeam == null || battingTeam.Players == null) return false;

            var outIds = new HashSet<string>();
            foreach (var d in inn.Deliveries)
            {
                if (d == null) continue;
                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt && !string.IsNullOrWhiteSpace(d.PlayerOutId))
                    outIds.Add(d.PlayerOutId);
            }

            int players = battingTeam.Players.Count;
            int allowedDismissals = Mathf.Max(1, players - 1); // 10 for an 11-player team

            // Primary rule: standard innings end when all but one batter has been dismissed.
            if (outIds.Count >= allowedDismissals)
                return true;

            // Secondary rule: with two or more batters still not out, a new batter is still available.
            int remainingNotOut = players - outIds.Count;
            return remainingNotOut < 2;
        }

        /// <summary>
        /// An innings ends on all out by wicket count, on distinct dismissed players, or in limited
        /// overs when legal balls reach the limit: a 20-over innings ends at 120 legal balls.
        /// </summary>
        private bool IsInningsOver()
        {
            if (IsAllOut()) return true;
            if (NoBattersRemaining()) return true;

            if (IsLimitedOversMatch)
            {
                int totalBalls = match.LimitedOvers * 6;
                if (GetLegalBallsBowled() >= totalBalls) return true;
            }

            return false;
        }

        // ---------------- DISMISSAL TEXT ----------------

        private string BuildDismissalText(Delivery d, Team bowlingTeam)
        {
            if (d == null) return "";

            string bowlerName = ResolvePlayerName(bowlingTeam, d.BowlerId);
            string fielderName = ResolvePlayerName(bowlingTeam, d.FielderId);

            return d.WicketType switch
            {
                WicketType.Bowled => $"b {bowlerName}",
                WicketType.LBW => $"lbw b {bowlerName}",
                WicketType.HitWicket => $"hit wicket b {bowlerName}",
                WicketType.Caught => string.IsNullOrWhiteSpace(fielderName) ? $"c ? b {bowlerName}" : $"c {fielderName} b {bowlerName}",
                WicketType.Stumped => string.IsNullOrWhiteSpace(fielderName) ? $"st ? b {bowlerName}" : $"st {fielderName} b {bowlerName}",
                WicketType.RunOut => string.IsNullOrWhiteSpace(fielderName) ? $"run out" : $"run out ({fielderName})",
                WicketType.ObstructingField => "obstructing the field",
                WicketType.HandledBall => "handled the ball",
                WicketType.TimedOut => "timed out",
                WicketType.RetiredHurt => "retired hurt",
                _ => d.WicketType.ToString()
            };
        }

        /// <summary>
        /// Decides which wickets count in bowling figures: only bowled, caught, LBW, stumped, hit
        /// wicket and other remaining types from a delivery that is not a no-ball.
        /// </summary>
        private static bool CreditsBowlerWithWicket(Delivery d)
        {
            if (d == null || !d.IsWicket) return false;

            // Retired hurt / run out / obstructing / handled / timed-out are never bowler wickets.
            if (d.WicketType == WicketType.RetiredHurt || d.WicketType == WicketType.RunOut ||
                d.WicketType == WicketType.ObstructingField || d.WicketType == WicketType.HandledBall ||
                d.WicketType == WicketType.TimedOut)
                return false;

            // Legal no-ball dismissals are entered as NoBall + wicket, so
            // they should not be credited to the bowler. Bowled/Caught/LBW
            // aren't possible off a legal no-ball delivery.
            if (d.ExtrasType == ExtrasType.NoBall)
                return false;

            return true;
        }

        /// <summary>
        /// Returns an empty string, not null, for a missing team, a blank id or an id not on the
        /// roster, so callers can test the result with IsNullOrWhiteSpace.
        /// </summary>
        private string ResolvePlayerName(Team team, string playerId)
        {
            if (team == null || string.IsNullOrWhiteSpace(playerId)) return "";
            var p = team.Players?.FirstOrDefault(x => x.Id == playerId);
            return p?.Name ?? "";
        }
        
        /// <summary>
        /// Callers run this after RefreshUI; UpdateOverSummary and UpdateChaseInfo write the same
        /// text fields RefreshUI filled, so their text is what remains on screen.
        /// </summary>
        private void RefreshLowerPanels()
        {
            UpdateBallByBall();
            UpdateOverSummary();
            UpdateChaseInfo();
            UpdateThisOver();
            UpdatePartnership();
            UpdateFallOfWickets();
        }

        // Recent delivery chips (e.g., 1 . W 4 6)
        private void UpdateBallByBall()
        {
            if (view == null || view.ballByBallContent == null || view.ballChipPrefab == null)
                return;
            if (inn == null || inn.Deliveries == null) return;

            ClearChildren(view.ballByBallContent);

            int max = Mathf.Clamp(view.ballByBallMaxItems, 1, 200);
            int start = Mathf.Max(0, inn.Deliveries.Count - max);

            for (int i = start; i < inn.Deliveries.Count; i++)
            {
                var d = inn.Deliveries[i];
                if (d == null) continue;

                var go = UnityEngine.Object.Instantiate(view.ballChipPrefab, view.ballByBallContent);

                var img = go.GetComponent<UnityEngine.UI.Image>();
                var txt = go.GetComponentInChildren<TMPro.TMP_Text>();

                string token = FormatDeliveryToken(d);
                txt.text = token;

                ApplyChipStyle(d, img);
            }
        }

        /// <summary>
        /// Colour by the first matching case: dismissal other than retired hurt red, four blue, six
        /// green, wide or no-ball amber, other runs off the bat mid grey, otherwise dark grey. A
        /// no-ball hit for four is therefore blue.
        /// </summary>
        private void ApplyChipStyle(Delivery d, UnityEngine.UI.Image img)
        {
            if (img == null || d == null) return;
            Color c = new Color(0.2f, 0.2f, 0.2f);

            if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                c = new Color(0.8f, 0.1f, 0.1f);
            
            else if (d.RunsOffBat == 4)
                c = new Color(0.1f, 0.4f, 0.8f);

            else if (d.RunsOffBat == 6)
                c = new Color(0.2f, 0.7f, 0.2f);

            else if (d.ExtrasType == ExtrasType.Wide ||
                     d.ExtrasType == ExtrasType.NoBall)
                c = new Color(0.9f, 0.6f, 0.1f);

            else if (d.RunsOffBat > 0)
                c = new Color(0.3f, 0.3f, 0.3f);

            img.color = c;
        }

        /// <summary>
        /// Uses the over number of the last non-null delivery and lists every delivery with that
        /// number. A new over number is assigned only when its first ball is added, so a completed
        /// over stays on display until then.
        /// </summary>
        private void UpdateThisOver()
        {
            if (view.thisOverText == null) return;

            int maxOver = -1;
            for (int i = 0; i < inn.Deliveries.Count; i++)
            {
                var d = inn.Deliveries[i];
                if (d == null) continue;
                maxOver = d.OverNumber;
            }

            var tokens = new List<string>();
            for (int i = 0; i < inn.Deliveries.Count; i++)
            {
                var d = inn.Deliveries[i];
                if (d == null) continue;
                if (d.OverNumber != maxOver) continue;

                tokens.Add(FormatDeliveryToken(d));
            }

            view.thisOverText.text = "This Over: " + string.Join(" ", tokens);
        }
        
        // Per-over summary text (e.g, Over 1: 1 W 4 = 6 (1w))
        private void UpdateOverSummary()
        {
            if (view == null || view.overSummaryText == null) return;
            if (inn == null || inn.Deliveries == null || inn.Deliveries.Count == 0)
            {
                view.overSummaryText.text = "";
                return;
            }

            // group deliveries by OverNumber
            var byOver = new Dictionary<int, List<Delivery>>();
            for (int i = 0; i < inn.Deliveries.Count; i++)
            {
                var d = inn.Deliveries[i];
                if (d == null) continue;

                if (!byOver.TryGetValue(d.OverNumber, out var list))
                {
                    list = new List<Delivery>();
                    byOver[d.OverNumber] = list;
                }
                list.Add(d);
            }

            // sort overs ascending, show max last N
            var overs = byOver.Keys.OrderBy(k => k).ToList();
            int show = 5;
            int startIdx = Mathf.Max(0, overs.Count - show);

            var lines = new List<string>();
            for (int oi = startIdx; oi < overs.Count; oi++)
            {
                int overNum = overs[oi];
                var list = byOver[overNum];

                int runs = 0;
                int wkts = 0;

                // build ball tokens for the over
                var tokens = new List<string>();
                for (int i = 0; i < list.Count; i++)
                {
                    var d = list[i];
                    if (d == null) continue;

                    runs += d.TotalRunsThisBall;
                    if (d.IsWicket && d.WicketType != WicketType.RetiredHurt) wkts++;

                    tokens.Add(FormatDeliveryToken(d));
                }

                string wktText = wkts > 0 ? $" ({wkts}w)" : "";
                lines.Add($"Over {overNum}: {string.Join(" ", tokens)} = {runs}{wktText}");
            }

            view.overSummaryText.text = string.Join("\n", lines);
        }

        /// <summary>
        /// Second-innings chase line with current and required rates per six balls. Example: target
        /// 151 and 100 scored off 60 balls in a 20-over match give need 51 off 60, CRR 10.00 and
        /// RRR 5.10. A zero target is rebuilt from the first innings and saved, as in the
        /// completion check.
        /// </summary>
        private void UpdateChaseInfo()
        {
            if (view == null || view.chaseInfoText == null) return;

            // always clear first
            view.chaseInfoText.text = "";

            if (match == null || inn == null) return;

            // Limited Overs ONLY
            if (match.MatchType != MatchType.LimitedOvers) return;

            // Only 2nd innings
            if (match.Innings == null || match.Innings.Count < 2) return;
            if (match.CurrentInningsIndex != 1) return;

            int target = match.TargetRuns;
            if (target <= 0 && match.Innings.Count >= 1)
            {
                // Repair stale/missing match state: when innings 1 is complete and innings 2 is live,
                // the chase target must be first-innings total + 1. Some loaded/quick matches can arrive
                // here with TargetRuns still zero, which locks the requirement to 1 run.
                target = GetInningsTotalRuns(match.Innings[0]) + 1;
                match.TargetRuns = target;
                MatchRepository.Save(match);
            }

            int runsNow = GetTotalRuns();

            int runsNeeded = Mathf.Max(0, target - runsNow);

            int totalBalls = match.LimitedOvers * 6;
            int ballsBowled = GetLegalBallsBowled();
            int ballsRemaining = Mathf.Max(0, totalBalls - ballsBowled);

            float crr = ballsBowled > 0 ? (runsNow * 6f) / ballsBowled : 0f;
            float rrr = ballsRemaining > 0 ? (runsNeeded * 6f) / ballsRemaining : 0f;

            view.chaseInfoText.text =
                $"Chase: {target} to win | Need {runsNeeded} off {ballsRemaining} balls | CRR {crr:0.00} | RRR {rrr:0.00}";
        }

        // Current partnership (runs since last wicket) + balls
        private void UpdatePartnership()
        {
            if (view.partnershipText == null) return;

            int runs = 0;
            int balls = 0;

            // count from the end backwards until last wicket
            for (int i = inn.Deliveries.Count - 1; i >= 0; i--)
            {
                var d = inn.Deliveries[i];
                if (d == null) continue;

                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                    break;

                runs += d.TotalRunsThisBall;
                if (d.IsLegalDelivery) balls++;
            }

            view.partnershipText.text = $"Partnership: {runs} ({balls})";
        }

        // Fall of wickets list in this innings (e.g., 1-4, 2-5)
        private void UpdateFallOfWickets()
        {
            if (view.fallOfWicketsText == null) return;

            var lines = new List<string>();
            int wicketCount = 0;
            int runsAtTime = 0;

            foreach (var d in inn.Deliveries)
            {
                if (d == null) continue;

                runsAtTime += d.TotalRunsThisBall;

                if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
                {
                    wicketCount++;
                    lines.Add($"{wicketCount}-{runsAtTime}");
                }
            }

            view.fallOfWicketsText.text = "FOW: " + string.Join(", ", lines);
        }

        // Format a single delivery token (W, 4, 6, Wd, Nb, b, lb, 0)
        private string FormatDeliveryToken(Delivery d)
        {
            if (d == null) return "-";

            if (d.IsWicket && d.WicketType != WicketType.RetiredHurt)
            {
                if (d.TotalRunsThisBall > 0) return FormatRunsPart(d) + "W";
                return "W";
            }

            if (d.ExtrasType != ExtrasType.None && d.ExtrasRuns > 0)
            {
                switch (d.ExtrasType)
                {
                    case ExtrasType.Wide:
                        return d.ExtrasRuns == 1 ? "Wd" : $"Wd{d.ExtrasRuns}";

                    case ExtrasType.NoBall:
                        int noBallBatRuns = Mathf.Max(0, d.RunsOffBat);
                        if (noBallBatRuns > 0) return $"Nb{noBallBatRuns}";
                        return d.ExtrasRuns == 1 ? "Nb" : $"Nb{d.ExtrasRuns}";

                    case ExtrasType.Byes:
                        return d.ExtrasRuns == 1 ? "b" : $"b{d.ExtrasRuns}";

                    case ExtrasType.LegByes:
                        return d.ExtrasRuns == 1 ? "lb" : $"lb{d.ExtrasRuns}";
                }
            }

            int runsOnly = Mathf.Max(0, d.RunsOffBat);
            return runsOnly.ToString();
        }

        private string FormatRunsPart(Delivery d)
        {
            if (d == null) return "";

            int total = Mathf.Max(0, d.TotalRunsThisBall);
            if (total <= 0) return "";

            // Keep simple: chips show totals like "4", "6", or "4W" / "W"
            return total.ToString();
        }

        // Builds "This Over: 1 W 4 6 ..." (derived from final saved deliveries)
        private string BuildCurrentOverSummary()
        {
            if (inn == null || inn.Deliveries == null || inn.Deliveries.Count == 0)
                return "";

            // Identify the current over by counting legal balls (6 per over in T20)
            var deliveries = inn.Deliveries;
            int legalCount = 0;

            // Start from the end and collect the last 6 legal balls
            var thisOver = new List<string>();

            for (int i = deliveries.Count - 1; i >= 0; i--)
            {
                var d = deliveries[i];
                if (d == null) continue;

                if (d.IsLegalDelivery)
                    legalCount++;

                thisOver.Insert(0, FormatBall(d));

                if (legalCount == 6)
                    break;
            }

            return "This Over: " + string.Join("  ", thisOver);
        }

        /// <summary>
        /// Shorter tokens than FormatDeliveryToken: any wicket, retired hurt included, is W, wides
        /// and no-balls carry no counts, and byes or leg byes show 0 unless runs came off the bat.
        /// </summary>
        private string FormatBall(Delivery d)
        {
            if (d.IsWicket) return "W";
            if (d.ExtrasType == ExtrasType.Wide) return "Wd";
            if (d.ExtrasType == ExtrasType.NoBall) return "Nb";
            if (d.RunsOffBat > 0) return d.RunsOffBat.ToString();
            return "0";
        }

        // Short chase line for the second innings of a limited-overs match
        private string BuildChaseInfo()
        {
            if (!IsLimitedOversMatch) return "";
            if (match.Innings.Count < 2 || match.CurrentInningsIndex != 1) return "";

            int target = match.TargetRuns;
            int runsNow = GetTotalRuns();
            int runsNeeded = Mathf.Max(0, target - runsNow);

            int totalBalls = match.LimitedOvers * 6;
            int ballsBowled = GetLegalBallsBowled();
            int ballsRemaining = Mathf.Max(0, totalBalls - ballsBowled);

            if (runsNeeded <= 0) return "Target achieved.";

            float requiredRate = ballsRemaining > 0 ? (runsNeeded * 6f) / ballsRemaining : 0f;
            return $"Need {runsNeeded} runs from {ballsRemaining} balls  |  Req RR: {requiredRate:F2}";
        }
        
        /// <summary>
        /// Export is allowed only for completed matches; exceptions from building or opening the
        /// HTML are logged and reported in the status line instead of escaping the button handler.
        /// </summary>
        private void GenerateMatchSummarySheet()
        {
            if (match == null)
            {
                view.SetStatus("No match loaded.");
                return;
            }

            if (!match.IsCompleted)
            {
                view.SetStatus("Match is not completed yet.");
                return;
            }

            try
            {
                string html = MatchSummaryExporter.ExportHtml(match);
                MatchSummaryExporter.OpenHtmlInBrowser(html);
                view.SetStatus("Match summary exported ✅");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                view.SetStatus("Failed to export match summary. Check Console.");
            }
        }
        
        private void ResetLiveHighlightHints()
        {
            _liveEventTypeHint = string.Empty;
            _liveTitleHint = string.Empty;
            _livePlayerHint = "";
            _liveBatsmanHint = "";
            _liveBowlerHint = "";
        }

        /// <summary>
        /// Event type and title are chosen by first match: wicket, wide, no-ball, byes, leg byes,
        /// six, four, then any other ball. A no-ball hit for six is therefore tagged
        /// Cricket.NoBall, and retired hurt, being a wicket, gets a wicket title. Player hints
        /// always take the delivery's striker and bowler.
        /// </summary>
        private void UpdateLiveHintsFromDelivery(Delivery d)
        {
            if (d == null || match == null || inn == null) return;

            var battingTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlingTeam = match.GetTeamById(inn.BowlingTeamId);

            string strikerName = ResolvePlayerName(battingTeam, d.StrikerId);
            string bowlerName = ResolvePlayerName(bowlingTeam, d.BowlerId);
            string outName = ResolvePlayerName(battingTeam, d.PlayerOutId);

            _livePlayerHint = strikerName;     // "who batted"
            _liveBatsmanHint = strikerName;
            _liveBowlerHint = bowlerName;

            if (d.IsWicket)
            {
                _liveEventTypeHint = $"Cricket.{d.WicketType}";
                _liveTitleHint = string.IsNullOrWhiteSpace(outName)
                    ? $"Wicket - {d.WicketType}"
                    : $"{outName} out - {d.WicketType}";
                return;
            }

            if (d.ExtrasType == ExtrasType.Wide)
            {
                _liveEventTypeHint = "Cricket.Wide";
                _liveTitleHint = "Wide";
                return;
            }

            if (d.ExtrasType == ExtrasType.NoBall)
            {
                _liveEventTypeHint = "Cricket.NoBall";
                _liveTitleHint = "No Ball";
                return;
            }

            if (d.ExtrasType == ExtrasType.Byes)
            {
                _liveEventTypeHint = "Cricket.Byes";
                _liveTitleHint = $"Byes - {d.ExtrasRuns}";
                return;
            }

            if (d.ExtrasType == ExtrasType.LegByes)
            {
                _liveEventTypeHint = "Cricket.LegByes";
                _liveTitleHint = $"Leg Byes - {d.ExtrasRuns}";
                return;
            }

            if (d.RunsOffBat == 6)
            {
                _liveEventTypeHint = "Cricket.Six";
                _liveTitleHint = string.IsNullOrWhiteSpace(strikerName) ? "Six" : $"{strikerName} hits a six";
                return;
            }

            if (d.RunsOffBat == 4)
            {
                _liveEventTypeHint = "Cricket.Four";
                _liveTitleHint = string.IsNullOrWhiteSpace(strikerName) ? "Four" : $"{strikerName} hits a four";
                return;
            }

            _liveEventTypeHint = "Cricket.Delivery";
            _liveTitleHint = d.TotalRunsThisBall > 0
                ? $"{d.TotalRunsThisBall} run(s)"
                : "Dot Ball";
        }

        /// <summary>
        /// Pushes a snapshot of the current match for the highlight system: identity, teams,
        /// batting side, score from ComputeInningsStats, the 1-based innings number and a capture
        /// time from realtimeSinceStartupAsDouble, which counts seconds since the app started.
        /// Delivery hints win; blank hints fall back to the current striker and bowler.
        /// </summary>
        private void PublishLiveMatchContext()
        {
            if (liveMatchContextStore == null || match == null || inn == null) return;

            var battingTeam = match.GetTeamById(inn.BattingTeamId);
            var bowlingTeam = match.GetTeamById(inn.BowlingTeamId);

            var striker = battingTeam?.Players?.FirstOrDefault(p => p.Id == inn.StrikerId);
            var bowler = bowlingTeam?.Players?.FirstOrDefault(p => p.Id == inn.CurrentBowlerId);

            var stats = ComputeInningsStats();

            liveMatchContextStore.UpdateSnapshot(new MatchContextSnapshot
            {
                matchId = match.MatchId,
                matchTitle = TeamDisplayNameResolver.ForMatch(match, "Team A", "Team B"),
                competitionName = "",
                venueName = match.Venue ?? "",
                teamA = TeamDisplayNameResolver.ForTeam(match.TeamA, ""),
                teamB = TeamDisplayNameResolver.ForTeam(match.TeamB, ""),

                teamName = TeamDisplayNameResolver.ForTeam(battingTeam, ""),

                eventType = _liveEventTypeHint ?? string.Empty,
                title = _liveTitleHint ?? string.Empty,

                playerName = string.IsNullOrWhiteSpace(_livePlayerHint) ? (striker?.Name ?? "") : _livePlayerHint,
                batsmanName = string.IsNullOrWhiteSpace(_liveBatsmanHint) ? (striker?.Name ?? "") : _liveBatsmanHint,
                bowlerName = string.IsNullOrWhiteSpace(_liveBowlerHint) ? (bowler?.Name ?? "") : _liveBowlerHint,

                innings = match.CurrentInningsIndex + 1,
                score = stats.TotalRuns,
                wickets = stats.Wickets,
                overs = ParseOversText(stats.OversText),

                matchFormat = match.MatchType.ToString(),
                capturedAt = UnityEngine.Time.realtimeSinceStartupAsDouble
            });
        }

        /// <summary>
        /// Parses with the invariant culture so the dot reads as a decimal point in any locale; 4.3
        /// means four overs and three balls but is passed on as the number 4.3. Text that does not
        /// parse gives 0.
        /// </summary>
        private float ParseOversText(string oversText)
        {
            if (string.IsNullOrWhiteSpace(oversText))
                return 0f;

            if (float.TryParse(
                    oversText,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out float result))
                return result;

            return 0f;
        }
        
        /// <summary>
        /// Type chosen by the extras button that opened the dialog, Wide by default; read when
        /// HookDialogs first prepares the dialog and as the fallback when there is no type
        /// dropdown.
        /// </summary>
        private ExtrasType pendingExtrasType = ExtrasType.Wide;
    }
}

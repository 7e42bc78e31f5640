/*
 * Runs a match setup wizard of TotalSteps steps: match type and overs, venue and date, picking two
 * managed teams with a squad for each, the toss, and a confirmation summary. After that it creates
 * a live match and switches to the scoring page. Footer buttons drive navigation: Next validates
 * the current step and pulls its inputs into private fields before GoToStep runs the next step's
 * entry work, and Start re-pulls everything before building the match. Team choices come from
 * ClubTeamRepository's eligible teams for currentSport, optionally merged first with clubs fetched
 * from a remote API by a coroutine. Squad picks live in one dictionary keyed by team id, and the
 * player cards, info labels, status text, validation and the final match all read from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalriTor.Highlights.Remote;
using JalriTor.UI.Broadcast;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using TMPro;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Navigation;
using JalriTor.UI.TopBar;
using JalriTor.Core.ClubTeam;

namespace JalriTor.UI.Setup
{
    /// <summary>
    /// Expects a SetupWizardView on the same GameObject or assigned in the inspector; most methods
    /// dereference view without a null check, so Awake disables the component when none is found.
    /// </summary>
    public class SetupWizardController : MonoBehaviour
    {
        /// <summary>
        /// Resolved in Awake from the same GameObject when left unassigned.
        /// </summary>
        [SerializeField] private SetupWizardView view;

        [Header("Legacy Roots (optional)")]
        [SerializeField] private GameObject setupRoot;
        /// <summary>
        /// Scoring and recent-saved roots are toggled only when pageRouter is null, as fallbacks in
        /// CreateMatchAndProceed and ShowRecentSavedPage.
        /// </summary>
        [SerializeField] private GameObject scoringRoot;
        [SerializeField] private GameObject recentSavedRoot;

        [Header("Page Switching (recommended)")]
        [SerializeField] private GameObject pageSetup;
        /// <summary>
        /// Page objects are toggled only when no PageRouter is available, alongside the legacy
        /// roots.
        /// </summary>
        [SerializeField] private GameObject pageScoring;
        [SerializeField] private GameObject pageRecentSaved;
        [Header("Router (preferred)")]
        [SerializeField] private PageRouter pageRouter;
        [Header("Managed Teams")]
        [SerializeField] private string currentSport = "Cricket";
        /// <summary>
        /// Switches HasRequiredPlayingCount and the repository queries between "exactly" and "at
        /// least" minimumPlayersRequired players on a roster.
        /// </summary>
        [SerializeField] private bool requireExactPlayingCount = false;
        /// <summary>
        /// A selected squad must hold exactly this many names: toggles refuse to add past it and
        /// GetSelectedPlayingXI truncates to it, whatever requireExactPlayingCount says about
        /// roster size.
        /// </summary>
        [SerializeField] private int minimumPlayersRequired = 11;
        /// <summary>
        /// Supplies the fallback base URL when global settings hold none, and the api key header
        /// for remote requests.
        /// </summary>
        [SerializeField] private JalriTorApiConfig apiConfig;

        /// <summary>
        /// GoToStep clamps to 0..TotalSteps-1, while ShowStep clamps again against the number of
        /// step panels in the view.
        /// </summary>
        private const int TotalSteps = 5;
        /// <summary>
        /// PlayerPrefs key for this device's generated client id, compared against each remote
        /// club's ownerClientId.
        /// </summary>
        private const string LocalClientIdPrefsKey = "jalritor_local_client_id";

        /// <summary>
        /// Drives the header text, the per-step entry work in GoToStep and the per-step validation
        /// in ValidateAndPullCurrentStep.
        /// </summary>
        private int stepIndex;

        private MatchType matchType;
        /// <summary>
        /// Clamped to 1..200 when step 0 is left; it is passed to CreateNewMatch for every match
        /// type, but the summary shows it only for limited-overs matches.
        /// </summary>
        private int limitedOvers = 20;

        private string venue = "";
        /// <summary>
        /// PullAllFromUIBestEffort overwrites this only when the date text parses, so a bad date
        /// there keeps the earlier value.
        /// </summary>
        private DateTime matchDate = DateTime.Today;

        private string teamAName = "Team A";
        private string teamAClubName = "";
        private string teamAClubId = "";
        /// <summary>
        /// Replaced wholesale by each pull, never edited in place.
        /// </summary>
        private List<string> teamAPlayers = new List<string>();
        /// <summary>
        /// Cards spawned under Team A's root; all are destroyed and rebuilt on every refresh.
        /// </summary>
        private readonly List<SimplePlayerCardView> teamAPlayerCards = new List<SimplePlayerCardView>();

        private string teamBName = "Team B";
        private string teamBClubName = "";
        private string teamBClubId = "";
        private List<string> teamBPlayers = new List<string>();
        private readonly List<SimplePlayerCardView> teamBPlayerCards = new List<SimplePlayerCardView>();
        /// <summary>
        /// Keyed case-insensitively by team id, so switching a dropdown away and back restores that
        /// team's picks; cleared only after a match is created.
        /// </summary>
        private readonly Dictionary<string, List<string>> selectedPlayingXIByTeamId =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 0 means Team A won the toss, 1 means Team B, matching the option order
        /// RefreshTossDropdownLabels builds.
        /// </summary>
        private int tossWinnerIndex;
        private bool tossDecisionBat = true;

        /// <summary>
        /// Index order matches the dropdown options, so a dropdown value is used directly as an
        /// index into this list.
        /// </summary>
        private readonly List<EligibleManagedTeam> eligibleManagedTeams = new();
        /// <summary>
        /// True when the repository returned at least one eligible team for the sport.
        /// </summary>
        private bool usingManagedTeams;
        /// <summary>
        /// Blocks a second concurrent remote fetch; set inside the routine and cleared at its end
        /// or in OnDisable.
        /// </summary>
        private bool isRefreshingManagedTeamsFromRemote;
        /// <summary>
        /// Ids from the last club list response, trimmed; a club listed here is kept locally even
        /// if its details request failed.
        /// </summary>
        private readonly HashSet<string> remoteListedClubIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last readiness or remote-failure message, reshown on the teams step and used as the
        /// error when no managed teams are usable.
        /// </summary>
        private string pendingManagedStatusMessage = string.Empty;

        /// <summary>
        /// JsonUtility shape for the club list reply, which has to be a JSON object with a clubs
        /// array rather than a bare array.
        /// </summary>
        [Serializable]
        private class RemoteClubListResponse
        {
            public List<RemoteClubSummary> clubs;
        }

        /// <summary>
        /// Only the id is read; it is used to request each club's details.
        /// </summary>
        [Serializable]
        private class RemoteClubSummary
        {
            public string id;
        }

        /// <summary>
        /// One club's details reply; the club, team and player records are merged straight into the
        /// local database.
        /// </summary>
        [Serializable]
        private class RemoteClubDetailsResponse
        {
            public ClubRecord club;
            public List<TeamRecord> teams;
            public List<PlayerRecord> players;
        }

        /// <summary>
        /// The order matters: listeners are hooked before defaults are set, team options are loaded
        /// with no preserved selection so the dropdowns start at the first and second teams, a
        /// remote refresh is started, and only then is step 0 shown.
        /// </summary>
        private void Awake()
        {
            if (view == null)
                view = GetComponent<SetupWizardView>();

            if (view == null)
            {
                Debug.LogError("SetupWizardController: missing SetupWizardView reference.");
                enabled = false;
                return;
            }

            // FindObjectsInactive.Include lets a router that sits on an inactive page still be
            // found.
            if (pageRouter == null)
                pageRouter = FindFirstObjectByType<PageRouter>(FindObjectsInactive.Include);

            HookButtons();
            HookManagedTeamSelectors();
            InitDefaults();
            // preserveSelections is false because nothing is selected yet.
            RefreshManagedTeamOptions(applyToInputs: true, preserveSelections: false);
            TryRefreshManagedTeamsFromRemote();
            GoToStep(0);

            view.SetCancelVisible(true);
            view.SetCancelInteractable(true);
        }

        /// <summary>
        /// Listens for database changes only while enabled and re-reads teams with current
        /// selections preserved, since data may have changed while disabled.
        /// </summary>
        private void OnEnable()
        {
            ClubTeamRepository.DatabaseChanged += HandleClubTeamDatabaseChanged;
            RefreshManagedTeamOptions(applyToInputs: true, preserveSelections: true);
            TryRefreshManagedTeamsFromRemote();
        }

        private void OnDisable()
        {
            ClubTeamRepository.DatabaseChanged -= HandleClubTeamDatabaseChanged;
            // Stopping coroutines abandons any in-flight remote fetch, so the guard flag is reset
            // here or no later fetch could start.
            StopAllCoroutines();
            isRefreshingManagedTeamsFromRemote = false;
        }

        private void HandleClubTeamDatabaseChanged()
        {
            // Repository events can arrive while the wizard is hidden; it refreshes on the next
            // enable instead.
            if (!isActiveAndEnabled)
                return;

            RefreshManagedTeamOptions(applyToInputs: true, preserveSelections: true);
        }

        /// <summary>
        /// RemoveAllListeners clears runtime listeners so a repeated call never stacks duplicate
        /// handlers; persistent listeners set in the inspector are not removed by it.
        /// </summary>
        private void HookButtons()
        {
            if (view.footerNextButton != null)
            {
                view.footerNextButton.onClick.RemoveAllListeners();
                view.footerNextButton.onClick.AddListener(Next);
            }

            if (view.footerBackButton != null)
            {
                view.footerBackButton.onClick.RemoveAllListeners();
                view.footerBackButton.onClick.AddListener(Back);
            }

            if (view.footerStartButton != null)
            {
                view.footerStartButton.onClick.RemoveAllListeners();
                view.footerStartButton.onClick.AddListener(CreateMatchAndProceed);
            }
            if (view.footerCancelButton != null)
            {
                view.footerCancelButton.onClick.RemoveAllListeners();
                view.footerCancelButton.onClick.AddListener(CancelWizard);
            }
        }

        /// <summary>
        /// RemoveListener before AddListener keeps one handler per dropdown without touching other
        /// listeners.
        /// </summary>
        private void HookManagedTeamSelectors()
        {
            if (view.managedTeamADropdown != null)
            {
                view.managedTeamADropdown.onValueChanged.RemoveListener(OnManagedTeamSelectionChanged);
                view.managedTeamADropdown.onValueChanged.AddListener(OnManagedTeamSelectionChanged);
            }

            if (view.managedTeamBDropdown != null)
            {
                view.managedTeamBDropdown.onValueChanged.RemoveListener(OnManagedTeamSelectionChanged);
                view.managedTeamBDropdown.onValueChanged.AddListener(OnManagedTeamSelectionChanged);
            }
        }

        /// <summary>
        /// Both sides are re-read whichever dropdown fired, since the handler gets only the new
        /// index.
        /// </summary>
        private void OnManagedTeamSelectionChanged(int _)
        {
            if (!usingManagedTeams)
                return;

            // A newly chosen team gets an empty squad entry here, so the cards start with nothing
            // selected.
            EnsurePlayingXIInitialized(GetSelectedManagedTeam(true));
            EnsurePlayingXIInitialized(GetSelectedManagedTeam(false));
            ApplySelectedManagedTeamsToInputs();
            UpdateManagedTeamInfoText();
            RefreshTossDropdownLabels();
            RefreshPlayerCards();
            UpdatePlayingXIStatusMessage();
        }

        /// <summary>
        /// The last step is taken from the panel count rather than TotalSteps: Next is hidden on
        /// the last panel and Start is shown only there.
        /// </summary>
        private void UpdateFooterButtons()
        {
            int lastIndex = view.stepPanels.Count - 1;

            if (view.footerBackButton != null)
                view.footerBackButton.interactable = stepIndex > 0;

            if (view.footerNextButton != null)
                view.footerNextButton.gameObject.SetActive(stepIndex < lastIndex);

            if (view.footerStartButton != null)
                view.footerStartButton.gameObject.SetActive(stepIndex == lastIndex);

            if (view.footerCancelButton != null)
            {
                view.footerCancelButton.gameObject.SetActive(true);
                view.footerCancelButton.interactable = true;
            }
        }

        /// <summary>
        /// Resets only the input widgets; fields such as venue, team names and tossWinnerIndex keep
        /// their values until the next pull.
        /// </summary>
        private void InitDefaults()
        {
            // PullMatchTypeFromUI reads value 1 as Test and every other value as LimitedOvers.
            if (view.matchTypeDropdown != null)
                view.matchTypeDropdown.value = 0; // Limited Overs

            if (view.venueInput != null) view.venueInput.text = "";
            // Prefilled in the exact yyyy-MM-dd form TryParseIsoDate accepts.
            if (view.dateInput != null) view.dateInput.text = DateTime.Today.ToString("yyyy-MM-dd");

            if (view.teamANameInput != null) view.teamANameInput.text = "Team A";
            if (view.teamBNameInput != null) view.teamBNameInput.text = "Team B";

            if (view.teamAPlayersInput != null) view.teamAPlayersInput.text = "";
            if (view.teamBPlayersInput != null) view.teamBPlayersInput.text = "";

            if (view.tossDecisionDropdown != null)
                view.tossDecisionDropdown.value = 0;

            if (view.oversInput != null) view.oversInput.text = "20";

            // Toss labels are built from the teamAName and teamBName fields, which can still hold
            // the previous match's teams at this point.
            RefreshTossDropdownLabels();

            // Also shows or hides the overs row for the default match type.
            PullMatchTypeFromUI();
            RefreshTeamsStepGuidance();
            RefreshPlayerCards();
        }

        /// <summary>
        /// After the clamp and panel switch, each step runs its own entry work: step 2 reloads
        /// teams, step 3 pulls team names for the toss labels, step 4 pulls everything and writes
        /// the summary.
        /// </summary>
        private void GoToStep(int index)
        {
            stepIndex = Mathf.Clamp(index, 0, TotalSteps - 1);
            ShowStep(stepIndex);

            view.SetStepIndicator(stepIndex, TotalSteps);
            // Status is cleared before the entry work, so messages set by the step 2 refresh stay
            // visible.
            view.ClearStatus();

            if (stepIndex == 2)
            {
                // Local teams are reloaded with selections kept by id, then a remote fetch is
                // attempted, which rebuilds the options again when it finishes.
                RefreshManagedTeamOptions(applyToInputs: true, preserveSelections: true);
                TryRefreshManagedTeamsFromRemote();
                RefreshTeamsStepGuidance();
                if (!string.IsNullOrWhiteSpace(pendingManagedStatusMessage))
                    SetManagedTeamsStatus(pendingManagedStatusMessage);
                UpdatePlayingXIStatusMessage();
            }

            if (stepIndex == 3)
            {
                // The toss dropdown needs the chosen team names, which are pulled from the
                // selected managed teams.
                PullTeamsFromUI();
                RefreshTossDropdownLabels();
            }

            if (stepIndex == 4)
            {
                // The summary reflects current widget values, including any edited after their
                // step was validated.
                PullAllFromUIBestEffort();
                if (view.summaryText != null)
                    view.summaryText.text = BuildSummary();
            }

            UpdateFooterButtons();
        }

        /// <summary>
        /// Re-clamps against the panel count, so with fewer panels than TotalSteps stepIndex can
        /// end lower than GoToStep asked; for example, 4 panels and index 4 leave stepIndex at 3.
        /// </summary>
        private void ShowStep(int index)
        {
            stepIndex = Mathf.Clamp(index, 0, view.stepPanels.Count - 1);

            for (int i = 0; i < view.stepPanels.Count; i++)
            {
                if (view.stepPanels[i] != null)
                    view.stepPanels[i].SetActive(i == stepIndex);
            }

            UpdateFooterButtons();

            if (view.stepIndicatorText != null)
                view.stepIndicatorText.text = $"Step {stepIndex + 1} of {view.stepPanels.Count}";

            RefreshStepHeader();
        }

        /// <summary>
        /// Header text follows stepIndex; any index beyond 4 shows a generic title.
        /// </summary>
        private void RefreshStepHeader()
        {
            if (view == null || view.headerText == null)
                return;

            TMP_Text t = view.headerText;

            switch (stepIndex)
            {
                case 0: t.text = "Match Setup"; break;
                case 1: t.text = "Match Details"; break;
                case 2: t.text = "Select Squad"; break;
                case 3: t.text = "Toss"; break;
                case 4: t.text = "Confirm Match"; break;
                default: t.text = "Setup"; break;
            }
        }

        /// <summary>
        /// The instruction explains squad picking when managed teams exist, and otherwise tells the
        /// user to create teams first.
        /// </summary>
        private void RefreshTeamsStepGuidance()
        {
            if (view == null)
                return;

            if (view.managedTeamsInstructionText != null)
            {
                view.managedTeamsInstructionText.text = usingManagedTeams
                    ? $"Choose Team A and Team B, then select exactly {minimumPlayersRequired} players for each squad. Start with all players deselected, then tap players to build each squad. Selected players appear highlighted."
                    : $"Create managed {currentSport} teams first, then return here to select each squad.";
            }

            SetSelectionCountText(view.teamASelectionCountText, true);
            SetSelectionCountText(view.teamBSelectionCountText, false);
        }

        /// <summary>
        /// Example: with 7 of 11 picked for Team A the label reads "Team A Squad: 7/11
        /// (Incomplete)"; only an exact match shows Ready.
        /// </summary>
        private void SetSelectionCountText(TMP_Text label, bool isTeamA)
        {
            if (label == null)
                return;

            EligibleManagedTeam team = GetSelectedManagedTeam(isTeamA);
            // A null team yields an empty list, so the count is 0.
            int selectedCount = GetSelectedPlayingXI(team).Count;
            string sideName = isTeamA ? "Team A" : "Team B";
            string statusText = selectedCount == minimumPlayersRequired ? "Ready" : "Incomplete";
            label.text = $"{sideName} Squad: {selectedCount}/{minimumPlayersRequired} ({statusText})";
        }

        /// <summary>
        /// Without managed teams this shows the readiness message; with them it reports whether
        /// both squads hit the exact count.
        /// </summary>
        private void UpdatePlayingXIStatusMessage()
        {
            if (view == null)
                return;

            if (!usingManagedTeams)
            {
                if (!string.IsNullOrWhiteSpace(pendingManagedStatusMessage))
                    view.SetStatus(pendingManagedStatusMessage);
                return;
            }

            EligibleManagedTeam selectedTeamA = GetSelectedManagedTeam(true);
            EligibleManagedTeam selectedTeamB = GetSelectedManagedTeam(false);

            if (selectedTeamA == null || selectedTeamB == null)
            {
                view.SetStatus($"You must select exactly {minimumPlayersRequired} players from each team to continue.");
                return;
            }

            int selectedA = GetSelectedPlayingXI(selectedTeamA).Count;
            int selectedB = GetSelectedPlayingXI(selectedTeamB).Count;

            if (selectedA != minimumPlayersRequired || selectedB != minimumPlayersRequired)
            {
                view.SetStatus(
                    $"You must select exactly {minimumPlayersRequired} players from each team to continue. " +
                    $"(Team A: {selectedA}/{minimumPlayersRequired}, Team B: {selectedB}/{minimumPlayersRequired})"
                );
                return;
            }

            view.SetStatus($"Squads complete. Team A: {selectedA}/{minimumPlayersRequired}, Team B: {selectedB}/{minimumPlayersRequired}. You can continue.");
        }

        /// <summary>
        /// A failed validation leaves the wizard on the current step with its error message
        /// showing.
        /// </summary>
        private void Next()
        {
            view.ClearStatus();

            if (!ValidateAndPullCurrentStep())
                return;

            GoToStep(stepIndex + 1);
        }

        /// <summary>
        /// Going back skips validation; GoToStep's clamp keeps step 0 from going lower.
        /// </summary>
        private void Back()
        {
            view.ClearStatus();
            GoToStep(stepIndex - 1);
        }

        /// <summary>
        /// Only switches page; the wizard's fields and selections are kept as they are.
        /// </summary>
        private void CancelWizard()
        {
            view.SetStatus("Setup cancelled.");
            ShowRecentSavedPage();
        }

        private void ShowRecentSavedPage()
        {
            if (pageRouter != null)
            {
                // When the router exists it handles the page change alone and the toggles below
                // are skipped.
                pageRouter.ShowEmpty();
                return;
            }

            if (pageSetup != null) pageSetup.SetActive(false);
            if (pageScoring != null) pageScoring.SetActive(false);

            if (pageRecentSaved != null) pageRecentSaved.SetActive(true);

            // Keep legacy root toggles in sync if assigned (optional backward compatibility)
            if (recentSavedRoot != null) recentSavedRoot.SetActive(true);
            if (scoringRoot != null) scoringRoot.SetActive(false);
            // The check keeps setupRoot from undoing the activation just made when both fields
            // refer to the same object.
            if (setupRoot != null && recentSavedRoot != setupRoot) setupRoot.SetActive(false);
        }


        /// <summary>
        /// Validates the step being left and copies its inputs into fields; steps 3 and 4 always
        /// pass.
        /// </summary>
        private bool ValidateAndPullCurrentStep()
        {
            switch (stepIndex)
            {
                case 0:
                    PullMatchTypeFromUI();
                    if (matchType == MatchType.LimitedOvers)
                    {
                        // A missing overs input is treated as "20".
                        var oversText = (view.oversInput?.text ?? "20").Trim();
                        // TryParse leaves 0 on failure, so bad text is reset to 20; then the clamp
                        // maps "500" to 200 and "0" to 1.
                        if (!int.TryParse(oversText, out limitedOvers))
                            limitedOvers = 20;

                        limitedOvers = Mathf.Clamp(limitedOvers, 1, 200);
                        // Writes the corrected value back so the field shows what will be used.
                        if (view.oversInput != null) view.oversInput.text = limitedOvers.ToString();
                    }
                    return true;

                case 1:
                    return ValidateDetailsStep();

                case 2:
                    return ValidateTeamsStep();

                case 3:
                    PullTossFromUI();
                    return true;

                case 4:
                    return true;

                default:
                    return true;
            }
        }

        /// <summary>
        /// Also shows the overs row only for limited-overs matches, so switching to Test hides it.
        /// </summary>
        private void PullMatchTypeFromUI()
        {
            if (view.matchTypeDropdown == null) return;
            matchType = view.matchTypeDropdown.value == 1 ? MatchType.Test : MatchType.LimitedOvers;

            if (view.oversRow != null)
                view.oversRow.SetActive(matchType == MatchType.LimitedOvers);
        }

        /// <summary>
        /// Writes venue and matchDate directly; because matchDate is the out argument, a failed
        /// parse sets it to DateTime.MinValue, and the step then fails until a valid date is
        /// entered.
        /// </summary>
        private bool ValidateDetailsStep()
        {
            venue = (view.venueInput?.text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(venue))
            {
                view.SetStatus("Please enter a venue.");
                return false;
            }

            var dateText = (view.dateInput?.text ?? "").Trim();
            if (!TryParseIsoDate(dateText, out matchDate))
            {
                view.SetStatus("Date format must be YYYY-MM-DD (e.g., 2026-02-09).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks run in order: reload teams, pull names, require managed teams, require both
        /// selected, require different teams, check roster sizes, then require an exact squad count
        /// on each side.
        /// </summary>
        private bool ValidateTeamsStep()
        {
            RefreshManagedTeamOptions(applyToInputs: true, preserveSelections: true);
            PullTeamsFromUI();

            if (!usingManagedTeams)
            {
                view.SetStatus(string.IsNullOrWhiteSpace(pendingManagedStatusMessage)
                    ? "No eligible managed cricket teams are available yet."
                    : pendingManagedStatusMessage);
                return false;
            }

            EligibleManagedTeam selectedTeamA = GetSelectedManagedTeam(true);
            EligibleManagedTeam selectedTeamB = GetSelectedManagedTeam(false);

            if (selectedTeamA == null || selectedTeamB == null)
            {
                view.SetStatus("Please select both managed cricket teams.");
                return false;
            }

            // With a single eligible team both dropdowns sit at index 0 and land here.
            if (string.Equals(selectedTeamA.teamId, selectedTeamB.teamId, StringComparison.OrdinalIgnoreCase))
            {
                view.SetStatus("Please select two different teams.");
                return false;
            }

            // Roster size, not the squad, is checked here; with min 11 and
            // requireExactPlayingCount off, a 14-player roster passes and a 9-player one fails.
            if (!HasRequiredPlayingCount(selectedTeamA.playerCount) || !HasRequiredPlayingCount(selectedTeamB.playerCount))
            {
                view.SetStatus(GetPlayingCountStatusMessage("Each managed cricket team squad"));
                return false;
            }

            List<string> selectedPlayingXIA = GetSelectedPlayingXI(selectedTeamA);
            List<string> selectedPlayingXIB = GetSelectedPlayingXI(selectedTeamB);

            if (selectedPlayingXIA.Count != minimumPlayersRequired || selectedPlayingXIB.Count != minimumPlayersRequired)
            {
                view.SetStatus($"Select exactly {minimumPlayersRequired} players for each team's squad before continuing.");
                return false;
            }

            // Copies the validated selections into the inputs and fields so later steps read them.
            ApplySelectedManagedTeamsToInputs();
            PullTeamsFromUI();
            return true;
        }

        /// <summary>
        /// With managed teams, names and squads come from the selected teams; otherwise from the
        /// free-text name and player inputs.
        /// </summary>
        private void PullTeamsFromUI()
        {
            if (usingManagedTeams)
            {
                EligibleManagedTeam selectedTeamA = GetSelectedManagedTeam(true);
                EligibleManagedTeam selectedTeamB = GetSelectedManagedTeam(false);

                // A null selection gives empty names, which CreateMatchAndProceed rejects as
                // missing fields.
                teamAName = selectedTeamA?.teamName?.Trim() ?? string.Empty;
                teamAClubName = selectedTeamA?.clubName?.Trim() ?? string.Empty;
                teamAClubId = selectedTeamA?.clubId?.Trim() ?? string.Empty;

                teamBName = selectedTeamB?.teamName?.Trim() ?? string.Empty;
                teamBClubName = selectedTeamB?.clubName?.Trim() ?? string.Empty;
                teamBClubId = selectedTeamB?.clubId?.Trim() ?? string.Empty;

                teamAPlayers = GetSelectedPlayingXI(selectedTeamA);
                teamBPlayers = GetSelectedPlayingXI(selectedTeamB);
                return;
            }

            teamAName = (view.teamANameInput?.text ?? "").Trim();
            teamAClubName = "";
            teamAClubId = "";

            teamBName = (view.teamBNameInput?.text ?? "").Trim();
            teamBClubName = "";
            teamBClubId = "";

            // One player per line; see ParsePlayersMultiline for trimming and duplicate removal.
            teamAPlayers = ParsePlayersMultiline(view.teamAPlayersInput?.text);
            teamBPlayers = ParsePlayersMultiline(view.teamBPlayersInput?.text);
        }

        /// <summary>
        /// Example with min 11: exact mode accepts only 11, otherwise 11 or more.
        /// </summary>
        private bool HasRequiredPlayingCount(int playerCount)
        {
            if (!requireExactPlayingCount)
                return playerCount >= minimumPlayersRequired;

            return playerCount == minimumPlayersRequired;
        }

        private string GetPlayingCountStatusMessage(string subject)
        {
            if (!requireExactPlayingCount)
                return $"{subject} must each have at least {minimumPlayersRequired} players.";

            return $"{subject} must each have exactly {minimumPlayersRequired} players.";
        }

        /// <summary>
        /// A missing winner dropdown defaults to Team A, and a missing decision dropdown defaults
        /// to batting.
        /// </summary>
        private void PullTossFromUI()
        {
            tossWinnerIndex = view.tossWinnerDropdown != null ? view.tossWinnerDropdown.value : 0;

            // Dropdown indices here are already consistent.
            // 0 = Bat, 1 = Field
            tossDecisionBat =
                view.tossDecisionDropdown == null || view.tossDecisionDropdown.value == 0;
        }


        /// <summary>
        /// Reads every step without validating; overs are not re-read here, so limitedOvers keeps
        /// the value clamped when step 0 was left.
        /// </summary>
        private void PullAllFromUIBestEffort()
        {
            PullMatchTypeFromUI();

            venue = (view.venueInput?.text ?? "").Trim();
            var dateText = (view.dateInput?.text ?? "").Trim();
            // A temporary is used, so an unparseable date leaves the earlier matchDate in place.
            if (TryParseIsoDate(dateText, out var dt)) matchDate = dt;

            PullTeamsFromUI();
            PullTossFromUI();
        }

        /// <summary>
        /// Always rebuilds two options in Team A, Team B order, so index 0 stays Team A; a blank
        /// name falls back to "Team A" or "Team B".
        /// </summary>
        private void RefreshTossDropdownLabels()
        {
            if (view.tossWinnerDropdown == null) return;

            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(string.IsNullOrWhiteSpace(teamAName) ? "Team A" : Team.FormatDisplayName(teamAClubName, teamAName)),
                new TMP_Dropdown.OptionData(string.IsNullOrWhiteSpace(teamBName) ? "Team B" : Team.FormatDisplayName(teamBClubName, teamBName))
            };

            view.tossWinnerDropdown.ClearOptions();
            view.tossWinnerDropdown.AddOptions(options);
            // The earlier choice is restored after the options are replaced.
            view.tossWinnerDropdown.value = Mathf.Clamp(tossWinnerIndex, 0, 1);
            view.tossWinnerDropdown.RefreshShownValue();
        }

        /// <summary>
        /// winnerText holds Team A's label and loserText Team B's whatever the toss; the actual
        /// toss winner is chosen from tossWinnerIndex below.
        /// </summary>
        private string BuildSummary()
        {
            string winnerText = Team.FormatDisplayName(teamAClubName, teamAName);
            string loserText = Team.FormatDisplayName(teamBClubName, teamBName);

            string winner = (tossWinnerIndex == 0) ? winnerText : loserText;
            string decision = tossDecisionBat ? "Bat" : "Field";

            // Test matches have no overs line.
            string overs =
                matchType == MatchType.LimitedOvers
                    ? $"Overs: {limitedOvers}\n"
                    : "";

            return
                $"Match Type: {matchType}\n" +
                overs +
                $"Venue: {venue}\n" +
                $"Date: {matchDate:yyyy-MM-dd}\n\n" +
                $"{winnerText} Players: {teamAPlayers.Count}\n" +
                $"{loserText} Players: {teamBPlayers.Count}\n\n" +
                $"Toss: {winner} won and chose to {decision}.";
        }

        /// <summary>
        /// Re-pulls all inputs, checks names and squad sizes, creates the match with a first
        /// innings set by the toss, marks it live and saves it, sets it as active and current,
        /// switches to scoring, then resets the wizard.
        /// </summary>
        private void CreateMatchAndProceed()
        {
            view.ClearStatus();
            PullAllFromUIBestEffort();

            // A guard for reaching Start with fields that were edited or emptied after their steps
            // were validated.
            if (string.IsNullOrWhiteSpace(venue) ||
                string.IsNullOrWhiteSpace(teamAName) ||
                string.IsNullOrWhiteSpace(teamBName))
            {
                view.SetStatus("Missing required fields. Please go back and complete setup.");
                return;
            }

            if (!HasRequiredPlayingCount(teamAPlayers.Count) || !HasRequiredPlayingCount(teamBPlayers.Count))
            {
                view.SetStatus(GetPlayingCountStatusMessage("Both managed cricket teams"));
                return;
            }

            // Team A's and Team B's names, players, club names and club ids are passed in that
            // order; limitedOvers goes in for every match type.
            var match = MatchRepository.CreateNewMatch(
                matchType,
                venue,
                matchDate,
                teamAName,
                teamAPlayers,
                teamBName,
                teamBPlayers,
                limitedOvers,
                teamAClubName,
                teamBClubName,
                teamAClubId,
                teamBClubId
            );

            string teamAId = match.TeamA.Id;
            string teamBId = match.TeamB.Id;

            // Toss dropdown indices:
            // 0 = Team A (winner), 1 = Team B (winner)
            bool winnerIsTeamA = (tossWinnerIndex == 0);

            string battingTeamId;
            string bowlingTeamId;

            // Example: Team B wins the toss and chooses Field, so Team A bats and Team B bowls.
            if (tossDecisionBat)
            {
                battingTeamId = winnerIsTeamA ? teamAId : teamBId;
                bowlingTeamId = winnerIsTeamA ? teamBId : teamAId;
            }
            else
            {
                // Winner fields, so loser bats
                battingTeamId = winnerIsTeamA ? teamBId : teamAId;
                bowlingTeamId = winnerIsTeamA ? teamAId : teamBId;
            }

            // The first innings gets index 0 and is made current before the match is marked live
            // and saved.
            var innings1 = new Innings(battingTeamId, bowlingTeamId);
            match.AddInnings(innings1);

            match.SetCurrentInningsIndex(0);
            match.MarkLive();
            MatchRepository.SaveImmediate(match);
            ActiveMatchService.SetActive(match.MatchId);
            MatchContext.SetCurrent(match.MatchId);

            // Switch pages via PageRouter (preferred)
            if (pageRouter != null)
            {
                pageRouter.ShowScoring();
            }
            else
            {
                // Fallback for legacy root toggles
                if (setupRoot != null) setupRoot.SetActive(false);
                if (scoringRoot != null) scoringRoot.SetActive(true);

                // Fallback for page switching (optional)
                if (pageSetup != null) pageSetup.SetActive(false);
                if (pageScoring != null) pageScoring.SetActive(true);
                if (pageRecentSaved != null) pageRecentSaved.SetActive(false);
            }

            Debug.Log($"Match created: {match.MatchId} ({match.MatchType}) at {match.Venue}");

            // Lets the top bar pick up the newly active match.
            RefreshTopBarState();

            // Squad picks are cleared and the inputs reset so the next match starts fresh; the
            // status is set after GoToStep because GoToStep clears it.
            selectedPlayingXIByTeamId.Clear();
            InitDefaults();
            GoToStep(0);
            view.SetStatus("Match created! MatchId: " + match.MatchId);
        }

        /// <summary>
        /// Current team ids are captured before the list is replaced, so the dropdowns re-select by
        /// id rather than by an index that may now point at another team.
        /// </summary>
        private void RefreshManagedTeamOptions(bool applyToInputs, bool preserveSelections)
        {
            string previousTeamAId = preserveSelections ? GetSelectedManagedTeamId(true) : string.Empty;
            string previousTeamBId = preserveSelections ? GetSelectedManagedTeamId(false) : string.Empty;

            eligibleManagedTeams.Clear();
            eligibleManagedTeams.AddRange(
                ClubTeamRepository.GetEligibleTeamsForSport(currentSport, minimumPlayersRequired, requireExactPlayingCount)
            );

            usingManagedTeams = eligibleManagedTeams.Count > 0;
            // Built from the repository's readiness check, which can report a reason even when
            // teams exist but are ineligible.
            pendingManagedStatusMessage = BuildManagedTeamsStatusMessage();

            SetManagedPanelVisibility(usingManagedTeams);
            SetManagedTeamsStatus(pendingManagedStatusMessage);

            PopulateManagedTeamDropdowns(previousTeamAId, previousTeamBId);
            EnsurePlayingXIInitialized(GetSelectedManagedTeam(true));
            EnsurePlayingXIInitialized(GetSelectedManagedTeam(false));
            UpdateManagedTeamInfoText();
            RefreshTeamsStepGuidance();
            RefreshPlayerCards();
            UpdatePlayingXIStatusMessage();

            // Inputs are overwritten only when the caller asks and managed teams exist.
            if (applyToInputs && usingManagedTeams)
                ApplySelectedManagedTeamsToInputs();
        }

        /// <summary>
        /// Skips the fetch when the component is inactive, a fetch is already running, or no base
        /// URL is configured.
        /// </summary>
        private void TryRefreshManagedTeamsFromRemote()
        {
            if (!isActiveAndEnabled || isRefreshingManagedTeamsFromRemote)
                return;

            string baseUrl = ResolveClubTeamApiBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return;

            StartCoroutine(RefreshManagedTeamsFromRemoteRoutine(baseUrl));
        }

        private IEnumerator RefreshManagedTeamsFromRemoteRoutine(string baseUrl)
        {
            // Guards a direct start of the routine as well as calls through
            // TryRefreshManagedTeamsFromRemote.
            if (isRefreshingManagedTeamsFromRemote)
                yield break;

            isRefreshingManagedTeamsFromRemote = true;
            // Selections are captured before the fetch because the refresh below runs with
            // preserveSelections false and resets the dropdowns.
            string previousTeamAId = GetSelectedManagedTeamId(true);
            string previousTeamBId = GetSelectedManagedTeamId(false);
            if (view != null && view.managedTeamsStatusText != null)
                SetManagedTeamsStatus("Refreshing clubs from remote server...");

            List<RemoteClubDetailsResponse> remoteRecords = null;
            string refreshError = null;

            // Waits for the nested routine; each of its exit paths invokes at most one of the two
            // callbacks, which fill these locals.
            yield return FetchRemoteClubRecordsRoutine(
                baseUrl,
                records => remoteRecords = records,
                error => refreshError = error
            );

            // An empty club list still counts as success, and ApplyRemoteClubRecords then removes
            // every local club this client does not own.
            if (remoteRecords != null)
            {
                ApplyRemoteClubRecords(remoteRecords);
                // Reloads from the merged database, then re-applies the ids captured before the
                // fetch so the user's choices survive.
                RefreshManagedTeamOptions(applyToInputs: false, preserveSelections: false);
                PopulateManagedTeamDropdowns(previousTeamAId, previousTeamBId);
                EnsurePlayingXIInitialized(GetSelectedManagedTeam(true));
                EnsurePlayingXIInitialized(GetSelectedManagedTeam(false));
                UpdateManagedTeamInfoText();
                RefreshPlayerCards();
                UpdatePlayingXIStatusMessage();
                if (usingManagedTeams)
                    ApplySelectedManagedTeamsToInputs();
            }
            else if (!string.IsNullOrWhiteSpace(refreshError))
            {
                pendingManagedStatusMessage = $"Remote club refresh failed: {refreshError}";
                SetManagedTeamsStatus(pendingManagedStatusMessage);
            }

            // The flag is cleared when the routine runs to its end; if the object is disabled
            // mid-fetch, OnDisable stops the coroutine and clears it instead.
            isRefreshingManagedTeamsFromRemote = false;
        }

        /// <summary>
        /// Requests the club list, then each club's details one by one; list failures end the
        /// routine through onError, while per-club failures are logged and skipped.
        /// </summary>
        private IEnumerator FetchRemoteClubRecordsRoutine(
            string baseUrl,
            Action<List<RemoteClubDetailsResponse>> onSuccess,
            Action<string> onError)
        {
            // Trailing slashes are trimmed so appending "/api/clubs" never yields a double slash.
            string trimmedBaseUrl = string.IsNullOrWhiteSpace(baseUrl)
                ? string.Empty
                : baseUrl.Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(trimmedBaseUrl))
            {
                onError?.Invoke("Remote Base URL is empty.");
                yield break;
            }

            RemoteClubListResponse summaryResponse = null;
            using (UnityWebRequest listRequest = UnityWebRequest.Get($"{trimmedBaseUrl}/api/clubs"))
            {
                listRequest.downloadHandler = new DownloadHandlerBuffer();
                ApplyApiKeyHeader(listRequest);
                yield return listRequest.SendWebRequest();

                // Connection and HTTP-status failures end the fetch with the request's error text.
                if (listRequest.result == UnityWebRequest.Result.ConnectionError ||
                    listRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    onError?.Invoke(listRequest.error);
                    yield break;
                }

                try
                {
                    string json = listRequest.downloadHandler.text ?? string.Empty;
                    // JsonUtility throws on malformed JSON; the message is passed to onError.
                    summaryResponse = JsonUtility.FromJson<RemoteClubListResponse>(json);
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex.Message);
                    yield break;
                }
            }

            // Entries that are null or have a blank id are dropped before any details requests.
            List<RemoteClubSummary> summaries = summaryResponse?.clubs != null
                ? summaryResponse.clubs.Where(c => c != null && !string.IsNullOrWhiteSpace(c.id)).ToList()
                : new List<RemoteClubSummary>();

            // Rebuilt from the list before the details are fetched, so a club whose details fail
            // is still known to be on the server.
            remoteListedClubIds.Clear();
            remoteListedClubIds.UnionWith(summaries.Select(s => s.id.Trim()));

            List<RemoteClubDetailsResponse> detailsList = new List<RemoteClubDetailsResponse>();

            foreach (RemoteClubSummary summary in summaries)
            {
                using UnityWebRequest detailsRequest =
                    UnityWebRequest.Get($"{trimmedBaseUrl}/api/clubs/{UnityWebRequest.EscapeURL(summary.id)}");
                detailsRequest.downloadHandler = new DownloadHandlerBuffer();
                ApplyApiKeyHeader(detailsRequest);
                yield return detailsRequest.SendWebRequest();

                if (detailsRequest.result == UnityWebRequest.Result.ConnectionError ||
                    detailsRequest.result == UnityWebRequest.Result.ProtocolError)
                {
                    Debug.LogWarning($"SetupWizardController: failed to fetch remote club '{summary.id}'. {detailsRequest.error}");
                    continue;
                }

                try
                {
                    string json = detailsRequest.downloadHandler.text ?? string.Empty;
                    RemoteClubDetailsResponse response = JsonUtility.FromJson<RemoteClubDetailsResponse>(json);
                    // Replies without a club id are dropped silently, since they could not be
                    // merged.
                    if (response?.club != null && !string.IsNullOrWhiteSpace(response.club.id))
                        detailsList.Add(response);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"SetupWizardController: failed to parse remote club '{summary.id}'. {ex.Message}");
                }
            }

            onSuccess?.Invoke(detailsList);
        }

        /// <summary>
        /// Merges remote clubs into the local database: clubs not owned by this client and missing
        /// remotely are removed with their teams and players, then each fetched club replaces its
        /// local copy unless it is owned here with unsynced changes.
        /// </summary>
        private void ApplyRemoteClubRecords(List<RemoteClubDetailsResponse> remoteRecords)
        {
            ClubTeamDatabase database = ClubTeamRepository.LoadDatabase();
            if (database == null)
                return;

            if (database.clubs == null) database.clubs = new List<ClubRecord>();
            if (database.teams == null) database.teams = new List<TeamRecord>();
            if (database.players == null) database.players = new List<PlayerRecord>();

            string localClientId = GetOrCreateLocalClientId();
            // Listed ids are included so a club whose details request failed is not treated as
            // deleted remotely.
            HashSet<string> incomingIds = new HashSet<string>(
                (remoteRecords ?? new List<RemoteClubDetailsResponse>())
                    .Where(r => r != null && r.club != null && !string.IsNullOrWhiteSpace(r.club.id))
                    .Select(r => r.club.id)
                    .Concat(remoteListedClubIds),
                StringComparer.OrdinalIgnoreCase);

            // Locally owned clubs are never removed here, even when the server no longer lists
            // them.
            List<string> removableRemoteClubIds = database.clubs
                .Where(c => c != null && !c.isOwnedByLocalClient && !incomingIds.Contains(c.id ?? string.Empty))
                .Select(c => c.id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();

            if (removableRemoteClubIds.Count > 0)
            {
                // Removal cascades to teams and players through their clubId.
                database.clubs.RemoveAll(c => c != null && removableRemoteClubIds.Contains(c.id));
                database.teams.RemoveAll(t => t != null && removableRemoteClubIds.Contains(t.clubId));
                database.players.RemoveAll(p => p != null && removableRemoteClubIds.Contains(p.clubId));
            }

            foreach (RemoteClubDetailsResponse response in remoteRecords ?? new List<RemoteClubDetailsResponse>())
            {
                if (response == null || response.club == null || string.IsNullOrWhiteSpace(response.club.id))
                    continue;

                string clubId = response.club.id.Trim();
                // A club with no ownerClientId never counts as owned, since the local id is never
                // blank.
                bool isOwnedByLocalClient = string.Equals(
                    response.club.ownerClientId ?? string.Empty,
                    localClientId,
                    StringComparison.OrdinalIgnoreCase);

                ClubRecord existingClub = database.clubs.FirstOrDefault(c =>
                    c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
                // An owned club with unsynced local changes keeps them.
                if (existingClub != null && isOwnedByLocalClient && existingClub.isOwnedByLocalClient && existingClub.isDirty)
                {
                    continue;
                }

                // The club is replaced wholesale: its old club, team and player rows are removed
                // before the fetched ones are added.
                database.clubs.RemoveAll(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
                database.teams.RemoveAll(t => t != null && string.Equals(t.clubId, clubId, StringComparison.OrdinalIgnoreCase));
                database.players.RemoveAll(p => p != null && string.Equals(p.clubId, clubId, StringComparison.OrdinalIgnoreCase));

                response.club.isOwnedByLocalClient = isOwnedByLocalClient;
                // Keeps the local ownershipKey when the server sends none, falling back to empty
                // for a new club.
                response.club.ownershipKey = !string.IsNullOrWhiteSpace(response.club.ownershipKey)
                    ? response.club.ownershipKey
                    : existingClub != null ? existingClub.ownershipKey : string.Empty;
                // Freshly fetched data mirrors the server, so it has no unsynced changes.
                response.club.isDirty = false;
                response.club.isActive = response.club.isActive;

                foreach (TeamRecord team in response.teams ?? new List<TeamRecord>())
                {
                    if (team == null)
                        continue;

                    // Teams are tied to the trimmed club id so the cascading removals above match
                    // them next time.
                    team.clubId = clubId;
                    team.isOwnedByClubOwner = true;
                    team.ownerClubId = clubId;
                    team.isActive = team.isActive;
                }

                foreach (PlayerRecord player in response.players ?? new List<PlayerRecord>())
                {
                    if (player == null)
                        continue;

                    player.clubId = clubId;
                    player.isOwnedByClubOwner = true;
                    player.ownerClubId = clubId;
                    player.isActive = player.isActive;
                }

                database.clubs.Add(response.club);
                database.teams.AddRange((response.teams ?? new List<TeamRecord>()).Where(t => t != null));
                database.players.AddRange((response.players ?? new List<PlayerRecord>()).Where(p => p != null));
            }

            // The caller rebuilds team options itself right after this returns.
            ClubTeamRepository.SaveDatabase(database, notify: false);
        }

        /// <summary>
        /// A non-blank base URL in global settings wins over the inspector's apiConfig.
        /// </summary>
        private string ResolveClubTeamApiBaseUrl()
        {
            GlobalSettingsData settings = GlobalSettingsStore.Load();
            string settingsValue = settings != null ? (settings.clubTeamApiBaseUrl ?? string.Empty).Trim() : string.Empty;
            if (!string.IsNullOrWhiteSpace(settingsValue))
                return settingsValue;

            if (apiConfig == null)
                return string.Empty;

            return (apiConfig.baseUrl ?? string.Empty).Trim();
        }

        private void ApplyApiKeyHeader(UnityWebRequest request)
        {
            if (request == null)
                return;

            if (apiConfig == null)
                return;

            var key = (apiConfig.apiKey ?? "").Trim();
            // The header is skipped when the key is blank or equals "replace-me" in any case.
            if (!string.IsNullOrWhiteSpace(key) && !key.Equals("replace-me", StringComparison.OrdinalIgnoreCase))
                request.SetRequestHeader("x-api-key", key);
        }

        /// <summary>
        /// Created once per device as a 32-digit hex GUID and saved to PlayerPrefs, so ownership
        /// checks stay stable across sessions.
        /// </summary>
        private static string GetOrCreateLocalClientId()
        {
            string existingValue = PlayerPrefs.GetString(LocalClientIdPrefsKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(existingValue))
                return existingValue;

            string generatedValue = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString(LocalClientIdPrefsKey, generatedValue);
            PlayerPrefs.Save();
            return generatedValue;
        }

        /// <summary>
        /// Maps the repository's readiness state to user text; an unhandled state gives an empty
        /// message.
        /// </summary>
        private string BuildManagedTeamsStatusMessage()
        {
            ClubTeamSetupReadiness readiness =
                ClubTeamRepository.GetSetupReadiness(currentSport, minimumPlayersRequired, requireExactPlayingCount);

            switch (readiness)
            {
                case ClubTeamSetupReadiness.Ready:
                    return $"Managed {currentSport} teams ready. Select two teams and choose a squad for each.";
                case ClubTeamSetupReadiness.NoClubs:
                    return "No clubs created yet. Add a club in Settings > Club/Team Manager.";
                case ClubTeamSetupReadiness.NoTeams:
                    return "No teams created yet. Add a team in Settings > Club/Team Manager.";
                case ClubTeamSetupReadiness.NoTeamsForSport:
                    return $"No teams are assigned to {currentSport} yet.";
                case ClubTeamSetupReadiness.NoEligibleTeams:
                    return requireExactPlayingCount
                        ? $"No {currentSport} teams have exactly {minimumPlayersRequired} players yet."
                        : $"No {currentSport} teams have at least {minimumPlayersRequired} squad players yet.";
                default:
                    return string.Empty;
            }
        }

        private void SetManagedPanelVisibility(bool managedVisible)
        {
            if (view.managedTeamsPanel != null)
                view.managedTeamsPanel.SetActive(true);

            if (view.manualTeamsPanel != null)
                view.manualTeamsPanel.SetActive(false);
        }

        private void SetManagedTeamsStatus(string message)
        {
            if (view.managedTeamsStatusText != null)
                view.managedTeamsStatusText.text = message ?? string.Empty;
        }

        /// <summary>
        /// Both dropdowns get the same options in eligibleManagedTeams order; with no teams they
        /// show one "No eligible teams" entry and are disabled.
        /// </summary>
        private void PopulateManagedTeamDropdowns(string preferredTeamAId, string preferredTeamBId)
        {
            if (view.managedTeamADropdown == null || view.managedTeamBDropdown == null)
                return;

            List<TMP_Dropdown.OptionData> options = eligibleManagedTeams.Count <= 0
                ? new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData("No eligible teams") }
                : eligibleManagedTeams.Select(t => new TMP_Dropdown.OptionData(t.GetDropdownLabel())).ToList();

            view.managedTeamADropdown.ClearOptions();
            view.managedTeamBDropdown.ClearOptions();
            view.managedTeamADropdown.AddOptions(options);
            view.managedTeamBDropdown.AddOptions(options);

            int indexA = FindManagedTeamIndexById(preferredTeamAId);
            int indexB = FindManagedTeamIndexById(preferredTeamBId);

            // Without a matching preferred id, Team A falls back to the first team and Team B to
            // the second when there is one; for example, with 3 teams and B's old team gone, B
            // shows index 1.
            if (indexA < 0)
                indexA = 0;
            if (indexB < 0)
                indexB = eligibleManagedTeams.Count > 1 ? 1 : 0;

            // The clamp keeps the value inside the option list, including the single-entry list
            // used when there are no teams.
            view.managedTeamADropdown.value = Mathf.Clamp(indexA, 0, System.Math.Max(0, options.Count - 1));
            view.managedTeamBDropdown.value = Mathf.Clamp(indexB, 0, System.Math.Max(0, options.Count - 1));

            view.managedTeamADropdown.interactable = eligibleManagedTeams.Count > 0;
            view.managedTeamBDropdown.interactable = eligibleManagedTeams.Count > 0;
            view.managedTeamADropdown.RefreshShownValue();
            view.managedTeamBDropdown.RefreshShownValue();
        }

        private void UpdateManagedTeamInfoText()
        {
            SetManagedTeamInfo(view.managedTeamAInfoText, GetSelectedManagedTeam(true));
            SetManagedTeamInfo(view.managedTeamBInfoText, GetSelectedManagedTeam(false));
        }

        /// <summary>
        /// Shows club, sport, roster size and the current squad count; a null team blanks the
        /// label.
        /// </summary>
        private void SetManagedTeamInfo(TMP_Text label, EligibleManagedTeam team)
        {
            if (label == null)
                return;

            if (team == null)
            {
                label.text = string.Empty;
                return;
            }

            int selectedCount = GetSelectedPlayingXI(team).Count;
            label.text = $"Club: {team.clubName}\nSport: {team.sport}\nSquad: {team.playerCount}\nPlaying XI: {selectedCount}/{minimumPlayersRequired}";
        }

        /// <summary>
        /// Needs both teams selected; it writes the display names and squads to the inputs and the
        /// raw names and squads to the fields, then rebuilds the cards.
        /// </summary>
        private void ApplySelectedManagedTeamsToInputs()
        {
            EligibleManagedTeam selectedTeamA = GetSelectedManagedTeam(true);
            EligibleManagedTeam selectedTeamB = GetSelectedManagedTeam(false);

            if (selectedTeamA == null || selectedTeamB == null)
                return;

            ApplyManagedTeamToInputs(selectedTeamA, view.teamANameInput, view.teamAPlayersInput);
            ApplyManagedTeamToInputs(selectedTeamB, view.teamBNameInput, view.teamBPlayersInput);

            teamAName = selectedTeamA.teamName ?? string.Empty;
            teamAClubName = selectedTeamA.clubName ?? string.Empty;
            teamAClubId = selectedTeamA.clubId ?? string.Empty;

            teamBName = selectedTeamB.teamName ?? string.Empty;
            teamBClubName = selectedTeamB.clubName ?? string.Empty;
            teamBClubId = selectedTeamB.clubId ?? string.Empty;

            teamAPlayers = GetSelectedPlayingXI(selectedTeamA);
            teamBPlayers = GetSelectedPlayingXI(selectedTeamB);

            RefreshPlayerCards();
        }

        private void ApplyManagedTeamToInputs(EligibleManagedTeam team, TMP_InputField nameInput, TMP_InputField playersInput)
        {
            if (team == null)
                return;

            // The input shows the club-qualified display name, while the name fields keep the raw
            // team name.
            if (nameInput != null)
                nameInput.text = Team.FormatDisplayName(team.clubName, team.teamName);

            // Shows the selected squad one name per line, not the full roster.
            if (playersInput != null)
                playersInput.text = string.Join("\n", GetSelectedPlayingXI(team));
        }

        /// <summary>
        /// Uses the dropdown value as an index; returns null with no teams or an out-of-range
        /// value, and a missing dropdown counts as index 0.
        /// </summary>
        private EligibleManagedTeam GetSelectedManagedTeam(bool isTeamA)
        {
            if (eligibleManagedTeams.Count <= 0)
                return null;

            int index = isTeamA
                ? (view.managedTeamADropdown != null ? view.managedTeamADropdown.value : 0)
                : (view.managedTeamBDropdown != null ? view.managedTeamBDropdown.value : 0);

            if (index < 0 || index >= eligibleManagedTeams.Count)
                return null;

            return eligibleManagedTeams[index];
        }

        private string GetSelectedManagedTeamId(bool isTeamA)
        {
            return GetSelectedManagedTeam(isTeamA)?.teamId ?? string.Empty;
        }

        /// <summary>
        /// Case-insensitive lookup; a blank or unknown id gives -1, which callers replace with a
        /// default index.
        /// </summary>
        private int FindManagedTeamIndexById(string teamId)
        {
            if (string.IsNullOrWhiteSpace(teamId))
                return -1;

            for (int i = 0; i < eligibleManagedTeams.Count; i++)
            {
                if (string.Equals(eligibleManagedTeams[i].teamId, teamId, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Rebuilds both sides' cards from the currently selected teams.
        /// </summary>
        private void RefreshPlayerCards()
        {
            RefreshTeamPlayerCards(
                true,
                GetSelectedManagedTeam(true),
                view != null ? view.teamAPlayerCardsRoot : null,
                view != null ? view.teamAPlayerCardsEmptyText : null,
                teamAPlayerCards);

            RefreshTeamPlayerCards(
                false,
                GetSelectedManagedTeam(false),
                view != null ? view.teamBPlayerCardsRoot : null,
                view != null ? view.teamBPlayerCardsEmptyText : null,
                teamBPlayerCards);
        }

        /// <summary>
        /// Destroys the old cards, checks the inspector setup, loads the team's players from the
        /// repository, and spawns one clickable card per active player, highlighted when already
        /// selected.
        /// </summary>
        private void RefreshTeamPlayerCards(
            bool isTeamA,
            EligibleManagedTeam managedTeam,
            Transform root,
            TMP_Text emptyLabel,
            List<SimplePlayerCardView> spawnedCards)
        {
            ClearSpawnedPlayerCards(spawnedCards);

            // The label names the first missing piece: the root before the prefab.
            if (root == null || view == null || view.playerCardPrefab == null)
            {
                if (emptyLabel != null)
                    emptyLabel.text = root == null
                        ? "Assign a player cards root in the inspector."
                        : (view == null || view.playerCardPrefab == null
                            ? "Assign a player card prefab in the inspector."
                            : string.Empty);
                return;
            }

            List<PlayerRecord> players = managedTeam != null
                ? ClubTeamRepository.GetPlayersForTeam(managedTeam.teamId)
                : new List<PlayerRecord>();

            // An empty list covers both no team selected and a team without players; the label
            // says which.
            if (players == null || players.Count == 0)
            {
                if (emptyLabel != null)
                {
                    emptyLabel.gameObject.SetActive(true);
                    emptyLabel.text = managedTeam == null
                        ? $"Select Team {(isTeamA ? "A" : "B")}."
                        : "No players found for this team.";
                }
                return;
            }

            EnsurePlayingXIInitialized(managedTeam);
            List<string> selectedXI = GetSelectedPlayingXI(managedTeam);

            if (emptyLabel != null)
            {
                emptyLabel.gameObject.SetActive(true);
                emptyLabel.text = $"Click players to choose the squad ({selectedXI.Count}/{minimumPlayersRequired}).";
            }

            // Inactive players get no card. Selection is matched on the roster's resolved display
            // name, the one the squad list holds.
            var orderedPlayers = players
                .Where(player => player != null && player.isActive)
                .Select(player => new
                {
                    Record = player,
                    DisplayName = player.GetResolvedDisplayName(),
                    IsSelected = selectedXI.Contains(player.GetResolvedDisplayName(), StringComparer.OrdinalIgnoreCase)
                })
                .ToList();

            foreach (var playerEntry in orderedPlayers)
            {
                SimplePlayerCardView card = UnityEngine.Object.Instantiate(view.playerCardPrefab, root);
                card.Bind(playerEntry.Record.firstName, playerEntry.Record.lastName, playerEntry.Record.GetResolvedDisplayName());
                card.SetSelected(playerEntry.IsSelected);
                card.SetInteractable(true);
                // The closure captures this side and team; the cards are rebuilt after every
                // toggle, so the captured team stays current.
                card.SetOnClick(() => TogglePlayingXISelection(isTeamA, managedTeam, playerEntry.DisplayName));
                spawnedCards.Add(card);
            }

            // Reached when every player on the team is inactive.
            if (spawnedCards.Count == 0 && emptyLabel != null)
            {
                emptyLabel.gameObject.SetActive(true);
                emptyLabel.text = "No active players found for this team.";
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame, but the list is cleared at once so the
        /// next rebuild starts empty.
        /// </summary>
        private void ClearSpawnedPlayerCards(List<SimplePlayerCardView> spawnedCards)
        {
            if (spawnedCards == null)
                return;

            for (int i = 0; i < spawnedCards.Count; i++)
            {
                if (spawnedCards[i] != null)
                    UnityEngine.Object.Destroy(spawnedCards[i].gameObject);
            }

            spawnedCards.Clear();
        }

        /// <summary>
        /// No effect for a team without an id or roster names; the first call creates an empty
        /// squad so every player starts deselected; later calls drop names no longer on the roster
        /// and remove duplicates, so picks P1 and P2 become just P1 once P2 leaves the roster.
        /// </summary>
        private void EnsurePlayingXIInitialized(EligibleManagedTeam team)
        {
            if (team == null || string.IsNullOrWhiteSpace(team.teamId))
                return;

            List<string> squad = NormalizePlayingRoster(team.playerNames);
            if (squad.Count == 0)
                return;

            if (!selectedPlayingXIByTeamId.TryGetValue(team.teamId, out List<string> selectedXI))
            {
                selectedPlayingXIByTeamId[team.teamId] = new List<string>();
                return;
            }

            selectedXI = selectedXI
                .Where(name => squad.Contains(name, StringComparer.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            selectedPlayingXIByTeamId[team.teamId] = selectedXI;
        }

        /// <summary>
        /// Returns a new normalized list truncated to minimumPlayersRequired, so callers can change
        /// it without touching the stored squad.
        /// </summary>
        private List<string> GetSelectedPlayingXI(EligibleManagedTeam team)
        {
            if (team == null || string.IsNullOrWhiteSpace(team.teamId))
                return new List<string>();

            EnsurePlayingXIInitialized(team);

            if (!selectedPlayingXIByTeamId.TryGetValue(team.teamId, out List<string> selectedXI))
                return new List<string>();

            return NormalizePlayingRoster(selectedXI, clampToRequiredCount: true);
        }

        /// <summary>
        /// Removes the player when present, otherwise adds them if there is room; with min 11 and
        /// 11 already picked, the add is refused with a status message.
        /// </summary>
        private void TogglePlayingXISelection(bool isTeamA, EligibleManagedTeam team, string playerName)
        {
            if (team == null || string.IsNullOrWhiteSpace(team.teamId) || string.IsNullOrWhiteSpace(playerName))
                return;

            EnsurePlayingXIInitialized(team);

            // Kept for when the team has an id but no roster names, in which case no entry was
            // created above.
            if (!selectedPlayingXIByTeamId.TryGetValue(team.teamId, out List<string> selectedXI))
                selectedXI = new List<string>();

            int existingIndex = selectedXI.FindIndex(n => string.Equals(n, playerName, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                selectedXI.RemoveAt(existingIndex);
            }
            else
            {
                if (selectedXI.Count >= minimumPlayersRequired)
                {
                    view.SetStatus($"This squad already has {minimumPlayersRequired} players. Remove one before adding another.");
                    return;
                }

                selectedXI.Add(playerName.Trim());
            }

            // Stored normalized but not truncated; truncation happens only when squads are read.
            selectedPlayingXIByTeamId[team.teamId] = NormalizePlayingRoster(
                selectedXI,
                clampToRequiredCount: false
            );

            // Inputs, labels, guidance, cards and status all reread the updated dictionary.
            ApplySelectedManagedTeamsToInputs();
            UpdateManagedTeamInfoText();
            RefreshTeamsStepGuidance();
            RefreshPlayerCards();
            UpdatePlayingXIStatusMessage();
        }

        /// <summary>
        /// Drops blank entries, trims, and keeps the first of any case-insensitive duplicates in
        /// order; " P1 ", "p1", "", "P2" becomes "P1", "P2", and a clamp then keeps only the first
        /// minimumPlayersRequired names.
        /// </summary>
        private List<string> NormalizePlayingRoster(IEnumerable<string> players, bool clampToRequiredCount = false)
        {
            var normalized = (players ?? Array.Empty<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(p => p.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (clampToRequiredCount && normalized.Count > minimumPlayersRequired)
                normalized = normalized.Take(minimumPlayersRequired).ToList();

            return normalized;
        }

        private void RefreshTopBarState()
        {
            // FindFirstObjectByType skips inactive objects; the fallback below uses
            // Resources.FindObjectsOfTypeAll, which also returns inactive ones.
            TopBarStateController controller = FindFirstObjectByType<TopBarStateController>();
            if (controller != null)
            {
                controller.Refresh();
                return;
            }

            TopBarStateController[] allControllers = Resources.FindObjectsOfTypeAll<TopBarStateController>();
            TopBarStateController fallbackController = allControllers != null
                ? allControllers.FirstOrDefault()
                : null;

            if (fallbackController == null)
                return;

            fallbackController.Refresh();
        }

        // ----- parsing helpers -----
        private static bool TryParseIsoDate(string iso, out DateTime dt)
        {
            // Accepts only the exact yyyy-MM-dd form with the invariant culture, so "2026-2-9"
            // fails.
            return DateTime.TryParseExact(
                iso,
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out dt
            );
        }

        /// <summary>
        /// Splits on CR and LF so both line-ending styles work, trims each line, drops blank lines
        /// and removes case-insensitive duplicates, keeping the first spelling.
        /// </summary>
        private static List<string> ParsePlayersMultiline(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
                return new List<string>();

            return raw
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (s ?? "").Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}

/*
 * Drives a Unity panel for viewing and editing clubs, teams and rosters held by
 * ClubTeamRepository, and for exchanging clubs with a remote HTTP API. Selections cascade from
 * club to team to players. RefreshAll rebuilds the cached lists, dropdowns, form fields and roster
 * rows in that order, and the dropdown handlers repeat the later steps. Roster rows edit an
 * in-memory draft list that the roster save writes in one upsert. Saved changes mark the club
 * dirty and, for clubs owned here with a base URL, start a sync coroutine. Remote pulls replace
 * the stored copies of server clubs and decide ownership from a PlayerPrefs client id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using JalriTor.Core.ClubTeam;
using JalriTor.Highlights.Remote;
using SimpleFileBrowser;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using JalriTor.UI.Broadcast;

namespace JalriTor.UI.ClubTeam
{
    /// <summary>
    /// Component behind the club, team and player management panel. Serialized references are
    /// optional: Awake creates some missing controls by cloning or building them, and most UI
    /// helpers skip null references. Flags such as _isSyncing and _isPullingRemote stop overlapping
    /// coroutines from starting. The three cached lists _clubs, _teams and _players back their
    /// dropdowns index for index. Each dropdown has one extra leading entry, so every read
    /// subtracts one from the dropdown value.
    /// </summary>
    public class ClubTeamManagerController : MonoBehaviour
    {
        /// <summary>
        /// Parts of one spawned inline-edit row, as found by ResolveScrollRowBinding. Either button
        /// may be null. A row without an input field is rejected before any controller is
        /// initialized with it.
        /// </summary>
        [Serializable]
        private class ScrollItemBinding
        {
            public GameObject root;
            public TMP_InputField inputField;
            public Button editButton;
            public Button deleteButton;
        }

        /// <summary>
        /// Per-row component for the inline-edit scroll rows. The input field stays read-only until
        /// the owner calls SetEditing(true). Ending an edit reports the new text to
        /// OnScrollRowEditSubmitted. The row keeps the text it was initialized with, so a cancelled
        /// or refused edit can put it back.
        /// </summary>
        private sealed class ScrollItemController : MonoBehaviour
        {
            private ClubTeamManagerController _owner;
            private ScrollItemBinding _binding;
            private bool _isEditing;
            /// <summary>
            /// Set just before the field is deactivated in CancelEditingAndRestoreText, because
            /// deactivating raises onEndEdit. HandleEndEdit consumes the flag and drops that one
            /// event, so the restored text is not submitted as a new edit.
            /// </summary>
            private bool _suppressSubmit;
            /// <summary>
            /// Text given at initialization and never updated afterwards. It is both the base for
            /// the "unchanged" check on submit and the value restored on cancel.
            /// </summary>
            private string _cachedOriginalText = string.Empty;

            public ScrollItemType ItemType { get; private set; }
            public string ItemId { get; private set; }
            public string OriginalText  => _cachedOriginalText;

            /// <summary>
            /// Must run once after the row prefab is instantiated. Listeners are removed before
            /// they are added, so reinitializing a row does not stack callbacks. The field starts
            /// read-only. Edit and delete buttons are enabled only when allowEdit is true and the
            /// row is a Team or Player, so Club rows never get active buttons here.
            /// </summary>
            public void Initialize(
                ClubTeamManagerController owner,
                ScrollItemType itemType,
                string itemId,
                string displayText,
                bool allowEdit,
                ScrollItemBinding binding)
            {
                _owner = owner;
                _binding = binding;
                ItemType = itemType;
                ItemId = itemId;
                // A null label becomes empty, so the later ordinal comparison in
                // OnScrollRowEditSubmitted never sees null.
                _cachedOriginalText = displayText ?? string.Empty;

                if (_binding.inputField != null)
                {
                    // SetTextWithoutNotify seeds the text without firing value-changed listeners.
                    _binding.inputField.SetTextWithoutNotify(_cachedOriginalText);
                    _binding.inputField.interactable = false;
                    _binding.inputField.readOnly = true;
                    _binding.inputField.onSelect.RemoveAllListeners();
                    _binding.inputField.onEndEdit.RemoveAllListeners();
                    _binding.inputField.onEndEdit.AddListener(HandleEndEdit);
                }

                if (_binding.editButton != null)
                {
                    _binding.editButton.onClick.RemoveAllListeners();
                    _binding.editButton.onClick.AddListener(() => _owner.OnScrollRowEditRequested(this));
                    _binding.editButton.interactable = allowEdit &&
                        (itemType == ScrollItemType.Team || itemType == ScrollItemType.Player);
                }

                if (_binding.deleteButton != null)
                {
                    _binding.deleteButton.onClick.RemoveAllListeners();
                    _binding.deleteButton.onClick.AddListener(() => _owner.OnScrollRowDeleteRequested(this));
                    _binding.deleteButton.interactable = allowEdit &&
                        (itemType == ScrollItemType.Team || itemType == ScrollItemType.Player);
                }
            }

            /// <summary>
            /// Switches the row between read-only display and live editing. With no input field,
            /// only the flag is stored and the buttons are left alone. While editing, edit and
            /// delete are disabled so the row cannot be deleted mid-edit. The caret is placed after
            /// the last character: for "Reserves" that is position 8.
            /// </summary>
            public void SetEditing(bool editing)
            {
                _isEditing = editing;
                if (_binding.inputField == null)
                {
                    return;
                }

                _binding.inputField.interactable = editing;
                _binding.inputField.readOnly = !editing;

                if (_binding.editButton != null)
                {
                    _binding.editButton.interactable = !editing;
                }

                if (_binding.deleteButton != null)
                {
                    _binding.deleteButton.interactable = !editing;
                }

                if (editing)
                {
                    // The field is activated and selected before the caret is set, so it has
                    // keyboard focus when the caret moves.
                    _binding.inputField.ActivateInputField();
                    _binding.inputField.Select();
                    _binding.inputField.caretPosition = _binding.inputField.text == null ? 0 : _binding.inputField.text.Length;
                }
            }

            /// <summary>
            /// Used when an edit is refused: read-only club, empty name, or repository error.
            /// Restores the cached text without notification, deactivates the field, then leaves
            /// edit mode through SetEditing(false) so the buttons come back.
            /// </summary>
            public void CancelEditingAndRestoreText()
            {
                if (_binding.inputField != null)
                {
                    _suppressSubmit = true;
                    _binding.inputField.SetTextWithoutNotify(_cachedOriginalText);
                    _binding.inputField.DeactivateInputField();
                }

                SetEditing(false);
            }

            /// <summary>
            /// onEndEdit fires on any loss of focus. This ignores the single event caused by a
            /// cancel and any event while the row is not in edit mode, so only a real edit reaches
            /// the owner.
            /// </summary>
            private void HandleEndEdit(string value)
            {
                if (_suppressSubmit)
                {
                    _suppressSubmit = false;
                    return;
                }

                if (!_isEditing)
                {
                    return;
                }

                _owner.OnScrollRowEditSubmitted(this, value);
            }
        }

        /// <summary>
        /// Kind of record a scroll row stands for. None is the default value and only ever gets the
        /// generic "item" label.
        /// </summary>
        private enum ScrollItemType
        {
            None = 0,
            Club,
            Team,
            Player
        }


        #region Sections

        // ──────────────────────────────────────────────
        //  Filters
        // ──────────────────────────────────────────────
        [Header("Root")]
        [SerializeField] private GameObject root;

        [Header("Filters")]
        [SerializeField] private TMP_Dropdown sportFilterDropdown;
        /// <summary>
        /// Shows the repository's file path, written once in Awake.
        /// </summary>
        [SerializeField] private TMP_Text databasePathText;
        [SerializeField] private TMP_Text summaryText;
        /// <summary>
        /// Main feedback line. Its inspector colour is captured as the default that SetStatus
        /// returns to after a temporary coloured message.
        /// </summary>
        [SerializeField] private TMP_Text statusText;

        // ──────────────────────────────────────────────
        //  Scroll View
        // ──────────────────────────────────────────────
        [Header("Scroll View")]
        [SerializeField] private TMP_Text scrollStatusText;
        /// <summary>
        /// Parent of the roster or inline-edit rows. Every child is destroyed on each
        /// UpdateScrollView, so nothing else should be placed under it.
        /// </summary>
        [SerializeField] private RectTransform scrollContentRoot;
        /// <summary>
        /// One prefab serves two row kinds: roster rows need a RosterPlayerRowUI component, and
        /// inline-edit rows need a TMP_InputField.
        /// </summary>
        [SerializeField] private GameObject scrollRowPrefab;

        // ──────────────────────────────────────────────
        //  Confirm Delete Toast
        // ──────────────────────────────────────────────
        [Header("Confirm Delete Toast (optional)")]
        [SerializeField] private GameObject deleteConfirmRoot;
        /// <summary>
        /// Shared by delete confirmations and by the name-required alert. When deleteConfirmRoot is
        /// null the toast cannot be shown, and alerts go to the status line instead.
        /// </summary>
        [SerializeField] private TMP_Text deleteConfirmMessageText;
        [SerializeField] private Button deleteConfirmYesButton;
        [SerializeField] private Button deleteConfirmNoButton;

        // ──────────────────────────────────────────────
        //  Club
        // ──────────────────────────────────────────────
        [Header("Club UI")]
        [SerializeField] private TMP_Dropdown clubDropdown;
        [SerializeField] private TMP_InputField clubNameInput;
        [SerializeField] private TMP_InputField clubCountryInput;
        [SerializeField] private TMP_InputField clubRegionInput;
        /// <summary>
        /// Built in Awake by cloning the region input when not assigned. It shows the stored key
        /// only for clubs owned here. For other clubs it is emptied and used to type a key for a
        /// claim.
        /// </summary>
        [SerializeField] private TMP_InputField clubOwnershipKeyInput;
        /// <summary>
        /// The Show and Copy buttons are built inside the key input when not assigned.
        /// </summary>
        [SerializeField] private Button clubOwnershipKeyShowButton;
        [SerializeField] private Button clubOwnershipKeyCopyButton;
        [SerializeField] private Toggle clubActiveToggle;
        [SerializeField] private Button newClubButton;
        [SerializeField] private Button editClubButton;
        [SerializeField] private Button saveClubButton;
        [SerializeField] private Button deleteClubButton;
        [SerializeField] private Button syncClubButton;
        /// <summary>
        /// Cloned from the sync button in Awake when not assigned. Its interactable state is set in
        /// UpdateSyncUi, not in UpdateInteractableState.
        /// </summary>
        [SerializeField] private Button claimOwnershipButton;
        [SerializeField] private TMP_Text syncStatusText;

        // ──────────────────────────────────────────────
        //  Team
        // ──────────────────────────────────────────────
        [Header("Team UI")]
        [SerializeField] private GameObject teamPanelRoot;
        /// <summary>
        /// Entry 0 is a fixed first option, either "Select a Team / Create New" or "&lt;Select a
        /// Club&gt;". A selected team therefore sits at dropdown value = list index + 1.
        /// </summary>
        [SerializeField] private TMP_Dropdown teamDropdown;
        [SerializeField] private TMP_InputField teamNameInput;
        [SerializeField] private TMP_InputField teamShortNameInput;
        /// <summary>
        /// Uses _sports as its options, so its value is a direct index into that list.
        /// </summary>
        [SerializeField] private TMP_Dropdown teamSportDropdown;
        [SerializeField] private Toggle teamActiveToggle;
        [SerializeField] private TMP_Text teamPlayerCountText;
        [SerializeField] private Button newTeamButton;
        [SerializeField] private Button editTeamButton;
        [SerializeField] private Button saveTeamButton;
        [SerializeField] private Button deleteTeamButton;

        // ──────────────────────────────────────────────
        //  Player
        // ──────────────────────────────────────────────
        [Header("Player UI")]
        [SerializeField] private TMP_Dropdown playerDropdown;
        [SerializeField] private TMP_InputField playerFirstNameInput;
        [SerializeField] private TMP_InputField playerLastNameInput;
        [SerializeField] private TMP_InputField playerDisplayNameInput;
        /// <summary>
        /// Holds either a local file path or a web URL. Only paths to existing local files are
        /// uploaded during sync.
        /// </summary>
        [SerializeField] private TMP_InputField playerImageInput;
        /// <summary>
        /// Built in Awake inside the image input when not assigned.
        /// </summary>
        [SerializeField] private Button playerImageBrowseButton;
        [SerializeField] private Toggle playerActiveToggle;
        [SerializeField] private Button newPlayerButton;
        [SerializeField] private Button editPlayerButton;
        [SerializeField] private Button savePlayerButton;
        [SerializeField] private Button deletePlayerButton;
        /// <summary>
        /// When unassigned, WireButtons points this at newPlayerButton, and saveRosterButton at
        /// savePlayerButton. One button can then answer to both names.
        /// </summary>
        [SerializeField] private Button addRosterPlayerButton;
        [SerializeField] private Button saveRosterButton;

        // ──────────────────────────────────────────────
        //  Roster Import
        // ──────────────────────────────────────────────
        [Header("Roster Import (optional)")]
        [SerializeField] private TMP_InputField bulkRosterInput;
        [SerializeField] private Button importRosterButton;
        /// <summary>
        /// Its value is passed to UpsertTeamRoster as the last argument during bulk import. A
        /// missing toggle counts as on.
        /// </summary>
        [SerializeField] private Toggle bulkRosterDeactivateMissingToggle;

        // ──────────────────────────────────────────────
        //  TCS Import
        // ──────────────────────────────────────────────
        [Header("TCS Import (optional)")]
        [SerializeField] private TMP_InputField tcsXmlPathInput;
        /// <summary>
        /// Imports the file whose full path is typed into tcsXmlPathInput. No file picker is
        /// attached to this flow.
        /// </summary>
        [SerializeField] private Button importTcsXmlButton;
        /// <summary>
        /// Text is set in Awake and replaced whenever a team is loaded, depending on whether that
        /// team's sport is Cricket.
        /// </summary>
        [SerializeField] private TMP_Text importHintText;

        // ──────────────────────────────────────────────
        //  Remote
        // ──────────────────────────────────────────────
        [Header("Remote Sync (optional)")]
        [SerializeField] private string remoteBaseUrl = "";
        /// <summary>
        /// Read and written only through reflection on members named baseUrl/BaseUrl and
        /// apiKey/ApiKey. A config type without them yields empty values, and writes to it are
        /// skipped.
        /// </summary>
        [SerializeField] private JalriTorApiConfig apiConfig;

        #endregion Sections

        /// <summary>
        /// Option order for both sport dropdowns. Dropdown values and
        /// PlayerImageBrowseDraft.teamSportIndex are indexes into this list, so reordering it
        /// changes which sport an index means. Index 1 is Football.
        /// </summary>
        private readonly List<string> _sports = new List<string>
        {
            "Cricket",
            "Football",
            "Basketball",
            "Netball",
            "RoadTennis"
        };

        /// <summary>
        /// Inline-edit row controllers currently on screen. Used to keep only one row in edit mode,
        /// and cleared whenever the scroll content is destroyed.
        /// </summary>
        private readonly List<ScrollItemController> _spawnedScrollRows = new List<ScrollItemController>();
        /// <summary>
        /// Unsaved roster for the selected team, one entry per on-screen row. It is rebuilt from
        /// _players on every refresh or selection change, so rows not yet saved are dropped at that
        /// point.
        /// </summary>
        private readonly List<PlayerRosterEntryDraft> _rosterDrafts = new List<PlayerRosterEntryDraft>();
        /// <summary>
        /// Image path per roster row key, compared ignoring case like the other id lookups. Kept in
        /// step with the drafts as rows are built, edited and removed.
        /// </summary>
        private readonly Dictionary<string, string> _rosterRowImagePaths = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Results of the last repository queries. Dropdown entry i+1 maps to element i, so these
        /// lists must not change between filling a dropdown and reading its selection.
        /// </summary>
        private List<ClubRecord> _clubs = new List<ClubRecord>();
        private List<TeamRecord> _teams = new List<TeamRecord>();
        private List<PlayerRecord> _players = new List<PlayerRecord>();

        /// <summary>
        /// Guards RefreshAll against re-entry and tells the club and team dropdown handlers to
        /// ignore changes made while a refresh runs.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Each of these blocks a second sync or claim from starting while one is in flight.
        /// UpdateSyncUi and UpdateInteractableState also read them to disable buttons.
        /// </summary>
        private bool _isSyncing;
        private bool _isClaimingOwnership;
        private bool _isEditingClub;
        private bool _isEditingTeam;
        private bool _isEditingPlayer;
        /// <summary>
        /// Together with _pendingDeleteAction, this tells a real delete confirmation apart from the
        /// alert that reuses the same toast.
        /// </summary>
        private bool _isDeleteConfirmOpen;
        private Action _pendingDeleteAction;
        /// <summary>
        /// Sport used for team queries and for new-team defaults. It starts at Cricket, the first
        /// entry of _sports, so the sport dropdowns open on index 0.
        /// </summary>
        private string _currentSportFilter = "Cricket";
        private const int MaxPlayerImageFileBytes = 5242880; // 5 MB
        /// <summary>
        /// Longest side, in pixels, that a PNG or JPEG is scaled down to before upload.
        /// </summary>
        private const int MaxPlayerImageUploadDimension = 512;
        private const int MaxPlayerImageUploadBytes = 358400; // ~350 KB
        /// <summary>
        /// Quality passed to EncodeToJPG, on Unity's 1–100 scale.
        /// </summary>
        private const int PlayerImageJpegQuality = 82;
        /// <summary>
        /// True while the ownership key is shown in plain text. SetClubOwnershipKeyMasked is the
        /// only writer.
        /// </summary>
        private bool _isShowingClubOwnershipKey;
        /// <summary>
        /// These two flags are set while a file dialog is open, for the single-player field and for
        /// a roster row. While set, a second dialog is not requested and the related buttons stay
        /// disabled until a dialog callback clears them.
        /// </summary>
        private bool _isPickingPlayerImage;
        private bool _isPickingRosterPlayerImage;
        /// <summary>
        /// Set while RestorePlayerImageBrowseDraft rewrites the form. SetVisible reads it and skips
        /// starting a remote refresh.
        /// </summary>
        private bool _isRestoringPlayerImageDraft;
        /// <summary>
        /// True for the whole of RefreshFromRemoteRoutine. Both TryRefreshFromRemote and the
        /// routine itself return early while it is set.
        /// </summary>
        private bool _isPullingRemote;
        /// <summary>
        /// Club ids that the last remote refresh listed but could not download or parse.
        /// ApplyRemoteRecords keeps the local copies of these clubs instead of deleting them as
        /// missing.
        /// </summary>
        private readonly HashSet<string> _unfetchedRemoteClubIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Form snapshot taken when the player image dialog opens. It is consumed once by
        /// ApplyPlayerImageBrowseDraft.
        /// </summary>
        private PlayerImageBrowseDraft _playerImageBrowseDraft;
        /// <summary>
        /// Row whose image button opened the roster file dialog. Either dialog callback clears it.
        /// </summary>
        private RosterPlayerRowUI _pendingRosterImageRow;
        /// <summary>
        /// One-shot selection targets. RefreshAll prefers these over the current dropdown selection
        /// and then clears them. Saves and syncs set them so the refreshed dropdowns land on the
        /// record just written.
        /// </summary>
        private string _preferredClubSelectionId = string.Empty;
        private string _preferredTeamSelectionId = string.Empty;
        private string _preferredPlayerSelectionId = string.Empty;
        /// <summary>
        /// Handle of the coroutine that clears a temporary message. It is stopped whenever a newer
        /// message is set.
        /// </summary>
        private Coroutine _temporaryStatusCoroutine;
        /// <summary>
        /// Default status colour and default sync-button colours, each captured once from the
        /// inspector values so temporary tints can be undone.
        /// </summary>
        private Color _defaultStatusColor = Color.white;
        private bool _hasDefaultStatusColor;
        private ColorBlock _defaultSyncButtonColors;
        private bool _hasDefaultSyncButtonColors;


        #region Lifecycle

        /// <summary>
        /// Order matters here. The Ensure* calls create missing claim, key, browse and panel
        /// references before WireButtons binds click handlers, so generated buttons get wired too.
        /// The sync button's colours are captured before any pending tint is applied. Sport options
        /// exist before any selection is read. Awake loads no records; OnEnable does that.
        /// </summary>
        private void Awake()
        {
            // Resolves remoteBaseUrl from global settings or apiConfig before anything can start a
            // sync or pull.
            LoadRemoteSettings();
            EnsureClaimOwnershipButton();
            EnsureClubOwnershipKeyInput();
            EnsureClubOwnershipKeyButtons();
            EnsurePlayerImageBrowseButton();
            EnsureTeamPanelRoot();
            WireButtons();
            CaptureDefaultSyncButtonColors();
            PopulateSportDropdowns();
            WireDeleteToast();

            if (databasePathText != null)
            {
                databasePathText.text = ClubTeamRepository.GetFilePath();
            }

            CaptureDefaultStatusColor();

            if (importHintText != null)
            {
                importHintText.text = "Paste a roster for bulk add/update, or select a TCS players XML file and import it.";
            }

            // Hides the toast and shows the empty-roster text until the first refresh fills the
            // view.
            SetDeleteToastVisible(false);
            InitializeScrollViewEmptyState();
            UpdateSyncUi();
            UpdateInteractableState();
        }

        /// <summary>
        /// Subscribes before refreshing, so later repository saves rebuild the view.
        /// RefreshAll(false) drops earlier selections, so each enable starts on the first dropdown
        /// entries. The remote pull shows its status only when there are no active local clubs.
        /// </summary>
        private void OnEnable()
        {
            ClubTeamRepository.DatabaseChanged += HandleDatabaseChanged;
            RefreshAll(false);
            TryRefreshFromRemote(ShouldShowRemoteRefreshStatus());
        }

        /// <summary>
        /// Unsubscribes and clears the in-flight flags, so the next enable can start a new pull,
        /// sync or claim.
        /// </summary>
        private void OnDisable()
        {
            ClubTeamRepository.DatabaseChanged -= HandleDatabaseChanged;
            _isPullingRemote = false;
            _isSyncing = false;
            _isClaimingOwnership = false;
        }

        #endregion Lifecycle


        #region Public API

        /// <summary>
        /// Shows or hides root, or this object when root is unassigned. Showing refreshes from the
        /// repository while keeping selections, then starts a remote pull unless a form restore is
        /// in progress.
        /// </summary>
        public void SetVisible(bool visible)
        {
            if (root != null)
            {
                root.SetActive(visible);
            }
            else
            {
                gameObject.SetActive(visible);
            }

            if (visible)
            {
                RefreshAll();
                if (!_isRestoringPlayerImageDraft)
                {
                    TryRefreshFromRemote(ShouldShowRemoteRefreshStatus());
                }
            }
        }

        /// <summary>
        /// Rebuilds everything in dependency order: clubs, the selected club's teams for the
        /// current sport, that team's players and roster drafts, then summary, rows, visibility and
        /// interactable state. A call made during a refresh returns at once. With keepSelections, a
        /// pending preferred id beats the current selection: a new team's id in
        /// _preferredTeamSelectionId selects it even if the dropdown showed entry 0. Ids that are
        /// no longer present fall back to entry 0.
        /// </summary>
        public void RefreshAll(bool keepSelections = true)
        {
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;

            try
            {
                var previousClubId = keepSelections
                    ? ResolvePreferredSelectionId(_preferredClubSelectionId, GetSelectedClubId())
                    : string.Empty;
                var previousTeamId = keepSelections
                    ? ResolvePreferredSelectionId(_preferredTeamSelectionId, GetSelectedTeamId())
                    : string.Empty;
                var previousPlayerId = keepSelections
                    ? ResolvePreferredSelectionId(_preferredPlayerSelectionId, GetSelectedPlayerId())
                    : string.Empty;
                // Preferred ids are one-shot and are cleared here, whether or not they are still
                // found.
                ClearPreferredSelections();

                // Clubs owned here sort first, because OrderByDescending puts true before false.
                // The rest sort by name ignoring case. Blank names sort as "~", which places them
                // after names that start with ASCII letters or digits.
                _clubs = ClubTeamRepository.GetActiveClubs()
                    .OrderByDescending(IsOwnedByLocalClient)
                    .ThenBy(c => string.IsNullOrWhiteSpace(c.name) ? "~" : c.name, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                PopulateClubDropdown(previousClubId);
                LoadSelectedClubIntoFields();

                // The team query uses the club just selected in the dropdown, so it must follow
                // PopulateClubDropdown.
                _teams = ClubTeamRepository.GetTeamsForClub(GetSelectedClubId(), _currentSportFilter);
                PopulateTeamDropdown(previousTeamId);
                LoadSelectedTeamIntoFields();

                _players = ClubTeamRepository.GetPlayersForTeam(GetSelectedTeamId());
                // Replaces the roster drafts with the saved players and discards unsaved rows.
                SyncRosterDraftsFromPlayers();
                PopulatePlayerDropdown(previousPlayerId);
                LoadSelectedPlayerIntoFields();

                UpdateSummary();
                UpdateScrollView();
                UpdateVisibility();
                UpdateInteractableState();
                UpdateSyncUi();
            }
            finally
            {
                // Cleared in finally, so an exception from the repository does not leave every
                // later refresh skipped.
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Sets the base URL used by sync, claim and pull, trimmed, with null turned into empty. A
        /// non-blank value is also copied into apiConfig. Global settings are not written here, so
        /// the next LoadRemoteSettings replaces this value with the global one when that is set.
        /// </summary>
        public void ApplyRemoteSettings(string baseUrl)
        {
            remoteBaseUrl = (baseUrl ?? string.Empty).Trim();

            if (!string.IsNullOrWhiteSpace(remoteBaseUrl))
            {
                TrySetApiConfigValue("baseUrl", remoteBaseUrl);
            }
        }

        #endregion Public API


        #region Events & Wiring

        /// <summary>
        /// Repository change event. It refreshes while keeping the current selections.
        /// </summary>
        private void HandleDatabaseChanged()
        {
            RefreshAll();
        }

        /// <summary>
        /// Every handler goes through Bind, which clears earlier listeners first, so calling this
        /// again does not double-fire. The player dropdown only reloads the player fields and rows.
        /// The club and team dropdowns cascade through their own handlers.
        /// </summary>
        private void WireButtons()
        {
            // Falls back to the single-player buttons so the roster actions still have a trigger.
            if (addRosterPlayerButton == null)
            {
                addRosterPlayerButton = newPlayerButton;
            }

            if (saveRosterButton == null)
            {
                saveRosterButton = savePlayerButton;
            }

            Bind(newClubButton, CreateNewClub);
            Bind(editClubButton, BeginEditClub);
            Bind(saveClubButton, SaveClub);
            Bind(deleteClubButton, DeleteClub);
            Bind(syncClubButton, OnSyncClubClicked);
            Bind(claimOwnershipButton, OnClaimOwnershipClicked);
            Bind(clubOwnershipKeyShowButton, ToggleClubOwnershipKeyVisibility);
            Bind(clubOwnershipKeyCopyButton, CopyClubOwnershipKey);
            Bind(newTeamButton, CreateNewTeam);
            Bind(editTeamButton, BeginEditTeam);
            Bind(saveTeamButton, SaveTeam);
            Bind(deleteTeamButton, DeleteTeam);
            Bind(addRosterPlayerButton, CreateNewPlayer);
            Bind(saveRosterButton, SavePlayer);
            Bind(importRosterButton, ImportBulkRoster);
            Bind(importTcsXmlButton, ImportTcsXmlIntoClub);
            Bind(playerImageBrowseButton, BrowsePlayerImage);

            if (clubDropdown != null)
            {
                clubDropdown.onValueChanged.RemoveAllListeners();
                // The index argument is ignored; the handler reads the selection back through
                // GetSelectedClubId.
                clubDropdown.onValueChanged.AddListener(_ =>
                {
                    OnClubSelectionChanged();
                });
            }

            if (teamDropdown != null)
            {
                teamDropdown.onValueChanged.RemoveAllListeners();
                teamDropdown.onValueChanged.AddListener(_ =>
                {
                    OnTeamSelectionChanged();
                });
            }

            if (playerDropdown != null)
            {
                playerDropdown.onValueChanged.RemoveAllListeners();
                playerDropdown.onValueChanged.AddListener(_ =>
                {
                    // Picking another player leaves player edit mode before the fields are
                    // reloaded from the record.
                    _isEditingPlayer = false;
                    LoadSelectedPlayerIntoFields();
                    UpdateScrollView();
                    UpdateVisibility();
                });
            }

            if (sportFilterDropdown != null)
            {
                sportFilterDropdown.onValueChanged.RemoveAllListeners();
                sportFilterDropdown.onValueChanged.AddListener(OnSportFilterChanged);
            }
        }

        private void WireDeleteToast()
        {
            Bind(deleteConfirmYesButton, ConfirmPendingDelete);
            Bind(deleteConfirmNoButton, CancelPendingDelete);
        }

        /// <summary>
        /// Removes the button's runtime listeners, then adds one that invokes the action. Nothing
        /// happens for a null button, and a null action is skipped when clicked.
        /// </summary>
        private void Bind(Button button, Action action)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => action?.Invoke());
        }

        #endregion Events & Wiring


        #region Tab Population

        /// <summary>
        /// Both sport dropdowns get the same options from _sports. An unknown current filter makes
        /// IndexOf return -1, which Mathf.Max turns into 0.
        /// </summary>
        private void PopulateSportDropdowns()
        {
            var optionData = _sports.Select(s => new TMP_Dropdown.OptionData(s)).ToList();

            if (sportFilterDropdown != null)
            {
                sportFilterDropdown.ClearOptions();
                sportFilterDropdown.AddOptions(optionData);
                sportFilterDropdown.SetValueWithoutNotify(Mathf.Max(0, _sports.IndexOf(_currentSportFilter)));
            }

            if (teamSportDropdown != null)
            {
                teamSportDropdown.ClearOptions();
                teamSportDropdown.AddOptions(optionData);
                teamSportDropdown.SetValueWithoutNotify(Mathf.Max(0, _sports.IndexOf(_currentSportFilter)));
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. A valid change drops all selections, since teams
        /// listed for the old sport no longer apply.
        /// </summary>
        private void OnSportFilterChanged(int index)
        {
            if (index < 0 || index >= _sports.Count)
            {
                return;
            }

            _currentSportFilter = _sports[index];
            RefreshAll(false);
            SetStatus($"Showing {_currentSportFilter} clubs, teams, and players.");
        }

        /// <summary>
        /// Ignores changes made during RefreshAll. Otherwise it re-masks the key and reloads the
        /// club fields. It then queries teams and players for the new club with no preferred ids,
        /// so both fall to entry 0, and leaves every edit mode before updating the rest of the
        /// view. RestorePlayerImageBrowseDraft also calls this directly after setting the club
        /// dropdown.
        /// </summary>
        private void OnClubSelectionChanged()
        {
            if (_isRefreshing)
            {
                return;
            }

            SetClubOwnershipKeyMasked(true);
            LoadSelectedClubIntoFields();

            _teams = ClubTeamRepository.GetTeamsForClub(GetSelectedClubId(), _currentSportFilter);
            PopulateTeamDropdown(string.Empty);
            LoadSelectedTeamIntoFields();

            _players = ClubTeamRepository.GetPlayersForTeam(GetSelectedTeamId());
            SyncRosterDraftsFromPlayers();
            PopulatePlayerDropdown(string.Empty);
            LoadSelectedPlayerIntoFields();

            _isEditingClub = false;
            _isEditingTeam = false;
            _isEditingPlayer = false;
            UpdateSummary();
            UpdateScrollView();
            UpdateVisibility();
            UpdateInteractableState();
            UpdateSyncUi();
        }

        /// <summary>
        /// Same cascade as the club handler, one level lower: reloads the team fields, then the
        /// players and roster drafts for the new team, and clears team and player edit modes.
        /// Changes made during RefreshAll are ignored.
        /// </summary>
        private void OnTeamSelectionChanged()
        {
            if (_isRefreshing)
            {
                return;
            }

            LoadSelectedTeamIntoFields();
            _players = ClubTeamRepository.GetPlayersForTeam(GetSelectedTeamId());
            SyncRosterDraftsFromPlayers();
            PopulatePlayerDropdown(string.Empty);
            LoadSelectedPlayerIntoFields();
            _isEditingTeam = false;
            _isEditingPlayer = false;
            UpdateSummary();
            UpdateScrollView();
            UpdateVisibility();
            UpdateInteractableState();
            UpdateSyncUi();
        }

        #endregion Tab Population


        #region CRUD - Club

        /// <summary>
        /// Enters club edit mode only for a selected club owned here. It clears team and player
        /// edit modes, so one section is edited at a time. The fields become editable through
        /// UpdateVisibility and then UpdateInteractableState.
        /// </summary>
        private void BeginEditClub()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedClubId()))
            {
                SetStatus("Select a club first.");
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isEditingClub = true;
            _isEditingTeam = false;
            _isEditingPlayer = false;
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Editing club. Update inputs, then click Save Club.");
        }

        /// <summary>
        /// Needs a selected club owned here and a selected team. It clears player edit mode but
        /// leaves club edit mode as it was.
        /// </summary>
        private void BeginEditTeam()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedClubId()))
            {
                SetStatus("Select a club first.");
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSelectedTeamId()))
            {
                SetStatus("Select a team first.");
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isEditingTeam = true;
            _isEditingPlayer = false;
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Editing team. Update inputs, then click Save Team.");
        }

        /// <summary>
        /// Same checks as the team version, plus a selected player. This method and draft
        /// restoration are the only places that set _isEditingPlayer to true, and BrowsePlayerImage
        /// requires that flag.
        /// </summary>
        private void BeginEditPlayer()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedClubId()) || string.IsNullOrWhiteSpace(GetSelectedTeamId()))
            {
                SetStatus("Select a club and team first.");
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSelectedPlayerId()))
            {
                SetStatus("Select a player first.");
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isEditingPlayer = true;
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Editing player. Update inputs, then click Save Player.");
        }

        /// <summary>
        /// Puts the club form in create mode: fields are cleared and entry 0 is selected without
        /// notification. SaveClub then sees no selected id and creates instead of updating. No
        /// ownership check is made, since no existing club is involved.
        /// </summary>
        private void CreateNewClub()
        {
            _isEditingClub = true;
            _isEditingTeam = false;
            _isEditingPlayer = false;
            ClearClubFields();

            if (clubDropdown != null)
            {
                clubDropdown.SetValueWithoutNotify(0);
            }

            UpdateSyncUi();
            UpdateScrollView();
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Enter club details, then click Save Club.");
        }

        /// <summary>
        /// Creates a club when the dropdown is on entry 0, otherwise updates the selected one. A
        /// missing input counts as empty text, and a missing active toggle counts as active. Any
        /// exception's message is shown in the status line. After saving, the club is marked dirty,
        /// an automatic sync is tried, and the view is refreshed.
        /// </summary>
        private void SaveClub()
        {
            try
            {
                var selectedClubId = GetSelectedClubId();
                ClubRecord club;

                if (string.IsNullOrWhiteSpace(selectedClubId))
                {
                    club = ClubTeamRepository.CreateClub(
                        clubNameInput != null ? clubNameInput.text : string.Empty,
                        clubCountryInput != null ? clubCountryInput.text : string.Empty,
                        clubRegionInput != null ? clubRegionInput.text : string.Empty,
                        clubOwnershipKeyInput != null ? clubOwnershipKeyInput.text : string.Empty);
                    SetStatus($"Club '{club.name}' created.");
                }
                else
                {
                    club = ClubTeamRepository.UpdateClub(
                        selectedClubId,
                        clubNameInput != null ? clubNameInput.text : string.Empty,
                        clubCountryInput != null ? clubCountryInput.text : string.Empty,
                        clubRegionInput != null ? clubRegionInput.text : string.Empty,
                        clubOwnershipKeyInput != null ? clubOwnershipKeyInput.text : string.Empty,
                        clubActiveToggle == null || clubActiveToggle.isOn);
                    SetStatus($"Club '{club.name}' saved.");
                }

                _isEditingClub = false;
                // The returned record is marked dirty before auto-sync, so the sync UI shows
                // pending changes until a push completes.
                MarkClubDirtySafe(club);
                UpdateSyncUi();
                // StartCoroutine runs the sync up to its first yield straight away, so _isSyncing
                // is already true when RefreshAll below updates the sync UI.
                TryAutoSyncForClub(club);
                RefreshAll();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Captures the club id when the toast opens, so the club chosen then is the one deleted
        /// even if the selection changes before Yes. The repository removes the teams and players
        /// the prompt mentions.
        /// </summary>
        private void DeleteClub()
        {
            var selectedId = GetSelectedClubId();

            if (string.IsNullOrWhiteSpace(selectedId))
            {
                SetStatus("Select a club to delete.");
                return;
            }

            var selectedClub = GetSelectedClub();
            var name = selectedClub != null ? selectedClub.name : "this club";

            ShowDeleteConfirm(
                $"Delete '{name}'? This will also delete its teams and players.",
                () =>
                {
                    if (ClubTeamRepository.DeleteClub(selectedId))
                    {
                        SetStatus("Club deleted along with its teams and players.");
                    }
                    else
                    {
                        SetStatus("Club could not be deleted.");
                    }
                });
        }

        #endregion CRUD - Club


        #region CRUD - Team

        /// <summary>
        /// Needs a selected club owned here. Clears the team fields and selects entry 0, so the
        /// next SaveTeam creates a team. The sport defaults to the current filter.
        /// </summary>
        private void CreateNewTeam()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedClubId()))
            {
                SetStatus("Create or select a club first.");
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isEditingTeam = true;
            _isEditingPlayer = false;
            ClearTeamFields();

            if (teamDropdown != null)
            {
                teamDropdown.SetValueWithoutNotify(0);
            }

            UpdateScrollView();
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Enter team details, then click Save Team.");
        }

        /// <summary>
        /// Creates a team when the team dropdown is on entry 0, otherwise updates the selected one.
        /// The sport comes from teamSportDropdown, or from the current filter when that dropdown is
        /// missing or out of range. Any exception's message goes to the status line, and nothing
        /// after it runs.
        /// </summary>
        private void SaveTeam()
        {
            try
            {
                var clubId = GetSelectedClubId();
                var teamId = GetSelectedTeamId();
                var sport = GetSelectedTeamSport();
                TeamRecord team;

                if (string.IsNullOrWhiteSpace(teamId))
                {
                    team = ClubTeamRepository.CreateTeam(
                        clubId,
                        teamNameInput != null ? teamNameInput.text : string.Empty,
                        teamShortNameInput != null ? teamShortNameInput.text : string.Empty,
                        sport);
                    SetStatus($"Team '{team.name}' created.");
                }
                else
                {
                    team = ClubTeamRepository.UpdateTeam(
                        teamId,
                        clubId,
                        teamNameInput != null ? teamNameInput.text : string.Empty,
                        teamShortNameInput != null ? teamShortNameInput.text : string.Empty,
                        sport,
                        teamActiveToggle == null || teamActiveToggle.isOn);
                    SetStatus($"Team '{team.name}' saved.");
                }

                _isEditingTeam = false;
                _isEditingPlayer = false;
                MarkSelectedClubDirty();
                TryAutoSyncForSelectedClub();
                RefreshAll();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// The team id is captured when the toast opens. MarkSelectedClubDirty and auto-sync use
        /// whichever club is selected when Yes is pressed.
        /// </summary>
        private void DeleteTeam()
        {
            var teamId = GetSelectedTeamId();

            if (string.IsNullOrWhiteSpace(teamId))
            {
                SetStatus("Select a team to delete.");
                return;
            }

            var selectedTeam = GetSelectedTeam();
            var name = selectedTeam != null ? selectedTeam.name : "this team";

            ShowDeleteConfirm(
                $"Delete '{name}'? This will also delete its players.",
                () =>
                {
                    if (ClubTeamRepository.DeleteTeam(teamId))
                    {
                        MarkSelectedClubDirty();
                        TryAutoSyncForSelectedClub();
                        SetStatus("Team deleted along with its players.");
                    }
                    else
                    {
                        SetStatus("Team could not be deleted.");
                    }
                });
        }

        #endregion CRUD - Team


        #region CRUD - Player

        /// <summary>
        /// Adds a blank draft row and writes nothing to the repository; the row becomes a player
        /// only when the roster is saved. The draft gets a fresh 32-digit hex id, so its row can be
        /// matched before it has a player id.
        /// </summary>
        private void CreateNewPlayer()
        {
            if (string.IsNullOrWhiteSpace(GetSelectedTeamId()))
            {
                SetStatus("Create or select a team first.");
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isEditingPlayer = false;
            _rosterDrafts.Add(new PlayerRosterEntryDraft
            {
                draftId = Guid.NewGuid().ToString("N"),
                playerId = string.Empty,
                firstName = string.Empty,
                lastName = string.Empty,
                displayName = string.Empty,
                profileImageUrl = string.Empty,
                isActive = true
            });
            UpdateScrollView();
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Enter first name, last name, and an optional profile photo.");
        }

        /// <summary>
        /// Writes the whole draft list for the selected team in one UpsertTeamRoster call, with
        /// true as the last argument. Drafts are copied field by field, so the repository never
        /// receives the objects bound to on-screen rows. A draft missing a first or last name stops
        /// the save with an alert, and nothing is written.
        /// </summary>
        private void SavePlayer()
        {
            try
            {
                var clubId = GetSelectedClubId();
                var teamId = GetSelectedTeamId();
                var team = GetSelectedTeam();

                if (string.IsNullOrWhiteSpace(clubId) || string.IsNullOrWhiteSpace(teamId) || team == null)
                {
                    throw new InvalidOperationException("Select a team first.");
                }

                var drafts = _rosterDrafts
                    .Where(draft => draft != null)
                    .Select(draft => new PlayerRosterEntryDraft
                    {
                        draftId = draft.draftId,
                        playerId = draft.playerId,
                        firstName = draft.firstName,
                        lastName = draft.lastName,
                        displayName = draft.displayName,
                        profileImageUrl = draft.profileImageUrl,
                        isActive = draft.isActive
                    })
                    .ToList();

                // A single incomplete row blocks the save. A draft with first name "Ana" and an
                // empty last name triggers the alert.
                if (drafts.FirstOrDefault(draft => string.IsNullOrWhiteSpace(draft.firstName) || string.IsNullOrWhiteSpace(draft.lastName)) != null)
                {
                    ShowRosterNameRequiredAlert();
                    return;
                }

                var result = ClubTeamRepository.UpsertTeamRoster(
                    clubId,
                    teamId,
                    team.name,
                    team.shortName,
                    team.sport,
                    drafts,
                    true);

                MarkSelectedClubDirty();
                TryAutoSyncForSelectedClub();

                // Keeps the same club and team after the refresh but resets the player dropdown to
                // its first entry.
                SetPreferredSelections(clubId, teamId, string.Empty);
                _isEditingPlayer = false;

                SetStatus(result.GetSummary());
                RefreshAll();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Asks for confirmation, then deletes the selected player through the repository and marks
        /// the club dirty on success. The player id is captured when the toast opens.
        /// </summary>
        private void DeletePlayer()
        {
            var playerId = GetSelectedPlayerId();

            if (string.IsNullOrWhiteSpace(playerId))
            {
                SetStatus("Select a player to delete.");
                return;
            }

            var selectedPlayer = GetSelectedPlayer();
            var name = selectedPlayer != null ? selectedPlayer.GetResolvedDisplayName() : "this player";

            ShowDeleteConfirm(
                $"Delete '{name}'?",
                () =>
                {
                    if (ClubTeamRepository.DeletePlayer(playerId))
                    {
                        MarkSelectedClubDirty();
                        TryAutoSyncForSelectedClub();
                        SetStatus("Player deleted.");
                    }
                    else
                    {
                        SetStatus("Player could not be deleted.");
                    }
                });
        }

        #endregion CRUD - Player


        #region TCS Import

        /// <summary>
        /// Passes the typed path and the selected club id to the repository importer. The selected
        /// club is then marked dirty and auto-synced, and the importer's summary becomes the
        /// status. Import errors end in the status line, and nothing after them runs.
        /// </summary>
        private void ImportTcsXmlIntoClub()
        {
            try
            {
                var filePath = tcsXmlPathInput != null ? tcsXmlPathInput.text : string.Empty;

                if (string.IsNullOrWhiteSpace(filePath))
                {
                    SetStatus("Enter the full TCS XML file path first.");
                    return;
                }

                var selectedClubId = GetSelectedClubId();
                var result = ClubTeamRepository.ImportTcsPlayersXml(filePath, selectedClubId);
                MarkSelectedClubDirty();
                TryAutoSyncForSelectedClub();
                SetStatus(result.GetSummary());
                RefreshAll();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        #endregion TCS Import

        #region Roster Import

        /// <summary>
        /// Parses the pasted text into drafts and upserts them into the selected team. With no team
        /// selected, it passes an empty team id along with the names typed into the team inputs.
        /// The result's teamId becomes the preferred selection, so the refreshed dropdown lands on
        /// the team the repository used. Requires a club owned here.
        /// </summary>
        private void ImportBulkRoster()
        {
            try
            {
                var clubId = GetSelectedClubId();

                if (string.IsNullOrWhiteSpace(clubId))
                {
                    SetStatus("Select a club first.");
                    return;
                }

                if (!IsSelectedClubOwnedByLocalClient())
                {
                    SetStatus("Selected club is read-only.");
                    return;
                }

                var rawInput = bulkRosterInput != null ? bulkRosterInput.text : string.Empty;
                var drafts = ParseBulkRosterInput(rawInput);

                if (drafts.Count <= 0)
                {
                    SetStatus("Paste at least one player name or CSV row first.");
                    return;
                }

                var selectedTeam = GetSelectedTeam();
                var teamId = selectedTeam != null ? selectedTeam.id : string.Empty;
                var teamName = selectedTeam != null
                    ? selectedTeam.name
                    : (teamNameInput != null ? teamNameInput.text : string.Empty);
                var teamShortName = selectedTeam != null
                    ? selectedTeam.shortName
                    : (teamShortNameInput != null ? teamShortNameInput.text : string.Empty);

                // The last argument comes from the deactivate-missing toggle and is true when no
                // toggle is assigned.
                var result = ClubTeamRepository.UpsertTeamRoster(
                    clubId,
                    teamId,
                    teamName,
                    teamShortName,
                    GetSelectedTeamSport(),
                    drafts,
                    bulkRosterDeactivateMissingToggle == null || bulkRosterDeactivateMissingToggle.isOn);

                MarkSelectedClubDirty();
                TryAutoSyncForSelectedClub();

                SetPreferredSelections(clubId, result.teamId, string.Empty);
                SetStatus(result.GetSummary());
                RefreshAll();
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        #endregion Roster Import

        #region Remote Sync

        /// <summary>
        /// Starts a manual sync of the selected club and is ignored while a sync or claim is
        /// running. Only clubs owned here can be pushed; for others the sync UI is refreshed so the
        /// button state matches.
        /// </summary>
        private void OnSyncClubClicked()
        {
            if (_isSyncing || _isClaimingOwnership)
            {
                return;
            }

            var selected = GetSelectedClub();

            if (selected == null)
            {
                SetStatus("Select a club to sync.");
                return;
            }

            if (!IsOwnedByLocalClient(selected))
            {
                SetStatus("Only the local owned club can be synced.");
                UpdateSyncUi();
                return;
            }

            StartCoroutine(SyncSelectedClubRoutine(selected));
        }

        /// <summary>
        /// Checks run in order: busy flags, selection, ownership, base URL, then the typed key. The
        /// key is trimmed before being sent.
        /// </summary>
        private void OnClaimOwnershipClicked()
        {
            if (_isSyncing || _isClaimingOwnership)
            {
                return;
            }

            var selected = GetSelectedClub();
            if (selected == null)
            {
                SetStatus("Select a club to claim ownership.");
                return;
            }

            if (IsOwnedByLocalClient(selected))
            {
                SetStatus("This club is already owned by this client.");
                return;
            }

            if (string.IsNullOrWhiteSpace(remoteBaseUrl))
            {
                SetStatus("Set the Club/Team API Base URL first.");
                return;
            }

            var ownershipKey = clubOwnershipKeyInput != null ? (clubOwnershipKeyInput.text ?? string.Empty).Trim() : string.Empty;
            if (string.IsNullOrWhiteSpace(ownershipKey))
            {
                SetStatus("Enter the club ownership key before claiming ownership.");
                return;
            }

            StartCoroutine(ClaimOwnershipRoutine(selected, ownershipKey));
        }

        /// <summary>
        /// Pushes one club with its teams, players and local profile images. Without a base URL it
        /// waits one frame and marks the club synced locally. Otherwise it POSTs JSON to the sync
        /// endpoint with the client id and optional API key headers. On success it marks the club
        /// synced and refreshes while keeping the current club, team and player. _isSyncing is
        /// cleared on both outcomes.
        /// </summary>
        private IEnumerator SyncSelectedClubRoutine(ClubRecord selected)
        {
            _isSyncing = true;
            UpdateSyncUi();
            SetStatus($"Syncing '{selected.name}'...");

            if (string.IsNullOrWhiteSpace(remoteBaseUrl))
            {
                yield return null;
                MarkClubSyncedSafe(selected);
                SetStatus($"Sync complete for '{selected.name}' (local stub). Set Remote Base URL to push to server.");
                _isSyncing = false;
                UpdateSyncUi();
                yield break;
            }

            var payload = BuildSyncPayload(selected.id);
            // JsonUtility serializes the payload's public fields, including the nested record
            // lists, into one JSON object.
            var bodyJson = JsonUtility.ToJson(payload);
            // TrimEnd keeps a base URL ending in "/" from producing "//api" in the path.
            var url = remoteBaseUrl.TrimEnd('/') + "/api/clubs/sync";

            using (var request = new UnityWebRequest(url, "POST"))
            {
                var bytes = Encoding.UTF8.GetBytes(bodyJson);
                request.uploadHandler = new UploadHandlerRaw(bytes);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                // x-client-id identifies this install. The same id is compared with the server's
                // ownerClientId on pull to decide ownership.
                request.SetRequestHeader("x-client-id", GetOrCreateLocalClientId());
                ApplyApiKeyHeader(request);
                yield return request.SendWebRequest();

                // Only connection and protocol errors count as failure; every other finished
                // result takes the success branch.
                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    SetStatus(BuildSyncFailureMessage(request));
                }
                else
                {
                    MarkClubSyncedSafe(selected);
                    SetPreferredSelections(selected.id, GetSelectedTeamId(), GetSelectedPlayerId());
                    RefreshAll();
                    SetStatus($"Sync complete for '{selected.name}'.");
                }
            }

            _isSyncing = false;
            UpdateSyncUi();
        }

        /// <summary>
        /// Picks the most specific message: a fixed text for HTTP 403, then the server's JSON
        /// "error" field, then UnityWebRequest's own error text. A 400 reply with body
        /// {"error":"Name required"} gives "Sync failed: Name required".
        /// </summary>
        private string BuildSyncFailureMessage(UnityWebRequest request)
        {
            if (request == null)
            {
                return "Sync failed.";
            }

            if (request.responseCode == 403)
            {
                return "Sync blocked: only the club owner can update this club.";
            }

            var responseText = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
            var remoteError = TryParseRemoteErrorMessage(responseText);

            if (!string.IsNullOrWhiteSpace(remoteError))
            {
                return $"Sync failed: {remoteError}";
            }

            return $"Sync failed: {request.error}";
        }

        /// <summary>
        /// JsonUtility throws on text that is not JSON, such as an HTML error page, so any
        /// exception yields an empty string. A missing error field also yields empty.
        /// </summary>
        private static string TryParseRemoteErrorMessage(string responseText)
        {
            if (string.IsNullOrWhiteSpace(responseText))
            {
                return string.Empty;
            }

            try
            {
                var response = JsonUtility.FromJson<RemoteErrorResponse>(responseText);
                return response != null ? (response.error ?? string.Empty).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// POSTs to the club's transfer-owner endpoint with this client's id in the body and the
        /// ownership key in a header. On success it stores the key on the in-memory record, then
        /// runs a full remote pull inline. The pull is what flips the local ownership flag, from
        /// the server's ownerClientId. If another pull is already running, the inline pull returns
        /// at once.
        /// </summary>
        private IEnumerator ClaimOwnershipRoutine(ClubRecord selected, string ownershipKey)
        {
            if (selected == null)
            {
                yield break;
            }

            _isClaimingOwnership = true;
            UpdateSyncUi();
            SetStatus($"Claiming ownership for '{selected.name}'...");

            // EscapeURL stops ids containing "/" or spaces from changing the request path.
            var url = remoteBaseUrl.TrimEnd('/') + "/api/clubs/" + UnityWebRequest.EscapeURL(selected.id) + "/transfer-owner";
            var payload = JsonUtility.ToJson(new OwnershipTransferPayload
            {
                newOwnerClientId = GetOrCreateLocalClientId()
            });

            using (var request = new UnityWebRequest(url, "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(payload));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.SetRequestHeader("x-client-id", GetOrCreateLocalClientId());
                request.SetRequestHeader("x-club-ownership-key", ownershipKey ?? string.Empty);
                ApplyApiKeyHeader(request);

                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    var remoteError = TryParseRemoteErrorMessage(request.downloadHandler != null ? request.downloadHandler.text : string.Empty);
                    SetStatus(string.IsNullOrWhiteSpace(remoteError)
                        ? $"Ownership claim failed: {request.error}"
                        : $"Ownership claim failed: {remoteError}");
                }
                else
                {
                    // Only the in-memory club object gets the key here; the stored records are
                    // rewritten by the pull that follows.
                    selected.ownershipKey = ownershipKey ?? string.Empty;
                    SetStatus($"Ownership updated for '{selected.name}'. Refreshing remote data...");
                    // Yielding the nested routine waits for the whole pull before the final status
                    // is set.
                    yield return RefreshFromRemoteRoutine(false);
                    SetStatus($"Ownership updated for '{selected.name}'.");
                }
            }

            _isClaimingOwnership = false;
            UpdateSyncUi();
        }

        /// <summary>
        /// Prefers the cached club record and falls back to the repository's active clubs. Teams
        /// are requested with an empty sport argument rather than _currentSportFilter. Players are
        /// gathered team by team, and image uploads are built for their local files.
        /// </summary>
        private ClubSyncPayload BuildSyncPayload(string clubId)
        {
            var club = _clubs.FirstOrDefault(c => string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase))
                ?? ClubTeamRepository.GetActiveClubs().FirstOrDefault(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
            var teams = ClubTeamRepository.GetTeamsForClub(clubId, string.Empty);
            var players = new List<PlayerRecord>();

            foreach (var team in teams)
            {
                players.AddRange(ClubTeamRepository.GetPlayersForTeam(team.id));
            }

            return new ClubSyncPayload
            {
                club = club,
                teams = teams,
                players = players,
                playerImageUploads = BuildPlayerImageUploads(players)
            };
        }

        #endregion Remote Sync

        /// <summary>
        /// Labels and ids are built from the same _clubs order, so label i+1 and id i always
        /// describe the same club.
        /// </summary>
        private void PopulateClubDropdown(string preferredId)
        {
            PopulateDropdown(
                clubDropdown,
                _clubs.Select(GetClubDisplayLabel).ToList(),
                preferredId,
                _clubs.Select(c => c.id).ToList(),
                "Select a Club / Create New");
        }

        /// <summary>
        /// Builds uploads only for players that have an id and whose image field points at an
        /// existing local file. Web URLs travel only as the player's profileImageUrl value. A
        /// failure reading one file is logged and skipped, so the rest of the sync still goes out.
        /// </summary>
        private List<PlayerImageUploadPayload> BuildPlayerImageUploads(IEnumerable<PlayerRecord> players)
        {
            var uploads = new List<PlayerImageUploadPayload>();

            if (players == null)
            {
                return uploads;
            }

            foreach (var player in players)
            {
                if (player == null || string.IsNullOrWhiteSpace(player.id))
                {
                    continue;
                }

                var imagePath = (player.profileImageUrl ?? string.Empty).Trim();
                if (!IsLocalImagePath(imagePath))
                {
                    continue;
                }

                try
                {
                    var upload = BuildPlayerImageUpload(player.id, imagePath);
                    if (upload != null)
                    {
                        uploads.Add(upload);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"ClubTeamManager: failed to read profile image '{imagePath}' for sync. {ex.Message}");
                }
            }

            return uploads;
        }

        /// <summary>
        /// http and https URLs are never local. Anything else counts as local only if File.Exists
        /// finds it, so a relative path resolves against the process working directory.
        /// </summary>
        private static bool IsLocalImagePath(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                return false;
            }

            if (Uri.TryCreate(imagePath, UriKind.Absolute, out var uri) &&
                (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            return File.Exists(imagePath);
        }

        /// <summary>
        /// Maps the lower-cased extension to a MIME type, so "Photo.JPEG" gives image/jpeg. The
        /// octet-stream fallback also serves as the "unsupported" signal in
        /// TryValidatePlayerImagePath.
        /// </summary>
        private static string GetImageContentType(string imagePath)
        {
            var extension = (Path.GetExtension(imagePath) ?? string.Empty).ToLowerInvariant();

            switch (extension)
            {
                case ".jpg":
                case ".jpeg":
                    return "image/jpeg";
                case ".png":
                    return "image/png";
                case ".webp":
                    return "image/webp";
                case ".gif":
                    return "image/gif";
                case ".bmp":
                    return "image/bmp";
                default:
                    return "application/octet-stream";
            }
        }

        /// <summary>
        /// Validates the file, reads it whole, and for PNG or JPEG tries a resized re-encode. Other
        /// supported types, and PNG or JPEG files that fail to re-encode, are sent as their
        /// original bytes. Blank arguments, invalid files and empty reads return null. A 2 MB
        /// "face.png" with no transparent pixel goes out as "face.jpg" with type image/jpeg.
        /// </summary>
        private PlayerImageUploadPayload BuildPlayerImageUpload(string playerId, string imagePath)
        {
            if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            if (!TryValidatePlayerImagePath(imagePath, out var validationMessage))
            {
                Debug.LogWarning($"ClubTeamManager: skipped profile image '{imagePath}' for sync. {validationMessage}");
                return null;
            }

            var bytes = File.ReadAllBytes(imagePath);
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            var contentType = GetImageContentType(imagePath);
            // The re-encode is tried only for the formats that ImageConversion.LoadImage decodes.
            if (IsTextureReencodeSupported(contentType) && TryCreateOptimizedPlayerImageUpload(playerId, imagePath, bytes, contentType, out var optimizedUpload))
            {
                return optimizedUpload;
            }

            return new PlayerImageUploadPayload
            {
                playerId = playerId,
                fileName = Path.GetFileName(imagePath),
                contentType = contentType,
                bytesBase64 = Convert.ToBase64String(bytes)
            };
        }

        /// <summary>
        /// Checks in order: path not blank, file exists, known image extension, size readable, size
        /// not zero, size within MaxPlayerImageFileBytes. The first failing check sets the message.
        /// Used both when a file is picked and when uploads are built for sync.
        /// </summary>
        private bool TryValidatePlayerImagePath(string imagePath, out string message)
        {
            message = string.Empty;

            if (string.IsNullOrWhiteSpace(imagePath))
            {
                message = "No file was selected.";
                return false;
            }

            if (!File.Exists(imagePath))
            {
                message = "The selected file does not exist.";
                return false;
            }

            var contentType = GetImageContentType(imagePath);
            if (string.Equals(contentType, "application/octet-stream", StringComparison.OrdinalIgnoreCase))
            {
                message = "Only PNG, JPG, JPEG, BMP, GIF, and WEBP images are supported.";
                return false;
            }

            long fileLength;
            try
            {
                fileLength = new FileInfo(imagePath).Length;
            }
            catch (Exception ex)
            {
                message = "Could not read file info. " + ex.Message;
                return false;
            }

            if (fileLength <= 0)
            {
                message = "The selected file is empty.";
                return false;
            }

            if (fileLength > MaxPlayerImageFileBytes)
            {
                // FormatBytes(5242880) yields "5 MB", so the message reads "Profile images must be
                // 5 MB or smaller."
                message = $"Profile images must be {FormatBytes(MaxPlayerImageFileBytes)} or smaller.";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Decodes the bytes and scales the longest side down to MaxPlayerImageUploadDimension when
        /// larger. It encodes PNG only for PNG sources with a transparent pixel, JPEG otherwise. If
        /// the result exceeds MaxPlayerImageUploadBytes after a resize, it re-encodes from the
        /// source at 256 pixels: a 2000×1000 photo becomes 512×256, then 256×128. Images already
        /// within 512 pixels are not shrunk further. Every texture created here is destroyed in the
        /// finally blocks.
        /// </summary>
        private bool TryCreateOptimizedPlayerImageUpload(
            string playerId,
            string imagePath,
            byte[] sourceBytes,
            string sourceContentType,
            out PlayerImageUploadPayload upload)
        {
            upload = null;

            // The 2×2 size does not last, because LoadImage resizes the texture to the decoded
            // image.
            Texture2D sourceTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // markNonReadable is false, which keeps the pixel data on the CPU so
                // HasMeaningfulAlpha and the encoders can read it.
                if (!ImageConversion.LoadImage(sourceTexture, sourceBytes, false))
                {
                    return false;
                }

                var workingTexture = sourceTexture;
                Texture2D resizedTexture = null;
                try
                {
                    if (Mathf.Max(sourceTexture.width, sourceTexture.height) > MaxPlayerImageUploadDimension)
                    {
                        resizedTexture = ResizeTexture(sourceTexture, MaxPlayerImageUploadDimension);
                        if (resizedTexture != null)
                        {
                            workingTexture = resizedTexture;
                        }
                    }

                    var preserveTransparency = HasMeaningfulAlpha(workingTexture) &&
                        string.Equals(sourceContentType, "image/png", StringComparison.OrdinalIgnoreCase);

                    var encodedBytes = preserveTransparency
                        ? ImageConversion.EncodeToPNG(workingTexture)
                        : ImageConversion.EncodeToJPG(workingTexture, PlayerImageJpegQuality);

                    if (encodedBytes == null || encodedBytes.Length == 0)
                    {
                        return false;
                    }

                    // workingTexture differs from sourceTexture only after a successful first
                    // resize, so smaller originals never reach the 256 pass.
                    if (encodedBytes.Length > MaxPlayerImageUploadBytes && workingTexture != sourceTexture)
                    {
                        var smallerTexture = ResizeTexture(sourceTexture, 256);
                        if (smallerTexture != null)
                        {
                            if (resizedTexture != null)
                            {
                                // The earlier resize is released before the reference is replaced;
                                // the finally block then frees the smaller one.
                                Destroy(resizedTexture);
                            }

                            resizedTexture = smallerTexture;
                            workingTexture = smallerTexture;
                            encodedBytes = preserveTransparency
                                ? ImageConversion.EncodeToPNG(workingTexture)
                                : ImageConversion.EncodeToJPG(workingTexture, PlayerImageJpegQuality);
                        }
                    }

                    if (encodedBytes == null || encodedBytes.Length == 0)
                    {
                        return false;
                    }

                    upload = new PlayerImageUploadPayload
                    {
                        playerId = playerId,
                        fileName = Path.GetFileNameWithoutExtension(imagePath) + (preserveTransparency ? ".png" : ".jpg"),
                        contentType = preserveTransparency ? "image/png" : "image/jpeg",
                        bytesBase64 = Convert.ToBase64String(encodedBytes)
                    };

                    return true;
                }
                finally
                {
                    if (resizedTexture != null)
                    {
                        Destroy(resizedTexture);
                    }
                }
            }
            finally
            {
                Destroy(sourceTexture);
            }
        }

        /// <summary>
        /// PNG and JPEG are the two formats Unity's ImageConversion decodes, so only these are
        /// re-encoded.
        /// </summary>
        private static bool IsTextureReencodeSupported(string contentType)
        {
            return string.Equals(contentType, "image/png", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scales on the GPU: blits into a temporary RenderTexture of the target size, reads it
        /// back into a new readable RGBA32 texture, and restores the RenderTexture that was active
        /// before. The scale is capped at 1, so nothing is enlarged, and each side is at least 1
        /// pixel. 1200×300 with a maximum of 512 gives 512×128. The caller must destroy the
        /// returned texture.
        /// </summary>
        private static Texture2D ResizeTexture(Texture2D source, int maxDimension)
        {
            if (source == null)
            {
                return null;
            }

            var currentMax = Mathf.Max(source.width, source.height);
            if (currentMax <= 0)
            {
                return null;
            }

            // Float division; integer division would give 0 for any image larger than
            // maxDimension.
            var scale = Mathf.Min(1f, maxDimension / (float)currentMax);
            var targetWidth = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            var targetHeight = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));

            var renderTexture = RenderTexture.GetTemporary(targetWidth, targetHeight, 0, RenderTextureFormat.ARGB32);
            var previousRenderTexture = RenderTexture.active;

            try
            {
                Graphics.Blit(source, renderTexture);
                RenderTexture.active = renderTexture;

                var resized = new Texture2D(targetWidth, targetHeight, TextureFormat.RGBA32, false);
                // ReadPixels copies from RenderTexture.active, which is why it is set just above.
                resized.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
                resized.Apply(false, false);
                return resized;
            }
            finally
            {
                RenderTexture.active = previousRenderTexture;
                RenderTexture.ReleaseTemporary(renderTexture);
            }
        }

        /// <summary>
        /// True as soon as any pixel has alpha below 255, so a fully opaque PNG returns false and
        /// is re-encoded as JPEG. Textures whose pixels cannot be read count as opaque.
        /// </summary>
        private static bool HasMeaningfulAlpha(Texture2D texture)
        {
            if (texture == null)
            {
                return false;
            }

            try
            {
                var pixels = texture.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i].a < 255)
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Binary units with at most one decimal: 358400 gives "350 KB", 1536 gives "1.5 KB", and
        /// 1023 gives "1023 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1048576)
            {
                return string.Format("{0:0.#} MB", bytes / 1048576f);
            }

            if (bytes >= 1024)
            {
                return string.Format("{0:0.#} KB", bytes / 1024f);
            }

            return string.Format("{0} B", bytes);
        }

        /// <summary>
        /// Re-reads the settings each time, so a base URL changed elsewhere is picked up.
        /// StartCoroutine needs an active, enabled component, hence the isActiveAndEnabled check.
        /// </summary>
        private void TryRefreshFromRemote(bool showStatus)
        {
            LoadRemoteSettings();

            if (_isPullingRemote || string.IsNullOrWhiteSpace(remoteBaseUrl) || !isActiveAndEnabled)
            {
                return;
            }

            StartCoroutine(RefreshFromRemoteRoutine(showStatus));
        }

        /// <summary>
        /// Pull status messages appear only when there are no active local clubs, so pulls over
        /// existing data stay quiet.
        /// </summary>
        private bool ShouldShowRemoteRefreshStatus()
        {
            return ClubTeamRepository.GetActiveClubs().Count <= 0;
        }

        /// <summary>
        /// Resolves the base URL from global settings first and apiConfig second. When the global
        /// value is blank and apiConfig has one, the config value is copied into global settings
        /// and saved. A non-blank global value is also pushed back into apiConfig. If neither has a
        /// value, remoteBaseUrl keeps what it already held.
        /// </summary>
        private void LoadRemoteSettings()
        {
            var globalSettings = GlobalSettingsStore.Load();
            var changed = false;
            var globalBaseUrl = globalSettings != null ? (globalSettings.clubTeamApiBaseUrl ?? string.Empty).Trim() : string.Empty;
            var apiConfigBaseUrl = GetApiConfigValue("baseUrl");

            if (string.IsNullOrWhiteSpace(globalBaseUrl) && !string.IsNullOrWhiteSpace(apiConfigBaseUrl))
            {
                globalSettings.clubTeamApiBaseUrl = apiConfigBaseUrl;
                globalBaseUrl = apiConfigBaseUrl;
                changed = true;
            }

            if (changed)
            {
                GlobalSettingsStore.Save(globalSettings);
            }

            if (!string.IsNullOrWhiteSpace(globalBaseUrl))
            {
                remoteBaseUrl = globalBaseUrl;
            }
            else if (!string.IsNullOrWhiteSpace(apiConfigBaseUrl))
            {
                remoteBaseUrl = apiConfigBaseUrl;
            }

            if (!string.IsNullOrWhiteSpace(globalBaseUrl))
            {
                TrySetApiConfigValue("baseUrl", globalBaseUrl);
            }
        }

        /// <summary>
        /// Pulls every club from the server and merges them into the local database. If the active
        /// URL fails or returns no clubs, and apiConfig holds a different URL, that URL is tried;
        /// on success it is adopted and saved to global settings. An error is reported only when no
        /// clubs came back at all. An edit in progress is snapshotted before the merge and restored
        /// afterwards, since RefreshAll reloads the fields from records.
        /// </summary>
        private IEnumerator RefreshFromRemoteRoutine(bool showStatus)
        {
            if (_isPullingRemote || string.IsNullOrWhiteSpace(remoteBaseUrl))
            {
                yield break;
            }

            _isPullingRemote = true;
            // Cleared once per pull; both fetch attempts add to it.
            _unfetchedRemoteClubIds.Clear();

            if (showStatus)
            {
                SetStatus("Refreshing clubs from remote server...");
            }

            // Captured now, so the fallback check compares against the URL this pull started with.
            var activeBaseUrl = remoteBaseUrl;
            var configBaseUrl = GetApiConfigValue("baseUrl");
            List<RemoteClubDetailsResponse> remoteRecords = null;
            string refreshError = null;

            yield return FetchRemoteClubRecordsRoutine(
                activeBaseUrl,
                records => remoteRecords = records,
                error => refreshError = error);

            if ((remoteRecords == null || remoteRecords.Count == 0) &&
                !string.IsNullOrWhiteSpace(configBaseUrl) &&
                !string.Equals(activeBaseUrl ?? string.Empty, configBaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning($"ClubTeamManager: remote refresh via '{activeBaseUrl}' returned no clubs or failed. Retrying with config base URL '{configBaseUrl}'.");

                List<RemoteClubDetailsResponse> fallbackRecords = null;
                string fallbackError = null;
                yield return FetchRemoteClubRecordsRoutine(
                    configBaseUrl,
                    records => fallbackRecords = records,
                    error => fallbackError = error);

                if (fallbackRecords != null && fallbackRecords.Count > 0)
                {
                    remoteBaseUrl = configBaseUrl;
                    var globalSettings = GlobalSettingsStore.Load();
                    if (globalSettings != null)
                    {
                        globalSettings.clubTeamApiBaseUrl = configBaseUrl;
                        GlobalSettingsStore.Save(globalSettings);
                    }
                    remoteRecords = fallbackRecords;
                    refreshError = null;
                }
                else if (!string.IsNullOrWhiteSpace(fallbackError))
                {
                    refreshError = fallbackError;
                }
            }

            // A successful reply with zero clubs still reaches the merge. The merge then removes
            // every local club that is not owned here and not marked unfetched.
            remoteRecords = remoteRecords ?? new List<RemoteClubDetailsResponse>();

            if (!string.IsNullOrWhiteSpace(refreshError) && remoteRecords.Count == 0)
            {
                Debug.LogWarning($"ClubTeamManager: remote refresh failed. {refreshError}");

                if (showStatus)
                {
                    SetStatus($"Remote refresh failed: {refreshError}");
                }

                _isPullingRemote = false;
                yield break;
            }

            // No snapshot is taken while the player image dialog is open, because that flow
            // already holds its own draft.
            var playerImageDraftToRestore = HasActiveEditDraft() && !_isPickingPlayerImage
                ? CapturePlayerImageBrowseDraft()
                : null;

            ApplyRemoteRecords(remoteRecords);
            RefreshAll();

            if (playerImageDraftToRestore != null)
            {
                // ensureVisible is false so a background pull never switches tabs.
                RestorePlayerImageBrowseDraft(playerImageDraftToRestore, null, false);
            }

            if (showStatus)
            {
                SetStatus($"Remote refresh complete. Loaded {remoteRecords.Count} club{Pluralize(remoteRecords.Count)}.");
            }

            _isPullingRemote = false;
        }

        /// <summary>
        /// GETs the club list, then each club's details one request at a time. A failed list
        /// request reports through onError, and onSuccess is never called. A failed detail request
        /// only marks that id as unfetched, and the loop goes on. For five listed ids with one
        /// failed detail call, onSuccess receives four records.
        /// </summary>
        private IEnumerator FetchRemoteClubRecordsRoutine(
            string baseUrl,
            Action<List<RemoteClubDetailsResponse>> onSuccess,
            Action<string> onError)
        {
            var normalizedBaseUrl = !string.IsNullOrWhiteSpace(baseUrl)
                ? baseUrl.Trim().TrimEnd('/')
                : string.Empty;

            if (string.IsNullOrWhiteSpace(normalizedBaseUrl))
            {
                onError?.Invoke("Remote Base URL is empty.");
                yield break;
            }

            var listUrl = normalizedBaseUrl + "/api/clubs";
            RemoteClubListResponse listResponse = null;

            using (var request = UnityWebRequest.Get(listUrl))
            {
                request.downloadHandler = new DownloadHandlerBuffer();
                ApplyApiKeyHeader(request);
                yield return request.SendWebRequest();

                if (request.result == UnityWebRequest.Result.ConnectionError ||
                    request.result == UnityWebRequest.Result.ProtocolError)
                {
                    onError?.Invoke(request.error);
                    yield break;
                }

                try
                {
                    listResponse = JsonUtility.FromJson<RemoteClubListResponse>(
                        request.downloadHandler.text ?? string.Empty);
                }
                catch (Exception ex)
                {
                    onError?.Invoke(ex.Message);
                    yield break;
                }
            }

            // Entries without an id are dropped before any detail request.
            var summaries = listResponse != null && listResponse.clubs != null
                ? listResponse.clubs.Where(c => c != null && !string.IsNullOrWhiteSpace(c.id)).ToList()
                : new List<RemoteClubSummary>();

            var records = new List<RemoteClubDetailsResponse>();
            foreach (var summary in summaries)
            {
                var detailsUrl = normalizedBaseUrl + "/api/clubs/" + UnityWebRequest.EscapeURL(summary.id);

                using (var request = UnityWebRequest.Get(detailsUrl))
                {
                    request.downloadHandler = new DownloadHandlerBuffer();
                    ApplyApiKeyHeader(request);
                    yield return request.SendWebRequest();

                    if (request.result == UnityWebRequest.Result.ConnectionError ||
                        request.result == UnityWebRequest.Result.ProtocolError)
                    {
                        _unfetchedRemoteClubIds.Add(summary.id);
                        Debug.LogWarning($"ClubTeamManager: failed to fetch remote club '{summary.id}' from '{normalizedBaseUrl}'. {request.error}");
                        continue;
                    }

                    try
                    {
                        var details = JsonUtility.FromJson<RemoteClubDetailsResponse>(
                            request.downloadHandler.text ?? string.Empty);

                        if (details != null && details.club != null && !string.IsNullOrWhiteSpace(details.club.id))
                        {
                            records.Add(details);
                        }
                        else
                        {
                            // A reply without a club or club id counts as a failed fetch, so the
                            // local copy survives the merge.
                            _unfetchedRemoteClubIds.Add(summary.id);
                        }
                    }
                    catch (Exception ex)
                    {
                        _unfetchedRemoteClubIds.Add(summary.id);
                        Debug.LogWarning($"ClubTeamManager: failed to parse remote club '{summary.id}' from '{normalizedBaseUrl}'. {ex.Message}");
                    }
                }
            }

            onSuccess?.Invoke(records);
        }

        /// <summary>
        /// Replaces the local copy of every club the server returned, except owned clubs with
        /// unsynced changes, drops non-owned clubs the
        /// server no longer lists, and keeps locally owned clubs that are missing from the
        /// response. The database is saved without raising DatabaseChanged, so the caller must
        /// refresh the view itself.
        /// </summary>
        private void ApplyRemoteRecords(List<RemoteClubDetailsResponse> remoteRecords)
        {
            // Works on the repository's database object directly. Null lists are replaced so the
            // RemoveAll and Add calls below always have lists to work on.
            var db = ClubTeamRepository.LoadDatabase();
            if (db == null)
            {
                return;
            }

            if (db.clubs == null)
            {
                db.clubs = new List<ClubRecord>();
            }

            if (db.teams == null)
            {
                db.teams = new List<TeamRecord>();
            }

            if (db.players == null)
            {
                db.players = new List<PlayerRecord>();
            }

            var localClientId = GetOrCreateLocalClientId();
            // Ids the server returned, matched ignoring case like every other id comparison here.
            var incomingIds = new HashSet<string>(
                (remoteRecords ?? new List<RemoteClubDetailsResponse>())
                    .Where(r => r != null && r.club != null && !string.IsNullOrWhiteSpace(r.club.id))
                    .Select(r => r.club.id),
                StringComparer.OrdinalIgnoreCase);

            // A club is dropped only if it is not owned here, was not in the reply, and was not
            // listed-but-unfetched. Its teams and players are removed with it by clubId.
            var removableRemoteClubIds = db.clubs
                .Where(c => c != null && !IsOwnedByLocalClient(c) && !incomingIds.Contains(c.id ?? string.Empty) &&
                    !_unfetchedRemoteClubIds.Contains(c.id ?? string.Empty))
                .Select(c => c.id)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();

            if (removableRemoteClubIds.Count > 0)
            {
                db.clubs.RemoveAll(c => c != null && removableRemoteClubIds.Contains(c.id));
                db.teams.RemoveAll(t => t != null && removableRemoteClubIds.Contains(t.clubId));
                db.players.RemoveAll(p => p != null && removableRemoteClubIds.Contains(p.clubId));
            }

            foreach (var incoming in remoteRecords ?? new List<RemoteClubDetailsResponse>())
            {
                if (incoming == null || incoming.club == null || string.IsNullOrWhiteSpace(incoming.club.id))
                {
                    continue;
                }

                var clubId = incoming.club.id.Trim();
                var incomingIsOwned = string.Equals(incoming.club.ownerClientId ?? string.Empty, localClientId, StringComparison.OrdinalIgnoreCase);
                var existingClub = db.clubs.FirstOrDefault(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
                // Skipping requires the server copy and the local record to both say owned, and
                // the local record to be dirty, so a pull does not overwrite edits waiting to be
                // pushed.
                if (existingClub != null && incomingIsOwned && IsOwnedByLocalClient(existingClub) && GetBoolField(existingClub, "isDirty", "IsDirty"))
                {
                    continue;
                }

                // Replace rather than merge: the old club, teams and players are removed before
                // the incoming set is added.
                db.clubs.RemoveAll(c => c != null && string.Equals(c.id, clubId, StringComparison.OrdinalIgnoreCase));
                db.teams.RemoveAll(t => t != null && string.Equals(t.clubId, clubId, StringComparison.OrdinalIgnoreCase));
                db.players.RemoveAll(p => p != null && string.Equals(p.clubId, clubId, StringComparison.OrdinalIgnoreCase));

                // Ownership is recomputed from the server's ownerClientId, so a claim or a
                // transfer made on the server shows up here.
                incoming.club.isOwnedByLocalClient = incomingIsOwned;
                // The server's key is used when it sends one; otherwise the key of the stored
                // record being replaced is kept.
                incoming.club.ownershipKey = !string.IsNullOrWhiteSpace(incoming.club.ownershipKey)
                    ? incoming.club.ownershipKey
                    : existingClub != null ? existingClub.ownershipKey : string.Empty;
                incoming.club.isDirty = false;
                incoming.club.isActive = incoming.club.isActive;

                foreach (var team in incoming.teams ?? new List<TeamRecord>())
                {
                    if (team == null)
                    {
                        continue;
                    }

                    // Children are re-pointed at the trimmed club id, so later lookups by clubId
                    // match the stored club.
                    team.clubId = clubId;
                    team.isOwnedByClubOwner = true;
                    team.ownerClubId = clubId;
                    team.isActive = team.isActive;
                }

                foreach (var player in incoming.players ?? new List<PlayerRecord>())
                {
                    if (player == null)
                    {
                        continue;
                    }

                    player.clubId = clubId;
                    player.isOwnedByClubOwner = true;
                    player.ownerClubId = clubId;
                    player.isActive = player.isActive;
                }

                db.clubs.Add(incoming.club);
                db.teams.AddRange((incoming.teams ?? new List<TeamRecord>()).Where(t => t != null));
                db.players.AddRange((incoming.players ?? new List<PlayerRecord>()).Where(p => p != null));
            }

            // One write after all clubs are merged.
            ClubTeamRepository.SaveDatabase(db, notify: false);
        }

        /// <summary>
        /// With no club selected the dropdown holds only "&lt;Select a Club&gt;", so
        /// GetSelectedTeamId returns empty. Otherwise labels read "Name (Sport)", for example
        /// "Under 15 (Cricket)". The player count text is cleared here and filled by
        /// LoadSelectedTeamIntoFields.
        /// </summary>
        private void PopulateTeamDropdown(string preferredId)
        {
            if (teamDropdown == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(GetSelectedClubId()))
            {
                teamDropdown.ClearOptions();
                teamDropdown.AddOptions(new List<TMP_Dropdown.OptionData>
                {
                    new TMP_Dropdown.OptionData("<Select a Club>")
                });
                teamDropdown.SetValueWithoutNotify(0);
                teamDropdown.RefreshShownValue();

                if (teamPlayerCountText != null)
                {
                    teamPlayerCountText.text = string.Empty;
                }

                return;
            }

            var labels = _teams.Select(t => $"{t.name} ({t.sport})").ToList();
            PopulateDropdown(
                teamDropdown,
                labels,
                preferredId,
                _teams.Select(t => t.id).ToList(),
                "Select a Team / Create New");

            if (teamPlayerCountText != null)
            {
                teamPlayerCountText.text = string.Empty;
            }
        }

        /// <summary>
        /// The single-entry "&lt;Select a Club&gt;" and "&lt;No Team Selected&gt;" states leave
        /// value 0, which GetSelectedPlayerId reads as no player.
        /// </summary>
        private void PopulatePlayerDropdown(string preferredId)
        {
            if (playerDropdown == null)
            {
                return;
            }

            var hasClub = !string.IsNullOrWhiteSpace(GetSelectedClubId());
            var hasTeam = !string.IsNullOrWhiteSpace(GetSelectedTeamId());

            if (!hasClub)
            {
                playerDropdown.ClearOptions();
                playerDropdown.AddOptions(new List<TMP_Dropdown.OptionData>
                {
                    new TMP_Dropdown.OptionData("<Select a Club>")
                });
                playerDropdown.SetValueWithoutNotify(0);
                playerDropdown.RefreshShownValue();
                return;
            }

            if (!hasTeam)
            {
                playerDropdown.ClearOptions();
                playerDropdown.AddOptions(new List<TMP_Dropdown.OptionData>
                {
                    new TMP_Dropdown.OptionData("<No Team Selected>")
                });
                playerDropdown.SetValueWithoutNotify(0);
                playerDropdown.RefreshShownValue();
                return;
            }

            PopulateDropdown(
                playerDropdown,
                _players.Select(p => p.GetResolvedDisplayName()).ToList(),
                preferredId,
                _players.Select(p => p.id).ToList(),
                "Create New Player");
        }

        /// <summary>
        /// Puts a fixed first option at index 0, then one entry per label, with blank labels shown
        /// as "Unnamed". It selects preferredId when that id is in ids; labels and ids must be
        /// parallel lists. For ids [a, b, c] and preferredId "B", index 1 matches ignoring case and
        /// the value becomes 2. Changes apply without notification, so selection handlers do not
        /// fire.
        /// </summary>
        private void PopulateDropdown(
            TMP_Dropdown dropdown,
            List<string> labels,
            string preferredId,
            List<string> ids,
            string firstOptionLabel)
        {
            if (dropdown == null)
            {
                return;
            }

            dropdown.ClearOptions();

            var options = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(firstOptionLabel)
            };

            options.AddRange(labels.Select(l => new TMP_Dropdown.OptionData(string.IsNullOrWhiteSpace(l) ? "Unnamed" : l)));
            dropdown.AddOptions(options);

            var selectedIndex = 0;

            if (!string.IsNullOrWhiteSpace(preferredId))
            {
                var preferredIndex = ids.FindIndex(id => string.Equals(id, preferredId, StringComparison.OrdinalIgnoreCase));
                if (preferredIndex >= 0)
                {
                    selectedIndex = preferredIndex + 1;
                }
            }

            // selectedIndex is already at most the label count; the clamp only bounds it to the
            // option range.
            dropdown.SetValueWithoutNotify(Mathf.Clamp(selectedIndex, 0, Mathf.Max(0, options.Count - 1)));
            dropdown.RefreshShownValue();
        }

        #region Selection Helpers

        /// <summary>
        /// Converts the dropdown value back to a list index by subtracting the leading entry. Value
        /// 0 returns empty, and value 3 returns _clubs[2].id. An index past the cached list also
        /// returns empty.
        /// </summary>
        private string GetSelectedClubId()
        {
            if (clubDropdown == null)
            {
                return string.Empty;
            }

            var index = clubDropdown.value - 1;
            if (index < 0 || index >= _clubs.Count)
            {
                return string.Empty;
            }

            return _clubs[index].id;
        }

        /// <summary>
        /// Same mapping as the club version, over _teams.
        /// </summary>
        private string GetSelectedTeamId()
        {
            if (teamDropdown == null)
            {
                return string.Empty;
            }

            var index = teamDropdown.value - 1;
            if (index < 0 || index >= _teams.Count)
            {
                return string.Empty;
            }

            return _teams[index].id;
        }

        /// <summary>
        /// Same mapping as the club version, over _players.
        /// </summary>
        private string GetSelectedPlayerId()
        {
            if (playerDropdown == null)
            {
                return string.Empty;
            }

            var index = playerDropdown.value - 1;
            if (index < 0 || index >= _players.Count)
            {
                return string.Empty;
            }

            return _players[index].id;
        }

        /// <summary>
        /// Falls back to the current filter when the sport dropdown is missing or its value is out
        /// of range.
        /// </summary>
        private string GetSelectedTeamSport()
        {
            if (teamSportDropdown == null || teamSportDropdown.value < 0 || teamSportDropdown.value >= _sports.Count)
            {
                return _currentSportFilter;
            }

            return _sports[teamSportDropdown.value];
        }

        /// <summary>
        /// Looks the record up by the selected id; returns null when nothing is selected.
        /// </summary>
        private ClubRecord GetSelectedClub()
        {
            return _clubs.FirstOrDefault(c => string.Equals(c.id, GetSelectedClubId(), StringComparison.OrdinalIgnoreCase));
        }

        private TeamRecord GetSelectedTeam()
        {
            return _teams.FirstOrDefault(t => string.Equals(t.id, GetSelectedTeamId(), StringComparison.OrdinalIgnoreCase));
        }

        private PlayerRecord GetSelectedPlayer()
        {
            return _players.FirstOrDefault(p => string.Equals(p.id, GetSelectedPlayerId(), StringComparison.OrdinalIgnoreCase));
        }

        #endregion Selection Helpers


        #region Form Load/Clear

        /// <summary>
        /// Copies the selected club into the form, or clears the form when none is selected. The
        /// key field shows the stored key only for clubs owned here and is blank otherwise, ready
        /// for a claim key. The key is always masked again.
        /// </summary>
        private void LoadSelectedClubIntoFields()
        {
            var club = GetSelectedClub();

            if (club == null)
            {
                ClearClubFields();
                return;
            }

            if (clubNameInput != null)
            {
                clubNameInput.text = club.name;
            }

            if (clubCountryInput != null)
            {
                clubCountryInput.text = club.country;
            }

            if (clubRegionInput != null)
            {
                clubRegionInput.text = club.region;
            }

            if (clubOwnershipKeyInput != null)
            {
                clubOwnershipKeyInput.text = IsOwnedByLocalClient(club)
                    ? (club.ownershipKey ?? string.Empty)
                    : string.Empty;
            }

            if (clubActiveToggle != null)
            {
                clubActiveToggle.isOn = club.isActive;
            }

            SetClubOwnershipKeyMasked(true);
        }

        /// <summary>
        /// An unknown sport selects the first sport entry. The player count comes from the
        /// repository's active-player count, not from _players. The import hint changes depending
        /// on whether the team's sport is Cricket.
        /// </summary>
        private void LoadSelectedTeamIntoFields()
        {
            var team = _teams.FirstOrDefault(t => string.Equals(t.id, GetSelectedTeamId(), StringComparison.OrdinalIgnoreCase));

            if (team == null)
            {
                ClearTeamFields();
                return;
            }

            if (teamNameInput != null)
            {
                teamNameInput.text = team.name;
            }

            if (teamShortNameInput != null)
            {
                teamShortNameInput.text = team.shortName;
            }

            if (teamActiveToggle != null)
            {
                teamActiveToggle.isOn = team.isActive;
            }

            if (teamSportDropdown != null)
            {
                var sportIndex = Mathf.Max(0, _sports.IndexOf(team.sport));
                teamSportDropdown.SetValueWithoutNotify(sportIndex);
            }

            if (teamPlayerCountText != null)
            {
                var count = ClubTeamRepository.GetActivePlayerCountForTeam(team.id);
                teamPlayerCountText.text = $"Players: {count}";
            }

            if (importHintText != null)
            {
                importHintText.text = string.Equals(team.sport, "Cricket", StringComparison.OrdinalIgnoreCase)
                    ? "Importing TCS XML will create or update Cricket teams in the selected club and replace imported team rosters."
                    : "TCS XML import is for Cricket teams. Imported teams will still be stored as Cricket under the selected club.";
            }
        }

        /// <summary>
        /// Copies the selected player into the single-player fields, or clears them when no player
        /// is selected.
        /// </summary>
        private void LoadSelectedPlayerIntoFields()
        {
            var player = _players.FirstOrDefault(p => string.Equals(p.id, GetSelectedPlayerId(), StringComparison.OrdinalIgnoreCase));

            if (player == null)
            {
                ClearPlayerFields();
                return;
            }

            if (playerFirstNameInput != null)
            {
                playerFirstNameInput.text = player.firstName;
            }

            if (playerLastNameInput != null)
            {
                playerLastNameInput.text = player.lastName;
            }

            if (playerDisplayNameInput != null)
            {
                playerDisplayNameInput.text = player.displayName;
            }

            if (playerImageInput != null)
            {
                playerImageInput.text = player.profileImageUrl;
            }

            if (playerActiveToggle != null)
            {
                playerActiveToggle.isOn = player.isActive;
            }
        }

        /// <summary>
        /// Resets the club form to new-club values: empty texts, active on, key masked. This also
        /// replaces the random key that Awake writes into a generated key field.
        /// </summary>
        private void ClearClubFields()
        {
            if (clubNameInput != null)
            {
                clubNameInput.text = string.Empty;
            }

            if (clubCountryInput != null)
            {
                clubCountryInput.text = string.Empty;
            }

            if (clubRegionInput != null)
            {
                clubRegionInput.text = string.Empty;
            }

            if (clubOwnershipKeyInput != null)
            {
                clubOwnershipKeyInput.text = string.Empty;
            }

            if (clubActiveToggle != null)
            {
                clubActiveToggle.isOn = true;
            }

            SetClubOwnershipKeyMasked(true);
        }

        /// <summary>
        /// New-team values: active, sport matching the current filter, and "Players: 0".
        /// </summary>
        private void ClearTeamFields()
        {
            if (teamNameInput != null)
            {
                teamNameInput.text = string.Empty;
            }

            if (teamShortNameInput != null)
            {
                teamShortNameInput.text = string.Empty;
            }

            if (teamActiveToggle != null)
            {
                teamActiveToggle.isOn = true;
            }

            if (teamSportDropdown != null)
            {
                teamSportDropdown.SetValueWithoutNotify(Mathf.Max(0, _sports.IndexOf(_currentSportFilter)));
            }

            if (teamPlayerCountText != null)
            {
                teamPlayerCountText.text = "Players: 0";
            }
        }

        /// <summary>
        /// New-player values: empty texts and active on.
        /// </summary>
        private void ClearPlayerFields()
        {
            if (playerFirstNameInput != null)
            {
                playerFirstNameInput.text = string.Empty;
            }

            if (playerLastNameInput != null)
            {
                playerLastNameInput.text = string.Empty;
            }

            if (playerDisplayNameInput != null)
            {
                playerDisplayNameInput.text = string.Empty;
            }

            if (playerImageInput != null)
            {
                playerImageInput.text = string.Empty;
            }

            if (playerActiveToggle != null)
            {
                playerActiveToggle.isOn = true;
            }
        }

        /// <summary>
        /// Turns pasted text into drafts, one per non-blank line, skipping header lines. A line
        /// without separators becomes a display name only. Otherwise the columns are first name,
        /// last name, display name and image path. Drafts whose resolved display name is blank are
        /// dropped. "Sam,Lee,,pic.png" gives first "Sam", last "Lee" and image "pic.png".
        /// </summary>
        private List<PlayerRosterEntryDraft> ParseBulkRosterInput(string raw)
        {
            var drafts = new List<PlayerRosterEntryDraft>();

            if (string.IsNullOrWhiteSpace(raw))
            {
                return drafts;
            }

            // Replacing "\r" with "\n" handles CRLF, CR and LF endings alike; the empty entries a
            // CRLF pair creates are removed by the split option.
            var lines = raw.Replace("\r", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);

            for (var i = 0; i < lines.Length; i++)
            {
                var trimmed = (lines[i] ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    continue;
                }

                var columns = SplitRosterColumns(trimmed);
                if (LooksLikeRosterHeader(columns))
                {
                    continue;
                }

                var draft = new PlayerRosterEntryDraft();
                draft.draftId = Guid.NewGuid().ToString("N");

                // One column means no separator was found, so the whole trimmed line becomes the
                // display name.
                if (columns.Count <= 1)
                {
                    draft.displayName = trimmed;
                }
                else
                {
                    draft.firstName = columns.Count > 0 ? columns[0] : string.Empty;
                    draft.lastName = columns.Count > 1 ? columns[1] : string.Empty;
                    draft.displayName = columns.Count > 2 ? columns[2] : string.Empty;
                    draft.profileImageUrl = columns.Count > 3 ? columns[3] : string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(draft.GetResolvedDisplayName()))
                {
                    drafts.Add(draft);
                }
            }

            return drafts;
        }

        /// <summary>
        /// A tab anywhere in the line makes the whole line tab-separated; otherwise commas split
        /// it. Each cell is trimmed, then its surrounding quotes are removed. Quotes do not keep a
        /// separator inside a cell.
        /// </summary>
        private static List<string> SplitRosterColumns(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return new List<string>();
            }

            var separator = line.Contains("\t") ? '\t' : ',';
            return line.Split(new[] { separator }, StringSplitOptions.None)
                .Select(part => (part ?? string.Empty).Trim().Trim('"'))
                .ToList();
        }

        /// <summary>
        /// Treats a line as a header when the first cell is "name" or "display name", or the first
        /// two cells are "first name" and "last name", ignoring case. A single-column line reading
        /// "Name" is therefore skipped.
        /// </summary>
        private static bool LooksLikeRosterHeader(IReadOnlyList<string> columns)
        {
            if (columns == null || columns.Count <= 0)
            {
                return false;
            }

            var first = (columns[0] ?? string.Empty).Trim();
            var second = columns.Count > 1 ? (columns[1] ?? string.Empty).Trim() : string.Empty;

            return string.Equals(first, "name", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(first, "display name", StringComparison.OrdinalIgnoreCase) ||
                   (string.Equals(first, "first name", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(second, "last name", StringComparison.OrdinalIgnoreCase));
        }

        #endregion Form Load/Clear


        #region Visibility / Interactability
        /// <summary>
        /// Sets interactable state for every control from the selection, ownership and edit flags.
        /// It overlaps with UpdateVisibility. Callers run UpdateVisibility first and this second,
        /// so the values set here are the ones left on screen. Editing controls require a club
        /// owned here, and Save Roster is held while a roster image dialog is open.
        /// </summary>
        private void UpdateInteractableState()
        {
            var hasClub = !string.IsNullOrWhiteSpace(GetSelectedClubId());
            var hasTeam = !string.IsNullOrWhiteSpace(GetSelectedTeamId());
            var isOwned = IsSelectedClubOwnedByLocalClient();
            // A claim is possible only for a selected club not owned here, with no sync or claim
            // running. In that case the key field is editable so a claim key can be typed.
            var canClaimSelected = hasClub && !isOwned && !_isSyncing && !_isClaimingOwnership;

            SetInteractable(teamDropdown, hasClub);
            SetInteractable(playerDropdown, hasTeam);

            SetInteractable(clubNameInput, _isEditingClub);
            SetInteractable(clubCountryInput, _isEditingClub);
            SetInteractable(clubRegionInput, _isEditingClub);
            SetInteractable(clubOwnershipKeyInput, _isEditingClub || canClaimSelected);
            SetInteractable(clubOwnershipKeyShowButton, hasClub && isOwned);
            SetInteractable(clubOwnershipKeyCopyButton, hasClub && isOwned &&
                clubOwnershipKeyInput != null && !string.IsNullOrWhiteSpace(clubOwnershipKeyInput.text));
            SetInteractable(clubActiveToggle, _isEditingClub);

            SetInteractable(newClubButton, true);
            SetInteractable(editClubButton, hasClub && isOwned);
            SetInteractable(saveClubButton, true);
            SetInteractable(deleteClubButton, hasClub && isOwned);

            SetInteractable(teamNameInput, hasClub && isOwned && _isEditingTeam);
            SetInteractable(teamShortNameInput, hasClub && isOwned && _isEditingTeam);
            SetInteractable(teamSportDropdown, hasClub && isOwned && _isEditingTeam);
            SetInteractable(teamActiveToggle, hasClub && isOwned && _isEditingTeam);

            SetInteractable(newTeamButton, hasClub && isOwned);
            SetInteractable(editTeamButton, hasClub && hasTeam && isOwned);
            SetInteractable(saveTeamButton, hasClub && isOwned);
            SetInteractable(deleteTeamButton, hasClub && hasTeam && isOwned);

            SetInteractable(playerFirstNameInput, hasTeam && isOwned && _isEditingPlayer);
            SetInteractable(playerLastNameInput, hasTeam && isOwned && _isEditingPlayer);
            SetInteractable(playerDisplayNameInput, hasTeam && isOwned && _isEditingPlayer);
            SetInteractable(playerImageInput, hasTeam && isOwned && _isEditingPlayer);
            SetInteractable(playerImageBrowseButton, hasTeam && isOwned && _isEditingPlayer && !_isPickingPlayerImage);
            SetInteractable(playerActiveToggle, hasTeam && isOwned && _isEditingPlayer);

            SetInteractable(addRosterPlayerButton, hasTeam && isOwned);
            SetInteractable(saveRosterButton, hasTeam && isOwned && !_isPickingRosterPlayerImage);

            // Roster workflow uses row-level actions (+ / delete), so keep legacy single-player action buttons disabled unless they stand in for the roster buttons.
            SetInteractable(newPlayerButton, newPlayerButton == addRosterPlayerButton && hasTeam && isOwned);
            SetInteractable(editPlayerButton, false);
            SetInteractable(savePlayerButton, savePlayerButton == saveRosterButton && hasTeam && isOwned && !_isPickingRosterPlayerImage);
            SetInteractable(deletePlayerButton, false);

            SetInteractable(bulkRosterInput, hasClub && isOwned);
            SetInteractable(importRosterButton, hasClub && isOwned);
            SetInteractable(bulkRosterDeactivateMissingToggle, hasClub && isOwned);
        }

        private static void SetInteractable(Selectable selectable, bool interactable)
        {
            if (selectable != null)
            {
                selectable.interactable = interactable;
            }
        }

        /// <summary>
        /// False when nothing is selected. Ownership is read by reflection, so a record type
        /// without the flag reads as not owned.
        /// </summary>
        private bool IsSelectedClubOwnedByLocalClient()
        {
            var selected = _clubs.FirstOrDefault(c => string.Equals(c.id, GetSelectedClubId(), StringComparison.OrdinalIgnoreCase));
            if (selected == null)
            {
                return false;
            }

            return GetBoolField(selected, "isOwnedByLocalClient", "IsOwnedByLocalClient");
        }

        /// <summary>
        /// Starts from a baseline where every action button and form field is hidden and locked,
        /// then shows what the selection allows. New and Save Club always appear. Edit and delete
        /// appear only for owned clubs, and Claim for other clubs. Team actions appear once a club
        /// is selected, and roster actions once a team is selected. The player dropdown and
        /// single-player fields stay hidden in every branch.
        /// </summary>
        private void UpdateVisibility()
        {
            EnsureTeamPanelRoot();

            SetActiveSafe(newClubButton, false);
            SetActiveSafe(editClubButton, false);
            SetActiveSafe(saveClubButton, false);
            SetActiveSafe(deleteClubButton, false);
            SetActiveSafe(claimOwnershipButton, false);
            SetActiveSafe(newTeamButton, false);
            SetActiveSafe(editTeamButton, false);
            SetActiveSafe(saveTeamButton, false);
            SetActiveSafe(deleteTeamButton, false);
            SetActiveSafe(newPlayerButton, false);
            SetActiveSafe(editPlayerButton, false);
            SetActiveSafe(savePlayerButton, false);
            SetActiveSafe(deletePlayerButton, false);
            SetActiveSafe(addRosterPlayerButton, false);
            SetActiveSafe(saveRosterButton, false);

            var hasClub = !string.IsNullOrWhiteSpace(GetSelectedClubId());
            var hasTeam = !string.IsNullOrWhiteSpace(GetSelectedTeamId());
            var isOwned = IsSelectedClubOwnedByLocalClient();
            var canClaimSelected = hasClub && !isOwned && !_isSyncing && !_isClaimingOwnership;

            // When no team panel root exists, the team controls are toggled one by one instead.
            SetActiveSafe(teamPanelRoot, hasClub);

            if (teamPanelRoot == null)
            {
                SetTeamControlsVisible(hasClub);
            }

            // The key field is shown when a club is selected or a new one is being entered.
            SetActiveSafe(clubOwnershipKeyInput, hasClub || _isEditingClub);
            SetInteractableSafe(clubNameInput, false);
            SetInteractableSafe(clubCountryInput, false);
            SetInteractableSafe(clubRegionInput, false);
            SetInteractableSafe(clubOwnershipKeyInput, false);
            SetInteractableSafe(clubOwnershipKeyShowButton, false);
            SetInteractableSafe(clubOwnershipKeyCopyButton, false);
            SetInteractableSafe(clubActiveToggle, false);

            SetInteractableSafe(teamNameInput, false);
            SetInteractableSafe(teamShortNameInput, false);
            SetInteractableSafe(teamSportDropdown, false);
            SetInteractableSafe(teamActiveToggle, false);

            SetInteractableSafe(playerFirstNameInput, false);
            SetInteractableSafe(playerLastNameInput, false);
            SetInteractableSafe(playerDisplayNameInput, false);
            SetInteractableSafe(playerImageInput, false);
            SetInteractableSafe(playerImageBrowseButton, false);
            SetInteractableSafe(playerActiveToggle, false);

            SetActiveSafe(playerDropdown, false);
            SetActiveSafe(playerFirstNameInput, false);
            SetActiveSafe(playerLastNameInput, false);
            SetActiveSafe(playerDisplayNameInput, false);
            SetActiveSafe(playerImageInput, false);
            SetActiveSafe(playerImageBrowseButton, false);
            SetActiveSafe(playerActiveToggle, false);

            SetInteractableSafe(bulkRosterInput, false);
            SetInteractableSafe(importRosterButton, false);
            SetInteractableSafe(bulkRosterDeactivateMissingToggle, false);

            SetInteractableSafe(teamDropdown, hasClub);
            SetInteractableSafe(playerDropdown, hasTeam);

            // New Club and Save Club are always visible.
            SetActiveSafe(newClubButton, true);
            SetActiveSafe(saveClubButton, true);

            if (hasClub)
            {
                if (isOwned)
                {
                    SetActiveSafe(editClubButton, true);
                    SetActiveSafe(deleteClubButton, true);
                }
                else
                {
                    SetActiveSafe(claimOwnershipButton, true);
                    SetInteractableSafe(clubOwnershipKeyInput, canClaimSelected);
                }

                if (_isEditingClub)
                {
                    SetInteractableSafe(clubNameInput, true);
                    SetInteractableSafe(clubCountryInput, true);
                    SetInteractableSafe(clubRegionInput, true);
                    SetInteractableSafe(clubOwnershipKeyInput, true);
                    SetInteractableSafe(clubActiveToggle, true);
                }
            }
            else if (_isEditingClub)
            {
                SetInteractableSafe(clubNameInput, true);
                SetInteractableSafe(clubCountryInput, true);
                SetInteractableSafe(clubRegionInput, true);
                SetInteractableSafe(clubOwnershipKeyInput, true);
                SetInteractableSafe(clubActiveToggle, true);
            }

            var showClubOwnershipKeyButtons = hasClub && isOwned;
            SetActiveSafe(clubOwnershipKeyShowButton, showClubOwnershipKeyButtons);
            SetActiveSafe(clubOwnershipKeyCopyButton, showClubOwnershipKeyButtons);
            SetInteractableSafe(clubOwnershipKeyShowButton, showClubOwnershipKeyButtons);
            SetInteractableSafe(clubOwnershipKeyCopyButton, showClubOwnershipKeyButtons &&
                clubOwnershipKeyInput != null && !string.IsNullOrWhiteSpace(clubOwnershipKeyInput.text));

            if (hasClub)
            {
                // New Team and Save Team are always visible when a club is selected.
                SetActiveSafe(newTeamButton, true);
                SetActiveSafe(saveTeamButton, true);

                if (hasTeam && isOwned)
                {
                    SetActiveSafe(editTeamButton, true);
                    SetActiveSafe(deleteTeamButton, true);
                }

                if (_isEditingTeam && isOwned)
                {
                    SetInteractableSafe(teamNameInput, true);
                    SetInteractableSafe(teamShortNameInput, true);
                    SetInteractableSafe(teamSportDropdown, true);
                    SetInteractableSafe(teamActiveToggle, true);
                }
            }

            if (hasTeam)
            {
                SetActiveSafe(addRosterPlayerButton, true);
                SetActiveSafe(saveRosterButton, true);
            }

            if (hasClub && isOwned)
            {
                SetInteractableSafe(bulkRosterInput, true);
                SetInteractableSafe(importRosterButton, true);
                SetInteractableSafe(bulkRosterDeactivateMissingToggle, true);
            }
        }

        /// <summary>
        /// Builds the claim button, when not assigned, by cloning the sync button into the same
        /// parent right after it and relabelling its text. Without a HorizontalLayoutGroup on the
        /// parent, the clone is moved right by the sync button's width plus 12 units so the two do
        /// not overlap.
        /// </summary>
        private void EnsureClaimOwnershipButton()
        {
            if (claimOwnershipButton != null || syncClubButton == null)
            {
                return;
            }

            var syncObject = syncClubButton.gameObject;
            if (syncObject == null || syncObject.transform.parent == null)
            {
                return;
            }

            var cloneObject = Instantiate(syncObject, syncObject.transform.parent);
            cloneObject.name = "ClaimOwnershipButton";
            cloneObject.transform.SetSiblingIndex(syncObject.transform.GetSiblingIndex() + 1);

            if (!(cloneObject.transform.parent is RectTransform parentRect) ||
                parentRect.GetComponent<HorizontalLayoutGroup>() == null)
            {
                var cloneRect = cloneObject.transform as RectTransform;
                if (cloneRect != null)
                {
                    var syncRect = syncObject.transform as RectTransform;
                    if (syncRect != null)
                    {
                        cloneRect.anchoredPosition = syncRect.anchoredPosition + new Vector2(syncRect.rect.width + 12f, 0f);
                    }
                }
            }

            claimOwnershipButton = cloneObject.GetComponent<Button>();
            var text = cloneObject.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                text.text = "Claim Ownership";
            }
        }

        /// <summary>
        /// Clones the region input to make the key field when none is assigned. When no layout
        /// group places it, it moves below the region field by that field's height plus 10 units.
        /// The field is single-line, masked as a password, and seeded with the first 12 hex digits
        /// of a new Guid; selecting or clearing a club overwrites that text.
        /// </summary>
        private void EnsureClubOwnershipKeyInput()
        {
            if (clubOwnershipKeyInput != null || clubRegionInput == null)
            {
                return;
            }

            var regionObject = clubRegionInput.gameObject;
            if (regionObject == null || regionObject.transform.parent == null)
            {
                return;
            }

            var cloneObject = Instantiate(regionObject, regionObject.transform.parent);
            cloneObject.name = "ClubOwnershipKeyInput";
            cloneObject.transform.SetSiblingIndex(regionObject.transform.GetSiblingIndex() + 1);

            if (!(cloneObject.transform.parent is RectTransform parentRect) ||
                parentRect.GetComponent<HorizontalLayoutGroup>() == null)
            {
                var cloneRect = cloneObject.transform as RectTransform;
                if (cloneRect != null)
                {
                    var regionRect = regionObject.transform as RectTransform;
                    if (regionRect != null)
                    {
                        cloneRect.anchoredPosition = regionRect.anchoredPosition + new Vector2(0f, -(regionRect.rect.height + 10f));
                    }
                }
            }

            clubOwnershipKeyInput = cloneObject.GetComponent<TMP_InputField>();
            if (clubOwnershipKeyInput == null)
            {
                return;
            }

            clubOwnershipKeyInput.contentType = TMP_InputField.ContentType.Password;
            clubOwnershipKeyInput.lineType = TMP_InputField.LineType.SingleLine;
            clubOwnershipKeyInput.text = Guid.NewGuid().ToString("N").Substring(0, 12);

            if (clubOwnershipKeyInput.placeholder is TMP_Text placeholderText)
            {
                placeholderText.text = "Club Ownership Key";
            }

        }

        /// <summary>
        /// Adds Show and Copy buttons inside the key field when missing. It narrows the text
        /// viewport and placeholder object by 118 units on the right: the buttons are 54 wide at
        /// offsets 0 and 58, so they cover 112 units and leave 6 clear.
        /// </summary>
        private void EnsureClubOwnershipKeyButtons()
        {
            if (clubOwnershipKeyInput == null)
            {
                return;
            }

            if (clubOwnershipKeyShowButton == null)
            {
                clubOwnershipKeyShowButton = CreateInlineInputButton(clubOwnershipKeyInput, "ClubOwnershipKeyShowButton", "Show", 0);
            }

            if (clubOwnershipKeyCopyButton == null)
            {
                clubOwnershipKeyCopyButton = CreateInlineInputButton(clubOwnershipKeyInput, "ClubOwnershipKeyCopyButton", "Copy", 1);
            }

            if (clubOwnershipKeyInput.textViewport != null)
            {
                clubOwnershipKeyInput.textViewport.offsetMax = new Vector2(-118f, clubOwnershipKeyInput.textViewport.offsetMax.y);
            }

            if (clubOwnershipKeyInput.placeholder != null)
            {
                var placeholderRect = clubOwnershipKeyInput.placeholder.transform as RectTransform;
                if (placeholderRect != null)
                {
                    placeholderRect.offsetMax = new Vector2(-118f, placeholderRect.offsetMax.y);
                }
            }

            UpdateClubOwnershipKeyButtonLabels();
        }

        /// <summary>
        /// Builds a UGUI button as a child of the input, anchored to its right edge and spanning
        /// its height minus 3 units at top and bottom. slotIndex shifts it left by 58 units per
        /// slot. The label reuses the input text's material and ignores raycasts, so clicks reach
        /// the button image.
        /// </summary>
        private Button CreateInlineInputButton(TMP_InputField inputField, string objectName, string labelText, int slotIndex)
        {
            if (inputField == null)
            {
                return null;
            }

            var buttonObject = new GameObject(objectName, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            buttonObject.layer = inputField.gameObject.layer;
            buttonObject.transform.SetParent(inputField.transform, false);
            buttonObject.transform.SetAsLastSibling();

            var buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(1f, 0f);
            buttonRect.anchorMax = new Vector2(1f, 1f);
            buttonRect.pivot = new Vector2(1f, 0.5f);
            buttonRect.sizeDelta = new Vector2(54f, -6f);
            buttonRect.anchoredPosition = new Vector2(-(slotIndex * 58f), 0f);

            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(0.18f, 0.24f, 0.32f, 0.95f);
            image.raycastTarget = true;

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            labelObject.layer = buttonObject.layer;
            labelObject.transform.SetParent(buttonObject.transform, false);

            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(4f, 2f);
            labelRect.offsetMax = new Vector2(-4f, -2f);

            var label = labelObject.GetComponent<TextMeshProUGUI>();
            label.text = labelText;
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = 16f;
            label.color = Color.white;
            label.raycastTarget = false;
            if (inputField.textComponent != null)
            {
                label.fontSharedMaterial = inputField.textComponent.fontSharedMaterial;
            }

            var button = buttonObject.GetComponent<Button>();
            var colors = button.colors;
            colors.normalColor = image.color;
            colors.highlightedColor = new Color(0.24f, 0.32f, 0.42f, 0.98f);
            colors.pressedColor = new Color(0.12f, 0.18f, 0.26f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.16f, 0.16f, 0.16f, 0.45f);
            button.colors = colors;

            return button;
        }

        /// <summary>
        /// Passes the current "showing" flag as the new "masked" value, which flips the state: a
        /// shown key gets masked and a masked key gets shown. Works only for owned clubs.
        /// </summary>
        private void ToggleClubOwnershipKeyVisibility()
        {
            if (!IsSelectedClubOwnedByLocalClient())
            {
                return;
            }

            if (clubOwnershipKeyInput == null)
            {
                return;
            }

            SetClubOwnershipKeyMasked(_isShowingClubOwnershipKey);
        }

        /// <summary>
        /// Writes the trimmed key to the system clipboard through GUIUtility.systemCopyBuffer.
        /// Works only for owned clubs.
        /// </summary>
        private void CopyClubOwnershipKey()
        {
            if (!IsSelectedClubOwnedByLocalClient())
            {
                return;
            }

            if (clubOwnershipKeyInput == null)
            {
                return;
            }

            var value = (clubOwnershipKeyInput.text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                SetStatus("No ownership key is set for this club.");
                return;
            }

            GUIUtility.systemCopyBuffer = value;
            SetStatus("Ownership key copied.");
        }

        /// <summary>
        /// Switches the content type between Password and Standard, and ForceLabelUpdate redraws
        /// the existing text under the new type. The Show/Hide label is updated to match.
        /// </summary>
        private void SetClubOwnershipKeyMasked(bool masked)
        {
            _isShowingClubOwnershipKey = !masked;

            if (clubOwnershipKeyInput != null)
            {
                clubOwnershipKeyInput.contentType = masked
                    ? TMP_InputField.ContentType.Password
                    : TMP_InputField.ContentType.Standard;
                clubOwnershipKeyInput.ForceLabelUpdate();
            }

            UpdateClubOwnershipKeyButtonLabels();
        }

        private void UpdateClubOwnershipKeyButtonLabels()
        {
            SetButtonLabel(clubOwnershipKeyShowButton, _isShowingClubOwnershipKey ? "Hide" : "Show");
            SetButtonLabel(clubOwnershipKeyCopyButton, "Copy");
        }

        /// <summary>
        /// Sets the first TMP_Text found under the button, inactive children included.
        /// </summary>
        private static void SetButtonLabel(Button button, string text)
        {
            if (button == null)
            {
                return;
            }

            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
            }
        }

        /// <summary>
        /// Builds a 70-unit "Browse" button on the right edge of the image path input when none is
        /// assigned. Unlike the key buttons, the text viewport is not narrowed.
        /// </summary>
        private void EnsurePlayerImageBrowseButton()
        {
            if (playerImageBrowseButton != null || playerImageInput == null)
            {
                return;
            }

            var buttonObject = new GameObject("PlayerImageBrowseButton", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            buttonObject.layer = playerImageInput.gameObject.layer;
            buttonObject.transform.SetParent(playerImageInput.transform, false);
            buttonObject.transform.SetAsLastSibling();

            var buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(1f, 0f);
            buttonRect.anchorMax = new Vector2(1f, 1f);
            buttonRect.pivot = new Vector2(1f, 0.5f);
            buttonRect.sizeDelta = new Vector2(70f, 0f);
            buttonRect.anchoredPosition = Vector2.zero;

            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(0.18f, 0.24f, 0.32f, 0.95f);
            image.raycastTarget = true;

            var labelObject = new GameObject("Label", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            labelObject.layer = buttonObject.layer;
            labelObject.transform.SetParent(buttonObject.transform, false);

            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = new Vector2(4f, 2f);
            labelRect.offsetMax = new Vector2(-4f, -2f);

            var label = labelObject.GetComponent<TextMeshProUGUI>();
            label.text = "Browse";
            label.alignment = TextAlignmentOptions.Center;
            label.fontSize = 18f;
            label.color = Color.white;
            label.raycastTarget = false;
            if (playerImageInput.textComponent != null)
            {
                label.fontSharedMaterial = playerImageInput.textComponent.fontSharedMaterial;
            }

            playerImageBrowseButton = buttonObject.GetComponent<Button>();

            var colors = playerImageBrowseButton.colors;
            colors.normalColor = image.color;
            colors.highlightedColor = new Color(0.24f, 0.32f, 0.42f, 0.98f);
            colors.pressedColor = new Color(0.12f, 0.18f, 0.26f, 1f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(0.16f, 0.16f, 0.16f, 0.45f);
            playerImageBrowseButton.colors = colors;
        }

        /// <summary>
        /// Looks for a container to hide when no club is selected. It first walks up from each team
        /// control for a known section name. Failing that, it tries the closest common ancestor,
        /// accepted only if its name also matches. This component's own transform is never chosen,
        /// so hiding the team panel cannot hide the whole manager. Runs in Awake and at the start
        /// of every UpdateVisibility.
        /// </summary>
        private void EnsureTeamPanelRoot()
        {
            if (teamPanelRoot != null)
            {
                return;
            }

            var namedAncestor = FindTeamSectionAncestor(
                teamDropdown != null ? teamDropdown.transform : null,
                teamNameInput != null ? teamNameInput.transform : null,
                teamShortNameInput != null ? teamShortNameInput.transform : null,
                teamSportDropdown != null ? teamSportDropdown.transform : null,
                newTeamButton != null ? newTeamButton.transform : null,
                saveTeamButton != null ? saveTeamButton.transform : null);

            if (namedAncestor != null && namedAncestor != transform)
            {
                teamPanelRoot = namedAncestor.gameObject;
                return;
            }

            var commonParent = GetCommonParent(
                teamDropdown != null ? teamDropdown.transform : null,
                teamNameInput != null ? teamNameInput.transform : null,
                teamShortNameInput != null ? teamShortNameInput.transform : null,
                teamSportDropdown != null ? teamSportDropdown.transform : null,
                newTeamButton != null ? newTeamButton.transform : null,
                saveTeamButton != null ? saveTeamButton.transform : null);

            if (commonParent != null && commonParent != transform && IsTeamSectionName(commonParent.name))
            {
                teamPanelRoot = commonParent.gameObject;
            }
        }

        /// <summary>
        /// Controls are checked in argument order and each walk starts at the control itself, so
        /// the first match found wins.
        /// </summary>
        private static Transform FindTeamSectionAncestor(params Transform[] transforms)
        {
            var sourceTransforms = transforms ?? Array.Empty<Transform>();
            foreach (var transform in sourceTransforms)
            {
                for (var candidate = transform; candidate != null; candidate = candidate.parent)
                {
                    if (IsTeamSectionName(candidate.name))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches exact names after trimming and lower-casing, or any name containing "team
        /// section" or "teams section". "Mid-Teams" matches; "TeamsList" does not.
        /// </summary>
        private static bool IsTeamSectionName(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
            return normalized == "teams" ||
                   normalized == "mid-teams" ||
                   normalized == "team-panel" ||
                   normalized == "teams-panel" ||
                   normalized.Contains("team section") ||
                   normalized.Contains("teams section");
        }

        /// <summary>
        /// Walks up from the first transform's parent and returns the lowest ancestor that contains
        /// every non-null transform, or null when there is none.
        /// </summary>
        private static Transform GetCommonParent(params Transform[] transforms)
        {
            var validTransforms = (transforms ?? Array.Empty<Transform>()).Where(t => t != null).ToList();
            if (validTransforms.Count == 0)
            {
                return null;
            }

            for (var candidate = validTransforms[0].parent; candidate != null; candidate = candidate.parent)
            {
                if (validTransforms.All(t => IsSelfOrDescendantOf(t, candidate)))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Checks whether child is ancestor itself or lies anywhere below it.
        /// </summary>
        private static bool IsSelfOrDescendantOf(Transform child, Transform ancestor)
        {
            for (var candidate = child; candidate != null; candidate = candidate.parent)
            {
                if (candidate == ancestor)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Opens the file dialog for the single-player image field. The whole form is snapshotted
        /// first, because the selection callbacks restore it. The opener coroutine runs on the
        /// global settings controller when one exists, otherwise on this component.
        /// </summary>
        private void BrowsePlayerImage()
        {
            if (_isPickingPlayerImage)
            {
                return;
            }

            if (!_isEditingPlayer || !IsSelectedClubOwnedByLocalClient() || string.IsNullOrWhiteSpace(GetSelectedTeamId()))
            {
                SetStatus("Select a team, then edit or create a player before choosing an image.");
                return;
            }

            _isPickingPlayerImage = true;
            _playerImageBrowseDraft = CapturePlayerImageBrowseDraft();
            UpdateInteractableState();

            var settingsController = GlobalSettingsCanvasController.Current;
            if (settingsController != null)
            {
                settingsController.StartCoroutine(OpenPlayerImageBrowserNextFrame(settingsController));
            }
            else
            {
                StartCoroutine(OpenPlayerImageBrowserNextFrame(null));
            }
        }

        /// <summary>
        /// Waits one frame and clears the EventSystem selection before showing the dialog, so the
        /// opening click has finished and no input keeps focus. The dialog is filtered to the six
        /// supported image extensions and starts in a folder derived from the current path. If
        /// ShowLoadDialog returns false, the picking flag is reset here, because neither callback
        /// will run.
        /// </summary>
        private IEnumerator OpenPlayerImageBrowserNextFrame(GlobalSettingsCanvasController settingsController)
        {
            yield return null;

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            SimpleFileBrowser.FileBrowser.SetFilters(false, new SimpleFileBrowser.FileBrowser.Filter("Image Files", new[]
            {
                ".png",
                ".jpg",
                ".jpeg",
                ".bmp",
                ".gif",
                ".webp"
            }));
            SimpleFileBrowser.FileBrowser.SetDefaultFilter(".png");

            var initialFolder = GetInitialPlayerImageDirectory();
            var initialFileName = playerImageInput != null
                ? Path.GetFileName(playerImageInput.text ?? string.Empty)
                : null;

            var opened = SimpleFileBrowser.FileBrowser.ShowLoadDialog(
                OnPlayerImageSelected,
                OnPlayerImageSelectionCancelled,
                SimpleFileBrowser.FileBrowser.PickMode.Files,
                false,
                initialFolder,
                initialFileName,
                "Select Player Profile Image",
                "Use Image");

            if (!opened)
            {
                _isPickingPlayerImage = false;
                UpdateInteractableState();
                SetStatus("Could not open the image browser.");
            }
        }

        /// <summary>
        /// Only the first chosen path is used. A valid file goes into the restored form. An invalid
        /// or blank choice restores the form with its earlier path and shows the validation message
        /// when there is one.
        /// </summary>
        private void OnPlayerImageSelected(string[] paths)
        {
            _isPickingPlayerImage = false;

            var selectedPath = paths != null && paths.Length > 0
                ? (paths[0] ?? string.Empty).Trim()
                : string.Empty;
            var statusMessage = string.Empty;

            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                if (TryValidatePlayerImagePath(selectedPath, out var message))
                {
                    ApplyPlayerImageBrowseDraft(selectedPath);
                    statusMessage = $"Selected profile image: {Path.GetFileName(selectedPath)}";
                }
                else
                {
                    ApplyPlayerImageBrowseDraft(null);
                    statusMessage = message;
                }
            }
            else
            {
                ApplyPlayerImageBrowseDraft(null);
            }

            UpdateInteractableState();

            if (!string.IsNullOrWhiteSpace(statusMessage))
            {
                SetStatus(statusMessage);
            }
        }

        /// <summary>
        /// Cancelling still restores the snapshot, so edits made before the dialog opened survive.
        /// </summary>
        private void OnPlayerImageSelectionCancelled()
        {
            _isPickingPlayerImage = false;
            ApplyPlayerImageBrowseDraft(null);
            UpdateInteractableState();
            SetStatus("Profile image selection cancelled.");
        }

        /// <summary>
        /// Records edit flags, selected ids and every form value. Missing toggles are stored as
        /// off, and a missing sport dropdown as index 0.
        /// </summary>
        private PlayerImageBrowseDraft CapturePlayerImageBrowseDraft()
        {
            return new PlayerImageBrowseDraft
            {
                isEditingClub = _isEditingClub,
                isEditingTeam = _isEditingTeam,
                isEditingPlayer = _isEditingPlayer,
                selectedClubId = GetSelectedClubId(),
                selectedTeamId = GetSelectedTeamId(),
                selectedPlayerId = GetSelectedPlayerId(),
                clubName = clubNameInput != null ? clubNameInput.text : string.Empty,
                clubCountry = clubCountryInput != null ? clubCountryInput.text : string.Empty,
                clubRegion = clubRegionInput != null ? clubRegionInput.text : string.Empty,
                clubOwnershipKey = clubOwnershipKeyInput != null ? clubOwnershipKeyInput.text : string.Empty,
                clubActive = clubActiveToggle != null && clubActiveToggle.isOn,
                teamName = teamNameInput != null ? teamNameInput.text : string.Empty,
                teamShortName = teamShortNameInput != null ? teamShortNameInput.text : string.Empty,
                teamSportIndex = teamSportDropdown != null ? teamSportDropdown.value : 0,
                teamActive = teamActiveToggle != null && teamActiveToggle.isOn,
                playerFirstName = playerFirstNameInput != null ? playerFirstNameInput.text : string.Empty,
                playerLastName = playerLastNameInput != null ? playerLastNameInput.text : string.Empty,
                playerDisplayName = playerDisplayNameInput != null ? playerDisplayNameInput.text : string.Empty,
                playerImagePath = playerImageInput != null ? playerImageInput.text : string.Empty,
                playerActive = playerActiveToggle != null && playerActiveToggle.isOn
            };
        }

        /// <summary>
        /// Consumes the stored draft exactly once; a second callback finds null and does nothing.
        /// </summary>
        private void ApplyPlayerImageBrowseDraft(string selectedImagePath)
        {
            var draft = _playerImageBrowseDraft;
            _playerImageBrowseDraft = null;

            if (draft == null)
            {
                return;
            }

            RestorePlayerImageBrowseDraft(draft, selectedImagePath, true);
        }

        /// <summary>
        /// Re-selects club, team and player by id and writes the snapshot back into the form,
        /// optionally bringing the club/team tab to the front first. The order matters: each
        /// selection handler reloads the list that the next id is looked up in. A given
        /// selectedImagePath replaces the stored image path.
        /// </summary>
        private void RestorePlayerImageBrowseDraft(PlayerImageBrowseDraft draft, string selectedImagePath, bool ensureVisible)
        {
            var settingsController = GlobalSettingsCanvasController.Current;
            var manageDropdownVisible = root != null ? root.activeInHierarchy : gameObject.activeInHierarchy;
            if (ensureVisible && settingsController != null && !manageDropdownVisible)
            {
                settingsController.ShowClubTeamTab();
            }

            if (draft == null)
            {
                return;
            }

            // While set, SetVisible skips its remote pull. Cleared in finally.
            _isRestoringPlayerImageDraft = true;
            try
            {
                // Restore the exact club/team/player selection first
                SelectDropdownValueById(clubDropdown, _clubs, draft.selectedClubId, c => c.id);
                // Reloads _teams for the restored club before the team id is looked up.
                OnClubSelectionChanged();

                SelectDropdownValueById(teamDropdown, _teams, draft.selectedTeamId, t => t.id);
                OnTeamSelectionChanged();

                SelectDropdownValueById(playerDropdown, _players, draft.selectedPlayerId, p => p.id);

                // Edit flags are restored after the selection handlers, because those handlers
                // clear them.
                _isEditingClub = draft.isEditingClub;
                _isEditingTeam = draft.isEditingTeam;
                _isEditingPlayer = draft.isEditingPlayer;

                if (clubNameInput != null)
                {
                    clubNameInput.text = draft.clubName ?? string.Empty;
                }

                if (clubCountryInput != null)
                {
                    clubCountryInput.text = draft.clubCountry ?? string.Empty;
                }

                if (clubRegionInput != null)
                {
                    clubRegionInput.text = draft.clubRegion ?? string.Empty;
                }

                if (clubOwnershipKeyInput != null)
                {
                    clubOwnershipKeyInput.text = draft.clubOwnershipKey ?? string.Empty;
                }

                if (clubActiveToggle != null)
                {
                    clubActiveToggle.isOn = draft.clubActive;
                }

                SetClubOwnershipKeyMasked(true);

                if (teamNameInput != null)
                {
                    teamNameInput.text = draft.teamName ?? string.Empty;
                }

                if (teamShortNameInput != null)
                {
                    teamShortNameInput.text = draft.teamShortName ?? string.Empty;
                }

                if (teamSportDropdown != null)
                {
                    // The stored sport index is clamped to the current option count, so an
                    // out-of-range value selects the nearest end.
                    teamSportDropdown.SetValueWithoutNotify(Mathf.Clamp(draft.teamSportIndex, 0, Mathf.Max(0, teamSportDropdown.options.Count - 1)));
                }

                if (teamActiveToggle != null)
                {
                    teamActiveToggle.isOn = draft.teamActive;
                }

                if (playerFirstNameInput != null)
                {
                    playerFirstNameInput.text = draft.playerFirstName ?? string.Empty;
                }

                if (playerLastNameInput != null)
                {
                    playerLastNameInput.text = draft.playerLastName ?? string.Empty;
                }

                if (playerDisplayNameInput != null)
                {
                    playerDisplayNameInput.text = draft.playerDisplayName ?? string.Empty;
                }

                if (playerImageInput != null)
                {
                    playerImageInput.text = !string.IsNullOrWhiteSpace(selectedImagePath)
                        ? selectedImagePath
                        : (draft.playerImagePath ?? string.Empty);
                }

                if (playerActiveToggle != null)
                {
                    playerActiveToggle.isOn = draft.playerActive;
                }

                UpdateScrollView();
                UpdateVisibility();
                UpdateInteractableState();
            }
            finally
            {
                _isRestoringPlayerImageDraft = false;
            }
        }

        /// <summary>
        /// True when any section is in edit mode. RefreshFromRemoteRoutine uses this to decide
        /// whether to snapshot the form.
        /// </summary>
        private bool HasActiveEditDraft()
        {
            return _isEditingClub || _isEditingTeam || _isEditingPlayer;
        }

        /// <summary>
        /// Null ids become empty strings, which RefreshAll reads as "no preference".
        /// </summary>
        private void SetPreferredSelections(string clubId, string teamId, string playerId)
        {
            _preferredClubSelectionId = clubId ?? string.Empty;
            _preferredTeamSelectionId = teamId ?? string.Empty;
            _preferredPlayerSelectionId = playerId ?? string.Empty;
        }

        private void ClearPreferredSelections()
        {
            _preferredClubSelectionId = string.Empty;
            _preferredTeamSelectionId = string.Empty;
            _preferredPlayerSelectionId = string.Empty;
        }

        /// <summary>
        /// A non-blank preferred id wins; otherwise the current id is returned, with null turned
        /// into empty.
        /// </summary>
        private static string ResolvePreferredSelectionId(string preferredId, string fallbackId)
        {
            return string.IsNullOrWhiteSpace(preferredId) ? fallbackId ?? string.Empty : preferredId;
        }

        /// <summary>
        /// Maps list index i to dropdown value i+1, and an id that is not found selects entry 0. No
        /// change notification fires, so callers run the selection handlers themselves.
        /// </summary>
        private static void SelectDropdownValueById<T>(TMP_Dropdown dropdown, List<T> items, string selectedId, Func<T, string> idSelector)
        {
            if (dropdown == null || items == null || idSelector == null)
            {
                return;
            }

            var selectedIndex = -1;
            for (int index = 0; index < items.Count; index++)
            {
                if (string.Equals(idSelector(items[index]), selectedId, StringComparison.OrdinalIgnoreCase))
                {
                    selectedIndex = index;
                    break;
                }
            }

            dropdown.SetValueWithoutNotify(selectedIndex >= 0 ? selectedIndex + 1 : 0);
            dropdown.RefreshShownValue();
        }

        /// <summary>
        /// Picks the dialog's starting folder in order: the given or current path if it is a
        /// folder, its parent folder if that exists, the user's Pictures folder, then
        /// Application.persistentDataPath. For "C:\Photos\ana.png" that is "C:\Photos" when the
        /// folder exists.
        /// </summary>
        private string GetInitialPlayerImageDirectory(string currentPathOverride = "")
        {
            var currentPath = !string.IsNullOrWhiteSpace(currentPathOverride)
                ? currentPathOverride.Trim()
                : (playerImageInput != null ? (playerImageInput.text ?? string.Empty).Trim() : string.Empty);

            if (!string.IsNullOrWhiteSpace(currentPath))
            {
                if (Directory.Exists(currentPath))
                {
                    return currentPath;
                }

                var parent = Path.GetDirectoryName(currentPath);
                if (!string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent))
                {
                    return parent;
                }
            }

            try
            {
                var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (!string.IsNullOrWhiteSpace(picturesPath) && Directory.Exists(picturesPath))
                {
                    return picturesPath;
                }
            }
            catch
            {
                // Ignore folder lookup issues and fall back below.
            }

            return Application.persistentDataPath;
        }

        /// <summary>
        /// Rebuilds the draft list from the saved players, turning nulls into empty strings. Each
        /// draft takes the player id as its draft id, so row keys stay the same across rebuilds.
        /// Unsaved rows are dropped.
        /// </summary>
        private void SyncRosterDraftsFromPlayers()
        {
            _rosterDrafts.Clear();
            _rosterRowImagePaths.Clear();

            foreach (var player in _players.Where(p => p != null))
            {
                var draft = new PlayerRosterEntryDraft
                {
                    draftId = string.IsNullOrWhiteSpace(player.id) ? Guid.NewGuid().ToString("N") : player.id,
                    playerId = player.id ?? string.Empty,
                    firstName = player.firstName ?? string.Empty,
                    lastName = player.lastName ?? string.Empty,
                    displayName = player.displayName ?? string.Empty,
                    profileImageUrl = player.profileImageUrl ?? string.Empty,
                    isActive = player.isActive
                };

                _rosterDrafts.Add(draft);
                _rosterRowImagePaths[GetRosterRowKey(draft)] = draft.profileImageUrl ?? string.Empty;
            }
        }

        /// <summary>
        /// Called by a roster row when its contents change. A row with no player id, names or image
        /// is removed once focus settles. A row with only one name gets the name alert once focus
        /// settles. A complete row updates its draft and records its image path. A draft that had
        /// no player id and no name before this call counts as new and gets a brief confirmation.
        /// </summary>
        private void HandleRosterRowChanged(RosterPlayerRowUI row)
        {
            if (row == null)
            {
                return;
            }

            var draft = _rosterDrafts.FirstOrDefault(item => string.Equals(GetRosterRowKey(item), row.RowKey, StringComparison.OrdinalIgnoreCase));
            if (draft == null)
            {
                return;
            }

            // Computed before the draft is overwritten, so it reflects the state before this
            // change.
            var isNewRow = string.IsNullOrWhiteSpace(draft.playerId) && string.IsNullOrWhiteSpace(draft.GetResolvedDisplayName());

            if (string.IsNullOrWhiteSpace(row.ExistingPlayerId) &&
                string.IsNullOrWhiteSpace(row.FirstName) &&
                string.IsNullOrWhiteSpace(row.LastName) &&
                string.IsNullOrWhiteSpace(row.ImagePath))
            {
                // Deferred one frame, so moving focus between the two name fields of the same row
                // does not discard it.
                StartCoroutine(RemoveEmptyRosterRowAfterFocusSettles(row, row.RowKey));
                return;
            }

            if (string.IsNullOrWhiteSpace(row.FirstName) || string.IsNullOrWhiteSpace(row.LastName))
            {
                StartCoroutine(ShowRosterNameRequiredAlertAfterFocusSettles(row));
                return;
            }

            draft.firstName = row.FirstName;
            draft.lastName = row.LastName;
            // The display name is emptied on every row edit; only first name, last name and image
            // come from the row.
            draft.displayName = string.Empty;
            draft.profileImageUrl = row.ImagePath;
            draft.isActive = true;

            _rosterRowImagePaths[row.RowKey] = row.ImagePath;
            UpdateSummary();
            UpdateInteractableState();

            var addedDisplayName = draft.GetResolvedDisplayName();
            if (isNewRow && !string.IsNullOrWhiteSpace(addedDisplayName))
            {
                // Shown for 2.5 seconds; the message is then cleared only if nothing has replaced
                // it.
                ShowTemporaryStatus(
                    $"{addedDisplayName} has been added to the roster.",
                    new Color32(74, 222, 128, 255),
                    2.5f);
            }
        }

        /// <summary>
        /// After one frame, removes the row's draft only if the row still exists, no name field has
        /// focus, the row is still empty, and its draft has no player id. A row destroyed by a
        /// rebuild compares equal to null under Unity's operator and ends the routine.
        /// </summary>
        private IEnumerator RemoveEmptyRosterRowAfterFocusSettles(RosterPlayerRowUI row, string rowKey)
        {
            yield return null;

            if (row == null || row.IsNameInputFocused())
            {
                yield break;
            }

            if (!string.IsNullOrWhiteSpace(row.FirstName) ||
                !string.IsNullOrWhiteSpace(row.LastName) ||
                !string.IsNullOrWhiteSpace(row.ImagePath))
            {
                yield break;
            }

            var emptyDraft = _rosterDrafts.FirstOrDefault(item => string.Equals(GetRosterRowKey(item), rowKey, StringComparison.OrdinalIgnoreCase));
            if (emptyDraft == null || !string.IsNullOrWhiteSpace(emptyDraft.playerId))
            {
                yield break;
            }

            _rosterDrafts.Remove(emptyDraft);
            _rosterRowImagePaths.Remove(rowKey);
            UpdateScrollView();
            UpdateSummary();
            UpdateVisibility();
            UpdateInteractableState();
            SetStatus("Empty roster row cancelled.");
        }

        /// <summary>
        /// After one frame, alerts only when exactly one of the two names is filled. First name
        /// "Ana" with no last name alerts; both filled or both empty do not. If a name field still
        /// has focus, the routine ends without alerting.
        /// </summary>
        private IEnumerator ShowRosterNameRequiredAlertAfterFocusSettles(RosterPlayerRowUI row)
        {
            yield return null;

            if (row == null || row.IsNameInputFocused())
            {
                yield break;
            }

            var hasFirstName = !string.IsNullOrWhiteSpace(row.FirstName);
            var hasLastName = !string.IsNullOrWhiteSpace(row.LastName);

            if (string.IsNullOrWhiteSpace(row.ExistingPlayerId) &&
                !hasFirstName &&
                !hasLastName &&
                string.IsNullOrWhiteSpace(row.ImagePath))
            {
                yield break;
            }

            if (hasFirstName == hasLastName)
            {
                yield break;
            }

            ShowRosterNameRequiredAlert();
        }

        /// <summary>
        /// Removes the row's draft after confirmation. The repository is unchanged until the roster
        /// is saved.
        /// </summary>
        private void HandleRosterRowDeleteRequested(RosterPlayerRowUI row)
        {
            if (row == null)
            {
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            ShowDeleteConfirm("Delete this player from the roster draft?", () =>
            {
                _rosterDrafts.RemoveAll(item => string.Equals(GetRosterRowKey(item), row.RowKey, StringComparison.OrdinalIgnoreCase));
                _rosterRowImagePaths.Remove(row.RowKey);
                UpdateScrollView();
                UpdateSummary();
                UpdateVisibility();
                UpdateInteractableState();
                SetStatus("Roster row removed. Click Save Roster to apply the change.");
            });
        }

        /// <summary>
        /// Remembers the row and sets the picking flag, then opens the dialog next frame on this
        /// component. The flag disables Save Roster, and also row editing on the next rebuild.
        /// </summary>
        private void BeginRosterImageSelection(RosterPlayerRowUI row)
        {
            if (row == null || _isPickingRosterPlayerImage)
            {
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            _isPickingRosterPlayerImage = true;
            _pendingRosterImageRow = row;
            UpdateInteractableState();

            StartCoroutine(OpenRosterImageBrowserNextFrame(row));
        }

        /// <summary>
        /// Same dialog setup as the single-player browser, but it starts from the row's own image
        /// path and file name.
        /// </summary>
        private IEnumerator OpenRosterImageBrowserNextFrame(RosterPlayerRowUI row)
        {
            yield return null;

            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }

            SimpleFileBrowser.FileBrowser.SetFilters(false, new SimpleFileBrowser.FileBrowser.Filter("Image Files", new[]
            {
                ".png",
                ".jpg",
                ".jpeg",
                ".bmp",
                ".gif",
                ".webp"
            }));
            SimpleFileBrowser.FileBrowser.SetDefaultFilter(".png");

            var initialFolder = GetInitialPlayerImageDirectory(row != null ? row.ImagePath : string.Empty);
            var initialFileName = row != null && !string.IsNullOrWhiteSpace(row.ImagePath)
                ? Path.GetFileName(row.ImagePath)
                : null;

            var opened = SimpleFileBrowser.FileBrowser.ShowLoadDialog(
                OnRosterImageSelected,
                OnRosterImageSelectionCancelled,
                SimpleFileBrowser.FileBrowser.PickMode.Files,
                false,
                initialFolder,
                initialFileName,
                "Select Player Profile Image",
                "Use Image");

            if (!opened)
            {
                _isPickingRosterPlayerImage = false;
                _pendingRosterImageRow = null;
                UpdateInteractableState();
                SetStatus("Could not open the image browser.");
            }
        }

        /// <summary>
        /// Applies a valid first path to the remembered row through SetImagePath. An invalid choice
        /// leaves the row's image as it was and shows the reason. If the row reference was already
        /// cleared, only the button state is updated.
        /// </summary>
        private void OnRosterImageSelected(string[] paths)
        {
            _isPickingRosterPlayerImage = false;
            var targetRow = _pendingRosterImageRow;
            _pendingRosterImageRow = null;
            if (targetRow == null)
            {
                UpdateInteractableState();
                return;
            }

            var selectedPath = paths != null && paths.Length > 0
                ? (paths[0] ?? string.Empty).Trim()
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                if (TryValidatePlayerImagePath(selectedPath, out var message))
                {
                    targetRow.SetImagePath(selectedPath);
                    SetStatus($"Selected profile image: {Path.GetFileName(selectedPath)}");
                }
                else
                {
                    SetStatus(message);
                }
            }
            else
            {
                SetStatus("Profile image selection cancelled.");
            }

            UpdateInteractableState();
        }

        /// <summary>
        /// Clears the picking state so Save Roster is enabled again.
        /// </summary>
        private void OnRosterImageSelectionCancelled()
        {
            _isPickingRosterPlayerImage = false;
            _pendingRosterImageRow = null;
            UpdateInteractableState();
            SetStatus("Profile image selection cancelled.");
        }

        /// <summary>
        /// Key shared by a draft and its on-screen row: the trimmed player id when the player is
        /// saved, else the draft id. With neither, a new Guid is made on every call, so such a
        /// draft matches no row.
        /// </summary>
        private static string GetRosterRowKey(PlayerRosterEntryDraft draft)
        {
            if (draft == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(draft.playerId))
            {
                return draft.playerId.Trim();
            }

            return string.IsNullOrWhiteSpace(draft.draftId)
                ? Guid.NewGuid().ToString("N")
                : draft.draftId.Trim();
        }
        #endregion


        #region Scroll View Rendering

        /// <summary>
        /// Removes any rows left in the prefab's content and shows the prompt for the current
        /// selection.
        /// </summary>
        private void InitializeScrollViewEmptyState()
        {
            ClearScrollViewContent();

            if (scrollStatusText != null)
            {
                scrollStatusText.text = GetRosterEmptyStateText();
            }
        }

        /// <summary>
        /// With no club selected, it asks for a club; otherwise it names the club, or uses "this
        /// club" when the name is blank.
        /// </summary>
        private string GetRosterEmptyStateText()
        {
            var selectedClub = GetSelectedClub();
            if (selectedClub == null)
            {
                return "Select a club to manage its teams.";
            }

            var clubName = string.IsNullOrWhiteSpace(selectedClub.name) ? "this club" : selectedClub.name.Trim();
            return $"Select a team from {clubName} to manage its roster, or create new.";
        }

        /// <summary>
        /// With a team selected, the player count is the number of roster drafts, so unsaved rows
        /// count. The last line asks the repository for Cricket teams eligible with 11 players,
        /// passing false as the third argument.
        /// </summary>
        private void UpdateSummary()
        {
            if (summaryText == null)
            {
                return;
            }

            var clubCount = _clubs.Count;
            var teamCount = _teams.Count;
            var playerCount = string.IsNullOrWhiteSpace(GetSelectedTeamId()) ? _players.Count : _rosterDrafts.Count;
            var cricketEligibleTeams = ClubTeamRepository.GetEligibleTeamsForSport("Cricket", 11, false).Count;

            summaryText.text =
                $"Clubs: {clubCount}\n" +
                $"{_currentSportFilter} Teams: {teamCount}\n" +
                $"Players in selected team: {playerCount}\n" +
                $"Cricket teams ready for setup (11+): {cricketEligibleTeams}";
        }

        /// <summary>
        /// Destroys the existing rows and builds one RosterPlayerRowUI per draft of the selected
        /// team, bound to the change, image and delete handlers. Rows are editable only for clubs
        /// owned here and while no roster image dialog is open. Without a content root or prefab,
        /// only the status text is updated.
        /// </summary>
        private void UpdateScrollView()
        {
            ClearScrollViewContent();

            if (scrollStatusText == null)
            {
                return;
            }

            var selectedTeam = GetSelectedTeam();
            if (selectedTeam == null)
            {
                scrollStatusText.text = GetRosterEmptyStateText();
                return;
            }

            var isOwned = IsSelectedClubOwnedByLocalClient();
            // For example "'Colts' roster: 1 player" or "'Colts' roster: 3 players".
            scrollStatusText.text = $"'{selectedTeam.name}' roster: {_rosterDrafts.Count} player{Pluralize(_rosterDrafts.Count)}";

            if (scrollContentRoot == null || scrollRowPrefab == null)
            {
                return;
            }

            if (_rosterDrafts.Count <= 0)
            {
                scrollStatusText.text = $"'{selectedTeam.name}' roster is empty. Click Add Player to start.";
                return;
            }

            foreach (var draft in _rosterDrafts)
            {
                if (draft == null)
                {
                    continue;
                }

                var rowGO = Instantiate(scrollRowPrefab, scrollContentRoot);
                if (rowGO == null)
                {
                    continue;
                }

                // SanitizeName keeps object names readable: "Ana Lee" becomes
                // "RosterPlayer_AnaLee".
                rowGO.name = $"RosterPlayer_{SanitizeName(draft.GetResolvedDisplayName())}";

                var rosterRow = rowGO.GetComponent<RosterPlayerRowUI>();
                if (rosterRow == null)
                {
                    SetStatus("Roster row prefab is missing the RosterPlayerRowUI component.");
                    Destroy(rowGO);
                    continue;
                }

                rosterRow.Bind(
                    GetRosterRowKey(draft),
                    draft.playerId,
                    draft.firstName,
                    draft.lastName,
                    draft.profileImageUrl,
                    isOwned && !_isPickingRosterPlayerImage,
                    HandleRosterRowChanged,
                    BeginRosterImageSelection,
                    HandleRosterRowDeleteRequested);
            }
        }

        /// <summary>
        /// Destroys the children from the last index down. Destroy takes effect at the end of the
        /// frame, so old rows stay in the hierarchy until then.
        /// </summary>
        private void ClearScrollViewContent()
        {
            _spawnedScrollRows.Clear();

            if (scrollContentRoot == null)
            {
                return;
            }

            for (var i = scrollContentRoot.childCount - 1; i >= 0; i--)
            {
                var child = scrollContentRoot.GetChild(i);
                if (child != null)
                {
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Instantiates an inline-edit row and finds its input and buttons. It adds a
        /// ScrollItemController when the prefab lacks one, initializes it, and tracks it in
        /// _spawnedScrollRows so only one row edits at a time. A row without a TMP_InputField is
        /// reported in the status line and not tracked.
        /// </summary>
        private void SpawnScrollRow(ScrollItemType itemType, string itemId, string label, bool allowEdit)
        {
            if (scrollContentRoot == null || scrollRowPrefab == null)
            {
                return;
            }

            var rowGO = Instantiate(scrollRowPrefab, scrollContentRoot);
            if (rowGO == null)
            {
                return;
            }

            rowGO.name = $"{itemType}Row_{SanitizeName(label)}";

            var binding = ResolveScrollRowBinding(rowGO);
            if (binding == null || binding.inputField == null)
            {
                SetStatus("Scroll row prefab is missing a TMP_InputField.");
                return;
            }

            var runtime = rowGO.GetComponent<ScrollItemController>();
            if (runtime == null)
            {
                runtime = rowGO.AddComponent<ScrollItemController>();
            }

            runtime.Initialize(this, itemType, itemId, label ?? string.Empty, allowEdit, binding);
            _spawnedScrollRows.Add(runtime);
        }

        /// <summary>
        /// Takes the first input field and sorts buttons by name: "edit" in the name marks an edit
        /// button, "delete" or "remove" a delete button. When names match neither, position
        /// decides: the first button is edit and the second is delete, so "Button" and "Button (1)"
        /// map that way.
        /// </summary>
        private ScrollItemBinding ResolveScrollRowBinding(GameObject rowObject)
        {
            if (rowObject == null)
            {
                return null;
            }

            var binding = new ScrollItemBinding
            {
                root = rowObject,
                inputField = rowObject.GetComponentInChildren<TMP_InputField>(true)
            };

            var buttons = rowObject.GetComponentsInChildren<Button>(true);

            foreach (var button in buttons)
            {
                if (button == null)
                {
                    continue;
                }

                var lowered = button.name != null ? button.name.ToLowerInvariant() : string.Empty;

                if (binding.editButton == null && lowered.Contains("edit"))
                {
                    binding.editButton = button;
                    continue;
                }

                if (binding.deleteButton == null && (lowered.Contains("delete") || lowered.Contains("remove")))
                {
                    binding.deleteButton = button;
                    continue;
                }
            }

            // Fallback for simple two-button rows: first = edit, second = delete.
            if (binding.editButton == null && buttons.Length > 0)
            {
                binding.editButton = buttons[0];
            }

            if (binding.deleteButton == null && buttons.Length > 1)
            {
                binding.deleteButton = buttons[1];
            }

            return binding;
        }

        /// <summary>
        /// Refuses edits for clubs not owned here and restores the row. Otherwise it takes every
        /// other row out of edit mode and opens this one.
        /// </summary>
        private void OnScrollRowEditRequested(ScrollItemController row)
        {
            if (row == null)
            {
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                row.CancelEditingAndRestoreText();
                return;
            }

            // Only one editable row at a time keeps behavior predictable.
            foreach (var other in _spawnedScrollRows)
            {
                if (other != null && other != row)
                {
                    other.SetEditing(false);
                }
            }

            row.SetEditing(true);
            SetStatus($"Editing {GetItemTypeLabel(row.ItemType)}. Update the text, then click outside the field to save.");
        }

        /// <summary>
        /// Applies an inline rename. Text is trimmed; empty text is refused and restored. Text
        /// equal to the original, compared ordinally so case changes count, just closes editing.
        /// Otherwise only the name changes: clubs and teams keep their other fields, and a player's
        /// new text becomes the display name while first and last names stay. Any exception
        /// restores the row and shows its message.
        /// </summary>
        private void OnScrollRowEditSubmitted(ScrollItemController row, string newValue)
        {
            if (row == null)
            {
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                row.CancelEditingAndRestoreText();
                SetStatus("Selected club is read-only.");
                return;
            }

            var trimmed = (newValue ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(trimmed))
            {
                row.CancelEditingAndRestoreText();
                SetStatus($"{GetItemTypeLabel(row.ItemType)} name cannot be empty.");
                return;
            }

            // Unchanged text closes editing without a repository call or a dirty mark.
            if (string.Equals(trimmed, row.OriginalText, StringComparison.Ordinal))
            {
                row.SetEditing(false);
                return;
            }

            try
            {
                switch (row.ItemType)
                {
                    case ScrollItemType.Club:
                    {
                        var existingClub = _clubs.FirstOrDefault(c => string.Equals(c.id, row.ItemId, StringComparison.OrdinalIgnoreCase));
                        if (existingClub == null)
                        {
                            throw new InvalidOperationException("Club could not be found.");
                        }

                        ClubRecord updatedClub = ClubTeamRepository.UpdateClub(
                            existingClub.id,
                            trimmed,
                            existingClub.country,
                            existingClub.region,
                            existingClub.ownershipKey,
                            existingClub.isActive);
                        MarkClubDirtySafe(updatedClub);
                        UpdateSyncUi();
                        TryAutoSyncForClub(updatedClub);
                        SetStatus($"Club '{updatedClub.name}' saved.");
                        break;
                    }
                    case ScrollItemType.Team:
                    {
                        var existingTeam = _teams.FirstOrDefault(t => string.Equals(t.id, row.ItemId, StringComparison.OrdinalIgnoreCase));
                        if (existingTeam == null)
                        {
                            throw new InvalidOperationException("Team could not be found.");
                        }

                        var updatedTeam = ClubTeamRepository.UpdateTeam(
                            existingTeam.id,
                            existingTeam.clubId,
                            trimmed,
                            existingTeam.shortName,
                            existingTeam.sport,
                            existingTeam.isActive);
                        MarkSelectedClubDirty();
                        TryAutoSyncForSelectedClub();
                        SetStatus($"Team '{updatedTeam.name}' saved.");
                        break;
                    }
                    case ScrollItemType.Player:
                    {
                        var existingPlayer = _players.FirstOrDefault(p => string.Equals(p.id, row.ItemId, StringComparison.OrdinalIgnoreCase));
                        if (existingPlayer == null)
                        {
                            throw new InvalidOperationException("Player could not be found.");
                        }

                        var updatedPlayer = ClubTeamRepository.UpdatePlayer(
                            existingPlayer.id,
                            existingPlayer.clubId,
                            existingPlayer.teamId,
                            existingPlayer.sport,
                            existingPlayer.firstName,
                            existingPlayer.lastName,
                            trimmed,
                            existingPlayer.profileImageUrl,
                            existingPlayer.isActive);
                        MarkSelectedClubDirty();
                        TryAutoSyncForSelectedClub();
                        SetStatus($"Player '{updatedPlayer.GetResolvedDisplayName()}' saved.");
                        break;
                    }
                }

                row.SetEditing(false);
            }
            catch (Exception ex)
            {
                row.CancelEditingAndRestoreText();
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Confirms, then deletes a team or a player by the row's id. Club rows match no case in
        /// the switch and do nothing.
        /// </summary>
        private void OnScrollRowDeleteRequested(ScrollItemController row)
        {
            if (row == null)
            {
                return;
            }

            if (!IsSelectedClubOwnedByLocalClient())
            {
                SetStatus("Selected club is read-only.");
                return;
            }

            switch (row.ItemType)
            {
                case ScrollItemType.Team:
                    ShowDeleteConfirm($"Delete '{row.OriginalText}'? This will also delete its players.", () =>
                    {
                        if (ClubTeamRepository.DeleteTeam(row.ItemId))
                        {
                            MarkSelectedClubDirty();
                            TryAutoSyncForSelectedClub();
                            SetStatus("Team deleted along with its players.");
                        }
                        else
                        {
                            SetStatus("Team could not be deleted.");
                        }
                    });
                    break;
                case ScrollItemType.Player:
                    ShowDeleteConfirm($"Delete '{row.OriginalText}'?", () =>
                    {
                        if (ClubTeamRepository.DeletePlayer(row.ItemId))
                        {
                            MarkSelectedClubDirty();
                            TryAutoSyncForSelectedClub();
                            SetStatus("Player deleted.");
                        }
                        else
                        {
                            SetStatus("Player could not be deleted.");
                        }
                    });
                    break;
            }
        }

        /// <summary>
        /// Stores the action to run on Yes and shows the toast with both Yes and No. A second call
        /// before an answer replaces the pending action.
        /// </summary>
        private void ShowDeleteConfirm(string message, Action onConfirm)
        {
            _pendingDeleteAction = onConfirm;
            _isDeleteConfirmOpen = true;
            SetDeleteConfirmButtonsForAlert(false);

            if (deleteConfirmMessageText != null)
            {
                deleteConfirmMessageText.text = message;
            }

            SetDeleteToastVisible(true);
        }

        /// <summary>
        /// Reuses the confirmation toast as a message box: no pending action, Yes hidden, No
        /// relabelled "OK". Without a toast root, the message goes to the status line.
        /// </summary>
        private void ShowAlertPopup(string message)
        {
            if (deleteConfirmRoot == null)
            {
                SetStatus(message);
                return;
            }

            _pendingDeleteAction = null;
            _isDeleteConfirmOpen = false;
            SetDeleteConfirmButtonsForAlert(true);

            if (deleteConfirmMessageText != null)
            {
                deleteConfirmMessageText.text = message;
            }

            SetDeleteToastVisible(true);
        }

        private void ShowRosterNameRequiredAlert()
        {
            ShowAlertPopup("Enter both first name and last name before adding the player to the roster.");
        }

        /// <summary>
        /// Clears the pending state and hides the toast before running the action, so the action
        /// can set status or open another toast without it being undone.
        /// </summary>
        private void ConfirmPendingDelete()
        {
            var action = _pendingDeleteAction;
            _pendingDeleteAction = null;
            _isDeleteConfirmOpen = false;
            SetDeleteConfirmButtonsForAlert(false);
            SetDeleteToastVisible(false);

            action?.Invoke();
        }

        /// <summary>
        /// Also serves as the alert's OK button. "Delete cancelled." appears only when a real
        /// confirmation was open, not after dismissing an alert.
        /// </summary>
        private void CancelPendingDelete()
        {
            var hadPendingConfirm = _pendingDeleteAction != null || _isDeleteConfirmOpen;
            _pendingDeleteAction = null;
            _isDeleteConfirmOpen = false;
            SetDeleteConfirmButtonsForAlert(false);
            SetDeleteToastVisible(false);

            if (hadPendingConfirm)
            {
                SetStatus("Delete cancelled.");
            }
        }

        private void SetDeleteToastVisible(bool visible)
        {
            if (deleteConfirmRoot != null)
            {
                deleteConfirmRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// In alert mode Yes is hidden and No reads "OK". Otherwise both show, and No reads "No".
        /// </summary>
        private void SetDeleteConfirmButtonsForAlert(bool alertOnly)
        {
            if (deleteConfirmYesButton != null)
            {
                deleteConfirmYesButton.gameObject.SetActive(!alertOnly);
            }

            if (deleteConfirmNoButton != null)
            {
                deleteConfirmNoButton.gameObject.SetActive(true);
                SetButtonLabel(deleteConfirmNoButton, alertOnly ? "OK" : "No");
            }
        }

        /// <summary>
        /// Auto-sync for whichever club is selected at call time.
        /// </summary>
        private void TryAutoSyncForSelectedClub()
        {
            var selected = GetSelectedClub();
            TryAutoSyncForClub(selected);
        }

        /// <summary>
        /// Starts a background push after a change, but only for a club owned here, with a base URL
        /// set, and with no sync running. Otherwise the club simply stays marked dirty.
        /// </summary>
        private void TryAutoSyncForClub(ClubRecord club)
        {
            if (_isSyncing || club == null)
            {
                return;
            }

            if (!IsOwnedByLocalClient(club))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(remoteBaseUrl))
            {
                return;
            }

            StartCoroutine(SyncSelectedClubRoutine(club));
        }

        /// <summary>
        /// Lower-case noun used in status messages; None and any other value give "item".
        /// </summary>
        private static string GetItemTypeLabel(ScrollItemType itemType)
        {
            return itemType switch
            {
                ScrollItemType.Club => "club",
                ScrollItemType.Team => "team",
                ScrollItemType.Player => "player",
                _ => "item"
            };
        }

        /// <summary>
        /// The suffix is empty only for exactly one: 0 players, 1 player, 2 players.
        /// </summary>
        private static string Pluralize(int count)
        {
            return count == 1 ? "" : "s";
        }

        /// <summary>
        /// Keeps letters, digits, "_" and "-". Blank input, or input with none of those characters,
        /// gives "Item".
        /// </summary>
        private static string SanitizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Item";
            }

            var chars = value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray();
            return chars.Length > 0 ? new string(chars) : "Item";
        }
        #endregion


        #region Sync UI

        /// <summary>
        /// Sets the sync and claim buttons and the sync status text. Sync is allowed for owned
        /// clubs and claim for others, and neither while a sync or claim runs. The text follows a
        /// fixed priority: claiming, syncing, no club, read-only, pending changes, synced. A dirty
        /// owned club also tints the sync button.
        /// </summary>
        private void UpdateSyncUi()
        {
            var selected = GetSelectedClub();
            var canSync = !_isSyncing && !_isClaimingOwnership && selected != null && IsOwnedByLocalClient(selected);
            var canClaim = !_isSyncing && !_isClaimingOwnership && selected != null && !IsOwnedByLocalClient(selected);
            var isDirty = selected != null && IsOwnedByLocalClient(selected) &&
                          GetBoolField(selected, "isDirty", "IsDirty");

            if (syncClubButton != null)
            {
                syncClubButton.interactable = canSync;
                ApplySyncButtonPendingColor(isDirty);
            }

            if (claimOwnershipButton != null)
            {
                claimOwnershipButton.interactable = canClaim;
            }

            if (syncStatusText == null)
            {
                return;
            }

            if (_isClaimingOwnership)
            {
                syncStatusText.text = "Claiming ownership...";
                return;
            }

            if (_isSyncing)
            {
                syncStatusText.text = "Syncing...";
                return;
            }

            if (selected == null)
            {
                syncStatusText.text = "Select a club to sync.";
                return;
            }

            if (!IsOwnedByLocalClient(selected))
            {
                syncStatusText.text = "Read-only club. Claim with club key.";
                return;
            }

            if (isDirty)
            {
                syncStatusText.text = "Changes pending sync.";
                return;
            }

            syncStatusText.text = "Club is synced.";
        }

        /// <summary>
        /// Shows a lasting message in the default colour. Any pending clear coroutine is stopped
        /// first, so it cannot wipe this message later.
        /// </summary>
        private void SetStatus(string message)
        {
            if (_temporaryStatusCoroutine != null)
            {
                StopCoroutine(_temporaryStatusCoroutine);
                _temporaryStatusCoroutine = null;
            }

            SetStatusText(message, GetDefaultStatusColor());
        }

        /// <summary>
        /// Shows a coloured message and schedules its removal. Any earlier clear coroutine is
        /// stopped, so only the newest temporary message has a timer.
        /// </summary>
        private void ShowTemporaryStatus(string message, Color color, float seconds)
        {
            if (_temporaryStatusCoroutine != null)
            {
                StopCoroutine(_temporaryStatusCoroutine);
                _temporaryStatusCoroutine = null;
            }

            SetStatusText(message, color);
            _temporaryStatusCoroutine = StartCoroutine(ClearTemporaryStatusAfterDelay(message, seconds));
        }

        /// <summary>
        /// Clears the message only if the status still shows exactly the same text, so a newer
        /// message survives.
        /// </summary>
        private IEnumerator ClearTemporaryStatusAfterDelay(string message, float seconds)
        {
            yield return new WaitForSeconds(seconds);

            _temporaryStatusCoroutine = null;

            if (statusText != null &&
                string.Equals(statusText.text, message ?? string.Empty, StringComparison.Ordinal))
            {
                SetStatusText(string.Empty, GetDefaultStatusColor());
            }
        }

        private void SetStatusText(string message, Color color)
        {
            if (statusText == null)
            {
                return;
            }

            statusText.color = color;
            statusText.text = message ?? string.Empty;
        }

        /// <summary>
        /// Records the text colour once. Later calls do nothing, so a colour left by a temporary
        /// message is never taken as the default.
        /// </summary>
        private void CaptureDefaultStatusColor()
        {
            if (statusText == null || _hasDefaultStatusColor)
            {
                return;
            }

            _defaultStatusColor = statusText.color;
            _hasDefaultStatusColor = true;
        }

        private Color GetDefaultStatusColor()
        {
            CaptureDefaultStatusColor();
            return _defaultStatusColor;
        }

        /// <summary>
        /// Records the sync button's colours once, before any pending tint, so they can be
        /// restored.
        /// </summary>
        private void CaptureDefaultSyncButtonColors()
        {
            if (syncClubButton == null || _hasDefaultSyncButtonColors)
            {
                return;
            }

            _defaultSyncButtonColors = syncClubButton.colors;
            _hasDefaultSyncButtonColors = true;
        }

        /// <summary>
        /// Restores the captured colours when nothing is pending. Otherwise it tints normal with a
        /// fixed pending colour, highlighted and selected 12% toward white, and pressed 18% toward
        /// black. The other captured values, such as disabled, stay.
        /// </summary>
        private void ApplySyncButtonPendingColor(bool hasPendingChanges)
        {
            if (syncClubButton == null)
            {
                return;
            }

            CaptureDefaultSyncButtonColors();

            if (!hasPendingChanges)
            {
                if (_hasDefaultSyncButtonColors)
                {
                    syncClubButton.colors = _defaultSyncButtonColors;
                }

                return;
            }

            var pendingColor = new Color32(58, 92, 62, 255);
            var colors = _hasDefaultSyncButtonColors ? _defaultSyncButtonColors : syncClubButton.colors;

            colors.normalColor = pendingColor;
            colors.highlightedColor = Color.Lerp(pendingColor, Color.white, 0.12f);
            colors.selectedColor = colors.highlightedColor;
            colors.pressedColor = Color.Lerp(pendingColor, Color.black, 0.18f);
            syncClubButton.colors = colors;
        }

        /// <summary>
        /// Appends " (Mine)" to clubs owned here, giving "Rovers (Mine)". Blank names show as
        /// "Unnamed Club".
        /// </summary>
        private string GetClubDisplayLabel(ClubRecord club)
        {
            if (club == null)
            {
                return "Unnamed Club";
            }

            var label = string.IsNullOrWhiteSpace(club.name) ? "Unnamed Club" : club.name.Trim();
            if (IsOwnedByLocalClient(club))
            {
                label += " (Mine)";
            }

            return label;
        }

        /// <summary>
        /// Reads the ownership flag by reflection; null or a type without the flag gives false.
        /// </summary>
        private bool IsOwnedByLocalClient(ClubRecord club)
        {
            if (club == null)
            {
                return false;
            }

            return GetBoolField(club, "isOwnedByLocalClient", "IsOwnedByLocalClient");
        }

        /// <summary>
        /// Reads a string member of apiConfig by reflection: first a field with the exact name,
        /// then a property with the first letter upper-cased, so "baseUrl" also finds "BaseUrl".
        /// Values are trimmed. A missing member or a non-string value gives empty.
        /// </summary>
        private string GetApiConfigValue(string fieldName)
        {
            if (apiConfig == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return string.Empty;
            }

            var type = apiConfig.GetType();
            var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field != null)
            {
                if (field.GetValue(apiConfig) is string text)
                {
                    return (text ?? string.Empty).Trim();
                }
            }

            var propertyName = char.ToUpperInvariant(fieldName[0]) + fieldName.Substring(1);
            var property = type.GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (property != null && property.CanRead)
            {
                if (property.GetValue(apiConfig, null) is string text)
                {
                    return (text ?? string.Empty).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes the trimmed value to a matching string field, or else to a writable string
        /// property with the upper-cased name. Members of other types are left alone.
        /// </summary>
        private void TrySetApiConfigValue(string fieldName, string value)
        {
            if (apiConfig == null || string.IsNullOrWhiteSpace(fieldName))
            {
                return;
            }

            var normalizedValue = (value ?? string.Empty).Trim();
            var type = apiConfig.GetType();
            var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field != null && field.FieldType == typeof(string))
            {
                field.SetValue(apiConfig, normalizedValue);
                return;
            }

            var propertyName = char.ToUpperInvariant(fieldName[0]) + fieldName.Substring(1);
            var property = type.GetProperty(propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (property != null && property.CanWrite && property.PropertyType == typeof(string))
            {
                property.SetValue(apiConfig, normalizedValue, null);
            }
        }

        /// <summary>
        /// Adds x-api-key only when the configured key is not blank and is not the literal
        /// "replace-me" in any case.
        /// </summary>
        private void ApplyApiKeyHeader(UnityWebRequest request)
        {
            if (request == null)
            {
                return;
            }

            var apiKey = GetApiConfigValue("apiKey");
            if (!string.IsNullOrWhiteSpace(apiKey) && !string.Equals(apiKey, "replace-me", StringComparison.OrdinalIgnoreCase))
            {
                request.SetRequestHeader("x-api-key", apiKey);
            }
        }

        /// <summary>
        /// Returns this install's client id from PlayerPrefs, generating and saving a 32-digit hex
        /// Guid on first use. The id decides ownership on every remote pull, so clearing
        /// PlayerPrefs makes previously owned clubs read-only at the next pull.
        /// </summary>
        private string GetOrCreateLocalClientId()
        {
            var existing = PlayerPrefs.GetString("jalritor_local_client_id", string.Empty);
            if (!string.IsNullOrWhiteSpace(existing))
            {
                return existing;
            }

            var generated = Guid.NewGuid().ToString("N");
            PlayerPrefs.SetString("jalritor_local_client_id", generated);
            PlayerPrefs.Save();
            return generated;
        }

        /// <summary>
        /// Marks whichever club is selected now and updates the sync UI to show pending changes.
        /// </summary>
        private void MarkSelectedClubDirty()
        {
            MarkClubDirtySafe(GetSelectedClub());
            UpdateSyncUi();
        }

        /// <summary>
        /// Sets the dirty flag on the given record by reflection, then asks the repository to save
        /// its loaded database without raising DatabaseChanged.
        /// </summary>
        private static void MarkClubDirtySafe(ClubRecord club)
        {
            if (club == null)
            {
                return;
            }

            SetBoolField(club, true, "isDirty", "IsDirty");
            ClubTeamRepository.SaveDatabase(ClubTeamRepository.LoadDatabase(), false);
        }

        /// <summary>
        /// Clears the dirty flag and stamps lastSyncedUtc with the current UTC time as an ISO 8601
        /// round-trip ("o") string, then saves without raising DatabaseChanged.
        /// </summary>
        private static void MarkClubSyncedSafe(ClubRecord club)
        {
            if (club == null)
            {
                return;
            }

            SetBoolField(club, false, "isDirty", "IsDirty");
            var timestamp = DateTime.UtcNow.ToString("o");
            SetStringField(club, timestamp, "lastSyncedUtc", "LastSyncedUtc");
            ClubTeamRepository.SaveDatabase(ClubTeamRepository.LoadDatabase(), false);
        }

        /// <summary>
        /// Tries each name in turn, field before property, and writes the first bool member found;
        /// later names are skipped once one matches.
        /// </summary>
        private static void SetBoolField(object target, bool value, params string[] names)
        {
            if (target == null || names == null)
            {
                return;
            }

            var type = target.GetType();
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    field.SetValue(target, value);
                    return;
                }

                var property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(bool))
                {
                    property.SetValue(target, value, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Same lookup order as SetBoolField, for string members.
        /// </summary>
        private static void SetStringField(object target, string value, params string[] names)
        {
            if (target == null || names == null)
            {
                return;
            }

            var type = target.GetType();
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                {
                    field.SetValue(target, value);
                    return;
                }

                var property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.CanWrite && property.PropertyType == typeof(string))
                {
                    property.SetValue(target, value, null);
                    return;
                }
            }
        }

        /// <summary>
        /// Returns the first bool field or readable bool property matching a name, checking names
        /// in order. False when none match.
        /// </summary>
        private static bool GetBoolField(object target, params string[] names)
        {
            if (target == null || names == null || names.Length == 0)
            {
                return false;
            }

            var type = target.GetType();
            foreach (var name in names)
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                var field = type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(bool))
                {
                    var value = field.GetValue(target);
                    if (value is bool b)
                    {
                        return b;
                    }
                }

                var property = type.GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (property != null && property.PropertyType == typeof(bool) && property.CanRead)
                {
                    var value = property.GetValue(target, null);
                    if (value is bool b)
                    {
                        return b;
                    }
                }
            }

            return false;
        }
        #endregion


        #region Safe UI Helpers

        /// <summary>
        /// Toggles the component's GameObject; null components are skipped.
        /// </summary>
        private static void SetActiveSafe(Component component, bool visible)
        {
            if (component != null && component.gameObject != null)
            {
                component.gameObject.SetActive(visible);
            }
        }

        private static void SetActiveSafe(GameObject target, bool visible)
        {
            if (target != null)
            {
                target.SetActive(visible);
            }
        }

        /// <summary>
        /// Used when no team panel root could be found; toggles the team controls one by one.
        /// </summary>
        private void SetTeamControlsVisible(bool visible)
        {
            SetActiveSafe(teamDropdown, visible);
            SetActiveSafe(teamNameInput, visible);
            SetActiveSafe(teamShortNameInput, visible);
            SetActiveSafe(teamSportDropdown, visible);
            SetActiveSafe(teamActiveToggle, visible);
            SetActiveSafe(teamPlayerCountText, visible);

            SetActiveSafe(newTeamButton, visible);
            SetActiveSafe(editTeamButton, visible);
            SetActiveSafe(saveTeamButton, visible);
            SetActiveSafe(deleteTeamButton, visible);
        }

        private static void SetInteractableSafe(Selectable selectable, bool interactable)
        {
            if (selectable != null)
            {
                selectable.interactable = interactable;
            }
        }

        #endregion Safe UI Helpers
        /// <summary>
        /// Body of the sync POST, serialized by JsonUtility from these public fields.
        /// </summary>
        [Serializable]
        private class ClubSyncPayload
        {
            public ClubRecord club;
            public List<TeamRecord> teams;
            public List<PlayerRecord> players;
            public List<PlayerImageUploadPayload> playerImageUploads;
        }

        /// <summary>
        /// One image in the sync body. bytesBase64 holds the original or re-encoded bytes, and
        /// fileName and contentType follow the encoding actually used.
        /// </summary>
        [Serializable]
        private class PlayerImageUploadPayload
        {
            public string playerId;
            public string fileName;
            public string contentType;
            public string bytesBase64;
        }

        /// <summary>
        /// JsonUtility cannot read a bare top-level array, so the list reply is mapped from an
        /// object holding a "clubs" array.
        /// </summary>
        [Serializable]
        private class RemoteClubListResponse
        {
            public List<RemoteClubSummary> clubs;
        }

        /// <summary>
        /// Only the id is read; JsonUtility ignores any other fields in the list entries.
        /// </summary>
        [Serializable]
        private class RemoteClubSummary
        {
            public string id;
        }

        /// <summary>
        /// Detail reply for one club. ApplyRemoteRecords rewrites the teams' and players' club ids
        /// and ownership fields before storing them.
        /// </summary>
        [Serializable]
        private class RemoteClubDetailsResponse
        {
            public ClubRecord club;
            public List<TeamRecord> teams;
            public List<PlayerRecord> players;
        }

        /// <summary>
        /// Error body shape, such as {"error":"..."}, read by TryParseRemoteErrorMessage.
        /// </summary>
        [Serializable]
        private class RemoteErrorResponse
        {
            public string error;
        }

        /// <summary>
        /// Claim body naming this client as the new owner.
        /// </summary>
        [Serializable]
        private class OwnershipTransferPayload
        {
            public string newOwnerClientId;
        }

        /// <summary>
        /// Form snapshot used to put the panel back after a file dialog or a remote pull.
        /// teamSportIndex indexes _sports.
        /// </summary>
        [Serializable]
        private class PlayerImageBrowseDraft
        {
            public bool isEditingClub;
            public bool isEditingTeam;
            public bool isEditingPlayer;
            public string selectedClubId;
            public string selectedTeamId;
            public string selectedPlayerId;
            public string clubName;
            public string clubCountry;
            public string clubRegion;
            public string clubOwnershipKey;
            public bool clubActive;
            public string teamName;
            public string teamShortName;
            public int teamSportIndex;
            public bool teamActive;
            public string playerFirstName;
            public string playerLastName;
            public string playerDisplayName;
            public string playerImagePath;
            public bool playerActive;
        }
    }
}

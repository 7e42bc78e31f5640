/*
 * Drives a tabbed settings overlay that edits three persisted stores: broadcast settings, camera
 * source configuration and general app settings. Open loads working copies from the stores into
 * the input fields, shows the overlay and picks a tab. SaveAndClose reads the fields back and
 * saves all three, then either closes at once or, when the License tab is active, stays open until
 * a license connector reports a result. One instance is kept in the static Current: Awake destroys
 * later duplicates, and Resolve finds one in the scene or instantiates one from a Resources
 * prefab. Visibility is switched through a CanvasGroup on a resolved visual root, and the RTMP
 * mode dropdown chooses between a typed RTMP URL and one created through the YouTube API.
 */
using System.Collections.Generic;
using System.Threading;
using JalriTor.Beta.Networking;
using JalriTor.Core.YouTube;
using JalriTor.Navigation;
using JalriTor.UI.Sources;
using JalriTor.Video;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Broadcast
{
    public class GlobalSettingsCanvasController : MonoBehaviour
    {
        /// <summary>
        /// Numeric values double as tab indices: they are stored as selectedTabIndex and
        /// defaultTabIndex in global settings and used as defaultTabDropdown positions. MaxTabIndex
        /// must equal the last value (Contact = 7), or clamping will cut tabs off.
        /// </summary>
        public enum SettingsTab
        {
            Live = 0,
            Cameras = 1,
            Mics = 2,
            Social = 3,
            License = 4,
            ClubTeam = 5,
            Highlights = 6,
            Contact = 7
        }

        /// <summary>
        /// Values match the two option positions that InitializeRtmpModeDropdown puts in
        /// rtmpConnectionModeDropdown. GetSelectedRtmpConnectionMode clamps the dropdown value to
        /// 0..1 and casts it to this enum.
        /// </summary>
        private enum RtmpConnectionMode
        {
            StandardRtmp = 0,
            YouTubeRtmp = 1
        }

        /// <summary>
        /// One discovered camera as it appears in the source dropdowns. Label is the option text,
        /// and GetCurrentCameraSelectionUrl maps a selected option back to its Url by exact label
        /// match. That is why CacheDiscoveredCameraChoices gives duplicate labels a URL suffix.
        /// </summary>
        private sealed class CameraChoice
        {
            public string Label;
            public string Url;
        }

        /// <summary>
        /// Upper bound for every clamp of a tab index. With eight tabs, an index of 12 becomes 7
        /// (Contact) and -3 becomes 0 (Live).
        /// </summary>
        private const int MaxTabIndex = 7;
        /// <summary>
        /// First entry in every mic dropdown. AddSelectedMic skips it with a case-insensitive
        /// compare, so this text never reaches preferredMicDevices.
        /// </summary>
        private const string NoMicOption = "None";
        /// <summary>
        /// Floor applied by ConfigureCanvas. A canvas with a higher sortingOrder keeps it, and any
        /// lower one is raised to this value.
        /// </summary>
        private const int OverlaySortingOrder = 15000;

        [Header("Canvas Root")]
        [SerializeField] private Button liveTabButton;
        [SerializeField] private Button camerasTabButton;
        [SerializeField] private Button micsTabButton;
        [SerializeField] private Button socialTabButton;
        [SerializeField] private Button licenseTabButton;
        [SerializeField] private Button clubTeamTabButton;
        [SerializeField] private Button highlightsTabButton;
        [SerializeField] private Button contactTabButton;

        [Header("Tab Roots")]
        [SerializeField] private GameObject liveTabRoot;
        [SerializeField] private GameObject camerasTabRoot;
        [SerializeField] private GameObject micsTabRoot;
        [SerializeField] private GameObject socialTabRoot;
        [SerializeField] private GameObject licenseTabRoot;
        [SerializeField] private GameObject clubTeamTabRoot;
        [SerializeField] private GameObject highlightsTabRoot;
        [SerializeField] private GameObject contactTabRoot;

        /// <summary>
        /// root is only one of several candidates that GetVisualRoot considers, and a child named
        /// "Settings" takes precedence over it. keepVisibleAcrossScenes makes Awake call
        /// DontDestroyOnLoad, and forceScreenSpaceOverlay makes ConfigureCanvas switch every canvas
        /// to screen-space overlay.
        /// </summary>
        [Header("Canvas Root")]
        [SerializeField] private GameObject root;
        [SerializeField] private bool hideOnAwake = true;
        [SerializeField] private bool forceScreenSpaceOverlay = true;
        [SerializeField] private bool keepVisibleAcrossScenes = true;

        [Header("Broadcast Settings")]
        [SerializeField] private TMP_InputField rtmpUrlInput;
        [SerializeField] private TMP_InputField widthInput;
        [SerializeField] private TMP_InputField heightInput;
        [SerializeField] private TMP_InputField fpsInput;
        [SerializeField] private TMP_InputField bitrateInput;
        [SerializeField] private Toggle vFlipToggle;
        [SerializeField] private TMP_Dropdown rtmpConnectionModeDropdown;
        [SerializeField] private GameObject youtubePrivacyStatusRoot;
        [SerializeField] private TMP_Dropdown youtubePrivacyStatusDropdown;
        [SerializeField] private Button connectYouTubeButton;
        [SerializeField] private TMP_Text connectYouTubeStatusText;
        /// <summary>
        /// Used only by ConnectToYouTubeFromBroadcastSettings. A blank title or description falls
        /// back to built-in text there.
        /// </summary>
        [SerializeField] private string defaultYouTubeTitle = "PriveNor Live";
        [TextArea]
        [SerializeField] private string defaultYouTubeDescription = "Live stream from JalriTor";
        /// <summary>
        /// Only reaches the saved settings through GetSelectedYouTubePrivacyStatus, which uses it
        /// as a fallback when no privacy dropdown is assigned.
        /// </summary>
        [SerializeField] private string defaultYouTubePrivacyStatus = "unlisted";

        /// <summary>
        /// At runtime each URL input is hidden and covered by a dropdown cloned in
        /// EnsureCameraSourceDropdown. The name inputs stay editable.
        /// </summary>
        [Header("Video Sources")]
        [SerializeField] private TMP_InputField source1NameInput;
        [SerializeField] private TMP_InputField source1UrlInput;
        [SerializeField] private TMP_InputField source2NameInput;
        [SerializeField] private TMP_InputField source2UrlInput;
        [SerializeField] private TMP_InputField source3NameInput;
        [SerializeField] private TMP_InputField source3UrlInput;

        /// <summary>
        /// Each dropdown lists Microphone.devices after a "None" entry. The picks are saved in
        /// dropdown order as preferredMicDevices.
        /// </summary>
        [Header("Mic Sources")]
        [SerializeField] private TMP_Dropdown micSourceDropdown1;
        [SerializeField] private TMP_Dropdown micSourceDropdown2;
        [SerializeField] private TMP_Dropdown micSourceDropdown3;
        [SerializeField] private Button refreshMicsButton;

        [Header("Camera Discovery")]
        [SerializeField] private Button discoverIpCamerasButton;

        [Header("Social")]
        [SerializeField] private TMP_InputField socialYouTubeInput;
        [SerializeField] private TMP_InputField socialFacebookInput;
        [SerializeField] private TMP_InputField socialInstagramInput;
        [SerializeField] private TMP_InputField socialWebsiteInput;

        [Header("License")]
        [SerializeField] private TMP_InputField licenseKeyInput;
        [SerializeField] private TMP_Text licenseStatusValue;
        [SerializeField] private TMP_InputField licenseApiBaseUrlInput;
        [SerializeField] private TMP_InputField licenseFallbackKeysUrlInput;

        [Header("Club / Team Manager")]
        [SerializeField] private TMP_InputField clubTeamApiBaseUrlInput;
        /// <summary>
        /// Shown only while the ClubTeam tab is active. SaveGlobalFieldsFromUi pushes the saved API
        /// base URL to it.
        /// </summary>
        [SerializeField] private JalriTor.UI.ClubTeam.ClubTeamManagerController clubTeamManagerController;

        /// <summary>
        /// When useLastViewedTab is on, Open starts on the last tab shown (selectedTabIndex). When
        /// it is off, Open starts on defaultTabIndex.
        /// </summary>
        [Header("Tab Preference")]
        [SerializeField] private Toggle useLastViewedTabToggle;
        [SerializeField] private TMP_Dropdown defaultTabDropdown;

        [Header("Buttons")]
        [SerializeField] private Button saveButton;
        [SerializeField] private Button closeButton;

        [Header("Optional Sync")]
        [SerializeField] private SourceQuickSelectController sourceQuickSelectController;

        [Header("Status")]
        [SerializeField] private TMP_Text statusText;

        /// <summary>
        /// The single live instance. Awake and Resolve set it. OnDestroy clears it only when it
        /// still points at the instance being destroyed.
        /// </summary>
        public static GlobalSettingsCanvasController Current { get; private set; }

        /// <summary>
        /// Working copies filled by Open. Edits go into these, and SaveAndClose writes them back to
        /// their stores.
        /// </summary>
        private BroadcastSettings _loadedBroadcastSettings;
        private SourceConfigData _loadedSourceConfig;
        private GlobalSettingsData _loadedGlobalSettings;
        /// <summary>
        /// Last tab passed to ShowTab. SaveAndClose branches on it, and it is stored as
        /// selectedTabIndex.
        /// </summary>
        private SettingsTab _activeTab = SettingsTab.Live;
        /// <summary>
        /// Callbacks supplied to Open. CloseInternal clears both, so a later close never fires
        /// callbacks from an earlier Open.
        /// </summary>
        private System.Action<BroadcastSettings> _onSaved;
        private System.Action _onClosed;

        /// <summary>
        /// _licenseConnector is the connector whose OnLicenseValidated event is currently
        /// subscribed. _waitingForLicenseResult makes the handler ignore results that were not
        /// requested by BeginLicenseValidationFromSettings, and CloseInternal resets it.
        /// </summary>
        private Connector _licenseConnector;
        private bool _waitingForLicenseResult;
        private YouTubeApi _youtubeApi;
        /// <summary>
        /// Each new discovery or YouTube attempt cancels and disposes the previous source before
        /// creating a new one. OnDestroy cancels both.
        /// </summary>
        private CancellationTokenSource _youtubeConnectCts;
        private CancellationTokenSource _cameraDiscoveryCts;
        /// <summary>
        /// Resolved once by GetVisualRoot and reused afterwards, so later hierarchy changes are not
        /// picked up.
        /// </summary>
        private GameObject _resolvedVisualRoot;
        private TMP_Text _discoverIpCamerasButtonText;
        /// <summary>
        /// Blocks a second scan while one is running, and decides the discovery button's label and
        /// interactable state.
        /// </summary>
        private bool _cameraDiscoveryInProgress;
        /// <summary>
        /// Created at runtime by cloning a template dropdown; these are not serialized references.
        /// </summary>
        private TMP_Dropdown _source1CameraDropdown;
        private TMP_Dropdown _source2CameraDropdown;
        private TMP_Dropdown _source3CameraDropdown;
        /// <summary>
        /// Set while RefreshCameraSourceDropdowns rebuilds options, so any value change reported
        /// during the rebuild does not re-enter the refresh.
        /// </summary>
        private bool _suppressCameraDropdownCallbacks;
        /// <summary>
        /// Discovery order after filtering. AutoAssignDiscoveredCameras maps its first three
        /// entries onto the three sources.
        /// </summary>
        private readonly List<CameraChoice> _discoveredCameraChoices = new List<CameraChoice>();
        /// <summary>
        /// When true, the next RefreshCameraSourceDropdowns takes URLs from _loadedSourceConfig
        /// rather than from what the dropdowns show. LoadSourceFields and
        /// AutoAssignDiscoveredCameras set it, and the refresh clears it at the end.
        /// </summary>
        private bool _forceCameraSelectionFromConfig;

        /// <summary>
        /// With a CanvasGroup, "open" means alpha above 0.99 and raycasts blocked, which is exactly
        /// what SetVisible(true) sets. Without a group it falls back to activeInHierarchy. Because
        /// EnsureVisualRootReady adds a group, that fallback matters only before it has run.
        /// </summary>
        public bool IsOpen
        {
            get
            {
                GameObject visualRoot = GetVisualRoot();
                if (visualRoot == null)
                {
                    return false;
                }

                CanvasGroup group = visualRoot.GetComponent<CanvasGroup>();
                return group != null ? group.alpha > 0.99f && group.blocksRaycasts : visualRoot.activeInHierarchy;
            }
        }

        private void Awake()
        {
            // The duplicate returns before any binding, so only the surviving instance wires the
            // UI.
            if (Current != null && Current != this)
            {
                Destroy(gameObject);
                return;
            }

            Current = this;

            // The instance then survives scene loads; Resolve returns it through Current.
            if (keepVisibleAcrossScenes)
            {
                DontDestroyOnLoad(gameObject);
            }

            // Each button gets a closure with its own tab value.
            BindTabButton(liveTabButton, SettingsTab.Live);
            BindTabButton(camerasTabButton, SettingsTab.Cameras);
            BindTabButton(micsTabButton, SettingsTab.Mics);
            BindTabButton(socialTabButton, SettingsTab.Social);
            BindTabButton(licenseTabButton, SettingsTab.License);
            BindTabButton(clubTeamTabButton, SettingsTab.ClubTeam);
            BindTabButton(highlightsTabButton, SettingsTab.Highlights);
            BindTabButton(contactTabButton, SettingsTab.Contact);

            // RemoveAllListeners drops runtime listeners added earlier, so each button ends up
            // with exactly one handler from this class.
            if (saveButton != null)
            {
                saveButton.onClick.RemoveAllListeners();
                saveButton.onClick.AddListener(SaveAndClose);
            }
            if (closeButton != null)
            {
                closeButton.onClick.RemoveAllListeners();
                closeButton.onClick.AddListener(CloseOnly);
            }
            if (refreshMicsButton != null)
            {
                refreshMicsButton.onClick.RemoveAllListeners();
                refreshMicsButton.onClick.AddListener(RefreshMicDropdowns);
            }
            if (connectYouTubeButton != null)
            {
                connectYouTubeButton.onClick.RemoveAllListeners();
                connectYouTubeButton.onClick.AddListener(HandleRtmpConnectionAction);
            }
            if (rtmpConnectionModeDropdown != null)
            {
                ConfigureRtmpConnectionModeDropdown();
                rtmpConnectionModeDropdown.onValueChanged.RemoveAllListeners();
                rtmpConnectionModeDropdown.onValueChanged.AddListener(_ => RefreshRtmpModeUi());
            }

            // Fixers go on before the camera dropdowns are cloned. A clone made from
            // micSourceDropdown1 then already carries the component, and InstallDropdownRectFixer
            // skips it.
            InstallDropdownRectFixers();
            EnsureCameraDiscoveryButton();
            EnsureCameraSourceDropdowns();

            // The privacy options must exist before Open selects a saved status in them.
            // ResolveOrCreate may yield null; each YouTube action retries the lookup.
            InitializeYouTubePrivacyDropdown();
            _youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            InitializeRtmpModeDropdown();

            // InitializeRtmpModeDropdown removes every listener, including the one added above, so
            // the mode dropdown is bound here afterwards. This must stay after that call.
            // OnRtmpModeChanged also toggles the URL field's read-only state before refreshing the
            // mode UI.
            if (rtmpConnectionModeDropdown != null)
            {
                rtmpConnectionModeDropdown.onValueChanged.RemoveAllListeners();
                rtmpConnectionModeDropdown.onValueChanged.AddListener(OnRtmpModeChanged);
            }

            // The root is activated and given a CanvasGroup first. hideOnAwake then only sets
            // alpha to 0 and turns off raycasts, so the UI stays active but invisible and IsOpen
            // reports false.
            EnsureVisualRootReady();
            if (hideOnAwake)
            {
                SetVisible(false);
            }
            else
            {
                SetVisible(true);
            }
        }

        /// <summary>
        /// Runs on every enable, so the visual root is reactivated and its canvases are
        /// reconfigured each time the object is enabled again.
        /// </summary>
        private void OnEnable()
        {
            EnsureVisualRootReady();
        }

        /// <summary>
        /// Unsubscribes from the license connector so its event no longer points at this object,
        /// and cancels any pending discovery or YouTube connection token.
        /// </summary>
        private void OnDestroy()
        {
            UnhookLicenseConnector();
            if (_youtubeConnectCts != null)
            {
                _youtubeConnectCts.Cancel();
                _youtubeConnectCts.Dispose();
                _youtubeConnectCts = null;
            }
            if (_cameraDiscoveryCts != null)
            {
                _cameraDiscoveryCts.Cancel();
                _cameraDiscoveryCts.Dispose();
                _cameraDiscoveryCts = null;
            }
            if (Current == this)
            {
                Current = null;
            }
        }

        /// <summary>
        /// Lookup order is Current, then a scene search (inactive objects only when includeInactive
        /// is true), then a "GlobalSettingsCanvas" prefab from Resources. It returns null if the
        /// prefab is missing or has no controller, and in the latter case the instance is destroyed
        /// again.
        /// </summary>
        public static GlobalSettingsCanvasController Resolve(bool includeInactive = true)
        {
            if (Current != null)
            {
                return Current;
            }

            GlobalSettingsCanvasController existing = includeInactive
                ? FindFirstObjectByType<GlobalSettingsCanvasController>(FindObjectsInactive.Include)
                : FindFirstObjectByType<GlobalSettingsCanvasController>();

            if (existing != null)
            {
                Current = existing;
                return Current;
            }

            Debug.Log("[GlobalSettingsCanvasController] No canvas found. Creating one from Resources/GlobalSettingsCanvas.");

            var prefab = Resources.Load<GameObject>("GlobalSettingsCanvas");
            if (prefab == null)
            {
                Debug.LogError("[GlobalSettingsCanvasController] GlobalSettingsCanvas prefab not found at Resources/GlobalSettingsCanvas.");
                return null;
            }

            GameObject instance = Instantiate(prefab);
            // The component is read directly so Current is set even when the instance's Awake has
            // not run, as happens with a prefab saved inactive.
            Current = instance.GetComponent<GlobalSettingsCanvasController>();
            if (Current == null)
            {
                Debug.LogError("[GlobalSettingsCanvasController] Instantiated prefab is missing GlobalSettingsCanvasController.");
                Destroy(instance);
                return null;
            }

            return Current;
        }

        /// <summary>
        /// Passes no preferred tab, so the opening tab comes from the saved tab preference.
        /// </summary>
        public void Open(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, null);
        }

        /// <summary>
        /// Step order matters. The sources are padded to three before the field loaders index
        /// sources[0..2]. Mic dropdowns are refreshed after _loadedBroadcastSettings is set because
        /// they read from it. The RTMP mode is synced from the loaded settings before its UI is
        /// refreshed. The opening tab is resolved from the saved preference before ShowTab
        /// overwrites selectedTabIndex.
        /// </summary>
        public void Open(BroadcastSettings currentSettings, System.Action<BroadcastSettings> onSaved, System.Action onClosed, SettingsTab? preferredTab)
        {
            _onSaved = onSaved;
            _onClosed = onClosed;

            // A null currentSettings means the stored broadcast settings are loaded instead.
            _loadedBroadcastSettings = BroadcastSettingsStore.Clone(currentSettings ?? BroadcastSettingsStore.Load());
            _loadedSourceConfig = SourceConfigStore.Load();
            _loadedGlobalSettings = GlobalSettingsStore.Clone(GlobalSettingsStore.Load());
            EnsureThreeSources(_loadedSourceConfig);

            LoadBroadcastFields(_loadedBroadcastSettings);
            LoadSourceFields(_loadedSourceConfig);
            RefreshMicDropdowns();
            LoadGlobalFields(_loadedGlobalSettings);
            SyncRtmpModeFromSettings();
            RefreshRtmpModeUi();
            EnsureCameraDiscoveryButton();
            EnsureCameraSourceDropdowns();
            RefreshCameraDiscoveryButtonUi();
            SetVisible(true);
            ShowTab(preferredTab ?? ResolveOpeningTab(_loadedGlobalSettings));
            // Replaces the "{tab} settings loaded." message that ShowTab just wrote.
            SetStatus("Global settings loaded.");
        }

        /// <summary>
        /// Inputs are committed first so a field still being edited is read with its final text.
        /// All three stores are written before the tab check. On the License tab the window stays
        /// open, and _onSaved fires only when HandleSettingsLicenseValidated receives an approval.
        /// An empty key or a missing connector leaves the window open with its callbacks still set.
        /// </summary>
        public void SaveAndClose()
        {
            CommitSettingsInputs();

            BroadcastSettings broadcast = BuildSettingsFromFields();
            SaveSourceConfigFromFields();
            SaveGlobalFieldsFromUi();
            BroadcastSettingsStore.Save(broadcast);
            if (_loadedGlobalSettings != null)
            {
                GlobalSettingsStore.Save(_loadedGlobalSettings);
            }
            // Refreshes the working copy so a later license approval passes the settings that were
            // just saved.
            _loadedBroadcastSettings = BroadcastSettingsStore.Clone(broadcast);
            // Runs after SourceConfigStore.Save so the quick-select controller reloads the newly
            // written sources.
            ApplyUpdatedSourceSelectionToSourceQuickSelect();

            if (_activeTab == SettingsTab.License)
            {
                BeginLicenseValidationFromSettings();
                return;
            }

            SetStatus("Global settings saved.");
            // Reports the save through _onSaved only, then closes with invokeClosed false, so a
            // save and a plain close reach callers through different callbacks.
            _onSaved?.Invoke(BroadcastSettingsStore.Clone(broadcast));
            CloseInternal(invokeClosed: false);
        }

        private void CommitSettingsInputs()
        {
            CommitInput(rtmpUrlInput);
            CommitInput(widthInput);
            CommitInput(heightInput);
            CommitInput(fpsInput);
            CommitInput(bitrateInput);
            CommitInput(source1NameInput);
            CommitInput(source1UrlInput);
            CommitInput(source2NameInput);
            CommitInput(source2UrlInput);
            CommitInput(source3NameInput);
            CommitInput(source3UrlInput);
            CommitInput(socialYouTubeInput);
            CommitInput(socialFacebookInput);
            CommitInput(socialInstagramInput);
            CommitInput(socialWebsiteInput);
            CommitInput(licenseKeyInput);
            CommitInput(licenseApiBaseUrlInput);
            CommitInput(licenseFallbackKeysUrlInput);
            CommitInput(clubTeamApiBaseUrlInput);
        }

        /// <summary>
        /// ForceLabelUpdate refreshes the field's displayed text, and deactivating a focused field
        /// ends its edit session before the text is read.
        /// </summary>
        private static void CommitInput(TMP_InputField input)
        {
            if (input == null)
            {
                return;
            }

            input.ForceLabelUpdate();

            if (input.isFocused)
            {
                input.DeactivateInputField();
            }
        }

        /// <summary>
        /// The only close path that invokes _onClosed.
        /// </summary>
        public void CloseOnly()
        {
            SetStatus("Global settings closed.");
            CloseInternal(invokeClosed: true);
        }

        /// <summary>
        /// Clearing the waiting flag and unhooking the connector first makes a late license result
        /// after closing do nothing. _onClosed is copied to a local before both callbacks are
        /// cleared, so the callback can call Open again and register new callbacks without having
        /// them wiped.
        /// </summary>
        private void CloseInternal(bool invokeClosed)
        {
            _waitingForLicenseResult = false;
            UnhookLicenseConnector();

            SetVisible(false);

            // Lets the global menu controller, if one exists, update its UI once the overlay is
            // hidden.
            GlobalDropdownMenuController.Current?.RefreshMenuUi();

            var callback = _onClosed;
            _onSaved = null;
            _onClosed = null;

            if (invokeClosed)
            {
                callback?.Invoke();
            }
        }

        /// <summary>
        /// Precedence is the cached value, then a direct child named "Settings", then root if it is
        /// not the controller's own object, then the child inferred from the wired controls, then
        /// root, and finally the controller's object. Whatever is chosen is cached for the object's
        /// lifetime.
        /// </summary>
        private GameObject GetVisualRoot()
        {
            if (_resolvedVisualRoot != null)
            {
                return _resolvedVisualRoot;
            }

            Transform settingsRoot = transform.Find("Settings");
            if (settingsRoot != null)
            {
                _resolvedVisualRoot = settingsRoot.gameObject;
                return _resolvedVisualRoot;
            }

            if (root != null && root != gameObject)
            {
                _resolvedVisualRoot = root;
                return _resolvedVisualRoot;
            }

            GameObject inferredSharedPageRoot = InferSharedCanvasPageRoot();
            _resolvedVisualRoot = inferredSharedPageRoot != null
                ? inferredSharedPageRoot
                : root != null
                    ? root
                    : gameObject;
            return _resolvedVisualRoot;
        }

        /// <summary>
        /// Maps each wired tab root and button to its top-level child under the controller and
        /// returns the child that occurs most often. For example, if five tab roots sit under child
        /// A and save, close and status sit under child B, A scores 5 against 3 and wins. On a tie
        /// the first candidate in the list wins. With no candidates it returns null.
        /// </summary>
        private GameObject InferSharedCanvasPageRoot()
        {
            if (transform == null)
            {
                return null;
            }

            List<Transform> candidates = new List<Transform>();
            AddTopChildCandidate(candidates, liveTabRoot);
            AddTopChildCandidate(candidates, camerasTabRoot);
            AddTopChildCandidate(candidates, micsTabRoot);
            AddTopChildCandidate(candidates, socialTabRoot);
            AddTopChildCandidate(candidates, licenseTabRoot);
            AddTopChildCandidate(candidates, clubTeamTabRoot);
            AddTopChildCandidate(candidates, highlightsTabRoot);
            AddTopChildCandidate(candidates, contactTabRoot);
            AddTopChildCandidate(candidates, saveButton != null ? saveButton.gameObject : null);
            AddTopChildCandidate(candidates, closeButton != null ? closeButton.gameObject : null);
            AddTopChildCandidate(candidates, statusText != null ? statusText.gameObject : null);

            Transform winningRoot = null;
            int winningScore = 0;
            // Each candidate's score is the number of list entries equal to it, so repeated
            // entries are simply counted again.
            for (int i = 0; i < candidates.Count; i++)
            {
                Transform candidateRoot = candidates[i];
                if (candidateRoot == null)
                {
                    continue;
                }

                int score = 0;
                for (int j = 0; j < candidates.Count; j++)
                {
                    if (candidates[j] == candidateRoot)
                    {
                        score++;
                    }
                }

                if (score > winningScore)
                {
                    winningRoot = candidateRoot;
                    winningScore = score;
                }
            }

            return winningRoot != null ? winningRoot.gameObject : null;
        }

        private void AddTopChildCandidate(List<Transform> candidates, GameObject source)
        {
            if (source == null)
            {
                return;
            }

            Transform candidate = FindTopChildUnderController(source.transform);
            if (candidate != null)
            {
                candidates.Add(candidate);
            }
        }

        /// <summary>
        /// Walks up the parents until it reaches the controller and returns the last node before
        /// it. For Controller/Page/LiveTab/Panel it returns Page. It returns null when the target
        /// is not below the controller. A target that is the controller itself comes back
        /// unchanged.
        /// </summary>
        private Transform FindTopChildUnderController(Transform target)
        {
            if (target == null)
            {
                return null;
            }

            Transform controllerTransform = transform;
            Transform current = target;
            Transform topChild = target;

            while (current != null && current != controllerTransform)
            {
                topChild = current;
                current = current.parent;
            }

            if (current != controllerTransform)
            {
                return null;
            }

            return topChild;
        }

        /// <summary>
        /// Visibility is driven by CanvasGroup alpha, so both the controller object and the visual
        /// root are kept active; a deactivated root could never be shown. Canvases are gathered
        /// including inactive ones, so panels of hidden tabs are configured too.
        /// </summary>
        private void EnsureVisualRootReady()
        {
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            GameObject visualRoot = GetVisualRoot();
            if (visualRoot == null)
            {
                return;
            }

            if (!visualRoot.activeSelf)
            {
                visualRoot.SetActive(true);
            }

            if (visualRoot.GetComponent<CanvasGroup>() == null)
            {
                visualRoot.AddComponent<CanvasGroup>();
            }

            // Includes a Canvas on the visual root itself, since GetComponentsInChildren also
            // searches the object it is called on.
            Canvas[] canvases = visualRoot.GetComponentsInChildren<Canvas>(true);
            for (int i = 0; i < canvases.Length; i++)
            {
                ConfigureCanvas(canvases[i]);
            }
        }

        /// <summary>
        /// SetAsLastSibling puts the root after its siblings so it draws on top of them. Hiding
        /// sets alpha 0 and turns off interactable and blocksRaycasts, so the invisible overlay
        /// does not swallow clicks.
        /// </summary>
        private void SetVisible(bool visible)
        {
            EnsureVisualRootReady();

            GameObject visualRoot = GetVisualRoot();
            if (visualRoot == null)
            {
                return;
            }

            if (visible)
            {
                visualRoot.transform.SetAsLastSibling();
            }

            CanvasGroup group = visualRoot.GetComponent<CanvasGroup>();
            if (group == null)
            {
                group = visualRoot.AddComponent<CanvasGroup>();
            }

            group.alpha = visible ? 1f : 0f;
            group.interactable = visible;
            group.blocksRaycasts = visible;

            Canvas rootCanvas = visualRoot.GetComponent<Canvas>();
            if (rootCanvas != null)
            {
                ConfigureCanvas(rootCanvas);
            }

            Canvas[] canvases = visualRoot.GetComponentsInChildren<Canvas>(true);
            for (int i = 0; i < canvases.Length; i++)
            {
                ConfigureCanvas(canvases[i]);
            }
        }

        /// <summary>
        /// overrideSorting lets nested canvases use their own sortingOrder. Taking the Max means an
        /// order of 0 becomes 15000 while 20000 stays as it is. In overlay mode the world camera is
        /// cleared because screen-space overlay does not use one.
        /// </summary>
        private void ConfigureCanvas(Canvas canvas)
        {
            if (canvas == null)
            {
                return;
            }

            canvas.enabled = true;
            canvas.overrideSorting = true;
            canvas.sortingOrder = Mathf.Max(canvas.sortingOrder, OverlaySortingOrder);

            if (forceScreenSpaceOverlay)
            {
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.worldCamera = null;
                canvas.planeDistance = 100f;
            }
        }

        private void InstallDropdownRectFixers()
        {
            InstallDropdownRectFixer(rtmpConnectionModeDropdown);
            InstallDropdownRectFixer(youtubePrivacyStatusDropdown);
            InstallDropdownRectFixer(defaultTabDropdown);
            InstallDropdownRectFixer(micSourceDropdown1);
            InstallDropdownRectFixer(micSourceDropdown2);
            InstallDropdownRectFixer(micSourceDropdown3);
        }

        /// <summary>
        /// Adds at most one fixer component per dropdown.
        /// </summary>
        private static void InstallDropdownRectFixer(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
            {
                return;
            }

            if (dropdown.GetComponent<SettingsDropdownListRectFixer>() == null)
            {
                dropdown.gameObject.AddComponent<SettingsDropdownListRectFixer>();
            }
        }

        /// <summary>
        /// Captures tab per call, so each button's closure keeps its own value.
        /// </summary>
        private void BindTabButton(Button button, SettingsTab tab)
        {
            if (button == null)
            {
                return;
            }

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => ShowTab(tab));
        }

        /// <summary>
        /// Called from Awake, Open and at the start of each scan. Rebinding after
        /// RemoveAllListeners keeps a single handler. The button label is cached so
        /// RefreshCameraDiscoveryButtonUi can change its text.
        /// </summary>
        private void EnsureCameraDiscoveryButton()
        {
            if (discoverIpCamerasButton == null)
            {
                return;
            }

            _discoverIpCamerasButtonText = discoverIpCamerasButton.GetComponentInChildren<TMP_Text>(true);
            discoverIpCamerasButton.onClick.RemoveAllListeners();
            discoverIpCamerasButton.onClick.AddListener(OnDiscoverIpCamerasPressed);
            RefreshCameraDiscoveryButtonUi();
        }

        /// <summary>
        /// Creates any missing dropdowns, then repopulates all three from the current selections.
        /// </summary>
        private void EnsureCameraSourceDropdowns()
        {
            _source1CameraDropdown = EnsureCameraSourceDropdown(_source1CameraDropdown, source1UrlInput, "Source1CameraDropdown", 0);
            _source2CameraDropdown = EnsureCameraSourceDropdown(_source2CameraDropdown, source2UrlInput, "Source2CameraDropdown", 1);
            _source3CameraDropdown = EnsureCameraSourceDropdown(_source3CameraDropdown, source3UrlInput, "Source3CameraDropdown", 2);
            RefreshCameraSourceDropdowns();
        }

        /// <summary>
        /// Returns existing unchanged if the dropdown already exists or there is no URL input.
        /// Otherwise it clones micSourceDropdown1 (or defaultTabDropdown) into the URL field's
        /// parent at the field's sibling index and copies the field's anchors, pivot, position,
        /// size and scale so the clone covers the field exactly. The field is then hidden. The
        /// template's options are replaced later by PopulateCameraDropdown.
        /// </summary>
        private TMP_Dropdown EnsureCameraSourceDropdown(TMP_Dropdown existing, TMP_InputField sourceInput, string objectName, int sourceIndex)
        {
            if (existing != null || sourceInput == null)
            {
                return existing;
            }

            TMP_Dropdown template = micSourceDropdown1 != null ? micSourceDropdown1 : defaultTabDropdown;
            if (template == null)
            {
                return null;
            }

            // worldPositionStays is false, so the layout values copied below apply in the parent's
            // local space.
            GameObject cloneObject = Instantiate(template.gameObject, sourceInput.transform.parent, false);
            cloneObject.name = objectName;
            cloneObject.transform.SetSiblingIndex(sourceInput.transform.GetSiblingIndex());

            RectTransform cloneRect = cloneObject.GetComponent<RectTransform>();
            RectTransform sourceRect = sourceInput.GetComponent<RectTransform>();
            if (cloneRect != null && sourceRect != null)
            {
                cloneRect.anchorMin = sourceRect.anchorMin;
                cloneRect.anchorMax = sourceRect.anchorMax;
                cloneRect.pivot = sourceRect.pivot;
                cloneRect.anchoredPosition = sourceRect.anchoredPosition;
                cloneRect.sizeDelta = sourceRect.sizeDelta;
                cloneRect.localScale = sourceRect.localScale;
            }

            sourceInput.gameObject.SetActive(false);

            TMP_Dropdown dropdown = cloneObject.GetComponent<TMP_Dropdown>();
            if (dropdown == null)
            {
                return null;
            }

            dropdown.onValueChanged.RemoveAllListeners();
            // Any user pick triggers a full refresh, which removes the picked camera from the
            // other two lists.
            dropdown.onValueChanged.AddListener(_ => OnCameraSourceDropdownChanged(sourceIndex));
            InstallDropdownRectFixer(dropdown);
            return dropdown;
        }

        /// <summary>
        /// Programmatic option changes during RefreshCameraSourceDropdowns arrive while the
        /// suppress flag is set and are ignored, which prevents recursion.
        /// </summary>
        private void OnCameraSourceDropdownChanged(int sourceIndex)
        {
            if (_suppressCameraDropdownCallbacks)
            {
                return;
            }

            RefreshCameraSourceDropdowns();
        }

        /// <summary>
        /// The button is disabled while a scan runs, and its label shows that a search is in
        /// progress.
        /// </summary>
        private void RefreshCameraDiscoveryButtonUi()
        {
            if (discoverIpCamerasButton != null)
            {
                discoverIpCamerasButton.interactable = !_cameraDiscoveryInProgress;
            }

            if (_discoverIpCamerasButtonText != null)
            {
                _discoverIpCamerasButtonText.text = _cameraDiscoveryInProgress
                    ? "Searching Cameras..."
                    : "Search for Cameras";
            }
        }

        /// <summary>
        /// async void, so every exception is caught inside and reported through the status line.
        /// The in-progress flag and the disabled button block a second scan. The finally block
        /// always clears the flag and restores the button, whether the scan succeeds, fails or is
        /// cancelled.
        /// </summary>
        private async void OnDiscoverIpCamerasPressed()
        {
            if (_cameraDiscoveryInProgress)
            {
                return;
            }

            EnsureCameraDiscoveryButton();
            _cameraDiscoveryInProgress = true;
            RefreshCameraDiscoveryButtonUi();
            SetStatus("Searching for IP cameras...");

            // Any earlier scan's token is cancelled before a new source is created, so only the
            // newest scan can finish normally.
            _cameraDiscoveryCts?.Cancel();
            _cameraDiscoveryCts?.Dispose();
            _cameraDiscoveryCts = new CancellationTokenSource();

            try
            {
                // Unity's synchronization context resumes this method on the main thread, so the
                // UI updates after the await run where Unity allows them.
                var results = await Networking.IpCameraDiscoveryService.DiscoverAsync(_cameraDiscoveryCts.Token);
                CacheDiscoveredCameraChoices(results);
                // Order matters: auto-assign sets the force flag, so the refresh that follows
                // shows the newly assigned URLs instead of the old dropdown picks.
                AutoAssignDiscoveredCameras();
                RefreshCameraSourceDropdowns();
                LogDiscoveredCameras(results);
                // The message checks the raw result count, including entries that the filters left
                // out of the choices.
                SetStatus(results.Count > 0
                    ? "Search cameras completed."
                    : "No cameras discovered. See Console for scan details. Check Windows Firewall/private-network access and camera permissions.");
            }
            catch (System.OperationCanceledException)
            {
                Debug.Log("[GlobalSettings] IP camera discovery cancelled.");
                SetStatus("IP camera discovery cancelled.");
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                SetStatus("IP camera discovery failed. Check Console.");
            }
            finally
            {
                _cameraDiscoveryInProgress = false;
                RefreshCameraDiscoveryButtonUi();
            }
        }

        /// <summary>
        /// Clearing the list first makes each scan replace the previous choices; null results leave
        /// the list empty. URLs are trimmed, and blank ones, ONVIF control endpoints and
        /// case-insensitive duplicates are dropped. A repeated label gets " - " plus the shortened
        /// URL, so two streams found on host H by method M become "H (M)" and "H (M) - " followed
        /// by the second URL.
        /// </summary>
        private void CacheDiscoveredCameraChoices(IReadOnlyList<Networking.IpCameraDiscoveryService.CameraEndpoint> results)
        {
            _discoveredCameraChoices.Clear();
            if (results == null)
            {
                return;
            }

            var urlSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var labelSet = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < results.Count; i++)
            {
                Networking.IpCameraDiscoveryService.CameraEndpoint item = results[i];
                if (item == null || string.IsNullOrWhiteSpace(item.Url))
                {
                    continue;
                }

                string normalizedUrl = item.Url.Trim();
                if (LooksLikeOnvifControlEndpoint(normalizedUrl))
                {
                    continue;
                }
                if (!urlSet.Add(normalizedUrl))
                {
                    continue;
                }

                string label = BuildCameraChoiceLabel(item);
                if (!labelSet.Add(label))
                {
                    label = label + " - " + SummarizeCameraUrl(normalizedUrl);
                }

                _discoveredCameraChoices.Add(new CameraChoice
                {
                    Url = normalizedUrl,
                    Label = label
                });
            }
        }

        /// <summary>
        /// URLs containing "/onvif/" or "device_service" (case-insensitive) are treated as ONVIF
        /// control endpoints rather than stream URLs, and CacheDiscoveredCameraChoices leaves them
        /// out.
        /// </summary>
        private static bool LooksLikeOnvifControlEndpoint(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return url.IndexOf("/onvif/", System.StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("device_service", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Uses the host when there is one, otherwise the URL, and appends the discovery method in
        /// parentheses. Host "cam-a" with method "RTSP" gives "cam-a (RTSP)"; an endpoint with
        /// neither host nor method gives the bare URL.
        /// </summary>
        private static string BuildCameraChoiceLabel(Networking.IpCameraDiscoveryService.CameraEndpoint item)
        {
            string method = item.DiscoveryMethod ?? string.Empty;
            string host = item.HostAddress ?? string.Empty;
            string label = !string.IsNullOrWhiteSpace(host) ? host : (item.Url ?? string.Empty);

            if (!string.IsNullOrWhiteSpace(method))
            {
                label = label + " (" + method + ")";
            }

            return label;
        }

        /// <summary>
        /// Does nothing before Open has loaded a source config. The current URL for each slot comes
        /// from the config when the force flag is set, otherwise from the dropdown's pick with the
        /// config URL as fallback. Each dropdown is then rebuilt without the other two slots' URLs,
        /// and the results are written back to the config.
        /// </summary>
        private void RefreshCameraSourceDropdowns()
        {
            if (_loadedSourceConfig == null)
            {
                return;
            }

            EnsureThreeSources(_loadedSourceConfig);
            string current1;
            string current2;
            string current3;

            if (_forceCameraSelectionFromConfig)
            {
                current1 = _loadedSourceConfig.sources[0].url ?? string.Empty;
                current2 = _loadedSourceConfig.sources[1].url ?? string.Empty;
                current3 = _loadedSourceConfig.sources[2].url ?? string.Empty;
            }
            else
            {
                current1 = GetCurrentCameraSelectionUrl(0, _loadedSourceConfig.sources[0].url);
                current2 = GetCurrentCameraSelectionUrl(1, _loadedSourceConfig.sources[1].url);
                current3 = GetCurrentCameraSelectionUrl(2, _loadedSourceConfig.sources[2].url);
            }
            // Slot priority is 1 over 2 over 3. If all three hold URL U, slot 1 keeps U and slots
            // 2 and 3 become empty.
            NormalizeDistinctCameraSelections(ref current1, ref current2, ref current3);

            _suppressCameraDropdownCallbacks = true;
            try
            {
                PopulateCameraDropdown(_source1CameraDropdown, current1, current2, current3);
                PopulateCameraDropdown(_source2CameraDropdown, current2, current1, current3);
                PopulateCameraDropdown(_source3CameraDropdown, current3, current1, current2);
            }
            finally
            {
                _suppressCameraDropdownCallbacks = false;
            }

            // Re-reads each dropdown, or falls back to the computed URL when a dropdown is
            // missing, so the config matches what is displayed.
            _loadedSourceConfig.sources[0].url = GetCurrentCameraSelectionUrl(0, current1);
            _loadedSourceConfig.sources[1].url = GetCurrentCameraSelectionUrl(1, current2);
            _loadedSourceConfig.sources[2].url = GetCurrentCameraSelectionUrl(2, current3);
            _forceCameraSelectionFromConfig = false;
        }

        /// <summary>
        /// Overwrites all three sources with the first three discovered choices in order. With only
        /// two cameras, sources 1 and 2 get them and source 3's URL and label are set to empty. The
        /// change stays in memory until SaveSourceConfigFromFields writes it. The config is loaded
        /// first if discovery ran before Open.
        /// </summary>
        private void AutoAssignDiscoveredCameras()
        {
            if (_loadedSourceConfig == null)
            {
                _loadedSourceConfig = SourceConfigStore.Load();
            }

            EnsureThreeSources(_loadedSourceConfig);

            for (int i = 0; i < 3; i++)
            {
                var source = _loadedSourceConfig.sources[i];
                CameraChoice choice = i < _discoveredCameraChoices.Count ? _discoveredCameraChoices[i] : null;
                source.url = choice?.Url ?? string.Empty;
                source.sourceLabel = choice?.Label ?? string.Empty;
            }

            _forceCameraSelectionFromConfig = true;
        }

        /// <summary>
        /// Comparisons ignore case. A blank slot never clears another slot, so two empty slots are
        /// allowed.
        /// </summary>
        private static void NormalizeDistinctCameraSelections(ref string current1, ref string current2, ref string current3)
        {
            if (!string.IsNullOrWhiteSpace(current1)
                && string.Equals(current1, current2, System.StringComparison.OrdinalIgnoreCase))
            {
                current2 = string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(current1)
                && string.Equals(current1, current3, System.StringComparison.OrdinalIgnoreCase))
            {
                current3 = string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(current2)
                && string.Equals(current2, current3, System.StringComparison.OrdinalIgnoreCase))
            {
                current3 = string.Empty;
            }
        }

        /// <summary>
        /// Option 0 is a placeholder mapped to an empty URL; its text depends on whether any scan
        /// has found cameras. values runs parallel to options, so an index in one is valid in the
        /// other. A current URL that is not among the choices, such as one saved earlier but not
        /// found this scan, is appended as "Saved: " plus up to 48 characters. The selection is set
        /// without notification and falls back to 0 when nothing matches.
        /// </summary>
        private void PopulateCameraDropdown(TMP_Dropdown dropdown, string currentUrl, string excludeUrlA, string excludeUrlB)
        {
            if (dropdown == null)
            {
                return;
            }

            var options = new List<TMP_Dropdown.OptionData>();
            var values = new List<string>();
            string placeholder = _discoveredCameraChoices.Count > 0 ? "No Camera Selected" : "Search for Cameras first";
            options.Add(new TMP_Dropdown.OptionData(placeholder));
            values.Add(string.Empty);

            AddCameraChoiceOptions(options, values, currentUrl, excludeUrlA, excludeUrlB);

            if (!string.IsNullOrWhiteSpace(currentUrl) && !ContainsUrl(values, currentUrl))
            {
                options.Add(new TMP_Dropdown.OptionData("Saved: " + SummarizeCameraUrl(currentUrl)));
                values.Add(currentUrl);
            }

            dropdown.ClearOptions();
            dropdown.AddOptions(options);

            int selectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(currentUrl))
            {
                for (int i = 1; i < values.Count; i++)
                {
                    if (string.Equals(values[i], currentUrl, System.StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            dropdown.SetValueWithoutNotify(Mathf.Clamp(selectedIndex, 0, System.Math.Max(0, options.Count - 1)));
            dropdown.RefreshShownValue();
            // The dropdown can only be used when it offers something beyond the placeholder.
            dropdown.interactable = options.Count > 1;
        }

        /// <summary>
        /// A choice that another slot already uses is skipped, unless it is this slot's own current
        /// URL. This keeps the three selections distinct while never hiding a slot's own pick.
        /// </summary>
        private void AddCameraChoiceOptions(List<TMP_Dropdown.OptionData> options, List<string> values, string currentUrl, string excludeUrlA, string excludeUrlB)
        {
            for (int i = 0; i < _discoveredCameraChoices.Count; i++)
            {
                CameraChoice choice = _discoveredCameraChoices[i];
                if (choice == null || string.IsNullOrWhiteSpace(choice.Url))
                {
                    continue;
                }

                bool isCurrent = string.Equals(choice.Url, currentUrl, System.StringComparison.OrdinalIgnoreCase);
                if ((string.Equals(choice.Url, excludeUrlA, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(choice.Url, excludeUrlB, System.StringComparison.OrdinalIgnoreCase))
                    && !isCurrent)
                {
                    continue;
                }

                options.Add(new TMP_Dropdown.OptionData(choice.Label));
                values.Add(choice.Url);
            }
        }

        /// <summary>
        /// Index 0 always yields an empty URL, not the fallback. A label that exactly matches a
        /// discovered choice yields that choice's URL. Any other label, including a "Saved: "
        /// entry, yields fallbackUrl, so a saved entry depends on the caller passing the URL it was
        /// built from. A missing or empty dropdown, or an index outside 0..2, also returns the
        /// fallback.
        /// </summary>
        private string GetCurrentCameraSelectionUrl(int sourceIndex, string fallbackUrl)
        {
            TMP_Dropdown dropdown = sourceIndex == 0 ? _source1CameraDropdown : sourceIndex == 1 ? _source2CameraDropdown : sourceIndex == 2 ? _source3CameraDropdown : null;
            if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0)
            {
                return fallbackUrl ?? string.Empty;
            }

            int selectedIndex = Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1);
            string label = dropdown.options[selectedIndex].text ?? string.Empty;
            if (selectedIndex == 0)
            {
                return string.Empty;
            }

            for (int i = 0; i < _discoveredCameraChoices.Count; i++)
            {
                CameraChoice choice = _discoveredCameraChoices[i];
                if (choice != null && string.Equals(choice.Label, label, System.StringComparison.Ordinal))
                {
                    return choice.Url ?? string.Empty;
                }
            }

            if (label.StartsWith("Saved: ", System.StringComparison.OrdinalIgnoreCase))
            {
                return fallbackUrl ?? string.Empty;
            }

            return fallbackUrl ?? string.Empty;
        }

        private static bool ContainsUrl(List<string> urls, string url)
        {
            for (int i = 0; i < urls.Count; i++)
            {
                if (string.Equals(urls[i], url, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: a 60-character URL becomes its first 48 characters plus "...", 51 characters in
        /// all.
        /// </summary>
        private static string SummarizeCameraUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            const int MaxLength = 48;
            return url.Length <= MaxLength ? url : url.Substring(0, MaxLength) + "...";
        }

        /// <summary>
        /// Logs the raw results, including entries that CacheDiscoveredCameraChoices filtered out.
        /// Numbering follows the list position from 1, so a skipped null entry leaves a gap in the
        /// numbers.
        /// </summary>
        private static void LogDiscoveredCameras(IReadOnlyList<Networking.IpCameraDiscoveryService.CameraEndpoint> results)
        {
            if (results == null || results.Count == 0)
            {
                Debug.Log("[IP Camera Discovery] No camera endpoints discovered on the local network.");
                return;
            }

            Debug.Log($"[IP Camera Discovery] Found {results.Count} camera endpoint(s):");
            for (int i = 0; i < results.Count; i++)
            {
                Networking.IpCameraDiscoveryService.CameraEndpoint item = results[i];
                if (item == null)
                {
                    continue;
                }

                Debug.Log($"[IP Camera Discovery] {i + 1}. Host={item.HostAddress} Url={item.Url} Method={item.DiscoveryMethod} Details={item.Details}");
            }
        }

        /// <summary>
        /// These switch the visible tab only and do not reload any fields from the stores.
        /// </summary>
        public void ShowLiveTab() => ShowTab(SettingsTab.Live);
        public void ShowCamerasTab() => ShowTab(SettingsTab.Cameras);
        public void ShowMicsTab() => ShowTab(SettingsTab.Mics);
        public void ShowSocialTab() => ShowTab(SettingsTab.Social);
        public void ShowLicenseTab() => ShowTab(SettingsTab.License);
        public void ShowClubTeamTab() => ShowTab(SettingsTab.ClubTeam);
        public void ShowHighlightsTab() => ShowTab(SettingsTab.Highlights);
        public void ShowContactTab() => ShowTab(SettingsTab.Contact);

        /// <summary>
        /// Each of these calls Open with a fixed tab, which overrides the saved tab preference.
        /// </summary>
        public void OpenLive(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Live);
        }

        public void OpenCameras(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Cameras);
        }

        public void OpenMics(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Mics);
        }

        public void OpenSocial(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Social);
        }

        public void OpenLicense(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.License);
        }

        public void OpenClubTeam(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.ClubTeam);
        }

        public void OpenHighlights(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Highlights);
        }

        public void OpenContact(BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            Open(currentSettings, onSaved, onClosed, SettingsTab.Contact);
        }

        /// <summary>
        /// Out-of-range indices are clamped, so 9 opens Contact and -1 opens Live.
        /// </summary>
        public void OpenTabByIndex(int tabIndex, BroadcastSettings currentSettings = null, System.Action<BroadcastSettings> onSaved = null, System.Action onClosed = null)
        {
            SettingsTab tab = (SettingsTab)Mathf.Clamp(tabIndex, 0, MaxTabIndex);
            Open(currentSettings, onSaved, onClosed, tab);
        }

        /// <summary>
        /// Activates only the matching tab root and skips unassigned roots. The tab is recorded as
        /// selectedTabIndex in the working global settings, which are created with defaults if they
        /// are missing. That value is persisted only when the global settings are next saved,
        /// either by SaveAndClose or by UpdateLicenseStatusUi.
        /// </summary>
        private void ShowTab(SettingsTab tab)
        {
            _activeTab = tab;

            if (liveTabRoot != null)
            {
                liveTabRoot.SetActive(tab == SettingsTab.Live);
            }
            if (camerasTabRoot != null)
            {
                camerasTabRoot.SetActive(tab == SettingsTab.Cameras);
            }
            if (micsTabRoot != null)
            {
                micsTabRoot.SetActive(tab == SettingsTab.Mics);
            }
            if (socialTabRoot != null)
            {
                socialTabRoot.SetActive(tab == SettingsTab.Social);
            }
            if (licenseTabRoot != null)
            {
                licenseTabRoot.SetActive(tab == SettingsTab.License);
            }
            if (clubTeamTabRoot != null)
            {
                clubTeamTabRoot.SetActive(tab == SettingsTab.ClubTeam);
            }
            if (highlightsTabRoot != null)
            {
                highlightsTabRoot.SetActive(tab == SettingsTab.Highlights);
            }
            if (contactTabRoot != null)
            {
                contactTabRoot.SetActive(tab == SettingsTab.Contact);
            }

            if (_loadedGlobalSettings == null)
            {
                _loadedGlobalSettings = GlobalSettingsData.CreateDefault();
            }

            _loadedGlobalSettings.selectedTabIndex = (int)tab;

            if (clubTeamManagerController != null)
            {
                clubTeamManagerController.SetVisible(tab == SettingsTab.ClubTeam);
            }
            SetStatus($"{tab} settings loaded.");
        }

        /// <summary>
        /// With useLastViewedTab on and selectedTabIndex 3, this returns Social. With it off and
        /// defaultTabIndex 0, it returns Live. The index is clamped to 0..MaxTabIndex.
        /// </summary>
        private SettingsTab ResolveOpeningTab(GlobalSettingsData data)
        {
            data = GlobalSettingsStore.Normalize(data);
            int tabIndex = data.useLastViewedTab ? data.selectedTabIndex : data.defaultTabIndex;
            return (SettingsTab)Mathf.Clamp(tabIndex, 0, MaxTabIndex);
        }

        /// <summary>
        /// Copies the normalized values into whichever controls are assigned. The default tab is
        /// set without notification, so loading does not fire that dropdown's listeners.
        /// </summary>
        private void LoadGlobalFields(GlobalSettingsData data)
        {
            data = GlobalSettingsStore.Normalize(data);

            if (socialYouTubeInput != null)
            {
                socialYouTubeInput.text = data.socialYouTubeUrl;
            }
            if (socialFacebookInput != null)
            {
                socialFacebookInput.text = data.socialFacebookUrl;
            }
            if (socialInstagramInput != null)
            {
                socialInstagramInput.text = data.socialInstagramUrl;
            }
            if (socialWebsiteInput != null)
            {
                socialWebsiteInput.text = data.socialWebsiteUrl;
            }
            if (licenseKeyInput != null)
            {
                licenseKeyInput.text = data.licenseKey;
            }
            if (licenseStatusValue != null)
            {
                licenseStatusValue.text = data.licenseStatus;
            }
            if (licenseApiBaseUrlInput != null)
            {
                licenseApiBaseUrlInput.text = data.licenseApiBaseUrl;
            }
            if (licenseFallbackKeysUrlInput != null)
            {
                licenseFallbackKeysUrlInput.text = data.licenseFallbackKeysUrl;
            }
            if (clubTeamApiBaseUrlInput != null)
            {
                clubTeamApiBaseUrlInput.text = data.clubTeamApiBaseUrl;
            }

            if (useLastViewedTabToggle != null)
            {
                useLastViewedTabToggle.isOn = data.useLastViewedTab;
            }
            if (defaultTabDropdown != null)
            {
                defaultTabDropdown.SetValueWithoutNotify(Mathf.Clamp(data.defaultTabIndex, 0, MaxTabIndex));
            }
        }

        /// <summary>
        /// Updates the working global settings in place. A control that is not assigned leaves its
        /// stored value unchanged, except the toggle: without it useLastViewedTab becomes true. The
        /// license status label is read back too, so whatever it shows at save time is persisted.
        /// The normalized result replaces the working object before the club team URL is pushed to
        /// its controller.
        /// </summary>
        private void SaveGlobalFieldsFromUi()
        {
            if (_loadedGlobalSettings == null)
            {
                _loadedGlobalSettings = GlobalSettingsData.CreateDefault();
            }

            _loadedGlobalSettings.useLastViewedTab = useLastViewedTabToggle == null || useLastViewedTabToggle.isOn;
            _loadedGlobalSettings.defaultTabIndex = defaultTabDropdown != null
                ? Mathf.Clamp(defaultTabDropdown.value, 0, MaxTabIndex)
                : _loadedGlobalSettings.defaultTabIndex;
            _loadedGlobalSettings.selectedTabIndex = (int)_activeTab;
            _loadedGlobalSettings.socialYouTubeUrl = socialYouTubeInput != null ? (socialYouTubeInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.socialYouTubeUrl;
            _loadedGlobalSettings.socialFacebookUrl = socialFacebookInput != null ? (socialFacebookInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.socialFacebookUrl;
            _loadedGlobalSettings.socialInstagramUrl = socialInstagramInput != null ? (socialInstagramInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.socialInstagramUrl;
            _loadedGlobalSettings.socialWebsiteUrl = socialWebsiteInput != null ? (socialWebsiteInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.socialWebsiteUrl;
            _loadedGlobalSettings.licenseKey = licenseKeyInput != null ? (licenseKeyInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.licenseKey;
            _loadedGlobalSettings.licenseStatus = licenseStatusValue != null ? (licenseStatusValue.text ?? string.Empty).Trim() : _loadedGlobalSettings.licenseStatus;
            _loadedGlobalSettings.licenseApiBaseUrl = licenseApiBaseUrlInput != null ? (licenseApiBaseUrlInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.licenseApiBaseUrl;
            _loadedGlobalSettings.licenseFallbackKeysUrl = licenseFallbackKeysUrlInput != null ? (licenseFallbackKeysUrlInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.licenseFallbackKeysUrl;
            _loadedGlobalSettings.clubTeamApiBaseUrl = clubTeamApiBaseUrlInput != null ? (clubTeamApiBaseUrlInput.text ?? string.Empty).Trim() : _loadedGlobalSettings.clubTeamApiBaseUrl;
            _loadedGlobalSettings = GlobalSettingsStore.Normalize(_loadedGlobalSettings);

            if (clubTeamManagerController != null)
            {
                clubTeamManagerController.ApplyRemoteSettings(_loadedGlobalSettings.clubTeamApiBaseUrl);
            }
        }

        /// <summary>
        /// Expects a non-null settings object. Numbers are shown as at least 1, so a stored width
        /// of 0 appears as "1".
        /// </summary>
        private void LoadBroadcastFields(BroadcastSettings settings)
        {
            if (rtmpUrlInput != null)
            {
                rtmpUrlInput.text = settings.rtmpUrl ?? string.Empty;
            }
            if (widthInput != null)
            {
                widthInput.text = Mathf.Max(1, settings.width).ToString();
            }
            if (heightInput != null)
            {
                heightInput.text = Mathf.Max(1, settings.height).ToString();
            }
            if (fpsInput != null)
            {
                fpsInput.text = Mathf.Max(1, settings.fps).ToString();
            }
            if (bitrateInput != null)
            {
                bitrateInput.text = Mathf.Max(1, settings.bitrateKbps).ToString();
            }

            ApplyYouTubePrivacyDropdown(settings.youtubePrivacyStatus);
            if (vFlipToggle != null)
            {
                vFlipToggle.isOn = settings.vFlip;
            }
        }

        /// <summary>
        /// A null display name becomes "Source N". The number fields rely on Open having padded the
        /// config to three sources. The force flag makes the dropdown rebuild show the URLs from
        /// the loaded config, not any earlier picks.
        /// </summary>
        private void LoadSourceFields(SourceConfigData data)
        {
            if (data == null)
            {
                return;
            }

            if (source1NameInput != null)
            {
                source1NameInput.text = data.sources[0].displayName ?? "Source 1";
            }
            if (source2NameInput != null)
            {
                source2NameInput.text = data.sources[1].displayName ?? "Source 2";
            }
            if (source3NameInput != null)
            {
                source3NameInput.text = data.sources[2].displayName ?? "Source 3";
            }

            _forceCameraSelectionFromConfig = true;
            EnsureCameraSourceDropdowns();
            RefreshCameraSourceDropdowns();
        }

        /// <summary>
        /// Starts from the working copy so values without controls, such as the YouTube ids, carry
        /// over. Width is limited to 320–1920, height to 240–1080, fps to 10–60 and bitrate to
        /// 2500–8000. Unparseable text falls back to the existing value if it is positive,
        /// otherwise 1280, 720, 30 or 3500. For example, "4000" for width is saved as 1920, and a
        /// bitrate of "1000" as 2500.
        /// </summary>
        private BroadcastSettings BuildSettingsFromFields()
        {
            BroadcastSettings settings = BroadcastSettingsStore.Clone(_loadedBroadcastSettings ?? BroadcastSettingsStore.Load());
            settings.rtmpUrl = rtmpUrlInput != null ? (rtmpUrlInput.text ?? string.Empty).Trim() : settings.rtmpUrl;
            settings.width = ParseInt(widthInput, settings.width > 0 ? settings.width : 1280, 320, 1920);
            settings.height = ParseInt(heightInput, settings.height > 0 ? settings.height : 720, 240, 1080);
            settings.fps = ParseInt(fpsInput, settings.fps > 0 ? settings.fps : 30, 10, 60);
            settings.bitrateKbps = ParseInt(bitrateInput, settings.bitrateKbps > 0 ? settings.bitrateKbps : 3500, 2500, 8000);
            settings.youtubePrivacyStatus = GetSelectedYouTubePrivacyStatus(settings.youtubePrivacyStatus);
            settings.vFlip = vFlipToggle != null && vFlipToggle.isOn;

            // ApplySafeYouTubePreset runs after the parsed values are set, so any value it sets
            // takes precedence over what was typed.
            if (LooksLikeYouTubeRtmp(settings.rtmpUrl))
            {
                settings.ApplySafeYouTubePreset();
            }

            // Mics are collected in dropdown order, with "None" skipped and repeats dropped.
            // Dropdowns showing "A", "None", "A" give ["A"], and preferredMicDevice becomes "A";
            // with no mics selected it is empty.
            var mics = new List<string>();
            AddSelectedMic(mics, micSourceDropdown1);
            AddSelectedMic(mics, micSourceDropdown2);
            AddSelectedMic(mics, micSourceDropdown3);
            settings.preferredMicDevices = mics;
            settings.preferredMicDevice = mics.Count > 0 ? mics[0] : string.Empty;

            return BroadcastSettingsStore.Normalize(settings);
        }

        /// <summary>
        /// Only applies on the License tab. It returns true when the key is blank, differs from
        /// previousLicenseKey, has never been validated, or does not match the last validated key.
        /// For example, unchanged key "K" that was already validated as "K" gives false.
        /// </summary>
        private bool ShouldStayOpenForLicenseValidation(string previousLicenseKey)
        {
            if (_activeTab != SettingsTab.License)
            {
                return false;
            }

            string currentLicenseKey = _loadedGlobalSettings != null
                ? (_loadedGlobalSettings.licenseKey ?? string.Empty).Trim()
                : string.Empty;

            if (string.IsNullOrWhiteSpace(currentLicenseKey))
            {
                return true;
            }

            bool keyChanged = !string.Equals(previousLicenseKey ?? string.Empty, currentLicenseKey, System.StringComparison.Ordinal);
            bool firstValidationPending = !LicenseRuntime.ValidationCompleted;
            bool validationMatchesCurrentKey = string.Equals(LicenseRuntime.LastLicenseKey ?? string.Empty, currentLicenseKey, System.StringComparison.Ordinal);
            return keyChanged || firstValidationPending || !validationMatchesCurrentKey;
        }

        /// <summary>
        /// Has three outcomes. A blank key gets the status "Enter a license key." With no Connector
        /// in the scene, including inactive objects, the check is left pending for app start.
        /// Otherwise the handler is subscribed and validation starts. The window stays open in
        /// every case; only an approval closes it.
        /// </summary>
        private void BeginLicenseValidationFromSettings()
        {
            ShowTab(SettingsTab.License);

            string licenseKey = _loadedGlobalSettings != null
                ? (_loadedGlobalSettings.licenseKey ?? string.Empty).Trim()
                : string.Empty;

            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                UpdateLicenseStatusUi("Enter a license key.");
                SetStatus("License key saved. Enter a key to validate.");
                return;
            }

            Connector connector = FindFirstObjectByType<Connector>(FindObjectsInactive.Include);
            if (connector == null)
            {
                UpdateLicenseStatusUi("Pending check at app start");
                SetStatus("License key saved. No connector found, so validation will run at app start.");
                return;
            }

            // The handler is subscribed and the waiting flag set before validation starts, so a
            // result raised during ValidateLicenseNow is still handled.
            HookLicenseConnector(connector);
            _waitingForLicenseResult = true;
            UpdateLicenseStatusUi("Checking...");
            SetStatus("Checking license...");
            connector.ValidateLicenseNow(licenseKey);
        }

        /// <summary>
        /// Removing before adding guarantees a single subscription even if the same connector is
        /// hooked twice. Switching to a different connector unhooks the old one first.
        /// </summary>
        private void HookLicenseConnector(Connector connector)
        {
            if (connector == null)
            {
                return;
            }

            if (_licenseConnector == connector)
            {
                _licenseConnector.OnLicenseValidated -= HandleSettingsLicenseValidated;
                _licenseConnector.OnLicenseValidated += HandleSettingsLicenseValidated;
                return;
            }

            UnhookLicenseConnector();
            _licenseConnector = connector;
            _licenseConnector.OnLicenseValidated -= HandleSettingsLicenseValidated;
            _licenseConnector.OnLicenseValidated += HandleSettingsLicenseValidated;
        }

        private void UnhookLicenseConnector()
        {
            if (_licenseConnector == null)
            {
                return;
            }

            _licenseConnector.OnLicenseValidated -= HandleSettingsLicenseValidated;
            _licenseConnector = null;
        }

        /// <summary>
        /// Results arrive only while a request from this window is pending; anything else is
        /// ignored. A denial shows the reason, or "Denied" when the reason is blank, and keeps the
        /// window open. An approval passes the settings saved by SaveAndClose to _onSaved and
        /// closes without firing _onClosed.
        /// </summary>
        private void HandleSettingsLicenseValidated(bool allowed, string reason, int maxBitrateKbps, long expiresUnix)
        {
            if (!_waitingForLicenseResult)
            {
                return;
            }

            _waitingForLicenseResult = false;
            ShowTab(SettingsTab.License);

            string statusValue = allowed ? "Approved" : (string.IsNullOrWhiteSpace(reason) ? "Denied" : reason);
            UpdateLicenseStatusUi(statusValue);

            if (allowed)
            {
                SetStatus("License approved.");
                _onSaved?.Invoke(BroadcastSettingsStore.Clone(_loadedBroadcastSettings));
                CloseInternal(invokeClosed: false);
                return;
            }

            SetStatus("License denied: " + statusValue);
        }

        /// <summary>
        /// Writes the label and immediately saves the entire working global settings, so the other
        /// values that SaveAndClose placed in it are persisted again alongside the status.
        /// </summary>
        private void UpdateLicenseStatusUi(string status)
        {
            if (status == null)
            {
                status = string.Empty;
            }

            if (licenseStatusValue != null)
            {
                licenseStatusValue.text = status;
            }

            if (_loadedGlobalSettings == null)
            {
                _loadedGlobalSettings = GlobalSettingsData.CreateDefault();
            }

            _loadedGlobalSettings.licenseStatus = status;
            GlobalSettingsStore.Save(_loadedGlobalSettings);
        }

        /// <summary>
        /// Runs after the source config has been saved, so ReloadAndApplySelectedSource works from
        /// the stored data.
        /// </summary>
        private void ApplyUpdatedSourceSelectionToSourceQuickSelect()
        {
            if (sourceQuickSelectController == null)
            {
                sourceQuickSelectController = UnityEngine.Object.FindFirstObjectByType<SourceQuickSelectController>(FindObjectsInactive.Include);
            }

            if (sourceQuickSelectController == null)
            {
                return;
            }

            sourceQuickSelectController.ReloadAndApplySelectedSource();
        }

        /// <summary>
        /// A name field left blank is saved as an empty string; "Source N" is used only when the
        /// input itself is not assigned. Each URL comes from the slot's dropdown pick, with the
        /// previously stored URL as fallback. Each label is taken from the matching discovered
        /// choice.
        /// </summary>
        private void SaveSourceConfigFromFields()
        {
            if (_loadedSourceConfig == null)
            {
                _loadedSourceConfig = SourceConfigStore.Load();
            }

            EnsureThreeSources(_loadedSourceConfig);

            _loadedSourceConfig.sources[0].displayName = source1NameInput != null ? (source1NameInput.text ?? string.Empty).Trim() : "Source 1";
            _loadedSourceConfig.sources[0].url = GetCurrentCameraSelectionUrl(0, _loadedSourceConfig.sources[0].url);
            _loadedSourceConfig.sources[0].sourceLabel = GetCurrentCameraSelectionLabel(0, _loadedSourceConfig.sources[0].sourceLabel);

            _loadedSourceConfig.sources[1].displayName = source2NameInput != null ? (source2NameInput.text ?? string.Empty).Trim() : "Source 2";
            _loadedSourceConfig.sources[1].url = GetCurrentCameraSelectionUrl(1, _loadedSourceConfig.sources[1].url);
            _loadedSourceConfig.sources[1].sourceLabel = GetCurrentCameraSelectionLabel(1, _loadedSourceConfig.sources[1].sourceLabel);

            _loadedSourceConfig.sources[2].displayName = source3NameInput != null ? (source3NameInput.text ?? string.Empty).Trim() : "Source 3";
            _loadedSourceConfig.sources[2].url = GetCurrentCameraSelectionUrl(2, _loadedSourceConfig.sources[2].url);
            _loadedSourceConfig.sources[2].sourceLabel = GetCurrentCameraSelectionLabel(2, _loadedSourceConfig.sources[2].sourceLabel);

            SourceConfigStore.Save(_loadedSourceConfig);
        }

        /// <summary>
        /// Passes an empty fallback to GetCurrentCameraSelectionUrl, so the placeholder, a "Saved:
        /// " entry or a missing dropdown all give an empty URL here, and therefore an empty label.
        /// A URL matching a discovered choice returns that choice's label.
        /// </summary>
        private string GetCurrentCameraSelectionLabel(int sourceIndex, string fallbackLabel)
        {
            string url = GetCurrentCameraSelectionUrl(sourceIndex, string.Empty);
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            for (int i = 0; i < _discoveredCameraChoices.Count; i++)
            {
                CameraChoice choice = _discoveredCameraChoices[i];
                if (choice != null && string.Equals(choice.Url, url, System.StringComparison.OrdinalIgnoreCase))
                {
                    return choice.Label ?? string.Empty;
                }
            }

            if (!string.IsNullOrWhiteSpace(fallbackLabel))
            {
                return fallbackLabel;
            }

            return SummarizeCameraUrl(url);
        }

        /// <summary>
        /// Rebuilds the lists from the devices present now, then restores the saved choices by
        /// position. A saved device that is no longer connected falls back to "None". Because it
        /// reads the working settings, the Refresh button also resets unsaved picks to the last
        /// saved ones.
        /// </summary>
        private void RefreshMicDropdowns()
        {
            PopulateMicDropdown(micSourceDropdown1);
            PopulateMicDropdown(micSourceDropdown2);
            PopulateMicDropdown(micSourceDropdown3);

            List<string> selected = _loadedBroadcastSettings != null
                ? _loadedBroadcastSettings.GetPreferredMicDevicesNormalized()
                : new List<string>();

            ApplyMicSelection(micSourceDropdown1, selected.Count > 0 ? selected[0] : string.Empty);
            ApplyMicSelection(micSourceDropdown2, selected.Count > 1 ? selected[1] : string.Empty);
            ApplyMicSelection(micSourceDropdown3, selected.Count > 2 ? selected[2] : string.Empty);
        }

        /// <summary>
        /// Device names are added once each, in the order Microphone.devices lists them, and blank
        /// names are skipped. The dropdown is only usable when at least one device exists beyond
        /// "None".
        /// </summary>
        private void PopulateMicDropdown(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
            {
                return;
            }

            dropdown.ClearOptions();

            var options = new List<string>();
            options.Add(NoMicOption);

            string[] devices = Microphone.devices;
            if (devices != null)
            {
                for (int i = 0; i < devices.Length; i++)
                {
                    string device = devices[i];
                    if (string.IsNullOrWhiteSpace(device) || options.Contains(device))
                    {
                        continue;
                    }
                    options.Add(device);
                }
            }

            dropdown.AddOptions(options);
            dropdown.interactable = options.Count > 1;
            dropdown.value = 0;
            dropdown.RefreshShownValue();
        }

        /// <summary>
        /// Matching ignores case. An unknown or blank device name selects index 0, which is "None".
        /// </summary>
        private void ApplyMicSelection(TMP_Dropdown dropdown, string deviceName)
        {
            if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0)
            {
                return;
            }

            int index = 0;
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                for (int i = 0; i < dropdown.options.Count; i++)
                {
                    if (string.Equals(dropdown.options[i].text, deviceName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            dropdown.value = index;
            dropdown.RefreshShownValue();
        }

        /// <summary>
        /// The value is clamped into the option range before its label is read. The caller's list
        /// order gives mic priority.
        /// </summary>
        private void AddSelectedMic(List<string> values, TMP_Dropdown dropdown)
        {
            if (dropdown == null || dropdown.options == null || dropdown.options.Count == 0)
            {
                return;
            }

            string label = dropdown.options[Mathf.Clamp(dropdown.value, 0, dropdown.options.Count - 1)].text;
            if (string.IsNullOrWhiteSpace(label) || string.Equals(label, NoMicOption, System.StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!values.Contains(label))
            {
                values.Add(label);
            }
        }

        /// <summary>
        /// A missing field returns the fallback unclamped, while any text that is present is
        /// clamped, including the fallback used when it does not parse. For fps with limits 10–60:
        /// " 45 " gives 45, "75" gives 60, and "x" with fallback 30 gives 30.
        /// </summary>
        private static int ParseInt(TMP_InputField field, int fallback, int min, int max)
        {
            if (field == null)
            {
                return fallback;
            }

            string raw = (field.text ?? string.Empty).Trim();
            int value;
            if (!int.TryParse(raw, out value))
            {
                value = fallback;
            }

            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Only appends entries and never removes any. Names are numbered from the current count,
        /// so a config with one source gains "Source 2" and "Source 3" with empty URLs.
        /// </summary>
        private static void EnsureThreeSources(SourceConfigData data)
        {
            if (data == null)
            {
                return;
            }

            while (data.sources.Count < 3)
            {
                int sourceNumber = data.sources.Count + 1;
                data.sources.Add(new SavedSourceEntry
                {
                    displayName = $"Source {sourceNumber}",
                    url = string.Empty
                });
            }
        }

        /// <summary>
        /// A case-insensitive substring test, so any URL containing one of these host strings
        /// counts, watch-page links included.
        /// </summary>
        private static bool LooksLikeYouTubeRtmp(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            string lower = url.ToLowerInvariant();
            return lower.Contains("youtube.com")
                || lower.Contains("youtu.be")
                || lower.Contains("rtmp.youtube.com")
                || lower.Contains("a.rtmp.youtube.com");
        }

        /// <summary>
        /// Fills the options only when the dropdown has none, which keeps any options set in the
        /// inspector.
        /// </summary>
        private void ConfigureRtmpConnectionModeDropdown()
        {
            if (rtmpConnectionModeDropdown == null)
            {
                return;
            }

            if (rtmpConnectionModeDropdown.options == null || rtmpConnectionModeDropdown.options.Count == 0)
            {
                rtmpConnectionModeDropdown.ClearOptions();
                rtmpConnectionModeDropdown.AddOptions(new List<string>
                {
                    "Connect to Standard RTMP",
                    "Connect to YouTube RTMP"
                });
            }
        }

        /// <summary>
        /// With no dropdown assigned, standard RTMP is assumed.
        /// </summary>
        private RtmpConnectionMode GetSelectedRtmpConnectionMode()
        {
            if (rtmpConnectionModeDropdown == null)
            {
                return RtmpConnectionMode.StandardRtmp;
            }

            return (RtmpConnectionMode)Mathf.Clamp(rtmpConnectionModeDropdown.value, 0, 1);
        }

        /// <summary>
        /// Sets both TextMeshPro and legacy Text labels, since the button may carry either. The
        /// guidance text and the privacy selector's visibility follow the mode.
        /// </summary>
        private void RefreshRtmpModeUi()
        {
            RtmpConnectionMode mode = GetSelectedRtmpConnectionMode();

            if (connectYouTubeButton != null)
            {
                var buttonText = connectYouTubeButton.GetComponentInChildren<TMP_Text>(true);
                if (buttonText != null)
                {
                    buttonText.text = mode == RtmpConnectionMode.YouTubeRtmp
                        ? "Connect To YouTube"
                        : "Apply Standard RTMP";
                }

                var legacyText = connectYouTubeButton.GetComponentInChildren<Text>(true);
                if (legacyText != null)
                {
                    legacyText.text = mode == RtmpConnectionMode.YouTubeRtmp
                        ? "Connect To YouTube"
                        : "Apply Standard RTMP";
                }
            }

            if (mode == RtmpConnectionMode.YouTubeRtmp)
            {
                SetYouTubeConnectStatus("YouTube RTMP selected. Click the button to create and apply a YouTube RTMPS URL.");
            }
            else
            {
                SetYouTubeConnectStatus("Standard RTMP selected. Enter any RTMP/RTMPS URL manually, then click apply.");
            }

            RefreshYouTubePrivacyVisibility(mode == RtmpConnectionMode.YouTubeRtmp);
        }

        /// <summary>
        /// One button serves both modes; the currently selected mode decides which action runs.
        /// </summary>
        private void HandleRtmpConnectionAction()
        {
            if (GetSelectedRtmpConnectionMode() == RtmpConnectionMode.YouTubeRtmp)
            {
                ConnectToYouTubeFromBroadcastSettings();
            }
            else
            {
                ApplyStandardRtmpFromBroadcastSettings();
            }
        }

        /// <summary>
        /// Clearing the YouTube ids means SyncRtmpModeFromSettings opens in standard mode next
        /// time, unless the URL itself looks like YouTube. Only the broadcast store is written
        /// here, and the window stays open. Any broadcast saved in the YouTube API runtime is
        /// cleared as well.
        /// </summary>
        private void ApplyStandardRtmpFromBroadcastSettings()
        {
            BroadcastSettings settings = BuildSettingsFromFields();
            settings.youtubeBroadcastId = string.Empty;
            settings.youtubeStreamId = string.Empty;
            settings.youtubeWatchUrl = string.Empty;
            settings.youtubeShortUrl = string.Empty;

            BroadcastSettingsStore.Save(settings);
            _loadedBroadcastSettings = BroadcastSettingsStore.Clone(settings);

            if (_youtubeApi == null)
            {
                _youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            }

            if (_youtubeApi != null)
            {
                _youtubeApi.ClearSavedBroadcast();
            }

            SetYouTubeConnectStatus("Standard RTMP applied.");
            SetStatus("Standard RTMP settings applied.");
        }

        /// <summary>
        /// async void, so all failures are caught and shown as status text. The button is disabled
        /// for the duration and re-enabled in finally, and any earlier attempt's token is cancelled
        /// first. The size sent to YouTube uses wider limits (320–3840 by 240–2160) than
        /// BuildSettingsFromFields: a width of 2560 is sent as 2560 but saved as 1920.
        /// </summary>
        private async void ConnectToYouTubeFromBroadcastSettings()
        {
            if (_youtubeApi == null)
            {
                _youtubeApi = YouTubeApiRuntime.ResolveOrCreate();
            }

            if (_youtubeApi == null)
            {
                SetYouTubeConnectStatus("YouTube API could not be initialized.");
                SetStatus("YouTube API could not be initialized.");
                return;
            }

            if (connectYouTubeButton != null)
            {
                connectYouTubeButton.interactable = false;
            }

            _youtubeConnectCts?.Cancel();
            _youtubeConnectCts?.Dispose();
            _youtubeConnectCts = new CancellationTokenSource();

            try
            {
                SetYouTubeConnectStatus("Opening browser for YouTube sign-in...");
                SetStatus("Connecting to YouTube...");

                int width = ParseInt(widthInput, 1280, 320, 3840);
                int height = ParseInt(heightInput, 720, 240, 2160);
                int fps = ParseInt(fpsInput, 30, 10, 60);
                string title = string.IsNullOrWhiteSpace(defaultYouTubeTitle) ? "PriveNor Live" : defaultYouTubeTitle.Trim();
                string description = string.IsNullOrWhiteSpace(defaultYouTubeDescription) ? "Live stream from JalriTor" : defaultYouTubeDescription.Trim();
                string privacyStatus = GetSelectedYouTubePrivacyStatus(defaultYouTubePrivacyStatus);

                YouTubeApi.YouTubeBroadcastInfo info = await _youtubeApi.CreateAndBindGoLiveNowWithUrlsAsync(
                    title,
                    description,
                    privacyStatus,
                    width,
                    height,
                    fps,
                    _youtubeConnectCts.Token);

                // The returned URL goes into the input before BuildSettingsFromFields reads it. It
                // is then set again on the settings, and when info.rtmpsUrl is null the value read
                // from the field is kept.
                if (rtmpUrlInput != null)
                {
                    rtmpUrlInput.text = info.rtmpsUrl ?? string.Empty;
                }

                BroadcastSettings settings = BuildSettingsFromFields();
                settings.rtmpUrl = info.rtmpsUrl ?? settings.rtmpUrl;
                settings.youtubeBroadcastId = info.broadcastId ?? string.Empty;
                settings.youtubeStreamId = info.streamId ?? string.Empty;
                settings.youtubeWatchUrl = info.watchUrl ?? string.Empty;
                settings.youtubeShortUrl = info.shortUrl ?? string.Empty;
                settings.youtubePrivacyStatus = privacyStatus;

                // The broadcast store is written first, then the working copy is refreshed, and
                // finally the API runtime records the broadcast info.
                BroadcastSettingsStore.Save(settings);
                _loadedBroadcastSettings = BroadcastSettingsStore.Clone(settings);
                _youtubeApi.SaveBroadcastInfo(info);

                SetYouTubeConnectStatus("YouTube RTMP connected and applied.");
                SetStatus("YouTube stream created. RTMP settings updated.");
            }
            catch (System.OperationCanceledException)
            {
                SetYouTubeConnectStatus("YouTube connection cancelled.");
                SetStatus("YouTube connection cancelled.");
            }
            catch (System.Exception ex)
            {
                Debug.LogException(ex);
                SetYouTubeConnectStatus("YouTube connection failed. Check Console.");
                SetStatus("YouTube connection failed.");
            }
            finally
            {
                if (connectYouTubeButton != null)
                {
                    connectYouTubeButton.interactable = true;
                }
            }
        }

        private void SetYouTubeConnectStatus(string message)
        {
            if (connectYouTubeStatusText != null)
            {
                connectYouTubeStatusText.text = message ?? string.Empty;
            }
        }

        /// <summary>
        /// Removes every listener as well as the options, so Awake rebinds the dropdown afterwards.
        /// The two options appear in the order the RtmpConnectionMode values expect.
        /// </summary>
        private void InitializeRtmpModeDropdown()
        {
            if (rtmpConnectionModeDropdown == null)
            {
                return;
            }

            rtmpConnectionModeDropdown.onValueChanged.RemoveAllListeners();
            rtmpConnectionModeDropdown.ClearOptions();

            var options = new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Connect to Standard RTMP"),
                new TMP_Dropdown.OptionData("Connect to YouTube RTMP")
            };

            rtmpConnectionModeDropdown.AddOptions(options);
            rtmpConnectionModeDropdown.RefreshShownValue();
        }

        /// <summary>
        /// YouTube mode is picked when a broadcast id or stream id is stored, or when the URL looks
        /// like YouTube. Because SetValueWithoutNotify fires no event, OnRtmpModeChanged is called
        /// directly to apply the field state.
        /// </summary>
        private void SyncRtmpModeFromSettings()
        {
            if (rtmpConnectionModeDropdown == null)
            {
                return;
            }

            int index = 0;
            bool hasYouTubeMetadata = false;
            if (_loadedBroadcastSettings != null)
            {
                hasYouTubeMetadata =
                    !string.IsNullOrWhiteSpace(_loadedBroadcastSettings.youtubeBroadcastId)
                    || !string.IsNullOrWhiteSpace(_loadedBroadcastSettings.youtubeStreamId)
                    || LooksLikeYouTubeRtmp(_loadedBroadcastSettings.rtmpUrl);
            }
            index = hasYouTubeMetadata ? 1 : 0;

            rtmpConnectionModeDropdown.SetValueWithoutNotify(index);
            rtmpConnectionModeDropdown.RefreshShownValue();
            OnRtmpModeChanged(index);
        }

        /// <summary>
        /// In YouTube mode the URL field is read-only, because
        /// ConnectToYouTubeFromBroadcastSettings fills it. Any mode change re-enables the action
        /// button.
        /// </summary>
        private void OnRtmpModeChanged(int index)
        {
            bool youtubeSelected = index == 1;
            if (rtmpUrlInput != null)
            {
                rtmpUrlInput.readOnly = youtubeSelected;
                rtmpUrlInput.interactable = !youtubeSelected;
            }

            if (connectYouTubeButton != null)
            {
                connectYouTubeButton.interactable = true;
            }

            RefreshRtmpModeUi();
        }

        /// <summary>
        /// The wrapper root is toggled when it is assigned; otherwise the dropdown's own object is
        /// toggled.
        /// </summary>
        private void RefreshYouTubePrivacyVisibility(bool visible)
        {
            if (youtubePrivacyStatusRoot != null)
            {
                youtubePrivacyStatusRoot.SetActive(visible);
            }
            else if (youtubePrivacyStatusDropdown != null)
            {
                youtubePrivacyStatusDropdown.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Positions are converted to and from status strings by the BroadcastSettings helpers, so
        /// the order here and the order they use go together.
        /// </summary>
        private void InitializeYouTubePrivacyDropdown()
        {
            if (youtubePrivacyStatusDropdown == null)
            {
                return;
            }

            youtubePrivacyStatusDropdown.ClearOptions();
            youtubePrivacyStatusDropdown.AddOptions(new List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData("Unlisted"),
                new TMP_Dropdown.OptionData("Listed"),
                new TMP_Dropdown.OptionData("Private")
            });
            youtubePrivacyStatusDropdown.RefreshShownValue();
        }

        /// <summary>
        /// Rebuilds the options before selecting, so the index set below always refers to the fixed
        /// three-entry list. The selection is set without notification.
        /// </summary>
        private void ApplyYouTubePrivacyDropdown(string privacyStatus)
        {
            if (youtubePrivacyStatusDropdown == null)
            {
                return;
            }

            InitializeYouTubePrivacyDropdown();
            youtubePrivacyStatusDropdown.SetValueWithoutNotify(BroadcastSettings.YouTubePrivacyStatusToDropdownIndex(privacyStatus));
            youtubePrivacyStatusDropdown.RefreshShownValue();
        }

        /// <summary>
        /// The dropdown, when assigned, always wins. The fallback is used only without a dropdown;
        /// a blank fallback becomes defaultYouTubePrivacyStatus, and the result is normalized.
        /// </summary>
        private string GetSelectedYouTubePrivacyStatus(string fallback)
        {
            if (youtubePrivacyStatusDropdown != null)
            {
                return BroadcastSettings.YouTubePrivacyStatusFromDropdownIndex(youtubePrivacyStatusDropdown.value);
            }

            return BroadcastSettings.NormalizeYouTubePrivacyStatus(string.IsNullOrWhiteSpace(fallback) ? defaultYouTubePrivacyStatus : fallback);
        }

        /// <summary>
        /// Every call overwrites the previous message, and null shows as empty text.
        /// </summary>
        private void SetStatus(string message)
        {
            if (statusText != null)
            {
                statusText.text = message ?? string.Empty;
            }
        }
    }
}

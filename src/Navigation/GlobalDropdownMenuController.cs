/*
 * Drives one app-wide dropdown menu. It rebuilds the options for the active scene, sends a picked
 * option to scene navigation, page toggling or exit, and labels the header with the current
 * section and live state. Scene loads, broadcast live-state changes and navigator state changes
 * each run the same rebuild, header refresh and visibility pass. Options live in three
 * index-aligned lists, so a dropdown index maps straight to an action and, for scene items, a
 * scene name. Leaving actions go through a shared confirm prompt that holds its button callbacks
 * until it closes, and short messages use a toast that Update hides on a timer.
 */
using System;
using System.Collections.Generic;
using JalriTor.UI.Broadcast;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace JalriTor.Navigation
{
    public class GlobalDropdownMenuController : MonoBehaviour
    {
        #region Fields & State
        /// <summary>
        /// Sorting order the menu's parent canvas is raised to, so the menu draws above canvases
        /// with a lower order.
        /// </summary>
        private const int MenuOverlaySortingOrder = 20000;

        /// <summary>
        /// Fallback start scene name, used only when the navigator has no start scene name of its
        /// own.
        /// </summary>
        [Header("Scene Targets")]
        [SerializeField] private string jalriTorStartSceneName = "StartScreen";
        /// <summary>
        /// Sport scene names that IsSessionScene matches ignoring case, to decide whether End
        /// Session ends a session or just goes home.
        /// </summary>
        [SerializeField] private string cricketSessionsSceneName = "Cricket";
        [SerializeField] private string basketballSessionsSceneName = "Basketball";
        [SerializeField] private string roadTennisSessionsSceneName = "RoadTennis";
        [SerializeField] private string footballSessionsSceneName = "Football";
        [SerializeField] private string netballSessionsSceneName = "Netball";

        /// <summary>
        /// One inspector-defined menu entry that loads a scene. Entries that are null or disabled,
        /// or that have a blank label or scene name, are left out of the menu.
        /// </summary>
        [Serializable]
        private class InspectorSceneMenuItem
        {
            public string label = "New Scene";
            public string sceneName = "";
            public bool enabled = true;
        }

        /// <summary>
        /// Extra scene entries are shown in list order between Home and Highlight Manager, and only
        /// outside the start scene.
        /// </summary>
        [Header("Additional Menu Scenes")]
        [SerializeField] private List<InspectorSceneMenuItem> additionalSceneItems = new List<InspectorSceneMenuItem>();

        [Header("Dropdown")]
        [SerializeField] private TMP_Dropdown menuDropdown;

        [Header("Menu Root")]
        [SerializeField] private GameObject menuRoot;

        /// <summary>
        /// The menu toggles these pages exclusively: showing one hides the other two.
        /// </summary>
        [Header("Persistent Pages")]
        [SerializeField] private GameObject settingsPage;
        [SerializeField] private GameObject highlightManagerPage;
        [SerializeField] private GameObject clubManagerPage;

        [Header("Header")]
        [SerializeField] private TMP_Text currentSectionText;

        /// <summary>
        /// Shared confirm prompt. Its three buttons run whatever callbacks the latest
        /// ShowLeavePrompt call stored.
        /// </summary>
        [Header("Confirm Prompt")]
        [SerializeField] private GameObject leavePromptRoot;
        [SerializeField] private TMP_Text leavePromptTitleText;
        [SerializeField] private TMP_Text leavePromptMessageText;
        [SerializeField] private Button saveAndLeaveButton;
        [SerializeField] private Button leaveWithoutSavingButton;
        [SerializeField] private Button cancelLeaveButton;
        [SerializeField] private TMP_Text saveAndLeaveButtonText;
        [SerializeField] private TMP_Text leaveWithoutSavingButtonText;
        [SerializeField] private TMP_Text cancelLeaveButtonText;

        [Header("Toast")]
        [SerializeField] private GameObject toastRoot;
        [SerializeField] private TMP_Text toastText;
        /// <summary>
        /// Toast duration in seconds. ShowToast never uses less than half a second.
        /// </summary>
        [SerializeField] private float toastSeconds = 2f;

        /// <summary>
        /// Action behind each dropdown row. Placeholder is the 'Menu' caption row and does nothing
        /// when chosen.
        /// </summary>
        private enum MenuAction
        {
            Placeholder,
            Home,
            EndSession,
            Settings,
            HighlightManager,
            ClubManager,
            InspectorScene,
            Exit
        }

        /// <summary>
        /// Parallel to the dropdown options: entry i is the action for row i, and _menuSceneTargets
        /// entry i is that row's scene name, or null for rows that are not scene items.
        /// </summary>
        private readonly List<MenuAction> _menuActions = new List<MenuAction>();
        private readonly List<string> _menuSceneTargets = new List<string>();

        /// <summary>
        /// Unscaled time at which Update hides the toast.
        /// </summary>
        private float _toastHideAt;
        /// <summary>
        /// Callbacks of the open prompt, cleared by HideLeavePrompt.
        /// </summary>
        private Action _onConfirmPrimary;
        private Action _onConfirmSecondary;
        private Action _onCancel;

        /// <summary>
        /// The live instance. Awake sets it, and OnDestroy clears it only when that same instance
        /// is destroyed.
        /// </summary>
        public static GlobalDropdownMenuController Current { get; private set; }
        #endregion

        #region Unity Lifecycle
        private void Awake()
        {
            // A second controller destroys its own GameObject and returns before wiring any
            // listeners, so the first one stays Current.
            if (Current != null && Current != this)
            {
                Destroy(gameObject);
                return;
            }

            Current = this;

            if (menuDropdown != null)
            {
                // Listeners added from code are dropped before OnDropdownSelected is attached, so
                // it is attached only once.
                menuDropdown.onValueChanged.RemoveAllListeners();
                menuDropdown.onValueChanged.AddListener(OnDropdownSelected);
            }

            HookPromptButtons();

            // Prompt and toast start hidden. The first rebuild then builds the options for
            // whichever scene is active.
            if (leavePromptRoot != null)
                leavePromptRoot.SetActive(false);

            if (toastRoot != null)
                toastRoot.SetActive(false);

            RebuildDropdownOptions();
            RefreshHeader();
            UpdateMenuVisibility();
        }

        private void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            BroadcastRuntime.OnLiveStateChanged += OnLiveStateChanged;

            // The navigator is subscribed only if it exists at this moment. OnSceneLoaded
            // subscribes again later, so a navigator created after this object still gets hooked.
            if (AppNavigator.Current != null)
                AppNavigator.Current.OnNavigationStateChanged += OnNavigationStateChanged;
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            BroadcastRuntime.OnLiveStateChanged -= OnLiveStateChanged;

            if (AppNavigator.Current != null)
                AppNavigator.Current.OnNavigationStateChanged -= OnNavigationStateChanged;
        }

        private void OnDestroy()
        {
            if (Current == this)
                Current = null;
        }

        private void Update()
        {
            // Unscaled time keeps the toast timer running while Time.timeScale is zero.
            if (toastRoot != null && toastRoot.activeSelf && Time.unscaledTime >= _toastHideAt)
                toastRoot.SetActive(false);
        }

        /// <summary>
        /// Each button copies its callback into a local before HideLeavePrompt nulls the fields.
        /// Reading the field after hiding would always see null, and the chosen action would never
        /// run.
        /// </summary>
        private void HookPromptButtons()
        {
            if (saveAndLeaveButton != null)
            {
                saveAndLeaveButton.onClick.RemoveAllListeners();
                saveAndLeaveButton.onClick.AddListener(() =>
                {
                    var primary = _onConfirmPrimary;
                    HideLeavePrompt();
                    primary?.Invoke();
                });
            }

            if (leaveWithoutSavingButton != null)
            {
                leaveWithoutSavingButton.onClick.RemoveAllListeners();
                leaveWithoutSavingButton.onClick.AddListener(() =>
                {
                    var secondary = _onConfirmSecondary;
                    HideLeavePrompt();
                    secondary?.Invoke();
                });
            }

            if (cancelLeaveButton != null)
            {
                cancelLeaveButton.onClick.RemoveAllListeners();
                cancelLeaveButton.onClick.AddListener(() =>
                {
                    var cancel = _onCancel;
                    HideLeavePrompt();
                    cancel?.Invoke();
                });
            }
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Any open prompt is closed so callbacks from the previous scene cannot fire. The menu is
        /// then rebuilt for the new scene.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            HideLeavePrompt();
            RebuildDropdownOptions();
            RefreshHeader();
            UpdateMenuVisibility();

            if (AppNavigator.Current != null)
            {
                // Removing and then adding keeps a single subscription, even when the navigator
                // survives scene loads and was already hooked.
                AppNavigator.Current.OnNavigationStateChanged -= OnNavigationStateChanged;
                AppNavigator.Current.OnNavigationStateChanged += OnNavigationStateChanged;
            }
        }

        /// <summary>
        /// The live flag itself is unused, because RefreshHeader reads BroadcastRuntime.IsLive
        /// directly.
        /// </summary>
        private void OnLiveStateChanged(bool isLive)
        {
            RebuildDropdownOptions();
            RefreshHeader();
            UpdateMenuVisibility();
        }

        private void OnNavigationStateChanged()
        {
            RebuildDropdownOptions();
            RefreshHeader();
            UpdateMenuVisibility();
        }
        #endregion

        #region Header / Dropdown UI
        /// <summary>
        /// The start scene gets Highlight Manager, Club Manager, Settings and Exit. Other scenes
        /// get Home, the valid extra scenes, those same entries and End Session. Example outside
        /// the start scene with one valid extra item: row 0 Menu, 1 Home, 2 the extra scene, 3
        /// Highlight Manager, 4 Club Manager, 5 End Session, 6 Settings, 7 Exit.
        /// </summary>
        private void RebuildDropdownOptions()
        {
            if (menuDropdown == null)
                return;

            // Both lists are rebuilt from empty together with the options, so their indexes stay
            // aligned with the dropdown rows.
            _menuActions.Clear();
            _menuSceneTargets.Clear();

            var options = new List<TMP_Dropdown.OptionData>();
            bool startScene = IsStartScene();

            // The placeholder is always row 0, which is the row ResetDropdown returns to.
            AddPlaceholderOption(options);

            if (startScene)
            {
                AddOption(options, "Highlight Manager", MenuAction.HighlightManager);
                AddOption(options, "Club Manager", MenuAction.ClubManager);
                AddOption(options, "Settings", MenuAction.Settings);
                AddOption(options, "Exit", MenuAction.Exit);
            }
            else
            {
                AddOption(options, "Home", MenuAction.Home);

                if (additionalSceneItems != null)
                {
                    for (int i = 0; i < additionalSceneItems.Count; i++)
                    {
                        InspectorSceneMenuItem item = additionalSceneItems[i];
                        // Skipped entries take no row, so the rows after them shift up.
                        if (item == null || !item.enabled)
                            continue;

                        if (string.IsNullOrWhiteSpace(item.label) || string.IsNullOrWhiteSpace(item.sceneName))
                            continue;

                        AddSceneOption(options, item.label, item.sceneName);
                    }
                }

                AddOption(options, "Highlight Manager", MenuAction.HighlightManager);
                AddOption(options, "Club Manager", MenuAction.ClubManager);
                AddOption(options, "End Session", MenuAction.EndSession);
                AddOption(options, "Settings", MenuAction.Settings);
                AddOption(options, "Exit", MenuAction.Exit);
            }

            // The listener is detached while the options are replaced and reattached afterward, so
            // the rebuild is not handled as a user choice.
            menuDropdown.onValueChanged.RemoveAllListeners();
            menuDropdown.ClearOptions();
            menuDropdown.AddOptions(options);
            menuDropdown.onValueChanged.AddListener(OnDropdownSelected);

            ResetDropdown();
        }

        /// <summary>
        /// Returning to row 0 without notifying means that picking the same entry again still
        /// counts as a value change. The caption always reads 'Menu' rather than the last choice.
        /// </summary>
        private void RefreshDropdownVisuals()
        {
            if (menuDropdown == null)
                return;

            menuDropdown.SetValueWithoutNotify(0);
            menuDropdown.RefreshShownValue();

            if (menuDropdown.captionText != null)
                menuDropdown.captionText.text = "Menu";
        }

        /// <summary>
        /// The header shows the active section's display name, or the scene name when no section is
        /// active, and appends ' • LIVE' while broadcasting. For example, a section named Cricket
        /// shows 'Cricket • LIVE' when live.
        /// </summary>
        private void RefreshHeader()
        {
            AppNavigator navigator = AppNavigator.Current;
            bool hasSection = navigator != null && navigator.ActiveSection != null;
            bool isLive = BroadcastRuntime.IsLive;

            if (currentSectionText != null)
            {
                string baseLabel = hasSection
                    ? navigator.ActiveSection.SectionDisplayName
                    : SceneManager.GetActiveScene().name;

                currentSectionText.text = isLive ? (baseLabel + " • LIVE") : baseLabel;
            }
        }

        /// <summary>
        /// Forces the menu visible and usable after every rebuild. The root, or the dropdown's own
        /// object when no root is assigned, is activated and moved last among its siblings so it
        /// draws over them. It also gets a fully opaque, interactive CanvasGroup, which is added if
        /// missing.
        /// </summary>
        private void UpdateMenuVisibility()
        {
            var rootObject = menuRoot != null
                ? menuRoot
                : (menuDropdown != null ? menuDropdown.gameObject : null);

            if (rootObject == null)
                return;

            if (!rootObject.activeSelf)
                rootObject.SetActive(true);

            rootObject.transform.SetAsLastSibling();

            var group = rootObject.GetComponent<CanvasGroup>();
            if (group == null)
                group = rootObject.AddComponent<CanvasGroup>();

            group.alpha = 1f;
            group.interactable = true;
            group.blocksRaycasts = true;

            // The nearest canvas, searched including inactive objects, gets override sorting with
            // an order of at least 20000. An order of 5 becomes 20000, while 25000 stays 25000.
            Canvas parentCanvas = rootObject.GetComponentInParent<Canvas>(true);
            if (parentCanvas != null)
            {
                parentCanvas.enabled = true;
                parentCanvas.overrideSorting = true;
                parentCanvas.sortingOrder = Mathf.Max(parentCanvas.sortingOrder, MenuOverlaySortingOrder);
            }
        }

        /// <summary>
        /// Public refresh for other code that changes what the menu should show.
        /// </summary>
        public void RefreshMenuUi()
        {
            RebuildDropdownOptions();
            RefreshHeader();
            UpdateMenuVisibility();
            ResetDropdown();
        }

        /// <summary>
        /// Matches the active scene name, ignoring case, first against the resolved start scene and
        /// then against the navigator's own start scene name. A blank active scene name never
        /// counts as the start scene.
        /// </summary>
        private bool IsStartScene()
        {
            string activeScene = SceneManager.GetActiveScene().name;
            if (string.IsNullOrWhiteSpace(activeScene))
                return false;

            string resolvedStartScene = ResolveStartSceneName();
            if (!string.IsNullOrWhiteSpace(resolvedStartScene) &&
                string.Equals(activeScene, resolvedStartScene, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return AppNavigator.Current != null &&
                   !string.IsNullOrWhiteSpace(AppNavigator.Current.StartSceneName) &&
                   string.Equals(activeScene, AppNavigator.Current.StartSceneName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each Add helper appends to all three lists together. Adding to one list alone would
        /// shift every later row onto the wrong action.
        /// </summary>
        private void AddOption(List<TMP_Dropdown.OptionData> options, string label, MenuAction action)
        {
            options.Add(new TMP_Dropdown.OptionData(label));
            _menuActions.Add(action);
            _menuSceneTargets.Add(null);
        }

        private void AddPlaceholderOption(List<TMP_Dropdown.OptionData> options)
        {
            options.Add(new TMP_Dropdown.OptionData("Menu"));
            _menuActions.Add(MenuAction.Placeholder);
            _menuSceneTargets.Add(null);
        }

        private void AddSceneOption(List<TMP_Dropdown.OptionData> options, string label, string sceneName)
        {
            options.Add(new TMP_Dropdown.OptionData(label));
            _menuActions.Add(MenuAction.InspectorScene);
            _menuSceneTargets.Add(sceneName);
        }

        /// <summary>
        /// An out-of-range index only resets the dropdown. Placeholder has no case and falls
        /// through, so choosing 'Menu' only resets. After any action the dropdown goes back to row
        /// 0 and the header is refreshed.
        /// </summary>
        private void OnDropdownSelected(int index)
        {
            if (index < 0 || index >= _menuActions.Count)
            {
                ResetDropdown();
                return;
            }

            MenuAction action = _menuActions[index];

            switch (action)
            {
                case MenuAction.Home:
                    HandleHome();
                    break;
                case MenuAction.HighlightManager:
                    HandleHighlightManager();
                    break;
                case MenuAction.ClubManager:
                    HandleClubManager();
                    break;
                case MenuAction.InspectorScene:
                    // The row index is passed on so the handler can look up the scene name stored
                    // for that row.
                    HandleInspectorScene(index);
                    break;
                case MenuAction.EndSession:
                    HandleEndSession();
                    break;
                case MenuAction.Settings:
                    HandleSettings();
                    break;
                case MenuAction.Exit:
                    HandleExit();
                    break;
            }

            ResetDropdown();
            RefreshHeader();
        }

        private void ResetDropdown()
        {
            RefreshDropdownVisuals();
        }

        /// <summary>
        /// The prompt counts as usable only when its root and all three buttons are assigned. The
        /// label texts are optional.
        /// </summary>
        private bool HasLeavePromptUi()
        {
            return leavePromptRoot != null &&
                   saveAndLeaveButton != null &&
                   leaveWithoutSavingButton != null &&
                   cancelLeaveButton != null;
        }
        #endregion

        #region Menu Actions
        /// <summary>
        /// While live, Home asks first. The first button stops the broadcast and the source, the
        /// second stops only the source, and both then clear session state and load the start
        /// scene. A null cancel callback means Cancel only closes the prompt. When not live, Home
        /// goes straight to the start scene without stopping the source.
        /// </summary>
        private void HandleHome()
        {
            if (BroadcastRuntime.IsLive)
            {
                ShowLeavePrompt(
                    "Return Home?",
                    "A live stream is currently active. Stop the stream and return to the start scene?",
                    "Stop Stream & Go Home",
                    "Go Home",
                    "Cancel",
                    () =>
                    {
                        StopLiveBroadcastImmediately();
                        StopActiveSource();
                        GoHomeFromAnyScene();
                    },
                    () =>
                    {
                        StopActiveSource();
                        GoHomeFromAnyScene();
                    },
                    null);
                return;
            }

            GoHomeFromAnyScene();
        }

        /// <summary>
        /// Outside a session scene, End Session just goes home. Inside one, the end action stops
        /// the source and returns to the sport's session list. Without usable prompt UI it acts at
        /// once, stopping the broadcast first when live. With the prompt, the second button either
        /// ends the session without stopping the stream (when live) or does nothing ('Stay Here').
        /// </summary>
        private void HandleEndSession()
        {
            if (!IsSessionScene())
            {
                GoHomeFromAnyScene();
                return;
            }

            Action endSessionAction = () =>
            {
                StopActiveSource();
                ReturnToCurrentSportSessionsScreen();
            };

            if (BroadcastRuntime.IsLive)
            {
                if (!HasLeavePromptUi())
                {
                    StopLiveBroadcastImmediately();
                    endSessionAction();
                    return;
                }

                ShowLeavePrompt(
                    "End Session?",
                    "A live stream is currently active. Stop the stream and end this session?",
                    "Stop Stream & End Session",
                    "End Session",
                    "Cancel",
                    () =>
                    {
                        StopLiveBroadcastImmediately();
                        endSessionAction();
                    },
                    endSessionAction,
                    null);
                return;
            }

            if (!HasLeavePromptUi())
            {
                endSessionAction();
                return;
            }

            ShowLeavePrompt(
                "End Session?",
                "Are you sure you want to end this session and return to the save/load session page?",
                "End Session",
                "Stay Here",
                "Cancel",
                endSessionAction,
                () => { },
                null);
        }

        /// <summary>
        /// Prefers the global settings canvas when Resolve returns one: the canvas is opened, its
        /// settings page is shown and brought to the front, and the other two pages are hidden.
        /// Only when Resolve returns null does it fall back to the assigned settingsPage, which
        /// shows a toast if unassigned.
        /// </summary>
        private void HandleSettings()
        {
            GlobalSettingsCanvasController globalSettings =
                GlobalSettingsCanvasController.Resolve(true);

            if (globalSettings != null)
            {
                globalSettings.Open(null, null, null);

                GameObject resolvedSettingsPage = ResolveSettingsPage(globalSettings);
                SetPersistentPageActive(resolvedSettingsPage, true);
                SetPersistentPageActive(highlightManagerPage, false);
                SetPersistentPageActive(clubManagerPage, false);

                if (resolvedSettingsPage != null)
                    resolvedSettingsPage.transform.SetAsLastSibling();

                ResetDropdown();
                RefreshHeader();
                return;
            }

            ActivatePersistentPage(settingsPage, "Settings page is not assigned.");
        }

        private void HandleHighlightManager()
        {
            ActivatePersistentPage(highlightManagerPage, "Highlight Manager page is not assigned.");
        }

        private void HandleClubManager()
        {
            ActivatePersistentPage(clubManagerPage, "Club Manager page is not assigned.");
        }

        /// <summary>
        /// Shows the target page and hides the other persistent pages, so at most one of the three
        /// is active. An unassigned target shows the given toast and returns false without touching
        /// any page.
        /// </summary>
        private bool ActivatePersistentPage(GameObject targetPage, string missingMessage)
        {
            if (targetPage == null)
            {
                ShowToast(missingMessage);
                return false;
            }

            SetPersistentPageActive(settingsPage, targetPage == settingsPage);
            SetPersistentPageActive(highlightManagerPage, targetPage == highlightManagerPage);
            SetPersistentPageActive(clubManagerPage, targetPage == clubManagerPage);
            targetPage.SetActive(true);
            return true;
        }

        private static void SetPersistentPageActive(GameObject page, bool active)
        {
            if (page != null)
                page.SetActive(active);
        }

        /// <summary>
        /// Loads an inspector-defined scene through the navigator once
        /// Application.CanStreamedLevelBeLoaded confirms it is in Build Settings. Blank targets are
        /// ignored, and nothing loads when no navigator exists. Session state is not cleared and
        /// live state is not checked here.
        /// </summary>
        private void HandleInspectorScene(int index)
        {
            if (index < 0 || index >= _menuSceneTargets.Count)
                return;

            string sceneName = _menuSceneTargets[index];
            if (string.IsNullOrWhiteSpace(sceneName))
                return;

            if (!Application.CanStreamedLevelBeLoaded(sceneName))
            {
                ShowToast($"Scene '{sceneName}' is not in Build Settings.");
                return;
            }

            AppNavigator.Current?.GoToScene(sceneName);
        }

        /// <summary>
        /// Exit always asks for confirmation. While live, the buttons mirror Home, and the first
        /// one also stops the broadcast. Otherwise the first button stops the source and quits, and
        /// 'Stay Here' does nothing. Application.Quit has no effect in the Unity editor.
        /// </summary>
        private void HandleExit()
        {
            if (BroadcastRuntime.IsLive)
            {
                ShowLeavePrompt(
                    "Exit Application?",
                    "A live stream is currently active. Stop the stream and exit the application?",
                    "Stop Stream & Exit",
                    "Exit",
                    "Cancel",
                    () =>
                    {
                        StopLiveBroadcastImmediately();
                        StopActiveSource();
                        ExitApplication();
                    },
                    () =>
                    {
                        StopActiveSource();
                        ExitApplication();
                    },
                    null);
                return;
            }

            ShowLeavePrompt(
                "Exit Application?",
                "Are you sure you want to exit JalriTor?",
                "Exit",
                "Stay Here",
                "Cancel",
                () =>
                {
                    StopActiveSource();
                    ExitApplication();
                },
                () => { },
                null);
        }

        /// <summary>
        /// A scene is a session scene when the navigator has an active section, when its name
        /// contains 'Scoring' in any case, or when it equals one of the five sport scene names
        /// ignoring case. 'CricketScoring' and 'cricket' both match.
        /// </summary>
        private bool IsSessionScene()
        {
            if (AppNavigator.Current != null &&
                AppNavigator.Current.ActiveSection != null)
            {
                return true;
            }

            string activeScene = SceneManager.GetActiveScene().name;
            if (string.IsNullOrWhiteSpace(activeScene))
                return false;

            if (activeScene.IndexOf("Scoring", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            return string.Equals(activeScene, cricketSessionsSceneName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(activeScene, basketballSessionsSceneName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(activeScene, roadTennisSessionsSceneName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(activeScene, footballSessionsSceneName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(activeScene, netballSessionsSceneName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the first active BroadcastPanelController found is stopped. If there is none in the
        /// scene, nothing happens.
        /// </summary>
        private void StopLiveBroadcastImmediately()
        {
            BroadcastPanelController panel =
                FindFirstObjectByType<BroadcastPanelController>();

            if (panel == null)
                return;

            panel.StopBroadcastImmediately();
        }

        /// <summary>
        /// Failures are logged as warnings so the leave, exit or end-session steps that follow
        /// still run.
        /// </summary>
        private void StopActiveSource()
        {
            Video.AvProSourceProvider sourceProvider =
                FindFirstObjectByType<Video.AvProSourceProvider>();

            if (sourceProvider != null)
            {
                try { sourceProvider.StopSource(); }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[GlobalDropdownMenuController] Failed to stop source: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Clears the active match, session flow and match context before loading the start scene.
        /// A failure there is logged, and the scene still loads.
        /// </summary>
        private void GoHomeFromAnyScene()
        {
            try
            {
                Core.Services.ActiveMatchService.ClearActive();
                Core.Services.SessionFlowService.Clear();
                Core.Utils.MatchContext.SetCurrent(string.Empty);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GlobalDropdownMenuController] Failed clearing active session state before going home: {ex.Message}");
            }

            ReturnToJalriTorStart();
        }

        /// <summary>
        /// The navigator's EndActiveSectionSession is tried first, and a true result ends the
        /// method. Otherwise a CricketSectionController, searched including inactive objects, ends
        /// the session. If neither is available, a toast reports the failure.
        /// </summary>
        private void ReturnToCurrentSportSessionsScreen()
        {
            if (AppNavigator.Current != null &&
                AppNavigator.Current.EndActiveSectionSession())
            {
                return;
            }

            CricketSectionController controller =
                FindFirstObjectByType<CricketSectionController>(FindObjectsInactive.Include);

            if (controller != null)
            {
                controller.EndSessionAndReturnToMainScreen();
                return;
            }

            ShowToast("Could not return to the session list in this scene.");
        }

        /// <summary>
        /// Loads the resolved start scene in single mode, which replaces the loaded scenes. A blank
        /// name, or one missing from Build Settings, shows a toast instead and loads nothing.
        /// </summary>
        private void ReturnToJalriTorStart()
        {
            string startSceneName = ResolveStartSceneName();
            if (string.IsNullOrWhiteSpace(startSceneName))
            {
                ShowToast("JalriTor start scene is not configured.");
                return;
            }

            if (!Application.CanStreamedLevelBeLoaded(startSceneName))
            {
                ShowToast($"Start scene '{startSceneName}' is not in Build Settings.");
                Debug.LogError($"[GlobalDropdownMenuController] Start scene is not in Build Settings: {startSceneName}");
                return;
            }

            // Always load the exact start scene directly.
            Debug.Log($"[GlobalDropdownMenuController] Loading home scene directly: {startSceneName}");
            SceneManager.LoadScene(startSceneName);
        }

        /// <summary>
        /// An assigned settingsPage wins. Otherwise a direct child named 'Settings' under the
        /// global settings object is used, or null if there is none.
        /// </summary>
        private GameObject ResolveSettingsPage(GlobalSettingsCanvasController globalSettings)
        {
            if (settingsPage != null)
                return settingsPage;

            if (globalSettings == null)
                return null;

            Transform settingsChild = globalSettings.transform.Find("Settings");
            return settingsChild != null ? settingsChild.gameObject : null;
        }

        /// <summary>
        /// Uses the navigator's start scene name first, then the inspector value, then an empty
        /// string, which callers treat as not configured.
        /// </summary>
        private string ResolveStartSceneName()
        {
            if (AppNavigator.Current != null &&
                !string.IsNullOrWhiteSpace(AppNavigator.Current.StartSceneName))
            {
                return AppNavigator.Current.StartSceneName;
            }

            if (!string.IsNullOrWhiteSpace(jalriTorStartSceneName))
                return jalriTorStartSceneName;

            return string.Empty;
        }

        private void ExitApplication()
        {
            Application.Quit();
        }
        #endregion

        #region Prompt / Toast
        /// <summary>
        /// Stores the callbacks, replacing any still pending from an earlier prompt, sets whichever
        /// labels are assigned and shows the prompt. The buttons hide the prompt before running the
        /// stored callback, and a null callback just closes it.
        /// </summary>
        public void ShowLeavePrompt(
            string title,
            string message,
            string primaryButtonLabel,
            string secondaryButtonLabel,
            string cancelButtonLabel,
            Action onConfirmPrimary,
            Action onConfirmSecondary,
            Action onCancel)
        {
            _onConfirmPrimary = onConfirmPrimary;
            _onConfirmSecondary = onConfirmSecondary;
            _onCancel = onCancel;

            if (leavePromptTitleText != null)
                leavePromptTitleText.text = title;

            if (leavePromptMessageText != null)
                leavePromptMessageText.text = message;

            if (saveAndLeaveButtonText != null)
                saveAndLeaveButtonText.text = primaryButtonLabel;

            if (leaveWithoutSavingButtonText != null)
                leaveWithoutSavingButtonText.text = secondaryButtonLabel;

            if (cancelLeaveButtonText != null)
                cancelLeaveButtonText.text = cancelButtonLabel;

            if (leavePromptRoot != null)
                leavePromptRoot.SetActive(true);
        }

        /// <summary>
        /// Clearing the callbacks keeps a stale action from running on a later click.
        /// </summary>
        public void HideLeavePrompt()
        {
            if (leavePromptRoot != null)
                leavePromptRoot.SetActive(false);

            _onConfirmPrimary = null;
            _onConfirmSecondary = null;
            _onCancel = null;
        }

        /// <summary>
        /// Each call replaces the text and restarts the timer. The duration is at least 0.5
        /// seconds, so a toastSeconds of 0 gives 0.5 and the default of 2 gives 2. The text is set
        /// even when the toast root is missing, but then nothing is shown.
        /// </summary>
        public void ShowToast(string msg)
        {
            if (toastText != null)
                toastText.text = msg;

            if (toastRoot != null)
            {
                toastRoot.SetActive(true);
                _toastHideAt = Time.unscaledTime + Mathf.Max(0.5f, toastSeconds);
            }
        }
        #endregion
    }
}

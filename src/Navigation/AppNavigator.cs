/*
 * Routes scene changes for the app and tracks the one scoring section whose unsaved state governs
 * them. Callers go through RequestSceneChange, which stores a pending scene name. If the active
 * section reports unsaved changes, it first asks the global dropdown menu to show a save, leave or
 * cancel prompt, and LoadPendingScene then starts the load coroutine. The coroutine stops
 * broadcast, highlight and video preview components, shows a loading overlay and loads the scene
 * asynchronously. The sceneLoaded callback then clears the pending name and transition flag and
 * re-resolves the section. Sections register themselves, the section actions below operate on
 * whichever one is active, and OnNavigationStateChanged fires after each state change.
 */
using System;
using System.Collections;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.Highlights;
using JalriTor.UI.Broadcast;
using JalriTor.UI.Common;
using JalriTor.UI.EmptyState;
using JalriTor.UI.Navigation;
using JalriTor.Video;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JalriTor.Navigation
{
    /// <summary>
    /// Acts as a single-instance component reached through Current; a second instance destroys its
    /// own GameObject in Awake.
    /// </summary>
    public class AppNavigator : MonoBehaviour
    {
        [Header("Scene Names")]
        [SerializeField] private string startSceneName = "Start";

        /// <summary>
        /// Scene requested but not yet loaded; set by RequestSceneChange before any prompt, cleared
        /// on cancel, after the load completes, and in OnSceneLoaded.
        /// </summary>
        private string _pendingSceneName;
        /// <summary>
        /// True from the moment the load coroutine begins until OnSceneLoaded or CancelPendingScene
        /// resets it, or the load fails to start; while set, new requests and LoadPendingScene
        /// calls are dropped.
        /// </summary>
        private bool _isTransitioning;

        public static AppNavigator Current { get; private set; }

        /// <summary>
        /// May be null when no section is registered or found in the scene; the section actions
        /// re-resolve it before use.
        /// </summary>
        public IScoringSection ActiveSection { get; private set; }

        public string CurrentSceneName => SceneManager.GetActiveScene().name;

        public string PendingSceneName => _pendingSceneName;

        public string StartSceneName => startSceneName;

        public bool IsTransitioning => _isTransitioning;

        public event Action OnNavigationStateChanged;

        private void Awake()
        {
            // Only the first instance keeps Current; later ones remove themselves before
            // subscribing, so sceneLoaded gets a single handler.
            if (Current != null && Current != this)
            {
                Destroy(gameObject);
                return;
            }

            Current = this;
            SceneManager.sceneLoaded += OnSceneLoaded;

            // Covers a section that was already in the scene before Current was assigned, since
            // its registration calls would have found Current null.
            ActiveSection = ResolveActiveSectionFromScene();
        }

        private void OnDestroy()
        {
            if (Current == this)
                Current = null;

            // Removing a handler that was never added, as on a destroyed duplicate, has no effect.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // A finished scene load is what ends a transition; the coroutine itself leaves
            // _isTransitioning set when the load succeeds.
            _pendingSceneName = null;
            _isTransitioning = false;

            ActiveSection = ResolveActiveSectionFromScene();

            Debug.Log($"[AppNavigator] Loaded scene: {scene.name}");
            NotifyNavigationStateChanged();
        }

        public void RegisterSection(IScoringSection section)
        {
            if (section == null)
                return;

            ActiveSection = section;
            Debug.Log($"[AppNavigator] Registered section: {section.SectionDisplayName}");
            NotifyNavigationStateChanged();
        }

        public void UnregisterSection(IScoringSection section)
        {
            if (section == null)
                return;

            // Only the currently active section can clear itself, so disabling an older section
            // cannot null out a newer one that registered after it.
            if (ReferenceEquals(ActiveSection, section))
            {
                Debug.Log($"[AppNavigator] Unregistered section: {section.SectionDisplayName}");
                ActiveSection = null;
                NotifyNavigationStateChanged();
            }
        }

        /// <summary>
        /// Looks up a section in the scene only when none is held, so an explicitly registered
        /// section is never replaced here.
        /// </summary>
        private void RefreshActiveSectionReference()
        {
            if (ActiveSection != null)
                return;

            ActiveSection = ResolveActiveSectionFromScene();

            if (ActiveSection != null)
                Debug.Log($"[AppNavigator] Resolved active section from scene: {ActiveSection.SectionDisplayName}");
        }

        /// <summary>
        /// Returns the first CricketSectionController found in loaded scenes, inactive ones
        /// included, whether or not it is enabled; returns null when there is none.
        /// </summary>
        private IScoringSection ResolveActiveSectionFromScene()
        {
            var cricket = FindFirstObjectByType<CricketSectionController>(FindObjectsInactive.Include);
            if (cricket != null && cricket.isActiveAndEnabled)
                return cricket;

            if (cricket != null)
                return cricket;

            return null;
        }

        // =====================================================
        // PUBLIC NAV ENTRYPOINTS
        // =====================================================

        public void GoHome()
        {
            RequestSceneChange(startSceneName);
        }

        public void GoToScene(string sceneName)
        {
            RequestSceneChange(sceneName);
        }

        public void RequestSceneChange(string sceneName)
        {
            // Checks run in order: transition in progress, blank name, then same as current, each
            // returning without setting a pending name.
            if (_isTransitioning)
            {
                Debug.Log("[AppNavigator] Scene change ignored because a transition is already in progress.");
                return;
            }

            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogWarning("[AppNavigator] Scene name is empty.");
                return;
            }

            // Requesting the scene already active does nothing; for example, GoHome while on the
            // start scene fires no prompt and no reload.
            if (sceneName == CurrentSceneName)
                return;

            _pendingSceneName = sceneName;

            // Unsaved changes go through the prompt, whose three callbacks either save and then
            // load, load without saving, or cancel and drop the pending name. Without a dropdown
            // controller the scene loads at once and the unsaved changes are not saved.
            if (ActiveSection != null && ActiveSection.HasUnsavedChanges)
            {
                if (GlobalDropdownMenuController.Current != null)
                {
                    GlobalDropdownMenuController.Current.ShowLeavePrompt(
                        title: $"Leave {ActiveSection.SectionDisplayName}?",
                        message: "You have unsaved changes. What would you like to do?",
                        primaryButtonLabel: "Save & Leave",
                        secondaryButtonLabel: "Leave Without Saving",
                        cancelButtonLabel: "Cancel",
                        onConfirmPrimary: () =>
                        {
                            ActiveSection.SaveState();
                            LoadPendingScene();
                        },
                        onConfirmSecondary: () =>
                        {
                            LoadPendingScene();
                        },
                        onCancel: () =>
                        {
                            CancelPendingScene();
                        }
                    );
                }
                else
                {
                    Debug.LogWarning("[AppNavigator] No GlobalDropdownMenuController found. Leaving without prompt.");
                    LoadPendingScene();
                }

                return;
            }

            LoadPendingScene();
        }

        /// <summary>
        /// Public so prompt callbacks and other UI can commit the stored target; does nothing
        /// during a transition or when no target is pending.
        /// </summary>
        public void LoadPendingScene()
        {
            if (_isTransitioning)
                return;

            if (string.IsNullOrWhiteSpace(_pendingSceneName))
                return;

            StartCoroutine(LoadPendingSceneRoutine());
        }

        private IEnumerator LoadPendingSceneRoutine()
        {
            if (_isTransitioning)
                yield break;

            _isTransitioning = true;

            // The target is copied so the load uses the name as it stood at this point, even if
            // _pendingSceneName changes during the frames below.
            string target = _pendingSceneName;
            if (string.IsNullOrWhiteSpace(target))
            {
                _isTransitioning = false;
                yield break;
            }

            Debug.Log($"[AppNavigator] Beginning safe scene transition to: {target}");

            // 1) Stop broadcast first
            var broadcast = FindFirstObjectByType<BroadcastPanelController>();
            // FindFirstObjectByType without FindObjectsInactive.Include finds only active objects,
            // so an inactive panel, bootstrap or provider is skipped here.
            if (broadcast != null)
            {
                // Each teardown step is wrapped separately, so one failing component logs a
                // warning and the remaining steps still run.
                try
                {
                    broadcast.StopBroadcastImmediately();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex.Message);
                }
            }

            // 2) Reset highlight workflow state
            var highlightBootstrap = FindFirstObjectByType<HighlightBootstrap>();
            if (highlightBootstrap != null)
            {
                try
                {
                    highlightBootstrap.SetLiveBroadcastActive(false);
                    highlightBootstrap.SetSourceActive(false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex.Message);
                }
            }

            // 3) Stop/release current preview source
            var provider = FindFirstObjectByType<AvProSourceProvider>();
            if (provider != null)
            {
                try
                {
                    provider.StopSource();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning(ex.Message);
                }
            }

            if (SceneLoadingOverlay.Current != null)
                SceneLoadingOverlay.Current.Show("Loading...");

            // Two frames pass after the overlay is shown and the sources are stopped, before
            // loading starts.
            yield return null;
            yield return null;

            // 4) Load new scene
            var op = SceneManager.LoadSceneAsync(target);
            // Unity returns null when the scene cannot be loaded, for example when the name is not
            // in the build settings. The flag and overlay are reset here because OnSceneLoaded
            // will not fire.
            if (op == null)
            {
                Debug.LogError($"[AppNavigator] Failed to load scene: {target}");
                if (SceneLoadingOverlay.Current != null)
                    SceneLoadingOverlay.Current.Hide();

                _isTransitioning = false;
                yield break;
            }

            // With activation allowed, isDone becomes true once the new scene has been loaded and
            // activated.
            op.allowSceneActivation = true;

            while (!op.isDone)
                yield return null;

            _pendingSceneName = null;

            if (SceneLoadingOverlay.Current != null)
                SceneLoadingOverlay.Current.Hide();
        }

        /// <summary>
        /// Used as the prompt's cancel callback; the current scene stays loaded and listeners are
        /// told the pending target is gone.
        /// </summary>
        public void CancelPendingScene()
        {
            Debug.Log("[AppNavigator] Scene change cancelled.");
            _pendingSceneName = null;
            _isTransitioning = false;
            NotifyNavigationStateChanged();
        }

        // =====================================================
        // SECTION ACTIONS
        // =====================================================

        public bool EndActiveSectionSession()
        {
            // Each section action first re-resolves the section when none is registered, then logs
            // and returns if still none is found.
            RefreshActiveSectionReference();

            if (ActiveSection == null)
            {
                Debug.LogWarning("[AppNavigator] No active scoring section to end.");
                return false;
            }

            // Only sections implementing IEndSessionTarget can end a session; for any other
            // section the method returns false without changing anything.
            if (ActiveSection is IEndSessionTarget endable)
            {
                endable.EndSessionAndReturnToMainScreen();
                // Ending may disable the section and unregister it, so the reference is resolved
                // again before listeners are notified.
                RefreshActiveSectionReference();
                NotifyNavigationStateChanged();
                return true;
            }

            Debug.LogWarning("[AppNavigator] Active section does not implement IEndSessionTarget.");
            return false;
        }

        public void SaveActiveSection()
        {
            RefreshActiveSectionReference();

            if (ActiveSection == null)
            {
                Debug.LogWarning("[AppNavigator] No active scoring section to save.");
                return;
            }

            ActiveSection.SaveState();
            // The toast is skipped when no dropdown controller exists; the save itself has already
            // happened.
            GlobalDropdownMenuController.Current?.ShowToast($"Saved {ActiveSection.SectionDisplayName}");
            NotifyNavigationStateChanged();
        }

        public void ResumeActiveSection()
        {
            RefreshActiveSectionReference();

            if (ActiveSection == null)
            {
                Debug.LogWarning("[AppNavigator] No active scoring section to resume.");
                return;
            }

            // Without a save record, the section's LoadState is never called, so no scoring state
            // is touched.
            if (!ActiveSection.HasSavedState)
            {
                GlobalDropdownMenuController.Current?.ShowToast("No saved state found.");
                return;
            }

            ActiveSection.LoadState();
            GlobalDropdownMenuController.Current?.ShowToast($"Resumed {ActiveSection.SectionDisplayName}");
            NotifyNavigationStateChanged();
        }

        public void ClearActiveSectionSave()
        {
            RefreshActiveSectionReference();

            // Returns with no log or toast when no section exists, unlike the other actions.
            if (ActiveSection == null)
                return;

            ActiveSection.ClearSavedState();
            GlobalDropdownMenuController.Current?.ShowToast("Cleared saved state");
            NotifyNavigationStateChanged();
        }

        /// <summary>
        /// Public so sections can raise it after their own dirty, save and load changes.
        /// </summary>
        public void NotifyNavigationStateChanged()
        {
            OnNavigationStateChanged?.Invoke();
        }
    }
}

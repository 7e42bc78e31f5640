/*
 * Registers the cricket scoring section with the app navigator while the component is enabled,
 * tracks whether the section has unsaved changes, and saves and restores the current match.
 * SaveState writes the match through MatchRepository and then stores a small JSON record under one
 * fixed key. LoadState reads that record back and resumes the match by its id into the
 * ScoringController. EndSessionAndReturnToMainScreen stops the broadcast, highlight and video
 * objects it finds in the scene, clears the session context and shows an empty-state page by
 * whichever route exists. Almost every state change ends by notifying the navigator so it can
 * refresh.
 */
using System;
using System.Reflection;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Highlights;
using JalriTor.UI.Scoring;
using JalriTor.UI.EmptyState;
using JalriTor.UI.Navigation;
using JalriTor.UI.Broadcast;
using JalriTor.Highlights;
using JalriTor.Video;
using UnityEngine;
using JalriTor.Highlights.Remote;

namespace JalriTor.Navigation
{
    /// <summary>
    /// JsonUtility serializes the public fields of this [Serializable] class, and the JSON text is
    /// what sits under SaveKey.
    /// </summary>
    [Serializable]
    public class CricketSectionSaveData
    {
        /// <summary>
        /// LoadState passes this id to MatchRepository.TryResumeMatch, so a record with a blank id
        /// is treated as invalid.
        /// </summary>
        public string matchId;
        public string lastSavedUtc;
        /// <summary>
        /// GetSavedDisplayName returns this label without resuming the match.
        /// </summary>
        public string displayName;
    }

    public class CricketSectionController : MonoBehaviour, IScoringSection, IEndSessionTarget
    {
        /// <summary>
        /// Every save uses this one key, so a new save replaces the previous cricket record.
        /// </summary>
        private const string SaveKey = "jalritor_cricket_section_save";

        [Header("References")]
        [SerializeField] private ScoringController scoringController;

        [Header("State")]
        [SerializeField] private bool hasUnsavedChanges = false;
        [SerializeField] private GameObject sessionListRoot;
        [SerializeField] private GameObject liveScoringRoot;

        public string SectionId => "cricket";
        public string SectionDisplayName => "Cricket Scoring";

        public bool HasUnsavedChanges => hasUnsavedChanges;
        /// <summary>
        /// This only checks that the key exists, so the stored JSON can still be unreadable;
        /// LoadState and GetSavedDisplayName handle that case themselves.
        /// </summary>
        public bool HasSavedState => SectionSaveStore.HasKey(SaveKey);

        private void Awake()
        {
            // If no reference is assigned, the first ScoringController in the scene is used. The
            // field may stay null, and then save and load log a warning and stop.
            if (scoringController == null)
                scoringController = FindFirstObjectByType<ScoringController>();
        }

        private void Start()
        {
            // On first activation OnEnable runs before Start, so the section registers twice. The
            // second call reaches a navigator that only became current after OnEnable.
            AppNavigator.Current?.RegisterSection(this);
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        private void OnEnable()
        {
            AppNavigator.Current?.RegisterSection(this);
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        private void OnDisable()
        {
            // Unregistering on disable keeps a deactivated section out of the navigator's set.
            AppNavigator.Current?.UnregisterSection(this);
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public void MarkDirty()
        {
            // The early return means the navigator is notified only on the change from clean to
            // dirty, not on every edit.
            if (hasUnsavedChanges)
                return;

            hasUnsavedChanges = true;
            Debug.Log("[CricketSectionController] Marked dirty.");
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public void MarkClean()
        {
            // The navigator is notified only on the change from dirty to clean.
            if (!hasUnsavedChanges)
                return;

            hasUnsavedChanges = false;
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public void SaveState()
        {
            if (scoringController == null)
            {
                Debug.LogWarning("[CricketSectionController] Cannot save: ScoringController not found.");
                return;
            }

            Match currentMatch = scoringController.CurrentMatch;
            if (currentMatch == null)
            {
                Debug.LogWarning("[CricketSectionController] Cannot save: CurrentMatch is null.");
                return;
            }

            // The match is saved to the repository before the id is checked. If the id turns out
            // blank, the match is still stored, but no section record is written and the dirty
            // flag stays set.
            MatchRepository.Save(currentMatch);

            var data = new CricketSectionSaveData
            {
                matchId = GetMatchId(currentMatch),
                lastSavedUtc = DateTime.UtcNow.ToString("o"),
                displayName = BuildDisplayName(currentMatch)
            };

            if (string.IsNullOrWhiteSpace(data.matchId))
            {
                Debug.LogWarning("[CricketSectionController] Cannot save section state: match id is empty.");
                return;
            }

            string json = JsonUtility.ToJson(data);
            SectionSaveStore.SaveJson(SaveKey, json);
            // The match id is registered with the session flow under the scene name resolved for
            // "Cricket"; LoadState does the same after a resume.
            SessionFlowService.Track(data.matchId, "Cricket", SessionFlowService.ResolveSceneName("Cricket"));

            // The flag is cleared only after the repository save, the record and the tracking have
            // all succeeded.
            hasUnsavedChanges = false;
            Debug.Log("[CricketSectionController] Saved cricket section state.");
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public void LoadState()
        {
            // Even with no record, the navigator is still notified so it can refresh its view.
            if (!HasSavedState)
            {
                Debug.Log("[CricketSectionController] No saved cricket state found.");
                AppNavigator.Current?.NotifyNavigationStateChanged();
                return;
            }

            // Unlike the other failure paths, this return does not notify the navigator.
            if (scoringController == null)
            {
                Debug.LogWarning("[CricketSectionController] Cannot load: ScoringController not found.");
                return;
            }

            string json = SectionSaveStore.LoadJson(SaveKey);
            CricketSectionSaveData data = JsonHelper.FromJsonOrNull<CricketSectionSaveData>(json);
            // Damaged text leaves data null, and a record without an id cannot resume a match.
            if (data == null || string.IsNullOrWhiteSpace(data.matchId))
            {
                Debug.LogWarning("[CricketSectionController] Saved cricket state is invalid.");
                AppNavigator.Current?.NotifyNavigationStateChanged();
                return;
            }

            Match resumed;
            // A resume counts only when the call reports success and also yields a non-null match.
            bool success = MatchRepository.TryResumeMatch(data.matchId, out resumed);
            if (!success || resumed == null)
            {
                Debug.LogWarning($"[CricketSectionController] Failed to resume saved match: {data.matchId}");
                AppNavigator.Current?.NotifyNavigationStateChanged();
                return;
            }

            scoringController.LoadExternalMatch(resumed);
            SessionFlowService.Track(data.matchId, "Cricket", SessionFlowService.ResolveSceneName("Cricket"));

            hasUnsavedChanges = false;
            Debug.Log("[CricketSectionController] Loaded cricket section state.");
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public void ClearSavedState()
        {
            // Both the record and the session flow are cleared, but hasUnsavedChanges is left as
            // it was.
            SectionSaveStore.Clear(SaveKey);
            SessionFlowService.Clear();
            Debug.Log("[CricketSectionController] Cleared cricket saved state.");
            AppNavigator.Current?.NotifyNavigationStateChanged();
        }

        public string GetSavedDisplayName()
        {
            // A missing record or unreadable JSON yields an empty string rather than null.
            if (!HasSavedState)
                return "";

            string json = SectionSaveStore.LoadJson(SaveKey);
            CricketSectionSaveData data = JsonHelper.FromJsonOrNull<CricketSectionSaveData>(json);
            if (data == null)
                return "";

            return data.displayName;
        }

        private string BuildDisplayName(Match match)
        {
            // "Team A" and "Team B" are passed as default team names. Any exception from the
            // resolver falls back to a generic label, so naming never aborts a save.
            try
            {
                return TeamDisplayNameResolver.ForMatch(match, "Team A", "Team B");
            }
            catch
            {
                return "Cricket Match";
            }
        }

        private string GetMatchId(Match match)
        {
            // Candidate ids are tried in order: MatchId, then a public property named "Id", then a
            // public field named "Id". The first non-blank string wins, and exceptions are
            // swallowed. Example: MatchId is blank and the Id property holds "m1", so the result
            // is "m1".
            if (match == null)
                return "";

            try
            {
                if (!string.IsNullOrWhiteSpace(match.MatchId))
                    return match.MatchId;
            }
            catch
            {
            }

            try
            {
                var type = match.GetType();

                var idProp = type.GetProperty("Id");
                if (idProp != null)
                {
                    // A non-string Id gives null through "as string" and is skipped.
                    var value = idProp.GetValue(match) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }

                var idField = type.GetField("Id");
                if (idField != null)
                {
                    var value = idField.GetValue(match) as string;
                    if (!string.IsNullOrWhiteSpace(value))
                        return value;
                }
            }
            catch
            {
            }

            return "";
        }

        public void EndSessionAndReturnToMainScreen()
        {
            // The flag is cleared first, so the session ends without SaveState and later
            // notifications report no unsaved changes.
            hasUnsavedChanges = false;

            // FindObjectsInactive.Include also finds disabled objects. Each teardown step has its
            // own try, so one failure does not skip the steps after it.
            var broadcast = FindFirstObjectByType<BroadcastPanelController>(FindObjectsInactive.Include);
            if (broadcast != null)
            {
                try
                {
                    broadcast.StopBroadcastImmediately();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[CricketSectionController] Failed to stop broadcast: {ex.Message}");
                }
            }

            var highlightBootstrap = FindFirstObjectByType<HighlightBootstrap>(FindObjectsInactive.Include);
            if (highlightBootstrap != null)
            {
                try
                {
                    // Both the live-broadcast and source flags are turned off so highlight capture
                    // stops with the session.
                    highlightBootstrap.SetLiveBroadcastActive(false);
                    highlightBootstrap.SetSourceActive(false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[CricketSectionController] Failed to reset highlight state: {ex.Message}");
                }
            }

            var provider = FindFirstObjectByType<AvProSourceProvider>(FindObjectsInactive.Include);
            if (provider != null)
            {
                try
                {
                    provider.StopSource();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[CricketSectionController] Failed to stop source: {ex.Message}");
                }
            }

            // The active match is paused rather than saved, the session flow is cleared, and the
            // current match context is set to empty.
            ActiveMatchService.PauseActive();
            SessionFlowService.Clear();
            MatchContext.SetCurrent(string.Empty);

            // Three routes are tried in order: an EmptyStateController, then a PageRouter found in
            // the scene, then toggling the two serialized roots.
            var empty = FindFirstObjectByType<EmptyStateController>(FindObjectsInactive.Include);
            if (empty != null)
            {
                empty.Refresh();

                var router = empty.GetComponent<PageRouter>();
                // Only a router on the same object as the EmptyStateController that has an
                // empty-state page is used here; otherwise the roots are toggled directly.
                if (router != null && router.pageEmptyState != null)
                {
                    router.ShowEmpty();
                }
                else
                {
                    if (liveScoringRoot != null)
                        liveScoringRoot.SetActive(false);

                    if (sessionListRoot != null)
                        sessionListRoot.SetActive(true);
                }

                Debug.Log("[CricketSectionController] Ended session via EmptyStateController refresh flow.");
                AppNavigator.Current?.NotifyNavigationStateChanged();
                // Returning here keeps the fallback routes below from also running.
                return;
            }

            var pageRouter = FindFirstObjectByType<PageRouter>(FindObjectsInactive.Include);
            // This fallback applies only when the scene's PageRouter has an empty-state page
            // assigned.
            if (pageRouter != null && pageRouter.pageEmptyState != null)
            {
                pageRouter.ShowEmpty();
                Debug.Log("[CricketSectionController] Ended session via PageRouter fallback.");
            }
            else
            {
                // The roots are null-checked, so if neither is assigned this route changes nothing
                // visible.
                if (liveScoringRoot != null)
                    liveScoringRoot.SetActive(false);

                if (sessionListRoot != null)
                    sessionListRoot.SetActive(true);

                Debug.Log("[CricketSectionController] Ended session via legacy root toggle fallback.");
            }

            AppNavigator.Current?.NotifyNavigationStateChanged();
        }
    }
}

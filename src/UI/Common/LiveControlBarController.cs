/*
 * Drives a status strip of rich-text labels and an indicator dot that summarise the current match,
 * the session state, the last save result, the highlight count and the stream state. Update
 * refreshes the labels on an unscaled-time interval and animates the dot and stream text every
 * frame, while the repository save event and the two public MarkSave methods force an immediate
 * refresh. RefreshNow resolves a match through a chain of fallbacks, remembers the last one found,
 * and passes it to the per-section refresh methods. Much of the data is read by reflection from
 * scene behaviours or objects that expose members with expected names, and a missing member or a
 * thrown exception counts as no value. Two coroutine handles are kept in fields so a new flash or
 * pop stops the running one, and OnDisable stops both and restores the captured scales.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.Highlights;
using JalriTor.UI.Broadcast;
using JalriTor.UI.Scoring;
using JalriTor.UI.Navigation;
using JalriTor.UI.TopBar;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace JalriTor.UI.Common
{
    /// <summary>
    /// Unity calls OnEnable, Update and OnDisable on this component, and every refresh path starts
    /// from one of those three or from the save hooks.
    /// </summary>
    public class LiveControlBarController : MonoBehaviour
    {
        [Header("Match")]
        [SerializeField] private TMP_Text matchTitleText;
        /// <summary>
        /// Receives "SCORE: runs/wickets", taken from a realtime scene snapshot when one is found,
        /// otherwise computed from the last innings' deliveries.
        /// </summary>
        [SerializeField] private TMP_Text scoreText;
        /// <summary>
        /// Receives the innings number and, when it is known, the overs as completed.balls.
        /// </summary>
        [SerializeField] private TMP_Text inningsText;

        [Header("Session")]
        [SerializeField] private TMP_Text sessionStatusText;
        /// <summary>
        /// Shows _lastSaveStatus, which only the save event and the two public MarkSave methods
        /// change.
        /// </summary>
        [SerializeField] private TMP_Text saveStatusText;

        [Header("Stream")]
        [SerializeField] private TMP_Text streamStatusText;
        /// <summary>
        /// Shown only while the stream status equals liveText or connectingText, and hidden
        /// otherwise. Its alpha and scale are rewritten every frame while shown.
        /// </summary>
        [SerializeField] private Image streamLiveDot;

        [Header("Highlights")]
        [SerializeField] private TMP_Text highlightsText;

        /// <summary>
        /// When true and no match has ever been resolved, the chosen root is deactivated and
        /// RefreshNow returns before any section is refreshed.
        /// </summary>
        [SerializeField] private bool hideIfNoMatch = false;
        /// <summary>
        /// When left unassigned, RefreshNow hides or shows this component's own GameObject instead.
        /// </summary>
        [SerializeField] private GameObject rootToHideIfNoMatch;

        [Header("Optional Sources")]
        [SerializeField] private MonoBehaviour broadcastStatusSource;

        [Header("Panel Visibility")]
        [SerializeField] private GameObject scoringPanelRoot;
        /// <summary>
        /// Treated as the saved games panel. While it is visible, the match title is hidden
        /// whatever the scoring panel shows.
        /// </summary>
        [SerializeField] private GameObject savedGamesPanelRoot;

        /// <summary>
        /// These three strings are displayed and also compared case-insensitively to pick colours
        /// and animations. ReadBroadcastStatus returns only one of them, so editing one changes
        /// both the label and the matching.
        /// </summary>
        [SerializeField] private string liveText = "LIVE";
        [SerializeField] private string offlineText = "OFFLINE";
        [SerializeField] private string connectingText = "CONNECTING";

        [Header("Behaviour")]
        [SerializeField] private float refreshInterval = 0.5f;
        [SerializeField] private bool showMatchTitleOnlyOnScoringPanel = true;
        /// <summary>
        /// Gates both reflection scans of the scene, the one for session state and the one for
        /// score. When false, session and score come only from the resolved Match.
        /// </summary>
        [SerializeField] private bool preferRealtimePanelState = true;

        [Header("Styling")]
        [SerializeField] private string labelColor = "#9CA3AF";
        [SerializeField] private string valueColor = "#FFFFFF";
        [SerializeField] private string liveValueColor = "#FF3B30";
        [SerializeField] private string connectingValueColor = "#F59E0B";
        [SerializeField] private string okValueColor = "#22C55E";
        [SerializeField] private string errorValueColor = "#EF4444";
        [SerializeField] private string pausedValueColor = "#F59E0B";
        [SerializeField] private string inactiveValueColor = "#9CA3AF";

        [Header("Animation")]
        [SerializeField] private bool animateLiveElements = true;
        /// <summary>
        /// Multiplies unscaled time inside a sine. With the default of 4 a full pulse takes about
        /// 2π/4 ≈ 1.57 seconds, and the connecting pulse runs at 0.65 of this speed.
        /// </summary>
        [SerializeField] private float livePulseSpeed = 4f;
        /// <summary>
        /// Extra scale at the top of the stream text pulse, so the default grows the text up to
        /// 1.08 times its base scale.
        /// </summary>
        [SerializeField] private float liveTextPulseAmount = 0.08f;
        [SerializeField] private float statusFlashDuration = 0.35f;
        /// <summary>
        /// The highlight pop spends half of highlightPopDuration scaling up to this factor and the
        /// other half scaling back down.
        /// </summary>
        [SerializeField] private float highlightPopScale = 1.12f;
        [SerializeField] private float highlightPopDuration = 0.18f;

        [Header("Animated Colors")]
        [SerializeField] private Color offlineColor = new Color(0.75f, 0.75f, 0.75f, 1f);
        [SerializeField] private Color connectingColor = new Color(1f, 0.72f, 0.20f, 1f);
        [SerializeField] private Color liveColor = new Color(1f, 0.23f, 0.19f, 1f);

        /// <summary>
        /// Starts at 0, so the first Update after enabling always refreshes.
        /// </summary>
        private float _nextRefreshTime;
        /// <summary>
        /// Keeps Subscribe and Unsubscribe balanced when OnEnable or OnDisable run more than once.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Holds "OK" or "ERROR". Only a case-insensitive "OK" is drawn in okValueColor, and
        /// anything else gets errorValueColor.
        /// </summary>
        private string _lastSaveStatus = "OK";
        /// <summary>
        /// Written only by RefreshStreamStatus and read every frame by the animations, so the
        /// per-frame code does no reflection. While it is empty, ExtractCurrentStreamStatus reports
        /// offlineText.
        /// </summary>
        private string _currentStreamStatus = string.Empty;
        /// <summary>
        /// Used to detect a change of stream status. It starts empty, so with the default texts the
        /// first refresh always differs and flashes once.
        /// </summary>
        private string _lastStreamStatus = string.Empty;
        /// <summary>
        /// A value of -1 means no baseline yet, so the first count only records a baseline and a
        /// pop plays only when a later count is higher.
        /// </summary>
        private int _lastHighlightCount = -1;

        private Coroutine _streamFlashRoutine;
        private Coroutine _highlightPopRoutine;

        /// <summary>
        /// Captured in OnEnable, used as the rest scale by the animations, and written back in
        /// OnDisable so the next capture is not taken mid-animation.
        /// </summary>
        private Vector3 _streamTextBaseScale = Vector3.one;
        private Vector3 _highlightsBaseScale = Vector3.one;

        /// <summary>
        /// Once a match is found it stays here even when later resolution fails, so the labels keep
        /// showing it rather than blanking. Nothing in this class clears it.
        /// </summary>
        private Match _lastResolvedMatch = null;
        /// <summary>
        /// Records whether the title was last shown, so RefreshMatch clears the text only on the
        /// shown-to-hidden transition.
        /// </summary>
        private bool _lastShowMatchTitle = true;

        private void OnEnable()
        {
            // Runs before the first refresh so a title that should be hidden is blanked on the
            // very first frame.
            ApplyImmediateMatchTitleVisibility();
            Subscribe();

            if (streamStatusText != null)
            {
                // Taken before any pulse or pop runs, on the assumption that OnDisable restored
                // the previous base scales.
                _streamTextBaseScale = streamStatusText.rectTransform.localScale;
            }

            if (highlightsText != null)
            {
                _highlightsBaseScale = highlightsText.rectTransform.localScale;
            }

            // Fills every label immediately instead of waiting for the first Update interval.
            RefreshNow();
        }

        private void OnDisable()
        {
            // Unsubscribing first stops a save event from calling RefreshNow, and starting
            // coroutines, on a disabled component.
            Unsubscribe();

            // Coroutines stop anyway when a MonoBehaviour is disabled, so stopping and nulling the
            // handles here mainly keeps the fields from pointing at dead routines.
            if (_streamFlashRoutine != null)
            {
                StopCoroutine(_streamFlashRoutine);
                _streamFlashRoutine = null;
            }

            if (_highlightPopRoutine != null)
            {
                StopCoroutine(_highlightPopRoutine);
                _highlightPopRoutine = null;
            }

            if (streamStatusText != null)
            {
                streamStatusText.rectTransform.localScale = _streamTextBaseScale;
            }

            if (highlightsText != null)
            {
                highlightsText.rectTransform.localScale = _highlightsBaseScale;
            }

            if (streamLiveDot != null)
            {
                // Uses a scale of one, the same rest scale AnimateLiveDot uses outside the live
                // pulse.
                streamLiveDot.rectTransform.localScale = Vector3.one;
            }
        }

        private void Update()
        {
            // Checked every frame rather than on the refresh interval, so the title disappears on
            // the same frame a panel switch hides it.
            ApplyImmediateMatchTitleVisibility();

            if (Time.unscaledTime >= _nextRefreshTime)
            {
                // Uses unscaled time so refreshes continue while Time.timeScale is 0. For example,
                // an interval of 0.05 is raised to 0.15 by the Mathf.Max.
                _nextRefreshTime = Time.unscaledTime + Mathf.Max(0.15f, refreshInterval);
                RefreshNow();
            }

            // Animation reads only the cached _currentStreamStatus, so it can run every frame
            // without repeating the broadcast probes.
            if (animateLiveElements)
            {
                AnimateLiveDot();
                AnimateStreamText();
            }
        }

        private void Subscribe()
        {
            if (_subscribed)
            {
                return;
            }

            // A static event keeps a reference to its handler's target, so Unsubscribe in
            // OnDisable has to remove this handler to release the component.
            MatchRepository.OnMatchSaved += HandleMatchSaved;
            _subscribed = true;
        }

        private void Unsubscribe()
        {
            if (!_subscribed)
            {
                return;
            }

            MatchRepository.OnMatchSaved -= HandleMatchSaved;
            _subscribed = false;
        }

        /// <summary>
        /// The saved match id is ignored: any save resets the status to OK and refreshes, whichever
        /// match was saved.
        /// </summary>
        private void HandleMatchSaved(string matchId)
        {
            _lastSaveStatus = "OK";
            RefreshNow();
        }

        private void RefreshNow()
        {
            // Returns null when every source fails, and the fallback below then reuses the last
            // match that was found.
            Match match = ResolveCurrentMatch();

            if (match != null)
            {
                _lastResolvedMatch = match;
            }

            Match displayMatch = match;

            if (displayMatch == null)
            {
                displayMatch = _lastResolvedMatch;
            }

            bool hasMatch = displayMatch != null;

            // Only when hideIfNoMatch is set does an absent match stop the refresh. Otherwise
            // every section is refreshed with a null match and shows its placeholders.
            if (hideIfNoMatch)
            {
                GameObject rootToUse = rootToHideIfNoMatch != null ? rootToHideIfNoMatch : gameObject;

                // SetActive is called only when the state actually changes, which avoids
                // triggering activation callbacks on every refresh.
                if (rootToUse != null && rootToUse.activeSelf != hasMatch)
                {
                    rootToUse.SetActive(hasMatch);
                }

                if (!hasMatch)
                {
                    return;
                }
            }

            // The order matters only for the stream section, which does not use the match. The
            // first three sections all read the same displayMatch.
            RefreshMatch(displayMatch);
            RefreshSession(displayMatch);
            RefreshHighlights(displayMatch);
            RefreshStreamStatus();
        }

        /// <summary>
        /// Tries three sources in priority order: the CurrentMatch property of a live scoring
        /// controller, the active match service, and the id from MatchContext loaded through the
        /// repository. Each source has its own try block, so an exception in one falls through to
        /// the next instead of ending the lookup.
        /// </summary>
        private Match ResolveCurrentMatch()
        {
            try
            {
                // The type is looked up by its assembly-qualified name at runtime, and
                // Type.GetType returns null when the name does not resolve, which skips this
                // source.
                Type scoringControllerType = Type.GetType("JalriTor.UI.Scoring.ScoringController, Assembly-CSharp");

                if (scoringControllerType != null)
                {
                    // By default FindFirstObjectByType ignores inactive objects, so a controller
                    // on a hidden page is not consulted here.
                    UnityEngine.Object scoringController = UnityEngine.Object.FindFirstObjectByType(scoringControllerType);

                    if (scoringController != null)
                    {
                        PropertyInfo currentMatchProperty =
                            scoringControllerType.GetProperty(
                                "CurrentMatch",
                                BindingFlags.Instance | BindingFlags.Public);

                        if (currentMatchProperty != null)
                        {
                            // The as cast yields null when the property returns something other
                            // than a Match, which also drops to the next source.
                            Match currentMatch =
                                currentMatchProperty.GetValue(scoringController, null) as Match;

                            if (currentMatch != null)
                            {
                                return currentMatch;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Match activeMatch;
                // The returned bool and a non-null result are both required before the active
                // match is used.
                if (ActiveMatchService.TryLoadActive(out activeMatch) && activeMatch != null)
                {
                    return activeMatch;
                }
            }
            catch
            {
            }

            try
            {
                string matchId = MatchContext.GetLastOrCurrent();

                // A blank or whitespace id skips the repository lookup entirely.
                if (!string.IsNullOrWhiteSpace(matchId))
                {
                    Match loadedMatch;
                    if (MatchRepository.TryLoadMatch(matchId, out loadedMatch) && loadedMatch != null)
                    {
                        return loadedMatch;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private void RefreshMatch(Match match)
        {
            // Assigns panel roots late, in case the page objects were not found when the component
            // was enabled.
            ResolvePanelRootsIfNeeded();

            if (matchTitleText != null)
            {
                if (!ShouldShowMatchTitle())
                {
                    if (_lastShowMatchTitle)
                    {
                        // Cleared only on the transition from shown to hidden.
                        // ApplyImmediateMatchTitleVisibility also clears it every frame while
                        // hidden.
                        matchTitleText.text = string.Empty;
                    }

                    _lastShowMatchTitle = false;
                }
                else
                {
                    // With a null match the previous title text is left as it is rather than
                    // blanked.
                    if (match != null)
                    {
                        // "Home" and "Away" are passed to the resolver, which receives them
                        // together with the match.
                        string newText = TeamDisplayNameResolver.ForMatch(match, "Home", "Away");

                        // Assigns only on change, so an unchanged title is not rewritten on every
                        // refresh.
                        if (matchTitleText.text != newText)
                        {
                            matchTitleText.text = newText;
                        }
                    }

                    _lastShowMatchTitle = true;
                }
            }

            if (scoreText != null)
            {
                scoreText.text = BuildScoreText(match);
            }

            if (inningsText != null)
            {
                inningsText.text = BuildInningsText(match);
            }
        }

        /// <summary>
        /// Only ever hides the title. Showing it again waits for the next RefreshMatch, which
        /// writes the team names.
        /// </summary>
        private void ApplyImmediateMatchTitleVisibility()
        {
            ResolvePanelRootsIfNeeded();

            if (matchTitleText == null)
            {
                return;
            }

            bool shouldShow = ShouldShowMatchTitle();

            if (!shouldShow)
            {
                if (!string.IsNullOrEmpty(matchTitleText.text))
                {
                    matchTitleText.text = string.Empty;
                }

                _lastShowMatchTitle = false;
            }
        }

        private bool ShouldShowMatchTitle()
        {
            // The saved games panel takes priority: while it is visible the title is hidden even
            // if the scoring panel is also visible.
            if (IsRecentMatchesPanelActive())
            {
                return false;
            }

            // With the flag off, the title shows whenever the saved games panel is not visible.
            if (!showMatchTitleOnlyOnScoringPanel)
            {
                return true;
            }

            return IsScoringPanelActiveStable();
        }

        private void RefreshSession(Match match)
        {
            if (sessionStatusText != null)
            {
                string statusText = ResolveSessionDisplay(match);
                // The colour depends on the status text, as decided in FormatSessionText.
                sessionStatusText.text = FormatSessionText(statusText);
            }

            if (saveStatusText != null)
            {
                // The comparison ignores case, so "ok" would also be drawn in okValueColor.
                string statusColor =
                    string.Equals(_lastSaveStatus, "OK", StringComparison.OrdinalIgnoreCase)
                        ? okValueColor
                        : errorValueColor;

                saveStatusText.text = FormatLabelValue("SAVE", _lastSaveStatus, statusColor);
            }
        }

        private string ResolveSessionDisplay(Match match)
        {
            // While the scoring panel is visible the Match's own SessionStatus is not consulted at
            // all. With no realtime state found, the session reads as liveText.
            if (IsScoringPanelActiveStable())
            {
                string realtimeState = ReadRealtimeSessionState();

                if (!string.IsNullOrWhiteSpace(realtimeState))
                {
                    // Upper-cased so FormatSessionText can match it. For example, a realtime
                    // "running" becomes "RUNNING" and, matching no case there, is drawn in
                    // valueColor.
                    string normalized = realtimeState.ToUpperInvariant();

                    // On this path a realtime PAUSED is displayed as liveText, so pausedValueColor
                    // is never reached through it.
                    if (normalized == "PAUSED")
                    {
                        return liveText;
                    }

                    return normalized;
                }

                return liveText;
            }

            // "NONE" and "UNKNOWN" are both drawn in inactiveValueColor by FormatSessionText.
            if (match == null)
            {
                return "NONE";
            }

            string statusText = "UNKNOWN";

            try
            {
                // The enum name is upper-cased. If reading or converting it throws, the initial
                // "UNKNOWN" remains.
                statusText = match.SessionStatus.ToString().ToUpperInvariant();
            }
            catch
            {
            }

            return statusText;
        }

        private string ReadRealtimeSessionState()
        {
            if (!preferRealtimePanelState)
            {
                return null;
            }

            // Scans every MonoBehaviour in the scene on each refresh. With
            // FindObjectsSortMode.None the order is unspecified, so when two behaviours both
            // qualify, which one wins is not fixed.
            MonoBehaviour[] behaviours = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);

            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];

                if (behaviour == null)
                {
                    continue;
                }

                Type behaviourType = behaviour.GetType();
                string typeName = behaviourType.Name.ToLowerInvariant();

                // Only types whose lower-cased name contains one of these fragments are probed.
                // For example, a type named MatchTimer qualifies through "match".
                if (!typeName.Contains("score") &&
                    !typeName.Contains("scoring") &&
                    !typeName.Contains("session") &&
                    !typeName.Contains("match"))
                {
                    continue;
                }

                // The names are tried in this order, and the first member found with a non-null
                // value wins. Any member type is accepted because ReadStringMember calls ToString,
                // so an enum yields its name.
                string sessionMember =
                    ReadStringMember(behaviour, "SessionStatus") ??
                    ReadStringMember(behaviour, "CurrentSessionStatus") ??
                    ReadStringMember(behaviour, "State") ??
                    ReadStringMember(behaviour, "CurrentState") ??
                    ReadStringMember(behaviour, "Status");

                if (!string.IsNullOrWhiteSpace(sessionMember))
                {
                    return sessionMember;
                }

                // Reached only when no status string was found. A paused flag, true or false,
                // decides the result for this behaviour.
                bool? isPaused =
                    ReadBoolMemberNullable(behaviour, "IsPaused") ??
                    ReadBoolMemberNullable(behaviour, "Paused");

                if (isPaused.HasValue)
                {
                    return isPaused.Value ? "PAUSED" : liveText;
                }

                bool? isLive =
                    ReadBoolMemberNullable(behaviour, "IsLive") ??
                    ReadBoolMemberNullable(behaviour, "IsScoring") ??
                    ReadBoolMemberNullable(behaviour, "SessionActive");

                // A live flag that is false, or missing, does not decide anything, and the scan
                // moves on to the next behaviour.
                if (isLive.HasValue && isLive.Value)
                {
                    return liveText;
                }
            }

            return null;
        }

        /// <summary>
        /// Stricter than IsScoringPanelActiveStable: it uses activeInHierarchy, so an inactive
        /// parent hides the panel, and it also requires the CanvasGroup to be interactable.
        /// </summary>
        private bool IsScoringPanelActive()
        {
            if (scoringPanelRoot == null)
            {
                return false;
            }

            if (!scoringPanelRoot.activeInHierarchy)
            {
                return false;
            }

            CanvasGroup group = scoringPanelRoot.GetComponent<CanvasGroup>();

            if (group != null)
            {
                return group.alpha > 0.01f && group.interactable;
            }

            return true;
        }

        /// <summary>
        /// Uses activeSelf and alpha alone, so a panel under an inactive parent, or one that is
        /// visible but not interactable, still counts as showing.
        /// </summary>
        private bool IsScoringPanelActiveStable()
        {
            if (scoringPanelRoot == null)
            {
                return false;
            }

            if (!scoringPanelRoot.activeSelf)
            {
                return false;
            }

            CanvasGroup group = scoringPanelRoot.GetComponent<CanvasGroup>();

            if (group != null)
            {
                // An alpha of 0.01 or less counts as hidden. For example, a fade-out at alpha
                // 0.005 already reads as not showing.
                return group.alpha > 0.01f;
            }

            return true;
        }

        /// <summary>
        /// Called every frame through Update. It returns at once when both roots are set; when a
        /// source lacks one of them, the scene is searched again on each call.
        /// </summary>
        private void ResolvePanelRootsIfNeeded()
        {
            if (scoringPanelRoot != null && savedGamesPanelRoot != null)
            {
                return;
            }

            // Includes inactive objects, so the router is found even while its own page is hidden.
            PageRouter pageRouter = UnityEngine.Object.FindFirstObjectByType<PageRouter>(FindObjectsInactive.Include);
            if (pageRouter != null)
            {
                if (scoringPanelRoot == null)
                {
                    scoringPanelRoot = pageRouter.pageScoring;
                }

                if (savedGamesPanelRoot == null)
                {
                    savedGamesPanelRoot = pageRouter.pageEmptyState;
                }
            }

            // TopBarStateController is searched only for roots the PageRouter could not supply.
            if (scoringPanelRoot != null && savedGamesPanelRoot != null)
            {
                return;
            }

            TopBarStateController topBarState =
                UnityEngine.Object.FindFirstObjectByType<TopBarStateController>(FindObjectsInactive.Include);

            if (topBarState != null)
            {
                if (scoringPanelRoot == null)
                {
                    scoringPanelRoot = topBarState.pageScoring;
                }

                if (savedGamesPanelRoot == null)
                {
                    savedGamesPanelRoot = topBarState.pageEmptyState;
                }
            }
        }

        /// <summary>
        /// Follows the same visibility rule as IsScoringPanelActiveStable, applied to the saved
        /// games panel root.
        /// </summary>
        private bool IsRecentMatchesPanelActive()
        {
            if (savedGamesPanelRoot == null)
            {
                return false;
            }

            if (!savedGamesPanelRoot.activeSelf)
            {
                return false;
            }

            CanvasGroup group = savedGamesPanelRoot.GetComponent<CanvasGroup>();

            if (group != null)
            {
                return group.alpha > 0.01f;
            }

            return true;
        }

        /// <summary>
        /// Counts the highlight records whose matchId equals the match's id exactly, using ordinal,
        /// case-sensitive string equality.
        /// </summary>
        private void RefreshHighlights(Match match)
        {
            if (highlightsText == null)
            {
                return;
            }

            int count = 0;

            try
            {
                if (match != null && !string.IsNullOrWhiteSpace(match.MatchId))
                {
                    // A new service is created on every refresh. GetAll receives true, and its
                    // result is filtered here, not inside the service.
                    HighlightsLibraryService service = new HighlightsLibraryService();
                    System.Collections.Generic.List<HighlightRecord> all = service.GetAll(true);

                    if (all != null)
                    {
                        count = all.Count(x => x != null && x.matchId == match.MatchId);
                    }
                }
            }
            catch
            {
            }

            highlightsText.text = FormatLabelValue("HIGHLIGHTS", count.ToString(), valueColor);

            // For example, a count going from 3 to 4 pops, while 4 to 2 does not pop and simply
            // resets the baseline to 2.
            if (_lastHighlightCount >= 0 && count > _lastHighlightCount)
            {
                // Restarting the pop from its beginning is safe because each pop starts from the
                // recorded base scale.
                if (_highlightPopRoutine != null)
                {
                    StopCoroutine(_highlightPopRoutine);
                }

                _highlightPopRoutine = StartCoroutine(PopHighlights());
            }

            _lastHighlightCount = count;
        }

        private void RefreshStreamStatus()
        {
            string streamStatus = ReadBroadcastStatus();
            // Cached for the per-frame animations, which read it through
            // ExtractCurrentStreamStatus.
            _currentStreamStatus = streamStatus;

            string valueColorHex = inactiveValueColor;

            if (string.Equals(streamStatus, liveText, StringComparison.OrdinalIgnoreCase))
            {
                valueColorHex = liveValueColor;
            }
            else if (string.Equals(streamStatus, connectingText, StringComparison.OrdinalIgnoreCase))
            {
                valueColorHex = connectingValueColor;
            }
            else if (string.Equals(streamStatus, offlineText, StringComparison.OrdinalIgnoreCase))
            {
                valueColorHex = inactiveValueColor;
            }

            if (streamStatusText != null)
            {
                streamStatusText.text = FormatLabelValue("STREAM", streamStatus, valueColorHex);
            }

            // Compares without regard to case, so only a real change of state triggers the flash
            // and a change of letter case alone does not.
            if (!string.Equals(_lastStreamStatus, streamStatus, StringComparison.OrdinalIgnoreCase))
            {
                if (_streamFlashRoutine != null)
                {
                    StopCoroutine(_streamFlashRoutine);
                }

                // The new routine captures the text's current colour as its base at the moment it
                // starts.
                _streamFlashRoutine = StartCoroutine(FlashStatusText());
                _lastStreamStatus = streamStatus;
            }
        }

        private void AnimateLiveDot()
        {
            if (streamLiveDot == null)
            {
                return;
            }

            // Uses the status cached by the last refresh, so the dot can lag a real change by up
            // to one refresh interval.
            string streamStatus = ExtractCurrentStreamStatus();

            if (string.Equals(streamStatus, liveText, StringComparison.OrdinalIgnoreCase))
            {
                streamLiveDot.gameObject.SetActive(true);

                // Maps the sine into 0 to 1. At a sine of 0, for example, pulse is 0.5, which
                // gives an alpha of 0.675 and a scale of 1.0.
                float pulse = (Mathf.Sin(Time.unscaledTime * livePulseSpeed) + 1f) * 0.5f;
                Color c = liveColor;
                c.a = Mathf.Lerp(0.35f, 1f, pulse);

                streamLiveDot.color = c;
                streamLiveDot.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.90f, 1.10f, pulse);
            }
            else if (string.Equals(streamStatus, connectingText, StringComparison.OrdinalIgnoreCase))
            {
                streamLiveDot.gameObject.SetActive(true);

                // The connecting pulse is slower, at 0.65 of livePulseSpeed, fades between 0.25
                // and 0.85 alpha, and keeps the scale fixed.
                float pulse = (Mathf.Sin(Time.unscaledTime * (livePulseSpeed * 0.65f)) + 1f) * 0.5f;
                Color c = connectingColor;
                c.a = Mathf.Lerp(0.25f, 0.85f, pulse);

                streamLiveDot.color = c;
                streamLiveDot.rectTransform.localScale = Vector3.one;
            }
            else
            {
                // Hidden for offline or any other status, with the scale reset so it reappears at
                // rest size.
                streamLiveDot.gameObject.SetActive(false);
                streamLiveDot.rectTransform.localScale = Vector3.one;
            }
        }

        private void AnimateStreamText()
        {
            if (streamStatusText == null)
            {
                return;
            }

            string streamStatus = ExtractCurrentStreamStatus();

            if (!string.Equals(streamStatus, liveText, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(streamStatus, connectingText, StringComparison.OrdinalIgnoreCase))
            {
                // Outside the live and connecting states, the base scale is written back every
                // frame.
                streamStatusText.rectTransform.localScale = _streamTextBaseScale;
                return;
            }

            // Ranges from 1 up to 1 + liveTextPulseAmount. With the defaults it peaks at 1.08
            // times the base scale when the sine reaches 1.
            float pulse = 1f + (((Mathf.Sin(Time.unscaledTime * livePulseSpeed) + 1f) * 0.5f) * liveTextPulseAmount);
            streamStatusText.rectTransform.localScale = _streamTextBaseScale * pulse;
        }

        private IEnumerator FlashStatusText()
        {
            if (streamStatusText == null)
            {
                yield break;
            }

            float t = 0f;
            // The colour present when the flash starts becomes its restore target.
            Color baseColor = streamStatusText.color;

            while (t < statusFlashDuration)
            {
                t += Time.unscaledDeltaTime;
                // The alpha ramps from 0.65 back to full over statusFlashDuration seconds of
                // unscaled time. A duration of 0 or less skips the loop and restores at once.
                float n = Mathf.Clamp01(t / statusFlashDuration);

                Color c = baseColor;
                c.a = Mathf.Lerp(0.65f, 1f, n);
                streamStatusText.color = c;

                yield return null;
            }

            streamStatusText.color = baseColor;
            // The handle is cleared so RefreshStreamStatus does not stop a routine that has
            // already finished.
            _streamFlashRoutine = null;
        }

        private IEnumerator PopHighlights()
        {
            if (highlightsText == null)
            {
                yield break;
            }

            RectTransform rt = highlightsText.rectTransform;
            // With the defaults each half lasts 0.09 seconds. A duration of 0 skips both loops and
            // only restores the base scale.
            float half = highlightPopDuration * 0.5f;
            float t = 0f;

            while (t < half)
            {
                t += Time.unscaledDeltaTime;
                float n = Mathf.Clamp01(t / half);
                rt.localScale = Vector3.Lerp(_highlightsBaseScale, _highlightsBaseScale * highlightPopScale, n);
                yield return null;
            }

            t = 0f;

            while (t < half)
            {
                t += Time.unscaledDeltaTime;
                float n = Mathf.Clamp01(t / half);
                rt.localScale = Vector3.Lerp(_highlightsBaseScale * highlightPopScale, _highlightsBaseScale, n);
                yield return null;
            }

            // Snaps to the exact base scale, since the last lerp step may not land on it
            // precisely.
            rt.localScale = _highlightsBaseScale;
            _highlightPopRoutine = null;
        }

        private string ExtractCurrentStreamStatus()
        {
            // A null, empty or whitespace cache counts as offline.
            if (!string.IsNullOrWhiteSpace(_currentStreamStatus))
            {
                return _currentStreamStatus;
            }

            return offlineText;
        }

        /// <summary>
        /// Returns only liveText, connectingText or offlineText. BroadcastRuntime.IsLive overrides
        /// everything else, then broadcastStatusSource is probed through a fixed sequence of
        /// members. A live-flag probe that reads false falls through to the next probe, while the
        /// first streaming or RTMP bool found settles the result either way.
        /// </summary>
        private string ReadBroadcastStatus()
        {
            if (BroadcastRuntime.IsLive)
            {
                return liveText;
            }

            if (broadcastStatusSource == null)
            {
                return offlineText;
            }

            Type type = broadcastStatusSource.GetType();

            try
            {
                PropertyInfo p = type.GetProperty(
                    "IsYouTubeLive",
                    BindingFlags.Instance | BindingFlags.Public);

                // The property must be exactly bool. A false value falls through to the private
                // field probe below.
                if (p != null && p.PropertyType == typeof(bool))
                {
                    bool isYouTubeLive = (bool)p.GetValue(broadcastStatusSource, null);

                    if (isYouTubeLive)
                    {
                        return liveText;
                    }
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    "_youtubeWentLive",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                // Looks for a non-public instance field, so a private flag on the source can still
                // report live.
                if (f != null && f.FieldType == typeof(bool))
                {
                    bool isYouTubeLive = (bool)f.GetValue(broadcastStatusSource);

                    if (isYouTubeLive)
                    {
                        return liveText;
                    }
                }
            }
            catch
            {
            }

            try
            {
                PropertyInfo p = type.GetProperty(
                    "IsStreaming",
                    BindingFlags.Instance | BindingFlags.Public);

                // Once a public bool IsStreaming property exists, its value decides: true is
                // connecting, false is offline, and no later probe runs.
                if (p != null && p.PropertyType == typeof(bool))
                {
                    bool isStreaming = (bool)p.GetValue(broadcastStatusSource, null);

                    if (isStreaming)
                    {
                        return connectingText;
                    }

                    return offlineText;
                }
            }
            catch
            {
            }

            try
            {
                // The field form is tried only when no bool property named IsStreaming was found.
                FieldInfo f = type.GetField(
                    "IsStreaming",
                    BindingFlags.Instance | BindingFlags.Public);

                if (f != null && f.FieldType == typeof(bool))
                {
                    bool isStreaming = (bool)f.GetValue(broadcastStatusSource);

                    if (isStreaming)
                    {
                        return connectingText;
                    }

                    return offlineText;
                }
            }
            catch
            {
            }

            try
            {
                // Only a public parameterless method returning bool is accepted, matching the
                // property and field forms above.
                MethodInfo m = type.GetMethod(
                    "IsStreaming",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                if (m != null && m.ReturnType == typeof(bool))
                {
                    bool isStreaming = (bool)m.Invoke(broadcastStatusSource, null);

                    if (isStreaming)
                    {
                        return connectingText;
                    }

                    return offlineText;
                }
            }
            catch
            {
            }

            try
            {
                // Being connected counts as connecting, not live, because only the live probes and
                // BroadcastRuntime.IsLive produce liveText.
                PropertyInfo p = type.GetProperty(
                    "ConnectedToRtmp",
                    BindingFlags.Instance | BindingFlags.Public);

                if (p != null && p.PropertyType == typeof(bool))
                {
                    bool connected = (bool)p.GetValue(broadcastStatusSource, null);

                    if (connected)
                    {
                        return connectingText;
                    }

                    return offlineText;
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    "_connectedToRtmp",
                    BindingFlags.Instance | BindingFlags.NonPublic);

                if (f != null && f.FieldType == typeof(bool))
                {
                    bool connected = (bool)f.GetValue(broadcastStatusSource);

                    if (connected)
                    {
                        return connectingText;
                    }

                    return offlineText;
                }
            }
            catch
            {
            }

            try
            {
                // Any return type is accepted. The text is matched after upper-casing, so "Live on
                // YouTube" and "LIVE ON YOUTUBE" give the same result.
                MethodInfo m = type.GetMethod(
                    "GetStatus",
                    BindingFlags.Instance | BindingFlags.Public,
                    null,
                    Type.EmptyTypes,
                    null);

                if (m != null)
                {
                    object result = m.Invoke(broadcastStatusSource, null);

                    if (result != null)
                    {
                        string raw = result.ToString().ToUpperInvariant();

                        if (raw.Contains("LIVE ON YOUTUBE"))
                        {
                            return liveText;
                        }

                        // These checks run in order. "LIVE ON YOUTUBE" is tested before the looser
                        // substrings, and "DISCONNECT" is tested before "CONNECT", which would
                        // otherwise also match "DISCONNECTED".
                        if (raw.Contains("DISCONNECT"))
                        {
                            return offlineText;
                        }

                        // For example, "STREAMING…" or "RTMP CONNECTED" maps to connecting.
                        if (raw.Contains("STREAMING") || raw.Contains("CONNECTED"))
                        {
                            return connectingText;
                        }

                        // Catches texts such as "CONNECTING", which contains CONNECT but not
                        // CONNECTED.
                        if (raw.Contains("CONNECT"))
                        {
                            return connectingText;
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when no probe decided. BroadcastRuntime.IsLive is read again here and
            // chooses between live and offline.
            if (!BroadcastRuntime.IsLive)
            {
                return offlineText;
            }

            return liveText;
        }

        private string BuildScoreText(Match match)
        {
            // The realtime snapshot takes precedence whenever it was accepted, even at 0/0,
            // because HasScore is set for any accepted behaviour.
            RealtimeScoreSnapshot realtime = TryGetRealtimeScore();

            if (realtime.HasScore)
            {
                return FormatLabelValue("SCORE", string.Format("{0}/{1}", realtime.Runs, realtime.Wickets), valueColor);
            }

            if (match == null || match.Innings == null || match.Innings.Count == 0)
            {
                return FormatLabelValue("SCORE", "--", valueColor);
            }

            // Only the last innings in the list is scored. For example, with two innings the
            // second innings' deliveries give the score.
            Innings innings = match.Innings.LastOrDefault();

            if (innings == null || innings.Deliveries == null)
            {
                return FormatLabelValue("SCORE", "--", valueColor);
            }

            int runs = CalculateRuns(innings);
            int wickets = CalculateWickets(innings);

            return FormatLabelValue("SCORE", string.Format("{0}/{1}", runs, wickets), valueColor);
        }

        private string BuildInningsText(Match match)
        {
            // BuildScoreText and BuildInningsText each request a snapshot, so every refresh scans
            // the scene twice while the scoring panel shows.
            RealtimeScoreSnapshot realtime = TryGetRealtimeScore();

            if (realtime.HasOversOrInnings)
            {
                // An innings number of 0 from the snapshot is shown as "--", while the overs are
                // still shown.
                string inningsValue = realtime.InningsNumber > 0 ? realtime.InningsNumber.ToString() : "--";
                // Overs text reported by the behaviour is preferred. Otherwise the legal ball
                // count is formatted, so 14 balls becomes "2.2".
                string oversValue =
                    !string.IsNullOrWhiteSpace(realtime.OversText)
                        ? realtime.OversText
                        : FormatOvers(realtime.LegalBalls);

                return
                    FormatLabelOnly("INNINGS") +
                    " <color=" + valueColor + ">" + inningsValue + "</color>" +
                    " | " +
                    FormatLabelOnly("OVERS") +
                    " <color=" + valueColor + ">" + oversValue + "</color>";
            }

            if (match == null || match.Innings == null || match.Innings.Count == 0)
            {
                return
                    FormatLabelOnly("INNINGS") +
                    " <color=" + valueColor + ">--</color>";
            }

            Innings currentInnings = match.Innings.LastOrDefault();

            if (currentInnings == null || currentInnings.Deliveries == null)
            {
                // With no usable deliveries list, the number of innings stands in for the innings
                // number and the overs are omitted.
                return
                    FormatLabelOnly("INNINGS") +
                    " <color=" + valueColor + ">" + match.Innings.Count + "</color>";
            }

            // The innings number is taken as the count of innings, so the third entry in the list
            // reads as innings 3.
            int inningsCount = match.Innings.Count;
            int legalBalls = CalculateLegalBalls(currentInnings);

            return
                FormatLabelOnly("INNINGS") +
                " <color=" + valueColor + ">" + inningsCount + "</color>" +
                " | " +
                FormatLabelOnly("OVERS") +
                " <color=" + valueColor + ">" + FormatOvers(legalBalls) + "</color>";
        }

        /// <summary>
        /// Returns an empty snapshot with both flags false when the realtime option is off, when
        /// the scoring panel is not showing, or when no behaviour qualifies.
        /// </summary>
        private RealtimeScoreSnapshot TryGetRealtimeScore()
        {
            RealtimeScoreSnapshot snapshot = new RealtimeScoreSnapshot();

            if (!preferRealtimePanelState)
            {
                return snapshot;
            }

            if (!IsScoringPanelActiveStable())
            {
                return snapshot;
            }

            MonoBehaviour[] behaviours = FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);

            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];

                if (behaviour == null)
                {
                    continue;
                }

                Type type = behaviour.GetType();
                string typeName = type.Name.ToLowerInvariant();

                if (!typeName.Contains("score") &&
                    !typeName.Contains("scoring") &&
                    !typeName.Contains("innings") &&
                    !typeName.Contains("match"))
                {
                    continue;
                }

                // Each list is tried in order through FirstInt, where 0 counts as absent. For
                // example, Runs = 0 and CurrentRuns = 45 gives 45.
                int runs = FirstInt(
                    behaviour,
                    "Runs",
                    "CurrentRuns",
                    "TeamRuns",
                    "Score",
                    "TotalRuns");

                int wickets = FirstInt(
                    behaviour,
                    "Wickets",
                    "CurrentWickets",
                    "TeamWickets");

                int innings = FirstInt(
                    behaviour,
                    "InningsNumber",
                    "CurrentInnings",
                    "Innings");

                int legalBalls = FirstInt(
                    behaviour,
                    "LegalBalls",
                    "BallsBowled",
                    "CurrentBalls",
                    "BallCount");

                string oversText =
                    FirstString(
                        behaviour,
                        "OversText",
                        "CurrentOversText",
                        "Overs");

                // A behaviour whose values are all zero and whose overs text is blank is skipped.
                // At the very start of an innings, with no balls bowled, the score therefore falls
                // back to the match data.
                if (runs > 0 || wickets > 0 || innings > 0 || legalBalls > 0 || !string.IsNullOrWhiteSpace(oversText))
                {
                    snapshot.Runs = runs;
                    snapshot.Wickets = wickets;
                    snapshot.InningsNumber = innings;
                    snapshot.LegalBalls = legalBalls;
                    snapshot.OversText = oversText;
                    snapshot.HasScore = true;
                    // Runs and wickets alone set HasScore but not HasOversOrInnings, so the
                    // innings label then falls back to the match data.
                    snapshot.HasOversOrInnings = innings > 0 || legalBalls > 0 || !string.IsNullOrWhiteSpace(oversText);
                    return snapshot;
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Zero is indistinguishable from a missing member, while a negative value is returned as
        /// it is.
        /// </summary>
        private int FirstInt(object obj, params string[] memberNames)
        {
            for (int i = 0; i < memberNames.Length; i++)
            {
                int value = GetIntMember(obj, memberNames[i]);

                if (value != 0)
                {
                    return value;
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns null when every member is missing, null or whitespace.
        /// </summary>
        private string FirstString(object obj, params string[] memberNames)
        {
            for (int i = 0; i < memberNames.Length; i++)
            {
                string value = ReadStringMember(obj, memberNames[i]);

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds up each non-null delivery using the first non-zero of the three readings. For
        /// example, a delivery with TotalRunsThisBall 0, TotalRuns 0, RunsOffBat 1 and Extras 1
        /// adds 2.
        /// </summary>
        private int CalculateRuns(Innings innings)
        {
            if (innings == null || innings.Deliveries == null)
            {
                return 0;
            }

            int total = 0;

            foreach (Delivery d in innings.Deliveries)
            {
                if (d == null)
                {
                    continue;
                }

                int ballRuns = GetIntMember(d, "TotalRunsThisBall");

                // The fallback members are read per delivery, only when TotalRunsThisBall yields
                // nothing. TotalRuns is preferred over the sum of RunsOffBat and Extras.
                if (ballRuns == 0)
                {
                    ballRuns = GetIntMember(d, "TotalRuns");
                }

                if (ballRuns == 0)
                {
                    ballRuns = GetIntMember(d, "RunsOffBat") + GetIntMember(d, "Extras");
                }

                total += ballRuns;
            }

            return total;
        }

        /// <summary>
        /// When IsWicket is true the delivery adds exactly 1, whatever its WicketCount. When it is
        /// false, a positive WicketCount is added instead, and zero or negative adds nothing.
        /// </summary>
        private int CalculateWickets(Innings innings)
        {
            if (innings == null || innings.Deliveries == null)
            {
                return 0;
            }

            int total = 0;

            foreach (Delivery d in innings.Deliveries)
            {
                if (d == null)
                {
                    continue;
                }

                bool isWicket = GetBoolMember(d, "IsWicket");

                if (!isWicket)
                {
                    int wicketCount = GetIntMember(d, "WicketCount");
                    if (wicketCount > 0)
                    {
                        total += wicketCount;
                        continue;
                    }
                }

                if (isWicket)
                {
                    total += 1;
                }
            }

            return total;
        }

        /// <summary>
        /// Counts balls per delivery in this order: a positive BallCount is added as it is, then a
        /// true IsLegalDelivery adds 1, and otherwise the delivery adds 1 only if it is neither a
        /// wide nor a no-ball.
        /// </summary>
        private int CalculateLegalBalls(Innings innings)
        {
            if (innings == null || innings.Deliveries == null)
            {
                return 0;
            }

            int legal = 0;

            foreach (Delivery d in innings.Deliveries)
            {
                if (d == null)
                {
                    continue;
                }

                bool isLegal = true;

                bool isWide = GetBoolMember(d, "IsWide");
                bool isNoBall = GetBoolMember(d, "IsNoBall");

                if (!isWide && !isNoBall)
                {
                    // The ExtrasType string is consulted only when neither flag is set, and its
                    // match ignores case, so "wide" also marks a wide.
                    string extrasType = ReadStringMember(d, "ExtrasType");

                    if (string.Equals(extrasType, "Wide", StringComparison.OrdinalIgnoreCase))
                    {
                        isWide = true;
                    }
                    else if (string.Equals(extrasType, "NoBall", StringComparison.OrdinalIgnoreCase))
                    {
                        isNoBall = true;
                    }
                }

                if (isWide || isNoBall)
                {
                    isLegal = false;
                }

                int ballCount = GetIntMember(d, "BallCount");

                // A positive BallCount is added even for a wide or no-ball. For example, a no-ball
                // with BallCount 1 still adds 1.
                if (ballCount > 0)
                {
                    legal += ballCount;
                    continue;
                }

                // A true IsLegalDelivery also overrides the wide and no-ball flags.
                bool flaggedLegal = GetBoolMember(d, "IsLegalDelivery");

                if (flaggedLegal)
                {
                    legal += 1;
                }
                else if (isLegal && !isWide && !isNoBall)
                {
                    legal += 1;
                }
            }

            return legal;
        }

        /// <summary>
        /// Looks for a property first and then a field of the same name, public or not. Only int,
        /// long, short and byte values are converted, so a float member or a missing one reads as
        /// 0.
        /// </summary>
        private int GetIntMember(object obj, string memberName)
        {
            if (obj == null)
            {
                return 0;
            }

            Type type = obj.GetType();

            try
            {
                PropertyInfo p = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (p != null)
                {
                    object value = p.GetValue(obj, null);

                    if (value is int) return (int)value;
                    // A long is narrowed with an explicit cast, so a value outside the int range
                    // does not survive intact.
                    if (value is long) return (int)(long)value;
                    if (value is short) return (short)value;
                    if (value is byte) return (byte)value;
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // A property of the wrong type does not stop the lookup: a field with the same
                // name is still tried here.
                if (f != null)
                {
                    object value = f.GetValue(obj);

                    if (value is int) return (int)value;
                    if (value is long) return (int)(long)value;
                    if (value is short) return (short)value;
                    if (value is byte) return (byte)value;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Missing members, non-bool members and exceptions all read as false, which is why the
        /// nullable variant below exists for checks that must tell "absent" from "false".
        /// </summary>
        private bool GetBoolMember(object obj, string memberName)
        {
            if (obj == null)
            {
                return false;
            }

            Type type = obj.GetType();

            try
            {
                PropertyInfo p = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (p != null)
                {
                    object value = p.GetValue(obj, null);

                    if (value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (f != null)
                {
                    object value = f.GetValue(obj);

                    if (value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns null only when neither a bool property nor a bool field yields a value. This
        /// lets the ?? chains in ReadRealtimeSessionState fall through to the next name.
        /// </summary>
        private bool? ReadBoolMemberNullable(object obj, string memberName)
        {
            if (obj == null)
            {
                return null;
            }

            Type type = obj.GetType();

            try
            {
                PropertyInfo p = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (p != null)
                {
                    object value = p.GetValue(obj, null);

                    if (value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (f != null)
                {
                    object value = f.GetValue(obj);

                    if (value is bool)
                    {
                        return (bool)value;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private string ReadStringMember(object obj, string memberName)
        {
            if (obj == null)
            {
                return null;
            }

            Type type = obj.GetType();

            try
            {
                PropertyInfo p = type.GetProperty(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                // A property that exists but holds null returns null at once, and the field with
                // the same name is then not tried.
                if (p != null)
                {
                    object value = p.GetValue(obj, null);
                    return value != null ? value.ToString() : null;
                }
            }
            catch
            {
            }

            try
            {
                FieldInfo f = type.GetField(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

                if (f != null)
                {
                    object value = f.GetValue(obj);
                    return value != null ? value.ToString() : null;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Uses six-ball overs. For example, 20 legal balls give "3.2", and a negative count is
        /// treated as 0, giving "0.0".
        /// </summary>
        private string FormatOvers(int legalBalls)
        {
            if (legalBalls < 0)
            {
                legalBalls = 0;
            }

            int completedOvers = legalBalls / 6;
            int ballsInOver = legalBalls % 6;

            return string.Format("{0}.{1}", completedOvers, ballsInOver);
        }

        /// <summary>
        /// Returns the fallback for null, empty or whitespace-only input, and the value itself
        /// otherwise.
        /// </summary>
        private string SafeTeamName(string value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Builds TextMeshPro rich text in the form &lt;color=label&gt;LABEL:&lt;/color&gt;
        /// &lt;color=value&gt;VALUE&lt;/color&gt;. The value is inserted as it is, so tag
        /// characters in it would be parsed as markup.
        /// </summary>
        private string FormatLabelValue(string label, string value, string valueColorHex)
        {
            return
                "<color=" + labelColor + ">" + label + ":</color>" +
                " <color=" + valueColorHex + ">" + value + "</color>";
        }

        private string FormatLabelOnly(string label)
        {
            return
                "<color=" + labelColor + ">" + label + ":</color>";
        }

        /// <summary>
        /// PAUSED gets the paused colour; STOPPED, NONE and UNKNOWN get the inactive colour;
        /// liveText gets the ok colour; anything else gets valueColor. All comparisons ignore case.
        /// </summary>
        private string FormatSessionText(string status)
        {
            string color = valueColor;

            if (string.Equals(status, "PAUSED", StringComparison.OrdinalIgnoreCase))
            {
                color = pausedValueColor;
            }
            else if (string.Equals(status, "STOPPED", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(status, "NONE", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(status, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            {
                color = inactiveValueColor;
            }
            else if (string.Equals(status, liveText, StringComparison.OrdinalIgnoreCase))
            {
                color = okValueColor;
            }

            return FormatLabelValue("SESSION", status, color);
        }

        /// <summary>
        /// Called by other code when a save fails. The ERROR status lasts until the next save event
        /// or a call to MarkSaveOk.
        /// </summary>
        public void MarkSaveFailed()
        {
            _lastSaveStatus = "ERROR";
            RefreshNow();
        }

        public void MarkSaveOk()
        {
            _lastSaveStatus = "OK";
            RefreshNow();
        }

        /// <summary>
        /// The default value, with both flags false, zero numbers and null text, means no realtime
        /// data was found.
        /// </summary>
        private struct RealtimeScoreSnapshot
        {
            public bool HasScore;
            /// <summary>
            /// Set only when the innings number, the legal ball count or the overs text carries a
            /// value, and it decides whether BuildInningsText uses the snapshot.
            /// </summary>
            public bool HasOversOrInnings;
            public int Runs;
            public int Wickets;
            public int InningsNumber;
            public int LegalBalls;
            public string OversText;
        }
    }
}

/*
 * Saves a timed cricket highlight when the hotkey is pressed during a broadcast. Update first
 * filters the press, dropping it while typing into an input field, when no stream is running, or
 * on a repeat within the guard window. SaveHighlight then loads the active match, works out the
 * clip window from the time elapsed since the broadcast start, and writes a clip to that match's
 * highlight index. Team, batsman, bowler and last-delivery data are read by reflection, trying
 * several member names in turn, so the label, summary and tags fall back to generic text when the
 * match object lacks them. Results are reported through an optional toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Highlights;
using JalriTor.UI.Broadcast;
using JalriTor.UI.Common;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace JalriTor.UI.Highlights
{
    public class HighlightHotkeyController : MonoBehaviour
    {
        [Header("Hotkey")]
        [SerializeField] private KeyCode highlightKey = KeyCode.H;

        [Header("Options")]
        [SerializeField] private float duplicateGuardSeconds = 1.0f;
        [SerializeField] private bool ignoreIfTyping = true;

        [Header("Clip Timing")]
        [SerializeField] private float highlightStartOffsetSeconds = 15f;
        /// <summary>
        /// Clip length. Values below 0.1 are raised to 0.1.
        /// </summary>
        [SerializeField] private float highlightDurationSeconds = 30f;

        [Header("Toast")]
        [SerializeField] private UiToast toast;
        [SerializeField] private string confirmationMessage = "Highlight saved";
        [SerializeField] private string noActiveMatchMessage = "No active match";
        [SerializeField] private string notStreamingMessage = "Start stream first";

        [Header("Streaming Requirement")]
        [SerializeField] private bool requireStreaming = true;
        /// <summary>
        /// Any component. IsCurrentlyStreaming reads a bool flag from it by reflection, and a null
        /// source counts as not streaming.
        /// </summary>
        [SerializeField] private MonoBehaviour broadcastStatusSource;

        private HighlightsLibraryService _library;
        /// <summary>
        /// Starts far in the past so the first press is never blocked by the duplicate guard.
        /// </summary>
        private float _lastSaveTime = -999f;

        private void Awake()
        {
            _library = new HighlightsLibraryService();
        }

        private void Update()
        {
            if (!Input.GetKeyDown(highlightKey))
                return;

            if (ignoreIfTyping && IsTypingIntoInput())
                return;

            // The warning toast shows on every blocked press, because this check comes before the
            // duplicate guard.
            if (requireStreaming && !IsCurrentlyStreaming())
            {
                ShowToast(notStreamingMessage, UiToast.ToastType.Warning);
                return;
            }

            // Unscaled time keeps the guard working while Time.timeScale is 0.
            if (Time.unscaledTime - _lastSaveTime < duplicateGuardSeconds)
                return;

            SaveHighlight();
        }

        /// <summary>
        /// Tries, in order, a public IsStreaming property, a public IsStreaming field, then the
        /// private _userRequestedStreaming and _connectedToRtmp fields. The first member found with
        /// type bool decides the result, even when it is false. Reflection errors are swallowed and
        /// the next member is tried, and if none matches the answer is false.
        /// </summary>
        private bool IsCurrentlyStreaming()
        {
            if (broadcastStatusSource == null)
                return false;

            var t = broadcastStatusSource.GetType();

            try
            {
                var p = t.GetProperty("IsStreaming");
                if (p != null && p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(broadcastStatusSource, null);
            }
            catch { }

            try
            {
                var f = t.GetField("IsStreaming");
                if (f != null && f.FieldType == typeof(bool))
                    return (bool)f.GetValue(broadcastStatusSource);
            }
            catch { }

            try
            {
                var f = t.GetField("_userRequestedStreaming", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool))
                    return (bool)f.GetValue(broadcastStatusSource);
            }
            catch { }

            try
            {
                var f = t.GetField("_connectedToRtmp", BindingFlags.Instance | BindingFlags.NonPublic);
                if (f != null && f.FieldType == typeof(bool))
                    return (bool)f.GetValue(broadcastStatusSource);
            }
            catch { }

            return false;
        }

        private void SaveHighlight()
        {
            // When there is no active match or no broadcast start time, nothing is saved and the
            // guard time is not updated, so the next press is accepted at once.
            if (!ActiveMatchService.TryLoadActive(out var match) || match == null)
            {
                Debug.LogWarning("[HighlightHotkey] No active match.");
                ShowToast(noActiveMatchMessage, UiToast.ToastType.Error);
                return;
            }

            // DateTime.MinValue marks a start time that has not been recorded yet.
            if (BroadcastPanelController.BroadcastStartUtc == DateTime.MinValue)
            {
                Debug.LogWarning("[HighlightHotkey] Broadcast start time is not set.");
                ShowToast("Broadcast timing not ready yet", UiToast.ToastType.Warning);
                return;
            }

            DateTime now = DateTime.UtcNow;
            double broadcastElapsedSeconds = (now - BroadcastPanelController.BroadcastStartUtc).TotalSeconds;

            // Clamped in case the recorded start lies ahead of the current clock.
            if (broadcastElapsedSeconds < 0)
                broadcastElapsedSeconds = 0;

            double preSeconds = Math.Max(0.0, highlightStartOffsetSeconds);
            double clipDurationSeconds = Math.Max(0.1, highlightDurationSeconds);

            // With the defaults of 15 and 30 seconds, a press 100 s into the broadcast gives a
            // window of 85 to 115 s. A press at 10 s gives 0 to 30 s, because the start cannot go
            // below 0 while the length stays fixed.
            double clipStartSeconds = Math.Max(0.0, broadcastElapsedSeconds - preSeconds);
            double clipEndSeconds = clipStartSeconds + clipDurationSeconds;
            // Always equals clipDurationSeconds, since the end was built as the start plus that
            // length.
            double actualDurationSeconds = Math.Max(0.1, clipEndSeconds - clipStartSeconds);

            // Every name below comes from reflection and is an empty string when not found.
            string teamA = ResolveTeamName(match, true);
            string teamB = ResolveTeamName(match, false);
            string currentBatsman = ResolveCurrentBatsmanName(match);
            string currentBowler = ResolveCurrentBowlerName(match);
            string cricketEventLabel = ResolveCricketEventLabel(match);

            string summary = BuildCricketSummary(currentBowler, currentBatsman, cricketEventLabel);
            List<string> tags = BuildCricketTags(cricketEventLabel, currentBatsman, currentBowler);

            // The clip's team is team A, or team B when A has no name. createdAt is Unix seconds
            // taken from the same UTC instant used for the timing.
            var clip = new HighlightClip
            {
                id = Guid.NewGuid().ToString("N"),
                title = BuildMatchTitle(teamA, teamB),
                description = summary,
                eventType = cricketEventLabel,
                teamName = !string.IsNullOrWhiteSpace(teamA) ? teamA : teamB,
                playerName = currentBatsman,
                bowlerName = currentBowler,
                thumbnailPath = string.Empty,
                tags = tags,
                createdAt = new DateTimeOffset(now).ToUnixTimeSeconds(),
                filePath = string.Empty,

                clipStartSeconds = clipStartSeconds,
                clipEndSeconds = clipEndSeconds,
                durationSeconds = actualDurationSeconds
            };

            // A clip with no file gives the aggregate library no index to write to, so it goes to
            // the active match's own index.
            _library = new HighlightsLibraryService(HighlightsPathUtility.GetIndexFilePath("Match_" + match.MatchId));
            _library.AddClip(clip, true);

            // Reached only if AddClip returns normally, so a save that throws leaves the guard
            // open.
            _lastSaveTime = Time.unscaledTime;

            Debug.Log(
                $"[HighlightHotkey] Highlight saved. " +
                $"Title='{clip.title}' Summary='{clip.description}' Tags={string.Join(",", clip.tags ?? new List<string>())} " +
                $"Start={clipStartSeconds:F2}s End={clipEndSeconds:F2}s");

            ShowToast(confirmationMessage + " (" + cricketEventLabel + ")", UiToast.ToastType.Success);
        }

        /// <summary>
        /// Joins both names with " vs ", otherwise uses whichever one is non-blank, otherwise falls
        /// back to a generic title.
        /// </summary>
        private static string BuildMatchTitle(string teamA, string teamB)
        {
            if (!string.IsNullOrWhiteSpace(teamA) && !string.IsNullOrWhiteSpace(teamB))
                return teamA + " vs " + teamB;

            if (!string.IsNullOrWhiteSpace(teamA))
                return teamA;

            if (!string.IsNullOrWhiteSpace(teamB))
                return teamB;

            return "Match Highlight";
        }

        /// <summary>
        /// Picks the most detailed form available, e.g. "Bowler to Batsman — 6 Runs". Without an
        /// event label the names are dropped and the generic text is returned.
        /// </summary>
        private static string BuildCricketSummary(string bowler, string batsman, string eventLabel)
        {
            bool hasBowler = !string.IsNullOrWhiteSpace(bowler);
            bool hasBatsman = !string.IsNullOrWhiteSpace(batsman);
            bool hasEvent = !string.IsNullOrWhiteSpace(eventLabel);

            if (hasBowler && hasBatsman && hasEvent)
                return bowler + " to " + batsman + " — " + eventLabel;

            if (hasBatsman && hasEvent)
                return batsman + " — " + eventLabel;

            if (hasBowler && hasEvent)
                return bowler + " — " + eventLabel;

            if (hasEvent)
                return eventLabel;

            return "Cricket highlight";
        }

        /// <summary>
        /// Builds a list that is unique ignoring case: "cricket", the label, keywords found inside
        /// the label, then batsman and bowler. For "Wicket Taken to Win" the tags are cricket, the
        /// label, wicket and winning moment. "Last Run Scored to Win" gets both "winning moment"
        /// and "last run scored".
        /// </summary>
        private static List<string> BuildCricketTags(string eventLabel, string batsman, string bowler)
        {
            var tags = new List<string>();

            AddTag(tags, "cricket");
            AddTag(tags, eventLabel);

            if (!string.IsNullOrWhiteSpace(eventLabel))
            {
                string lowerEvent = eventLabel.Trim().ToLowerInvariant();

                if (lowerEvent.Contains("6"))
                    AddTag(tags, "six");

                if (lowerEvent.Contains("4"))
                    AddTag(tags, "four");

                if (lowerEvent.Contains("wicket"))
                    AddTag(tags, "wicket");

                if (lowerEvent.Contains("win"))
                    AddTag(tags, "winning moment");

                if (lowerEvent.Contains("last run"))
                    AddTag(tags, "last run scored");
            }

            AddTag(tags, batsman);
            AddTag(tags, bowler);

            return tags;
        }

        /// <summary>
        /// Trims the value, then skips blanks and any entry already present under a
        /// case-insensitive comparison, so the first-seen casing is kept.
        /// </summary>
        private static void AddTag(List<string> tags, string value)
        {
            if (tags == null || string.IsNullOrWhiteSpace(value))
                return;

            string cleaned = value.Trim();

            for (int i = 0; i < tags.Count; i++)
            {
                if (string.Equals(tags[i], cleaned, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            tags.Add(cleaned);
        }

        private string ResolveTeamName(Match match, bool firstTeam)
        {
            if (match == null)
                return string.Empty;

            var rawValue = firstTeam
                ? GetMemberValue(match, "TeamA", "teamA")
                : GetMemberValue(match, "TeamB", "teamB");

            return ResolveEntityName(rawValue);
        }

        /// <summary>
        /// All candidates are evaluated up front, then the first that yields a non-blank name wins.
        /// The order is: striker or batsman members on the match, the player looked up from the
        /// current innings' StrikerId, and finally striker or batsman members nested under the
        /// innings or state objects.
        /// </summary>
        private string ResolveCurrentBatsmanName(Match match)
        {
            object[] candidates =
            {
                GetMemberValue(match, "CurrentStriker", "currentStriker", "Striker", "striker"),
                GetMemberValue(match, "CurrentBatsman", "currentBatsman", "Batsman", "batsman"),
                FindPlayer(match, GetNestedMemberValue(match, new[] { "CurrentInnings", "currentInnings" }, new[] { "StrikerId" })),
                GetNestedMemberValue(match, new[] { "CurrentInnings", "currentInnings" }, new[] { "CurrentStriker", "currentStriker" }),
                GetNestedMemberValue(match, new[] { "CurrentState", "currentState" }, new[] { "Striker", "striker" }),
                GetNestedMemberValue(match, new[] { "CurrentState", "currentState" }, new[] { "CurrentBatsman", "currentBatsman" })
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string name = ResolveEntityName(candidates[i]);
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }

            return string.Empty;
        }

        /// <summary>
        /// Follows the batsman lookup's first-non-blank rule: a bowler member on the match, then
        /// the player for the innings' CurrentBowlerId, then the state's bowler.
        /// </summary>
        private string ResolveCurrentBowlerName(Match match)
        {
            object[] candidates =
            {
                GetMemberValue(match, "CurrentBowler", "currentBowler", "Bowler", "bowler"),
                FindPlayer(match, GetNestedMemberValue(match, new[] { "CurrentInnings", "currentInnings" }, new[] { "CurrentBowlerId" })),
                GetNestedMemberValue(match, new[] { "CurrentState", "currentState" }, new[] { "CurrentBowler", "currentBowler" })
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string name = ResolveEntityName(candidates[i]);
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }

            return string.Empty;
        }

        /// <summary>
        /// The last delivery comes from a LastBall or LastDelivery member, else the final element
        /// of the innings' Deliveries, else the state's last ball. If Deliveries is not an
        /// IEnumerable&lt;object&gt;, the cast gives null and the next source is tried.
        /// </summary>
        private string ResolveCricketEventLabel(Match match)
        {
            object lastBallValue =
                GetMemberValue(match, "LastBall", "lastBall", "LastDelivery", "lastDelivery")
                ?? (GetNestedMemberValue(match, new[] { "CurrentInnings", "currentInnings" }, new[] { "Deliveries" }) as IEnumerable<object>)?.LastOrDefault()
                ?? GetNestedMemberValue(match, new[] { "CurrentState", "currentState" }, new[] { "LastBall", "lastBall", "LastDelivery", "lastDelivery" });

            if (lastBallValue == null)
                return "Highlight";

            bool isWicket = ReadBool(lastBallValue, "IsWicket", "isWicket", "Wicket", "wicket");
            int runs = ReadInt(lastBallValue, "RunsOffBat", "Runs", "runs", "TotalRuns", "totalRuns", "RunsScored", "runsScored");
            bool isWinningBall =
                ReadBool(lastBallValue, "IsWinningBall", "isWinningBall", "IsMatchWinningBall", "isMatchWinningBall")
                || ReadBool(lastBallValue, "WonMatch", "wonMatch", "MatchWon", "matchWon");

            // Checks run from most to least notable, so a wicket outranks runs. A winning ball
            // changes the label only when it took a wicket or scored. For example, 4 runs gives "4
            // Runs Scored", 3 gives "3 Runs Scored" and 0 gives "Last Ball".
            if (isWicket && isWinningBall)
                return "Wicket Taken to Win";

            if (isWicket)
                return "Wicket Taken";

            if (isWinningBall && runs > 0)
                return "Last Run Scored to Win";

            // Any total of 6 or more is labelled "6 Runs".
            if (runs >= 6)
                return "6 Runs";

            if (runs == 4)
                return "4 Runs Scored";

            if (runs > 0)
                return runs + " Runs Scored";

            return "Last Ball";
        }

        /// <summary>
        /// Innings hold player ids; the player with that id in either team is returned.
        /// </summary>
        private static object FindPlayer(Match match, object playerId)
        {
            // Non-string ids yield null, and team A is searched before team B.
            return playerId is string id ? match.TeamA?.FindPlayerById(id) ?? match.TeamB?.FindPlayerById(id) : null;
        }

        /// <summary>
        /// Reads a parent member, then one of its children. A missing parent makes the child lookup
        /// return null.
        /// </summary>
        private static object GetNestedMemberValue(object target, string[] parentNames, string[] childNames)
        {
            object parent = GetMemberValue(target, parentNames);
            return GetMemberValue(parent, childNames);
        }

        /// <summary>
        /// Tries each name in order, first as a public property and then as a public field. The
        /// first member that exists ends the search and its value is returned even when null, so
        /// later names are not consulted. Names are case-sensitive, which is why callers list both
        /// casings. Exceptions from a lookup or getter are swallowed and the next step is tried.
        /// </summary>
        private static object GetMemberValue(object target, params string[] names)
        {
            if (target == null || names == null)
                return null;

            Type type = target.GetType();

            for (int i = 0; i < names.Length; i++)
            {
                string memberName = names[i];

                try
                {
                    PropertyInfo property = type.GetProperty(memberName);
                    if (property != null)
                        return property.GetValue(target, null);
                }
                catch { }

                try
                {
                    FieldInfo field = type.GetField(memberName);
                    if (field != null)
                        return field.GetValue(target);
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Strings pass through unchanged. For other objects the first existing name-like member is
        /// used, and ShortName is consulted only when that lookup yields null, not when it yields
        /// an empty string.
        /// </summary>
        private static string ResolveEntityName(object entity)
        {
            if (entity == null)
                return string.Empty;

            if (entity is string asString)
                return asString;

            object raw =
                GetMemberValue(entity, "DisplayName", "displayName", "Name", "name", "FullName", "fullName") ??
                GetMemberValue(entity, "ShortName", "shortName");

            return raw?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Missing members, nulls and unconvertible values read as false. Convert.ToBoolean also
        /// accepts, for example, the string "true" or a non-zero number.
        /// </summary>
        private static bool ReadBool(object target, params string[] names)
        {
            object raw = GetMemberValue(target, names);
            if (raw == null)
                return false;

            try
            {
                return raw is bool b ? b : Convert.ToBoolean(raw);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Missing or unconvertible values read as 0. Floats and doubles are rounded rather than
        /// truncated, and other types such as strings go through Convert.ToInt32.
        /// </summary>
        private static int ReadInt(object target, params string[] names)
        {
            object raw = GetMemberValue(target, names);
            if (raw == null)
                return 0;

            try
            {
                if (raw is int i) return i;
                if (raw is float f) return Mathf.RoundToInt(f);
                if (raw is double d) return (int)Math.Round(d);
                return Convert.ToInt32(raw);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// True only when the UI selection is a TextMeshPro or legacy Unity input field, so the
        /// hotkey letter typed there is not taken as a save command.
        /// </summary>
        private bool IsTypingIntoInput()
        {
            if (EventSystem.current == null)
                return false;

            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null)
                return false;

            if (selected.GetComponent<TMP_InputField>() != null)
                return true;

            if (selected.GetComponent<InputField>() != null)
                return true;

            return false;
        }

        /// <summary>
        /// The toast is optional, and with none assigned the message is dropped.
        /// </summary>
        private void ShowToast(string message, UiToast.ToastType type)
        {
            if (toast != null)
                toast.Show(message, type);
        }
    }
}

/*
 * Shows one saved highlight as a row in a list. Bind stores the record and two callbacks, fills
 * the title and the duration subtitle, and wires the delete button. A left click that lands within
 * the double-click window of the previous click invokes the open callback, and the delete button
 * invokes the delete callback with the same record. The title is a readable sentence built from
 * the record's players, event type and raw title: wickets are checked first, then sixes, fours,
 * wides and no balls, then a run count parsed from the title, with fallbacks to the raw title or a
 * generic label.
 */
using JalriTor.Highlights;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalriTor.UI.Scoring
{
    public sealed class ReplayHighlightListItemUI : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text subtitleText;
        [SerializeField] private Button deleteButton;
        [SerializeField] private TMP_Text deleteButtonText;
        [SerializeField] private float doubleClickThresholdSeconds = 0.35f;

        /// <summary>
        /// While this is null, clicks are ignored and the delete button is disabled.
        /// </summary>
        private HighlightRecord _record;
        private Action<HighlightRecord> _onDoubleClicked;
        private Action<HighlightRecord> _onDeleteRequested;
        /// <summary>
        /// Starts far in the past, so the first click can never count as the second half of a
        /// double click.
        /// </summary>
        private float _lastClickTime = -10f;

        public void Bind(
            HighlightRecord record,
            Action<HighlightRecord> onDoubleClicked,
            Action<HighlightRecord> onDeleteRequested)
        {
            _record = record;
            _onDoubleClicked = onDoubleClicked;
            _onDeleteRequested = onDeleteRequested;

            if (titleText != null)
            {
                titleText.text = BuildReplayTitle(record);
            }

            if (subtitleText != null)
            {
                subtitleText.text = BuildSubtitle(record);
            }

            if (deleteButton != null)
            {
                // Existing listeners are removed so that, when the row is bound again, only the
                // current handler runs.
                deleteButton.onClick.RemoveAllListeners();
                deleteButton.onClick.AddListener(OnDeleteClicked);
                deleteButton.interactable = _record != null;
            }

            RefreshDeleteButtonLabel();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null ||
                eventData.button != PointerEventData.InputButton.Left ||
                _record == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            // The threshold has a floor of 0.1 s; clicks at 5.00 s and 5.30 s with the default
            // 0.35 s count as a double click.
            if (now - _lastClickTime <= Mathf.Max(0.1f, doubleClickThresholdSeconds))
            {
                // Reset after a double click, so a quick third click starts a new pair instead of
                // firing again.
                _lastClickTime = -10f;
                _onDoubleClicked?.Invoke(_record);
                return;
            }

            _lastClickTime = now;
        }

        private void OnDeleteClicked()
        {
            if (_record == null)
            {
                return;
            }

            _onDeleteRequested?.Invoke(_record);
        }

        private void RefreshDeleteButtonLabel()
        {
            if (deleteButtonText == null)
            {
                return;
            }

            deleteButtonText.text = "Delete";
        }

        /// <summary>
        /// The subtitle is just the duration; a zero or negative duration gives an empty subtitle.
        /// </summary>
        private static string BuildSubtitle(HighlightRecord record)
        {
            if (record == null)
            {
                return string.Empty;
            }

            string duration = FormatDuration(record.durationSeconds);
            if (!string.IsNullOrWhiteSpace(duration))
            {
                return duration;
            }

            return string.Empty;
        }

        private static string BuildReplayTitle(HighlightRecord record)
        {
            if (record == null)
            {
                return "Highlight";
            }

            // The batsman comes from the first player, or else from the name that comes before "
            // out - " in the title.
            string batsman = FirstNonEmpty(
                record.players != null && record.players.Count > 0 ? record.players[0] : string.Empty,
                ExtractDismissedBatsman(record.title));
            string bowler = record.players != null && record.players.Count > 1
                ? record.players[1]
                : string.Empty;
            string eventLabel = NormalizeEventLabel(record.eventType);
            string title = Clean(record.title);

            // Checked before the event labels, because title text alone can mark a wicket even
            // when the event type is not a dismissal.
            if (IsWicketEvent(eventLabel, title))
            {
                // For wickets the name parsed from the title takes priority over the first player;
                // title "P1 out - caught" with players [P3, P2] gives "P2 takes the wicket of P1".
                string outBatsman = FirstNonEmpty(ExtractDismissedBatsman(title), batsman);
                if (!string.IsNullOrWhiteSpace(bowler) && !string.IsNullOrWhiteSpace(outBatsman))
                {
                    return $"{bowler} takes the wicket of {outBatsman}";
                }

                if (!string.IsNullOrWhiteSpace(outBatsman))
                {
                    return $"{outBatsman} loses the wicket";
                }

                return "Wicket falls";
            }

            if (string.Equals(eventLabel, "Six", StringComparison.OrdinalIgnoreCase))
            {
                return BuildRunsSentence(batsman, bowler, 6, "hits");
            }

            if (string.Equals(eventLabel, "Four", StringComparison.OrdinalIgnoreCase))
            {
                return BuildRunsSentence(batsman, bowler, 4, "hits");
            }

            if (string.Equals(eventLabel, "Wide", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBowlerSentence(bowler, batsman, "bowls a wide");
            }

            if (string.Equals(eventLabel, "NoBall", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(eventLabel, "No Ball", StringComparison.OrdinalIgnoreCase))
            {
                return BuildBowlerSentence(bowler, batsman, "bowls a no ball");
            }

            // Used only when no known event label matched; a title containing "2 runs" with
            // batsman P1 and no bowler gives "P1 scores 2 runs".
            if (TryExtractRunCount(title, out int runs))
            {
                return BuildRunsSentence(batsman, bowler, runs, "scores");
            }

            // A title containing a pipe is not shown as-is and falls through to the sentence built
            // from the event label.
            if (!string.IsNullOrWhiteSpace(title) && !title.Contains("|", StringComparison.Ordinal))
            {
                return title;
            }

            if (!string.IsNullOrWhiteSpace(batsman) && !string.IsNullOrWhiteSpace(eventLabel))
            {
                // Only the first character is lowered, so label "Dot Ball" with batsman P1 and
                // bowler P2 gives "P1 dot Ball off P2".
                string friendly = char.ToLowerInvariant(eventLabel[0]) + eventLabel.Substring(1);
                return string.IsNullOrWhiteSpace(bowler)
                    ? $"{batsman} {friendly}"
                    : $"{batsman} {friendly} off {bowler}";
            }

            return string.IsNullOrWhiteSpace(title) ? "Highlight" : title;
        }

        private static string FormatDuration(double seconds)
        {
            if (seconds <= 0d)
            {
                return string.Empty;
            }

            TimeSpan duration = TimeSpan.FromSeconds(seconds);
            // 75 seconds shows as 01:15 and 3725 seconds as 01:02:05; the hours field appears only
            // from one hour up.
            return duration.TotalHours >= 1d
                ? duration.ToString(@"hh\:mm\:ss")
                : duration.ToString(@"mm\:ss");
        }

        private static string BuildRunsSentence(string batsman, string bowler, int runs, string actionVerb)
        {
            // Uses the singular form for exactly one run.
            string runsText = runs == 1 ? "1 run" : $"{runs} runs";
            if (!string.IsNullOrWhiteSpace(batsman) && !string.IsNullOrWhiteSpace(bowler))
            {
                return $"{batsman} {actionVerb} {runsText} off {bowler}";
            }

            if (!string.IsNullOrWhiteSpace(batsman))
            {
                return $"{batsman} {actionVerb} {runsText}";
            }

            if (!string.IsNullOrWhiteSpace(bowler))
            {
                return $"{runsText} come off {bowler}";
            }

            // With neither name known the sentence is just the verb and the runs, such as "hits 4
            // runs".
            return $"{actionVerb} {runsText}";
        }

        private static string BuildBowlerSentence(string bowler, string batsman, string action)
        {
            if (!string.IsNullOrWhiteSpace(bowler) && !string.IsNullOrWhiteSpace(batsman))
            {
                return $"{bowler} {action} to {batsman}";
            }

            if (!string.IsNullOrWhiteSpace(bowler))
            {
                return $"{bowler} {action}";
            }

            if (!string.IsNullOrWhiteSpace(batsman))
            {
                return $"{action} to {batsman}";
            }

            return action;
        }

        private static bool TryExtractRunCount(string text, out int runs)
        {
            runs = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Matches digits at a word boundary followed by optional spaces and "run",
            // case-sensitively: "3 runs" and "3runs" give 3, "3 Runs" does not match, and a number
            // too large for int makes the method return false.
            Match match = Regex.Match(text, @"\b(\d+)\s*run");
            return match.Success && int.TryParse(match.Groups[1].Value, out runs);
        }

        private static bool IsWicketEvent(string eventLabel, string title)
        {
            // " out " needs a space on each side, so "outside" does not match, while "wicket"
            // matches anywhere in the title; both comparisons ignore case.
            if (!string.IsNullOrWhiteSpace(title) &&
                (title.IndexOf(" out ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 title.IndexOf("wicket", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                return true;
            }

            // Exact, case-sensitive labels, listed in both joined and spaced forms because
            // NormalizeEventLabel turns dots into spaces.
            switch (eventLabel)
            {
                case "Wicket":
                case "Bowled":
                case "LBW":
                case "Caught":
                case "RunOut":
                case "Run Out":
                case "Stumped":
                case "HitWicket":
                case "Hit Wicket":
                case "TimedOut":
                case "Timed Out":
                case "RetiredHurt":
                case "Retired Hurt":
                case "HandledBall":
                case "Handled Ball":
                case "ObstructingField":
                case "Obstructing Field":
                    return true;
                default:
                    return false;
            }
        }

        private static string ExtractDismissedBatsman(string title)
        {
            string cleanTitle = Clean(title);
            if (string.IsNullOrWhiteSpace(cleanTitle))
            {
                return string.Empty;
            }

            int outIndex = cleanTitle.IndexOf(" out - ", StringComparison.OrdinalIgnoreCase);
            // Requiring an index above zero means a name must come before " out - "; a title that
            // starts with it yields an empty name.
            if (outIndex > 0)
            {
                return cleanTitle.Substring(0, outIndex).Trim();
            }

            return string.Empty;
        }

        private static string NormalizeEventLabel(string eventType)
        {
            string cleanEvent = Clean(eventType);
            if (string.IsNullOrWhiteSpace(cleanEvent))
            {
                return string.Empty;
            }

            // The prefix check ignores case, so "cricket.Six" becomes "Six"; any remaining dots
            // become spaces.
            if (cleanEvent.StartsWith("Cricket.", StringComparison.OrdinalIgnoreCase))
            {
                cleanEvent = cleanEvent.Substring("Cricket.".Length);
            }

            return cleanEvent.Replace('.', ' ').Trim();
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Whitespace-only values are skipped, and a null array gives an empty string.
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        private static string Clean(string value)
        {
            // Whitespace-only input becomes an empty string, so callers only need one emptiness
            // test.
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }
}

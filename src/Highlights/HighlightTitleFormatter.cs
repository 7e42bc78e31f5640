/*
 * Builds a one-line cricket highlight title from a match snapshot by joining its non-blank parts
 * with " | ": an event label, a bowler-to-batsman matchup, a team fixture and the date. Each input
 * is trimmed and blank values are dropped, so missing fields shorten the title without leaving
 * empty separators. For example, title "Cricket.Big.Six", bowler "A", batsman "B" and teams "X"
 * and "Y" give "Big Six | A to B | X vs Y | " followed by the date.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriTor.Highlights
{
    internal static class HighlightTitleFormatter
    {
        public static string BuildCricketHighlightTitle(MatchContextSnapshot context, DateTime? timestamp = null)
        {
            context ??= new MatchContextSnapshot();

            var parts = new List<string>();
            // The snapshot's title wins over its event type; generic labels normalize to empty, so
            // a generic title falls back to the event type.
            var leadEvent = FirstNonEmpty(NormalizeEventLabel(context.title), NormalizeEventLabel(context.eventType));
            var bowler = FirstNonEmpty(Clean(context.bowlerName));
            // With no batsman name, the general player name stands in as the batsman.
            var batsman = FirstNonEmpty(Clean(context.batsmanName), Clean(context.playerName));
            var matchup = BuildMatchup(bowler, batsman);
            var fixture = BuildFixture(context.teamA, context.teamB);
            // Uses the local clock unless a timestamp is passed, and the current culture writes
            // the month out in full.
            var date = (timestamp ?? DateTime.Now).ToString("MMMM / d / yyyy");

            AddIfPresent(parts, leadEvent);
            AddIfPresent(parts, matchup);
            AddIfPresent(parts, fixture);
            AddIfPresent(parts, date);

            return parts.Count > 0 ? string.Join(" | ", parts) : date;
        }

        private static string NormalizeEventLabel(string value)
        {
            var cleaned = Clean(value);
            if (string.IsNullOrWhiteSpace(cleaned))
                return string.Empty;

            // Generic labels carry no information, so they are dropped rather than shown.
            if (string.Equals(cleaned, "Highlight", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "Cricket.Highlight", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "Cricket.Delivery", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "Delivery", StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            if (cleaned.StartsWith("Cricket.", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = cleaned.Substring("Cricket.".Length).Trim();
                if (string.IsNullOrWhiteSpace(suffix))
                    return string.Empty;

                // Any further dots become spaces, so "Cricket.Wicket.Bowled" becomes "Wicket
                // Bowled".
                return suffix.Replace('.', ' ');
            }

            return cleaned;
        }

        private static string BuildMatchup(string bowler, string batsman)
        {
            if (!string.IsNullOrWhiteSpace(bowler) && !string.IsNullOrWhiteSpace(batsman))
                return $"{bowler} to {batsman}";

            // With only one name, that name is shown alone, without "to".
            return FirstNonEmpty(bowler, batsman);
        }

        private static string BuildFixture(string teamA, string teamB)
        {
            teamA = Clean(teamA);
            teamB = Clean(teamB);
            if (!string.IsNullOrWhiteSpace(teamA) && !string.IsNullOrWhiteSpace(teamB))
                return $"{teamA} vs {teamB}";

            return FirstNonEmpty(teamA, teamB);
        }

        private static string FirstNonEmpty(params string[] values)
        {
            if (values is null)
                return string.Empty;

            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        }

        private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

        private static void AddIfPresent(List<string> parts, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                parts.Add(value);
        }
    }
}

/*
 * Builds YouTube broadcast titles from the active match. The title is "A versus B at Venue" when
 * all three parts are non-blank, otherwise the resolver's match name, and DefaultTitle when there
 * is no match. Every path ends in NormalizeYouTubeTitle.
 */
using JalriTor.Core.Model;
using JalriTor.Core.Services;

namespace JalriTor.UI.Broadcast
{
    public static class BroadcastTitleFormatter
    {
        public const string DefaultTitle = "PriveNor Live";
        private const int MaxYouTubeTitleLength = 128;

        public static string BuildYouTubeTitleForActiveMatch()
        {
            // When no active match loads, the title is DefaultTitle.
            if (ActiveMatchService.TryLoadActive(out var match))
                return NormalizeYouTubeTitle(BuildYouTubeTitle(match));

            return NormalizeYouTubeTitle(DefaultTitle);
        }

        public static string BuildYouTubeTitle(Match match)
        {
            if (match == null)
                return DefaultTitle;

            // "Team A" and "Team B" are passed to the resolver as fallback names.
            string teamA = TeamDisplayNameResolver.ForTeam(match.TeamA, "Team A");
            string teamB = TeamDisplayNameResolver.ForTeam(match.TeamB, "Team B");
            string venue = match.Venue?.Trim() ?? "";

            // Important: no "->", unusual punctuation, or status words.
            // YouTube may reject malformed liveBroadcasts.insert titles with
            // "The title is invalid" from snippet.title.
            if (!string.IsNullOrWhiteSpace(teamA) &&
                !string.IsNullOrWhiteSpace(teamB) &&
                !string.IsNullOrWhiteSpace(venue))
            {
                return NormalizeYouTubeTitle(teamA + " versus " + teamB + " at " + venue);
            }

            return NormalizeYouTubeTitle(TeamDisplayNameResolver.ForMatch(match, "Team A", "Team B"));
        }

        /// <summary>
        /// Trims, turns "-&gt;" into "-", removes angle brackets, turns line breaks into spaces,
        /// collapses runs of spaces, substitutes DefaultTitle when blank and cuts to 128
        /// characters; for example "A -&gt; B\n&lt;Cup&gt;" becomes "A - B Cup".
        /// </summary>
        public static string NormalizeYouTubeTitle(string title)
        {
            title = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
                title = DefaultTitle;

            title = title
                .Replace("->", "-")
                .Replace("<", "")
                .Replace(">", "")
                .Replace("\r", " ")
                .Replace("\n", " ");

            while (title.Contains("  "))
                title = title.Replace("  ", " ");

            title = title.Trim();

            // A second blank check is needed because a title such as "<>" is empty only after the
            // removals.
            if (string.IsNullOrWhiteSpace(title))
                title = DefaultTitle;

            if (title.Length <= MaxYouTubeTitleLength)
                return title;

            // Trimming after the cut drops a trailing space, so the result can be shorter than 128
            // characters.
            return title.Substring(0, MaxYouTubeTitleLength).Trim();
        }
    }
}

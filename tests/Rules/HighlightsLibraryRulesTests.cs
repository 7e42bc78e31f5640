/*
 * Checks how the highlights library orders and filters its records. Each case builds a fresh
 * library over an index.json in the test's own data folder and adds the same three records a, b
 * and c. It then joins the ids returned by GetFiltered, in order, and compares them with an
 * expected string such as "bac".
 */
using System.IO;
using System.Linq;
using JalriTor.Highlights;
using Xunit;

namespace JalriTor.Tests.Rules
{
    public class HighlightsLibraryRulesTests : EngineTest
    {
        private HighlightsLibraryService Library()
        {
            var library = new HighlightsLibraryService(Path.Combine(DataPath, "Highlights", "index.json"));
            library.AddOrUpdate(new HighlightRecord { id = "a", title = "Boundary", createdUtc = "2025-01-03T10:00:00Z", durationSeconds = 12,
                sportType = SportType.Football, eventType = "Six", competitionName = "Summer Cup", teamA = "Lions", players = { "Ann Lee" } });
            library.AddOrUpdate(new HighlightRecord { id = "b", title = "Appeal", createdUtc = "2025-01-01T10:00:00Z", durationSeconds = 30,
                sportType = SportType.Cricket, eventType = "Wicket", competitionName = "League", teamB = "Lions XI", tags = { "Final" } });
            // Record c's creation time can't be parsed, and the expected orders put it last for
            // NewestFirst and first for OldestFirst.
            library.AddOrUpdate(new HighlightRecord { id = "c", title = "Catch", createdUtc = "not a date", durationSeconds = 5,
                sportType = SportType.Cricket, eventType = "Sixes", description = "the final over", players = { "Joanna" }, isFavorite = true });
            return library;
        }

        /// <summary>
        /// Calls Library for each query, so every case starts from the same three records.
        /// </summary>
        private string Ids(HighlightFilterState filter) => string.Concat(Library().GetFiltered(filter).Select(r => r.id));

        /// <summary>
        /// Durations 5, 12 and 30 for c, a and b give "cab" shortest first. SportAZ puts the two
        /// Cricket records b and c before Football a, with b ahead of c.
        /// </summary>
        [Theory]
        [InlineData(HighlightSortMode.NewestFirst, "abc")]
        [InlineData(HighlightSortMode.OldestFirst, "cba")]
        [InlineData(HighlightSortMode.TitleAZ, "bac")]
        [InlineData(HighlightSortMode.TitleZA, "cab")]
        [InlineData(HighlightSortMode.DurationShortest, "cab")]
        [InlineData(HighlightSortMode.DurationLongest, "bac")]
        [InlineData(HighlightSortMode.SportAZ, "bca")]
        public void EachSortModeOrdersTheList(HighlightSortMode mode, string ids)
            => Assert.Equal(ids, Ids(new HighlightFilterState { sortMode = mode }));

        /// <summary>
        /// Event type "six" matches a but not c's "Sixes". Competition, team, player and text
        /// queries match case-insensitive substrings: "lions" hits teamA of a and teamB of b, "ann"
        /// hits "Ann Lee" and "Joanna", and "FINAL" hits b's tag and c's description. The last row
        /// needs every condition at once.
        /// </summary>
        public static TheoryData<HighlightFilterState, string> Filters => new TheoryData<HighlightFilterState, string>
        {
            { new HighlightFilterState { sportType = SportType.Cricket }, "bc" },
            { new HighlightFilterState { eventType = "six" }, "a" },
            { new HighlightFilterState { competitionName = "cup" }, "a" },
            { new HighlightFilterState { teamQuery = "lions" }, "ab" },
            { new HighlightFilterState { playerQuery = "ann" }, "ac" },
            { new HighlightFilterState { textQuery = "FINAL" }, "bc" },
            { new HighlightFilterState { textQuery = "bound" }, "a" },
            { new HighlightFilterState { favoritesOnly = true }, "c" },
            { new HighlightFilterState { sportType = SportType.Cricket, textQuery = "final", favoritesOnly = true }, "c" },
        };

        [Theory]
        [MemberData(nameof(Filters))]
        public void FiltersAndTextSearchNarrowTheList(HighlightFilterState filter, string ids) => Assert.Equal(ids, Ids(filter));
    }
}

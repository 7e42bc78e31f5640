/*
 * Checks that matches saved through MatchRepository load back unchanged from their JSON files and
 * that saved-match summaries are ordered and filtered correctly. It also checks that only
 * unfinished matches resume, and that queued saves write the newest state without outrunning a
 * later delete or immediate save. JsonUtility output of the in-memory match is the yardstick for a
 * full round trip. NewMatch gives every test a live, saved match with one empty innings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalriTor.Core.ClubTeam;
using JalriTor.Core.Model;
using MatchType = JalriTor.Core.Model.MatchType;
using JalriTor.Core.Services;
using UnityEngine;
using Xunit;

namespace JalriTor.Tests.Core
{
    public class MatchRepositoryTests : EngineTest
    {
        // As SetupWizardController creates and stores a match.
        private static Match NewMatch(string venue = "Oval")
        {
            // The blank third name is dropped, leaving team A with two players. "Kent CC" and
            // "club-1" give the team the display name "Kent CC -> Lions" and the ClubId "club-1".
            var match = MatchRepository.CreateNewMatch(MatchType.LimitedOvers, venue, new DateTime(2025, 6, 1),
                "Lions", new List<string> { "Ann", "Bob", " " }, "Tigers", new List<string> { "Xan", "Yul" }, 20,
                "Kent CC", "", "club-1", "");
            match.AddInnings(new Innings(match.TeamA.Id, match.TeamB.Id));
            // Without a current innings index, CurrentInnings could not be used by the tests
            // below.
            match.SetCurrentInningsIndex(0);
            match.MarkLive();
            MatchRepository.SaveImmediate(match);
            return match;
        }

        [Fact]
        public void SavedMatchLoadsBackFromItsFile()
        {
            var match = NewMatch();
            var inn = match.CurrentInnings;
            string ann = match.TeamA.Players[0].Id, bob = match.TeamA.Players[1].Id, xan = match.TeamB.Players[0].Id;
            inn.SetOpeners(ann, bob);
            inn.SetBowler(xan);
            inn.AddDelivery(new Delivery(0, 0, ann, bob, xan, 4, ExtrasType.None, 0));
            inn.AddDelivery(new Delivery(0, 1, ann, bob, xan, 0, ExtrasType.Wide, 1));
            // Fielder and replacement are plain strings rather than player ids; the round trip
            // must keep them as given.
            inn.AddDelivery(new Delivery(0, 1, ann, bob, xan, 0, ExtrasType.None, 0, WicketType.Caught, ann, "yul", "cat"));
            MatchRepository.SaveImmediate(match);

            string path = Path.Combine(DataPath, "matches", match.MatchId + ".json");
            // Loading from the raw path and loading by match id must both give the same match.
            Assert.True(SaveService.TryLoadFromPath(path, out Match fromFile));
            Assert.True(MatchRepository.TryLoadMatch(match.MatchId, out Match loaded));
            foreach (Match m in new[] { fromFile, loaded })
            {
                // Comparing the serialized text checks every serialized field at once; the checks
                // that follow name the fields most likely to break.
                Assert.Equal(JsonUtility.ToJson(match), JsonUtility.ToJson(m));
                // The date is stored as an ISO date string with no time part.
                Assert.Equal(("Oval", "2025-06-01", 20, SessionStatus.Live), (m.Venue, m.MatchDateIso, m.LimitedOvers, m.SessionStatus));
                Assert.Equal(("Kent CC -> Lions", 2, "club-1"), (m.TeamA.DisplayName, m.TeamA.Players.Count, m.TeamA.ClubId));
                var d = m.CurrentInnings.Deliveries;
                Assert.Equal((3, ExtrasType.Wide, 1), (d.Count, d[1].ExtrasType, d[1].ExtrasRuns));
                Assert.Equal((WicketType.Caught, ann, "yul", "cat"), (d[2].WicketType, d[2].PlayerOutId, d[2].FielderId, d[2].ReplacementBatterId));
                // The initial striker, non-striker and bowler come from the SetOpeners and
                // SetBowler calls.
                Assert.Equal((ann, bob, xan), (m.CurrentInnings.InitialStrikerId, m.CurrentInnings.InitialNonStrikerId, m.CurrentInnings.InitialBowlerId));
            }
        }

        [Fact]
        public void SummariesListNewestFirstWithoutArchivedOrUnreadableFiles()
        {
            var older = MatchRepository.CreateNewMatch(MatchType.Test, "Lords", new DateTime(2001, 1, 1),
                "Hawks", new List<string> { "Hal" }, "Owls", new List<string> { "Oli" }, 50);
            SaveService.EnsureFolders();
            // Written directly rather than through the repository, with its last-saved time set
            // back to 2001 so that it must sort after the match saved now.
            File.WriteAllText(SaveService.GetMatchFilePath(older.MatchId),
                JsonUtility.ToJson(older).Replace(older.LastSavedUtcIso, "2001-01-01T00:00:00Z"));
            // A file that is not valid JSON must be skipped rather than stop the listing.
            File.WriteAllText(SaveService.GetMatchFilePath("broken"), "{ not json");
            var live = NewMatch();
            var archived = NewMatch("Edgbaston");
            archived.MarkArchived();
            MatchRepository.SaveImmediate(archived);

            var list = MatchRepository.ListSavedMatchSummaries(false, 10);
            // Listing without archived matches gives the live match first and the 2001 match last.
            // The archived match is left out and the broken file is skipped.
            Assert.Equal(new[] { live.MatchId, older.MatchId }, list.Select(s => s.matchId));
            var s0 = list[0];
            Assert.Equal(("Kent CC -> Lions", "Tigers", "Oval", "2025-06-01", "LimitedOvers", 20, SessionStatus.Live),
                (s0.teamA, s0.teamB, s0.venue, s0.dateIso, s0.matchType, s0.limitedOvers, s0.ParsedStatus));
            // With archived matches included, the count is three: the older, live and archived
            // matches, but not the broken file. The second argument caps the count, so 1 returns a
            // single summary.
            Assert.Equal(3, MatchRepository.ListSavedMatchSummaries(true, 10).Count);
            Assert.Single(MatchRepository.ListSavedMatchSummaries(true, 1));
        }

        [Theory]
        [InlineData(SessionStatus.Paused, true)]
        [InlineData(SessionStatus.Completed, false)]
        [InlineData(SessionStatus.Archived, false)]
        public void OnlyUnfinishedMatchesResume(SessionStatus status, bool resumable)
        {
            var match = NewMatch();
            if (status == SessionStatus.Paused) match.MarkPaused();
            if (status == SessionStatus.Completed) match.MarkCompleted("Lions won");
            if (status == SessionStatus.Archived) match.MarkArchived();
            MatchRepository.SaveImmediate(match);

            // A paused match resumes; completed and archived ones do not, and the out value is
            // null when resume fails.
            Assert.Equal(resumable, MatchRepository.TryResumeMatch(match.MatchId, out Match resumed));
            Assert.Equal(resumable, resumed != null);
        }

        [Fact]
        public void QueuedSavesWriteTheNewestStateAndDeleteRemovesTheMatch()
        {
            var match = NewMatch();
            var inn = match.CurrentInnings;
            inn.AddDelivery(new Delivery(0, 0, "a", "b", "x", 1, ExtrasType.None, 0));
            // Save only queues a write, so the next delivery can be added before the file is
            // written. The polling below then expects the file to end up with both deliveries.
            MatchRepository.Save(match);
            inn.AddDelivery(new Delivery(0, 1, "b", "a", "x", 2, ExtrasType.None, 0));
            MatchRepository.Save(match);
            RunUntil(() => SaveService.TryLoadMatch(match.MatchId, out Match m) && m.CurrentInnings.Deliveries.Count == 2, 5, "queued save");

            // The delete removes the file and makes later loads fail; a second delete returns
            // false.
            Assert.True(MatchRepository.DeleteMatch(match.MatchId));
            Assert.False(File.Exists(SaveService.GetMatchFilePath(match.MatchId)));
            Assert.False(MatchRepository.TryLoadMatch(match.MatchId, out _));
            Assert.False(MatchRepository.DeleteMatch(match.MatchId));

            // Saves still queued behind others are not written after a delete or an immediate save overtakes them.
            var others = Enumerable.Range(0, 20).Select(_ => NewMatch()).ToList();
            var kept = NewMatch();
            // Twenty saves queued ahead keep the saves of match and kept pending while the delete
            // and the immediate save run.
            others.ForEach(MatchRepository.Save);
            MatchRepository.Save(match);
            MatchRepository.Save(kept);
            // The still-queued save of match must not recreate its file after this delete.
            MatchRepository.DeleteMatch(match.MatchId);
            kept.CurrentInnings.AddDelivery(new Delivery(0, 0, "a", "b", "x", 6, ExtrasType.None, 0));
            // The immediate save writes one delivery; kept's older queued save holds none and must
            // not overwrite it when its turn comes.
            MatchRepository.SaveImmediate(kept);
            Settle();
            Assert.False(File.Exists(SaveService.GetMatchFilePath(match.MatchId)));
            Assert.True(SaveService.TryLoadMatch(kept.MatchId, out Match saved) && saved.CurrentInnings.Deliveries.Count == 1);
        }
    }
}

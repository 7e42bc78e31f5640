/*
 * Drives the static club and team repository through its public calls and checks the results after
 * reloading from storage, so each assertion sees what was saved rather than objects still held in
 * memory. The tests cover cascading deletes, duplicate refusal, roster merges, recovery from a
 * corrupt file and the ordered setup readiness checks. They assume an empty store at the start of
 * each test; the first readiness check expects NoClubs.
 */
using System;
using System.IO;
using System.Linq;
using JalriTor.Core.ClubTeam;
using Xunit;
using Repo = JalriTor.Core.ClubTeam.ClubTeamRepository;

namespace JalriTor.Tests.Core
{
    public class ClubTeamRepositoryTests : EngineTest
    {
        /// <summary>
        /// Builds a roster entry that carries only a display name.
        /// </summary>
        private static PlayerRosterEntryDraft Draft(string name) => new PlayerRosterEntryDraft { displayName = name };

        /// <summary>
        /// Clearing the cache first makes LoadDatabase read the stored file, so a change that was
        /// never saved fails the assertions instead of passing on cached objects.
        /// </summary>
        private static ClubTeamDatabase Reloaded()
        {
            Repo.ClearCache();
            return Repo.LoadDatabase();
        }

        [Fact]
        public void RecordsAreStoredUpdatedAndDeletedWithTheirChildren()
        {
            var kent = Repo.CreateClub(" Kent CC ", "England", "Kent");
            var surrey = Repo.CreateClub("Surrey CC", "England", "Surrey");
            var first = Repo.CreateTeam(kent.id, "1st XI", "K1", "Cricket");
            var second = Repo.CreateTeam(kent.id, "2nd XI", "K2", "Cricket");
            Repo.UpsertTeamRoster(kent.id, first.id, "1st XI", "K1", "Cricket", new[] { Draft("Ann"), Draft("Bob") });
            // Cat gets an empty club id and only first and last names; later assertions show the
            // club comes from the team and the resolved name from the two parts.
            Repo.CreatePlayer("", second.id, "", "Cat", "Cole", "");

            Repo.UpdateClub(kent.id, "Kent County CC", "England", "Kent");
            // Moving the 2nd XI to Surrey should carry Cat with it: her clubId becomes Surrey's
            // and her sport stays Cricket.
            Repo.UpdateTeam(second.id, surrey.id, "2nd XI", "S2", "Cricket");
            var db = Reloaded();
            Assert.Equal(new[] { "Kent County CC", "Surrey CC" }, db.clubs.Select(c => c.name));
            // Three players are expected: Ann and Bob from the roster upsert and Cat from
            // CreatePlayer.
            Assert.Equal(3, db.players.Count);
            Assert.Equal((surrey.id, "Cricket"), db.players.Where(p => p.teamId == second.id).Select(p => (p.clubId, p.sport)).Single());

            // Deleting Kent removes the 1st XI with Ann and Bob, but not the 2nd XI, which already
            // moved to Surrey.
            Assert.True(Repo.DeleteClub(kent.id));
            db = Reloaded();
            Assert.Equal("Surrey CC", db.clubs.Single().name);
            Assert.Equal("2nd XI", db.teams.Single().name);
            Assert.Equal("Cat Cole", db.players.Single().GetResolvedDisplayName());

            // Deleting a team also removes its players, which leaves no players at all.
            Assert.True(Repo.DeleteTeam(second.id));
            db = Reloaded();
            Assert.Empty(db.teams);
            Assert.Empty(db.players);
            // Deleting ids that no longer exist returns false rather than throwing.
            Assert.False(Repo.DeleteClub(kent.id));
            Assert.False(Repo.DeleteTeam(second.id));
        }

        [Fact]
        public void DuplicatesAndInactiveParentsAreRefused()
        {
            var club = Repo.CreateClub("Kent CC", "", "");
            // Club names clash without regard to case.
            Assert.Throws<InvalidOperationException>(() => Repo.CreateClub("kent cc", "", ""));
            var team = Repo.CreateTeam(club.id, "1st XI", "", "Cricket");
            // A team clashes by name and sport, both ignoring case, while the same name under
            // another sport is accepted on the next line.
            Assert.Throws<InvalidOperationException>(() => Repo.CreateTeam(club.id, "1ST XI", "", "cricket"));
            Repo.CreateTeam(club.id, "1st XI", "", "Football");
            Repo.CreatePlayer(club.id, team.id, "", "Ann", "Lee", "");
            // Player duplicates are found by resolved name without regard to case, so the display
            // name "ann lee" clashes with first and last names Ann and Lee.
            Assert.Throws<InvalidOperationException>(() => Repo.CreatePlayer(club.id, team.id, "", "", "", "ann lee"));

            // The final false deactivates the club, which then no longer blocks its name and can
            // no longer take new teams.
            Repo.UpdateClub(club.id, "Kent CC", "", "", "", false);
            Repo.CreateClub("Kent CC", "", "");
            Assert.Throws<InvalidOperationException>(() => Repo.CreateTeam(club.id, "Colts", "", "Cricket"));
            var db = Reloaded();
            // Refused calls add nothing: the inactive and new Kent clubs, the cricket and football
            // teams, and Ann.
            Assert.Equal((2, 2, 1), (db.clubs.Count, db.teams.Count, db.players.Count));
        }

        [Fact]
        public void ResentRosterMergesByNameAndDeactivatesTheMissing()
        {
            var club = Repo.CreateClub("Kent CC", "", "");
            // An empty team id makes the upsert create the team; all three names become new
            // players.
            var sent = Repo.UpsertTeamRoster(club.id, "", "1st XI", "K1", "Cricket", new[] { Draft("Ann"), Draft("Bob"), Draft("Cat") });
            Assert.Equal(3, sent.createdPlayers);

            // No id is given, so the team is found by name without regard to case. "ann" matches
            // Ann, Dan is created once despite appearing twice, and the missing Bob and Cat are
            // deactivated, giving 1 created, 1 unchanged and 2 deactivated.
            var again = Repo.UpsertTeamRoster(club.id, "", "1st xi", "K1", "Cricket", new[] { Draft("ann"), Draft("Dan"), Draft("Dan") });
            Assert.Equal((sent.teamId, 1, 1, 2), (again.teamId, again.createdPlayers, again.unchangedPlayers, again.deactivatedPlayers));
            // Only active players are listed, and Ann's stored name takes the resent spelling
            // "ann".
            Assert.Equal(new[] { "ann", "Dan" }, Repo.GetPlayersForTeam(sent.teamId).Select(p => p.GetResolvedDisplayName()));

            // With the final argument false, Bob is reactivated and absent players stay active, so
            // ann, Dan and Bob make three active players.
            var back = Repo.UpsertTeamRoster(club.id, sent.teamId, "1st XI", "K1", "Cricket", new[] { Draft("Bob") }, false);
            Assert.Equal((1, 0), (back.reactivatedPlayers, back.deactivatedPlayers));
            Assert.Equal(3, Reloaded().players.Count(p => p.isActive));
            // A blank name is refused both for an existing team and when the upsert would create a
            // new one.
            Assert.Throws<InvalidOperationException>(() => Repo.UpsertTeamRoster(club.id, sent.teamId, "1st XI", "K1", "Cricket", new[] { Draft(" ") }));
            Assert.Throws<InvalidOperationException>(() => Repo.UpsertTeamRoster(club.id, "", "Colts", "", "Cricket", new[] { Draft(" ") }));
            // This call forces a later save, so the next assertion shows the refused upsert left
            // no Colts team behind.
            Repo.CreateClub("Surrey CC", "", "");
            Assert.DoesNotContain(Reloaded().teams, t => t.name == "Colts");
        }

        [Fact]
        public void AnUnreadableFileIsCopiedAsideBeforeTheNextSaveReplacesIt()
        {
            Repo.CreateClub("Kent CC", "", "");
            string path = Repo.GetFilePath(), stored = File.ReadAllText(path);
            // Cutting the file in half leaves text that can no longer be parsed.
            File.WriteAllText(path, stored.Substring(0, stored.Length / 2));
            // Without clearing the cache, the next call would use the club still in memory and
            // never read the broken file.
            Repo.ClearCache();

            Repo.CreateClub("Surrey CC", "", "");
            // The next save first copies the broken file to path + ".unreadable" and then writes a
            // fresh store that holds only Surrey.
            Assert.Equal(stored.Substring(0, stored.Length / 2), File.ReadAllText(path + ".unreadable"));
            Assert.Equal("Surrey CC", Reloaded().clubs.Single().name);
        }

        [Fact]
        public void SetupReadinessNamesTheFirstMissingStep()
        {
            // Readiness reports the first unmet step, in this order: clubs, teams, teams for the
            // sport, eligible teams.
            Assert.Equal(ClubTeamSetupReadiness.NoClubs, Repo.GetSetupReadiness("Cricket", 2));
            var club = Repo.CreateClub("Kent CC", "", "");
            Assert.Equal(ClubTeamSetupReadiness.NoTeams, Repo.GetSetupReadiness("Cricket", 2));
            Repo.CreateTeam(club.id, "Footy", "", "Football");
            Assert.Equal(ClubTeamSetupReadiness.NoTeamsForSport, Repo.GetSetupReadiness("Cricket", 2));
            var team = Repo.CreateTeam(club.id, "1st XI", "", "Cricket");
            // A cricket team with no players is not eligible when two players are required.
            Assert.Equal(ClubTeamSetupReadiness.NoEligibleTeams, Repo.GetSetupReadiness("Cricket", 2));

            Repo.UpsertTeamRoster(club.id, team.id, "1st XI", "", "Cricket", new[] { Draft("Ann"), Draft("Bob") });
            // The sport name is matched after trimming and without regard to case.
            Assert.Equal(ClubTeamSetupReadiness.Ready, Repo.GetSetupReadiness(" cricket ", 2));
            Assert.Equal(ClubTeamSetupReadiness.Ready, Repo.GetSetupReadiness("Cricket", 1));
            // Setting the third argument to true makes the same two-player team stop counting as
            // eligible.
            Assert.Equal(ClubTeamSetupReadiness.NoEligibleTeams, Repo.GetSetupReadiness("Cricket", 1, true));
        }
    }
}

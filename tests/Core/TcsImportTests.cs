/*
 * Tests TcsPlayersXmlImporter.Parse and ClubTeamRepository.ImportTcsPlayersXml on two XML layouts:
 * a Club with nested Team elements, and a flat Players list that names each player's team. Write
 * puts each sample in its own uniquely named file under DataPath. Import results are read back
 * through the repository's club, team and player queries after ClearCache. A second import into
 * the same club checks that rosters are replaced.
 */
using System;
using System.IO;
using System.Linq;
using JalriTor.Core.ClubTeam;
using Xunit;
using Repo = JalriTor.Core.ClubTeam.ClubTeamRepository;

namespace JalriTor.Tests.Core
{
    public class TcsImportTests : EngineTest
    {
        /// <summary>
        /// Player names come from FirstName/LastName attributes, a DisplayName element or a Name
        /// attribute. The third 1st XI player repeats Ann Lee in lower case.
        /// </summary>
        private const string Nested = @"<Club>
  <ClubName>Kent CC</ClubName><Country>England</Country><County>Kent</County>
  <Team Name='1st XI' ShortName='K1'>
    <Player FirstName='Ann' LastName='Lee' Keeper='yes' BattingHand='Left' BowlingArm='R' DOB='2001-02-03' Gender='F'/>
    <Player><DisplayName>Bob B</DisplayName><Photo>bob.png</Photo></Player>
    <Player FirstName='ann' LastName='lee'/>
  </Team>
  <Team Name='Colts'><Player Name='Cat'/></Team>
</Club>";

        /// <summary>
        /// A player's team comes from a Team element or a TeamName attribute; Cat names neither.
        /// </summary>
        private const string Flat = @"<Players ClubName='Kent CC'>
  <Player Name='Ann'><Team>1st XI</Team></Player>
  <Player Name='Bob' TeamName='1st xi'/>
  <Player Name='Cat'/>
</Players>";

        private string Write(string xml)
        {
            // A fresh GUID name on each call keeps samples within one test from overwriting each
            // other.
            string path = Path.Combine(DataPath, Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, xml);
            return path;
        }

        /// <summary>
        /// Parse keeps the lower-case duplicate. In the flat layout "1st xi" is folded into the
        /// first spelling "1st XI", and a player with no team goes into a team named after the
        /// club.
        /// </summary>
        [Theory]
        [InlineData(Nested, "1st XI:Ann Lee,Bob B,ann lee|Colts:Cat")]
        [InlineData(Flat, "1st XI:Ann,Bob|Kent CC:Cat")]
        public void ParseReadsSquadsInBothLayouts(string xml, string squads)
        {
            var data = TcsPlayersXmlImporter.Parse(Write(xml));
            Assert.Equal("Kent CC", data.clubName);
            Assert.Equal(squads, string.Join("|", data.teams.Select(t => t.teamName + ":" + string.Join(",", t.players.Select(p => p.displayName)))));
        }

        [Fact]
        public void ImportCreatesClubTeamsAndPlayersAndReimportReplacesRosters()
        {
            var r = Repo.ImportTcsPlayersXml(Write(Nested));
            // Three players are imported, not four: the lower-case Ann Lee is dropped as a
            // duplicate within the same team, and Colts adds Cat.
            Assert.Equal(("Kent CC", 2, 0, 3, 0), (r.targetClubName, r.createdTeams, r.updatedTeams, r.importedPlayers, r.removedPlayers));
            // Clearing the cache makes the reads below come from what the import stored.
            Repo.ClearCache();
            var club = Repo.GetActiveClubs().Single();
            Assert.Equal(("England", "Kent"), (club.country, club.region));
            var first = Repo.GetTeamsForClub(club.id, "Cricket").Single(t => t.name == "1st XI");
            Assert.Equal("K1", first.shortName);
            var players = Repo.GetPlayersForTeam(first.id);
            Assert.Equal(new[] { "Ann Lee", "Bob B" }, players.Select(p => p.GetResolvedDisplayName()));
            var ann = players[0];
            // Keeper "yes" is expected to become true and BowlingArm "R" to become "Right"; County
            // maps to region.
            Assert.Equal((true, "Left", "Right", "F", "2001-02-03"), (ann.isKeeper, ann.battingHand, ann.bowlingHand, ann.gender, ann.dateOfBirth));
            Assert.Equal("bob.png", players[1].profileImageUrl);

            string again = Write("<Club Name='Elsewhere'><Team Name='1st xi'><Player Name='Dan'/></Team></Club>");
            // Passing the club id targets that club even though the file names "Elsewhere". "1st
            // xi" matches the existing "1st XI", so that team is updated: Dan is added and Ann and
            // Bob are removed. Colts is absent from this file and keeps Cat.
            r = Repo.ImportTcsPlayersXml(again, club.id);
            Assert.Equal((club.id, 0, 1, 1, 2), (r.targetClubId, r.createdTeams, r.updatedTeams, r.importedPlayers, r.removedPlayers));
            Assert.Single(Repo.GetActiveClubs());
            Assert.Equal("Dan", Repo.GetPlayersForTeam(first.id).Single().displayName);
            Assert.Equal("Cat", Repo.GetPlayersForTeam(Repo.GetTeamsForClub(club.id).Single(t => t.name == "Colts").id).Single().displayName);
        }

        [Fact]
        public void ImportRefusesMissingFileAndFileWithoutPlayers()
        {
            Assert.Throws<FileNotFoundException>(() => Repo.ImportTcsPlayersXml(Path.Combine(DataPath, "none.xml")));
            // A file whose team has no players is refused, and neither failure may leave a club
            // behind.
            Assert.Throws<InvalidOperationException>(() => Repo.ImportTcsPlayersXml(Write("<Club Name='Kent CC'><Team Name='1st XI'/></Club>")));
            Assert.Empty(Repo.GetActiveClubs());
        }
    }
}

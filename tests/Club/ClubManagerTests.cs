/*
 * Drives the club manager page through scripted clicks, typing and dropdown picks, then checks the
 * page's status texts and the records in the local club repository. Tests that need server-side
 * state post to the club API directly, acting as another client so the pulled club is owned
 * elsewhere. Each test uses a club name with a random suffix, since one services process serves
 * every test, and finds its club again by that prefix. Most steps that sync wait on the status
 * text before the next action.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using JalriTor.App;
using JalriTor.Core.ClubTeam;
using JalriTor.UI.ClubTeam;
using TMPro;
using UnityEngine;
using Xunit;
using Repo = JalriTor.Core.ClubTeam.ClubTeamRepository;

namespace JalriTor.Tests.Club
{
    /// <summary>The club manager page's jobs from the global menu, against the club API stand-in.</summary>
    public class ClubManagerTests : AppTest
    {
        /// <summary>
        /// P is the page root; T and R are its team panel and its roster scroll content.
        /// </summary>
        private const string P = "AppRoot/MenuCanvas/ClubManagerPage/", T = P + "teamPanelRoot/", R = P + "scrollContentRoot/";
        /// <summary>
        /// The suffix keeps clubs from different tests apart on the shared server. Club matches by
        /// prefix because one test renames the club by appending ' B'.
        /// </summary>
        private readonly string _club = "Club " + Guid.NewGuid().ToString("N").Substring(0, 8);
        private static readonly HttpClient Http = new HttpClient();

        public ClubManagerTests() : base(withServices: true) { }

        private string Text(string path)
        {
            Transform t = Find<ClubTeamManagerController>().transform.Find(path);
            // Labels give their text; otherwise the input field's text is read.
            return t.GetComponent<TMP_Text>()?.text ?? t.GetComponent<TMP_InputField>().text;
        }

        /// <summary>
        /// Waits up to 10 seconds for the status text to contain the given words; a partial match
        /// is enough.
        /// </summary>
        private void Wait(string text) => RunUntil(() => Text("statusText").Contains(text), 10f, text);

        private void OpenPage()
        {
            StartApp();
            // Entry 2 of the global menu opens the club manager, which starts a remote refresh
            // that is waited on before any click.
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 2");
            Wait("Remote refresh");
        }

        private void CreateClubWithTeam()
        {
            Do($"click {P}newClubButton");
            Do($"type {P}clubNameInput {_club}");
            Do($"click {P}saveClubButton");
            // Each save is followed by a wait for 'Sync complete' so the next step sees the pushed
            // state.
            Wait("Sync complete");
            Do($"click {T}newTeamButton");
            Do($"type {T}teamNameInput First XI");
            Do($"click {T}saveTeamButton");
            Wait("Sync complete");
            // Entry 1 of the team dropdown selects the team just saved so the roster actions apply
            // to it.
            Do($"pick {T}teamDropdown 1");
        }

        private void AddRow(string first, string last)
        {
            Do($"click {P}addRosterPlayerButton");
            Do($"type {R}RosterPlayer_Item/firstNameInput {first}");
            Do($"type {R}RosterPlayer_Item/lastNameInput {last}");
        }

        /// <summary>
        /// Reloads the database on each access. Single throws if the prefix matches no club or more
        /// than one.
        /// </summary>
        private ClubRecord Club => Repo.LoadDatabase().clubs.Single(c => c.name.StartsWith(_club));

        /// <summary>
        /// Sorting makes the comma-joined string independent of storage order. The flag chooses
        /// between active players and deactivated ones.
        /// </summary>
        private string Players(bool active = true) => string.Join(",", Repo.LoadDatabase().players
            .Where(p => p.clubId == Club.id && p.isActive == active).Select(p => p.GetResolvedDisplayName()).OrderBy(n => n));

        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(DataPath, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Posts a full club as client 'other-client' with the given ownership key, one Cricket
        /// team and players named P0 Q, P1 Q and so on. The local app therefore sees a club it does
        /// not own. The id is returned for later calls.
        /// </summary>
        private static string PostClub(string name, string key, int players)
        {
            string id = Guid.NewGuid().ToString("N");
            var body = new
            {
                club = new { id, name, ownershipKey = key, isActive = true },
                teams = new[] { new { id = "t" + id, name = "XI", sport = "Cricket", isActive = true } },
                players = Enumerable.Range(0, players).Select(i => new { id = $"p{i}{id}", teamId = "t" + id, sport = "Cricket", firstName = "P" + i, lastName = "Q", isActive = true }),
            };
            Send("/api/clubs/sync", body, ("x-client-id", "other-client")).EnsureSuccessStatusCode();
            return id;
        }

        /// <summary>
        /// Sends synchronously and returns the response unchecked, so callers decide whether to
        /// call EnsureSuccessStatusCode.
        /// </summary>
        private static HttpResponseMessage Send(string path, object body, params (string, string)[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, ServicesProcess.Url + path) { Content = JsonContent.Create(body) };
            foreach ((string name, string value) in headers) request.Headers.Add(name, value);
            return Http.Send(request);
        }

        [Fact]
        public void ClubsAndTeamsAreCreatedEditedAndDeletedWithTheirPlayers()
        {
            OpenPage();
            // Saving a new club with no name is refused, and the page shows a message instead.
            Do($"click {P}newClubButton");
            Do($"click {P}saveClubButton");
            Assert.Equal("Club name is required.", Text("statusText"));
            CreateClubWithTeam();
            AddRow("Ann", "Lee");
            Do($"click {P}saveRosterButton");
            Wait("Sync complete");

            Do($"click {P}editClubButton");
            Do($"type {P}clubNameInput {_club} B");
            Do($"click {P}saveClubButton");
            Wait("Sync complete");
            Do($"click {T}editTeamButton");
            Do($"type {T}teamNameInput Colts");
            Do($"click {T}saveTeamButton");
            Wait("Sync complete");
            // The club rename, the team rename and the roster player all read back from the
            // repository.
            Assert.Equal(($"{_club} B", "Colts", "Ann Lee"), (Club.name, Repo.GetTeamsForClub(Club.id).Single().name, Players()));

            Do($"click {T}deleteTeamButton");
            Do($"click {P}deleteConfirmRoot/deleteConfirmYesButton");
            // Deleting the team leaves the club with no teams and no active players at once,
            // before the sync finishes.
            Assert.Equal((0, ""), (Repo.GetTeamsForClub(Club.id).Count, Players()));
            Wait("Sync complete");
            // The id is taken now because Club would throw once the club is gone.
            string id = Club.id;
            Do($"click {P}deleteClubButton");
            Do($"click {P}deleteConfirmRoot/deleteConfirmYesButton");
            Assert.Equal("Club deleted along with its teams and players.", Text("statusText"));
            Assert.DoesNotContain(Repo.LoadDatabase().clubs, c => c.id == id);
        }

        [Fact]
        public void SavingTheRosterStoresItsRowsAndLeavesOutPlayersInactive()
        {
            OpenPage();
            CreateClubWithTeam();
            AddRow("Ann", "Lee");
            AddRow("Bob", "Brown");
            Do($"click {P}saveRosterButton");
            Wait("Sync complete");
            // After a save, roster rows are named after their player, as with
            // RosterPlayer_BobBrown.
            Do($"click {R}RosterPlayer_BobBrown/deleteButton");
            Do($"click {P}deleteConfirmRoot/deleteConfirmYesButton");
            Do($"click {P}saveRosterButton");
            // Deleting a row and saving keeps Bob in storage as inactive rather than removing him.
            Assert.Equal(("Ann Lee", "Bob Brown"), (Players(), Players(false)));
        }

        [Fact]
        public void PastedRosterSkipsItsHeaderAndSplitsCommasAndTabs()
        {
            OpenPage();
            CreateClubWithTeam();
            // The header row is skipped, rows split on a comma or a tab, and quotes around names
            // are stripped.
            Do($"type {P}bulkRosterInput First Name,Last Name\\nAnn,Lee\\nDan\tDoe\\n\"Eve\",\"Ng\"");
            Do($"click {P}importRosterButton");
            Assert.Equal("Ann Lee,Dan Doe,Eve Ng", Players());
        }

        [Fact]
        public void TcsXmlImportByPathShowsWhatItCreatedAndUpdated()
        {
            // The file holds two teams and three players for this test's club.
            string xml = Write("squad.xml", System.Text.Encoding.UTF8.GetBytes(
                $"<Club><ClubName>{_club}</ClubName><Team Name='1st XI'><Player Name='Ann'/><Player Name='Bob'/></Team><Team Name='Colts'><Player Name='Cat'/></Team></Club>"));
            OpenPage();
            Do($"type {P}tcsXmlPathInput {xml}");
            Do($"click {P}importTcsXmlButton");
            Assert.Equal($"TCS import into {_club}: 3 players imported, teams created: 2, updated: 0, previous players removed: 0. Teams: 1st XI, Colts.", Text("statusText"));
            // A second import of the unchanged file creates no teams, updates both and counts the
            // three earlier players as removed.
            Do($"click {P}importTcsXmlButton");
            Assert.Contains("teams created: 0, updated: 2, previous players removed: 3.", Text("statusText"));
        }

        [Fact]
        public void PhotoPickedInTheFileBrowserIsCheckedAndStored()
        {
            // One file is a one-byte text file and the other a real 64 by 64 JPEG; the first must
            // be refused and the second accepted.
            string notes = Write("notes.txt", new byte[] { 1 }), photo = Write("ann.jpg", new Texture2D(64, 64).EncodeToJPG());
            OpenPage();
            CreateClubWithTeam();
            AddRow("Ann", "Lee");
            // Pick opens the file browser from the row's photo button, types the path and
            // confirms.
            void Pick(string path)
            {
                Do($"click {R}RosterPlayer_Item/addProfilePhotoButton");
                Do($"type SimpleFileBrowserCanvas/PathInput {path}");
                Do("click SimpleFileBrowserCanvas/SelectButton");
            }
            Pick(notes);
            Assert.Equal("Only PNG, JPG, JPEG, BMP, GIF, and WEBP images are supported.", Text("statusText"));
            Pick(photo);
            Assert.Equal("ann.jpg", Text("scrollContentRoot/RosterPlayer_Item/profilePhotoLabel"));
            Do($"click {P}saveRosterButton");
            // The saved player keeps the picked file's full local path as its image URL.
            Assert.Equal(photo, Repo.LoadDatabase().players.Single(p => p.clubId == Club.id).profileImageUrl);
        }

        [Fact]
        public void PushSendsTheClubWithItsPhotoShrunkAndItsKeyShowsAndCopies()
        {
            string photo = Write("ann.jpg", new Texture2D(1200, 800).EncodeToJPG());
            OpenPage();
            CreateClubWithTeam();
            // The fourth column of a pasted row is the photo path, and the third is left empty.
            Do($"type {P}bulkRosterInput Ann,Lee,,{photo}");
            Do($"click {P}importRosterButton");
            Wait("Sync complete");
            // The pushed record is read back from the server, and the image is fetched from the
            // URL it holds.
            JsonNode pushed = JsonNode.Parse(Http.GetStringAsync(ServicesProcess.Url + "/api/clubs/" + Club.id).Result)["players"][0];
            var stored = new Texture2D(2, 2);
            stored.LoadImage(Http.GetByteArrayAsync((string)pushed["profileImageUrl"]).Result);
            // The 1200 by 800 photo comes back 512 wide, and its height of 800 × 512 / 1200 =
            // 341.3 becomes 341, keeping the ratio.
            Assert.Equal(("Ann", 512, 341), ((string)pushed["firstName"], stored.width, stored.height));

            Do($"click {P}clubOwnershipKeyShowButton");
            Do($"click {P}clubOwnershipKeyCopyButton");
            // After Show, the ownership key input holds the club's key in clear text, and Copy has
            // put the same key on the system clipboard.
            Assert.Contains($"clubOwnershipKeyInput input=\"{Club.ownershipKey}\"", Show());
            Assert.Equal(Club.ownershipKey, GUIUtility.systemCopyBuffer);
        }

        [Fact]
        public void PulledClubIsReadOnlyUntilClaimedAndSyncIsRefusedOnceOwnershipMovesAway()
        {
            // The club is posted by another client, so after the refresh it appears locally as
            // read-only.
            string key = "key-" + _club, id = PostClub(_club, key, 1);
            OpenPage();
            var clubs = Find<ClubTeamManagerController>().transform.Find("clubDropdown").GetComponent<TMP_Dropdown>();
            // The dropdown index is looked up by name because clubs from other tests may be listed
            // too.
            Do($"pick {P}clubDropdown {clubs.options.FindIndex(o => o.text == _club)}");
            Assert.Equal("Read-only club. Claim with club key.", Text("syncStatusText"));
            Do($"type {P}clubOwnershipKeyInput {key}");
            Do($"click {P}claimOwnershipButton");
            RunUntil(() => Text("statusText") == $"Ownership updated for '{_club}'.");
            // Claiming with the key marks the club as owned by this client.
            Assert.True(Club.isOwnedByLocalClient);

            // Ownership is then moved away on the server using the club key, so the next sync must
            // be refused.
            Send($"/api/clubs/{id}/transfer-owner", new { newOwnerClientId = "other-client" }, ("x-club-ownership-key", key)).EnsureSuccessStatusCode();
            Do($"click {P}syncClubButton");
            Wait("Sync blocked: only the club owner can update this club.");
        }

        [Fact]
        public void SyncWithTheServerDownLeavesTheClubPendingAcrossARestart()
        {
            string live = ServicesProcess.Url;
            // A port from FreePort with nothing listening makes every server call fail to connect.
            Environment.SetEnvironmentVariable("JALRITOR_SERVICES_URL", $"http://127.0.0.1:{ServicesProcess.FreePort()}");
            try
            {
                // Two runs with a full reset between them act as a restart. The first run creates
                // the club while offline, and the second only reopens the page.
                for (int run = 0; run < 2; run++)
                {
                    EngineHost.Reset();
                    // Clearing the repository cache makes the second run read the club back from
                    // storage.
                    Repo.ClearCache();
                    Scenes.Register();
                    StartApp();
                    Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 2");
                    if (run > 0) break;
                    Wait("Remote refresh failed");
                    Do($"click {P}newClubButton");
                    Do($"type {P}clubNameInput {_club}");
                    Do($"click {P}saveClubButton");
                    Wait("Sync failed: Cannot connect");
                }
                // Entry 1 selects the club made offline, which must still be marked pending.
                Do($"pick {P}clubDropdown 1");
                Assert.Equal("Changes pending sync.", Text("syncStatusText"));
            }
            finally
            {
                // The live URL is restored even when an assertion fails, so later tests reach the
                // services process again.
                Environment.SetEnvironmentVariable("JALRITOR_SERVICES_URL", live);
            }
        }

        [Fact]
        public void SetupWizardPullsTheServersClubs()
        {
            // Eleven players make the posted team eligible for an 11-player Cricket match. Opening
            // a new match must pull that team in within 10 seconds.
            PostClub(_club, "key", 11);
            StartApp(Scenes.Cricket);
            Do("click Pages/PageEmptyState/btnNewMatch");
            RunUntil(() => Repo.GetEligibleTeamsForSport("Cricket", 11).Any(t => t.clubName == _club), 10f, "the pulled club");
        }
    }
}

/*
 * Drives the app's highlight features end to end by typed commands against a running services
 * process, then checks the outcome in the local index.json files, the services' REST endpoints,
 * files on disk and the text that Show() dumps of the UI. The constructor empties the server's
 * highlights, so each test starts from only what it seeds with Post and LocalIndex. NewMatch must
 * run before OpenMatch, because OpenMatch resumes the last match, which NewMatch has saved and
 * made active. GoLive needs the scoring page already open, and Cards and SetBrowserMode act on the
 * highlight manager page once the menu has opened it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using JalriTor.App;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Highlights;
using JalriTor.UI.Scoring;
using JalriTor.Video;
using UnityEngine;
using Xunit;
using Match = System.Text.RegularExpressions.Match;
using MatchType = JalriTor.Core.Model.MatchType;

namespace JalriTor.Tests.Highlights
{
    /// <summary>The highlight jobs, run by typed input in the app's scenes against the services stand-in.</summary>
    public class HighlightJobTests : AppTest
    {
        /// <summary>
        /// Prefixes for command paths: S for objects on the scoring page, Page for objects on the
        /// highlight manager page.
        /// </summary>
        private const string S = "Pages/PageScoring", Page = "AppRoot/MenuCanvas/HighlightManagerPage";

        /// <summary>
        /// The body deletes every highlight that an empty search returns, so records left by
        /// earlier tests cannot show up in the card lists.
        /// </summary>
        public HighlightJobTests() : base(withServices: true)
        {
            // The services run once for all tests: each starts with no highlights on the server.
            using var http = new HttpClient();
            // The ids are pulled from the raw JSON text by regex instead of being parsed, and each
            // delete is waited on so the server is empty before the test body runs.
            foreach (Match id in Regex.Matches(Get("/api/highlights/search?matchId=&q="), "\"highlight_id\":\"([^\"]+)\""))
                http.DeleteAsync(ServicesProcess.Url + "/api/highlights/" + id.Groups[1].Value).Wait();
        }

        /// <summary>
        /// Reads every index.json under the folder, at any depth, and flattens their records into
        /// one array; it is empty when no index file exists yet.
        /// </summary>
        private static HighlightRecord[] Index(string folder)
            => Directory.GetFiles(folder, "index.json", SearchOption.AllDirectories)
                .SelectMany(f => HighlightsJsonUtility.LoadFromFile<HighlightIndex>(f).records).ToArray();

        private static string Get(string path)
        {
            using var http = new HttpClient();
            // Blocks on the response; GetStringAsync throws on a non-success status, which fails
            // the calling test.
            return http.GetStringAsync(ServicesProcess.Url + path).Result;
        }

        private static void Post(string path, string json)
        {
            using var http = new HttpClient();
            // EnsureSuccessStatusCode fails the test at once if the server refuses the seeded
            // data, instead of letting a later assertion fail for an unclear reason.
            http.PostAsync(ServicesProcess.Url + path, new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Opens the highlight index of the Match_1 folder; the tests add records here that the app
        /// then lists and plays as local highlights.
        /// </summary>
        private HighlightsLibraryService LocalIndex()
            => new HighlightsLibraryService(Path.Combine(DataPath, "JalriTorData", "Matches", "Match_1", "Highlights", "index.json"));

        private string Clip(string name)
        {
            string path = Path.Combine(DataPath, "JalriTorData", "Matches", "Match_1", "Highlights", "clips", name + ".mp4");
            // The clips folder may not exist yet, and ffmpeg does not create missing output
            // folders.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Renders a 2-second 320x180 test pattern at 15 fps; -nostdin stops ffmpeg from
            // waiting on console input and yuv420p keeps the MP4 playable by common decoders.
            var ffmpeg = System.Diagnostics.Process.Start(Scenes.FfmpegPath, $"-nostdin -loglevel error -f lavfi -i testsrc=size=320x180:rate=15 -t 2 -pix_fmt yuv420p \"{path}\"");
            // Waits for ffmpeg to finish so the file is complete before a record points at it.
            ffmpeg.WaitForExit();
            return path;
        }

        /// <summary>The titles on the highlight manager's cards, in order.</summary>
        private string Cards(string command)
        {
            // Gives the page 0.3 s of engine time to rebuild its cards after the command.
            Do(command);
            EngineHost.RunUntil(null, 0.3f);
            // The optional [n] group matches both a single card and indexed clones, and group 2 is
            // the title, so three cards give a string such as "Appeal,Catch,Goal" and no cards
            // give an empty string.
            return string.Join(",", Regex.Matches(Show(), @"cardPrefab\(Clone\)(\[\d+\])?/titleText text=""([^""]*)""").Select(m => m.Groups[2].Value));
        }

        private void SetBrowserMode(int mode)
        {
            // Sets the private browserMode field by reflection because the test picks the mode
            // without a UI control; Enum.ToObject turns the int into the field's enum type. The
            // expectations below show 1 listing the server's highlights, 0 the local ones and 2
            // both, and the change shows only after the next Cards command refreshes the list.
            var browser = Find<HighlightsBrowserController>();
            var field = typeof(HighlightsBrowserController).GetField("browserMode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            field.SetValue(browser, Enum.ToObject(field.FieldType, mode));
        }

        /// <summary>A match made as the wizard leaves it, Lions batting.</summary>
        private static JalriTor.Core.Model.Match NewMatch()
        {
            // Three players a side; the scoring buttons later resolve to Ann, Bob and Xan.
            var match = MatchRepository.CreateNewMatch(MatchType.LimitedOvers, "Oval", new DateTime(2025, 6, 1), "Lions",
                new List<string> { "Ann", "Bob", "Cal" }, "Tigers", new List<string> { "Xan", "Yul", "Zed" }, 20, "", "", "", "");
            // The first innings has TeamA (Lions) batting against TeamB.
            match.AddInnings(new Innings(match.TeamA.Id, match.TeamB.Id));
            match.SetCurrentInningsIndex(0);
            // Saves at once and marks the match active so that resume-last in OpenMatch finds it
            // when the app starts.
            MatchRepository.SaveImmediate(match);
            ActiveMatchService.SetActive(match.MatchId);
            return match;
        }

        /// <summary>Opens the active match on the scoring page, Ann and Bob on strike to Xan.</summary>
        private void OpenMatch()
        {
            StartApp(Scenes.Cricket);
            Do("click Pages/PageEmptyState/btnResumeLast");
            // The scoring page's scene parts come with the match jobs' branch: its innings prompt starts hidden.
            Find<ScoringView>().nextInningsPanel.SetActive(false);
            // Index 1 puts Bob at the non-striker end while the striker and bowler dropdowns stay
            // on index 0 (Ann and Xan); the striker and non-striker may not be the same player.
            Do($"pick {S}/setupOnFieldPanel/nonStrikerDropdown 1");
            // Scoring buttons refuse to work until the players on the field are set.
            Do($"click {S}/setupOnFieldPanel/setOnFieldButton");
        }

        /// <summary>Goes live on YouTube, or on the standard RTMP URL given.</summary>
        private void GoLive(string standardRtmpUrl = null)
        {
            var sources = SourceConfigStore.Load();
            // The broadcast needs a live input, so the first source is pointed at the services'
            // RTSP stream.
            sources.sources[0].url = $"rtsp://127.0.0.1:{ServicesProcess.RtspPort}/stream";
            SourceConfigStore.Save(sources);
            Do("click Broadcast/btnSettings");
            // A field typed into is left by the next click, so the H key marks again afterwards.
            if (standardRtmpUrl == null)
            {
                // Mode 1 is the YouTube connection; the wait for the confirmation text lasts up to
                // 20 s.
                Do("pick GlobalSettingsCanvas/Settings/liveTabRoot/rtmpConnectionModeDropdown 1");
                Do("click GlobalSettingsCanvas/Settings/liveTabRoot/connectYouTubeButton");
                RunUntil(() => Show().Contains("YouTube RTMP connected and applied."), 20, "YouTube connected");
                Do("type GlobalSettingsCanvas/Settings/liveTabRoot/fpsInput 30");
            }
            else
            {
                // With a standard URL the YouTube sign-in and its confirmation prompt are skipped.
                Do("type GlobalSettingsCanvas/Settings/liveTabRoot/rtmpUrlInput " + standardRtmpUrl);
                Do("click GlobalSettingsCanvas/Settings/liveTabRoot/connectYouTubeButton");
            }
            Do("click GlobalSettingsCanvas/Settings/saveButton");
            // The trailing newline matches only the plain "button" line, so this waits until Start
            // is shown and no longer marked disabled.
            RunUntil(() => Show().Contains("Broadcast/btnStart button\n"), 20, "start button");
            Do("click Broadcast/btnStart");
            if (standardRtmpUrl == null)
            {
                // Only the YouTube path asks whether to create a new live URL; the prompt has to
                // be confirmed before streaming begins.
                RunUntil(() => Show().Contains("Doing this will create a NEW YouTube Live URL."), 20, "the new broadcast's question");
                Do("click Broadcast/confirmModalRoot/confirmModalContinue");
            }
            // Waits up to 30 s for the streamer to report a connection, so the marks made after
            // GoLive fall inside live time.
            RunUntil(() => Show().Contains("Streamer=Connected"), 30, "streaming");
        }

        /// <summary>
        /// Reads the container duration with ffprobe; output that does not parse, for example from
        /// a missing file, gives 0, so range checks fail instead of throwing.
        /// </summary>
        private static double Seconds(string video)
            => double.TryParse(HighlightRulesTests.Ffmpeg($"-show_entries format=duration -of csv=p=0 \"{video}\"", "ffprobe"),
                System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) ? seconds : 0;

        [Fact]
        public void MarksWhileLiveAreRecordedCutWithFfmpegAndSynced()
        {
            var match = NewMatch();
            OpenMatch();
            // Preset 0 is chosen before going live, so every mark in this test uses it.
            Do("pick Highlights/highlightClipPresetDropdown 0");
            GoLive();
            // The bootstrap reports each highlight when it is marked and again when its clip is built.
            var reported = new List<string>();
            Action<HighlightRecord> onReport = r => reported.Add(r.id);
            HighlightBootstrap.HighlightQueued += onReport;
            // A six is scored first so the marked highlights carry that delivery in their titles
            // and descriptions.
            Do($"click {S}/btn6");
            Do($"click {S}/btnSaveHighlight");
            Do("click Broadcast/saveHighlightButtonObject");
            Do("key H");
            string matches = Path.Combine(DataPath, "JalriTorData", "Matches");
            // Waits up to 40 s for four reports and two records that the server has saved.
            RunUntil(() => reported.Count == 4 && Index(matches).Count(r => r.remoteProcessingStatus == "Saved") == 2, 40, "two clips cut and synced");
            // The event is static, so the handler is removed to keep it from collecting reports
            // from other tests.
            HighlightBootstrap.HighlightQueued -= onReport;

            HighlightRecord[] marked = Index(matches).Where(r => r.matchId == match.MatchId).ToArray();
            // Single requires exactly one record in the match's own folder; the hotkey's record is
            // read from there.
            HighlightRecord hotkey = Index(Path.Combine(matches, "Match_" + match.MatchId)).Single();
            // Titles begin with the event, then bowler to batter, then the teams.
            Assert.All(marked, r => Assert.StartsWith("Ann hits a six | Xan to Ann | Lions vs Tigers", r.title));
            Assert.All(marked, r => Assert.True(new FileInfo(r.thumbnailFilePath).Length > 0 && new FileInfo(r.videoFilePath).Length > 0));
            // Each synced record points at a thumbnail the services serve under /files/thumbnails/
            // with the record's id.
            Assert.All(marked, r => Assert.StartsWith(ServicesProcess.Url + "/files/thumbnails/" + r.id, r.remoteThumbnailUrl));
            Assert.Equal(("Xan to Ann — 6 Runs", "Ann"), (hotkey.description, hotkey.players[0]));
        }

        [Fact]
        public void AClipLastsItsMarkedTimeAndTheIngestRecordsTheStreamForAllTheTimeLive()
        {
            // A random eight-character key names this test's stream, so its recordings can be told
            // apart in the shared ingest folder.
            string key = "clip-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            NewMatch();
            OpenMatch();
            Do("pick Highlights/highlightClipPresetDropdown 1");
            GoLive($"rtmp://127.0.0.1:{ServicesProcess.RtmpPort}/live2/{key}");
            // Starts timing once streaming is connected; the time is read after the stop to bound
            // the recording's expected length.
            var live = System.Diagnostics.Stopwatch.StartNew();
            // The 20 s clip's 15 s before the mark are recorded first.
            EngineHost.RunUntil(null, 15f);
            Do("click Broadcast/saveHighlightButtonObject");
            string matches = Path.Combine(DataPath, "JalriTorData", "Matches");
            // Waits up to 30 s for any record whose clip file exists.
            RunUntil(() => Index(matches).Any(r => File.Exists(r.videoFilePath)), 30, "the clip");
            Do("click Broadcast/btnStop");
            // Stopping the broadcast asks for confirmation before it ends.
            Do("click Broadcast/confirmModalRoot/confirmModalContinue");
            double liveSeconds = live.Elapsed.TotalSeconds;

            // Single requires that exactly one record has a built clip.
            HighlightRecord clip = Index(matches).Single(r => File.Exists(r.videoFilePath));
            // The program output keeps the broadcast's frame rate, so the clip and the recording last as long as they ran.
            Assert.InRange(Seconds(clip.videoFilePath), 0.8 * (clip.clipEndSeconds - clip.clipStartSeconds), clip.clipEndSeconds - clip.clipStartSeconds + 2);
            string recordings = Path.Combine(ServicesProcess.DataPath, "rtmp");
            // The ingest writes key-*.flv files; after 40 s live one of them must reach 32 s, and
            // it has up to 10 s to do so.
            RunUntil(() => Directory.GetFiles(recordings, key + "-*.flv").Any(f => Seconds(f) >= 0.8 * liveSeconds), 10, "the ingest's recording");
        }

        [Fact]
        public void TheManagerPageListsLocalRemoteAndMergedHighlightsFilteredSearchedAndSorted()
        {
            var local = LocalIndex();
            // l1 shares highlightId h1 with the server's Catch, so the expected lists show Catch
            // once even though it exists in both places.
            local.AddOrUpdate(new HighlightRecord { id = "l1", highlightId = "h1", title = "Catch", sportType = SportType.Cricket, eventType = "Wicket",
                createdUtc = "2025-01-02T10:00:00Z", durationSeconds = 12, teamA = "Lions", players = { "Ann" }, description = "a sharp catch" });
            // l2 is local only and the only football highlight, which the sport filter picks out.
            local.AddOrUpdate(new HighlightRecord { id = "l2", title = "Goal", sportType = SportType.Football, eventType = "Goal",
                createdUtc = "2025-01-03T10:00:00Z", durationSeconds = 30, teamA = "Rovers" });
            // The match is registered on the server before any highlights are saved to it.
            Post("/api/matches/register", "{\"matchId\":\"m1\"}");
            Post("/api/highlights/save", "{\"matchId\":\"m1\",\"highlights\":[{\"highlightId\":\"h1\",\"title\":\"Catch\",\"sport\":\"Cricket\",\"startSeconds\":10,\"endSeconds\":22}]}");
            Post("/api/highlights/save", "{\"matchId\":\"m1\",\"highlights\":[{\"highlightId\":\"h3\",\"title\":\"Appeal\",\"sport\":\"Cricket\",\"startSeconds\":0,\"endSeconds\":5}]}");
            StartApp();
            // Menu entry 1 opens the highlight manager page that the Page paths address.
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 1");
            string refreshed = Cards($"click {Page}/RefreshButton");

            // Sort options 1 to 6 alternate between descending and ascending title order, and
            // option 0 returns to the refreshed order.
            string[] sorted = new[] { 1, 2, 3, 4, 5, 6, 0 }.Select(i => Cards($"pick {Page}/sortDropdown {i}")).ToArray();
            SetBrowserMode(1);
            string remote = Cards($"pick {Page}/sortDropdown 3");
            SetBrowserMode(0);
            string localOnly = Cards($"pick {Page}/sortDropdown 2");
            string football = Cards($"pick {Page}/FilterPanel/sportDropdown 2");
            // The team filter "lions" finds the "Lions" highlight, so the match ignores case; the
            // sport filter is reset first so Goal does not hide Catch.
            string lions = Cards($"pick {Page}/FilterPanel/sportDropdown 0") + "|" + Cards($"type {Page}/FilterPanel/teamInput lions");
            SetBrowserMode(2);
            // The team filter survives the switch to merged mode, which is why only Catch is
            // listed.
            string mergedLions = Cards($"click {Page}/RefreshButton");
            // Clearing the filters brings back all three cards, and the search "app" then leaves
            // only Appeal.
            string searched = Cards($"click {Page}/FilterPanel/clearFiltersButton") + "|" + Cards($"type {Page}/searchInput app");

            Assert.Equal("Appeal,Catch,Goal", refreshed);
            Assert.Equal(new[] { "Goal,Catch,Appeal", "Appeal,Catch,Goal", "Goal,Catch,Appeal", "Appeal,Catch,Goal", "Goal,Catch,Appeal", "Appeal,Catch,Goal", "Appeal,Catch,Goal" }, sorted);
            Assert.Equal(("Appeal,Catch,Goal|Appeal", "Appeal,Catch", "Catch,Goal", "Goal", "Catch,Goal|Catch"), (searched, remote, localOnly, football, lions));
            Assert.Equal("Catch", mergedLions);
            // The count reflects the last list shown, the single searched result.
            Assert.Contains($"{Page}/resultsCountText text=\"1 highlight(s)\"", Show());
        }

        [Fact]
        public void HighlightsPlayLocallyThroughAvProRemotelyThroughTheWebViewAndAsAReplayOnTheScoringPage()
        {
            var match = NewMatch();
            var local = LocalIndex();
            // l1 belongs to the open match and l2 to another, so only l1 may appear in the scoring
            // page's replay list.
            local.AddOrUpdate(new HighlightRecord { id = "l1", title = "Catch", matchId = match.MatchId, videoFilePath = Clip("l1"), durationSeconds = 2, players = { "Ann" } });
            local.AddOrUpdate(new HighlightRecord { id = "l2", title = "Other match", matchId = "another", videoFilePath = Clip("l2"), durationSeconds = 2 });
            Post("/api/matches/register", "{\"matchId\":\"m1\"}");
            // h3 is a server highlight of video vid123 running from 4 s to 9 s; these values come
            // back in the web player's URL.
            Post("/api/highlights/save", "{\"matchId\":\"m1\",\"sourceVideoId\":\"vid123\",\"highlights\":[{\"highlightId\":\"h3\",\"title\":\"Appeal\",\"startSeconds\":4,\"endSeconds\":9}]}");
            OpenMatch();
            // The replay list is captured before any click changes the page.
            string list = Show();
            Do($"click {S}/replayHighlightsContent/replayHighlightItemPrefab(Clone)");
            Do($"click {S}/replayHighlightsContent/replayHighlightItemPrefab(Clone)");
            string replaying = Show();
            // The local replay plays straight from the clip file: the player's source equals the
            // record's videoFilePath.
            string replaySource = Find<AvProSourceProvider>().SourceUrl;

            // In this scene menu entry 3 opens the highlight manager page.
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 3");
            // Sort 2 gives ascending titles, so card 1 is the local Catch and card 0 the remote
            // Appeal.
            Cards($"pick {Page}/sortDropdown 2");
            string first = Cards($"click {Page}/cardsContainer/cardPrefab(Clone)[1]/button");
            // The 2-second clip shows as 00:02 once the local player has loaded it.
            RunUntil(() => Show().Contains($"{Page}/PreviewPanel/LocalPlayer/durationText text=\"00:02\""), 5, "the local clip playing");
            Do($"click {Page}/cardsContainer/cardPrefab(Clone)[0]/button");
            var web = Find<WebViewHighlightPlayerController>();
            // The web player keeps its last URL in a private field, read by reflection to see
            // which page it loaded.
            var lastUrl = typeof(WebViewHighlightPlayerController).GetField("_lastPlaybackUrl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            RunUntil(() => lastUrl.GetValue(web) != null, 5, "the web view loading");

            Assert.Contains("replayHighlightItemPrefab(Clone)/titleText text=\"Catch\"", list);
            Assert.DoesNotContain("Other match", list);
            Assert.Contains("REPLAY", replaying);
            Assert.Equal(local.GetById("l1").videoFilePath, replaySource);
            Assert.Equal("Appeal,Catch,Other match", first);
            // The trailing & shows that further query parameters follow start and end.
            Assert.StartsWith(ServicesProcess.Url + "/highlight-player.html?videoId=vid123&start=4&end=9&", (string)lastUrl.GetValue(web));
        }

        [Fact]
        public void AnUploadedHighlightIsRegisteredFeaturedAndThenDeletedFromYouTubeTheServerAndTheDevice()
        {
            // Paths of the preview panel and of its upload dialog.
            const string Preview = Page + "/PreviewPanel", Modal = Preview + "/UploadDetails";
            var local = LocalIndex();
            // remoteSubmittedUtc is set so the record counts as already submitted to the server
            // that holds h1.
            local.AddOrUpdate(new HighlightRecord { id = "l1", highlightId = "h1", title = "Catch", videoFilePath = Clip("l1"), remoteSubmittedUtc = "2025-01-02T10:00:00Z" });
            Post("/api/matches/register", "{\"matchId\":\"m1\"}");
            Post("/api/highlights/save", "{\"matchId\":\"m1\",\"highlights\":[{\"highlightId\":\"h1\",\"title\":\"Catch\",\"startSeconds\":4,\"endSeconds\":9}]}");
            StartApp();
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 1");
            Cards($"pick {Page}/sortDropdown 1");
            // A card path without an index matches only when the merged list has a single card.
            Do($"click {Page}/cardsContainer/cardPrefab(Clone)/button");
            Do($"click {Preview}/uploadToMyYouTubeButton");
            Do($"type {Modal}/titleInput Great catch");
            Do($"type {Modal}/descriptionInput Ann at slip");
            // Privacy option 2 is stored as "public", as the assertion below shows.
            Do($"pick {Modal}/privacyDropdown 2");
            Do($"click {Modal}/confirmUploadButton");
            RunUntil(() => Show().Contains("Upload Status: Uploaded"), 20, "the upload");
            // Gives the app time to write the uploaded record before it is read back.
            EngineHost.RunUntil(null, 0.5f);
            HighlightRecord uploaded = local.GetById("l1");
            string registry = Get("/api/videos/search?q=Great");
            Do($"click {Preview}/requestPriveNorFeatureButton");
            RunUntil(() => Show().Contains("Feature Status: pending"), 10, "the feature request");
            EngineHost.RunUntil(null, 0.5f);
            string requested = Show();
            // The services keep an uploaded video as videos/<youtubeVideoId>.mp4 in their data
            // folder.
            string video = Path.Combine(ServicesProcess.DataPath, "videos", uploaded.youtubeVideoId + ".mp4");
            bool videoStored = File.Exists(video);

            Do($"click {Preview}/deleteButton");
            // The delete runs asynchronously; removal of the local record marks its end.
            RunUntil(() => local.GetById("l1") == null, 10, "the delete");

            Assert.Equal(("Great catch", "Ann at slip", "public", true), (uploaded.title, uploaded.description, uploaded.youtubePrivacyStatus, videoStored));
            Assert.Contains($"\"youtubeVideoId\":\"{uploaded.youtubeVideoId}\"", registry);
            Assert.Contains($"\"recordId\":\"{uploaded.serverRegistryId}\"", registry);
            Assert.Contains("\"featureRequestStatus\":\"pending\"", Get("/api/videos/search?q=Great"));
            Assert.Contains("Feature Status: pending", requested);
            // After a request the feature button is disabled, so the same highlight cannot be
            // requested twice.
            Assert.Contains($"{Preview}/requestPriveNorFeatureButton button (disabled)", requested);
            // The delete removes both the server's copy of the video and the local clip file.
            Assert.False(File.Exists(video) || File.Exists(uploaded.videoFilePath));
            Assert.DoesNotContain("h1", Get("/api/highlights/search?matchId=m1&q="));
        }

        [Fact]
        public void TheExampleClassesSaveRegisterAndFeatureAgainstTheServices()
        {
            const string Examples = Page + "/Examples";
            StartApp();
            Do("pick AppRoot/MenuCanvas/Menu/menuRoot/menuDropdown 1");
            Do($"click {Examples}/SaveCricketHighlight");
            // The save button writes exactly one record into the Match_Examples index; its id is
            // typed into the panel so the later buttons act on it.
            HighlightRecord saved = Index(Path.Combine(DataPath, "JalriTorData", "Matches", "Match_Examples")).Single();
            Do($"type {Examples}/highlightId {saved.id}");
            Do($"click {Examples}/TestRegisterFakeUpload");
            // Constructed without a path, so the library reads the default index, where the
            // example buttons record their changes.
            var library = new HighlightsLibraryService();
            RunUntil(() => library.GetById(saved.id).uploadStatus == "Uploaded", 10, "the fake upload registered");
            Do($"click {Examples}/TestRequestFeature");
            RunUntil(() => library.GetById(saved.id).featureRequestStatus == "pending", 10, "the feature request");
            Do($"click {Examples}/RegisterCompletedMatch");
            // Gives the completed-match registration a second to finish, since no status is waited
            // on.
            EngineHost.RunUntil(null, 1f);

            Assert.Equal(("Ann hits a six", "Ann"), (saved.title, saved.players[0]));
            Assert.Contains($"\"recordId\":\"{library.GetById(saved.id).serverRegistryId}\"", Get("/api/videos/search?q=Ann"));
            Assert.Contains("\"youtubeVideoId\":\"fake_video_123\"", Get("/api/videos/search?q=Ann"));
            // Post fails the test unless the server accepts a save for example_match_001.
            Post("/api/highlights/save", "{\"matchId\":\"example_match_001\"}");
        }
    }
}

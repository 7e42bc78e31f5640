using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JalriTor.App;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Highlights;
using JalriTor.UI.Scoring;
using JalriTor.Video;
using Xunit;
using MatchType = JalriTor.Core.Model.MatchType;

namespace JalriTor.Tests.Highlights
{
    /// <summary>The highlight jobs, run by typed input in the app's scenes against the services stand-in.</summary>
    public class HighlightJobTests : AppTest
    {
        private const string S = "Pages/PageScoring";

        public HighlightJobTests() : base(withServices: true) { }

        private static HighlightRecord[] Index(string folder)
            => Directory.GetFiles(Path.Combine(folder), "index.json", SearchOption.AllDirectories)
                .SelectMany(f => HighlightsJsonUtility.LoadFromFile<HighlightIndex>(f).records).ToArray();

        /// <summary>A match made and opened as the wizard leaves it, Ann and Bob on strike to Xan.</summary>
        private Match OpenMatch()
        {
            var match = MatchRepository.CreateNewMatch(MatchType.LimitedOvers, "Oval", new DateTime(2025, 6, 1), "Lions",
                new List<string> { "Ann", "Bob", "Cal" }, "Tigers", new List<string> { "Xan", "Yul", "Zed" }, 20, "", "", "", "");
            match.AddInnings(new Innings(match.TeamA.Id, match.TeamB.Id));
            match.SetCurrentInningsIndex(0);
            MatchRepository.SaveImmediate(match);
            ActiveMatchService.SetActive(match.MatchId);
            StartApp(Scenes.Cricket);
            Do("click Pages/PageEmptyState/btnResumeLast");
            // The scoring page's scene parts come with the match jobs' branch: its innings prompt starts hidden.
            Find<ScoringView>().nextInningsPanel.SetActive(false);
            Do($"pick {S}/setupOnFieldPanel/nonStrikerDropdown 1");
            Do($"click {S}/setupOnFieldPanel/setOnFieldButton");
            return match;
        }

        private void GoLive()
        {
            var sources = SourceConfigStore.Load();
            sources.sources[0].url = $"rtsp://127.0.0.1:{ServicesProcess.RtspPort}/stream";
            SourceConfigStore.Save(sources);
            Do("click Broadcast/btnSettings");
            Do("pick GlobalSettingsCanvas/Settings/liveTabRoot/rtmpConnectionModeDropdown 1");
            Do("click GlobalSettingsCanvas/Settings/liveTabRoot/connectYouTubeButton");
            RunUntil(() => Show().Contains("YouTube RTMP connected and applied."), 20, "YouTube connected");
            Do("click GlobalSettingsCanvas/Settings/saveButton");
            RunUntil(() => Show().Contains("Broadcast/btnStart button\n"), 20, "start button");
            Do("click Broadcast/btnStart");
            RunUntil(() => Show().Contains("Streamer=Connected"), 30, "streaming");
        }

        [Fact]
        public void MarksWhileLiveAreRecordedCutWithFfmpegAndSynced()
        {
            Match match = OpenMatch();
            Do("pick Highlights/highlightClipPresetDropdown 0");
            GoLive();
            // The bootstrap reports each highlight when it is marked and again when its clip is built.
            var reported = new List<string>();
            Action<HighlightRecord> onReport = r => reported.Add(r.id);
            HighlightBootstrap.HighlightQueued += onReport;
            Do($"click {S}/btn6");
            Do($"click {S}/btnSaveHighlight");
            Do("click Broadcast/saveHighlightButtonObject");
            Do("key H");
            string matches = Path.Combine(DataPath, "JalriTorData", "Matches");
            RunUntil(() => reported.Count == 4 && Index(matches).Count(r => r.remoteProcessingStatus == "Saved") == 2, 40, "two clips cut and synced");
            HighlightBootstrap.HighlightQueued -= onReport;

            HighlightRecord[] marked = Index(matches).Where(r => r.matchId == match.MatchId).ToArray();
            HighlightRecord hotkey = Index(Path.Combine(matches, "Match_" + match.MatchId)).Single();
            Assert.All(marked, r => Assert.StartsWith("Ann hits a six | Xan to Ann | Lions vs Tigers", r.title));
            Assert.All(marked, r => Assert.True(new FileInfo(r.thumbnailFilePath).Length > 0 && new FileInfo(r.videoFilePath).Length > 0));
            Assert.All(marked, r => Assert.StartsWith(ServicesProcess.Url + "/files/thumbnails/" + r.id, r.remoteThumbnailUrl));
            Assert.Equal(("Xan to Ann — 6 Runs", "Ann"), (hotkey.description, hotkey.players[0]));
        }
    }
}

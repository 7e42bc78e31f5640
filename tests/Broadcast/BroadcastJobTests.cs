/*
 * The tests start the app's Cricket scene and drive it with text commands (click, pick, type,
 * toggle on a path of object names), then check the text that Show returns along with what the
 * settings stores and PlayerPrefs hold. Helpers bundle the repeated sequences: opening the
 * settings window and connecting YouTube, pointing source 1 at the RTSP stream, and starting and
 * stopping a broadcast. Restart begins a new session, so only what the app stored carries across
 * it. Streams and recordings use the ports and data path that ServicesProcess exposes.
 */
using System;
using System.IO;
using System.Linq;
using JalriTor.App;
using JalriTor.Core.Model;
using JalriTor.Core.Services;
using JalriTor.Core.Utils;
using JalriTor.UI.Broadcast;
using JalriTor.Video;
using UnityEngine;
using Xunit;

namespace JalriTor.Tests.Broadcast
{
    /// <summary>The broadcast and camera jobs, run in the Cricket scene by typed input against the services stand-in.</summary>
    public class BroadcastJobTests : AppTest
    {
        /// <summary>
        /// Paths in the commands are these prefixes joined with element names, for example Live +
        /// "fpsInput" gives "GlobalSettingsCanvas/Settings/liveTabRoot/fpsInput".
        /// </summary>
        private const string Window = "GlobalSettingsCanvas/Settings/";
        private const string Live = Window + "liveTabRoot/";

        public BroadcastJobTests() : base(withServices: true) { }

        private static string RtspUrl(string path) => $"rtsp://127.0.0.1:{ServicesProcess.RtspPort}/{path}";

        private void Restart()
        {
            // Engine.Reset also clears the scene builders and Resources, so Scenes.Register has to
            // run again before StartApp can load the scene.
            EngineHost.Reset();
            Scenes.Register();
            StartApp(Scenes.Cricket);
        }

        /// <summary>
        /// Frames run until the Show text contains the given text, or until the default 20 seconds
        /// pass.
        /// </summary>
        private void WaitFor(string text, float seconds = 20f) => RunUntil(() => Show().Contains(text), seconds, text);

        private void ConnectYouTube()
        {
            Do("click Broadcast/btnSettings");
            // Index 1 of the connection mode dropdown is the mode that the YouTube connect flow
            // runs under in these tests.
            Do($"pick {Live}rtmpConnectionModeDropdown 1");
            Do($"click {Live}connectYouTubeButton");
            WaitFor("YouTube RTMP connected and applied.");
            // The save click commits the window, and the tests read BroadcastSettingsStore only
            // after it.
            Do($"click {Window}saveButton");
        }

        private void UseCamera()
        {
            // Each caller does this before StartApp, so the app reads the changed URL when it
            // starts.
            var sources = SourceConfigStore.Load();
            sources.sources[0].url = RtspUrl("stream");
            SourceConfigStore.Save(sources);
        }

        /// <summary>Makes the settings canvas unavailable, so the panel falls back to its own modals.</summary>
        private void WithoutSettingsCanvas()
        {
            // Any later load of the "GlobalSettingsCanvas" resource now gives a plain object
            // without the canvas controller, so the canvas can't come back once the current one is
            // destroyed.
            EngineHost.RegisterResource("GlobalSettingsCanvas", () => new GameObject("NotACanvas"));
            UnityEngine.Object.Destroy(GlobalSettingsCanvasController.Current.gameObject);
            // Frames run so the destroy takes effect before the next command.
            RunFrames(2);
        }

        [Fact]
        public void SettingsSavedOnTheCanvasComeBackAfterARestart()
        {
            StartApp(Scenes.Cricket);
            // Deactivated while its init and a stop are pending, the panel comes back, stops again and shows its state.
            var panel = GameObject.Find("Broadcast");
            panel.SetActive(false);
            panel.SetActive(true);
            Find<BroadcastPanelController>().StopBroadcastImmediately();
            panel.SetActive(false);
            panel.SetActive(true);
            Find<BroadcastPanelController>().StopBroadcastImmediately();
            RunFrames(4);
            Assert.Contains("Broadcast/statusText text=\"Broadcast setup is required.", Show());
            Do("click Broadcast/btnSettings");
            // Mode 1 is picked first so the privacy dropdown can be reached; mode 0 is then picked
            // for the URL, and the privacy value is checked in the store rather than on screen.
            Do($"pick {Live}rtmpConnectionModeDropdown 1");
            Do($"pick {Live}youtubePrivacyStatusRoot/youtubePrivacyStatusDropdown 2");
            Do($"pick {Live}rtmpConnectionModeDropdown 0");
            Do($"type {Live}rtmpUrlInput rtmp://127.0.0.1:1935/live/club");
            Do($"type {Live}widthInput 1280");
            Do($"type {Live}heightInput 720");
            Do($"type {Live}fpsInput 25");
            Do($"type {Live}bitrateInput 4000");
            Do($"toggle {Live}vFlipToggle on");
            Do($"click {Window}Tabs/socialTabButton");
            Do($"type {Window}socialTabRoot/socialFacebookInput https://facebook.example/club");
            Do($"click {Window}Tabs/clubTeamTabButton");
            Do($"type {Window}clubTeamTabRoot/clubTeamApiBaseUrlInput {ServicesProcess.Url}");
            Do($"click {Window}Tabs/licenseTabButton");
            Do($"type {Window}licenseTabRoot/licenseKeyInput KEY-FROM-CLUB");
            Do($"click {Window}Tabs/camerasTabButton");
            Do($"type {Window}camerasTabRoot/Source2/source2NameInput Pavilion");
            Do($"click {Window}Tabs/micsTabButton");
            Do($"pick {Window}micsTabRoot/micSourceDropdown1 1");
            // The window goes back to the live tab before saving, so the saved state matches what
            // a fresh opening shows.
            Do($"click {Window}Tabs/liveTabButton");
            Do($"click {Window}saveButton");

            Restart();
            Do("click Broadcast/btnSettings");
            // Each tab's text is captured right after clicking it, because only the shown tab's
            // fields are in that Show.
            string live = Show();
            Do($"click {Window}Tabs/socialTabButton");
            string social = Show();
            Do($"click {Window}Tabs/camerasTabButton");
            string cameras = Show();
            Do($"click {Window}Tabs/micsTabButton");
            string mics = Show();

            Assert.Contains(Live + "rtmpUrlInput input=\"rtmp://127.0.0.1:1935/live/club\"", live);
            Assert.Contains(Live + "widthInput input=\"1280\"", live);
            Assert.Contains(Live + "fpsInput input=\"25\"", live);
            Assert.Contains(Live + "bitrateInput input=\"4000\"", live);
            Assert.Contains(Live + "vFlipToggle toggle=on", live);
            // Index 2 of the privacy dropdown is expected to be stored as "private".
            Assert.Equal("private", BroadcastSettingsStore.Load().youtubePrivacyStatus);
            Assert.Contains("socialFacebookInput input=\"https://facebook.example/club\"", social);
            Assert.Contains("source2NameInput input=\"Pavilion\"", cameras);
            // The star marks the picked entry, index 1.
            Assert.Contains("micSourceDropdown1 dropdown=[0:\"None\", *1:\"Stand-in Microphone\"]", mics);
            var global = GlobalSettingsStore.Load();
            Assert.Equal(("KEY-FROM-CLUB", ServicesProcess.Url), (global.licenseKey, global.clubTeamApiBaseUrl));
        }

        [Fact]
        public void ConnectingYouTubeSignsInThroughTheBrowserAndAppliesTheNewBroadcastsIngestUrl()
        {
            // Saved ingest URLs must start with this prefix, which carries the services' RTMP
            // port.
            string ingest = $"rtmp://a.rtmp.youtube.com:{ServicesProcess.RtmpPort}/live2/";
            StartApp(Scenes.Cricket);
            ConnectYouTube();
            BroadcastSettings saved = BroadcastSettingsStore.Load();

            WithoutSettingsCanvas();
            Do("click Broadcast/btnSettings");
            // With the canvas gone, the panel's own YouTube connect button runs the second
            // sign-in.
            Do("click Broadcast/BroadcastSettings/YouTubeConnect/btn");
            WaitFor("Now press Start Broadcast");
            BroadcastSettings second = BroadcastSettingsStore.Load();

            Assert.StartsWith(ingest, saved.rtmpUrl);
            Assert.Equal("https://www.youtube.com/watch?v=" + saved.youtubeBroadcastId, saved.youtubeWatchUrl);
            Assert.StartsWith(ingest, second.rtmpUrl);
            // Connecting again has to create a new stream, so the two stream ids must differ.
            Assert.NotEqual(saved.youtubeStreamId, second.youtubeStreamId);
            Assert.Contains($"Broadcast/BroadcastSettings/rtmpUrlInput input=\"{second.rtmpUrl}\"", Show());
        }

        /// <summary>
        /// The private trial field is set through reflection on the running panel, so this must
        /// follow StartApp; if the field is renamed, GetField returns null and SetValue throws.
        /// </summary>
        private void SetTrialSeconds(float seconds)
            => typeof(BroadcastPanelController).GetField("unlicensedYoutubeTrialSeconds", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .SetValue(Find<BroadcastPanelController>(), seconds);

        private void StartBroadcast()
        {
            // The trailing newline matches only a button line with nothing after it, which rules
            // out the " (disabled)" suffix seen in the last test.
            WaitFor("Broadcast/btnStart button\n");
            Do("click Broadcast/btnStart");
        }

        /// <summary>Start on a YouTube ingest asks first, as it makes a new broadcast and watch URL.</summary>
        private void StartNewYouTubeBroadcast()
        {
            StartBroadcast();
            WaitFor("Doing this will create a NEW YouTube Live URL.");
            Do("click Broadcast/confirmModalRoot/confirmModalContinue");
        }

        private void StopBroadcast()
        {
            Do("click Broadcast/btnStop");
            // Stopping asks for confirmation first; the wait then covers the panel's return to the
            // ready state.
            Do("click Broadcast/confirmModalRoot/confirmModalContinue");
            WaitFor("Broadcast/statusText text=\"Ready to start broadcast.\"");
            AssertOfflineAfterPolls();
        }

        /// <summary>The top bar and the panel stay off LIVE once the YouTube polls still running at the stop come back.</summary>
        private void AssertOfflineAfterPolls()
        {
            // With a null condition, RunUntil runs frames for the whole second, giving the YouTube
            // polls that are still in flight time to return before the check.
            EngineHost.RunUntil(null, 1f);
            string shown = Show();
            Assert.Contains("streamStatusText text=\"<color=#9CA3AF>STREAM:</color> <color=#9CA3AF>OFFLINE</color>\"", shown);
            Assert.DoesNotContain("YT life=live", shown);
        }

        [Fact]
        public void AStandardRtmpUrlGoesLiveToThatServerWithNoTrialLimit()
        {
            // A unique key ties the .flv recording looked for at the end to this run alone.
            string key = "club-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            UseCamera();
            StartApp(Scenes.Cricket);
            // The trial is set to 1 second, yet the stream runs for 2.5 seconds below; the stop
            // button still being shown proves no trial limit applies to a standard URL.
            SetTrialSeconds(1f);
            Do("click Broadcast/btnSettings");
            Do($"type {Live}rtmpUrlInput rtmp://127.0.0.1:{ServicesProcess.RtmpPort}/live2/{key}");
            Do($"click {Live}connectYouTubeButton");
            Do($"click {Window}saveButton");
            StartBroadcast();
            WaitFor("Streamer=Connected");
            EngineHost.RunUntil(null, 2.5f);
            string streaming = Show();
            StopBroadcast();

            Assert.Contains("Broadcast/btnStop button", streaming);
            // A standard URL starts without the new-broadcast confirmation.
            Assert.DoesNotContain("confirmModalText", streaming);
            Assert.Empty(BroadcastSettingsStore.Load().youtubeBroadcastId);
            RunUntil(() => Directory.GetFiles(Path.Combine(ServicesProcess.DataPath, "rtmp"), key + "-*.flv").Length > 0, 10f, "the ingest's recording");
        }

        [Fact]
        public void AYouTubeBroadcastGoesLiveOnceItsStreamIsActiveAndResumesAfterARestart()
        {
            UseCamera();
            StartApp(Scenes.Cricket);
            ConnectYouTube();
            StartNewYouTubeBroadcast();
            // Going live on YouTube can take longer than the default wait, so the timeout is 30
            // seconds.
            WaitFor("Transition=live", 30f);
            string live = Show();
            string watchUrl = BroadcastSettingsStore.Load().youtubeWatchUrl;
            Do("click Broadcast/shareButtonObject");
            // The share button puts the watch URL on the clipboard, and the test compares the two.
            string shared = GUIUtility.systemCopyBuffer;
            StopBroadcast();
            StartNewYouTubeBroadcast();
            // The second start must store a new, non-empty watch URL that differs from the first.
            RunUntil(() => BroadcastSettingsStore.Load().youtubeWatchUrl is string url && url.Length > 0 && url != watchUrl, 30f, "the new broadcast");
            WaitFor("Broadcast/statusText text=\"LIVE • ", 30f);
            string second = BroadcastSettingsStore.Load().youtubeWatchUrl;

            Restart();
            // After the restart, a plain start with no confirmation resumes the stored broadcast,
            // so its watch URL is the second one.
            StartBroadcast();
            WaitFor("YT life=live | Transition=live", 30f);
            string resumed = Show();
            StopBroadcast();

            Assert.Contains($"Broadcast/youtubeUrlText text=\"{watchUrl}\"", live);
            Assert.Equal(watchUrl, shared);
            Assert.Contains("Streamer=Connected", resumed);
            Assert.Contains($"Broadcast/youtubeUrlText text=\"{second}\"", resumed);
            Assert.NotEqual(watchUrl, second);
            // Stopping clears the recovery record.
            Assert.Empty(PlayerPrefs.GetString("BroadcastRecoveryState", ""));
        }

        [Theory]
        [InlineData(5, true)]
        [InlineData(7, false)]
        public void ABroadcastInterruptedUnderSixHoursAgoIsResumedAndAnOlderOneStartsAfresh(int hoursAgo, bool resumed)
        {
            UseCamera();
            StartApp(Scenes.Cricket);
            ConnectYouTube();
            StartNewYouTubeBroadcast();
            WaitFor("Transition=live", 30f);
            // The engine is reset without stopping, so the recovery record from the live broadcast
            // stays in PlayerPrefs and can be backdated.
            EngineHost.Reset();
            var record = JsonUtility.FromJson<BroadcastRecoveryState>(PlayerPrefs.GetString("BroadcastRecoveryState", ""));
            // The start time is moved back: 5 hours should give a resume, 7 hours a new broadcast
            // that asks for confirmation first.
            record.startedUtcTicks = DateTime.UtcNow.AddHours(-hoursAgo).Ticks;
            PlayerPrefs.SetString("BroadcastRecoveryState", JsonUtility.ToJson(record));
            Scenes.Register();
            StartApp(Scenes.Cricket);
            if (resumed) StartBroadcast();
            else StartNewYouTubeBroadcast();
            WaitFor("Streamer=Connected");
            // The record is read before the stop, which clears it; a resume keeps the backdated
            // ticks, while a fresh start writes new ones.
            long started = JsonUtility.FromJson<BroadcastRecoveryState>(PlayerPrefs.GetString("BroadcastRecoveryState", "")).startedUtcTicks;
            StopBroadcast();

            Assert.Equal(resumed, started == record.startedUtcTicks);
        }

        [Fact]
        public void WithoutALicenceYouTubeStreamingStopsAfterTheTrialTime()
        {
            UseCamera();
            StartApp(Scenes.Cricket);
            SetTrialSeconds(2f);
            ConnectYouTube();
            // Two rounds show that the trial ends the stream each time and that the start button
            // comes back afterwards.
            for (int start = 0; start < 2; start++)
            {
                StartNewYouTubeBroadcast();
                WaitFor("Streamer=Connected");
                WaitFor("YouTube streaming trial for this session has ended.", 10f);
                AssertOfflineAfterPolls();
            }
            Assert.Contains("Broadcast/btnStart button", Show());
        }

        [Fact]
        public void TheScoreOverlayShowsTheLiveScoreOfTheMatchBeingScored()
        {
            // The match is stored as live and marked active and current before the app starts, so
            // the resume button opens it on the scoring page.
            var match = MatchRepository.CreateNewMatch(JalriTor.Core.Model.MatchType.LimitedOvers, "Oval", DateTime.Today,
                "Lions", Enumerable.Range(1, 11).Select(i => "Lion " + i).ToList(), "Tigers", Enumerable.Range(1, 11).Select(i => "Tiger " + i).ToList(), 20);
            match.AddInnings(new Innings(match.TeamA.Id, match.TeamB.Id));
            match.SetCurrentInningsIndex(0);
            match.MarkLive();
            MatchRepository.SaveImmediate(match);
            ActiveMatchService.SetActive(match.MatchId);
            MatchContext.SetCurrent(match.MatchId);
            StartApp(Scenes.Cricket);
            Do("click Pages/PageEmptyState/btnResumeLast");
            Do("pick Pages/PageScoring/setupOnFieldPanel/nonStrikerDropdown 1");
            Do("click Pages/PageScoring/setupOnFieldPanel/setOnFieldButton");
            // A four and then a single make 5 runs off 2 balls, that is 5/0 after 0.2 overs; the
            // single swaps ends, so Lion 2 carries the strike star.
            Do("click Pages/PageScoring/btn4");
            Do("click Pages/PageScoring/btn1");
            WaitFor("ScoreOverlay/teamScoreText text=\"Lions 5/0\"", 5f);
            string overlay = Show();

            Assert.Contains("ScoreOverlay/scoreText text=\"5-0\"", overlay);
            Assert.Contains("ScoreOverlay/strikerScoreText text=\"5 (2)\"", overlay);
            Assert.Contains("ScoreOverlay/oversText[0] text=\"0.2 OVER\"", overlay);
            Assert.Contains("ScoreOverlay/bowlerFiguresText text=\"5-0   0.2\"", overlay);
            Assert.Contains("ScoreOverlay/ballTickerRoot/Ball2 text=\"1\"", overlay);
            Assert.Contains("ScoreOverlay/battersText text=\"Lion 2* 0(0)   Lion 1 5(2)\"", overlay);
        }

        [Fact]
        public void TheMicrophonePickedOnTheSettingsCanvasIsCapturedWhileTheMicIsOn()
        {
            StartApp(Scenes.Cricket);
            Do("click Broadcast/btnSettings");
            Do($"click {Window}Tabs/micsTabButton");
            Do($"pick {Window}micsTabRoot/micSourceDropdown1 1");
            Do($"click {Window}saveButton");
            Do("toggle Broadcast/micToggle on");
            string on = Show();
            // Read while the mic is on, before the toggle below turns it off.
            bool recording = Microphone.IsRecording("Stand-in Microphone");
            Do("toggle Broadcast/micToggle off");

            Assert.Contains("Broadcast/statusText text=\"Microphone enabled.\"", on);
            Assert.True(recording);
            Assert.False(Microphone.IsRecording("Stand-in Microphone"));
            Assert.Contains("Broadcast/statusText text=\"Microphone disabled.\"", Show());
        }

        [Fact]
        public void ThreeSourcesSetInTheSourceModalAreSwitchedLiveWithTheQuickSelect()
        {
            string clip = Path.Combine(DataPath, "clip.mp4");
            // Makes a 1-second 320x240 clip at 10 fps with the ffmpeg found at /usr/bin/ffmpeg;
            // waiting for exit makes sure the file exists before it is used.
            System.Diagnostics.Process.Start("/usr/bin/ffmpeg", $"-loglevel error -f lavfi -i testsrc=duration=1:size=320x240:rate=10 -pix_fmt yuv420p {clip}").WaitForExit();
            const string Modal = "Broadcast/SourceSettings/";
            StartApp(Scenes.Cricket);
            WithoutSettingsCanvas();
            Do("click Broadcast/btnSourceSettings");
            foreach ((int n, string name, string url) in new[] { (1, "Main", RtspUrl("stream")), (2, "Clip", clip), (3, "Wide", RtspUrl("wide")) })
            {
                Do($"type {Modal}source{n}NameInput {name}");
                Do($"type {Modal}source{n}UrlInput {url}");
            }
            Do($"click {Modal}applyButton");
            string sources = Show();
            // Index 1 is "Clip"; index 2 is "Wide", whose status shows only the host, 127.0.0.1.
            Do("pick Sources/SourceQuickSelect/sourceDropdown 1");
            WaitFor($"Sources/SourceQuickSelect/statusText text=\"Playing {clip}\"");
            string clipUrl = Find<AvProSourceProvider>().SourceUrl;
            Do("pick Sources/SourceQuickSelect/sourceDropdown 2");
            WaitFor("Sources/SourceQuickSelect/statusText text=\"Playing 127.0.0.1\"");
            // Frames run for 2 seconds before the relay and the stored selection are checked.
            EngineHost.RunUntil(null, 2f);

            Assert.Contains("Sources/SourceQuickSelect/sourceDropdown dropdown=[*0:\"Main\", 1:\"Clip\", 2:\"Wide\"]", sources);
            Assert.Equal(clip, clipUrl);
            Assert.Equal(RtspUrl("wide"), Find<AvProSourceProvider>().SourceUrl);
            Assert.True(Find<FfmpegRtspAudioRelay>().IsRunning);
            Assert.Equal(2, SourceConfigStore.Load().selectedIndex);
        }

        [Fact]
        public void SavingSettingsAgainWhileTheSourcePlaysLeavesTheQuickSelectFree()
        {
            UseCamera();
            StartApp(Scenes.Cricket);
            // Settings are saved twice while the source plays, and each save waits for playback to
            // resume; the dropdown must not then show as disabled with its default names.
            for (int save = 0; save < 2; save++)
            {
                Do("click Broadcast/btnSettings");
                Do($"click {Window}saveButton");
                WaitFor("Sources/SourceQuickSelect/statusText text=\"Playing 127.0.0.1\"", 10f);
            }
            Assert.DoesNotContain("sourceDropdown dropdown=[*0:\"Source 1\", 1:\"Source 2\", 2:\"Source 3\"] (disabled)", Show());
        }
    }
}

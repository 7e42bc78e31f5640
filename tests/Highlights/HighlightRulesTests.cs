/*
 * Tests the highlight rules below the UI: how a sync treats accepted, rejected and already saved
 * records; how the segment clock gives buffer files times and drops them; and how the ffmpeg
 * assembler joins segments, cuts a clip and cleans up. Ffmpeg runs ffmpeg or ffprobe from the
 * folder of the app's ffmpeg and returns their trimmed output; HighlightJobTests uses it too.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using JalriTor.App;
using JalriTor.Highlights;
using JalriTor.Highlights.Remote;
using Xunit;

namespace JalriTor.Tests.Highlights
{
    public class HighlightRulesTests : AppTest
    {
        public HighlightRulesTests() : base(withServices: true) { }

        internal static string Ffmpeg(string args, string tool = "ffmpeg")
        {
            // "-v error" keeps ffmpeg's own logging to errors, and only stdout is redirected so
            // probe values are returned.
            var psi = new ProcessStartInfo(Path.Combine(Path.GetDirectoryName(Scenes.FfmpegPath), tool), "-v error " + args) { RedirectStandardOutput = true };
            using Process p = Process.Start(psi);
            // Output is read before WaitForExit so a full pipe cannot stall the process.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        [Fact]
        public void ASyncSavesAcceptedHighlightsFailsRejectedAndMissingOnesAndLeavesSavedOnesAlone()
        {
            StartApp(Scenes.Cricket);
            // Single requires that starting the scene has left exactly one match folder; its
            // Highlights/index.json is the file used here.
            string index = Path.Combine(Directory.GetDirectories(Path.Combine(DataPath, "JalriTorData", "Matches")).Single(), "Highlights", "index.json");
            var library = new HighlightsLibraryService(index);
            foreach (string id in new[] { "a", "b", "c", "d" })
                library.AddOrUpdate(new HighlightRecord { id = id, highlightId = id, matchId = "m1", sourceVideoId = "v1", uploadStatus = "PendingSubmission" });
            HighlightRecord uploaded = library.GetById("d");
            (uploaded.remoteProcessingStatus, uploaded.uploadStatus) = ("Saved", "Uploaded");
            library.AddOrUpdate(uploaded);
            var sync = Find<HighlightSyncManager>();
            sync.AddHighlight(new LocalHighlightDraft { highlightId = "a", startSeconds = 0, endSeconds = 1 });
            // b ends where it starts, which the server rejects; c has no draft at all.
            sync.AddHighlight(new LocalHighlightDraft { highlightId = "b", startSeconds = 5, endSeconds = 5 });

            Find<HighlightBootstrap>().SubmitPendingHighlights();
            // The wait ends once c has any remote status, so the sync has reached all four
            // records.
            RunUntil(() => library.GetById("c").remoteProcessingStatus.Length > 0, 10, "the sync");

            string State(string id) { HighlightRecord r = library.GetById(id); return $"{r.remoteProcessingStatus} {r.uploadStatus} {r.remoteError}".Trim(); }
            Assert.Equal(new[] { "Saved SubmittedToServer", "Failed PendingSubmission endSeconds must be after startSeconds.",
                "Failed PendingSubmission Highlight was not accepted by the server.", "Saved Uploaded" }, new[] { "a", "b", "c", "d" }.Select(State));
            // The rejected draft stays pending, so it can be corrected and sent again.
            Assert.Equal("b", sync.PendingHighlights.Single().highlightId);
        }

        [Fact]
        public void TheSegmentClockIndexesNewSegmentsByDiscoveryAndDropsStaleExpiredAndMissingOnes()
        {
            string dir = Path.Combine(DataPath, "buffer");
            Directory.CreateDirectory(dir);
            // Empty files named seg_NNNNNN.ts are enough; the clock works from the files it finds,
            // not from their contents.
            string Seg(int n) { string f = Path.Combine(dir, $"seg_{n:000000}.ts"); File.WriteAllText(f, ""); return f; }
            var index = new SegmentIndexService();
            double now = 100;
            // The time source reads the local now, so the test moves the clock by assigning to it.
            var clock = new SegmentClockService(2, 30, dir, index, () => now);
            // seg_5 exists before Start, and it never appears in the index.
            Seg(5);
            clock.Tick(now);
            clock.Start();
            Seg(0); string kept = Seg(1);
            clock.Tick(now);
            Seg(2); string gone = Seg(3);
            // Segments found in one tick lie back to back, in name order, and end at the tick's
            // time: seg 0 and 1 at 100 get 96-98 and 98-100, seg 2 and 3 at 101 get 97-99 and
            // 99-101.
            clock.Tick(now = 101);
            File.Delete(gone);
            // seg 3's file is gone by this tick, so its entry is dropped, and the index lists
            // entries by start time.
            clock.Tick(now = 102);
            string after = string.Join(" ", index.Segments.Select(s => $"{Path.GetFileName(s.filePath)}:{s.startTime}-{s.endTime}"));

            Assert.Equal("seg_000000.ts:96-98 seg_000002.ts:97-99 seg_000001.ts:98-100", after);
            // At 129.5 the entries ending at 98 and 99 are dropped together with their files,
            // while seg 1, ending at 100, stays.
            clock.Tick(now = 129.5);
            // Both the folder and the index hold only seg_000001.ts.
            Assert.Equal(new[] { kept, kept }, Directory.GetFiles(dir).Concat(index.Segments.Select(s => s.filePath)));
        }
    
        private (FfmpegHighlightAssembler, HighlightJob, string work) Assembler(string ffmpeg)
        {
            string work = Path.Combine(DataPath, "temp");
            // The clip spans 11 to 13.5 s, 2.5 s across the join of the two segments below.
            var job = new HighlightJob { id = "j1", clipStartTime = 11, clipEndTime = 13.5, outputFilePath = Path.Combine(DataPath, "clips", "j1.mp4") };
            return (new FfmpegHighlightAssembler(ffmpeg, work), job, work);
        }

        private string Segment(int n)
        {
            string path = Path.Combine(DataPath, $"seg_{n}.ts");
            // Each segment is 2 s of test pattern with a sine tone, H.264 and AAC in MPEG-TS, so
            // the clip has to keep both streams.
            Ffmpeg($"-nostdin -f lavfi -i testsrc=size=160x90:rate=15 -f lavfi -i sine -t 2 -c:v libx264 -c:a aac -f mpegts \"{path}\"");
            return path;
        }

        [Fact]
        public void TheAssemblerJoinsTheSegmentsAndCutsTheClipFromItsStartForItsLength()
        {
            (FfmpegHighlightAssembler assembler, HighlightJob job, string work) = Assembler(Scenes.FfmpegPath);
            var segments = new List<SegmentInfo> { new SegmentInfo { filePath = Segment(0), startTime = 10, endTime = 12 }, new SegmentInfo { filePath = Segment(1), startTime = 12, endTime = 14 } };

            Assert.True(assembler.BuildHighlight(job, segments));
            string probe = Ffmpeg($"-show_entries format=duration:stream=codec_type -of csv=p=0 \"{job.outputFilePath}\"", "ffprobe");
            string[] lines = probe.Split('\n');
            // The csv output puts the stream types on the first lines and the duration last;
            // Trim(',') removes the separators csv leaves on them.
            Assert.Equal(new[] { "video", "audio" }, lines.Take(2).Select(l => l.Trim(',')));
            // 2.5 s is expected, with room for cutting on frame and packet boundaries.
            Assert.InRange(double.Parse(lines[2], CultureInfo.InvariantCulture), 2.4, 2.8);
            // The temporary files of the join must be removed once the clip is built.
            Assert.Empty(Directory.GetFiles(work));
        }

        [Theory]
        [InlineData("/nonexistent/ffmpeg", true)]
        [InlineData(null, false)]
        public void TheAssemblerFailsWithoutFfmpegOrOnABrokenSegmentAndLeavesNoFiles(string ffmpeg, bool segmentIsVideo)
        {
            (FfmpegHighlightAssembler assembler, HighlightJob job, string work) = Assembler(ffmpeg ?? Scenes.FfmpegPath);
            // Either a real segment with a missing ffmpeg, or the real ffmpeg with a text file
            // under the segment's usual name.
            string segment = segmentIsVideo ? Segment(0) : Path.Combine(DataPath, "seg_0.ts");
            if (!segmentIsVideo) File.WriteAllText(segment, "not a video");

            Assert.False(assembler.BuildHighlight(job, new List<SegmentInfo> { new SegmentInfo { filePath = segment, startTime = 10, endTime = 14 } }));
            // A failed build must leave neither an output file nor temporary files behind.
            Assert.False(File.Exists(job.outputFilePath));
            Assert.Empty(Directory.GetFiles(work));
        }
    }
}

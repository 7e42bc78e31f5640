/*
 * Turns a marked moment into a delayed clip job. The job waits until recorded segments cover its
 * time window, the clip is built on a background task, and the result is saved as a library
 * record. MarkHighlight queues jobs. Tick, called repeatedly with the current time, first handles
 * finished builds, then tries to finalize jobs whose retry time has passed, then drops finalized
 * jobs. Worker tasks share only the completed queue, which is guarded by a lock, so saving records
 * and raising HighlightClipBuilt both happen inside Tick. The isAssembling and isFinalized flags
 * on each job keep it from being built twice.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using JalriTor;
using Debug = UnityEngine.Debug;

namespace JalriTor.Highlights
{
    public class HighlightManager
    {
        private readonly SegmentIndexService _segmentIndex;
        private readonly HighlightsLibraryService _library;
        private readonly FfmpegHighlightAssembler _assembler;

        /// <summary>
        /// Only MarkHighlight and Tick change this list; worker tasks never touch it.
        /// </summary>
        private readonly List<HighlightJob> _pendingJobs = new List<HighlightJob>();
        public IReadOnlyList<HighlightJob> PendingJobs => _pendingJobs;

        // Thread-safe queue for completed assemblies
        private readonly Queue<CompletedAssembly> _completedAssemblies = new Queue<CompletedAssembly>();
        /// <summary>
        /// Guards the queue between worker tasks that enqueue results and Tick, which dequeues
        /// them.
        /// </summary>
        private readonly object _completedLock = new object();

        /// <summary>
        /// Raised inside Tick only after a record is saved; it is not raised when a build fails,
        /// when saving throws, or when a job gives up without segments.
        /// </summary>
        public event System.Action<HighlightRecord> HighlightClipBuilt;

        public HighlightManager(
            SegmentIndexService segmentIndex,
            HighlightsLibraryService library,
            FfmpegHighlightAssembler assembler)
        {
            _segmentIndex = segmentIndex;
            _library = library;
            _assembler = assembler;
        }

        public HighlightJob MarkHighlight(
            MatchContextSnapshot context,
            double now,
            double preRollSeconds,
            double postRollSeconds,
            string outputFilePath,
            string jobId = null)
        {
            // Example: now=100, preRoll=5, postRoll=3 gives a clip of 95..103, with the first
            // finalize attempt at 103, once the post-roll should have been recorded. A blank jobId
            // gets a 32-character GUID without dashes.
            var job = new HighlightJob
            {
                id = !string.IsNullOrWhiteSpace(jobId) ? jobId : System.Guid.NewGuid().ToString("N"),
                markTime = now,
                clipStartTime = now - preRollSeconds,
                clipEndTime = now + postRollSeconds,
                isFinalized = false,
                outputFilePath = outputFilePath,
                context = context,
                finalizeAttempts = 0,
                nextRetryTime = now + postRollSeconds
            };

            _pendingJobs.Add(job);
            Debug.Log($"[Highlights] Queued highlight '{context?.title}' range=({job.clipStartTime:F2} -> {job.clipEndTime:F2})");
            return job;
        }

        public void Tick(double now)
        {
            // 1. Process any assemblies that finished in the background
            ProcessCompletedAssemblies();

            // 2. Check pending jobs
            for (int i = 0; i < _pendingJobs.Count; i++)
            {
                var job = _pendingJobs[i];
                // Jobs already done, currently building, or not yet due are left for a later Tick.
                if (job.isFinalized || job.isAssembling || now < job.nextRetryTime)
                    continue;

                FinalizeJob(job, now);
            }

            // Remove finalized jobs
            _pendingJobs.RemoveAll(j => j.isFinalized);
        }

        private void FinalizeJob(HighlightJob job, double now)
        {
            var segments = _segmentIndex.GetSegmentsForRange(job.clipStartTime, job.clipEndTime);

            if (segments.Count > 0)
            {
                var lastSegment = segments[segments.Count - 1];
                // A last segment that ended under 0.5s ago counts as still being written, so the
                // job retries in one second. Example: now=103.2 and end=103.0 gives 0.2, so it
                // waits. These waits also count toward the ten-attempt limit checked below.
                if (now - lastSegment.endTime < 0.5)
                {
                    // Still recording the anchor segment
                    job.finalizeAttempts++;
                    job.nextRetryTime = now + 1.0;
                    return;
                }
            }

            if (segments.Count == 0)
            {
                job.finalizeAttempts++;
                // After ten attempts with no segments, the job is finalized with no clip, no
                // record and no event.
                if (job.finalizeAttempts >= 10)
                {
                    Debug.LogWarning($"[Highlights] No segments found for job {job.id} after multiple retries.");
                    job.isFinalized = true;
                }
                else
                {
                    job.nextRetryTime = now + 1.0;
                }
                return;
            }

            // If the last segment doesn't cover the end of the clip, and we haven't exhausted retries, wait
            if (segments[segments.Count - 1].endTime < job.clipEndTime && job.finalizeAttempts < 10)
            {
                job.finalizeAttempts++;
                job.nextRetryTime = now + 1.0;
                return;
            }

            // Set before the task starts so later Ticks skip this job while it builds in the
            // background.
            job.isAssembling = true;

            // The task itself is discarded; every exception is caught inside, so each build always
            // enqueues exactly one result for Tick to handle.
            _ = Task.Run(() =>
            {
                var completed = new CompletedAssembly
                {
                    job = job,
                    success = false,
                    error = null
                };

                try
                {
                    completed.success = _assembler.BuildHighlight(job, segments);
                    if (!completed.success)
                    {
                        completed.error = "Assembler returned false.";
                    }
                }
                catch (System.Exception ex)
                {
                    completed.success = false;
                    completed.error = ex.ToString();
                }

                lock (_completedLock)
                {
                    _completedAssemblies.Enqueue(completed);
                }
            });
        }

        private void ProcessCompletedAssemblies()
        {
            // Drains every finished result in one call. The lock is held only for the dequeue, so
            // disk writes and event handlers never block worker tasks.
            while (true)
            {
                CompletedAssembly completed = null;

                lock (_completedLock)
                {
                    if (_completedAssemblies.Count > 0)
                    {
                        completed = _completedAssemblies.Dequeue();
                    }
                }

                if (completed == null)
                    break;

                var job = completed.job;
                // A result without a job is dropped without changing any flags.
                if (job == null) continue;

                if (!completed.success)
                {
                    Debug.LogError($"[Highlights] Failed to assemble highlight {job.id}. {completed.error}");
                    job.isFinalized = true;
                    job.isAssembling = false;
                    continue;
                }

                try
                {
                    // If saving throws, the error is logged, the event is skipped, and the job is
                    // still finalized below.
                    var savedRecord = SaveCompletedHighlight(job);
                    HighlightClipBuilt?.Invoke(savedRecord);
                    Debug.Log($"[Highlights] Saved highlight: {job.outputFilePath}");
                }
                catch (System.Exception ex)
                {
                    Debug.LogError($"[Highlights] Failed to save highlight record for {job.id}\n{ex}");
                }

                job.isFinalized = true;
                job.isAssembling = false;
            }
        }

        private HighlightRecord SaveCompletedHighlight(HighlightJob job)
        {
            var ctx = job.context ?? new MatchContextSnapshot();
            // An existing record with the same id is updated in place, so re-saving does not
            // duplicate it. Its highlightId and createdUtc are kept when already set.
            var record = _library.GetById(job.id, reload: false) ?? new HighlightRecord();

            // Identity
            record.id = job.id;
            if (string.IsNullOrWhiteSpace(record.highlightId))
                record.highlightId = record.id;

            // Classification
            record.sportType = SportType.Cricket;
            record.eventType = string.IsNullOrWhiteSpace(ctx.eventType)
                ? "Cricket.Highlight"
                : ctx.eventType;

            record.title = HighlightTitleFormatter.BuildCricketHighlightTitle(ctx);

            record.description = BuildDescription(ctx);

            // Match / event linkage
            record.matchId = ctx.matchId ?? string.Empty;
            record.matchTitle = ctx.matchTitle ?? string.Empty;
            record.competitionName = ctx.competitionName ?? string.Empty;
            record.venueName = ctx.venueName ?? string.Empty;
            record.teamA = ctx.teamA ?? string.Empty;
            record.teamB = ctx.teamB ?? string.Empty;

            // Source linkage
            record.sourceSceneName = SceneManager.GetActiveScene().name;
            record.sourceModuleName = "JalriTor";

            // Media
            record.videoFilePath = job.outputFilePath;

            // Timing
            record.clipStartSeconds = job.clipStartTime;
            record.clipEndSeconds = job.clipEndTime;
            // Clamped so a negative pre-roll plus post-roll cannot give a negative duration; for
            // example, preRoll=-5 and postRoll=2 gives end minus start of -3, stored as 0.
            record.durationSeconds = System.Math.Max(0d, job.clipEndTime - job.clipStartTime);

            // Metadata
            if (string.IsNullOrWhiteSpace(record.createdUtc))
                record.createdUtc = System.DateTime.UtcNow.ToString("o");

            record.isLocalRecord = true;

            // Lists
            if (record.players == null)
                record.players = new List<string>();
            // Players and tags are cleared and rebuilt from the current context. Values are not
            // de-duplicated, so an event type equal to the competition name appears twice.
            record.players.Clear();
            if (!string.IsNullOrWhiteSpace(ctx.playerName))
                record.players.Add(ctx.playerName);

            if (record.tags == null)
                record.tags = new List<string>();
            record.tags.Clear();

            record.tags.Add("highlight");

            if (!string.IsNullOrWhiteSpace(ctx.eventType))
                record.tags.Add(ctx.eventType);

            if (!string.IsNullOrWhiteSpace(ctx.competitionName))
                record.tags.Add(ctx.competitionName);

            if (!string.IsNullOrWhiteSpace(ctx.teamA))
                record.tags.Add(ctx.teamA);

            if (!string.IsNullOrWhiteSpace(ctx.teamB))
                record.tags.Add(ctx.teamB);

            // Stored without reloading the index first; AddOrUpdate writes the index to disk.
            _library.AddOrUpdate(record, reloadBeforeWrite: false);

            return record;
        }

        private string BuildDescription(MatchContextSnapshot ctx)
        {
            // Null context fields interpolate as empty text, and the score appears as
            // score/wickets.
            return
                $"Event: {ctx.eventType}\n" +
                $"Player: {ctx.playerName}\n" +
                $"Teams: {ctx.teamA} vs {ctx.teamB}\n" +
                $"Competition: {ctx.competitionName}\n" +
                $"Venue: {ctx.venueName}\n" +
                $"Score: {ctx.score}/{ctx.wickets}\n" +
                $"Overs: {ctx.overs}";
        }

        /// <summary>
        /// Carries one build outcome from a worker task to Tick; error is set only when success is
        /// false.
        /// </summary>
        private sealed class CompletedAssembly
        {
            public HighlightJob job;
            public bool success;
            public string error;
        }
    }
}

/*
 * Keeps a segment index in step with the seg_*.ts files a recorder writes into one directory, and
 * deletes files that fall out of the retention window. Start removes leftover segment files and
 * begins a session; each Tick, while running, then indexes newly appeared files and removes
 * expired ones. Segment times come from the clock (a supplied time function or Unity's realtime
 * clock) rather than from file metadata. Cleanup compares against the now passed to Tick, so that
 * value has to be on the same clock for cutoffs to line up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Advances the highlight buffer clock, indexes segments produced by the active
    /// streaming backend, and removes expired local buffer files.
    /// </summary>
    public class SegmentClockService
    {
        /// <summary>
        /// Length of one segment in seconds, also used as the spacing between files found in the
        /// same scan.
        /// </summary>
        private readonly int _segmentSeconds;
        private readonly string _bufferDirectory;
        private readonly SegmentIndexService _segmentIndex;
        /// <summary>
        /// Optional; when null, Time.realtimeSinceStartupAsDouble is used.
        /// </summary>
        private readonly System.Func<double> _timeProvider;
        private readonly int _retentionSeconds;

        private double _sessionStartTime;
        private bool _running;

        public SegmentClockService(
            int segmentSeconds,
            int retentionSeconds,
            string bufferDirectory,
            SegmentIndexService segmentIndex,
            System.Func<double> timeProvider = null)
        {
            _segmentSeconds = segmentSeconds;
            _retentionSeconds = retentionSeconds;
            _bufferDirectory = bufferDirectory;
            _segmentIndex = segmentIndex;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// Files that fail to delete are logged and skipped, so the session still starts. GetFiles
        /// throws if the buffer directory does not exist.
        /// </summary>
        public void Start()
        {
            // The recorder numbers each run's segments from seg_000000 again, so files left by an
            // earlier run are removed before they can be indexed on the new timeline.
            foreach (string stale in System.IO.Directory.GetFiles(_bufferDirectory, "seg_*.ts"))
            {
                try
                {
                    System.IO.File.Delete(stale);
                }
                catch (System.Exception ex)
                {
                    Debug.LogWarning($"[Highlights] Failed deleting old segment '{stale}': {ex.Message}");
                }
            }

            _sessionStartTime = GetNow();
            _running = true;
        }

        public void Stop()
        {
            _running = false;
        }

        /// <summary>
        /// Does nothing before Start or after Stop. Indexing runs before cleanup, so files found in
        /// this tick are already subject to this tick's cutoff.
        /// </summary>
        public void Tick(double now)
        {
            if (!_running)
            {
                return;
            }

            IndexNewSegments();
            CleanupExpired(now);
        }

        private void IndexNewSegments()
        {
            string[] files = System.IO.Directory.GetFiles(_bufferDirectory, "seg_*.ts");
            // The ordinal sort puts zero-padded names in numeric order, which the back-to-back
            // timing below relies on to place older files earlier.
            System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);

            HashSet<string> existing = new HashSet<string>();
            foreach (SegmentInfo info in _segmentIndex.Segments)
            {
                // Full paths are compared so that relative and absolute forms of the same file
                // count as one entry.
                existing.Add(System.IO.Path.GetFullPath(info.filePath));
            }

            // Segments are timed by discovery instead of file timestamps: the newest
            // found file is indexed as ending now and each spans one segment length.
            double effectiveEnd = GetNow();

            List<string> newFiles = new List<string>();
            foreach (string file in files)
            {
                string fullPath = System.IO.Path.GetFullPath(file);
                if (existing.Contains(fullPath))
                {
                    continue;
                }

                newFiles.Add(fullPath);
            }

            for (int i = 0; i < newFiles.Count; i++)
            {
                string fullPath = newFiles[i];

                // Files found in the same scan are laid back to back, oldest first; three new files
                // at now = 100 with 2 s segments become 94 -> 96, 96 -> 98 and 98 -> 100.
                double segmentEnd = effectiveEnd - (newFiles.Count - 1 - i) * (double)_segmentSeconds;
                double effectiveStart = segmentEnd - _segmentSeconds;

                _segmentIndex.AddSegment(new SegmentInfo
                {
                    filePath = fullPath,
                    startTime = effectiveStart,
                    endTime = segmentEnd,
                    duration = _segmentSeconds
                });

                Debug.Log($"[Highlights] Indexed segment by discovery time: {fullPath} [{effectiveStart:F3} -> {segmentEnd:F3}]");
            }
        }

        private double GetNow()
        {
            if (_timeProvider == null)
            {
                return Time.realtimeSinceStartupAsDouble;
            }

            return _timeProvider();
        }

        private void CleanupExpired(double now)
        {
            // For example, now 500 and retention 60 give a cutoff of 440: a segment ending at
            // 439.9 is deleted, while one ending at 440 is kept.
            double cutoff = now - _retentionSeconds;
            SegmentInfo[] snapshot = System.Linq.Enumerable.ToArray(_segmentIndex.Segments);

            foreach (SegmentInfo segment in snapshot)
            {
                if (segment.endTime < cutoff)
                {
                    try
                    {
                        if (System.IO.File.Exists(segment.filePath))
                        {
                            System.IO.File.Delete(segment.filePath);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Debug.LogWarning($"[Highlights] Failed deleting old segment '{segment.filePath}': {ex.Message}");
                    }
                }
            }

            // RemoveExpired receives the same cutoff used for the file deletions above. Passing
            // File.Exists lets entries whose files are gone be dropped as well.
            _segmentIndex.RemoveExpired(cutoff);
            _segmentIndex.RemoveMissingFiles(System.IO.File.Exists);
        }

        /// <summary>
        /// Reads the number after the last underscore of the file name; for example,
        /// "seg_000042.ts" gives 42. A name with no underscore, or one ending in an underscore,
        /// returns false with index 0.
        /// </summary>
        private bool TryParseSegmentIndex(string filePath, out int index)
        {
            index = 0;
            string name = System.IO.Path.GetFileNameWithoutExtension(filePath);

            int underscore = name.LastIndexOf('_');
            if (underscore < 0 || underscore >= name.Length - 1)
            {
                return false;
            }

            string suffix = name.Substring(underscore + 1);
            return int.TryParse(suffix, out index);
        }
    }
}

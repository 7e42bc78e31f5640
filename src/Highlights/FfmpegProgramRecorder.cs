/*
 * Runs FFmpeg with caller-supplied input arguments to write fixed-length numbered .ts segments
 * into a buffer folder, and keeps a SegmentIndexService in step with those files. StartRecorder
 * records the session start on Unity's real-time clock. After that, each Tick adds newly appeared
 * segment files to the index with times derived from their number, then drops index entries and
 * deletes files older than the retention window. The time passed to Tick must come from the same
 * clock as Time.realtimeSinceStartupAsDouble for the cutoffs to line up.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Responsible for producing small .ts segments continuously.
    /// </summary>
    public class FfmpegProgramRecorder
    {
        private readonly string _ffmpegPath;
        private readonly string _bufferDirectory;
        private readonly int _segmentSeconds;
        private readonly int _retentionSeconds;
        private readonly SegmentIndexService _segmentIndex;

        private Process _recordingProcess;
        /// <summary>
        /// Real-time clock reading taken at launch; every segment time is an offset from it.
        /// </summary>
        private double _sessionStartTime;
        private bool _isRunning;

        public bool IsRunning => _isRunning;

        public FfmpegProgramRecorder(
            string ffmpegPath,
            string bufferDirectory,
            int segmentSeconds,
            int retentionSeconds,
            SegmentIndexService segmentIndex)
        {
            _ffmpegPath = ffmpegPath;
            _bufferDirectory = bufferDirectory;
            _segmentSeconds = segmentSeconds;
            _retentionSeconds = retentionSeconds;
            _segmentIndex = segmentIndex;
        }

        public bool StartRecorder(string ffmpegInputArguments)
        {
            if (_isRunning) return true;

            if (!File.Exists(_ffmpegPath))
            {
                UnityEngine.Debug.LogError($"[Recorder] ffmpeg not found: {_ffmpegPath}");
                return false;
            }

            Directory.CreateDirectory(_bufferDirectory);

            string outputPattern = Path.Combine(_bufferDirectory, "seg_%06d.ts");

            // The caller's arguments come first and must supply the input. The keyframe interval
            // is segmentSeconds × 30 frames, for example 60 for 2-second segments.
            string args =
                ffmpegInputArguments +
                " -analyzeduration 0 -probesize 32 " +
                $"-c:v libx264 -preset veryfast -g {_segmentSeconds * 30} " +
                $"-f segment -segment_time {_segmentSeconds} -reset_timestamps 1 " +
                $"\"{outputPattern}\"";

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            _recordingProcess = new Process { StartInfo = psi };

            _recordingProcess.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    UnityEngine.Debug.Log($"[Recorder:OUT] {e.Data}");
                }
            };

            _recordingProcess.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    UnityEngine.Debug.Log($"[Recorder:ERR] {e.Data}");
                }
            };

            try
            {
                _recordingProcess.Start();
                _recordingProcess.BeginOutputReadLine();
                _recordingProcess.BeginErrorReadLine();

                _sessionStartTime = Time.realtimeSinceStartupAsDouble;
                _isRunning = true;

                UnityEngine.Debug.Log("[Recorder] FFmpeg recorder started.");
                return true;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"[Recorder] Failed to start ffmpeg: {ex.Message}");
                _isRunning = false;
                return false;
            }
        }

        public void StopRecorder()
        {
            if (!_isRunning) return;

            try
            {
                if (_recordingProcess != null && !_recordingProcess.HasExited)
                {
                    // Kill stops FFmpeg at once without a normal end to the last segment, and the
                    // wait gives up after 2 s.
                    _recordingProcess.Kill();
                    _recordingProcess.WaitForExit(2000);
                }
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning($"[Recorder] Failed to stop recorder cleanly: {ex.Message}");
            }

            _recordingProcess?.Dispose();
            _recordingProcess = null;
            _isRunning = false;

            UnityEngine.Debug.Log("[Recorder] FFmpeg recorder stopped.");
        }

        public void Tick(double now)
        {
            if (!_isRunning) return;

            IndexNewSegments(now);
            CleanupExpiredSegments(now);
        }

        private void IndexNewSegments(double now)
        {
            // The folder is listed on every Tick, so the cost grows with the number of segments
            // still on disk.
            string[] files = Directory.GetFiles(_bufferDirectory, "seg_*.ts");

            // Full paths of the indexed segments, so a file already indexed is skipped even if its
            // stored path was written in another form.
            var existing = new System.Collections.Generic.HashSet<string>();
            foreach (var segment in _segmentIndex.Segments)
            {
                existing.Add(Path.GetFullPath(segment.filePath));
            }

            // Six-digit zero padding makes text order match numeric order, so new segments are
            // added in ascending number.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            foreach (string filePath in files)
            {
                string full = Path.GetFullPath(filePath);
                if (existing.Contains(full)) continue;

                int index;
                if (!TryParseSegmentIndex(filePath, out index)) continue;

                // Segment n is given the n-th slot after the session start. For example, with
                // start 50.0 and 2-second segments, seg_000003.ts gets 54.0–56.0.
                double startTime = _sessionStartTime + (index - 1) * _segmentSeconds;
                double endTime = startTime + _segmentSeconds;

                _segmentIndex.AddSegment(new SegmentInfo
                {
                    filePath = full,
                    startTime = startTime,
                    endTime = endTime,
                    duration = _segmentSeconds
                });
            }
        }

        private void CleanupExpiredSegments(double now)
        {
            // Anything that ended before now minus the retention window is expired; for example,
            // now 400 with 300 s retention gives a cutoff of 100.
            double cutoff = now - _retentionSeconds;

            _segmentIndex.RemoveExpired(cutoff);

            string[] files = Directory.GetFiles(_bufferDirectory, "seg_*.ts");
            foreach (string filePath in files)
            {
                int index;
                if (!TryParseSegmentIndex(filePath, out index)) continue;

                // Gives the same end time as indexing, recomputed from the file name so that files
                // absent from the index are deleted too.
                double endTime = _sessionStartTime + index * _segmentSeconds;
                if (endTime < cutoff)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception ex)
                    {
                        UnityEngine.Debug.LogWarning($"[Recorder] Failed to delete old segment '{filePath}': {ex.Message}");
                    }
                }
            }

            // Drops index entries whose file no longer exists, including files deleted above or
            // removed elsewhere.
            _segmentIndex.RemoveMissingFiles(File.Exists);
        }

        /// <summary>
        /// Reads the digits after the last underscore, so seg_000012.ts yields 12. Names with no
        /// underscore, ending in one, or with a non-numeric tail are rejected.
        /// </summary>
        private bool TryParseSegmentIndex(string filePath, out int index)
        {
            index = 0;
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrWhiteSpace(fileName)) return false;

            int underscore = fileName.LastIndexOf('_');
            if (underscore < 0 || underscore >= fileName.Length - 1) return false;

            return int.TryParse(fileName.Substring(underscore + 1), out index);
        }
    }
}

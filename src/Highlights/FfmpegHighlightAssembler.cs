/*
 * Turns a list of recorded MPEG-TS segments into one MP4 clip by running FFmpeg twice.
 * BuildHighlight writes a concat list of the segment paths and joins them with stream copy into a
 * temporary .ts. It then seeks into that file and re-encodes the requested time window to
 * H.264/AAC at the job's output path. RunFfmpeg runs each pass with a 30-second limit and reports
 * success only on exit code 0. The temporary list and joined file are removed when the join fails
 * and after the final pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace JalriTor.Highlights
{
    public class FfmpegHighlightAssembler
    {
        private readonly string _ffmpegPath;
        private readonly string _workingDirectory;

        public FfmpegHighlightAssembler(string ffmpegPath, string workingDirectory)
        {
            _ffmpegPath = ffmpegPath;
            _workingDirectory = workingDirectory;
        }

        public bool BuildHighlight(HighlightJob job, List<SegmentInfo> segments)
        {
            try
            {
                if (job == null || segments == null || segments.Count == 0)
                {
                    Debug.LogError("[Highlights] BuildHighlight called with no job or segments.");
                    return false;
                }

                Directory.CreateDirectory(_workingDirectory);
                // Creates the output folder so FFmpeg can write the MP4 into it.
                Directory.CreateDirectory(Path.GetDirectoryName(job.outputFilePath) ?? string.Empty);

                // Both temp names include the job id, so jobs with distinct ids do not overwrite
                // each other's files.
                string concatListPath = Path.Combine(_workingDirectory, $"concat_{job.id}.txt");
                string combinedTsPath = Path.Combine(_workingDirectory, $"concat_{job.id}.ts");

                WriteConcatFile(concatListPath, segments);

                // The concat demuxer with -c copy joins segments without re-encoding, and -safe 0
                // lets the list hold absolute paths.
                string concatArgs =
                    $"-y -nostdin -loglevel warning -f concat -safe 0 -i \"{concatListPath}\" -c copy \"{combinedTsPath}\"";

                if (!RunFfmpeg(concatArgs))
                {
                    SafeDelete(concatListPath);
                    SafeDelete(combinedTsPath);
                    return false;
                }

                // The offset is measured from segments[0].startTime, so the list must begin with
                // the earliest segment. For example, a first segment at 100.0 and a clip of
                // 112.5–127.5 give -ss 12.5 and -t 15. A clip starting before the first segment
                // clamps to 0, and durations under 0.1 s are raised to 0.1.
                double clipStartInCombined = Math.Max(0.0, job.clipStartTime - segments[0].startTime);
                double clipDuration = Math.Max(0.1, job.clipEndTime - job.clipStartTime);

                // Invariant culture keeps a dot as the decimal separator whatever the system
                // locale, and "0.###" keeps at most three decimals.
                string startStr = clipStartInCombined.ToString("0.###", CultureInfo.InvariantCulture);
                string durStr = clipDuration.ToString("0.###", CultureInfo.InvariantCulture);

                // Placing -ss before -i seeks the input. The ? on the audio map makes audio
                // optional, so video-only segments still encode, and +faststart moves the index to
                // the start of the file.
                string mp4Args =
                    $"-y -nostdin -loglevel warning -fflags +genpts -ss {startStr} -i \"{combinedTsPath}\" -t {durStr} " +
                    "-map 0:v:0 -map 0:a:0? " +
                    "-c:v libx264 -preset veryfast -crf 20 -profile:v high -level 4.1 -pix_fmt yuv420p " +
                    "-c:a aac -b:a 128k -ar 48000 " +
                    "-movflags +faststart -avoid_negative_ts make_zero " +
                    $"\"{job.outputFilePath}\"";
                bool result = RunFfmpeg(mp4Args);

                SafeDelete(concatListPath);
                SafeDelete(combinedTsPath);

                return result;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Highlights] Exception while building clip: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Writes one file directive per segment in list order, as UTF-8 without a byte-order mark
        /// so the first line reads as plain text.
        /// </summary>
        private void WriteConcatFile(string path, List<SegmentInfo> segments)
        {
            using StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false));

            foreach (SegmentInfo segment in segments)
            {
                // Backslashes become forward slashes, and each single quote is closed, escaped and
                // reopened as '\'' to fit the single-quoted path syntax of the concat list.
                string safePath = Path.GetFullPath(segment.filePath).Replace("\\", "/").Replace("'", "'\\''");
                writer.WriteLine($"file '{safePath}'");
            }
        }

        private bool RunFfmpeg(string arguments)
        {
            if (!File.Exists(_ffmpegPath))
            {
                Debug.LogError($"[Highlights] ffmpeg not found at: {_ffmpegPath}");
                return false;
            }

            var psi = new ProcessStartInfo
            {
                FileName = _ffmpegPath,
                Arguments = arguments,
                WorkingDirectory = _workingDirectory,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };

            using Process process = new Process { StartInfo = psi };

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();

            process.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    stdout.AppendLine(e.Data);
                }
            };

            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    stderr.AppendLine(e.Data);
                }
            };

            try
            {
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                const int timeoutMs = 30000;
                // Kills FFmpeg if it runs past 30 s and reports failure, so the join and the
                // encode of a clip must each finish within this limit.
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch { }
                    Debug.LogError("[Highlights] FFmpeg process timed out.");
                    return false;
                }

                // ✅ critical: ensure async output/error readers drain
                process.WaitForExit();

                if (stdout.Length > 0)
                {
                    Debug.Log($"[FFmpeg OUT]\n{stdout}");
                }

                if (stderr.Length > 0)
                {
                    Debug.Log($"[FFmpeg ERR]\n{stderr}");
                }

                // Nonzero exit codes are logged after FFmpeg's own output, so the reason appears
                // just above the error.
                if (process.ExitCode != 0)
                {
                    Debug.LogError($"[Highlights] FFmpeg exited with code {process.ExitCode}");
                }

                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Highlights] FFmpeg run failed: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Removes a temp file if present; a failed delete only logs a warning, so cleanup never
        /// changes the build result.
        /// </summary>
        private void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[Highlights] Failed to delete temp file '{path}': {ex.Message}");
            }
        }
    }
}

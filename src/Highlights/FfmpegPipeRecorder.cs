/*
 * Records raw RGBA frames into rolling MPEG-TS segment files through one long-running FFmpeg
 * process. Start builds the command line, optionally adding a float audio stream read from a pipe
 * path, and launches FFmpeg with frames fed on its standard input. WriteFrame then copies each
 * frame into a reused buffer and writes it under a lock. FFmpeg's output lines and lifecycle
 * messages are queued from background threads and printed only when FlushLogsToUnity is called.
 * Stop closes stdin, waits briefly for FFmpeg to finish, and kills it if it does not.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Unity.Collections;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace JalriTor.Highlights
{
    public class FfmpegPipeRecorder : IDisposable
    {
        private Process _process;
        private BinaryWriter _stdinWriter;
        /// <summary>
        /// Serializes frame writes with Stop's flush and close, so the writer is never closed in
        /// the middle of a frame.
        /// </summary>
        private readonly object _writeLock = new object();
        /// <summary>
        /// Process event handlers run on background threads, so their lines collect here until
        /// FlushLogsToUnity drains them.
        /// </summary>
        private readonly ConcurrentQueue<string> _logQueue = new ConcurrentQueue<string>();

        private readonly string _ffmpegPath;
        private readonly string _bufferDirectory;
        private readonly int _width;
        private readonly int _height;
        private readonly int _fps;
        private readonly int _segmentSeconds;
        private readonly string _audioPipePath;
        private readonly int _audioSampleRate;
        private readonly int _audioChannels;
        private byte[] _frameBuffer;
        /// <summary>
        /// Volatile because Stop and WriteFrame can run on different threads and must see each
        /// other's updates.
        /// </summary>
        private volatile bool _isStopping;

        /// <summary>
        /// Reads false as soon as Stop begins, even while the process object still exists.
        /// </summary>
        public bool IsRunning => _process != null && !_process.HasExited && !_isStopping;

        public FfmpegPipeRecorder(
            string ffmpegPath,
            string bufferDirectory,
            int width,
            int height,
            int fps,
            int segmentSeconds,
            string audioPipePath,
            int audioSampleRate,
            int audioChannels)
        {
            _ffmpegPath = ffmpegPath;
            _bufferDirectory = bufferDirectory;
            _width = width;
            _height = height;
            _fps = fps;
            _segmentSeconds = segmentSeconds;
            _audioPipePath = audioPipePath;
            _audioSampleRate = audioSampleRate;
            _audioChannels = audioChannels;
        }

        public bool Start()
        {
            if (IsRunning)
            {
                return true;
            }

            if (!File.Exists(_ffmpegPath))
            {
                Debug.LogError($"[Highlights] ffmpeg not found: {_ffmpegPath}");
                return false;
            }

            try
            {
                _isStopping = false;
                Directory.CreateDirectory(_bufferDirectory);

                // %06d numbers the files with six zero-padded digits, for example seg_000042.ts.
                string outputPattern = Path.Combine(_bufferDirectory, "seg_%06d.ts");
                bool hasAudioPipe = !string.IsNullOrWhiteSpace(_audioPipePath);

                // Stdin carries raw RGBA frames of the declared size at a fixed rate, so every
                // frame written must be exactly width × height × 4 bytes.
                string args =
                    "-y -nostdin -loglevel warning " +
                    "-f rawvideo -pix_fmt rgba " +
                    $"-s {_width}x{_height} " +
                    $"-r {_fps} " +
                    "-i - ";

                if (hasAudioPipe)
                {
                    // Audio is read as little-endian 32-bit floats from the given path as input 1,
                    // and the mapping keeps the first video stream of stdin and the first audio
                    // stream of that input. FFmpeg opens the path as it starts.
                    args +=
                        "-f f32le " +
                        $"-ar {_audioSampleRate} " +
                        $"-ac {_audioChannels} " +
                        $"-i \"{_audioPipePath}\" " +
                        "-map 0:v:0 -map 1:a:0 ";
                }
                else
                {
                    args += "-map 0:v:0 ";
                }

                // A keyframe interval of two seconds' worth of frames (for example -g 60 at 30
                // fps) lets the segment muxer cut near each segment boundary. -reset_timestamps 1
                // restarts every segment's timestamps at zero.
                args +=
                    "-c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p " +
                    $"-g {_fps * 2} " +
                    (hasAudioPipe
                        ? "-c:a aac -b:a 128k "
                        : "-an ") +
                    "-f segment " +
                    $"-segment_time {_segmentSeconds} " +
                    "-reset_timestamps 1 " +
                    "-segment_format mpegts " +
                    $"\"{outputPattern}\"";

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = _ffmpegPath,
                    Arguments = args,
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                _process = new Process
                {
                    StartInfo = psi,
                    EnableRaisingEvents = true
                };

                _process.OutputDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        _logQueue.Enqueue($"[FFmpeg OUT] {e.Data}");
                    }
                };

                _process.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        _logQueue.Enqueue($"[FFmpeg ERR] {e.Data}");
                    }
                };

                _process.Exited += (_, _) =>
                {
                    try
                    {
                        // _process may already be null if Stop has run by the time this handler
                        // fires. Any failure reading the exit code falls back to a plain message.
                        int exitCode = _process != null ? _process.ExitCode : 0;
                        _logQueue.Enqueue($"[Highlights] FFmpeg exited with code {exitCode}");
                    }
                    catch
                    {
                        _logQueue.Enqueue("[Highlights] FFmpeg exited.");
                    }
                };

                _process.Start();
                _process.BeginOutputReadLine();
                _process.BeginErrorReadLine();

                // Raw frames go through the base stream so that no text encoding touches the
                // bytes.
                _stdinWriter = new BinaryWriter(_process.StandardInput.BaseStream);

                // Each RGBA pixel takes four bytes, so 1280×720 needs 3,686,400 bytes per frame.
                int frameSize = _width * _height * 4;
                _frameBuffer = new byte[frameSize];

                _logQueue.Enqueue(hasAudioPipe
                    ? "[Highlights] FFmpeg pipe recorder started with audio."
                    : "[Highlights] FFmpeg pipe recorder started (video only).");

                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[Highlights] Failed to start FFmpeg: {ex}");
                // Stop releases a partly started process and leaves _isStopping set, so IsRunning
                // reads false until the next Start.
                Stop();
                return false;
            }
        }

        public void WriteFrame(NativeArray<byte> frameBytes)
        {
            // A cheap check outside the lock. It is repeated inside because Stop may run between
            // the two.
            if (_isStopping || _process == null || _process.HasExited)
            {
                return;
            }

            if (!frameBytes.IsCreated || frameBytes.Length == 0)
            {
                return;
            }

            lock (_writeLock)
            {
                if (_isStopping || _stdinWriter == null || _process == null || _process.HasExited)
                {
                    return;
                }

                try
                {
                    // The buffer is resized to match the incoming array, so a frame of a different
                    // size is written as-is rather than rejected.
                    if (_frameBuffer == null || _frameBuffer.Length != frameBytes.Length)
                    {
                        _frameBuffer = new byte[frameBytes.Length];
                    }

                    frameBytes.CopyTo(_frameBuffer);
                    _stdinWriter.Write(_frameBuffer, 0, _frameBuffer.Length);
                }
                catch (Exception ex)
                {
                    _logQueue.Enqueue("[Highlights] Failed writing frame to ffmpeg stdin: " + ex.Message);
                    // Stop runs while this thread already holds _writeLock. C# locks are
                    // reentrant, so Stop taking the same lock does not deadlock.
                    Stop();
                }
            }
        }

        /// <summary>
        /// Drains every queued message on the calling thread; nothing is printed until this runs.
        /// </summary>
        public void FlushLogsToUnity()
        {
            while (_logQueue.TryDequeue(out string logLine))
            {
                UnityEngine.Debug.Log(logLine);
            }
        }

        public void Stop()
        {
            // Only the first call does the teardown, and a later Start resets the flag.
            if (_isStopping)
            {
                return;
            }

            _isStopping = true;

            lock (_writeLock)
            {
                // Closing stdin gives FFmpeg end of input, which lets it finish the current
                // segment before exiting.
                try { _stdinWriter?.Flush(); } catch { }
                try { _stdinWriter?.Close(); } catch { }
                _stdinWriter = null;
            }

            try
            {
                if (_process != null && !_process.HasExited)
                {
                    // Allows up to 3 s for a clean exit, then kills the process.
                    bool exited = _process.WaitForExit(3000);
                    if (!exited)
                    {
                        try { _process.Kill(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                _logQueue.Enqueue("[Highlights] Failed stopping FFmpeg cleanly: " + ex.Message);
            }

            try { _process?.Dispose(); } catch { }
            _process = null;
            _frameBuffer = null;

            _logQueue.Enqueue("[Highlights] FFmpeg pipe recorder stopped.");
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

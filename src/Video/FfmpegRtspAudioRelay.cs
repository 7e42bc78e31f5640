/*
 * Plays the audio track of an RTSP stream through a Unity AudioSource by running an external
 * FFmpeg process. StartRelay launches FFmpeg so that it writes decoded 32-bit float PCM to
 * standard output. A background thread (ReadLoop) turns those bytes into floats and pushes them
 * into a lock-guarded ring buffer. A streaming AudioClip pulls from the same buffer in
 * OnAudioRead, so the two sides share only the buffer, its indices and the _running flag.
 * StopRelay tears everything down, runs on disable and destroy, and runs before each new stream
 * starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;

namespace JalriTor.Video
{
    [DisallowMultipleComponent]
    public class FfmpegRtspAudioRelay : MonoBehaviour
    {
        /// <summary>
        /// Filled or created by EnsureAudioSource when left empty; StartRelay reconfigures
        /// whichever source ends up here.
        /// </summary>
        [SerializeField] private AudioSource targetAudioSource;
        /// <summary>
        /// When true, each decoded block is also handed to Streamer.QueueExternalAudio, in addition
        /// to being played locally.
        /// </summary>
        [SerializeField] private bool sendDecodedSamplesDirectlyToStreamer = false;
        /// <summary>
        /// A relative path is resolved against the process working directory by
        /// ResolveExecutablePath.
        /// </summary>
        [SerializeField] private string ffmpegExecutablePath = "Tools/ffmpeg.exe";
        /// <summary>
        /// sampleRate and channels are passed to FFmpeg's output options and also size the clip and
        /// ring buffer, so the decoded stream's interleaving matches the buffer's.
        /// </summary>
        [SerializeField] private int sampleRate = 48000;
        [SerializeField] private int channels = 2;
        /// <summary>
        /// Ring buffer capacity in seconds; values below 1 are treated as 1.
        /// </summary>
        [SerializeField] private int bufferSeconds = 2;
        [SerializeField] private bool verboseLogging = true;

        /// <summary>
        /// Guards the ring buffer and its three counters, which are written by the reader thread
        /// and read by the audio callback.
        /// </summary>
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Holds interleaved samples. _writeIndex and _readIndex wrap modulo its length, and
        /// _bufferedSamples counts unread entries, from 0 up to that length.
        /// </summary>
        private float[] _ringBuffer;
        private int _writeIndex;
        private int _readIndex;
        private int _bufferedSamples;
        private Process _process;
        private Thread _readerThread;
        /// <summary>
        /// Volatile because the reader thread polls it while the main thread clears it.
        /// </summary>
        private volatile bool _running;
        private AudioClip _streamingClip;
        private string _currentUrl = string.Empty;
        private string _lastStderrLine = string.Empty;

        public bool IsRunning => _running;
        public string CurrentUrl => _currentUrl;

        /// <summary>
        /// Only supplied arguments replace current settings; a null source, a blank path or a null
        /// flag keeps the existing value.
        /// </summary>
        public void Configure(AudioSource audioSource, string executablePath = null, bool? verbose = null)
        {
            if (audioSource != null)
            {
                targetAudioSource = audioSource;
            }

            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                ffmpegExecutablePath = executablePath;
            }

            if (verbose.HasValue)
            {
                verboseLogging = verbose.Value;
            }
        }

        public void StartRelay(string rtspUrl)
        {
            if (string.IsNullOrWhiteSpace(rtspUrl))
            {
                StopRelay();
                return;
            }

            EnsureAudioSource();
            if (targetAudioSource == null)
            {
                UnityEngine.Debug.LogWarning("[FfmpegRtspAudioRelay] No AudioSource available for RTSP audio relay.");
                return;
            }

            string executablePath = ResolveExecutablePath(ffmpegExecutablePath);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                UnityEngine.Debug.LogWarning("[FfmpegRtspAudioRelay] FFmpeg executable not found: " + executablePath);
                return;
            }

            // Asking for the URL already playing, compared case-insensitively, keeps the current
            // process instead of restarting it.
            if (_running && string.Equals(_currentUrl, rtspUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Stopping first removes the previous process and reader before the clip and buffer
            // are prepared for the new stream.
            StopRelay();

            EnsureClip();
            ResetBuffer();

            _currentUrl = rtspUrl;
            _lastStderrLine = string.Empty;
            // Set before the reader thread starts, since ReadLoop's loop exits at once while this
            // is false.
            _running = true;

            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = BuildArguments(rtspUrl),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            _process = new Process
            {
                StartInfo = info,
                EnableRaisingEvents = true
            };

            // Stderr lines reach this handler only after BeginErrorReadLine is called below.
            _process.ErrorDataReceived += OnErrorDataReceived;

            try
            {
                if (!_process.Start())
                {
                    _running = false;
                    UnityEngine.Debug.LogWarning("[FfmpegRtspAudioRelay] Failed to start FFmpeg process.");
                    return;
                }

                _process.BeginErrorReadLine();
                _readerThread = new Thread(ReadLoop)
                {
                    IsBackground = true,
                    Name = "FFmpeg RTSP Audio Relay"
                };
                _readerThread.Start();

                // The clip loops and streams, so a single Play keeps OnAudioRead being called;
                // zeros fill the gaps until samples arrive.
                if (!targetAudioSource.isPlaying)
                {
                    targetAudioSource.Play();
                }

                if (verboseLogging)
                {
                    UnityEngine.Debug.Log("[FfmpegRtspAudioRelay] Started FFmpeg RTSP audio relay for " + rtspUrl);
                }
            }
            catch (Exception exception)
            {
                _running = false;
                UnityEngine.Debug.LogWarning("[FfmpegRtspAudioRelay] Failed to start FFmpeg audio relay: " + exception.Message);
                // Kills and releases a process that may already have started before the failure.
                SafeDisposeProcess();
            }
        }

        public void StopRelay()
        {
            // Cleared first so the reader loop stops at its next condition check.
            _running = false;
            _currentUrl = string.Empty;

            if (targetAudioSource != null && targetAudioSource.isPlaying)
            {
                targetAudioSource.Stop();
            }

            if (_readerThread != null)
            {
                try
                {
                    // Waits up to 500 ms for the reader, then interrupts it. Nulling _readerThread
                    // afterwards makes a reader that is still running see it has been replaced and
                    // leave after its next read.
                    if (!_readerThread.Join(500))
                    {
                        _readerThread.Interrupt();
                    }
                }
                catch { }

                _readerThread = null;
            }

            SafeDisposeProcess();
            // Empties the buffer so later audio callbacks read zeros rather than old samples.
            ResetBuffer();
        }

        private void OnDisable()
        {
            StopRelay();
        }

        private void OnDestroy()
        {
            StopRelay();
        }

        private void EnsureAudioSource()
        {
            if (targetAudioSource == null)
            {
                targetAudioSource = GetComponent<AudioSource>();
            }

            if (targetAudioSource == null)
            {
                targetAudioSource = gameObject.AddComponent<AudioSource>();
            }

            // Forces looping, non-spatial, unmuted, full-volume playback so the relayed audio
            // plays continuously at its decoded level.
            targetAudioSource.playOnAwake = false;
            targetAudioSource.loop = true;
            targetAudioSource.spatialBlend = 0f;
            targetAudioSource.mute = false;
            targetAudioSource.volume = 1f;
        }

        private void EnsureClip()
        {
            if (_streamingClip == null)
            {
                // Creates a streaming clip one second long (sampleRate frames), for which Unity
                // calls OnAudioRead repeatedly for data. It is created once and reused, so later
                // changes to sampleRate or channels do not reach an existing clip.
                _streamingClip = AudioClip.Create(
                    "FFmpeg RTSP Audio Relay",
                    sampleRate,
                    channels,
                    sampleRate,
                    true,
                    OnAudioRead,
                    OnAudioSetPosition);
            }

            if (targetAudioSource.clip != _streamingClip)
            {
                targetAudioSource.clip = _streamingClip;
            }
        }

        /// <summary>
        /// Copies as many buffered samples as fit, oldest first, and zeroes the rest. For example,
        /// a 1024-float request with 300 buffered gets 300 samples followed by 724 zeros.
        /// </summary>
        private void OnAudioRead(float[] data)
        {
            int filled = 0;
            lock (_bufferLock)
            {
                while (filled < data.Length && _bufferedSamples > 0)
                {
                    data[filled++] = _ringBuffer[_readIndex];
                    _readIndex = (_readIndex + 1) % _ringBuffer.Length;
                    _bufferedSamples--;
                }
            }

            if (filled < data.Length)
            {
                Array.Clear(data, filled, data.Length - filled);
            }
        }

        /// <summary>
        /// Position changes are ignored; the next read always continues from the ring buffer's read
        /// index.
        /// </summary>
        private void OnAudioSetPosition(int newPosition)
        {
        }

        private void ResetBuffer()
        {
            lock (_bufferLock)
            {
                // Holds bufferSeconds of interleaved samples but never fewer than 4096: 48000 × 2
                // × 2 gives 192000 floats. The array is reallocated only when that length changes.
                int length = Mathf.Max(sampleRate * channels * Mathf.Max(1, bufferSeconds), 4096);
                if (_ringBuffer == null || _ringBuffer.Length != length)
                {
                    _ringBuffer = new float[length];
                }

                _writeIndex = 0;
                _readIndex = 0;
                _bufferedSamples = 0;
                Array.Clear(_ringBuffer, 0, _ringBuffer.Length);
            }
        }

        private void ReadLoop()
        {
            Stream stream = null;

            try
            {
                // Raw stdout bytes from FFmpeg; with f32le each sample takes 4 bytes.
                stream = _process?.StandardOutput?.BaseStream;
                if (stream == null)
                {
                    return;
                }

                byte[] raw = new byte[4096 * 8];
                int rawUsed = 0;

                while (_running && _process != null && !_process.HasExited)
                {
                    // Appends after any leftover bytes from the previous read.
                    int read = stream.Read(raw, rawUsed, raw.Length - rawUsed);
                    // Leaves when the pipe ends, or when StopRelay or a newer StartRelay has
                    // replaced _readerThread, so an old thread never feeds the new stream's
                    // buffer.
                    if (read <= 0 || Thread.CurrentThread != _readerThread)
                    {
                        break;
                    }

                    int totalBytes = rawUsed + read;
                    // Only whole 4-byte samples are converted. For example, 10 bytes in total
                    // gives 8 usable bytes (2 floats) and keeps 2 bytes for the next read.
                    int usableBytes = totalBytes - (totalBytes % 4);
                    if (usableBytes <= 0)
                    {
                        rawUsed = totalBytes;
                        continue;
                    }

                    int sampleCount = usableBytes / 4;
                    float[] samples = new float[sampleCount];
                    // Copies the bytes straight into floats; Buffer.BlockCopy uses the machine's
                    // byte order.
                    Buffer.BlockCopy(raw, 0, samples, 0, usableBytes);

                    if (sendDecodedSamplesDirectlyToStreamer)
                    {
                        AdmiraalIT.Video.Streamer.QueueExternalAudio(samples, sampleCount, channels);
                    }

                    EnqueueSamples(samples, sampleCount);

                    // Moves the partial trailing sample to the start of raw so the next read
                    // completes it.
                    rawUsed = totalBytes - usableBytes;
                    if (rawUsed > 0)
                    {
                        Buffer.BlockCopy(raw, usableBytes, raw, 0, rawUsed);
                    }
                }
            }
            catch (ThreadInterruptedException)
            {
            }
            catch (Exception exception)
            {
                // Failures are logged only while the relay is still meant to run, so errors caused
                // by stopping stay quiet.
                if (_running)
                {
                    UnityEngine.Debug.LogWarning("[FfmpegRtspAudioRelay] Read loop failed: " + exception.Message);
                }
            }
            finally
            {
                // Marks the relay as stopped however the loop ends, including when FFmpeg exits or
                // the stream closes, unless a newer reader thread has replaced this one.
                if (Thread.CurrentThread == _readerThread)
                {
                    _running = false;
                }
            }
        }

        /// <summary>
        /// Writes at the write index. When the buffer is full it first advances the read index,
        /// dropping the oldest sample, so playback stays at most one buffer length behind. With a
        /// full 192000-float buffer, a 1024-float block drops the oldest 1024 floats, about 10.7 ms
        /// of 48 kHz stereo.
        /// </summary>
        private void EnqueueSamples(float[] samples, int count)
        {
            if (samples == null || count <= 0)
            {
                return;
            }

            lock (_bufferLock)
            {
                for (int index = 0; index < count; index++)
                {
                    if (_bufferedSamples >= _ringBuffer.Length)
                    {
                        _readIndex = (_readIndex + 1) % _ringBuffer.Length;
                        _bufferedSamples--;
                    }

                    _ringBuffer[_writeIndex] = samples[index];
                    _writeIndex = (_writeIndex + 1) % _ringBuffer.Length;
                    _bufferedSamples++;
                }
            }
        }

        /// <summary>
        /// Keeps the last non-blank stderr line, trimmed, and logs it when verbose.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
            {
                return;
            }

            _lastStderrLine = e.Data.Trim();
            if (verboseLogging)
            {
                UnityEngine.Debug.Log("[FfmpegRtspAudioRelay] " + _lastStderrLine);
            }
        }

        private string BuildArguments(string rtspUrl)
        {
            // Double quotes become %22 so the URL cannot end the quoted -i argument early.
            string safeUrl = rtspUrl.Replace("\"", "%22");
            // -map 0:a:0? takes the first audio stream if one exists and -vn drops video. Raw
            // f32le at the configured channels and rate is written to stdout (pipe:1), which is
            // the layout ReadLoop parses.
            return $"-nostdin -loglevel warning -rtsp_transport tcp -i \"{safeUrl}\" -map 0:a:0? -vn -acodec pcm_f32le -ac {channels} -ar {sampleRate} -f f32le pipe:1";
        }

        /// <summary>
        /// Rooted paths are returned unchanged, and a relative one such as Tools/ffmpeg.exe is
        /// combined with the current working directory and normalized. Blank input yields an empty
        /// string, which StartRelay reports as not found.
        /// </summary>
        private static string ResolveExecutablePath(string configuredPath)
        {
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return string.Empty;
            }

            if (Path.IsPathRooted(configuredPath))
            {
                return configuredPath;
            }

            string projectDirectory = Directory.GetCurrentDirectory();
            return Path.GetFullPath(Path.Combine(projectDirectory, configuredPath));
        }

        /// <summary>
        /// Unhooks the stderr handler, kills the process if it is still alive and disposes it,
        /// swallowing errors from either step. It then clears _process, which makes ReadLoop's loop
        /// condition fail.
        /// </summary>
        private void SafeDisposeProcess()
        {
            if (_process == null)
            {
                return;
            }

            try
            {
                _process.ErrorDataReceived -= OnErrorDataReceived;
                if (!_process.HasExited)
                {
                    _process.Kill();
                }
            }
            catch { }

            try
            {
                _process.Dispose();
            }
            catch { }

            _process = null;
        }
    }
}

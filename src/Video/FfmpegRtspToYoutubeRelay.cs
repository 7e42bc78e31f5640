/*
 * Streams the rendered program output to an RTMP endpoint by piping raw RGBA frames into an
 * external FFmpeg process, which encodes H.264 video with silent AAC audio and sends FLV.
 * StartRelay clamps the settings, launches FFmpeg, starts a writer thread and starts a capture
 * coroutine. CaptureLoop requests asynchronous GPU readbacks of the program texture at the target
 * frame rate. OnReadbackComplete copies each readback into a pooled byte array and queues it, and
 * FrameWriterLoop writes queued frames to FFmpeg's stdin. The queue holds at most two frames and
 * drops the oldest, so a slow encoder loses frames instead of falling further behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using JalriTor.Highlights;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalriTor.Video
{
    [DisallowMultipleComponent]
    public class FfmpegRtspToYoutubeRelay : MonoBehaviour
    {
        /// <summary>
        /// A relative path is resolved against the process working directory by
        /// ResolveExecutablePath.
        /// </summary>
        [SerializeField] private string ffmpegExecutablePath = "Tools/ffmpeg.exe";
        [SerializeField] private bool verboseLogging = true;
        /// <summary>
        /// Limit on GPU readbacks requested but not yet completed; values below 1 act as 1.
        /// </summary>
        [SerializeField] private int maxInflightReadbacks = 2;

        private Process _process;
        private ProgramOutputProvider _programOutputProvider;
        private BinaryWriter _stdinWriter;
        private Coroutine _captureCoroutine;
        private int _width;
        private int _height;
        private int _fps;
        private float _captureIntervalSeconds;
        private float _nextCaptureTime;
        /// <summary>
        /// Incremented per request in CaptureLoop and decremented in OnReadbackComplete.
        /// </summary>
        private int _inflightReadbacks;
        /// <summary>
        /// Wakes the writer thread when a frame is queued or a stop is requested.
        /// </summary>
        private AutoResetEvent _frameAvailableEvent;
        private Thread _writerThread;
        private volatile bool _writerStopRequested;
        /// <summary>
        /// Size of one RGBA frame: width × height × 4, so 1280 × 720 gives 3,686,400 bytes.
        /// </summary>
        private int _frameByteCount;
        private int _droppedFrames;
        /// <summary>
        /// Pending frames beyond this count are discarded, oldest first.
        /// </summary>
        private const int MaxQueuedFrames = 2;
        private readonly object _frameQueueLock = new object();
        /// <summary>
        /// Frames waiting for the writer. The next queue holds spent arrays for reuse, and both are
        /// guarded by _frameQueueLock.
        /// </summary>
        private readonly Queue<byte[]> _pendingFrames = new Queue<byte[]>();
        private readonly Queue<byte[]> _availableFrameBuffers = new Queue<byte[]>();
        private string _currentInputUrl = string.Empty;
        private string _currentOutputUrl = string.Empty;
        private string _lastError = string.Empty;
        private string _lastStdErrLine = string.Empty;

        /// <summary>
        /// Follows the FFmpeg process itself, so it turns false as soon as FFmpeg exits, which also
        /// ends CaptureLoop.
        /// </summary>
        public bool IsRunning => _process != null && !_process.HasExited;
        public string CurrentInputUrl => _currentInputUrl;
        public string CurrentOutputUrl => _currentOutputUrl;
        public string LastError => _lastError;
        public string LastStdErrLine => _lastStdErrLine;

        /// <summary>
        /// Only supplied arguments replace current settings; a blank path or a null flag keeps the
        /// existing value.
        /// </summary>
        public void Configure(string executablePath = null, bool? verbose = null)
        {
            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                ffmpegExecutablePath = executablePath;
            }

            if (verbose.HasValue)
            {
                verboseLogging = verbose.Value;
            }
        }

        public bool StartRelay(
            ProgramOutputProvider programOutputProvider,
            string rtspUrl,
            string rtmpUrl,
            int width,
            int height,
            int fps,
            int videoBitrateKbps,
            int audioBitrateKbps,
            int keyframeIntervalSeconds)
        {
            if (string.IsNullOrWhiteSpace(rtspUrl) || string.IsNullOrWhiteSpace(rtmpUrl))
            {
                _lastError = "Missing RTSP input or RTMP output URL.";
                return false;
            }

            string executablePath = ResolveExecutablePath(ffmpegExecutablePath);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                _lastError = "FFmpeg executable not found: " + executablePath;
                UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] " + _lastError);
                return false;
            }

            // Any running relay is torn down before the new settings are stored.
            StopRelay();

            // Lower bounds and ranges for the encoder settings: a width of 0 becomes 320, fps 120
            // becomes 60, and a keyframe interval of 10 becomes 4.
            width = Mathf.Max(320, width);
            height = Mathf.Max(240, height);
            fps = Mathf.Clamp(fps, 5, 60);
            videoBitrateKbps = Mathf.Max(1000, videoBitrateKbps);
            audioBitrateKbps = Mathf.Max(64, audioBitrateKbps);
            keyframeIntervalSeconds = Mathf.Clamp(keyframeIntervalSeconds, 1, 4);

            ProgramOutputProvider programProvider = programOutputProvider;
            RenderTexture programTexture = programProvider != null ? programProvider.ProgramRenderTexture : null;
            if (programProvider == null || programTexture == null)
            {
                _lastError = "ProgramOutputProvider or ProgramRenderTexture missing.";
                return false;
            }

            _currentInputUrl = rtspUrl;
            _currentOutputUrl = rtmpUrl;
            _lastError = string.Empty;
            _lastStdErrLine = string.Empty;
            _programOutputProvider = programProvider;
            _width = width;
            _height = height;
            _fps = fps;
            // Seconds between captures, about 0.0333 at 30 fps.
            _captureIntervalSeconds = 1f / Mathf.Max(1, fps);
            // Zero lets the first eligible rendered frame be captured at once.
            _nextCaptureTime = 0f;
            _inflightReadbacks = 0;
            _frameByteCount = _width * _height * 4;
            _droppedFrames = 0;
            // Clears pooled arrays, so buffers sized for a previous resolution are not reused.
            ResetFrameQueues();

            string arguments = BuildArguments(
                rtspUrl,
                rtmpUrl,
                width,
                height,
                fps,
                videoBitrateKbps,
                audioBitrateKbps,
                keyframeIntervalSeconds);

            // Stdin carries the frames and stderr feeds OnErrorDataReceived; stdout is not
            // captured.
            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = false,
                CreateNoWindow = true
            };

            _process = new Process
            {
                StartInfo = info,
                EnableRaisingEvents = true
            };

            _process.ErrorDataReceived += OnErrorDataReceived;
            // Exited fires only because EnableRaisingEvents is set above.
            _process.Exited += OnProcessExited;

            try
            {
                if (!_process.Start())
                {
                    _lastError = "FFmpeg relay process did not start.";
                    SafeDisposeProcess();
                    return false;
                }

                _process.BeginErrorReadLine();
                // Wraps stdin so the writer thread can write whole frames as raw bytes.
                _stdinWriter = new BinaryWriter(_process.StandardInput.BaseStream);
                // The writer starts before capturing begins, so the first queued frames are
                // consumed right away.
                StartWriterThread();
                _captureCoroutine = StartCoroutine(CaptureLoop());
                if (verboseLogging)
                {
                    UnityEngine.Debug.Log($"[FfmpegRtspToYoutubeRelay] Started RTSP->RTMP relay. input={rtspUrl} output={RedactStreamKey(rtmpUrl)} profile={width}x{height}@{fps} v={videoBitrateKbps}k a={audioBitrateKbps}k gop={keyframeIntervalSeconds}s");
                }

                return true;
            }
            catch (Exception exception)
            {
                _lastError = exception.Message;
                UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] Failed to start FFmpeg relay: " + exception.Message);
                SafeDisposeProcess();
                return false;
            }
        }

        /// <summary>
        /// The order matters. The stop flag and the event wake the writer, stopping the coroutine
        /// ends new captures, and the writer gets up to 500 ms to finish. Only then is stdin
        /// flushed and closed, before the process is killed and disposed.
        /// </summary>
        public void StopRelay()
        {
            _currentInputUrl = string.Empty;
            _currentOutputUrl = string.Empty;
            _programOutputProvider = null;
            _writerStopRequested = true;
            _frameAvailableEvent?.Set();

            if (_captureCoroutine != null)
            {
                StopCoroutine(_captureCoroutine);
                _captureCoroutine = null;
            }

            // Readbacks still in flight complete later, and OnReadbackComplete ignores them
            // because IsRunning or _stdinWriter no longer holds.
            _inflightReadbacks = 0;

            if (_writerThread != null)
            {
                try
                {
                    if (!_writerThread.Join(500))
                    {
                        UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] FFmpeg frame writer did not stop cleanly within timeout.");
                    }
                }
                catch { }

                _writerThread = null;
            }

            try
            {
                _stdinWriter?.Flush();
            }
            catch { }

            try
            {
                _stdinWriter?.Close();
            }
            catch { }

            _stdinWriter = null;
            // Also discards frames that were still pending when the writer stopped.
            ResetFrameQueues();
            SafeDisposeProcess();
        }

        private void OnDisable()
        {
            StopRelay();
        }

        private void OnDestroy()
        {
            StopRelay();
        }

        private string BuildArguments(
            string rtspUrl,
            string rtmpUrl,
            int width,
            int height,
            int fps,
            int videoBitrateKbps,
            int audioBitrateKbps,
            int keyframeIntervalSeconds)
        {
            // Keyframe group length in frames, at least one second's worth: 30 fps × 2 s gives 60.
            int gop = Mathf.Max(fps * keyframeIntervalSeconds, fps);
            int bufferBitrate = videoBitrateKbps;
            int bufferBitrateK = videoBitrateKbps;
            int bufferSizeK = videoBitrateKbps * 2;
            string safeOutputUrl = rtmpUrl.Replace("\"", "%22");

            // Forces a keyframe whenever time t reaches the next multiple of the interval; -g,
            // -keyint_min and -sc_threshold 0 below keep the group length fixed.
            string forceKey = $"expr:gte(t,n_forced*{keyframeIntervalSeconds})";
            // Input 0 is raw RGBA at width×height and fps read from stdin, and input 1 is
            // generated 48 kHz stereo silence mapped as the audio track. Video is flipped
            // vertically and encoded with libx264 at a constant bitrate, with minimum, maximum and
            // target all videoBitrateKbps and a buffer of twice that. Audio timestamps are rebuilt
            // from the sample count, and the result is muxed as FLV to the quoted output URL.
            return
                "-loglevel warning " +
                $"-thread_queue_size 256 -f rawvideo -pix_fmt rgba -s {width}x{height} -framerate {fps} -i - " +
                "-f lavfi -i anullsrc=channel_layout=stereo:sample_rate=48000 " +
                "-map 0:v:0 -map 1:a:0 " +
                $"-r {fps} -fps_mode cfr " +
                "-vf vflip -c:v libx264 -preset veryfast -tune zerolatency -pix_fmt yuv420p " +
                "-x264-params \"nal-hrd=cbr:force-cfr=1:filler=1\" " +
                $"-g {gop} -keyint_min {gop} -sc_threshold 0 -force_key_frames \"{forceKey}\" " +
                $"-b:v {videoBitrateKbps}k -minrate {bufferBitrateK}k -maxrate {bufferBitrate}k -bufsize {bufferSizeK}k " +
                $"-c:a aac -b:a {audioBitrateKbps}k -ar 48000 -ac 2 " +
                "-af \"asetpts=N/SR/TB\" " +
                "-muxdelay 0 -muxpreload 0 -f flv \"" + safeOutputUrl + "\"";
        }

        private static string RedactStreamKey(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            int slash = url.LastIndexOf('/');
            return slash >= 0 ? url.Substring(0, slash + 1) + "***" : "***";
        }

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
        /// Keeps the last non-blank trimmed line for LastStdErrLine and for OnProcessExited,
        /// logging it when verbose.
        /// </summary>
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.Data))
            {
                return;
            }

            _lastStdErrLine = e.Data.Trim();
            if (verboseLogging)
            {
                UnityEngine.Debug.Log("[FfmpegRtspToYoutubeRelay] " + _lastStdErrLine);
            }
        }

        /// <summary>
        /// When FFmpeg exits, the last line it printed on stderr becomes LastError; an exit with no
        /// stderr output leaves LastError as it was.
        /// </summary>
        private void OnProcessExited(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(_lastStdErrLine))
            {
                _lastError = _lastStdErrLine;
            }

            if (verboseLogging)
            {
                UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] Relay process exited.");
            }
        }

        /// <summary>
        /// Unhooks both handlers before killing the process and swallows errors from a process that
        /// is already gone, then clears _process so IsRunning reads false.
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
                _process.Exited -= OnProcessExited;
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

        /// <summary>
        /// Each iteration waits for WaitForEndOfFrame, so it reads the finished frame. It skips a
        /// frame while the next capture time is still ahead, while the readback limit is reached,
        /// or while no created texture is available.
        /// </summary>
        private IEnumerator CaptureLoop()
        {
            while (IsRunning)
            {
                yield return new WaitForEndOfFrame();
                if (!IsRunning || _programOutputProvider == null)
                {
                    continue;
                }

                if (Time.unscaledTime < _nextCaptureTime)
                {
                    continue;
                }

                if (_inflightReadbacks >= Mathf.Max(1, maxInflightReadbacks))
                {
                    continue;
                }

                RenderTexture captureSource = GetCaptureSource();
                if (captureSource == null || !captureSource.IsCreated())
                {
                    continue;
                }

                // Advances by one interval to hold the frame rate, restarting from now if that
                // still lies in the past. At 30 fps, with next at 1.000 and now at 1.200, the
                // value 1.033 is still past, so next becomes 1.233.
                _nextCaptureTime += _captureIntervalSeconds;
                if (_nextCaptureTime < Time.unscaledTime)
                {
                    _nextCaptureTime = Time.unscaledTime + _captureIntervalSeconds;
                }

                _inflightReadbacks++;
                // Requests mip 0 as RGBA32, the rgba raw format FFmpeg was told to expect.
                AsyncGPUReadback.Request(captureSource, 0, TextureFormat.RGBA32, OnReadbackComplete);
            }
        }

        /// <summary>
        /// Frees the readback slot first, so failed or late results also release it. A result whose
        /// size differs from width × height × 4 is skipped, so a texture at another resolution
        /// sends nothing. Any exception while queueing stops the whole relay.
        /// </summary>
        private void OnReadbackComplete(AsyncGPUReadbackRequest request)
        {
            _inflightReadbacks = Mathf.Max(0, _inflightReadbacks - 1);
            if (!IsRunning || _stdinWriter == null)
            {
                return;
            }

            if (request.hasError)
            {
                UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] AsyncGPUReadback request failed.");
                return;
            }

            try
            {
                NativeArray<byte> data = request.GetData<byte>();
                if (data.Length != _frameByteCount)
                {
                    return;
                }

                byte[] frame = RentFrameBuffer();
                data.CopyTo(frame);
                EnqueueFrameForWriter(frame);
            }
            catch (Exception exception)
            {
                _lastError = exception.Message;
                UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] Failed queueing frame for FFmpeg stdin: " + exception.Message);
                StopRelay();
            }
        }

        /// <summary>
        /// Clears the stop flag and creates a new wake event for each start.
        /// </summary>
        private void StartWriterThread()
        {
            _writerStopRequested = false;
            _frameAvailableEvent = new AutoResetEvent(false);
            _writerThread = new Thread(FrameWriterLoop)
            {
                IsBackground = true,
                Name = "JalriTor FFmpeg Frame Writer"
            };
            _writerThread.Start();
        }

        /// <summary>
        /// Waits up to 100 ms for a signal when the queue is empty, so a missed signal delays only
        /// that long. A write failure sets the stop flag and ends the loop. The frame's array goes
        /// back to the pool whether or not the write succeeded.
        /// </summary>
        private void FrameWriterLoop()
        {
            while (!_writerStopRequested)
            {
                byte[] frame = DequeueFrameForWriter();
                if (frame == null)
                {
                    _frameAvailableEvent?.WaitOne(100);
                    continue;
                }

                try
                {
                    _stdinWriter?.Write(frame, 0, frame.Length);
                }
                catch (Exception exception)
                {
                    _lastError = exception.Message;
                    UnityEngine.Debug.LogWarning("[FfmpegRtspToYoutubeRelay] Failed writing frame to FFmpeg stdin: " + exception.Message);
                    _writerStopRequested = true;
                }
                finally
                {
                    ReturnFrameBuffer(frame);
                }
            }

            try
            {
                _stdinWriter?.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Reuses a pooled array when one exists, otherwise allocates one of the current frame
        /// size.
        /// </summary>
        private byte[] RentFrameBuffer()
        {
            lock (_frameQueueLock)
            {
                if (_availableFrameBuffers.Count > 0)
                {
                    return _availableFrameBuffers.Dequeue();
                }
            }

            return new byte[_frameByteCount];
        }

        /// <summary>
        /// Arrays of another size, such as those left from an earlier resolution, are dropped
        /// instead of pooled.
        /// </summary>
        private void ReturnFrameBuffer(byte[] frame)
        {
            if (frame == null || frame.Length != _frameByteCount)
            {
                return;
            }

            lock (_frameQueueLock)
            {
                _availableFrameBuffers.Enqueue(frame);
            }
        }

        /// <summary>
        /// Removes waiting frames until fewer than MaxQueuedFrames remain, counting each in
        /// _droppedFrames, so with two frames waiting the older one is dropped. The last dropped
        /// array is returned to the pool, and the event is set outside the lock.
        /// </summary>
        private void EnqueueFrameForWriter(byte[] frame)
        {
            byte[] droppedFrame = null;
            lock (_frameQueueLock)
            {
                while (_pendingFrames.Count >= MaxQueuedFrames)
                {
                    droppedFrame = _pendingFrames.Dequeue();
                    _droppedFrames++;
                }

                _pendingFrames.Enqueue(frame);
            }

            if (droppedFrame != null)
            {
                ReturnFrameBuffer(droppedFrame);
            }

            _frameAvailableEvent?.Set();
        }

        private byte[] DequeueFrameForWriter()
        {
            lock (_frameQueueLock)
            {
                return _pendingFrames.Count > 0
                    ? _pendingFrames.Dequeue()
                    : null;
            }
        }

        private void ResetFrameQueues()
        {
            lock (_frameQueueLock)
            {
                _pendingFrames.Clear();
                _availableFrameBuffers.Clear();
            }
        }

        /// <summary>
        /// Prefers the frame returned by PrepareFrameForExternalCapture and falls back to
        /// ProgramRenderTexture when that is null.
        /// </summary>
        private RenderTexture GetCaptureSource()
        {
            if (_programOutputProvider == null)
            {
                return null;
            }

            RenderTexture preparedFrame = _programOutputProvider.PrepareFrameForExternalCapture();
            if (preparedFrame != null)
            {
                return preparedFrame;
            }

            return _programOutputProvider.ProgramRenderTexture;
        }
    }
}

// Stand-in for the streamer plug-in (AdmiraalIT.Video.Streamer): it hands the frames it is given on
// to ffmpeg, which encodes them and pushes them as FLV to the RTMP address. Video goes as raw RGBA
// frames over ffmpeg's standard input at the set frame rate (black until a frame is captured; there
// is no screen to grab), audio queued with QueueExternalAudio as 48 kHz stereo float PCM over a
// loopback socket (silence when none). The status follows the ffmpeg process. It pushes only to a
// loopback address: a push for YouTube's ingest host (as the services' YouTube stand-in names it) goes
// to this machine at the same port.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace AdmiraalIT.Video
{
    public enum ConnectionState { Idle, Connecting, Connected, Disconnected, Error }

    public struct StreamerStatus
    {
        public ConnectionState connection_state;
        // Bits per second of the encoded output, as ffmpeg reports it.
        public double bitrate;
    }

    public class Streamer : MonoBehaviour
    {
        private const int AudioRate = 48000;
        private const string YouTubeIngestHost = "a.rtmp.youtube.com";
        private static readonly object s_AudioLock = new object();
        private static readonly Queue<float> s_Audio = new Queue<float>();

        // Empty: the JALRITOR_FFMPEG environment variable, else /usr/bin/ffmpeg.
        public string ffmpegPath = "";
        public string serverAddress = "";
        public string resolution = "1280x720";
        public int framerate = 30;
        public int KeyframeInterval = 2;
        public int videoBitrate = 2500000;
        public int audioBitrate = 128000;
        public bool vFlip;
        public bool useRenderPipeline;
        public bool externalCaptureOnly;
        public bool trustRenderPipelineSourceOrientation = true;
        public bool controlRenderPipelineFlipInUnity;
        public bool invertRenderPipelineBlitY;

        private readonly object _frameLock = new object();
        private Process _process;
        private TcpListener _audioListener;
        private Thread _videoThread;
        private Thread _audioThread;
        private Thread _logThread;
        private volatile bool _running;
        private volatile ConnectionState _state = ConnectionState.Idle;
        private double _bitrate;
        private int _width;
        private int _height;
        private int _fps;
        private byte[] _frame;
        private byte[] _captureBuffer;

        /// <summary>
        /// Takes interleaved samples at 48 kHz; mono is doubled, channels past two are dropped. At most
        /// two seconds wait; older samples are dropped.
        /// </summary>
        public static void QueueExternalAudio(float[] samples, int sampleCount, int channels)
        {
            if (samples == null || channels <= 0)
                return;

            int count = Math.Min(sampleCount, samples.Length);
            lock (s_AudioLock)
            {
                for (int i = 0; i + channels <= count; i += channels)
                {
                    s_Audio.Enqueue(samples[i]);
                    s_Audio.Enqueue(samples[channels > 1 ? i + 1 : i]);
                }

                while (s_Audio.Count > AudioRate * 2 * 2)
                    s_Audio.Dequeue();
            }
        }

        public bool IsStreaming()
        {
            return _running;
        }

        public StreamerStatus GetStatus()
        {
            return new StreamerStatus
            {
                connection_state = _state,
                bitrate = _state == ConnectionState.Connected ? _bitrate : 0
            };
        }

        public void StartStreaming()
        {
            if (_running)
                return;

            string[] size = (resolution ?? string.Empty).ToLowerInvariant().Split('x');
            if (size.Length != 2 || !int.TryParse(size[0], out _width) || !int.TryParse(size[1], out _height) || _width <= 0 || _height <= 0)
            {
                Fail("Bad resolution: " + resolution);
                return;
            }

            string url = (serverAddress ?? string.Empty).Trim();
            // A push for YouTube's ingest host goes to this machine at the same port and path; the name is never resolved.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && uri.Host.Equals(YouTubeIngestHost, StringComparison.OrdinalIgnoreCase))
                url = new UriBuilder(uri) { Host = "127.0.0.1" }.Uri.ToString();
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !uri.IsLoopback)
            {
                Fail("The stand-in streams only to a loopback address: " + url);
                return;
            }

            StopStreaming();
            _fps = Mathf.Clamp(framerate, 1, 120);
            _frame = new byte[_width * _height * 4];
            _captureBuffer = new byte[_frame.Length];
            _bitrate = 0;
            lock (s_AudioLock)
                s_Audio.Clear();

            _audioListener = new TcpListener(IPAddress.Loopback, 0);
            _audioListener.Start();
            int audioPort = ((IPEndPoint)_audioListener.LocalEndpoint).Port;
            int gop = Mathf.Max(1, _fps * Mathf.Max(1, KeyframeInterval));

            var info = new ProcessStartInfo(ResolveFfmpegPath())
            {
                RedirectStandardInput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            string args =
                "-hide_banner -loglevel error -nostats -progress pipe:2 " +
                $"-thread_queue_size 512 -f rawvideo -pix_fmt rgba -s {_width}x{_height} -framerate {_fps} -i - " +
                $"-thread_queue_size 512 -f f32le -ar {AudioRate} -ac 2 -i tcp://127.0.0.1:{audioPort} " +
                "-map 0:v -map 1:a -c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p " +
                $"-b:v {videoBitrate} -maxrate {videoBitrate} -bufsize {videoBitrate * 2L} -g {gop} -keyint_min {gop} " +
                $"-c:a aac -b:a {audioBitrate} -ar {AudioRate} -f flv -flvflags no_duration_filesize";
            foreach (string arg in args.Split(' '))
                info.ArgumentList.Add(arg);
            info.ArgumentList.Add(url);

            try
            {
                _process = Process.Start(info);
            }
            catch (Exception ex)
            {
                _audioListener.Stop();
                _audioListener = null;
                Fail("Could not start ffmpeg: " + ex.Message);
                return;
            }

            _running = true;
            _state = ConnectionState.Connecting;
            Process process = _process;
            _videoThread = new Thread(() => VideoLoop(process.StandardInput.BaseStream)) { IsBackground = true };
            _audioThread = new Thread(() => AudioLoop(_audioListener)) { IsBackground = true };
            _logThread = new Thread(() => LogLoop(process)) { IsBackground = true };
            _videoThread.Start();
            _audioThread.Start();
            _logThread.Start();
            Debug.Log($"[Streamer] ffmpeg pushing {_width}x{_height}@{_fps} to {url}");
        }

        public void StopStreaming()
        {
            Process process = _process;
            if (process == null)
                return;

            bool wasRunning = _running;
            _running = false;
            _process = null;
            _videoThread?.Join(1000);
            _audioThread?.Join(1000);
            try
            {
                process.StandardInput.Close();
            }
            catch
            {
            }

            _audioListener?.Stop();
            _audioListener = null;
            if (!process.WaitForExit(5000))
            {
                try
                {
                    process.Kill();
                }
                catch
                {
                }
            }

            _logThread?.Join(1000);
            process.Dispose();
            if (wasRunning)
                _state = ConnectionState.Disconnected;
        }

        /// <summary>
        /// Reads the texture as the GPU holds it and keeps it, scaled to the stream size, as the frame to send.
        /// </summary>
        public void Capture(RenderTexture source)
        {
            if (!_running || source == null)
                return;

            int sw = source.width;
            int sh = source.height;
            Color32[] pixels = source.Pixels;

            // Texture rows run bottom-up and ffmpeg's top-down, so rows are turned unless vFlip is set.
            for (int y = 0; y < _height; y++)
            {
                int sy = y * sh / _height;
                int row = (vFlip ? sy : sh - 1 - sy) * sw;
                int o = y * _width * 4;
                if (sw == _width)
                {
                    MemoryMarshal.AsBytes(pixels.AsSpan(row, sw)).CopyTo(_captureBuffer.AsSpan(o));
                    continue;
                }

                for (int x = 0; x < _width; x++, o += 4)
                {
                    Color32 c = pixels[row + x * sw / _width];
                    _captureBuffer[o] = c.r;
                    _captureBuffer[o + 1] = c.g;
                    _captureBuffer[o + 2] = c.b;
                    _captureBuffer[o + 3] = c.a;
                }
            }

            lock (_frameLock)
                Buffer.BlockCopy(_captureBuffer, 0, _frame, 0, _frame.Length);
        }

        private void VideoLoop(Stream input)
        {
            byte[] send = new byte[_frame.Length];
            var clock = Stopwatch.StartNew();
            long sent = 0;
            try
            {
                while (_running)
                {
                    long wait = sent * 1000 / _fps - clock.ElapsedMilliseconds;
                    if (wait > 0)
                    {
                        Thread.Sleep((int)Math.Min(wait, 100));
                        continue;
                    }

                    lock (_frameLock)
                        Buffer.BlockCopy(_frame, 0, send, 0, send.Length);
                    input.Write(send, 0, send.Length);
                    input.Flush();
                    sent++;
                }
            }
            catch (Exception)
            {
                // ffmpeg closed its input.
            }
        }

        private void AudioLoop(TcpListener listener)
        {
            const int chunk = AudioRate / 50;
            float[] samples = new float[chunk * 2];
            byte[] bytes = new byte[samples.Length * 4];
            try
            {
                while (_running && !listener.Pending())
                    Thread.Sleep(10);
                if (!_running)
                    return;

                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    var clock = Stopwatch.StartNew();
                    long sentFrames = 0;
                    while (_running)
                    {
                        long wait = sentFrames * 1000 / AudioRate - clock.ElapsedMilliseconds;
                        if (wait > 0)
                        {
                            Thread.Sleep((int)Math.Min(wait, 100));
                            continue;
                        }

                        lock (s_AudioLock)
                        {
                            for (int i = 0; i < samples.Length; i++)
                                samples[i] = s_Audio.Count > 0 ? s_Audio.Dequeue() : 0f;
                        }

                        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
                        stream.Write(bytes, 0, bytes.Length);
                        sentFrames += chunk;
                    }
                }
            }
            catch (Exception)
            {
                // ffmpeg closed the audio input.
            }
        }

        private void LogLoop(Process process)
        {
            try
            {
                string line;
                while ((line = process.StandardError.ReadLine()) != null)
                {
                    if (line.StartsWith("bitrate=", StringComparison.Ordinal))
                    {
                        string value = line.Substring(8).Replace("kbits/s", string.Empty).Trim();
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double kbps))
                            _bitrate = kbps * 1000;
                    }
                    else if (line.StartsWith("total_size=", StringComparison.Ordinal))
                    {
                        // Output bytes mean the RTMP connection is open and taking data.
                        if (long.TryParse(line.Substring(11), out long bytes) && bytes > 0 && _running)
                            _state = ConnectionState.Connected;
                    }
                    else if (!Regex.IsMatch(line, "^[a-z0-9_]+="))
                    {
                        Debug.Log("[Streamer] ffmpeg: " + line);
                    }
                }

                process.WaitForExit();
                if (_running && _process == process)
                {
                    _running = false;
                    _state = ConnectionState.Error;
                    Debug.LogError("[Streamer] ffmpeg exited with code " + process.ExitCode);
                }
            }
            catch (Exception)
            {
            }
        }

        private string ResolveFfmpegPath()
        {
            if (!string.IsNullOrWhiteSpace(ffmpegPath))
                return ffmpegPath;

            string fromEnv = Environment.GetEnvironmentVariable("JALRITOR_FFMPEG");
            return string.IsNullOrWhiteSpace(fromEnv) ? "/usr/bin/ffmpeg" : fromEnv;
        }

        private void Fail(string message)
        {
            _state = ConnectionState.Error;
            Debug.LogError("[Streamer] " + message);
        }

        private void OnDestroy()
        {
            StopStreaming();
        }

        private void OnApplicationQuit()
        {
            StopStreaming();
        }
    }
}

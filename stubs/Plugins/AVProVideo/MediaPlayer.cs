// Stand-in for the AVPro Video plug-in's MediaPlayer: a plain player that keeps the opened path,
// play/pause/seek state and a clock driven by the engine's frame time, raises its events, reports
// the duration (read with ffprobe for a local file or loopback URL) and gives a blank texture of the
// video size. It decodes and draws nothing.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using Debug = UnityEngine.Debug;

namespace RenderHeads.Media.AVProVideo
{
    /// <summary>
    /// Unlike the AVPro Video MediaPlayer, which plays remote streams and decodes real frames, this
    /// player opens only an existing local file or a loopback URL, and it raises FirstFrameReady
    /// straight after ReadyToPlay with no frame decoded. AudioMuted, PlatformOptionsWindows and the
    /// AudioSource given to SetAudioSource are stored but never used, so they have no effect here.
    /// </summary>
    public enum MediaPathType { AbsolutePathOrURL }

    public enum ErrorCode { None, LoadFailed }

    public class MediaPlayerEvent : UnityEvent<MediaPlayer, MediaPlayerEvent.EventType, ErrorCode>
    {
        public enum EventType { MetaDataReady, ReadyToPlay, Started, FirstFrameReady, FinishedPlaying, Closing, Error, Stalled, Unstalled }
    }

    public interface IMediaControl
    {
        bool IsPlaying();
        void Seek(double time);
        double GetCurrentTime();
    }

    public interface IMediaInfo
    {
        double GetDuration();
    }

    public interface ITextureProducer
    {
        Texture GetTexture();
    }

    public class Windows
    {
        public enum VideoApi { DirectShow }
    }

    public class MediaPlayer : MonoBehaviour, IMediaControl, IMediaInfo, ITextureProducer
    {
        public class OptionsWindows
        {
            public Windows.VideoApi videoApi;
        }

        private class Probe
        {
            public bool ok;
            public double duration;
            public int width;
            public int height;
        }

        /// <summary>
        /// A fixed path. Where ffprobe is not installed there, opening still succeeds with duration
        /// 0, so the clock never finishes and Seek is not clamped.
        /// </summary>
        private const string FfprobePath = "/usr/bin/ffprobe";

        public bool AutoOpen = true;
        public bool AutoStart = true;
        public bool Loop;
        public bool AudioMuted;
        public MediaPlayerEvent Events = new MediaPlayerEvent();
        public OptionsWindows PlatformOptionsWindows = new OptionsWindows();

        private AudioSource _audioSource;
        private string _path = string.Empty;
        private Task<Probe> _opening;
        private bool _playOnOpen;
        private bool _opened;
        private bool _playing;
        private double _time;
        private double _duration;
        private Texture2D _texture;

        public IMediaControl Control => this;
        public IMediaInfo Info => this;
        public ITextureProducer TextureProducer => this;
        public bool MediaOpened => _opened;

        public bool OpenMedia(MediaPathType pathType, string path, bool autoPlay = true)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            CloseMedia();
            _path = path.Trim();
            _playOnOpen = autoPlay;
            string target = _path;
            _opening = Task.Run(() => ProbeMedia(target));
            return true;
        }

        public void CloseMedia()
        {
            if (!_opened && _opening == null)
                return;

            Events.Invoke(this, MediaPlayerEvent.EventType.Closing, ErrorCode.None);
            _opening = null;
            _opened = false;
            _playing = false;
            _time = 0;
            _duration = 0;
            _path = string.Empty;
            if (_texture != null)
                Destroy(_texture);
            _texture = null;
        }

        public void Play()
        {
            if (!_opened)
            {
                _playOnOpen = _opening != null;
                return;
            }

            if (_playing)
                return;

            if (_duration > 0 && _time >= _duration)
                _time = 0;

            _playing = true;
            Events.Invoke(this, MediaPlayerEvent.EventType.Started, ErrorCode.None);
        }

        public void Pause()
        {
            _playOnOpen = false;
            _playing = false;
        }

        public void Stop()
        {
            Pause();
        }

        public void SetAudioSource(AudioSource source)
        {
            _audioSource = source;
        }

        bool IMediaControl.IsPlaying() => _playing;

        void IMediaControl.Seek(double time)
        {
            _time = Math.Max(0, _duration > 0 ? Math.Min(time, _duration) : time);
        }

        double IMediaControl.GetCurrentTime() => _time;

        double IMediaInfo.GetDuration() => _duration;

        Texture ITextureProducer.GetTexture() => _opened ? _texture : null;

        private void Update()
        {
            if (_opening != null && _opening.IsCompleted)
                FinishOpening();

            if (!_playing)
                return;

            _time += Time.unscaledDeltaTime;
            if (_duration <= 0 || _time < _duration)
                return;

            if (Loop)
            {
                _time = 0;
                return;
            }

            _time = _duration;
            _playing = false;
            Events.Invoke(this, MediaPlayerEvent.EventType.FinishedPlaying, ErrorCode.None);
        }

        private void OnDestroy()
        {
            CloseMedia();
        }

        private void FinishOpening()
        {
            Probe probe = _opening.Result;
            _opening = null;
            if (!probe.ok)
            {
                Debug.LogWarning("[AVPro stand-in] Could not open " + _path);
                _path = string.Empty;
                Events.Invoke(this, MediaPlayerEvent.EventType.Error, ErrorCode.LoadFailed);
                return;
            }

            _opened = true;
            _duration = probe.duration;
            _time = 0;
            // A probe that reports no size gives a blank 1280x720 texture.
            _texture = new Texture2D(probe.width > 0 ? probe.width : 1280, probe.height > 0 ? probe.height : 720);
            Events.Invoke(this, MediaPlayerEvent.EventType.MetaDataReady, ErrorCode.None);
            Events.Invoke(this, MediaPlayerEvent.EventType.ReadyToPlay, ErrorCode.None);
            if (_playOnOpen)
                Play();
            if (_opened)
                Events.Invoke(this, MediaPlayerEvent.EventType.FirstFrameReady, ErrorCode.None);
        }

        /// <summary>
        /// Local files and loopback URLs only: the stand-in reaches no other host.
        /// </summary>
        private static Probe ProbeMedia(string path)
        {
            var probe = new Probe();
            string local = path.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(path).LocalPath : path;
            bool isFile = File.Exists(local);
            // A remote address fails here with LoadFailed, where the real plug-in would try to
            // open it.
            if (!isFile && !IsLoopbackUrl(path))
                return probe;

            probe.ok = true;
            if (!File.Exists(FfprobePath))
                return probe;

            try
            {
                var info = new ProcessStartInfo(FfprobePath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false
                };
                foreach (string arg in new[] { "-v", "error", "-select_streams", "v:0", "-show_entries", "stream=width,height:format=duration", "-of", "default=noprint_wrappers=1", isFile ? local : path })
                    info.ArgumentList.Add(arg);

                using (Process process = Process.Start(info))
                {
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(10000))
                    {
                        process.Kill();
                        return probe;
                    }

                    probe.ok = process.ExitCode == 0;
                    foreach (string line in output.Result.Split('\n'))
                    {
                        string[] kv = line.Trim().Split('=', 2);
                        if (kv.Length != 2)
                            continue;
                        double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
                        if (kv[0] == "duration") probe.duration = value;
                        else if (kv[0] == "width") probe.width = (int)value;
                        else if (kv[0] == "height") probe.height = (int)value;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AVPro stand-in] ffprobe failed: " + ex.Message);
            }

            return probe;
        }

        private static bool IsLoopbackUrl(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) && !uri.IsFile && uri.IsLoopback;
        }
    }
}

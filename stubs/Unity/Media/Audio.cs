// Engine stand-in for audio: AudioClip holds samples, AudioSource holds its play state (nothing is heard),
// AudioSettings holds the configuration, and Microphone is a plain device: the names in JALRITOR_MIC_DEVICES
// (separated by ';'), else "Stand-in Microphone"; a recording is a clip of silence whose position moves with real time.
// The audio thread's filter pass: OnAudioFilterRead on the components of an object with an enabled AudioSource
// gets that source's output in blocks of 1024 stereo frames as real time passes; nothing is mixed, so it is silence.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public delegate void PCMSetPositionCallback(int position);

        private float[] m_Data;
        private bool m_Stream;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        internal float length => (float)samples / frequency;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => Create(name, lengthSamples, channels, frequency, stream, null, null);

        // A streamed clip takes its samples from the reader as it plays; there is no mix here to ask for them.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be above zero.");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Stream = stream,
                m_Data = stream ? null : new float[lengthSamples * channels]
            };
        }

        // Reads data.Length interleaved samples from the frame offsetSamples on, wrapping at the clip's end.
        public bool GetData(float[] data, int offsetSamples)
        {
            if (m_Stream || data == null) return false;
            int start = ((offsetSamples % samples) + samples) % samples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = m_Data[(start + i) % m_Data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private bool m_Playing;
        private long m_StartedAt;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        // Playing from Play until Stop, or until the clip's end when not looping.
        public bool isPlaying => m_Playing && clip != null
            && (loop || Stopwatch.GetElapsedTime(m_StartedAt).TotalSeconds < clip.length);

        public void Play()
        {
            m_Playing = clip != null;
            m_StartedAt = Stopwatch.GetTimestamp();
        }

        public void Stop() => m_Playing = false;
    }

    public struct AudioConfiguration
    {
        public int sampleRate;
    }

    public static class AudioSettings
    {
        private static AudioConfiguration s_Config = new AudioConfiguration { sampleRate = 48000 };

        public static AudioConfiguration GetConfiguration() => s_Config;

        public static bool Reset(AudioConfiguration config)
        {
            if (config.sampleRate <= 0) return false;
            s_Config = config;
            return true;
        }
    }

    public static class Microphone
    {
        private sealed class Recording
        {
            public AudioClip clip;
            public bool loop;
            public long startedAt;
        }

        private static readonly Dictionary<string, Recording> s_Recordings = new Dictionary<string, Recording>();

        public static string[] devices
        {
            get
            {
                string names = Environment.GetEnvironmentVariable("JALRITOR_MIC_DEVICES");
                string[] list = (names ?? "").Split(';').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
                return list.Length > 0 ? list : new[] { "Stand-in Microphone" };
            }
        }

        // A null or empty name is the default device, the first one.
        private static string Resolve(string deviceName)
            => string.IsNullOrEmpty(deviceName) ? devices[0] : devices.FirstOrDefault(d => d == deviceName);

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null)
            {
                Debug.LogError("Starting Microphone failed: no device named " + deviceName);
                return null;
            }
            var clip = AudioClip.Create(device, lengthSec * frequency, 1, frequency, false);
            s_Recordings[device] = new Recording { clip = clip, loop = loop, startedAt = Stopwatch.GetTimestamp() };
            return clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null) s_Recordings.Remove(device);
        }

        public static bool IsRecording(string deviceName)
        {
            Recording r = Find(deviceName);
            return r != null && (r.loop || Written(r) < r.clip.samples);
        }

        // The frame the device is writing: real time since Start at the clip's frequency, wrapping when looping.
        public static int GetPosition(string deviceName)
        {
            Recording r = Find(deviceName);
            if (r == null) return 0;
            long written = Written(r);
            return (int)(r.loop ? written % r.clip.samples : Math.Min(written, r.clip.samples));
        }

        // Zero for both means the device takes any rate.
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = 0;
            maxFreq = 0;
        }

        private static Recording Find(string deviceName)
        {
            string device = Resolve(deviceName);
            return device != null && s_Recordings.TryGetValue(device, out Recording r) ? r : null;
        }

        private static long Written(Recording r)
            => (long)(Stopwatch.GetElapsedTime(r.startedAt).TotalSeconds * r.clip.frequency);
    }

    // The audio thread: each frame the loop hands it the enabled sources' filters, and it calls them as real time passes.
    internal static class AudioMix
    {
        private const int Frames = 1024, Channels = 2;
        private static (MonoBehaviour, MethodInfo)[] s_Filters = Array.Empty<(MonoBehaviour, MethodInfo)>();
        private static Thread s_Thread;

        internal static void SetSources(IEnumerable<AudioSource> sources)
        {
            s_Filters = sources.SelectMany(s => s.GetComponents<MonoBehaviour>()).Where(mb => mb.enabled)
                .Select(mb => (mb, mb.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)))
                .Where(f => f.Item2 != null).ToArray();
            if (s_Filters.Length == 0 || s_Thread != null) return;
            s_Thread = new Thread(Run) { IsBackground = true, Name = "Audio" };
            s_Thread.Start();
        }

        private static void Run()
        {
            double period = (double)Frames / AudioSettings.GetConfiguration().sampleRate, next = 0;
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // After a stall at most a second is caught up.
                next = Math.Max(next + period, clock.Elapsed.TotalSeconds - 1);
                int wait = (int)((next - clock.Elapsed.TotalSeconds) * 1000);
                if (wait > 0) Thread.Sleep(wait);
                foreach ((MonoBehaviour mb, MethodInfo m) in s_Filters)
                    try { m.Invoke(mb, new object[] { new float[Frames * Channels], Channels }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            }
        }
    }
}

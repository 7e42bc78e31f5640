/*
 * Starts one or more microphone devices recording into looping AudioClips, optionally plays each
 * through its own AudioSource in the Unity mix, and periodically reads recorded samples to track a
 * peak level for diagnostics. StartCapture picks devices from the preferred list, then the single
 * preferred name, else the first available device. It stops any earlier capture, starts each
 * device, then launches two coroutines: one waits for recording to begin before assigning clips to
 * sources, the other pumps samples at a fixed real-time interval. StopCapture, also run on
 * disable, halts both coroutines, the sources and the devices, and empties the capture list. The
 * serialized runtime* fields are refreshed every frame in Update so they can be watched in the
 * Inspector.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace JalriTor.UI.Broadcast
{
    public class MicrophoneCaptureController : MonoBehaviour
    {
        /// <summary>
        /// Name of the child object that groups the per-device AudioSources; several methods look
        /// it up with transform.Find.
        /// </summary>
        private const string MicAudioRootName = "MicCaptureAudioSources";

        [SerializeField] private string preferredDeviceName = "";
        /// <summary>
        /// Ordered device choices; ResolveDevicesToUse tries these before preferredDeviceName.
        /// </summary>
        [SerializeField] private List<string> preferredDeviceNames = new List<string>();
        [SerializeField] private bool loopRecording = true;
        /// <summary>
        /// Length of each device's ring-buffer clip; StartCapture raises values below 1 to 1
        /// second.
        /// </summary>
        [SerializeField] private int recordingLengthSeconds = 10;
        [SerializeField] private int preferredSampleRate = 48000;

        [Header("Mic")]
        [SerializeField] private AudioSource targetAudioSource;

        [Header("Playback")]
        [SerializeField] private bool playOnStartCapture = true;
        [SerializeField, Range(0f, 1f)] private float playbackVolume = 1f;
        [SerializeField] private bool includeMicInUnityMix = true;
        /// <summary>
        /// When true, clips always loop, whatever loopRecording says.
        /// </summary>
        [SerializeField] private bool forceLoopForLiveStreaming = true;
        /// <summary>
        /// PumpMicrophoneSamplesLoop clamps this to 0.005–0.05 seconds.
        /// </summary>
        [SerializeField] private float samplePumpIntervalSeconds = 0.01f;
        /// <summary>
        /// Distance kept behind the device's write position when reading; at 48000 Hz, 40 ms is
        /// 1920 samples.
        /// </summary>
        [SerializeField] private float captureSafetyMilliseconds = 40f;

        [Header("Runtime Diagnostics")]
        [SerializeField] private bool runtimeMicActive;
        [SerializeField] private int runtimeActiveCaptureCount;
        [SerializeField] private string runtimeSelectedDevices = "";
        [SerializeField] private string runtimeActiveDevices = "";
        [SerializeField] private string runtimeLastStartAttempt = "";
        [SerializeField] private string runtimeLastStatus = "";
        [SerializeField] private int runtimeMicRootChildCount;
        [SerializeField] private float runtimeClipPeakLevel;
        [SerializeField] private int runtimeLastMicPosition;
        [SerializeField] private int runtimeSamplesReadThisFrame;

        /// <summary>
        /// One entry per successfully started device; empty whenever capture is stopped.
        /// </summary>
        private readonly List<MicCaptureInstance> _activeCaptures = new List<MicCaptureInstance>();
        private Coroutine _startRoutine;
        private Coroutine _samplePumpRoutine;

        /// <summary>
        /// Per-device state. A lastSamplePosition of -1 means no read has happened yet, so the
        /// first pump only records a baseline.
        /// </summary>
        private class MicCaptureInstance
        {
            public string deviceName;
            public AudioClip clip;
            public AudioSource audioSource;
            public float[] sampleBuffer;
            public bool isLoopingCapture;
            public int lastSamplePosition = -1;
        }

        public bool IsMicActive { get; private set; }

        /// <summary>
        /// Comma-joined names of the active captures, or empty when nothing is capturing.
        /// </summary>
        public string ActiveDeviceName
        {
            get
            {
                if (_activeCaptures.Count <= 0)
                {
                    return string.Empty;
                }

                return string.Join(", ", GetActiveDeviceNames());
            }
        }

        public string[] AvailableDevices => Microphone.devices;

        private void Awake()
        {
            EnsureLegacyAudioSource();
            RefreshRuntimeDiagnostics("Awake");
        }

        /// <summary>
        /// Releases the devices whenever the component is disabled, which also happens before it is
        /// destroyed.
        /// </summary>
        private void OnDisable()
        {
            StopCapture();
        }

        public void SetPreferredDevice(string deviceName)
        {
            // Replaces the whole list with this single entry; a null or blank name leaves the list
            // empty.
            preferredDeviceName = deviceName ?? string.Empty;
            preferredDeviceNames = new List<string>();
            if (!string.IsNullOrWhiteSpace(preferredDeviceName))
            {
                preferredDeviceNames.Add(preferredDeviceName);
            }
        }

        /// <summary>
        /// Duplicates are dropped here with case-sensitive comparison, while TryAddDevice later
        /// matches real devices case-insensitively. The first kept entry also becomes
        /// preferredDeviceName.
        /// </summary>
        public void SetPreferredDevices(IEnumerable<string> deviceNames)
        {
            preferredDeviceNames = new List<string>();
            if (deviceNames != null)
            {
                foreach (var deviceName in deviceNames)
                {
                    if (!string.IsNullOrWhiteSpace(deviceName) && !preferredDeviceNames.Contains(deviceName))
                    {
                        preferredDeviceNames.Add(deviceName);
                    }
                }
            }

            preferredDeviceName = preferredDeviceNames.Count > 0 ? preferredDeviceNames[0] : string.Empty;
        }

        public string[] GetActiveDeviceNames()
        {
            var names = new List<string>();
            for (var i = 0; i < _activeCaptures.Count; i++)
            {
                if (_activeCaptures[i] == null || string.IsNullOrWhiteSpace(_activeCaptures[i].deviceName))
                {
                    continue;
                }

                names.Add(_activeCaptures[i].deviceName);
            }

            return names.ToArray();
        }

        public bool StartCapture()
        {
            // Returns true without restarting, so changed device preferences take effect only
            // after StopCapture followed by StartCapture.
            if (IsMicActive)
            {
                SetRuntimeStatus("Already active on: " + ActiveDeviceName);
                Debug.Log("[MicrophoneCaptureController] StartCapture skipped; already active on: " + ActiveDeviceName);
                return true;
            }

            EnsureLegacyAudioSource();
            var devicesToStart = ResolveDevicesToUse();
            runtimeSelectedDevices = devicesToStart.Count == 0 ? "(none)" : string.Join(", ", devicesToStart);
            runtimeLastStartAttempt = runtimeSelectedDevices;
            Debug.Log("[MicrophoneCaptureController] Available devices: " + (Microphone.devices == null || Microphone.devices.Length == 0 ? "(none)" : string.Join(", ", Microphone.devices)));
            Debug.Log("[MicrophoneCaptureController] Preferred devices: " + (preferredDeviceNames == null || preferredDeviceNames.Count == 0 ? "(none)" : string.Join(", ", preferredDeviceNames)) + "; legacy preferred: " + (string.IsNullOrWhiteSpace(preferredDeviceName) ? "(none)" : preferredDeviceName));
            Debug.Log("[MicrophoneCaptureController] Devices selected for start: " + (devicesToStart.Count == 0 ? "(none)" : string.Join(", ", devicesToStart)));

            if (devicesToStart.Count == 0)
            {
                SetRuntimeStatus("No microphone device found.");
                Debug.LogWarning("[MicrophoneCaptureController] No microphone device found.");
                RefreshRuntimeDiagnostics(runtimeLastStatus);
                return false;
            }

            // Clears any leftover captures and sources before the list is refilled.
            StopCapture();
            var startedAny = false;
            for (var i = 0; i < devicesToStart.Count; i++)
            {
                var deviceName = devicesToStart[i];
                var sampleRate = ResolveSampleRate(deviceName);
                var shouldLoop = forceLoopForLiveStreaming || loopRecording;
                Debug.Log($"[MicrophoneCaptureController] Starting microphone '{deviceName}' at {sampleRate} Hz");

                // The device writes into this clip circularly; a null result counts as a failure
                // for this device only, and the loop moves on to the next one.
                var clip = Microphone.Start(deviceName, shouldLoop, Mathf.Max(1, recordingLengthSeconds), sampleRate);
                if (clip == null)
                {
                    SetRuntimeStatus("Failed to start microphone: " + deviceName);
                    Debug.LogWarning("[MicrophoneCaptureController] Failed to start microphone: " + deviceName);
                    continue;
                }

                // Reuses an existing child source with the same sanitized name, so restarts do not
                // pile up objects.
                var audioSource = CreateAudioSourceForDevice(deviceName);

                _activeCaptures.Add(new MicCaptureInstance
                {
                    deviceName = deviceName,
                    clip = clip,
                    audioSource = audioSource,
                    isLoopingCapture = shouldLoop
                });
                startedAny = true;
            }

            if (!startedAny)
            {
                SetRuntimeStatus("StartCapture failed; no microphones started successfully.");
                Debug.LogWarning("[MicrophoneCaptureController] StartCapture failed; no microphones started successfully.");
                StopCapture();
                RefreshRuntimeDiagnostics(runtimeLastStatus);
                return false;
            }

            // Must be set before the pump coroutine starts, because that loop runs only while this
            // flag is true.
            IsMicActive = true;
            SetRuntimeStatus("StartCapture succeeded. Active devices: " + ActiveDeviceName);
            Debug.Log("[MicrophoneCaptureController] StartCapture succeeded. Active devices: " + ActiveDeviceName);
            // Any earlier routine is stopped first so only one instance of each coroutine is
            // running.
            if (_startRoutine != null)
            {
                StopCoroutine(_startRoutine);
            }

            _startRoutine = StartCoroutine(BeginPlaybackWhenReady());

            if (_samplePumpRoutine != null)
            {
                StopCoroutine(_samplePumpRoutine);
            }

            _samplePumpRoutine = StartCoroutine(PumpMicrophoneSamplesLoop());
            RefreshRuntimeDiagnostics(runtimeLastStatus);
            return true;
        }

        public void StopCapture()
        {
            if (IsMicActive || _activeCaptures.Count > 0)
            {
                Debug.Log("[MicrophoneCaptureController] Stopping microphone capture. Active devices before stop: " + ActiveDeviceName);
            }

            if (_startRoutine != null)
            {
                StopCoroutine(_startRoutine);
                _startRoutine = null;
            }

            if (_samplePumpRoutine != null)
            {
                StopCoroutine(_samplePumpRoutine);
                _samplePumpRoutine = null;
            }

            for (var i = 0; i < _activeCaptures.Count; i++)
            {
                var capture = _activeCaptures[i];
                if (capture == null)
                {
                    continue;
                }

                if (capture.audioSource != null)
                {
                    if (capture.audioSource.isPlaying)
                    {
                        capture.audioSource.Stop();
                    }

                    capture.audioSource.clip = null;
                }

                if (!string.IsNullOrWhiteSpace(capture.deviceName))
                {
                    // Exceptions from the Microphone API are swallowed so one failing device does
                    // not stop cleanup of the rest.
                    try
                    {
                        if (Microphone.IsRecording(capture.deviceName))
                        {
                            Microphone.End(capture.deviceName);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            _activeCaptures.Clear();

            IsMicActive = false;
            SetRuntimeStatus("Microphone capture stopped.");
            Debug.Log("[MicrophoneCaptureController] Microphone capture stopped.");
            RefreshRuntimeDiagnostics(runtimeLastStatus);
        }

        /// <summary>
        /// Checks once per frame until every capture reports a write position above 0, or until 3
        /// seconds of real time pass. Either way it then configures each source, so playback starts
        /// once the clips hold recorded audio or after the timeout.
        /// </summary>
        private IEnumerator BeginPlaybackWhenReady()
        {
            var timeoutAt = Time.realtimeSinceStartup + 3f;
            var waiting = true;
            while (waiting)
            {
                waiting = false;
                for (var i = 0; i < _activeCaptures.Count; i++)
                {
                    var capture = _activeCaptures[i];
                    if (capture == null || string.IsNullOrWhiteSpace(capture.deviceName))
                    {
                        continue;
                    }

                    if (Microphone.GetPosition(capture.deviceName) <= 0)
                    {
                        waiting = true;
                        break;
                    }
                }

                if (!waiting || Time.realtimeSinceStartup >= timeoutAt)
                {
                    break;
                }

                yield return null;
            }

            for (var i = 0; i < _activeCaptures.Count; i++)
            {
                var capture = _activeCaptures[i];
                if (capture == null || capture.audioSource == null || capture.clip == null)
                {
                    continue;
                }

                capture.audioSource.loop = capture.isLoopingCapture;
                // Volume is 0 when the mic is excluded from the mix; Play is called only when both
                // playOnStartCapture and includeMicInUnityMix are true.
                capture.audioSource.volume = includeMicInUnityMix ? playbackVolume : 0f;
                capture.audioSource.spatialBlend = 0f;
                capture.audioSource.mute = false;
                // A null mixer group sends the source straight to the listener, bypassing any
                // AudioMixer routing.
                capture.audioSource.outputAudioMixerGroup = null;
                capture.audioSource.clip = capture.clip;
                if (playOnStartCapture && includeMicInUnityMix)
                {
                    capture.audioSource.Play();
                    SetRuntimeStatus("AudioSource playback started for microphone '" + capture.deviceName + "'.");
                    Debug.Log("[MicrophoneCaptureController] AudioSource playback started for microphone '" + capture.deviceName + "'.");
                }
            }

            _startRoutine = null;
            RefreshRuntimeDiagnostics(runtimeLastStatus);
        }

        private void EnsureLegacyAudioSource()
        {
            if (targetAudioSource == null)
            {
                var micRoot = transform.Find(MicAudioRootName);
                if (micRoot != null)
                {
                    var existingSource = micRoot.GetComponentInChildren<AudioSource>(true);
                    if (existingSource != null)
                    {
                        targetAudioSource = existingSource;
                    }
                }
            }
        }

        private AudioSource CreateAudioSourceForDevice(string deviceName)
        {
            var micRoot = transform.Find(MicAudioRootName);
            if (micRoot == null)
            {
                var rootObject = new GameObject(MicAudioRootName);
                rootObject.transform.SetParent(transform, false);
                micRoot = rootObject.transform;
            }

            // Slashes are replaced because Transform.Find treats '/' as a path separator; an empty
            // device name becomes "Mic".
            var deviceAudioName = string.IsNullOrWhiteSpace(deviceName) ? "Mic" : deviceName.Replace("/", "_").Replace("\\", "_");
            var existing = micRoot.Find(deviceAudioName);
            var audioSource = existing != null ? existing.GetComponent<AudioSource>() : null;
            if (audioSource == null)
            {
                var sourceObject = new GameObject(deviceAudioName);
                sourceObject.transform.SetParent(micRoot, false);
                audioSource = sourceObject.AddComponent<AudioSource>();
            }

            // Defaults for a new or reused source; BeginPlaybackWhenReady overwrites loop and
            // volume once recording starts.
            audioSource.playOnAwake = false;
            audioSource.loop = true;
            audioSource.volume = playbackVolume;
            audioSource.spatialBlend = 0f;
            audioSource.mute = false;
            audioSource.outputAudioMixerGroup = null;
            return audioSource;
        }

        /// <summary>
        /// Keeps only names present in Microphone.devices, written with the device's own casing, in
        /// the order preferred list, then legacy name. Example: devices ["USB Mic","Built-in"] with
        /// preferred ["usb mic","Missing"] gives ["USB Mic"]; with nothing preferred it also falls
        /// back to ["USB Mic"], the first device.
        /// </summary>
        private List<string> ResolveDevicesToUse()
        {
            var resolved = new List<string>();
            var devices = Microphone.devices;
            if (devices == null || devices.Length == 0)
            {
                return resolved;
            }

            if (preferredDeviceNames != null)
            {
                for (var i = 0; i < preferredDeviceNames.Count; i++)
                {
                    TryAddDevice(resolved, devices, preferredDeviceNames[i]);
                }
            }

            if (!string.IsNullOrWhiteSpace(preferredDeviceName))
            {
                TryAddDevice(resolved, devices, preferredDeviceName);
            }

            if (resolved.Count == 0)
            {
                resolved.Add(devices[0]);
            }

            return resolved;
        }

        private void TryAddDevice(List<string> resolved, string[] availableDevices, string candidate)
        {
            // Blank candidates and ones already resolved are ignored, so each device starts at
            // most once.
            if (string.IsNullOrWhiteSpace(candidate) || resolved.Contains(candidate))
            {
                return;
            }

            for (var i = 0; i < availableDevices.Length; i++)
            {
                if (string.Equals(availableDevices[i], candidate, System.StringComparison.OrdinalIgnoreCase))
                {
                    resolved.Add(availableDevices[i]);
                    return;
                }
            }
        }

        /// <summary>
        /// Caps of 0 and 0 mean the device accepts any rate. Otherwise the preferred rate is
        /// clamped to [min, max] and never goes below 8000. Example: preferred 48000 with caps
        /// 16000–44100 gives 44100; with caps 0–0 it stays 48000.
        /// </summary>
        private int ResolveSampleRate(string device)
        {
            Microphone.GetDeviceCaps(device, out var minFreq, out var maxFreq);
            if (minFreq == 0 && maxFreq == 0)
            {
                return Mathf.Max(8000, preferredSampleRate);
            }

            var resolved = preferredSampleRate;
            if (maxFreq > 0)
            {
                resolved = Mathf.Min(resolved, maxFreq);
            }

            if (minFreq > 0)
            {
                resolved = Mathf.Max(resolved, minFreq);
            }

            return Mathf.Max(8000, resolved);
        }

        private void Update()
        {
            RefreshRuntimeDiagnostics(runtimeLastStatus);
        }

        private IEnumerator PumpMicrophoneSamplesLoop()
        {
            // The wait object is created once and reused on every iteration.
            var wait = new WaitForSecondsRealtime(Mathf.Clamp(samplePumpIntervalSeconds, 0.005f, 0.05f));
            while (IsMicActive)
            {
                PumpMicrophoneSamples();
                yield return wait;
            }

            _samplePumpRoutine = null;
        }

        /// <summary>
        /// For each capture, reads the samples between the last read position and a safe point
        /// behind the device's write position, wrapping around the ring buffer. It records the
        /// highest peak across all devices for this pass.
        /// </summary>
        private void PumpMicrophoneSamples()
        {
            // Reset each pass so the diagnostics reflect only the current read.
            runtimeClipPeakLevel = 0f;
            runtimeSamplesReadThisFrame = 0;

            if (!IsMicActive || _activeCaptures.Count == 0)
            {
                return;
            }

            for (var i = 0; i < _activeCaptures.Count; i++)
            {
                var capture = _activeCaptures[i];
                if (capture == null || capture.clip == null || string.IsNullOrWhiteSpace(capture.deviceName))
                {
                    continue;
                }

                int currentPosition;
                try
                {
                    currentPosition = Microphone.GetPosition(capture.deviceName);
                }
                catch
                {
                    continue;
                }

                runtimeLastMicPosition = currentPosition;
                if (currentPosition < 0)
                {
                    continue;
                }

                // The first successful position only sets the baseline; reading starts from the
                // next pass.
                if (capture.lastSamplePosition < 0)
                {
                    capture.lastSamplePosition = currentPosition;
                    continue;
                }

                var safeReadPosition = GetSafeReadPosition(currentPosition, capture.clip.frequency, capture.clip.samples);
                // A negative difference means the write position has wrapped. Example: a
                // 480000-sample clip (10 s at 48 kHz) with last 479000 and safe 1000 gives -478000
                // + 480000 = 2000 samples.
                var samplesToRead = safeReadPosition - capture.lastSamplePosition;
                if (samplesToRead < 0)
                {
                    samplesToRead += capture.clip.samples;
                }

                if (!capture.isLoopingCapture && safeReadPosition == capture.lastSamplePosition)
                {
                    continue;
                }

                samplesToRead = Mathf.Clamp(samplesToRead, 0, capture.clip.samples);
                if (samplesToRead <= 0)
                {
                    continue;
                }

                var channels = Mathf.Max(1, capture.clip.channels);
                var sampleCount = samplesToRead * channels;
                // GetData fills the whole buffer, so its length decides how much is read; it is
                // reallocated whenever the frame count or channel count changes.
                if (capture.sampleBuffer == null || capture.sampleBuffer.Length != sampleCount)
                {
                    capture.sampleBuffer = new float[sampleCount];
                }

                var gotData = false;
                try
                {
                    gotData = capture.clip.GetData(capture.sampleBuffer, capture.lastSamplePosition);
                }
                catch
                {
                    gotData = false;
                }

                if (!gotData)
                {
                    SetRuntimeStatus("Failed to read microphone samples: " + capture.deviceName);
                    continue;
                }

                runtimeSamplesReadThisFrame += sampleCount;
                var peak = CalculatePeakLevel(capture.sampleBuffer);
                if (peak > runtimeClipPeakLevel)
                {
                    runtimeClipPeakLevel = peak;
                }

                // Advances by what was read, modulo the clip length, so the position stays inside
                // the ring.
                capture.lastSamplePosition = (capture.lastSamplePosition + samplesToRead) % capture.clip.samples;
            }
        }

        private void RefreshRuntimeDiagnostics(string status)
        {
            runtimeMicActive = IsMicActive;
            runtimeActiveCaptureCount = _activeCaptures.Count;
            runtimeActiveDevices = string.IsNullOrWhiteSpace(ActiveDeviceName) ? "(none)" : ActiveDeviceName;
            runtimeMicRootChildCount = CountMicRootChildren();
            // A blank status keeps the previous one, and "Idle" is used only when none has been
            // set yet.
            if (!string.IsNullOrWhiteSpace(status))
            {
                runtimeLastStatus = status;
            }
            else if (string.IsNullOrWhiteSpace(runtimeLastStatus))
            {
                runtimeLastStatus = "Idle";
            }
        }

        private void SetRuntimeStatus(string status)
        {
            runtimeLastStatus = string.IsNullOrWhiteSpace(status) ? "Idle" : status;
        }

        private int CountMicRootChildren()
        {
            var micRoot = transform.Find(MicAudioRootName);
            return micRoot == null ? 0 : micRoot.childCount;
        }

        /// <summary>
        /// Steps back captureSafetyMilliseconds worth of samples and wraps into [0, clipSamples).
        /// Example: 48000 Hz and 40 ms give 1920; current 1000 in a 480000 clip gives -920 + 480000
        /// = 479080. The safety distance is capped at clipSamples-1.
        /// </summary>
        private int GetSafeReadPosition(int currentPosition, int sampleRate, int clipSamples)
        {
            if (clipSamples <= 0)
            {
                return currentPosition;
            }

            var safetySamples = Mathf.Clamp(Mathf.RoundToInt(sampleRate * (captureSafetyMilliseconds / 1000f)), 0, Mathf.Max(0, clipSamples - 1));
            var safeReadPosition = currentPosition - safetySamples;
            while (safeReadPosition < 0)
            {
                safeReadPosition += clipSamples;
            }

            return safeReadPosition % clipSamples;
        }

        /// <summary>
        /// Returns the largest absolute sample value in the buffer, or 0 for a null or empty
        /// buffer.
        /// </summary>
        private static float CalculatePeakLevel(float[] data)
        {
            if (data == null || data.Length == 0)
            {
                return 0f;
            }

            var peak = 0f;
            for (var i = 0; i < data.Length; i++)
            {
                var value = Mathf.Abs(data[i]);
                if (value > peak)
                {
                    peak = value;
                }
            }

            return peak;
        }
    }
}

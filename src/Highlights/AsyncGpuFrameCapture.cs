/*
 * Reads the program's rendered output texture back from the GPU at a fixed output rate and hands
 * each frame's raw RGBA bytes to a recorder. Initialize must run first to supply the recorder and
 * set the capture interval. After that, LateUpdate issues at most one asynchronous readback per
 * frame, limited by a cap on outstanding requests, and OnReadbackComplete writes each result. A
 * generation counter, bumped whenever capture is disabled, and a texture identity check let
 * callbacks that arrive after a pause or a texture swap discard their pixels.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Captures the rendered program output into ffmpeg using async GPU readback.
    /// </summary>
    public class AsyncGpuFrameCapture : MonoBehaviour
    {
        [SerializeField] private ProgramOutputProvider outputProvider;
        [SerializeField] private bool captureEnabled;
        /// <summary>
        /// Upper bound on readbacks awaiting their callback; at the cap, LateUpdate skips the frame
        /// without moving the deadline, so it retries next frame.
        /// </summary>
        [SerializeField] private int maxInflightRequests = 4;
        [Header("Shared Texture")]
        [SerializeField] private RenderTexture explicitSharedRenderTexture;
        [SerializeField] private bool logTextureChanges;

        private FfmpegPipeRecorder _recorder;
        /// <summary>
        /// Starts at 0, so the first eligible LateUpdate captures at once.
        /// </summary>
        private float _nextCaptureTime;
        private float _captureInterval;
        private int _inflightRequests;
        private RenderTexture _currentCaptureTexture;
        /// <summary>
        /// Only disabling increments this; re-enabling does not, so requests issued before a pause
        /// stay stale after capture resumes.
        /// </summary>
        private int _captureGeneration;

        public bool HasInflightRequests => _inflightRequests > 0;

        public void Initialize(ProgramOutputProvider provider, FfmpegPipeRecorder recorder)
        {
            outputProvider = provider;
            _recorder = recorder;

            // At 30 fps the interval is 1/30 ≈ 0.0333 s; zero or negative fps clamps to 1, giving
            // 1 s. A null provider leaves the interval unchanged, initially 0, so only the
            // in-flight cap limits the rate.
            if (outputProvider != null)
                _captureInterval = 1f / Mathf.Max(1, outputProvider.OutputFps);

            ResolveCaptureTexture(forceLog: true);
        }

        public void SetCaptureEnabled(bool enabled)
        {
            captureEnabled = enabled;
            if (!enabled)
                _captureGeneration++;
        }

        public void SetSharedRenderTexture(RenderTexture sharedTexture)
        {
            explicitSharedRenderTexture = sharedTexture;
            ResolveCaptureTexture(forceLog: true);
        }

        public void PauseCapture()
        {
            SetCaptureEnabled(false);
        }

        public IEnumerator PauseAndDrain(float timeoutSeconds = 0.75f)
        {
            SetCaptureEnabled(false);
            // Uses unscaled time, so draining still progresses when time scale is 0. The timeout
            // is floored at 0.1 s, and on expiry the coroutine ends even with requests
            // outstanding; their callbacks are then dropped by the generation check.
            float end = Time.unscaledTime + Mathf.Max(0.1f, timeoutSeconds);
            while (_inflightRequests > 0 && Time.unscaledTime < end)
                yield return null;
        }

        private void LateUpdate()
        {
            if (!captureEnabled) return;
            if (_recorder == null || !_recorder.IsRunning) return;

            if (Time.unscaledTime < _nextCaptureTime)
                return;

            if (_inflightRequests >= maxInflightRequests)
                return;

            RenderTexture captureTexture = ResolveCaptureTexture();
            if (captureTexture == null || !captureTexture.IsCreated())
                return;

            // Next capture is scheduled from the previous deadline, so frame jitter keeps the
            // declared rate; once a deadline has passed it is scheduled from now, so a late frame
            // shifts the cadence instead of causing a burst of catch-up captures.
            _nextCaptureTime += _captureInterval;
            // With a 0.0333 s interval and deadline 1.000, a frame at 1.010 sets the next deadline
            // to 1.033; a frame at 1.050 also computes 1.033, which has passed, so the deadline
            // becomes 1.083.
            if (_nextCaptureTime < Time.unscaledTime)
                _nextCaptureTime = Time.unscaledTime + _captureInterval;
            _inflightRequests++;
            // Copied into locals so the callback compares against the generation and texture as
            // they were when the request was made.
            int generation = _captureGeneration;
            RenderTexture requestedTexture = captureTexture;

            // Reads mip level 0, converted to RGBA32 (4 bytes per pixel).
            AsyncGPUReadback.Request(captureTexture, 0, TextureFormat.RGBA32, request =>
            {
                OnReadbackComplete(request, generation, requestedTexture);
            });
        }

        private RenderTexture ResolveCaptureTexture(bool forceLog = false)
        {
            RenderTexture desired = explicitSharedRenderTexture;
            if (desired == null && outputProvider != null)
                desired = outputProvider.ProgramRenderTexture;

            if (_currentCaptureTexture != desired)
            {
                _currentCaptureTexture = desired;
                // Logging happens only on an actual change; Initialize and SetSharedRenderTexture
                // force it regardless of logTextureChanges.
                if (forceLog || logTextureChanges)
                {
                    if (_currentCaptureTexture == null)
                    {
                        Debug.Log("[Highlights] Shared capture texture cleared.");
                    }
                    else
                    {
                        Debug.Log($"[Highlights] Shared capture texture bound: {_currentCaptureTexture.name} ({_currentCaptureTexture.width}x{_currentCaptureTexture.height})");
                    }
                }
            }

            return _currentCaptureTexture;
        }

        private void OnReadbackComplete(AsyncGPUReadbackRequest request, int generationAtRequest, RenderTexture requestedTexture)
        {
            // Decremented before any early return, so every completed request frees a slot,
            // including dropped or failed ones.
            _inflightRequests = Mathf.Max(0, _inflightRequests - 1);

            // Drop stale frames if recorder stopped/restarted while this request was in flight.
            if (!captureEnabled || generationAtRequest != _captureGeneration)
                return;
            if (_recorder == null || !_recorder.IsRunning)
                return;

            if (request.hasError)
            {
                Debug.LogWarning("[Highlights] AsyncGPUReadback request failed.");
                return;
            }

            // Re-resolving here also picks up a change in the provider's texture, not just in the
            // explicit one.
            RenderTexture currentTexture = ResolveCaptureTexture();
            // Shared render texture was swapped mid-readback:
            // drop the in-flight frame rather than muxing pixels from the old texture.
            if (requestedTexture == null || currentTexture == null || requestedTexture != currentTexture)
                return;

            // RGBA32 at mip 0 yields width × height × 4 bytes; for example, 1920×1080 gives
            // 8,294,400 bytes.
            var data = request.GetData<byte>();
            _recorder.WriteFrame(data);
        }
    }
}

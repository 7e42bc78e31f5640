/*
 * Keeps one program render texture that a camera draws into and a streamer captures from,
 * creating, replacing and destroying it as settings and sources change. The lifecycle callbacks
 * and PrepareFrameForExternalCapture repeat the same setup sequence: find the video source
 * provider, bind its render texture as the shared source if it has one, make sure the program
 * texture exists with the right size and format, and point the camera at it. For each captured
 * frame, the source (or a temporary override texture) is first copied into the program texture,
 * then the camera may render over it, and the result is copied into a separate capture texture
 * that is handed to the streamer. A coroutine runs this at the end of each frame while the
 * streamer is active, throttled to the streamer's frame rate. _ownsRenderTexture decides which
 * textures this component may release and destroy.
 */
using System.Collections;
using UnityEngine;
using JalriTor.Video;

namespace JalriTor.Highlights
{
    /// <summary>
    /// Preserves and optionally manages a stable render texture for broadcast/recording output.
    /// </summary>
    public class ProgramOutputProvider : MonoBehaviour
    {
        /// <summary>
        /// When true, the program texture is always an owned runtime texture at the output size.
        /// The source is blitted into it, and the camera targets it only for the length of one
        /// explicit Render call rather than keeping it as its target.
        /// </summary>
        [SerializeField] private bool useCompositeCameraOutput = true;
        [SerializeField] private Camera programCamera;
        /// <summary>
        /// This can be assigned in the inspector, replaced by a runtime texture, or set to the
        /// shared source texture itself; _ownsRenderTexture records which of these it is.
        /// </summary>
        [SerializeField] private RenderTexture programRenderTexture;

        [Header("Output Settings")]
        [SerializeField] private int outputWidth = 1280;
        [SerializeField] private int outputHeight = 720;
        /// <summary>
        /// The capture loop uses this rate only when the streamer reports no positive frame rate,
        /// and it still clamps the result to 5..60.
        /// </summary>
        [SerializeField] private int outputFps = 30;
        /// <summary>
        /// When false, EnsureProgramRenderTexture leaves a null program texture null instead of
        /// creating one; an existing texture that does not match can still be replaced.
        /// </summary>
        [SerializeField] private bool createRuntimeRenderTextureIfMissing = true;
        /// <summary>
        /// Only textures this component created (owned) are affected; shared or inspector-assigned
        /// textures are never destroyed on destroy.
        /// </summary>
        [SerializeField] private bool releaseOwnedRenderTextureOnDestroy = true;
        [SerializeField] private RenderTextureFormat renderTextureFormat = RenderTextureFormat.ARGB32;
        [SerializeField] private int depthBufferBits = 24;
        /// <summary>
        /// This applies in non-composite mode only. When it is true and both a program camera and a
        /// streamer bridge are set, a shared source texture is copied each frame into a separate
        /// owned texture instead of being used directly.
        /// </summary>
        [SerializeField] private bool useDedicatedProgramRenderTextureWhenShared = true;
        /// <summary>
        /// This enables the per-frame blit from the shared source into a dedicated program texture.
        /// It has no effect in composite mode or when the two are the same object.
        /// </summary>
        [SerializeField] private bool copyExternalSharedTextureIntoProgramTexture = true;
        /// <summary>
        /// In composite mode, the source frame is blitted into the program texture first, and the
        /// camera then clears only depth so it draws on top of that frame.
        /// </summary>
        [SerializeField] private bool copySourceTextureBeforeCompositeCamera = true;

        [Header("Texture Stability")]
        [SerializeField] private FilterMode filterMode = FilterMode.Bilinear;
        [SerializeField] private TextureWrapMode wrapMode = TextureWrapMode.Clamp;
        /// <summary>
        /// OnValidate and ConfigureTexture both hold this at 1.
        /// </summary>
        [SerializeField] private int antiAliasing = 1;

        [Header("Shared Texture")]
        [SerializeField] private RenderTexture externalSharedRenderTexture;
        /// <summary>
        /// While a temporary override is active, the camera render is skipped unless this is set,
        /// so the override image is sent as it is.
        /// </summary>
        [SerializeField] private bool renderProgramCameraOverTemporarySourceOverride;
        /// <summary>
        /// Mip settings apply only to runtime program textures; the capture texture is always
        /// created without mips.
        /// </summary>
        [SerializeField] private bool useMipMap = false;
        [SerializeField] private bool autoGenerateMips = false;

        public Camera ProgramCamera => programCamera;
        public RenderTexture ProgramRenderTexture => programRenderTexture;
        public int OutputWidth => outputWidth;
        public int OutputHeight => outputHeight;
        public int OutputFps => outputFps;
        public bool OwnsRenderTexture => _ownsRenderTexture;
        public bool UseCompositeCameraOutput => useCompositeCameraOutput;

        /// <summary>
        /// The capture loop sends frames only when this is assigned, streaming, using its render
        /// pipeline and in external capture mode. ShouldUseDedicatedProgramTexture also requires
        /// it.
        /// </summary>
        public AdmiraalIT.Video.Streamer streamerBridge;

        /// <summary>
        /// True only for textures this component created. Such textures are released and destroyed
        /// when replaced; any other program texture is simply dropped from the field.
        /// </summary>
        private bool _ownsRenderTexture;
        private Coroutine _captureCoroutine;
        private MonoBehaviour _sourceProviderBehaviour;
        private IVideoSourceProvider _sourceProvider;
        /// <summary>
        /// Latest preview texture read from the provider, refreshed by
        /// TryBindExternalSharedTextureFromSource and ResolveCurrentSourceTexture.
        /// </summary>
        private Texture _sourcePreviewTexture;

        private Texture _temporarySourceOverrideTexture;
        /// <summary>
        /// A non-null owner blocks other non-null owners from replacing or clearing the override. A
        /// null owner on either side bypasses the check.
        /// </summary>
        private object _temporarySourceOverrideOwner;
        private bool _temporarySourceOverrideActive;
        /// <summary>
        /// Matched to the program texture's size and format. Each finished frame is copied here,
        /// and this texture is what the streamer receives.
        /// </summary>
        private RenderTexture _streamCaptureTexture;
        /// <summary>
        /// Makes the overlay canvas warning log only once per component lifetime.
        /// </summary>
        private bool _warnedAboutOverlayCanvasMode;
        /// <summary>
        /// Set by whichever source sync wrote into the program texture this frame, so
        /// RenderProgramCameraIfNeeded clears only depth and the copied frame stays under the
        /// camera's drawing.
        /// </summary>
        private bool _compositeSourceTextureCopiedThisFrame;
        /// <summary>
        /// Realtime timestamp before which the capture loop skips frames.
        /// </summary>
        private float _nextStreamCaptureRealtime;
        public bool HasTemporarySourceOverride => _temporarySourceOverrideActive;

        /// <summary>
        /// In the editor, Reset falls back to the main camera when no camera is set.
        /// </summary>
        private void Reset()
        {
            if (programCamera == null)
            {
                programCamera = Camera.main;
            }
        }

        /// <summary>
        /// Runs setup without starting the capture loop. The order matters: the source is bound
        /// first so EnsureProgramRenderTexture sees the shared texture, and the texture exists
        /// before ApplyTargetTexture, which returns early on null.
        /// </summary>
        private void Awake()
        {
            ResolveSourceProvider(true);
            TryBindExternalSharedTextureFromSource();
            EnsureProgramRenderTexture();
            ApplyTargetTexture();
        }

        private void OnEnable()
        {
            // Setup is repeated here because OnEnable runs again after every disable.
            // ResolveSourceProvider returns early once a provider is cached, so includeInactive
            // only matters until one is found.
            ResolveSourceProvider(true);
            TryBindExternalSharedTextureFromSource();
            EnsureProgramRenderTexture();
            ApplyTargetTexture();
            // StartCaptureLoop stops any coroutine that is already running, so enabling again
            // never leaves two loops.
            StartCaptureLoop();
        }

        private void OnDisable()
        {
            StopCaptureLoop();
        }

        private void OnValidate()
        {
            // Together with the check below, this leaves antiAliasing at 1 whatever value the
            // inspector holds; for example, 0 or 4 both become 1.
            antiAliasing = Mathf.Max(1, antiAliasing);
            if (antiAliasing != 1)
                antiAliasing = 1;
        }
        /// <summary>
        /// The program texture is destroyed only if it is owned and
        /// releaseOwnedRenderTextureOnDestroy is set. The capture texture is always created by this
        /// component, so it is always released.
        /// </summary>
        private void OnDestroy()
        {
            StopCaptureLoop();

            if (_ownsRenderTexture && releaseOwnedRenderTextureOnDestroy && programRenderTexture != null)
            {
                DestroyOwnedRenderTexture(ref programRenderTexture);
                _ownsRenderTexture = false;
            }
            ReleaseStreamCaptureTexture();
        }

        /// <summary>
        /// Null is ignored. Otherwise a previous owned texture is destroyed first (unless it is the
        /// same object), and then either a fresh owned texture matching the shared one's size,
        /// format and depth is created to be filled by a blit each frame, or the shared texture is
        /// used directly and left unowned.
        /// </summary>
        public void SetProgramRenderTexture(RenderTexture sharedTexture, bool markAsExternal = true)
        {
            if (sharedTexture == null)
            {
                return;
            }

            if (_ownsRenderTexture && programRenderTexture != null && programRenderTexture != sharedTexture)
            {
                DestroyOwnedRenderTexture(ref programRenderTexture);
            }
            
            // With markAsExternal false, the previously recorded shared source stays in place, and
            // the per-frame copy in SyncExternalSharedTextureIfNeeded keeps reading from it.
            if (markAsExternal)
            {
                externalSharedRenderTexture = sharedTexture;
            }

            if (ShouldUseDedicatedProgramTexture(sharedTexture))
            {
                programRenderTexture = CreateRuntimeProgramTexture(
                    sharedTexture.width,
                    sharedTexture.height,
                    sharedTexture.format,
                    sharedTexture.depth);
                _ownsRenderTexture = true;
            }
            else
            {
                programRenderTexture = sharedTexture;
                _ownsRenderTexture = false;
                EnsureExternalTextureCreatedAndConfigured();
            }

            ApplyTargetTexture();
        }

        /// <summary>
        /// A null camera makes GetActiveProgramCamera fall back to Camera.main.
        /// </summary>
        public void SetProgramCamera(Camera camera)
        {
            programCamera = camera;
            ApplyTargetTexture();
        }
        /// <summary>
        /// Switching to composite mode replaces any unowned program texture with an owned one at
        /// the output size on the next ensure.
        /// </summary>
        public void SetUseCompositeCameraOutput(bool enabled)
        {
            useCompositeCameraOutput = enabled;
            EnsureProgramRenderTexture();
            ApplyTargetTexture();
        }
        /// <summary>
        /// Values are clamped; for example, (100, 100, 120) gives 320x240 at 60 fps. Only composite
        /// mode and the non-composite path with no shared texture use these dimensions, since a
        /// shared setup follows the shared texture's size.
        /// </summary>
        public void SetOutputProfile(int width, int height, int fps)
        {
            outputWidth = Mathf.Max(320, width);
            outputHeight = Mathf.Max(240, height);
            outputFps = Mathf.Clamp(fps, 10, 60);

            EnsureProgramRenderTexture();
            ApplyTargetTexture();
        }

        /// <summary>
        /// Takes over ownership unconditionally and activates the override without changing its
        /// texture. After a clear the texture is null, so frames are black until
        /// SetTemporarySourceOverride supplies one.
        /// </summary>
        public void BeginTemporarySourceOverride(object owner)
        {
            _temporarySourceOverrideOwner = owner;
            _temporarySourceOverrideActive = true;
        }

        public void SetTemporarySourceOverride(Texture sourceTexture, object owner)
        {
            // Rejected only when an active override belongs to a different non-null owner. For
            // example, owner A is active: owner B is ignored, while a null owner is accepted and
            // ownership passes to null.
            if (_temporarySourceOverrideActive && _temporarySourceOverrideOwner != null && owner != null && _temporarySourceOverrideOwner != owner)
            {
                return;
            }

            _temporarySourceOverrideOwner = owner;
            _temporarySourceOverrideTexture = sourceTexture;
            _temporarySourceOverrideActive = true;
        }

        public void ClearTemporarySourceOverride(object owner)
        {
            if (!_temporarySourceOverrideActive)
            {
                return;
            }

            // Uses the same owner rule as SetTemporarySourceOverride, so a null owner can clear
            // anyone's override.
            if (_temporarySourceOverrideOwner != null && owner != null && _temporarySourceOverrideOwner != owner)
            {
                return;
            }

            _temporarySourceOverrideTexture = null;
            _temporarySourceOverrideOwner = null;
            _temporarySourceOverrideActive = false;
        }

        /// <summary>
        /// isActiveAndEnabled is checked because StartCoroutine cannot run on an inactive object.
        /// </summary>
        private void StartCaptureLoop()
        {
            if (!isActiveAndEnabled)
            {
                return;
            }

            if (_captureCoroutine != null)
            {
                StopCoroutine(_captureCoroutine);
            }

            _captureCoroutine = StartCoroutine(CaptureAtEndOfFrame());
        }

        private void StopCaptureLoop()
        {
            if (_captureCoroutine == null)
            {
                return;
            }

            StopCoroutine(_captureCoroutine);
            _captureCoroutine = null;
        }

        private IEnumerator CaptureAtEndOfFrame()
        {
            while (enabled)
            {
                // Waiting for the end of the frame means the regular rendering of the frame is
                // finished before the extra render and copy happen.
                yield return new WaitForEndOfFrame();

                // includeInactive is false here, so per-frame searches consider active providers
                // only.
                ResolveSourceProvider(false);
                TryBindExternalSharedTextureFromSource();
                if (programRenderTexture == null || streamerBridge == null)
                {
                    continue;
                }

                // All four conditions must hold, and the texture must already be created, before
                // any per-frame rendering or copying is done.
                if (!streamerBridge.IsStreaming() ||
                    !streamerBridge.useRenderPipeline ||
                    !streamerBridge.externalCaptureOnly ||
                    !programRenderTexture.IsCreated())
                {
                    continue;
                }

                // For example, a streamer rate of 0 with outputFps 30 gives 30, a rate of 120
                // gives 60, and a rate of 2 gives 5.
                int captureFps = Mathf.Clamp(
                    streamerBridge.framerate > 0 ? streamerBridge.framerate : outputFps,
                    5,
                    60);

                float now = Time.realtimeSinceStartup;
                // The 0.5 ms tolerance lets a frame that arrives a hair early still capture. At 30
                // fps, with the next time at 10.0333, a frame at 10.0330 passes because 10.0335 is
                // not below 10.0333.
                if (now + 0.0005f < _nextStreamCaptureRealtime)
                {
                    continue;
                }

                // The next time is measured from now rather than from the previous deadline, so a
                // late frame moves the schedule back instead of causing catch-up captures.
                _nextStreamCaptureRealtime = now + (1f / captureFps);
                RenderTexture outputTexture = PrepareFrameForExternalCapture();
                streamerBridge.Capture(outputTexture != null ? outputTexture : programRenderTexture);
            }

            // The loop ends once the component is disabled; clearing the handle lets
            // StartCaptureLoop start fresh.
            _captureCoroutine = null;
        }

        /// <summary>
        /// Can also be called from outside the loop; it repeats the setup so each call works with
        /// current settings. The override path replaces all three source syncs, and the method
        /// returns the capture texture, or null when there is no program texture.
        /// </summary>
        public RenderTexture PrepareFrameForExternalCapture()
        {
            ResolveSourceProvider(false);
            TryBindExternalSharedTextureFromSource();
            EnsureProgramRenderTexture();
            ApplyTargetTexture();

            if (programRenderTexture == null)
            {
                return null;
            }

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }

            WarnIfOverlayCanvasWillNotBeCaptured();

            // Reset every frame so depth-only clearing applies only when a sync below actually
            // wrote a frame.
            _compositeSourceTextureCopiedThisFrame = false;

            if (_temporarySourceOverrideActive)
            {
                SyncTemporarySourceOverrideTextureIfNeeded();
            }
            else
            {
                SyncSourcePreviewTextureIfNeeded();
                SyncExternalSharedTextureIfNeeded();
                SyncCompositeSourceTextureIfNeeded();
            }

            // The camera renders whenever no override is active. During an override it renders
            // only if renderProgramCameraOverTemporarySourceOverride is set.
            if (!_temporarySourceOverrideActive || renderProgramCameraOverTemporarySourceOverride)
            {
                RenderProgramCameraIfNeeded();
            }

            return PrepareStableCaptureTexture();
        }

        /// <summary>
        /// There are three cases: composite mode forces an owned texture at the output settings; a
        /// shared source texture is either used directly or mirrored into an owned copy; otherwise
        /// an existing texture is kept or a runtime one is created.
        /// </summary>
        public void EnsureProgramRenderTexture()
        {
            if (useCompositeCameraOutput)
            {
                // Any mismatch forces replacement, including the texture being unowned. Composite
                // mode therefore always renders into an owned texture that exactly matches
                // outputWidth, outputHeight, renderTextureFormat and depthBufferBits.
                bool needsRuntimeTexture =
                    programRenderTexture == null ||
                    !_ownsRenderTexture ||
                    programRenderTexture.width != outputWidth ||
                    programRenderTexture.height != outputHeight ||
                    programRenderTexture.format != renderTextureFormat ||
                    programRenderTexture.depth != depthBufferBits;

                if (needsRuntimeTexture)
                {
                    // Only a null texture combined with creation being disabled stops here. An
                    // existing mismatched texture is still replaced even when
                    // createRuntimeRenderTextureIfMissing is false.
                    if (!createRuntimeRenderTextureIfMissing && programRenderTexture == null)
                    {
                        return;
                    }

                    if (_ownsRenderTexture && programRenderTexture != null)
                    {
                        DestroyOwnedRenderTexture(ref programRenderTexture);
                    }

                    programRenderTexture = CreateRuntimeProgramTexture();
                    _ownsRenderTexture = true;
                }

                // A newly created texture is already created; this covers a kept texture whose GPU
                // resource does not exist.
                if (!programRenderTexture.IsCreated())
                {
                    programRenderTexture.Create();
                }

                ConfigureTexture(programRenderTexture);
                return;
            }

            // Binding runs again so that a source render texture appearing since the last call
            // takes effect before the decision below.
            TryBindExternalSharedTextureFromSource();

            if (externalSharedRenderTexture != null)
            {
                if (ShouldUseDedicatedProgramTexture(externalSharedRenderTexture))
                {
                    // The dedicated copy follows the shared texture's size, format and depth
                    // rather than the output settings; for example, a 1920x1080 source gives a
                    // 1920x1080 owned texture.
                    bool needsDedicatedTexture =
                        programRenderTexture == null ||
                        !_ownsRenderTexture ||
                        programRenderTexture.width != externalSharedRenderTexture.width ||
                        programRenderTexture.height != externalSharedRenderTexture.height ||
                        programRenderTexture.format != externalSharedRenderTexture.format ||
                        programRenderTexture.depth != externalSharedRenderTexture.depth;

                    if (needsDedicatedTexture)
                    {
                        if (_ownsRenderTexture && programRenderTexture != null)
                        {
                            DestroyOwnedRenderTexture(ref programRenderTexture);
                        }

                        programRenderTexture = CreateRuntimeProgramTexture(
                            externalSharedRenderTexture.width,
                            externalSharedRenderTexture.height,
                            externalSharedRenderTexture.format,
                            externalSharedRenderTexture.depth);
                        _ownsRenderTexture = true;
                    }
                }
                else
                {
                    programRenderTexture = externalSharedRenderTexture;
                    _ownsRenderTexture = false;
                    EnsureExternalTextureCreatedAndConfigured();
                }
                return;
            }

            // With no shared texture, an existing texture is kept; it is recreated at the output
            // settings only if it is owned and does not match.
            if (programRenderTexture != null)
            {
                EnsureOwnedTextureMatchesRequestedSettings();
                if (!programRenderTexture.IsCreated())
                {
                    programRenderTexture.Create();
                }
                // An inspector-assigned texture stays not owned, so it is never destroyed
                // here.
                ConfigureTexture(programRenderTexture);
                return;
            }

            if (!createRuntimeRenderTextureIfMissing)
            {
                return;
            }

            // Creates a runtime texture at the output settings when there was no texture at all.
            programRenderTexture = CreateRuntimeProgramTexture();
            _ownsRenderTexture = true;
        }

        public void ApplyTargetTexture()
        {
            Camera activeCamera = GetActiveProgramCamera();
            if (activeCamera == null || programRenderTexture == null)
            {
                return;
            }

            // In composite mode the camera is never left targeting the program texture;
            // RenderProgramCameraIfNeeded sets the target only around a single render.
            if (useCompositeCameraOutput)
            {
                return;
            }

            // A shared source texture bound directly is never made the camera's target.
            if (ReferenceEquals(programRenderTexture, externalSharedRenderTexture))
            {
                return;
            }

            // Assigned only when it differs, so repeated calls each frame leave the camera
            // untouched.
            if (activeCamera.targetTexture != programRenderTexture)
            {
                activeCamera.targetTexture = programRenderTexture;
            }
        }

        private RenderTexture CreateRuntimeProgramTexture()
        {
            return CreateRuntimeProgramTexture(outputWidth, outputHeight, renderTextureFormat, depthBufferBits);
        }

        /// <summary>
        /// All properties are set before Create, so the GPU resource is built with them. The
        /// returned texture is already created and configured.
        /// </summary>
        private RenderTexture CreateRuntimeProgramTexture(int width, int height, RenderTextureFormat format, int depthBits)
        {
            RenderTexture renderTexture = new RenderTexture(width, height, depthBits, format)
            {
                name = "JalriTor_ProgramRT",
                antiAliasing = 1,
                useMipMap = useMipMap,
                autoGenerateMips = autoGenerateMips
            };

            ConfigureTexture(renderTexture);
            renderTexture.Create();
            return renderTexture;
        }

        /// <summary>
        /// An owned texture that differs in size, format, depth or antiAliasing is destroyed and
        /// recreated at the output settings; for example, an owned 1920x1080 with an output of
        /// 1280x720. An unowned texture only receives what ConfigureTexture applies.
        /// </summary>
        private void EnsureOwnedTextureMatchesRequestedSettings()
        {
            if (programRenderTexture == null)
            {
                return;
            }

            bool needsResize = programRenderTexture.width != outputWidth || programRenderTexture.height != outputHeight;
            bool needsFormatChange = programRenderTexture.format != renderTextureFormat;
            bool needsDepthChange = programRenderTexture.depth != depthBufferBits;
            bool needsAntiAliasingChange = programRenderTexture.antiAliasing != 1;

            if (!needsResize && !needsFormatChange && !needsDepthChange && !needsAntiAliasingChange)
            {
                ConfigureTexture(programRenderTexture);
                return;
            }

            if (_ownsRenderTexture)
            {
                DestroyOwnedRenderTexture(ref programRenderTexture);
                programRenderTexture = CreateRuntimeProgramTexture();
                _ownsRenderTexture = true;
            }
            else
            {
                ConfigureTexture(programRenderTexture);
            }
        }

        /// <summary>
        /// Unlike ConfigureTexture, this leaves the shared texture's antiAliasing as it is and sets
        /// only filter and wrap.
        /// </summary>
        private void EnsureExternalTextureCreatedAndConfigured()
        {
            if (programRenderTexture == null)
            {
                return;
            }

            programRenderTexture.filterMode = filterMode;
            programRenderTexture.wrapMode = wrapMode;

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }
        }

        private void ConfigureTexture(RenderTexture rt)
        {
            if (rt == null)
            {
                return;
            }

            rt.filterMode = filterMode;
            rt.wrapMode = wrapMode;

            // Assigned only when different, so already-correct textures are not touched.
            if (rt.antiAliasing != 1)
            {
                rt.antiAliasing = 1;
            }
        }

        /// <summary>
        /// Composite mode always returns true. Otherwise the result is true only if the
        /// dedicated-texture flag is set, the texture is non-null, and both the programCamera field
        /// (not the Camera.main fallback) and the streamer bridge are assigned.
        /// </summary>
        private bool ShouldUseDedicatedProgramTexture(RenderTexture sharedTexture)
        {
            if (useCompositeCameraOutput)
            {
                return true;
            }

            if (!useDedicatedProgramRenderTextureWhenShared)
            {
                return false;
            }

            if (sharedTexture == null)
            {
                return false;
            }

            return programCamera != null && streamerBridge != null;
        }

        /// <summary>
        /// Copies only when a dedicated program texture mirrors a different shared source object in
        /// non-composite mode.
        /// </summary>
        private void SyncExternalSharedTextureIfNeeded()
        {
            if (useCompositeCameraOutput)
            {
                return;
            }

            if (!copyExternalSharedTextureIntoProgramTexture)
            {
                return;
            }

            if (externalSharedRenderTexture == null || programRenderTexture == null)
            {
                return;
            }

            if (ReferenceEquals(externalSharedRenderTexture, programRenderTexture))
            {
                return;
            }

            if (!externalSharedRenderTexture.IsCreated())
            {
                externalSharedRenderTexture.Create();
            }

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }

            Graphics.Blit(externalSharedRenderTexture, programRenderTexture);
        }

        /// <summary>
        /// Composite mode only: the current source (or the override, if one is active) is copied
        /// into the program texture so the camera can draw over it.
        /// </summary>
        private void SyncCompositeSourceTextureIfNeeded()
        {
            if (!useCompositeCameraOutput)
            {
                return;
            }

            if (!copySourceTextureBeforeCompositeCamera)
            {
                return;
            }

            if (programRenderTexture == null)
            {
                return;
            }

            Texture sourceTexture = ResolveCurrentSourceTexture();
            if (sourceTexture == null)
            {
                return;
            }

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }

            // Scale (1, -1) with offset (0, 1) maps v to 1 - v, so the source's top row lands at
            // the bottom of the program texture.
            if (SourceTextureNeedsVerticalFlip(sourceTexture))
            {
                Graphics.Blit(
                    sourceTexture,
                    programRenderTexture,
                    new Vector2(1f, -1f),
                    new Vector2(0f, 1f));
            }
            else
            {
                Graphics.Blit(sourceTexture, programRenderTexture);
            }

            _compositeSourceTextureCopiedThisFrame = true;
        }

        /// <summary>
        /// A null override texture gives a black frame. The frame is still marked as copied, so a
        /// camera rendering over it clears only depth.
        /// </summary>
        private void SyncTemporarySourceOverrideTextureIfNeeded()
        {
            if (programRenderTexture == null)
            {
                return;
            }

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }

            if (_temporarySourceOverrideTexture != null)
            {
                Graphics.Blit(_temporarySourceOverrideTexture, programRenderTexture);
            }
            else
            {
                ClearProgramRenderTexture(Color.black);
            }

            _compositeSourceTextureCopiedThisFrame = true;
        }

        /// <summary>
        /// The first provider found is cached and never searched for again. The return value says
        /// whether a provider is available.
        /// </summary>
        private bool ResolveSourceProvider(bool includeInactive)
        {
            if (_sourceProvider != null)
            {
                return true;
            }

            _sourceProvider = VideoSourceProviderUtility.FindProvider(includeInactive, out _sourceProviderBehaviour);
            return _sourceProvider != null;
        }

        /// <summary>
        /// The preview texture is re-read on every call. In non-composite mode, a render texture
        /// preview that differs from the recorded shared texture is rebound through
        /// SetProgramRenderTexture, so a provider that swaps textures is followed. Previews that
        /// are not render textures are copied later by SyncSourcePreviewTextureIfNeeded.
        /// </summary>
        private void TryBindExternalSharedTextureFromSource()
        {
            if (_sourceProvider == null && !ResolveSourceProvider(true))
            {
                return;
            }

            if (_sourceProvider == null)
            {
                return;
            }

            _sourcePreviewTexture = _sourceProvider.PreviewTexture;

            if (useCompositeCameraOutput)
            {
                return;
            }

            if (!(_sourcePreviewTexture is RenderTexture sharedTexture))
            {
                return;
            }

            if (sharedTexture == null)
            {
                return;
            }

            if (ReferenceEquals(externalSharedRenderTexture, sharedTexture))
            {
                return;
            }

            SetProgramRenderTexture(sharedTexture, markAsExternal: true);
        }

        /// <summary>
        /// Handles previews that are not render textures by blitting them into the shared texture
        /// when one is recorded, or into the program texture otherwise. Because this runs before
        /// SyncExternalSharedTextureIfNeeded, a write into the shared texture reaches the program
        /// texture in the same frame.
        /// </summary>
        private void SyncSourcePreviewTextureIfNeeded()
        {
            if (useCompositeCameraOutput)
            {
                return;
            }

            if (_sourcePreviewTexture == null || programRenderTexture == null)
            {
                return;
            }

            if (_sourcePreviewTexture is RenderTexture)
            {
                return;
            }

            RenderTexture targetTexture = externalSharedRenderTexture != null ? externalSharedRenderTexture : programRenderTexture;
            if (targetTexture == null)
            {
                return;
            }

            if (!targetTexture.IsCreated())
            {
                targetTexture.Create();
            }

            Graphics.Blit(_sourcePreviewTexture, targetTexture);
        }

        /// <summary>
        /// An active override wins even when its texture is null. Otherwise the provider's current
        /// preview is returned and cached.
        /// </summary>
        private Texture ResolveCurrentSourceTexture()
        {
            if (_temporarySourceOverrideActive)
            {
                return _temporarySourceOverrideTexture;
            }

            ResolveSourceProvider(false);
            if (_sourceProvider == null)
            {
                return null;
            }

            _sourcePreviewTexture = _sourceProvider.PreviewTexture;
            return _sourcePreviewTexture;
        }

        /// <summary>
        /// Only sources that are not render textures and come from a URL starting with rtsp (in any
        /// letter case) are flipped; everything else is copied as it is.
        /// </summary>
        private bool SourceTextureNeedsVerticalFlip(Texture sourceTexture)
        {
            if (sourceTexture == null || sourceTexture is RenderTexture)
            {
                return false;
            }

            if (_sourceProvider == null)
            {
                return false;
            }

            string sourceUrl = _sourceProvider.SourceUrl;
            return !string.IsNullOrWhiteSpace(sourceUrl) &&
                   sourceUrl.StartsWith("rtsp", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RenderTexture.active is restored in finally so other rendering is not left bound to the
        /// program texture if the clear throws.
        /// </summary>
        private void ClearProgramRenderTexture(Color color)
        {
            if (programRenderTexture == null)
            {
                return;
            }

            RenderTexture prevTarget = RenderTexture.active;
            try
            {
                RenderTexture.active = programRenderTexture;
                GL.Clear(true, true, color);
            }
            finally
            {
                RenderTexture.active = prevTarget;
            }
        }

        /// <summary>
        /// The capture texture is recreated only when it is missing, not created, or differs in
        /// size or format; for example, when the program texture goes from 1280x720 to 1920x1080.
        /// It has no depth buffer because only color is copied.
        /// </summary>
        private RenderTexture PrepareStableCaptureTexture()
        {
            if (programRenderTexture == null)
            {
                return null;
            }

            if (_streamCaptureTexture == null ||
                !_streamCaptureTexture.IsCreated() ||
                _streamCaptureTexture.width != programRenderTexture.width ||
                _streamCaptureTexture.height != programRenderTexture.height ||
                _streamCaptureTexture.format != programRenderTexture.format)
            {
                ReleaseStreamCaptureTexture();
                _streamCaptureTexture = new RenderTexture(
                    programRenderTexture.width,
                    programRenderTexture.height,
                    0,
                    programRenderTexture.format)
                {
                    name = "JalriTor_StreamCaptureRT",
                    antiAliasing = 1,
                    useMipMap = false,
                    autoGenerateMips = false,
                    wrapMode = wrapMode,
                    filterMode = filterMode
                };
                _streamCaptureTexture.Create();
            }

            Graphics.Blit(programRenderTexture, _streamCaptureTexture);
            return _streamCaptureTexture;
        }

        /// <summary>
        /// The search stops at the first active Screen Space Overlay canvas; the warning itself is
        /// logged once.
        /// </summary>
        private void WarnIfOverlayCanvasWillNotBeCaptured()
        {
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (canvas == null || !canvas.isActiveAndEnabled)
                {
                    continue;
                }

                if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    if (!_warnedAboutOverlayCanvasMode)
                    {
                        Debug.LogWarning("[ProgramOutputProvider] A Screen Space Overlay canvas is active. " +
                            "It will not be captured by the broadcast camera output. Use Screen Space Camera or World Space on the broadcast camera for stream overlays.");
                        _warnedAboutOverlayCanvasMode = true;
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Renders only into owned program textures, so shared or inspector-assigned textures are
        /// never drawn over here. In composite mode the camera's target, clear flags and background
        /// color are saved and restored, so its regular rendering settings stay the same after this
        /// one render.
        /// </summary>
        private void RenderProgramCameraIfNeeded()
        {
            Camera activeCamera = GetActiveProgramCamera();
            if (activeCamera == null || programRenderTexture == null || !_ownsRenderTexture)
            {
                return;
            }

            if (!programRenderTexture.IsCreated())
            {
                programRenderTexture.Create();
            }

            if (useCompositeCameraOutput)
            {
                RenderTexture previousTarget = activeCamera.targetTexture;
                CameraClearFlags previousClearFlags = activeCamera.clearFlags;
                Color previousBackgroundColor = activeCamera.backgroundColor;

                try
                {
                    activeCamera.targetTexture = programRenderTexture;
                    if (_compositeSourceTextureCopiedThisFrame)
                    {
                        // Depth-only clearing keeps the source frame copied this frame underneath
                        // the camera's output; without a copied frame, the camera's own clear
                        // flags apply.
                        activeCamera.clearFlags = CameraClearFlags.Depth;
                    }

                    activeCamera.Render();
                }
                finally
                {
                    activeCamera.targetTexture = previousTarget;
                    activeCamera.clearFlags = previousClearFlags;
                    activeCamera.backgroundColor = previousBackgroundColor;
                }
                return;
            }

            // Non-composite mode: the target is set to the program texture if needed, then the
            // camera is rendered once more for this capture.
            ApplyTargetTexture();
            activeCamera.Render();
        }

        /// <summary>
        /// Returns the assigned camera, falling back to Camera.main, which may also be null.
        /// </summary>
        private Camera GetActiveProgramCamera()
        {
            if (programCamera != null)
            {
                return programCamera;
            }

            return Camera.main;
        }

        /// <summary>
        /// An exception from Release is swallowed so the object is still destroyed. Destroy is used
        /// in play mode and DestroyImmediate in edit mode, where deferred destruction is not
        /// available.
        /// </summary>
        private void ReleaseStreamCaptureTexture()
        {
            if (_streamCaptureTexture == null)
            {
                return;
            }

            try
            {
                if (_streamCaptureTexture.IsCreated())
                {
                    _streamCaptureTexture.Release();
                }
            }
            catch
            {
            }

            if (Application.isPlaying)
            {
                Destroy(_streamCaptureTexture);
            }
            else
            {
                DestroyImmediate(_streamCaptureTexture);
            }

            _streamCaptureTexture = null;
        }

        /// <summary>
        /// The texture is detached from every camera before it is released, so no camera keeps a
        /// destroyed target. The ref parameter nulls the caller's field.
        /// </summary>
        private void DestroyOwnedRenderTexture(ref RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                return;
            }

            RenderTexture rt = renderTexture;
            DetachRenderTextureFromCameras(rt);

            try
            {
                if (rt.IsCreated())
                {
                    rt.Release();
                }
            }
            catch
            {
            }

            if (Application.isPlaying)
            {
                Destroy(rt);
            }
            else
            {
                DestroyImmediate(rt);
            }

            renderTexture = null;
        }

        /// <summary>
        /// Searches inactive cameras too, since they can still hold the texture as their target.
        /// </summary>
        private static void DetachRenderTextureFromCameras(RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                return;
            }

            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera cam = cameras[i];
                if (cam != null && cam.targetTexture == renderTexture)
                {
                    cam.targetTexture = null;
                }
            }
        }
    }
}

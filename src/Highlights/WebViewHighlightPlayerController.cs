/*
 * Plays a highlight clip inside a Vuplex web view by choosing one source for each request. A
 * directly playable clip URL or existing local file comes first; after that a YouTube video id is
 * used, either in inline HTML, as a direct embed URL, or through a hosted player page with query
 * parameters. PlayHighlight and Stop share the _playSessionId counter: each call bumps it, and
 * every async continuation compares its captured id, so a newer request or a Stop cancels older
 * pending work. The web view must finish initializing before anything is loaded. The player
 * surface is shown or hidden through a CanvasGroup rather than by deactivating the object.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using Vuplex.WebView;

namespace JalriTor.Highlights
{
    public class WebViewHighlightPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Either prefab may be assigned. When both are set, every helper uses this one and the
        /// canvas prefab is ignored.
        /// </summary>
        [SerializeField] private WebViewPrefab webViewPrefab;
        [SerializeField] private CanvasWebViewPrefab canvasWebViewPrefab;
        [SerializeField] private GameObject playerRoot;
        /// <summary>
        /// Mode flags for id-based playback: the inline player wins over the direct embed, and when
        /// both are false the hosted player page is used. A direct clip URL or local file bypasses
        /// all three.
        /// </summary>
        [SerializeField] private bool useInlineHtmlPlayer = false;
        [SerializeField] private bool useDirectYouTubeEmbed = false;

        [Header("Playback Source")]
        [SerializeField] private string hostedPlayerBaseUrl = "https://api.player-host.example/highlight-player.html";
        /// <summary>
        /// Selects the youtube-nocookie host for both the embed URL and the IFrame API script.
        /// </summary>
        [SerializeField] private bool useNoCookieEmbedHost = true;

        [Header("YouTube")]
        [SerializeField] private string youtubeEmbedOrigin = "https://api.player-host.example";
        [SerializeField] private bool showControls = true;

        [Header("Playback Options")]
        [SerializeField] private bool autoplay = false;
        /// <summary>
        /// Either this or autoplay turns autoplay on, so with the defaults playback starts without
        /// user input.
        /// </summary>
        [SerializeField] private bool forceImmediatePlayback = true;
        [SerializeField] private bool muteOnAutoplay = false;
        /// <summary>
        /// Muting is applied only when autoplay is on. Either this flag or muteOnAutoplay is
        /// enough.
        /// </summary>
        [SerializeField] private bool forceMuteForImmediatePlayback = true;
        [SerializeField] private bool enableAudioAfterAutoplayStarts = true;
        /// <summary>
        /// Converted to milliseconds with a 100 ms floor wherever it is used, e.g. 0.8 becomes 800
        /// ms and 0.05 becomes 100 ms.
        /// </summary>
        [SerializeField] private float audioEnableDelaySeconds = 0.8f;
        /// <summary>
        /// Read only by TryKickoffPlayback, which returns at once when this is false.
        /// </summary>
        [SerializeField] private bool aggressivelyKickoffPlayback = true;

        /// <summary>
        /// Becomes true only after a prefab reports it is initialized with a non-null WebView. It
        /// never resets, so later calls skip initialization.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Holds the URL, or an "inline:" marker plus the video id, of the last load started; Stop
        /// clears it.
        /// </summary>
        private string _lastPlaybackUrl = null;
        /// <summary>
        /// Incremented by every PlayHighlight and Stop. Async work holds the value it started with
        /// and abandons itself when the field has moved on.
        /// </summary>
        private int _playSessionId;
        /// <summary>
        /// Cached per prefab by ApplySurfaceVisibility through a ref parameter, so the component is
        /// looked up or added only once.
        /// </summary>
        private CanvasGroup _webViewPrefabCanvasGroup;
        private CanvasGroup _canvasWebViewPrefabCanvasGroup;

        /// <summary>
        /// Declared async void, so the caller cannot await it or observe exceptions thrown after
        /// its first await. Overlapping calls are resolved by the session id instead.
        /// </summary>
        public async void PlayHighlight(HighlightRecord record)
        {
            if (record == null)
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] record is null");
                return;
            }

            // Start is floored and clamped to zero, and end is ceiled, so the window covers the
            // whole fractional clip. For example, 12.7 to 18.2 becomes 12 to 19.
            int start = Mathf.Max(0, Mathf.FloorToInt((float)record.clipStartSeconds));
            int end = Mathf.CeilToInt((float)record.clipEndSeconds);

            int recordDuration = Mathf.CeilToInt((float)record.durationSeconds);
            // An empty or inverted window is replaced by at least 30 seconds. For example, start
            // 40, end 40 and durationSeconds 12.3 gives max(30, 13), so end is 70. A duration of
            // 45 gives end 85.
            if (end <= start)
            {
                int fallbackLength = recordDuration > 0 ? recordDuration : 30;
                fallbackLength = Mathf.Max(30, fallbackLength);
                end = start + fallbackLength;
            }

            // Captured before the first await, so a later PlayHighlight or Stop during
            // initialization makes this call return at the check below.
            int sessionId = ++_playSessionId;

            // Initialization can fail when no prefab is assigned or its WebView stays null; the
            // call then returns without showing anything.
            await EnsureInitialized();
            if (!_initialized || sessionId != _playSessionId)
                return;

            if (playerRoot != null)
                playerRoot.SetActive(true);

            // Reverses a previous Stop, which left the surface at zero alpha with raycasts blocked
            // off.
            SetSurfaceVisible(true);

            bool shouldAutoplay = forceImmediatePlayback || autoplay;
            // Mute never applies without autoplay. With the defaults both flags are true.
            bool shouldMute = shouldAutoplay && (forceMuteForImmediatePlayback || muteOnAutoplay);
            string origin = GetEffectiveOrigin();

            // A remote clip URL or an existing local file takes priority over every YouTube route.
            // Its page script handles the delayed unmute itself, so no later audio step is
            // scheduled here.
            if (TryGetDirectPlayableUrl(record, out string directPlayableUrl))
            {
                _lastPlaybackUrl = directPlayableUrl;
                LoadHtml(BuildDirectVideoPlayerHtml(
                    directPlayableUrl,
                    shouldAutoplay,
                    shouldMute,
                    showControls,
                    enableAudioAfterAutoplayStarts,
                    audioEnableDelaySeconds));
                return;
            }

            // Reached when videoFilePath is set but could not be normalized, meaning it is not a
            // URL and no file exists there yet. The call then stops rather than falling back to a
            // YouTube id.
            if (!string.IsNullOrWhiteSpace(record.videoFilePath))
            {
                Debug.Log("[WebViewHighlightPlayerController] Local highlight clip is not ready yet: " + record.videoFilePath);
                return;
            }

            // Takes the first non-blank field in order: sourceVideoId, sourceVideoUrl,
            // youtubeVideoId, youtubeVideoUrl. A URL field that yields no id still ends the search
            // with an empty result.
            string videoId = ExtractVideoId(record);
            if (string.IsNullOrWhiteSpace(videoId))
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] Missing clip URL and sourceVideoId; highlight cannot be played yet.");
                return;
            }

            // The inline page builds the YouTube player itself and schedules its own unmute, so
            // this branch returns right after loading.
            if (useInlineHtmlPlayer)
            {
                _lastPlaybackUrl = "inline:" + videoId;
                LoadHtml(BuildInlinePlayerHtml(
                    videoId,
                    start,
                    end,
                    shouldAutoplay,
                    shouldMute,
                    showControls,
                    enableAudioAfterAutoplayStarts,
                    audioEnableDelaySeconds,
                    origin,
                    useNoCookieEmbedHost));
                return;
            }

            // Clip limits, autoplay and mute go into the embed query string. No unmute step
            // follows for this route.
            if (useDirectYouTubeEmbed)
            {
                string embedUrl = BuildYouTubeEmbedUrl(
                    videoId,
                    start,
                    end,
                    shouldAutoplay,
                    shouldMute,
                    showControls,
                    origin,
                    useNoCookieEmbedHost);

                _lastPlaybackUrl = embedUrl;
                LoadUrl(embedUrl);
                return;
            }

            if (string.IsNullOrWhiteSpace(hostedPlayerBaseUrl))
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] hostedPlayerBaseUrl is not assigned.");
                return;
            }

            // The video id and origin are URL-escaped, while numbers and flags are written raw. A
            // fresh nonce and millisecond timestamp make every request URL distinct.
            string url =
                hostedPlayerBaseUrl +
                "?videoId=" + Uri.EscapeDataString(videoId) +
                "&start=" + start +
                "&end=" + end +
                "&autoplay=" + (shouldAutoplay ? "1" : "0") +
                "&mute=" + (shouldMute ? "1" : "0") +
                "&controls=" + (showControls ? "1" : "0") +
                "&origin=" + Uri.EscapeDataString(origin) +
                "&nonce=" + Guid.NewGuid().ToString("N") +
                "&_ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            Debug.Log("[WebViewHighlightPlayerController] Loading hosted player URL: " + url);

            // Clears the previous page before the hosted URL loads; the short delay gives the
            // blank page time to replace it.
            LoadHtml(BuildBlankHtml());

            await Task.Delay(120);
            // A Stop or newer PlayHighlight during the delay cancels this load before it starts.
            if (sessionId != _playSessionId)
                return;

            _lastPlaybackUrl = url;
            LoadUrl(url);

            // The delayed unmute is scheduled only when playback was started muted and the
            // enable-after-start option is on.
            if (shouldAutoplay && shouldMute && enableAudioAfterAutoplayStarts)
                await TryEnableAudioAfterPlaybackStarts(sessionId);
        }

        public void Stop()
        {
            Stop(true);
        }

        /// <summary>
        /// Bumping the session first makes any pending PlayHighlight or audio task exit at its next
        /// check, even one waiting on initialization.
        /// </summary>
        public void Stop(bool hideRoot)
        {
            _playSessionId++;
            _lastPlaybackUrl = null;

            // Before initialization there is no web view to blank, so only visibility is changed.
            if (!_initialized)
            {
                if (hideRoot && playerRoot != null)
                    playerRoot.SetActive(false);

                SetSurfaceVisible(false);
                return;
            }

            // Loading a blank page is what halts the running media; hiding the surface alone would
            // leave it playing.
            LoadHtml(BuildBlankHtml());
            SetSurfaceVisible(false);

            if (hideRoot && playerRoot != null)
                playerRoot.SetActive(false);
        }

        /// <summary>
        /// Only the first assigned prefab is awaited. If its WebView is still null afterwards,
        /// _initialized stays false and the next call tries again.
        /// </summary>
        private async Task EnsureInitialized()
        {
            if (_initialized)
                return;

            // Activates the player root and every ancestor of each prefab before waiting, so the
            // prefabs are active in the hierarchy.
            EnsureWebViewHierarchyActive();

            if (webViewPrefab != null)
            {
                await webViewPrefab.WaitUntilInitialized();
                _initialized = webViewPrefab.WebView != null;
                return;
            }

            if (canvasWebViewPrefab != null)
            {
                await canvasWebViewPrefab.WaitUntilInitialized();
                _initialized = canvasWebViewPrefab.WebView != null;
                return;
            }

            Debug.LogWarning("[WebViewHighlightPlayerController] No WebViewPrefab or CanvasWebViewPrefab assigned.");
        }

        private void EnsureWebViewHierarchyActive()
        {
            if (playerRoot != null && !playerRoot.activeSelf)
                playerRoot.SetActive(true);

            if (webViewPrefab != null)
                EnsureGameObjectHierarchyActive(webViewPrefab.gameObject);

            if (canvasWebViewPrefab != null)
                EnsureGameObjectHierarchyActive(canvasWebViewPrefab.gameObject);
        }

        /// <summary>
        /// Walks from the target up to the scene root and activates any inactive object. A single
        /// inactive ancestor would keep the target inactive in the hierarchy.
        /// </summary>
        private static void EnsureGameObjectHierarchyActive(GameObject target)
        {
            if (target == null)
                return;

            Transform current = target.transform;
            while (current != null)
            {
                if (!current.gameObject.activeSelf)
                    current.gameObject.SetActive(true);

                current = current.parent;
            }
        }

        /// <summary>
        /// Uses the same precedence as EnsureInitialized. Does nothing if neither prefab has a web
        /// view.
        /// </summary>
        private void LoadUrl(string url)
        {
            if (webViewPrefab != null && webViewPrefab.WebView != null)
            {
                webViewPrefab.WebView.LoadUrl(url);
                return;
            }

            if (canvasWebViewPrefab != null && canvasWebViewPrefab.WebView != null)
                canvasWebViewPrefab.WebView.LoadUrl(url);
        }

        /// <summary>
        /// Mirrors LoadUrl with the same prefab precedence and the same silent no-op.
        /// </summary>
        private void LoadHtml(string html)
        {
            if (webViewPrefab != null && webViewPrefab.WebView != null)
            {
                webViewPrefab.WebView.LoadHtml(html);
                return;
            }

            if (canvasWebViewPrefab != null && canvasWebViewPrefab.WebView != null)
                canvasWebViewPrefab.WebView.LoadHtml(html);
        }

        /// <summary>
        /// Returns the web view used by the async helpers, or null when none exists yet.
        /// </summary>
        private IWebView GetWebView()
        {
            if (webViewPrefab != null && webViewPrefab.WebView != null)
                return webViewPrefab.WebView;

            if (canvasWebViewPrefab != null && canvasWebViewPrefab.WebView != null)
                return canvasWebViewPrefab.WebView;

            return null;
        }

        private void SetSurfaceVisible(bool visible)
        {
            if (webViewPrefab != null)
                ApplySurfaceVisibility(webViewPrefab.gameObject, ref _webViewPrefabCanvasGroup, visible);

            if (canvasWebViewPrefab != null)
                ApplySurfaceVisibility(canvasWebViewPrefab.gameObject, ref _canvasWebViewPrefabCanvasGroup, visible);
        }

        /// <summary>
        /// Hiding uses alpha 0 with interaction and raycasts disabled, and the target is
        /// reactivated even when hiding, so the GameObject stays active in both states.
        /// </summary>
        private static void ApplySurfaceVisibility(GameObject target, ref CanvasGroup canvasGroup, bool visible)
        {
            if (target == null)
                return;

            if (!target.activeSelf)
                target.SetActive(true);

            // Fills the caller's cached field. An existing CanvasGroup is reused before a new one
            // is added.
            if (canvasGroup == null)
            {
                canvasGroup = target.GetComponent<CanvasGroup>();
                if (canvasGroup == null)
                    canvasGroup = target.AddComponent<CanvasGroup>();
            }

            canvasGroup.alpha = visible ? 1f : 0f;
            canvasGroup.interactable = visible;
            canvasGroup.blocksRaycasts = visible;
        }

        /// <summary>
        /// Waits for the next page load, then the configured delay of at least 100 ms, then runs
        /// the unmute script. The session is checked after each wait so a Stop in between prevents
        /// the unmute.
        /// </summary>
        private async Task TryEnableAudioAfterPlaybackStarts(int sessionId)
        {
            IWebView webView = GetWebView();
            if (webView == null)
                return;

            try
            {
                // Called after LoadUrl has started, so it waits for the hosted page load. A
                // failure here only logs and skips the unmute.
                await webView.WaitForNextPageLoadToFinish();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] Waiting for highlight page load failed: " + ex.Message);
                return;
            }

            if (sessionId != _playSessionId)
                return;

            await Task.Delay(Mathf.Max(100, Mathf.RoundToInt(audioEnableDelaySeconds * 1000f)));
            if (sessionId != _playSessionId)
                return;

            try
            {
                // A script failure is logged and not retried, since the script already retries
                // itself inside the page.
                await webView.ExecuteJavaScript(BuildEnableAudioScript());
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] Failed to enable highlight audio after autoplay: " + ex.Message);
            }
        }

        /// <summary>
        /// After a page load, runs the kickoff script three times at cumulative delays of 150, 750
        /// and 2150 ms. The session is rechecked before each attempt, and one failed attempt does
        /// not stop the next.
        /// </summary>
        private async Task TryKickoffPlayback(int sessionId, bool startMuted)
        {
            if (!aggressivelyKickoffPlayback)
                return;

            IWebView webView = GetWebView();
            if (webView == null)
                return;

            try
            {
                await webView.WaitForNextPageLoadToFinish();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] Waiting for highlight page load before playback kickoff failed: " + ex.Message);
                return;
            }

            if (sessionId != _playSessionId)
                return;

            int[] delaysMs = new int[] { 150, 600, 1400 };
            for (int i = 0; i < delaysMs.Length; i++)
            {
                await Task.Delay(delaysMs[i]);
                if (sessionId != _playSessionId)
                    return;

                try
                {
                    await webView.ExecuteJavaScript(BuildKickoffPlaybackScript(startMuted));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[WebViewHighlightPlayerController] Playback kickoff attempt failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Like TryKickoffPlayback but without the enable flag. Each of three attempts, after 100,
        /// 600 and 1800 ms cumulative, first clicks the centre of the view in normalized
        /// coordinates and then runs the hosted kickoff script.
        /// </summary>
        private async Task TryKickoffHostedPlayback(int sessionId, bool startMuted)
        {
            IWebView webView = GetWebView();
            if (webView == null)
                return;

            try
            {
                await webView.WaitForNextPageLoadToFinish();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[WebViewHighlightPlayerController] Waiting for hosted highlight page load before autoplay failed: " + ex.Message);
                return;
            }

            if (sessionId != _playSessionId)
                return;

            int[] delaysMs = new int[] { 100, 500, 1200 };
            for (int i = 0; i < delaysMs.Length; i++)
            {
                await Task.Delay(delaysMs[i]);
                if (sessionId != _playSessionId)
                    return;

                try
                {
                    // The click and the script sit in separate try blocks, so a failed click still
                    // lets the script run.
                    webView.Click(new Vector2(0.5f, 0.5f), false);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[WebViewHighlightPlayerController] Hosted playback click attempt failed: " + ex.Message);
                }

                try
                {
                    await webView.ExecuteJavaScript(BuildHostedPlaybackKickoffScript(startMuted));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[WebViewHighlightPlayerController] Hosted playback kickoff attempt failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Black, margin-free page used to clear the view on Stop and before each hosted load.
        /// </summary>
        private static string BuildBlankHtml()
        {
            return "<!doctype html><html><head><meta charset='utf-8'></head><body style='margin:0;background:black;'></body></html>";
        }

        /// <summary>
        /// Tries every known way to unmute: window.player, window.ytPlayer, helper globals, JSON
        /// command messages posted to the first iframe and the first video element. Each attempt is
        /// wrapped in try/catch and the whole set repeats at 0, 300 and 900 ms.
        /// </summary>
        private static string BuildEnableAudioScript()
        {
            return @"
                (function() {
                    function tryUnmute() {
                        try {
                            if (window.player) {
                                if (typeof window.player.unMute === 'function') window.player.unMute();
                                if (typeof window.player.setVolume === 'function') window.player.setVolume(100);
                                if (typeof window.player.playVideo === 'function') window.player.playVideo();
                            }
                            if (window.ytPlayer) {
                                if (typeof window.ytPlayer.unMute === 'function') window.ytPlayer.unMute();
                                if (typeof window.ytPlayer.setVolume === 'function') window.ytPlayer.setVolume(100);
                                if (typeof window.ytPlayer.playVideo === 'function') window.ytPlayer.playVideo();
                            }
                            if (typeof window.unmutePlayer === 'function') window.unmutePlayer();
                            if (typeof window.setMuted === 'function') window.setMuted(false);

                            var iframe = document.querySelector('iframe');
                            if (iframe && iframe.contentWindow) {
                                iframe.contentWindow.postMessage('{""event"":""command"",""func"":""unMute"",""args"":[]}', '*');
                                iframe.contentWindow.postMessage('{""event"":""command"",""func"":""setVolume"",""args"":[100]}', '*');
                                iframe.contentWindow.postMessage('{""event"":""command"",""func"":""playVideo"",""args"":[]}', '*');
                            }

                            var video = document.querySelector('video');
                            if (video) {
                                video.muted = false;
                                video.volume = 1;
                                if (typeof video.play === 'function') video.play().catch(function() {});
                            }
                        } catch (e) {}
                    }

                    tryUnmute();
                    setTimeout(tryUnmute, 300);
                    setTimeout(tryUnmute, 900);
                    return true;
                })();";
        }

        /// <summary>
        /// The URL sits inside a single-quoted src attribute, which is why the escaper turns
        /// apostrophes into &amp;#39;. Blank input produces an empty src.
        /// </summary>
        private static string BuildDirectVideoPlayerHtml(
            string videoUrl,
            bool shouldAutoplay,
            bool shouldMute,
            bool showControls,
            bool enableAudioAfterStart,
            float audioDelaySeconds)
        {
            string escapedUrl = EscapeForHtmlAttribute(videoUrl);
            // Inserted into the script as a bare number of milliseconds, e.g. 0.8 seconds becomes
            // "800".
            string audioDelayMs = Mathf.Max(100, Mathf.RoundToInt(audioDelaySeconds * 1000f)).ToString();

            // keepMuted is shared, so once the delayed unmute clears it, later kickPlay retries
            // keep the sound on. With an 800 ms delay, the 900 ms retry plays unmuted.
            return @"<!doctype html>
<html>
<head>
    <meta charset='utf-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1'>
    <style>
        html, body {
            margin: 0;
            padding: 0;
            width: 100%;
            height: 100%;
            background: #000;
            overflow: hidden;
        }
        body {
            display: flex;
            align-items: center;
            justify-content: center;
        }
        video {
            width: 100%;
            height: 100%;
            background: #000;
            object-fit: contain;
        }
    </style>
</head>
<body>
    <video id='highlightVideo' " + (showControls ? "controls" : string.Empty) + " " + (shouldAutoplay ? "autoplay" : string.Empty) + " " + (shouldMute ? "muted" : string.Empty) + @" playsinline preload='auto'>
        <source src='" + escapedUrl + @"' />
    </video>
    <script>
        (function() {
            var video = document.getElementById('highlightVideo');
            if (!video) return;

            var keepMuted = " + (shouldMute ? "true" : "false") + @";

            function kickPlay() {
                try {
                    video.muted = keepMuted;
                    video.volume = keepMuted ? 0 : 1;
                    video.play().catch(function() {});
                } catch (e) {}
            }

            if (" + (shouldAutoplay ? "true" : "false") + @") {
                kickPlay();
                setTimeout(kickPlay, 250);
                setTimeout(kickPlay, 900);
            }

            if (" + (shouldMute && enableAudioAfterStart ? "true" : "false") + @") {
                setTimeout(function() {
                    keepMuted = false;
                    try {
                        video.muted = false;
                        video.volume = 1;
                    } catch (e) {}
                }, " + audioDelayMs + @");
            }
        })();
    </script>
</body>
</html>";
        }

        /// <summary>
        /// Both string values are escaped for single-quoted JavaScript literals, while numbers and
        /// booleans are written as bare tokens.
        /// </summary>
        private static string BuildInlinePlayerHtml(
            string videoId,
            int start,
            int end,
            bool shouldAutoplay,
            bool shouldMute,
            bool showControls,
            bool enableAudioAfterStart,
            float audioDelaySeconds,
            string origin,
            bool useNoCookieHost)
        {
            string escapedId = EscapeForJavaScript(videoId);
            string escapedOrigin = EscapeForJavaScript(origin);
            string audioDelayMs = Mathf.Max(100, Mathf.RoundToInt(audioDelaySeconds * 1000f)).ToString();

            // Used with string.Format, so literal CSS and JS braces are doubled and placeholders 0
            // to 9 map in order to the arguments below.
            return string.Format(
                @"<!doctype html>
<html>
<head>
    <meta charset='utf-8'>
    <meta name='viewport' content='width=device-width, initial-scale=1'>
    <style>
        html, body {{
            margin: 0;
            padding: 0;
            width: 100%;
            height: 100%;
            overflow: hidden;
            background: #000;
        }}
        #player {{
            width: 100%;
            height: 100%;
        }}
        #status {{
            position: absolute;
            left: 12px;
            bottom: 12px;
            padding: 6px 10px;
            border-radius: 6px;
            background: rgba(0,0,0,0.65);
            color: #fff;
            font-family: Arial, sans-serif;
            font-size: 12px;
            z-index: 10;
        }}
    </style>
</head>
<body>
    <div id='player'></div>
    <div id='status'>Loading highlight...</div>
    <script>
        var player = null;
        var clipStart = {0};
        var clipEnd = {1};
        var shouldAutoplay = {2};
        var shouldMute = {3};
        var enableAudioAfterStart = {4};
        var audioDelayMs = {5};
        var pollHandle = null;

        function setStatus(text) {{
            var status = document.getElementById('status');
            if (status) status.textContent = text;
        }}

        function stopAtClipEnd() {{
            if (!player || typeof player.getCurrentTime !== 'function') return;
            try {{
                var now = player.getCurrentTime();
                if (clipEnd > clipStart && now >= clipEnd - 0.15) {{
                    if (typeof player.pauseVideo === 'function') player.pauseVideo();
                    clearInterval(pollHandle);
                    pollHandle = null;
                    setStatus('Highlight finished');
                }}
            }} catch (e) {{}}
        }}

        function beginPlayback() {{
            if (!player) return;
            try {{
                if (shouldMute && typeof player.mute === 'function') player.mute();
                if (!shouldMute && typeof player.unMute === 'function') player.unMute();
                if (typeof player.seekTo === 'function') player.seekTo(clipStart, true);
                if (typeof player.playVideo === 'function') player.playVideo();
                setStatus('Playing highlight...');
            }} catch (e) {{
                setStatus('Playback start failed');
            }}

            if (pollHandle) clearInterval(pollHandle);
            pollHandle = setInterval(stopAtClipEnd, 150);

            if (shouldMute && enableAudioAfterStart) {{
                setTimeout(function() {{
                    try {{
                        if (player && typeof player.unMute === 'function') player.unMute();
                        if (player && typeof player.setVolume === 'function') player.setVolume(100);
                    }} catch (e) {{}}
                }}, audioDelayMs);
            }}
        }}

        function onYouTubeIframeAPIReady() {{
            player = new YT.Player('player', {{
                width: '100%',
                height: '100%',
                videoId: '{6}',
                playerVars: {{
                    autoplay: shouldAutoplay ? 1 : 0,
                    controls: {7},
                    start: clipStart,
                    end: clipEnd,
                    mute: shouldMute ? 1 : 0,
                    rel: 0,
                    playsinline: 1,
                    modestbranding: 1,
                    enablejsapi: 1,
                    origin: '{8}'
                }},
                events: {{
                    onReady: function() {{
                        setStatus('Player ready');
                        if (shouldAutoplay) beginPlayback();
                    }},
                    onStateChange: function(event) {{
                        if (event.data === YT.PlayerState.PLAYING) {{
                            setStatus('Playing highlight...');
                        }} else if (event.data === YT.PlayerState.BUFFERING) {{
                            setStatus('Buffering highlight...');
                        }} else if (event.data === YT.PlayerState.ENDED) {{
                            setStatus('Highlight finished');
                        }}
                    }},
                    onError: function(event) {{
                        setStatus('Player error: ' + event.data);
                    }}
                }}
            }});
        }}
    </script>
    <script src='{9}'></script>
</body>
</html>",
                start,
                end,
                shouldAutoplay ? "true" : "false",
                shouldMute ? "true" : "false",
                enableAudioAfterStart ? "true" : "false",
                audioDelayMs,
                escapedId,
                showControls ? "1" : "0",
                escapedOrigin,
                GetYouTubeIframeApiUrl(useNoCookieHost));
        }

        /// <summary>
        /// Clamps start to zero and forces end at least one second past it. For example, start 0
        /// and end 0 becomes start=0&amp;end=1.
        /// </summary>
        private static string BuildYouTubeEmbedUrl(
            string videoId,
            int start,
            int end,
            bool shouldAutoplay,
            bool shouldMute,
            bool showControls,
            string origin,
            bool useNoCookieHost)
        {
            string host = useNoCookieHost
                ? "https://www.youtube-nocookie.com"
                : "https://www.youtube.com";

            return host + "/embed/" + Uri.EscapeDataString(videoId) +
                   "?start=" + Mathf.Max(0, start) +
                   "&end=" + Mathf.Max(Mathf.Max(0, start) + 1, end) +
                   "&autoplay=" + (shouldAutoplay ? "1" : "0") +
                   "&mute=" + (shouldMute ? "1" : "0") +
                   "&controls=" + (showControls ? "1" : "0") +
                   "&playsinline=1" +
                   "&rel=0" +
                   "&modestbranding=1" +
                   "&enablejsapi=1" +
                   "&origin=" + Uri.EscapeDataString(origin);
        }

        private static string GetYouTubeIframeApiUrl(bool useNoCookieHost)
        {
            return useNoCookieHost
                ? "https://www.youtube-nocookie.com/iframe_api"
                : "https://www.youtube.com/iframe_api";
        }

        /// <summary>
        /// Escapes backslashes before quotes, so an inserted backslash is not doubled again, and
        /// drops line breaks. For example, O'Brien becomes O\'Brien. Blank or whitespace-only input
        /// returns empty.
        /// </summary>
        private static string EscapeForJavaScript(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty);
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added afterwards are not escaped a second
        /// time.
        /// </summary>
        private static string EscapeForHtmlAttribute(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return value
                .Replace("&", "&amp;")
                .Replace("'", "&#39;")
                .Replace("\"", "&quot;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// The muted flag is written into the script as a bare JS literal, so expressions like
        /// !true appear in the page. Each attempt calls every available play route and clicks the
        /// first match for each selector, including the page's first plain button.
        /// </summary>
        private static string BuildKickoffPlaybackScript(bool startMuted)
        {
            string mutedJson = startMuted ? "true" : "false";

            return @"
                (function() {
                    function clickElement(element) {
                        if (!element) return;
                        try { element.click(); } catch (e) {}
                        try {
                            element.dispatchEvent(new MouseEvent('click', { bubbles: true, cancelable: true, view: window }));
                        } catch (e) {}
                    }

                    function tryStart() {
                        try {
                            if (window.player) {
                                if (typeof window.player.mute === 'function' && " + mutedJson + @") window.player.mute();
                                if (typeof window.player.unMute === 'function' && !" + mutedJson + @") window.player.unMute();
                                if (typeof window.player.playVideo === 'function') window.player.playVideo();
                            }
                            if (window.ytPlayer) {
                                if (typeof window.ytPlayer.mute === 'function' && " + mutedJson + @") window.ytPlayer.mute();
                                if (typeof window.ytPlayer.unMute === 'function' && !" + mutedJson + @") window.ytPlayer.unMute();
                                if (typeof window.ytPlayer.playVideo === 'function') window.ytPlayer.playVideo();
                            }
                            if (typeof window.playClip === 'function') window.playClip();
                            if (typeof window.playHighlight === 'function') window.playHighlight();
                            if (typeof window.startPlayback === 'function') window.startPlayback();

                            var iframe = document.querySelector('iframe');
                            if (iframe && iframe.contentWindow) {
                                iframe.contentWindow.postMessage('{""event"":""command"",""func"":""playVideo"",""args"":[]}', '*');
                                if (" + mutedJson + @")
                                    iframe.contentWindow.postMessage('{""event"":""command"",""func"":""mute"",""args"":[]}', '*');
                            }

                            var video = document.querySelector('video');
                            if (video) {
                                video.muted = " + mutedJson + @";
                                video.autoplay = true;
                                video.volume = " + mutedJson + @" ? 0 : 1;
                                if (typeof video.play === 'function') video.play().catch(function() {});
                            }

                            var playSelectors = [
                                '[data-action=""play""]',
                                '[data-testid=""play""]',
                                '.play-button',
                                '.ytp-large-play-button',
                                '.ytp-play-button',
                                'button[aria-label*=""Play""]',
                                'button[title*=""Play""]',
                                'button'
                            ];

                            for (var i = 0; i < playSelectors.length; i++) {
                                var element = document.querySelector(playSelectors[i]);
                                if (element) {
                                    clickElement(element);
                                }
                            }
                        } catch (e) {}
                    }

                    tryStart();
                    setTimeout(tryStart, 250);
                    setTimeout(tryStart, 800);
                    return true;
                })();";
        }

        /// <summary>
        /// Each attempt stops at the first route that succeeds: handleUserPlay, then
        /// player.playVideo, then an element with id playButton. The attempt repeats at 0, 250 and
        /// 800 ms.
        /// </summary>
        private static string BuildHostedPlaybackKickoffScript(bool startMuted)
        {
            string mutedJson = startMuted ? "true" : "false";

            return @"
                (function() {
                    function hostedAutoplayStart() {
                        try {
                            if (typeof window.handleUserPlay === 'function') {
                                window.handleUserPlay();
                                return true;
                            }

                            if (window.player) {
                                if (typeof window.player.mute === 'function' && " + mutedJson + @") {
                                    window.player.mute();
                                }
                                if (typeof window.player.unMute === 'function' && !" + mutedJson + @") {
                                    window.player.unMute();
                                }
                                if (typeof window.player.playVideo === 'function') {
                                    window.player.playVideo();
                                    return true;
                                }
                            }
                        } catch (e) {}

                        try {
                            var playButton = document.getElementById('playButton');
                            if (playButton && typeof playButton.click === 'function') {
                                playButton.click();
                                return true;
                            }
                        } catch (e) {}

                        return false;
                    }

                    hostedAutoplayStart();
                    setTimeout(hostedAutoplayStart, 250);
                    setTimeout(hostedAutoplayStart, 800);
                    return true;
                })();";
        }

        /// <summary>
        /// Resolution order: the configured origin, then the scheme, host and port of the hosted
        /// player URL, then a fixed fallback.
        /// </summary>
        private string GetEffectiveOrigin()
        {
            if (!string.IsNullOrWhiteSpace(youtubeEmbedOrigin))
                return youtubeEmbedOrigin.Trim().TrimEnd('/');

            if (!string.IsNullOrWhiteSpace(hostedPlayerBaseUrl) &&
                Uri.TryCreate(hostedPlayerBaseUrl, UriKind.Absolute, out Uri uri))
                return uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');

            return "https://api.player-host.example";
        }

        /// <summary>
        /// Trims direct id fields. URL fields go through TryExtractVideoIdFromUrl, whose result is
        /// returned even when empty.
        /// </summary>
        private static string ExtractVideoId(HighlightRecord record)
        {
            if (record == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(record.sourceVideoId))
                return record.sourceVideoId.Trim();

            if (!string.IsNullOrWhiteSpace(record.sourceVideoUrl))
                return TryExtractVideoIdFromUrl(record.sourceVideoUrl);

            if (!string.IsNullOrWhiteSpace(record.youtubeVideoId))
                return record.youtubeVideoId.Trim();

            if (!string.IsNullOrWhiteSpace(record.youtubeVideoUrl))
                return TryExtractVideoIdFromUrl(record.youtubeVideoUrl);

            return string.Empty;
        }

        /// <summary>
        /// Checks remoteClipUrl before videoFilePath, so a remote clip wins when both are usable.
        /// </summary>
        private static bool TryGetDirectPlayableUrl(HighlightRecord record, out string url)
        {
            url = string.Empty;
            if (record == null)
                return false;

            if (TryNormalizePlayableUrl(record.remoteClipUrl, out string remote))
            {
                url = remote;
                return true;
            }

            if (TryNormalizePlayableUrl(record.videoFilePath, out string local))
            {
                url = local;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Strings starting with http, https or file (case-insensitive) are returned trimmed
        /// without further checks. Any other value must name an existing file and becomes an
        /// absolute file URI.
        /// </summary>
        private static bool TryNormalizePlayableUrl(string value, out string url)
        {
            url = string.Empty;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            string trimmed = value.Trim();

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                url = trimmed;
                return true;
            }

            // Exceptions from the file check or URI construction are swallowed, and the value is
            // treated as not playable.
            try
            {
                if (System.IO.File.Exists(trimmed))
                {
                    url = new Uri(trimmed).AbsoluteUri;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Recognizes youtu.be/ short links, then /embed/ paths, then the first v= anywhere in the
        /// string. For example, youtu.be/abc123?t=5 gives abc123, and watch?v=xyz&amp;list=q gives
        /// xyz.
        /// </summary>
        private static string TryExtractVideoIdFromUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return string.Empty;

            try
            {
                if (url.Contains("youtu.be/", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = url.IndexOf("youtu.be/", StringComparison.OrdinalIgnoreCase);
                    string tail = url.Substring(idx + "youtu.be/".Length);
                    int stop = tail.IndexOfAny(new[] { '?', '&', '#', '/' });
                    return stop >= 0 ? tail.Substring(0, stop) : tail;
                }

                if (url.Contains("/embed/", StringComparison.OrdinalIgnoreCase))
                {
                    int idx = url.IndexOf("/embed/", StringComparison.OrdinalIgnoreCase);
                    string tail = url.Substring(idx + "/embed/".Length);
                    int stop = tail.IndexOfAny(new[] { '?', '&', '#', '/' });
                    return stop >= 0 ? tail.Substring(0, stop) : tail;
                }

                // Runs only after both path forms are ruled out. The id ends at the next &, # or
                // slash.
                int vIndex = url.IndexOf("v=", StringComparison.OrdinalIgnoreCase);
                if (vIndex >= 0)
                {
                    string tail = url.Substring(vIndex + 2);
                    int stop = tail.IndexOfAny(new[] { '&', '#', '/' });
                    return stop >= 0 ? tail.Substring(0, stop) : tail;
                }
            }
            catch
            {
            }

            return string.Empty;
        }
    }
}

/*
 * Uses UnityWebRequest to call the YouTube Data API: it signs a user in with Google OAuth, creates
 * a live stream bound to a broadcast, moves that broadcast to live or complete, uploads or deletes
 * regular videos, and keeps the last broadcast's ids in PlayerPrefs. Every public API call first
 * awaits EnsureSignedInAsync. That method loads stored tokens, refreshes them or runs a browser
 * sign-in through a local HTTP listener, and leaves the result in the shared _tokens field. The
 * request helpers then read the access token from that field through GetAccessToken and send it as
 * a Bearer header, so they work only after sign-in has finished. Responses are not parsed as JSON;
 * small regex scrapers pull the first matching string or number by key. Request bodies are built
 * by string concatenation, with Escape and NormalizeYouTubeTitle guarding the free text.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using JalriTor.Highlights;

namespace JalriTor.Core.YouTube
{
    /// <summary>
    /// YouTube Data API (v3) client:
    /// - OAuth 2.0 (installed-app style loopback redirect)
    /// - liveStreams.insert + liveBroadcasts.insert/bind to create persistent go-live-now broadcasts
    /// - liveBroadcasts.transition to start/end a broadcast
    /// - Upload and delete regular videos
    ///
    /// Returns the RTMPS ingest URL (including stream key) used by ffmpeg.
    /// </summary>
    public sealed class YouTubeApi : MonoBehaviour
    {
        /// <summary>
        /// The token endpoint receives clientId on both the code exchange and the refresh, and the
        /// browser sign-in URL also carries it; both sign-in and refresh throw when it is blank.
        /// </summary>
        [Header("Google OAuth")]
        public string clientId;
        /// <summary>
        /// Optional: the code exchange and the refresh add a client_secret form field only when
        /// this value is not blank.
        /// </summary>
        public string clientSecret;

        [Header("Loopback Redirect")]
        public int loopbackPort = 8713;

        /// <summary>
        /// The single scope requested during interactive sign-in; a refresh that reports a scope
        /// overwrites the stored one.
        /// </summary>
        private const string Scope = "https://www.googleapis.com/auth/youtube";

        /// <summary>
        /// These are serialized so the inspector can change them; paths such as /youtube/v3/... and
        /// /upload/youtube/v3/... are appended to apiBaseUrl.
        /// </summary>
        [Header("Endpoints")]
        [SerializeField] private string authEndpoint = "https://accounts.google.com/o/oauth2/v2/auth";
        /// <summary>
        /// Receives both the authorization_code and the refresh_token form posts.
        /// </summary>
        [SerializeField] private string tokenEndpoint = "https://oauth2.googleapis.com/token";
        [SerializeField] private string apiBaseUrl = "https://www.googleapis.com";
        
        // YouTube titles must be 1-128 chars and avoid < >.
        private const string DefaultBroadcastTitle = "PriveNor Live";
        /// <summary>
        /// Used only as the liveStreams.insert title, so the caller's title appears on the
        /// broadcast alone.
        /// </summary>
        private const string DefaultLiveStreamTitle = "PriveNor Stream";
        /// <summary>
        /// Applied by NormalizeYouTubeTitle after cleanup: the title is cut to its first 128 chars
        /// and trimmed again.
        /// </summary>
        private const int MaxYouTubeTitleLength = 128;

        /// <summary>
        /// Current OAuth tokens, shared by every call. Null until a load from YouTubeAuthStore or a
        /// code exchange sets it, and reset to null when a refresh fails with invalid_grant.
        /// </summary>
        private YouTubeTokenData _tokens;
        /// <summary>
        /// The running or most recent sign-in task; while it is not completed, EnsureSignedInAsync
        /// hands it to new callers instead of starting another.
        /// </summary>
        private Task _signInTask;
        /// <summary>
        /// Guards only the read and replacement of _signInTask; _tokens is not accessed under this
        /// lock.
        /// </summary>
        private readonly object _authLock = new object();

        // --------------------------
        // Optional persistence
        // --------------------------
        private const string PREF_BROADCAST_ID = "YT_BroadcastId";
        /// <summary>
        /// PlayerPrefs keys for the last created broadcast, written by SaveBroadcastInfo and
        /// removed by ClearSavedBroadcast.
        /// </summary>
        private const string PREF_STREAM_ID = "YT_StreamId";
        private const string PREF_RTMPS_URL = "YT_RtmpsUrl";

        /// <summary>Save broadcast info for crash recovery</summary>
        public void SaveBroadcastInfo(YouTubeBroadcastInfo info)
        {
            // Null fields are stored as empty strings, so a later load sees "" for them just as it
            // does for a missing key.
            PlayerPrefs.SetString(PREF_BROADCAST_ID, info.broadcastId ?? "");
            PlayerPrefs.SetString(PREF_STREAM_ID, info.streamId ?? "");
            PlayerPrefs.SetString(PREF_RTMPS_URL, info.rtmpsUrl ?? "");
            // Writes the prefs to disk now instead of waiting for a normal shutdown, so the ids
            // survive a crash.
            PlayerPrefs.Save();
        }

        /// <summary>Load saved broadcast info (for crash recovery)</summary>
        public YouTubeBroadcastInfo LoadSavedBroadcastInfo()
        {
            var broadcastId = PlayerPrefs.GetString(PREF_BROADCAST_ID, "");
            return new YouTubeBroadcastInfo
            {
                broadcastId = broadcastId,
                streamId = PlayerPrefs.GetString(PREF_STREAM_ID, ""),
                rtmpsUrl = PlayerPrefs.GetString(PREF_RTMPS_URL, ""),
                watchUrl = !string.IsNullOrEmpty(broadcastId) ? $"https://www.youtube.com/watch?v={broadcastId}" : "",
                shortUrl = !string.IsNullOrEmpty(broadcastId) ? $"https://youtu.be/{broadcastId}" : ""
            };
        }

        /// <summary>Clear saved broadcast info (call after stream ends)</summary>
        public void ClearSavedBroadcast()
        {
            // Removes all three keys; TransitionBroadcastToCompleteAsync calls this only after its
            // POST has succeeded.
            PlayerPrefs.DeleteKey(PREF_BROADCAST_ID);
            PlayerPrefs.DeleteKey(PREF_STREAM_ID);
            PlayerPrefs.DeleteKey(PREF_RTMPS_URL);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Create a persistent LiveStream + LiveBroadcast and bind them, and return the full RTMPS URL
        /// including stream key. Also returns broadcast ID and watch URL.
        /// </summary>
        public async Task<YouTubeBroadcastInfo> CreateAndBindGoLiveNowWithUrlsAsync(
            string title,
            string description,
            string privacyStatus,
            CancellationToken ct
        )
        {
            // Default to HD unless caller really wants SD via another overload.
            return await CreateAndBindGoLiveNowWithUrlsAsync(title, description, privacyStatus, 1280, 720, 30, ct);
        }

        /// <summary>
        /// Create a persistent LiveStream + LiveBroadcast and bind them, and return the full RTMPS URL
        /// including stream key. Also returns broadcast ID and watch URL.
        /// </summary>
        public async Task<YouTubeBroadcastInfo> CreateAndBindGoLiveNowWithUrlsAsync(
            string title,
            string description,
            string privacyStatus,
            int width,
            int height,
            int fps,
            CancellationToken ct
        )
        {
            // Sign-in must finish first, because PostJsonAsync reads the access token from _tokens
            // and throws when it finds none.
            await EnsureSignedInAsync(ct);

            // YouTube string limits / hostility to raw punctuation can cause 400 Bad Request.
            title = NormalizeYouTubeTitle(title);
            // A null description becomes empty. Unlike the title, it is not shortened or stripped
            // of characters, only escaped when the body is built.
            description = (description ?? string.Empty).Trim();

            // YouTube expects enums, not raw numbers.
            string resolutionTag = GetYouTubeResolutionTag(width, height);
            // The default overloads pass 1280x720 at 30, which gives "720p" and "30fps".
            string frameRateTag = GetYouTubeFrameRateTag(fps);

            // A broadcast-looking title on liveStreams.insert can create two YouTube cards
            // in some contexts: the expected broadcast card and a separate live stream asset.
            // Keep the user's actual broadcast title on liveBroadcasts.insert only.
            string streamTitle = NormalizeYouTubeTitle(DefaultLiveStreamTitle);
            UnityEngine.Debug.Log($"[YouTubeApi] Creating live stream title '{streamTitle}' ({streamTitle.Length}) and broadcast title '{title}' ({title.Length}).");

            // 1) liveStreams.insert
            string liveStreamBody =
                "{ \"snippet\": { \"title\": \"" + Escape(streamTitle) + "\" }, " +
                "\"cdn\": { \"ingestionType\": \"rtmp\", \"resolution\": \"" + resolutionTag + "\", \"frameRate\": \"" + frameRateTag + "\" } }";

            // Creates the ingest stream with RTMP ingestion at the chosen resolution and frame
            // rate. PostJsonAsync throws on connection or protocol errors, so the code below runs
            // only after an accepted insert.
            string liveStreamResp = await PostJsonAsync(
                apiBaseUrl + "/youtube/v3/liveStreams?part=snippet,cdn,status",
                liveStreamBody,
                ct
            );

            // Takes the first string-valued "id" key found anywhere in the response text.
            string streamId = GetFirstId(liveStreamResp);

            // Response contains "rtmpsIngestionAddress": "rtmps://a.rtmp.youtube.com/live2" and "streamName": "xxx"
            string ingestionAddress = GetString(liveStreamResp, "cdn.ingestionInfo.rtmpsIngestionAddress");
            // GetString drops the dotted prefix and matches only the last key, so these read the
            // first "rtmpsIngestionAddress" and "streamName" values anywhere in the response.
            string streamName = GetString(liveStreamResp, "cdn.ingestionInfo.streamName");

            // Id, address and name are all checked before the broadcast is inserted, so an
            // incomplete stream response never leads to a broadcast.
            if (string.IsNullOrEmpty(streamId))
                throw new Exception("YouTube liveStreams.insert response missing id:\n" + liveStreamResp);

            if (string.IsNullOrEmpty(ingestionAddress) || string.IsNullOrEmpty(streamName))
                throw new Exception("YouTube liveStreams.insert response missing rtmpsIngestionAddress or streamName:\n" + liveStreamResp);

            // Construct RTMPS URL: ingestionAddress + / + streamName
            // Final format: rtmps://a.rtmp.youtube.com/live2/xxxxx-xxxx-xxxx-xxxx
            string fullRtmpsUrl = ingestionAddress + "/" + streamName;

            // 2) liveBroadcasts.insert
            // Keep broadcast settings conservative and compatible across YouTube Live contexts.
            // Do not enable monitorStream here: destination-only ffmpeg pushes do not always
            // have the YouTube-side "signal detected" screen that monitorStream waits for.
            string scheduledStart = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
            // A null or empty privacy falls back to "unlisted"; any other value is sent as given,
            // only escaped, with no trimming or lowercasing.
            string privacy = string.IsNullOrEmpty(privacyStatus) ? "unlisted" : privacyStatus;

            // Carries the normalized title, the escaped description, the current UTC time with
            // milliseconds and a trailing Z as scheduledStartTime, the privacy value and fixed
            // contentDetails flags.
            string broadcastBody =
                "{ " +
                "\"snippet\": { " +
                    "\"title\": \"" + Escape(title) + "\", " +
                    "\"description\": \"" + Escape(description) + "\", " +
                    "\"scheduledStartTime\": \"" + scheduledStart + "\"" +
                "}, " +
                "\"status\": { " +
                    "\"privacyStatus\": \"" + Escape(privacy) + "\"" +
                "}, " +
                "\"contentDetails\": { " +
                    "\"enableAutoStart\": true, " +
                    "\"enableAutoStop\": true, " +
                    "\"enableDvr\": true, " +
                    "\"monitorStream\": { \"enableMonitorStream\": false }, " +
                    "\"latencyPreference\": \"low\" " +
                "} " +
                "}";

            string broadcastResp = await PostJsonAsync(
                apiBaseUrl + "/youtube/v3/liveBroadcasts?part=snippet,status,contentDetails",
                broadcastBody,
                ct
            );

            // Uses the same first-id scraping as the stream id; a response without one throws
            // before any bind is attempted.
            string broadcastId = GetFirstId(broadcastResp);
            if (string.IsNullOrEmpty(broadcastId))
                throw new Exception("YouTube liveBroadcasts.insert response missing id:\n" + broadcastResp);

            // 3) liveBroadcasts.bind (bind broadcastId to streamId)
            // Google expects bind to include the stream id. We pass as query params.
            string bindUrl =
                apiBaseUrl + "/youtube/v3/liveBroadcasts/bind" +
                "?part=" + Uri.EscapeDataString("id,contentDetails,status") +
                "&id=" + Uri.EscapeDataString(broadcastId) +
                "&streamId=" + Uri.EscapeDataString(streamId);

            // Both ids travel in the query string, and an empty JSON object is the body. The
            // response is not read. A failure throws from PostJsonAsync before anything is saved.
            await PostJsonAsync(bindUrl, "{}", ct);
            
            // Create result with URLs
            var result = new YouTubeBroadcastInfo
            {
                rtmpsUrl = fullRtmpsUrl,
                broadcastId = broadcastId,
                streamId = streamId,
                watchUrl = "https://www.youtube.com/watch?v=" + broadcastId,
                shortUrl = "https://youtu.be/" + broadcastId
            };
            
            // Save for crash recovery
            SaveBroadcastInfo(result);
            
            // The returned info is the same data just stored, so a later LoadSavedBroadcastInfo
            // yields these ids and URLs.
            return result;
        }

        /// <summary>
        /// Create a persistent LiveStream + LiveBroadcast and bind them, and return the full RTMPS URL
        /// including stream key. This is what you feed to ffmpeg.
        /// </summary>
        public async Task<string> CreateAndBindGoLiveNowAsync(
            string title,
            string description,
            string privacyStatus,
            CancellationToken ct
        )
        {
            // Fixed at 1280x720 and 30 fps, which map to the "720p" and "30fps" tags.
            var info = await CreateAndBindGoLiveNowWithUrlsAsync(title, description, privacyStatus, 1280, 720, 30, ct);
            return info.rtmpsUrl;
        }

        /// <summary>
        /// Overload with explicit width/height/fps so SD 854x480@30 stays SD.
        /// </summary>
        public async Task<string> CreateAndBindGoLiveNowAsync(
            string title,
            string description,
            string privacyStatus,
            int width,
            int height,
            int fps,
            CancellationToken ct
        )
        {
            // Passes the explicit size through; for example, 854x480 at 30 maps to "480p" and
            // "30fps".
            var info = await CreateAndBindGoLiveNowWithUrlsAsync(title, description, privacyStatus, width, height, fps, ct);
            return info.rtmpsUrl;
        }

        /// <summary>
        /// Returns the highest tag whose threshold the short side meets. 1920x1080 and 1080x1920
        /// both give 1080 and "1080p". Anything under 360, including zero or negative sizes, falls
        /// to "240p".
        /// </summary>
        private static string GetYouTubeResolutionTag(int width, int height)
        {
            // The smaller of width and height picks the tag, so portrait and landscape sizes map
            // alike. Example: 480x360 gives 360, which is "360p".
            int shortSide = Mathf.Min(width, height);

            if (shortSide >= 2160) return "2160p";
            if (shortSide >= 1440) return "1440p";
            if (shortSide >= 1080) return "1080p";
            if (shortSide >= 720) return "720p";
            if (shortSide >= 480) return "480p";
            if (shortSide >= 360) return "360p";
            return "240p";
        }

        /// <summary>
        /// Only two tags are produced: 30 or less, including zero or negative values, gives
        /// "30fps", and anything above, such as 48, 50 or 60, gives "60fps".
        /// </summary>
        private static string GetYouTubeFrameRateTag(int fps)
        {
            // Keep 24/25/30 as 30fps. Use 60fps for 50/60fps.
            if (fps <= 30) return "30fps";
            return "60fps";
        }

        /// <summary>Transition broadcast to LIVE (start streaming to it).</summary>
        public async Task TransitionBroadcastToLiveAsync(string broadcastId, CancellationToken ct)
        {
            await EnsureSignedInAsync(ct);

            // Asks for the status part; the broadcast id is escaped, and broadcastStatus=live
            // names the target state.
            string url =
                apiBaseUrl + "/youtube/v3/liveBroadcasts/transition" +
                "?part=" + Uri.EscapeDataString("status") +
                "&id=" + Uri.EscapeDataString(broadcastId) +
                "&broadcastStatus=live";

            // Sends a zero-length body; SendAsync throws on any non-success result, so a returned
            // call means the request was accepted.
            await PostEmptyAsync(url, ct);
        }

        /// <summary>Transition broadcast to COMPLETE (end streaming to it).</summary>
        public async Task TransitionBroadcastToCompleteAsync(string broadcastId, CancellationToken ct)
        {
            await EnsureSignedInAsync(ct);

            string url =
                apiBaseUrl + "/youtube/v3/liveBroadcasts/transition" +
                "?part=" + Uri.EscapeDataString("status") +
                "&id=" + Uri.EscapeDataString(broadcastId) +
                "&broadcastStatus=complete";

            // ClearSavedBroadcast runs only when this POST did not throw, so a failed completion
            // keeps the saved ids for recovery.
            await PostEmptyAsync(url, ct);
            
            // Clear saved broadcast once completed
            ClearSavedBroadcast();
        }

        /// <summary>Get stream status (for diagnostics)</summary>
        public async Task<string> GetStreamStatusAsync(string streamId, CancellationToken ct)
        {
            await EnsureSignedInAsync(ct);

            string url =
                apiBaseUrl + "/youtube/v3/liveStreams" +
                "?part=" + Uri.EscapeDataString("status") +
                "&id=" + Uri.EscapeDataString(streamId);

            // GetAsync throws on non-success responses; a successful one is scraped below.
            string resp = await GetAsync(url, ct);
            // Returns the first "streamStatus" string in the response, or null when the key is
            // absent, for example when the id matched nothing.
            return GetString(resp, "streamStatus");
        }

        /// <summary>Get broadcast status (for diagnostics)</summary>
        public async Task<string> GetBroadcastLifeCycleAsync(string broadcastId, CancellationToken ct)
        {
            await EnsureSignedInAsync(ct);

            string url =
                apiBaseUrl + "/youtube/v3/liveBroadcasts" +
                "?part=" + Uri.EscapeDataString("status") +
                "&id=" + Uri.EscapeDataString(broadcastId);

            string resp = await GetAsync(url, ct);
            // Returns the first "lifeCycleStatus" string, or null when the response does not
            // contain that key.
            return GetString(resp, "lifeCycleStatus");
        }

        /// <summary>
        /// Upload a local video file to YouTube as a regular uploaded video.
        /// Uses a resumable session against:
        /// https://www.googleapis.com/upload/youtube/v3/videos?uploadType=resumable
        /// </summary>
        public async Task<JalriTor.Highlights.YouTubeUploadResult> UploadVideoAsync(
            string filePath,
            string title,
            string description,
            string privacyStatus,
            CancellationToken ct)
        {
            // Path checks run before sign-in, so a bad path fails without opening a browser.
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("YouTubeApi: video file path is empty.");

            if (!File.Exists(filePath))
                throw new Exception("YouTubeApi: video file does not exist: " + filePath);

            await EnsureSignedInAsync(ct);

            // Read here because this method builds its requests directly instead of going through
            // PostJsonAsync.
            string token = GetAccessToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("YouTubeApi: Missing OAuth access token. Sign-in did not complete.");

            // Blank privacy becomes "unlisted"; other values are trimmed and lowercased, so "
            // Private " is sent as "private".
            var effectivePrivacy = string.IsNullOrWhiteSpace(privacyStatus) ? "unlisted" : privacyStatus.Trim().ToLowerInvariant();
            var mimeType = GetMimeTypeFromPath(filePath);
            // The byte count goes into X-Upload-Content-Length, so the upload session is told the
            // total size before any bytes arrive.
            long fileLength = new FileInfo(filePath).Length;
            // Session metadata: the title and description are escaped but not passed through
            // NormalizeYouTubeTitle, so they are not shortened or cleaned here.
            var bodyJson =
                "{"
                + "\"snippet\":{"
                + "\"title\":\"" + Escape(title) + "\","
                + "\"description\":\"" + Escape(description) + "\""
                + "},"
                + "\"status\":{"
                + "\"privacyStatus\":\"" + Escape(effectivePrivacy) + "\""
                + "}"
                + "}";

            string startUrl =
                apiBaseUrl + "/upload/youtube/v3/videos" +
                "?uploadType=resumable" +
                "&part=snippet,status";

            // This first POST only opens the resumable session with the metadata; no video bytes
            // are sent in it.
            using (var startReq = new UnityWebRequest(startUrl, "POST"))
            {
                var jsonBytes = System.Text.Encoding.UTF8.GetBytes(bodyJson);
                startReq.uploadHandler = new UploadHandlerRaw(jsonBytes);
                startReq.downloadHandler = new DownloadHandlerBuffer();
                startReq.SetRequestHeader("Authorization", "Bearer " + token);
                startReq.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                startReq.SetRequestHeader("X-Upload-Content-Type", mimeType);
                startReq.SetRequestHeader("X-Upload-Content-Length", fileLength.ToString());

                await SendAsync(startReq, ct);

                // The Location header holds the session URL, and the PUT below goes there rather
                // than to startUrl.
                string uploadUrl = startReq.GetResponseHeader("Location");
                if (string.IsNullOrWhiteSpace(uploadUrl))
                    throw new Exception("YouTubeApi: resumable upload session did not return a Location header.");

                // The whole file is read into memory and sent as one PUT body, not in chunks.
                var fileBytes = File.ReadAllBytes(filePath);

                using (var uploadReq = new UnityWebRequest(uploadUrl, "PUT"))
                {
                    uploadReq.uploadHandler = new UploadHandlerRaw(fileBytes);
                    uploadReq.downloadHandler = new DownloadHandlerBuffer();
                    uploadReq.SetRequestHeader("Authorization", "Bearer " + token);
                    uploadReq.SetRequestHeader("Content-Type", mimeType);

                    // Let UnityWebRequest own Content-Length for the PUT.
                    await SendAsync(uploadReq, ct);

                    // The PUT response is scraped for the first id, channelId, channelTitle and
                    // privacyStatus. Missing channel fields become empty strings, and a missing
                    // privacy falls back to the requested value.
                    string respText = uploadReq.downloadHandler != null ? uploadReq.downloadHandler.text : string.Empty;
                    string videoId = GetFirstId(respText);

                    if (string.IsNullOrWhiteSpace(videoId))
                        throw new Exception("YouTubeApi: upload completed but response was missing a video id.\n" + respText);

                    // success is only ever set true here; every failure leaves this method as an
                    // exception instead.
                    return new YouTubeUploadResult
                    {
                        success = true,
                        videoId = videoId,
                        videoUrl = "https://www.youtube.com/watch?v=" + videoId,
                        channelId = GetString(respText, "channelId") ?? "",
                        channelTitle = GetString(respText, "channelTitle") ?? "",
                        privacyStatus = GetString(respText, "privacyStatus") ?? effectivePrivacy,
                        error = ""
                    };
                }
            }
        }

        /// <summary>
        /// Delete a YouTube video by ID using YouTube Data API videos.delete.
        /// Returns false for already-missing videos instead of throwing.
        /// </summary>
        public async Task<bool> DeleteVideoAsync(string videoId, CancellationToken ct)
        {
            // Blank ids return false without signing in or sending anything.
            if (string.IsNullOrWhiteSpace(videoId))
                return false;

            await EnsureSignedInAsync(ct);

            var token = GetAccessToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("YouTubeApi: Missing OAuth access token. Sign-in did not complete.");

            string url =
                apiBaseUrl + "/youtube/v3/videos" +
                "?id=" + Uri.EscapeDataString(videoId.Trim());

            // Sent through its own loop rather than SendAsync, because SendAsync throws on every
            // non-success result and a 404 has to be told apart from other failures.
            using (var req = new UnityWebRequest(url, "DELETE"))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + token);

                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    ct.ThrowIfCancellationRequested();
                    await Task.Yield();
                }

                var code = req.responseCode;

                // Any 2xx with a Success result returns true. A 404 returns false. Other codes,
                // including 0 from a connection failure, throw with the code, the error and the
                // response body.
                if (req.result == UnityWebRequest.Result.Success && code >= 200 && code < 300)
                    return true;

                if (code == 404)
                    return false;

                var body = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
                throw new Exception($"YouTubeApi DELETE failed: {code}\n{req.error}\n{body}");
            }
        }

        // --------------------------
        // OAuth
        // --------------------------

        public async Task EnsureSignedInAsync(CancellationToken ct)
        {
            // A new internal sign-in starts only when none exists or the last one has completed,
            // whether it succeeded, failed or was cancelled; otherwise the caller awaits the
            // running one. The shared task uses the first caller's token, so cancelling that token
            // ends the attempt for everyone awaiting it. After completion each call runs the
            // internal method again, which returns at once while the stored token is still valid.
            Task currentTask;

            lock (_authLock)
            {
                currentTask = _signInTask;

                if (currentTask == null || currentTask.IsCompleted)
                {
                    _signInTask = EnsureSignedInInternalAsync(ct);
                    currentTask = _signInTask;
                }
            }

            // Awaited outside the lock, since await cannot appear inside a lock block.
            await currentTask;
        }
        
        /// <summary>
        /// Tries in order: tokens from the store, an unexpired access token, a refresh with the
        /// refresh token, and finally an interactive browser sign-in.
        /// </summary>
        private async Task EnsureSignedInInternalAsync(CancellationToken ct)
        {
            // 1) Try persisted tokens
            TryLoadTokensFromStore();

            // If we have an access token and it isn't expired, we're good.
            if (_tokens != null && !string.IsNullOrWhiteSpace(_tokens.access_token) && !IsTokenExpired())
                return;

            // If we have a refresh token, try refreshing — but do not wedge the whole app forever if Google says invalid_grant.
            if (_tokens != null && !string.IsNullOrWhiteSpace(_tokens.refresh_token))
            {
                try
                {
                    // A successful refresh updates _tokens and saves them, so no browser sign-in
                    // is needed.
                    await RefreshAccessTokenAsync(ct);
                    return;
                }
                catch (Exception ex)
                {
                    // RefreshAccessTokenAsync has already cleared the store and _tokens in this
                    // case; clearing again leaves the same state before falling through to the
                    // browser sign-in. Any other error, such as a network failure, propagates
                    // without starting an interactive sign-in.
                    if (IsInvalidGrantError(ex))
                    {
                        UnityEngine.Debug.LogWarning("[YouTubeApi] Refresh token expired/revoked. Clearing stored auth and requiring reconnect.");
                        YouTubeAuthStore.Clear();
                        _tokens = null;
                        // Fall through to interactive login below
                    }
                    else
                    {
                        // Non-invalid_grant errors should still propagate.
                        throw;
                    }
                }
            }

            // 2) Need new consent / first-time login
            await InteractiveLoopbackSignInAsync(ct);
        }
        
        /// <summary>
        /// Counts a token as expired 30 seconds early. With expires_at_unix 1000, a clock of 970
        /// counts as expired and 969 does not. A zero or negative expiry never counts as expired.
        /// </summary>
        private bool IsTokenExpired()
        {
            if (_tokens == null) return true;
            if (_tokens.expires_at_unix <= 0) return false; // unknown expiry; treat as usable

            // Refresh a bit early (30s skew)
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now >= (_tokens.expires_at_unix - 30);
        }

        private void TryLoadTokensFromStore()
        {
            // Loads only when nothing is in memory, so in-memory tokens always take precedence
            // over stored ones.
            if (_tokens != null) return;

            var loaded = YouTubeAuthStore.Load();
            if (loaded != null)
                _tokens = loaded;
        }

        private void SaveTokensToStore()
        {
            if (_tokens == null) return;
            YouTubeAuthStore.Save(_tokens);
        }

        private async Task RefreshAccessTokenAsync(CancellationToken ct)
        {
            // Both checks run before any request, so a missing refresh token or clientId fails
            // without network traffic.
            if (_tokens == null || string.IsNullOrWhiteSpace(_tokens.refresh_token))
                throw new Exception("YouTubeApi: No refresh_token available to refresh access token.");

            if (string.IsNullOrWhiteSpace(clientId))
                throw new Exception("YouTubeApi: clientId is empty. Set it in the inspector.");

            // token endpoint refresh_token grant
            var form = new WWWForm();
            // Posted as a WWWForm, so the token endpoint receives form-encoded fields, not JSON.
            form.AddField("client_id", clientId);
            if (!string.IsNullOrWhiteSpace(clientSecret))
                form.AddField("client_secret", clientSecret);
            form.AddField("grant_type", "refresh_token");
            form.AddField("refresh_token", _tokens.refresh_token);

            using (var req = UnityWebRequest.Post(tokenEndpoint, form))
            {
                req.downloadHandler = new DownloadHandlerBuffer();

                try
                {
                    // SendAsync puts the response body in its exception message, which lets
                    // IsInvalidGrantError find the endpoint's error text.
                    await SendAsync(req, ct);
                }
                catch (Exception ex)
                {
                    // If Google says invalid_grant (revoked/expired refresh token), wipe stored tokens so we can re-auth cleanly.
                    if (IsInvalidGrantError(ex))
                    {
                        YouTubeAuthStore.Clear();
                        _tokens = null;
                    }
                    // Rethrown after clearing, so the caller decides the next step;
                    // EnsureSignedInInternalAsync turns invalid_grant into a browser sign-in.
                    throw;
                }

                string text = req.downloadHandler.text;

                // access_token + expires_in
                string accessToken = GetString(text, "access_token");
                string refreshToken = GetString(text, "refresh_token");
                string tokenType = GetString(text, "token_type");
                string scope = GetString(text, "scope");
                // GetNumber reads an unquoted run of digits; a missing or quoted value returns
                // null, and expUnix then stays 0.
                string expiresIn = GetNumber(text, "expires_in");

                if (string.IsNullOrWhiteSpace(accessToken))
                    throw new Exception("YouTubeApi: refresh_token response missing access_token:\n" + text);

                long expUnix = 0;
                // With expires_in 3599 read at clock 1000, expUnix is 4599, and IsTokenExpired
                // reports expiry from 4569 on.
                if (long.TryParse(expiresIn, out long sec))
                    expUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + sec;

                // Store (keep old refresh token if the provider doesn't return a new one)
                _tokens.access_token = accessToken;
                // Other fields are overwritten only by non-blank values, so a response without a
                // refresh_token keeps the old one, and an expUnix of 0 keeps the old expiry.
                if (!string.IsNullOrWhiteSpace(refreshToken))
                    _tokens.refresh_token = refreshToken;
                if (!string.IsNullOrWhiteSpace(tokenType))
                    _tokens.token_type = tokenType;
                if (!string.IsNullOrWhiteSpace(scope))
                    _tokens.scope = scope;
                if (expUnix > 0)
                    _tokens.expires_at_unix = expUnix;

                // Persists the merged tokens so the next run can start from the store.
                SaveTokensToStore();
            }
        }

        private async Task InteractiveLoopbackSignInAsync(CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(clientId))
                throw new Exception("YouTubeApi: clientId is empty. Set it in the inspector.");

            // HttpListener prefixes must end with '/', hence the trailing slash; the same string
            // is later sent in the code exchange.
            string redirectUri = $"http://127.0.0.1:{loopbackPort}/";
            // A fresh random value, 32 hex digits, compared after the redirect so that only the
            // response to this request is accepted.
            string state = Guid.NewGuid().ToString("N");

            // Every variable part is URI-escaped; access_type=offline and prompt=consent are
            // requested so that a refresh token comes back.
            string authUrl =
                authEndpoint +
                "?client_id=" + Uri.EscapeDataString(clientId) +
                "&redirect_uri=" + Uri.EscapeDataString(redirectUri) +
                "&response_type=code" +
                "&scope=" + Uri.EscapeDataString(Scope) +
                // This enables refresh tokens for “installed app / long-lived access” flows
                "&access_type=offline" +
                // For loopback sign-in, this improves “get a refresh token” reliability
                "&prompt=consent" +
                "&state=" + Uri.EscapeDataString(state);
            
            HttpListener listener = null;

            try
            {
                // The listener starts before the browser opens, so the redirect cannot arrive
                // before something is listening.
                listener = new HttpListener();
                listener.Prefixes.Add(redirectUri);
                listener.Start();

                // Opens the consent page in the system browser through Unity; the user finishes
                // sign-in there.
                Application.OpenURL(authUrl);

                // Only the first incoming request is handled, and whatever it carries decides the
                // outcome.
                var contextTask = listener.GetContextAsync();
                // Polls every 50 ms with no timeout of its own: the wait lasts until a request
                // arrives or the token is cancelled, which throws either from
                // ThrowIfCancellationRequested or from Task.Delay.
                while (!contextTask.IsCompleted)
                {
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(50, ct);
                }

                // Result is read only after the loop has seen completion, so it does not block.
                var ctx = contextTask.Result;
                var req = ctx.Request;

                // Read query params
                string code = req.QueryString["code"];
                string returnedState = req.QueryString["state"];
                string error = req.QueryString["error"];

                // Send a simple HTML response so the browser tab doesn't spin forever
                string html =
                    "<html><body style='font-family:sans-serif'>"
                    + "<h2>You can close this window and return to the app.</h2>"
                    + "</body></html>";

                // The page is written before any checks, so even an error or mismatch redirect
                // gets a finished response in the browser.
                byte[] buf = System.Text.Encoding.UTF8.GetBytes(html);
                ctx.Response.ContentType = "text/html";
                ctx.Response.ContentLength64 = buf.Length;
                ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                ctx.Response.OutputStream.Close();

                // Checked in order: a reported error first, then a missing code, then the state
                // comparison.
                if (!string.IsNullOrEmpty(error))
                    throw new Exception("YouTubeApi: OAuth error: " + error);

                if (string.IsNullOrEmpty(code))
                    throw new Exception("YouTubeApi: OAuth did not return an authorization code.");

                if (!string.Equals(state, returnedState, StringComparison.Ordinal))
                    throw new Exception("YouTubeApi: OAuth state mismatch.");

                // Uses the same redirectUri as the authorize URL, as the code exchange requires.
                await ExchangeCodeForTokensAsync(code, redirectUri, ct);
            }
            finally
            {
                // The listener is stopped and closed on success, failure and cancellation alike;
                // errors from closing are swallowed so they do not replace the original exception.
                if (listener != null)
                {
                    try { listener.Stop(); } catch { }
                    try { listener.Close(); } catch { }
                }
            }
        }

        private async Task ExchangeCodeForTokensAsync(string code, string redirectUri, CancellationToken ct)
        {
            var form = new WWWForm();
            form.AddField("code", code);
            form.AddField("client_id", clientId);

            if (!string.IsNullOrWhiteSpace(clientSecret))
                form.AddField("client_secret", clientSecret);

            form.AddField("redirect_uri", redirectUri);
            form.AddField("grant_type", "authorization_code");

            using (var req = UnityWebRequest.Post(tokenEndpoint, form))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                // SendAsync throws on non-success, so the parsing below only sees accepted
                // responses.
                await SendAsync(req, ct);

                string text = req.downloadHandler.text;

                string accessToken = GetString(text, "access_token");
                string refreshToken = GetString(text, "refresh_token");
                string tokenType = GetString(text, "token_type");
                string scope = GetString(text, "scope");
                string expiresIn = GetNumber(text, "expires_in");

                if (string.IsNullOrWhiteSpace(accessToken))
                    throw new Exception("YouTubeApi: token response missing access_token:\n" + text);

                long expUnix = 0;
                if (long.TryParse(expiresIn, out long sec))
                    expUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + sec;

                // Creates the token object on first sign-in; the fields are then merged the same
                // way as after a refresh.
                if (_tokens == null) _tokens = new YouTubeTokenData();
                _tokens.access_token = accessToken;
                if (!string.IsNullOrWhiteSpace(refreshToken)) _tokens.refresh_token = refreshToken;
                if (!string.IsNullOrWhiteSpace(tokenType)) _tokens.token_type = tokenType;
                if (!string.IsNullOrWhiteSpace(scope)) _tokens.scope = scope;
                if (expUnix > 0) _tokens.expires_at_unix = expUnix;

                SaveTokensToStore();
            }
        }

        /// <summary>
        /// Like PostEmptyAsync, relies on a prior sign-in and throws when GetAccessToken returns
        /// nothing.
        /// </summary>
        private async Task<string> GetAsync(string url, CancellationToken ct)
        {
            string accessToken = GetAccessToken();
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new Exception("YouTubeApi: Not signed in. Missing OAuth access token.");

            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + accessToken);

                await SendAsync(req, ct);
                return req.downloadHandler.text;
            }
        }

        /// <summary>
        /// Simple POST with JSON body. Throws on failure.
        /// </summary>
        private async Task<string> PostJsonAsync(string url, string json, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("PostJsonAsync: url is null/empty");

            // A null body is sent as an empty JSON object, not as an empty request body.
            if (json == null) json = "{}";

            string token = GetAccessToken();
            if (string.IsNullOrWhiteSpace(token))
                throw new Exception("YouTubeApi: Missing OAuth access token. Sign-in did not complete.");

            using (var req = new UnityWebRequest(url, "POST"))
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(json);
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();

                req.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                req.SetRequestHeader("Authorization", "Bearer " + token);

                var op = req.SendWebRequest();
                while (!op.isDone) { ct.ThrowIfCancellationRequested(); await Task.Yield(); }

                // Only connection and protocol errors throw here, with the code, URL, error and
                // body in the message; any other result returns the body text.
                if (req.result == UnityWebRequest.Result.ConnectionError ||
                    req.result == UnityWebRequest.Result.ProtocolError)
                {
                    var respText = req.downloadHandler != null ? req.downloadHandler.text : "(no body)";
                    throw new Exception(
                        $"YouTubeApi POST failed: {req.responseCode}\nURL: {url}\nError: {req.error}\nBody: {respText}"
                    );
                }

                return req.downloadHandler.text;
            }
        }

        /// <summary>
        /// Checks the in-memory token first, then reloads from the store once; the reload only
        /// fills _tokens when it is null.
        /// </summary>
        private string GetAccessToken()
        {
            // Preferred: in-memory tokens
            if (_tokens != null &&
                !string.IsNullOrWhiteSpace(_tokens.access_token) &&
                !IsTokenExpired())
                return _tokens.access_token;

            // Single retry: reload from persisted store
            TryLoadTokensFromStore();

            // After the reload, a non-blank access token is returned even when IsTokenExpired
            // reports it as expired. Null comes back only when no non-blank access token exists at
            // all.
            if (_tokens != null)
            {
                // Return if valid
                if (!string.IsNullOrWhiteSpace(_tokens.access_token) && !IsTokenExpired())
                    return _tokens.access_token;

                // Degenerate-safe: even if "expired", return non-empty for better error messages
                if (!string.IsNullOrWhiteSpace(_tokens.access_token))
                    return _tokens.access_token;
            }

            return null;
        }
        
        private async Task<string> PostEmptyAsync(string url, CancellationToken ct)
        {
            string accessToken = GetAccessToken();
            if (string.IsNullOrWhiteSpace(accessToken))
                throw new Exception("YouTubeApi: Not signed in. Missing OAuth access token.");

            using (var req = new UnityWebRequest(url, "POST"))
            {
                // An empty upload handler makes the POST carry a zero-length body.
                req.uploadHandler = new UploadHandlerRaw(Array.Empty<byte>());
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + accessToken);

                await SendAsync(req, ct);
                return req.downloadHandler.text;
            }
        }

        /// <summary>
        /// Starts the request, checks cancellation and yields on each pass until it is done, then
        /// treats any result other than Success as a failure.
        /// </summary>
        private static async Task SendAsync(UnityWebRequest req, CancellationToken ct)
        {
            var op = req.SendWebRequest();
            while (!op.isDone)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Yield();
            }

            if (req.result != UnityWebRequest.Result.Success)
            {
                // Includes the response body so callers such as the token refresh can scan the
                // message for error codes.
                throw new Exception($"HTTP Error: {req.responseCode}\n{req.error}\n{req.downloadHandler?.text}");
            }
        }
        
        /// <summary>
        /// Detect Google/OAuth invalid_grant style failures so we can clear stored tokens and retry interactively.
        /// </summary>
        private static bool IsInvalidGrantError(Exception ex)
        {
            if (ex == null) return false;

            // ToString includes the type, message, inner exceptions and stack trace, so the
            // case-insensitive match finds the text anywhere in them.
            string msg = ex.ToString();
            return msg.Contains("invalid_grant", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("expired or revoked", StringComparison.OrdinalIgnoreCase);
        }

        // --------------------------
        // Tiny JSON scrapers (keeps it simple, no new deps)
        // --------------------------

        private static string GetString(string json, string fieldName)
        {
            // Returns null for an empty json or fieldName before any matching is done.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(fieldName))
                return null;

            // Support dotted query like "cdn.ingestionInfo.ingestionAddress"
            // by using the final segment for JSON scraping.
            string key = fieldName;
            int lastDot = key.LastIndexOf('.');
            // "cdn.ingestionInfo.streamName" becomes "streamName". A key ending in a dot, such as
            // "a.", is kept whole.
            if (lastDot >= 0 && lastDot < key.Length - 1)
                key = key.Substring(lastDot + 1);

            // Matches the first occurrence of the key with a quoted, non-empty value, wherever it
            // is nested. The value ends at the next double quote and escapes stay as written; an
            // empty "" value gives null.
            Match m = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"([^\"]+)\""
            );

            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Same key handling as GetString, but it captures an unquoted digit run: "expires_in":
        /// 3599 gives "3599", while quoted or negative numbers give null.
        /// </summary>
        private static string GetNumber(string json, string fieldName)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(fieldName))
                return null;

            string key = fieldName;
            int lastDot = key.LastIndexOf('.');
            if (lastDot >= 0 && lastDot < key.Length - 1)
                key = key.Substring(lastDot + 1);

            Match m = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)"
            );

            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Pulls the first "id": "..." from a YouTube API response.
        /// Used after liveStreams.insert / liveBroadcasts.insert to get IDs.
        /// </summary>
        private static string GetFirstId(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;

            Match m = Regex.Match(
                json,
                "\"id\"\\s*:\\s*\"([^\"]+)\""
            );

            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes and newlines are not
        /// doubled again. For example, a"b\c becomes a\"b\\c. Null or empty input gives "".
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// YouTube titles must be 1-128 chars and avoid invalid characters.
        /// Normalize free-text titles before adding them to JSON bodies.
        /// </summary>
        private static string NormalizeYouTubeTitle(string title)
        {
            // A trace of "  A -> <B>\n  C ": trimming gives "A -> <B>\n  C", the arrow becomes
            // "-", the angle brackets are dropped, the newline becomes a space, and collapsing
            // spaces gives "A - B C". A blank result at either check becomes
            // DefaultBroadcastTitle.
            title = (title ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(title))
                title = DefaultBroadcastTitle;

            // Replace arrows/separators that commonly appear in generated titles.
            title = title.Replace("->", "-");
            title = title.Replace("<", "");
            title = title.Replace(">", "");
            title = title.Replace("\r", " ");
            title = title.Replace("\n", " ");

            // Collapse repeated spaces.
            while (title.Contains("  "))
                title = title.Replace("  ", " ");

            title = title.Trim();
            if (string.IsNullOrWhiteSpace(title))
                title = DefaultBroadcastTitle;

            // A cut can leave a trailing space, so the title is trimmed again after truncation.
            if (title.Length > MaxYouTubeTitleLength)
                title = title.Substring(0, MaxYouTubeTitleLength).Trim();

            return title;
        }

        private static string GetMimeTypeFromPath(string filePath)
        {
            // Lowercased, so ".MP4" matches. A file with no extension yields an empty string and
            // falls to the default.
            var ext = Path.GetExtension(filePath)?.ToLowerInvariant();

            switch (ext)
            {
                case ".mp4": return "video/mp4";
                case ".mov": return "video/quicktime";
                case ".webm": return "video/webm";
                case ".mkv": return "video/x-matroska";
                case ".avi": return "video/x-msvideo";
                default: return "application/octet-stream";
            }
        }

        /// <summary>
        /// Value type built by the live-setup methods and LoadSavedBroadcastInfo; the watch and
        /// short URLs are both derived from broadcastId.
        /// </summary>
        public struct YouTubeBroadcastInfo
        {
            public string rtmpsUrl;
            public string broadcastId;
            public string streamId;
            public string watchUrl;
            public string shortUrl;
        }
    }
}

// Stand-in for the Google sign-in (OAuth 2.0 with optional PKCE) and the YouTube Data API parts the
// app uses: liveStreams, liveBroadcasts (insert, bind, transition, list), resumable video upload
// and delete, plus a hosted player page for the uploaded videos. Paths mirror the real ones.
// A stream turns "active" only while the RTMP ingest receives data for its stream name. The ingestion
// address names YouTube's ingest host at the stand-in ingest's port (see Streamer.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StandInServices.Program;

namespace StandInServices
{
    /// <summary>
    /// Serves Google sign-in and YouTube-shaped live, upload and delete endpoints from in-memory
    /// dictionaries, all guarded by one lock. Authorize stores a ten-minute code. Token trades that
    /// code for an access token and a refresh token, checking a PKCE verifier when a challenge was
    /// given. Channel maps each bearer token back to a channel id, and every data endpoint uses
    /// that id to scope what it reads and writes. Streams start ready with no data. SetIngest marks
    /// a stream active or inactive, and the transition endpoint refuses testing and live until the
    /// bound stream is active. Uploads take two steps: POST records the metadata and returns a
    /// Location, then PUT writes the body under the data folder and registers the video.
    /// </summary>
    public sealed class YouTubeStandIn
    {
        private sealed class Grant
        {
            public string ClientId, RedirectUri, Scope, Challenge, Method;
            public DateTime Expires;
        }

        private readonly object _sync = new object();
        private readonly Dictionary<string, Grant> _codes = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> _accessTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Grant> _refreshTokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, JsonObject> _streams = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, JsonObject> _broadcasts = new Dictionary<string, JsonObject>();
        private readonly Dictionary<string, (string Channel, JsonObject Meta, string Type, long? Length)> _uploads = new Dictionary<string, (string, JsonObject, string, long?)>();
        private readonly Dictionary<string, JsonObject> _videos = new Dictionary<string, JsonObject>();
        private readonly string _ingestAddress;

        public YouTubeStandIn(int rtmpPort)
        {
            // The ingest host name the real service gives, at the stand-in ingest's port: the streamer
            // stand-in pushes for that host to this machine's ingest, without resolving the name.
            _ingestAddress = "rtmp://a.rtmp.youtube.com:" + rtmpPort + "/live2";
        }

        public void Map(WebApplication app)
        {
            app.MapGet("/o/oauth2/v2/auth", Authorize);
            app.MapPost("/token", Token);

            app.MapPost("/youtube/v3/liveStreams", async (HttpRequest req) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                JsonObject body = await ReadObj(req);
                string title = S(body?["snippet"], "title");
                if (string.IsNullOrWhiteSpace(title)) return Error(400, "invalidTitle", "snippet.title is required.");
                JsonObject cdn = body["cdn"] as JsonObject ?? new JsonObject();
                string id = NewId();
                var stream = new JsonObject
                {
                    ["kind"] = "youtube#liveStream",
                    ["id"] = id,
                    ["snippet"] = new JsonObject { ["publishedAt"] = Now(), ["channelId"] = ch, ["title"] = title, ["description"] = S(body["snippet"], "description") ?? "", ["isDefaultStream"] = false },
                    ["cdn"] = new JsonObject
                    {
                        ["ingestionType"] = S(cdn, "ingestionType") ?? "rtmp",
                        ["ingestionInfo"] = new JsonObject
                        {
                            ["streamName"] = string.Join("-", Enumerable.Range(0, 4).Select(_ => NewId().Substring(0, 4))),
                            ["ingestionAddress"] = _ingestAddress,
                            ["backupIngestionAddress"] = _ingestAddress,
                            ["rtmpsIngestionAddress"] = _ingestAddress,
                            ["rtmpsBackupIngestionAddress"] = _ingestAddress
                        },
                        ["resolution"] = S(cdn, "resolution") ?? "variable",
                        ["frameRate"] = S(cdn, "frameRate") ?? "variable"
                    },
                    ["status"] = new JsonObject { ["streamStatus"] = "ready", ["healthStatus"] = new JsonObject { ["status"] = "noData" } }
                };
                lock (_sync) _streams[id] = stream;
                return Res(stream);
            });

            app.MapGet("/youtube/v3/liveStreams", (HttpRequest req) => List(req, _streams, "youtube#liveStreamListResponse"));
            app.MapGet("/youtube/v3/liveBroadcasts", (HttpRequest req) => List(req, _broadcasts, "youtube#liveBroadcastListResponse"));

            app.MapPost("/youtube/v3/liveBroadcasts", async (HttpRequest req) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                JsonObject body = await ReadObj(req);
                JsonObject snippet = body?["snippet"] as JsonObject;
                string privacy = S(body?["status"], "privacyStatus");
                if (string.IsNullOrWhiteSpace(S(snippet, "title"))) return Error(400, "invalidTitle", "snippet.title is required.");
                if (string.IsNullOrWhiteSpace(S(snippet, "scheduledStartTime"))) return Error(400, "invalidScheduledStartTime", "snippet.scheduledStartTime is required.");
                if (!new[] { "public", "unlisted", "private" }.Contains(privacy)) return Error(400, "invalidPrivacyStatus", "status.privacyStatus must be public, unlisted or private.");
                string id = VideoId();
                JsonObject details = body["contentDetails"]?.DeepClone() as JsonObject ?? new JsonObject();
                var broadcast = new JsonObject
                {
                    ["kind"] = "youtube#liveBroadcast",
                    ["id"] = id,
                    ["snippet"] = new JsonObject
                    {
                        ["publishedAt"] = Now(), ["channelId"] = ch, ["title"] = S(snippet, "title"), ["description"] = S(snippet, "description") ?? "",
                        ["scheduledStartTime"] = S(snippet, "scheduledStartTime"), ["isDefaultBroadcast"] = false
                    },
                    ["status"] = new JsonObject { ["lifeCycleStatus"] = "created", ["privacyStatus"] = privacy, ["recordingStatus"] = "notRecording" },
                    ["contentDetails"] = details
                };
                lock (_sync) _broadcasts[id] = broadcast;
                return Res(broadcast);
            });

            app.MapPost("/youtube/v3/liveBroadcasts/bind", (HttpRequest req, string id, string streamId) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                lock (_sync)
                {
                    if (!Owned(_broadcasts, id, ch, out JsonObject b)) return Error(404, "liveBroadcastNotFound", "Broadcast not found.");
                    if (!Owned(_streams, streamId, ch, out JsonObject s)) return Error(404, "liveStreamNotFound", "Stream not found.");
                    string life = S(b["status"], "lifeCycleStatus");
                    if (life != "created" && life != "ready") return Error(403, "invalidTransition", "A broadcast in state " + life + " cannot be bound.");
                    b["contentDetails"]["boundStreamId"] = streamId;
                    b["contentDetails"]["boundStreamLastUpdateTimeMs"] = Now();
                    b["status"]["lifeCycleStatus"] = "ready";
                    return Res(b);
                }
            });

            app.MapPost("/youtube/v3/liveBroadcasts/transition", (HttpRequest req, string id, string broadcastStatus) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                lock (_sync)
                {
                    if (!Owned(_broadcasts, id, ch, out JsonObject b)) return Error(404, "liveBroadcastNotFound", "Broadcast not found.");
                    string life = S(b["status"], "lifeCycleStatus");
                    if (life == broadcastStatus) return Error(403, "redundantTransition", "Redundant transition");
                    bool allowed = broadcastStatus switch
                    {
                        "testing" => life == "ready",
                        "live" => life == "ready" || life == "testing",
                        "complete" => life == "testing" || life == "live",
                        _ => false
                    };
                    if (!allowed) return Error(403, "invalidTransition", "Cannot move from " + life + " to " + broadcastStatus + ".");
                    _streams.TryGetValue(S(b["contentDetails"], "boundStreamId") ?? "", out JsonObject s);
                    if (broadcastStatus != "complete" && S(s?["status"], "streamStatus") != "active")
                        return Error(403, "errorStreamInactive", "The bound stream is not receiving data.");

                    b["status"]["lifeCycleStatus"] = broadcastStatus;
                    if (broadcastStatus == "live") { b["snippet"]["actualStartTime"] = Now(); b["status"]["recordingStatus"] = "recording"; }
                    if (broadcastStatus == "complete") { b["snippet"]["actualEndTime"] = Now(); b["status"]["recordingStatus"] = "recorded"; }
                    return Res(b);
                }
            });

            // Only uploadType=resumable is accepted here, whereas the real upload endpoint also
            // takes media and multipart uploads.
            app.MapPost("/upload/youtube/v3/videos", async (HttpRequest req, HttpResponse resp, string uploadType) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                if (uploadType != "resumable") return Error(400, "invalidUploadType", "Only uploadType=resumable is served.");
                JsonObject meta = await ReadObj(req);
                if (string.IsNullOrWhiteSpace(S(meta?["snippet"], "title"))) return Error(400, "invalidTitle", "snippet.title is required.");
                string uploadId = NewId();
                long? length = long.TryParse(req.Headers["X-Upload-Content-Length"], out long l) ? l : null;
                lock (_sync) _uploads[uploadId] = (ch, meta, (string)req.Headers["X-Upload-Content-Type"] ?? "application/octet-stream", length);
                resp.Headers.Location = BaseUrl(req) + "/upload/youtube/v3/videos?uploadType=resumable&upload_id=" + uploadId;
                return Results.Ok();
            });

            // The session ends after a single PUT that must carry the whole file, because the
            // session is removed before the body is read. Unlike the real resumable protocol,
            // there is no Content-Range chunking, no 308 reply for a partial upload and no way to
            // resume.
            app.MapPut("/upload/youtube/v3/videos", async (HttpRequest req, string upload_id) =>
            {
                (string Channel, JsonObject Meta, string Type, long? Length) up;
                lock (_sync)
                    if (!_uploads.Remove(upload_id ?? "", out up)) return Error(404, "uploadNotFound", "No such upload session.");

                string id = VideoId();
                string file = Path.Combine(DataDir, "videos", id + "." + Ext(up.Type));
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (FileStream fs = File.Create(file))
                    await req.Body.CopyToAsync(fs);
                long got = new FileInfo(file).Length;
                if (up.Length.HasValue && up.Length.Value != got)
                {
                    File.Delete(file);
                    return Error(400, "badContent", $"Announced {up.Length} bytes, received {got}.");
                }

                var video = new JsonObject
                {
                    ["kind"] = "youtube#video",
                    ["id"] = id,
                    ["snippet"] = new JsonObject
                    {
                        ["publishedAt"] = Now(), ["channelId"] = up.Channel, ["title"] = S(up.Meta["snippet"], "title"),
                        ["description"] = S(up.Meta["snippet"], "description") ?? "", ["channelTitle"] = "Channel " + up.Channel
                    },
                    ["status"] = new JsonObject { ["uploadStatus"] = "uploaded", ["privacyStatus"] = S(up.Meta["status"], "privacyStatus") ?? "private" },
                    ["fileDetails"] = new JsonObject { ["fileName"] = Path.GetFileName(file), ["fileSize"] = got, ["mimeType"] = up.Type }
                };
                lock (_sync) _videos[id] = video;
                return Res(video);
            });

            app.MapDelete("/youtube/v3/videos", (HttpRequest req, string id) =>
            {
                string ch = Channel(req);
                if (ch == null) return Unauthorized();
                lock (_sync)
                {
                    if (!_videos.TryGetValue(id ?? "", out JsonObject v)) return Error(404, "videoNotFound", "Video not found.");
                    if (S(v["snippet"], "channelId") != ch) return Error(403, "forbidden", "The video belongs to another channel.");
                    _videos.Remove(id);
                    File.Delete(Path.Combine(DataDir, "videos", S(v["fileDetails"], "fileName")));
                    return Results.NoContent();
                }
            });

            app.MapGet("/highlight-player.html", (string videoId, double? start, double? end) =>
            {
                JsonObject v;
                lock (_sync) _videos.TryGetValue(videoId ?? "", out v);
                if (v == null) return Results.Content("<html><body>Video not found.</body></html>", "text/html", null, 404);
                string src = "/files/videos/" + S(v["fileDetails"], "fileName") + "#t=" + (start ?? 0).ToString(CultureInfo.InvariantCulture) +
                    (end > start ? "," + end.Value.ToString(CultureInfo.InvariantCulture) : "");
                return Results.Content($"<html><body style='margin:0;background:#000'><video src='{WebUtility.HtmlEncode(src)}' autoplay controls style='width:100%;height:100%'></video></body></html>", "text/html");
            });
        }

        /// <summary>Called by the RTMP ingest when data for a stream name starts or stops.</summary>
        public bool SetIngest(string streamName, bool active)
        {
            lock (_sync)
            {
                JsonObject s = _streams.Values.FirstOrDefault(x => S(x["cdn"]?["ingestionInfo"], "streamName") == streamName);
                if (s == null) return false;
                s["status"]["streamStatus"] = active ? "active" : "inactive";
                s["status"]["healthStatus"]["status"] = active ? "good" : "noData";
                return true;
            }
        }

        private IResult Authorize(HttpRequest req)
        {
            var q = req.Query;
            string clientId = q["client_id"], redirect = q["redirect_uri"], state = q["state"], challenge = q["code_challenge"];
            string method = string.IsNullOrEmpty(q["code_challenge_method"]) ? "plain" : (string)q["code_challenge_method"];
            // The sign-in only ever returns to a loopback address, as for an installed app.
            if (!Uri.TryCreate(redirect, UriKind.Absolute, out Uri ru) || ru.Scheme != "http" || !(ru.IsLoopback))
                return Results.Content("Error 400: invalid_request (redirect_uri must be a loopback http address)", "text/plain", null, 400);
            if (string.IsNullOrWhiteSpace(clientId))
                return Results.Content("Error 400: invalid_request (client_id is missing)", "text/plain", null, 400);

            string error = q["response_type"] != "code" ? "unsupported_response_type"
                : !string.IsNullOrEmpty(challenge) && method != "S256" && method != "plain" ? "invalid_request"
                : null;
            var back = new List<string>();
            if (error != null)
                back.Add("error=" + error);
            else
            {
                string code = NewId();
                lock (_sync)
                    _codes[code] = new Grant { ClientId = clientId, RedirectUri = redirect, Scope = q["scope"], Challenge = challenge, Method = method, Expires = DateTime.UtcNow.AddMinutes(10) };
                back.Add("code=" + code);
                back.Add("scope=" + Uri.EscapeDataString(q["scope"].ToString()));
            }

            if (!string.IsNullOrEmpty(state))
                back.Add("state=" + Uri.EscapeDataString(state));
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + string.Join("&", back));
        }

        private async Task<IResult> Token(HttpRequest req)
        {
            if (!req.HasFormContentType) return TokenError(400, "invalid_request", "Expected a form body.");
            IFormCollection f = await req.ReadFormAsync();
            string clientId = f["client_id"];
            Grant g;
            lock (_sync)
            {
                if (f["grant_type"] == "authorization_code")
                {
                    if (!_codes.Remove((string)f["code"] ?? "", out g) || g.Expires < DateTime.UtcNow) return TokenError(400, "invalid_grant", "Malformed auth code.");
                    if (g.ClientId != clientId) return TokenError(401, "invalid_client", "The OAuth client was not found.");
                    if (g.RedirectUri != f["redirect_uri"]) return TokenError(400, "redirect_uri_mismatch", "Bad Request");
                    if (!string.IsNullOrEmpty(g.Challenge))
                    {
                        string verifier = f["code_verifier"];
                        string expect = g.Method == "S256" && verifier != null
                            ? Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))).Replace("+", "-").Replace("/", "_").TrimEnd('=')
                            : verifier;
                        if (expect != g.Challenge) return TokenError(400, "invalid_grant", "Invalid code verifier.");
                    }
                }
                else if (f["grant_type"] == "refresh_token")
                {
                    if (!_refreshTokens.TryGetValue((string)f["refresh_token"] ?? "", out g) || g.ClientId != clientId)
                        return TokenError(400, "invalid_grant", "Token has been expired or revoked.");
                }
                else
                    return TokenError(400, "unsupported_grant_type", "Invalid grant_type: " + f["grant_type"]);

                string access = NewId() + NewId();
                _accessTokens[access] = new Grant { ClientId = g.ClientId, Scope = g.Scope, Expires = DateTime.UtcNow.AddSeconds(3599) };
                var res = new JsonObject { ["access_token"] = access, ["expires_in"] = 3599, ["scope"] = g.Scope, ["token_type"] = "Bearer" };
                if (f["grant_type"] == "authorization_code")
                {
                    string refresh = "1//" + NewId() + NewId();
                    _refreshTokens[refresh] = new Grant { ClientId = g.ClientId, Scope = g.Scope };
                    res["refresh_token"] = refresh;
                }

                return J(res);
            }
        }

        /// <summary>
        /// Here no part parameter is required or applied, unlike the real API, which rejects a
        /// request without part. Every matching item comes back in one page, with no page token.
        /// </summary>
        private IResult List(HttpRequest req, Dictionary<string, JsonObject> store, string kind)
        {
            string ch = Channel(req);
            if (ch == null) return Unauthorized();
            string[] ids = ((string)req.Query["id"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Length == 0 && req.Query["mine"] != "true")
                return Error(400, "missingRequiredParameter", "Give id or mine=true.");
            lock (_sync)
            {
                var items = store.Values.Where(x => S(x["snippet"], "channelId") == ch && (ids.Length == 0 || ids.Contains(S(x, "id"))))
                    .Select(x => x.DeepClone()).ToList();
                return J(new { kind, pageInfo = new { totalResults = items.Count, resultsPerPage = items.Count }, items });
            }
        }

        private string Channel(HttpRequest req)
        {
            string h = req.Headers.Authorization;
            if (h == null || !h.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            // The channel id is a hash of the client id, so every token issued to one client acts
            // as the same channel, whereas the real service ties the channel to the signed-in
            // account.
            lock (_sync)
                return _accessTokens.TryGetValue(h.Substring(7).Trim(), out Grant g) && g.Expires > DateTime.UtcNow
                    ? "UC" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(g.ClientId))).Substring(0, 22)
                    : null;
        }

        private static bool Owned(Dictionary<string, JsonObject> store, string id, string ch, out JsonObject o) =>
            store.TryGetValue(id ?? "", out o) && S(o["snippet"], "channelId") == ch;

        private static IResult Res(JsonObject o) => J(o.DeepClone());

        private static IResult Unauthorized() => Error(401, "authError", "Request had invalid authentication credentials.");

        private static IResult Error(int code, string reason, string message) =>
            J(new { error = new { code, message, errors = new[] { new { message, domain = "youtube", reason } } } }, code);

        private static IResult TokenError(int code, string error, string description) => J(new { error, error_description = description }, code);

        private static string VideoId() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(8)).Replace("+", "-").Replace("/", "_").TrimEnd('=');

        private static string Ext(string type) => type switch
        {
            "video/mp4" => "mp4", "video/quicktime" => "mov", "video/webm" => "webm", "video/x-matroska" => "mkv", "video/x-msvideo" => "avi", _ => "bin"
        };
    }
}

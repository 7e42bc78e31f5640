// Stand-in for the highlights API: keeps registered matches and the highlights saved against them
// (with their captured thumbnails), and searches, edits and deletes them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StandInServices.Program;

namespace StandInServices
{
    public static class HighlightsApi
    {
        private static readonly Dictionary<string, JsonObject> Matches = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, JsonObject> Highlights = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/matches/register", async (HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                string matchId = S(body, "matchId");
                if (string.IsNullOrWhiteSpace(matchId))
                    return J(new { success = false, error = "matchId is required." }, 400);

                body["registeredUtc"] = Now();
                lock (Highlights)
                    Matches[matchId] = body;
                return J(new { success = true, matchId });
            });

            app.MapPost("/api/highlights/save", async (HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                string matchId = S(body, "matchId");
                lock (Highlights)
                    if (string.IsNullOrWhiteSpace(matchId) || !Matches.ContainsKey(matchId))
                        return J(new { success = false, matchId, error = "Match is not registered." }, 404);

                var accepted = new List<object>();
                var rejected = new List<object>();
                foreach (JsonObject item in (body["highlights"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                {
                    string id = S(item, "highlightId");
                    double start = D(item, "startSeconds") ?? 0, end = D(item, "endSeconds") ?? 0;
                    if (string.IsNullOrWhiteSpace(id) || end <= start)
                    {
                        rejected.Add(new { highlightId = id ?? "", error = string.IsNullOrWhiteSpace(id) ? "highlightId is required." : "endSeconds must be after startSeconds." });
                        continue;
                    }

                    string thumbUrl = "";
                    string b64 = S(item, "capturedThumbnailBase64");
                    if (!string.IsNullOrWhiteSpace(b64))
                    {
                        byte[] bytes;
                        try { bytes = Convert.FromBase64String(b64); }
                        catch (FormatException) { rejected.Add(new { highlightId = id, error = "capturedThumbnailBase64 is not base64." }); continue; }
                        string rel = "thumbnails/" + ClubApi.Safe(id) + (bytes.Length > 1 && bytes[0] == 0x89 ? ".png" : ".jpg");
                        Directory.CreateDirectory(Path.Combine(DataDir, "thumbnails"));
                        File.WriteAllBytes(Path.Combine(DataDir, rel), bytes);
                        thumbUrl = BaseUrl(req) + "/files/" + rel;
                    }

                    lock (Highlights)
                    {
                        Highlights.TryGetValue(id, out JsonObject old);
                        var rec = new JsonObject
                        {
                            ["highlight_id"] = id,
                            ["user_id"] = S(body, "userId"),
                            ["youtube_channel_id"] = S(body, "youtubeChannelId"),
                            ["match_id"] = matchId,
                            ["title"] = S(item, "title"),
                            ["event_type"] = S(item, "eventType"),
                            ["sport"] = S(item, "sport"),
                            ["player"] = S(item, "player"),
                            ["team"] = S(item, "team"),
                            ["tags"] = item["tags"]?.DeepClone() ?? new JsonArray(),
                            ["start_seconds"] = start,
                            ["end_seconds"] = end,
                            ["source_video_id"] = S(body, "sourceVideoId"),
                            ["source_watch_url"] = S(body, "sourceWatchUrl"),
                            ["remote_thumbnail_url"] = thumbUrl.Length > 0 ? thumbUrl : S(old, "remote_thumbnail_url") ?? "",
                            ["created_at"] = S(old, "created_at") ?? Now()
                        };
                        Touch(rec);
                        Highlights[id] = rec;
                        accepted.Add(new { highlightId = id, youtubeStartUrl = S(rec, "youtubeStartUrl"), remoteThumbnailUrl = S(rec, "remote_thumbnail_url") });
                    }
                }

                return J(new { success = true, matchId, accepted, rejected });
            });

            app.MapGet("/api/highlights/search", (string matchId, string q) =>
            {
                lock (Highlights)
                    return J(new
                    {
                        success = true,
                        items = Highlights.Values
                            .Where(h => string.IsNullOrWhiteSpace(matchId) || string.Equals(S(h, "match_id"), matchId.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(h => string.IsNullOrWhiteSpace(q) || new[] { "title", "event_type", "player", "team", "sport" }.Any(k => Has(S(h, k), q.Trim())) ||
                                        (h["tags"] as JsonArray ?? new JsonArray()).Any(t => Has(t?.ToString(), q.Trim())))
                            .OrderBy(h => S(h, "match_id")).ThenBy(h => D(h, "start_seconds"))
                            .Select(h => h.DeepClone()).ToList()
                    });
            });

            app.MapDelete("/api/highlights/{id}", (string id) =>
            {
                lock (Highlights)
                {
                    if (!Highlights.Remove(id))
                        return J(new { success = false, highlightId = id, error = "Highlight not found." }, 404);
                }

                foreach (string f in new[] { ".jpg", ".png" }.Select(x => Path.Combine(DataDir, "thumbnails", ClubApi.Safe(id) + x)).Where(File.Exists))
                    File.Delete(f);
                return J(new { success = true, highlightId = id });
            });

            app.MapMethods("/api/highlights/{id}", new[] { "PATCH" }, async (string id, HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                if (body == null)
                    return J(new { success = false, error = "A JSON body is required." }, 400);

                lock (Highlights)
                {
                    if (!Highlights.TryGetValue(id, out JsonObject rec))
                        return J(new { success = false, highlightId = id, error = "Highlight not found." }, 404);

                    double start = D(body, "startSeconds") ?? D(rec, "start_seconds") ?? 0;
                    double end = D(body, "endSeconds") ?? D(rec, "end_seconds") ?? 0;
                    if (end <= start)
                        return J(new { success = false, highlightId = id, error = "endSeconds must be after startSeconds." }, 400);

                    foreach (var (from, to) in new[] { ("title", "title"), ("eventType", "event_type"), ("sport", "sport"), ("player", "player"), ("team", "team") })
                        if (S(body, from) != null)
                            rec[to] = S(body, from);
                    if (body["tags"] is JsonArray tags)
                        rec["tags"] = tags.DeepClone();
                    rec["start_seconds"] = start;
                    rec["end_seconds"] = end;
                    Touch(rec);
                    return J(new { success = true, highlightId = id, item = rec.DeepClone() });
                }
            });
        }

        private static void Touch(JsonObject rec)
        {
            double start = D(rec, "start_seconds") ?? 0;
            string watch = S(rec, "source_watch_url") ?? "";
            rec["duration_seconds"] = (D(rec, "end_seconds") ?? 0) - start;
            rec["updated_at"] = Now();
            rec["youtubeStartUrl"] = watch.Length == 0 ? "" : watch + (watch.Contains('?') ? "&" : "?") + "t=" + (int)Math.Floor(start) + "s";
        }

        public static double? D(JsonNode n, string key)
        {
            try { return (n as JsonObject)?[key]?.GetValue<double>(); }
            catch (Exception) { return null; }
        }
    }
}

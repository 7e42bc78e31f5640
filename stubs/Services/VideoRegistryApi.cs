// Stand-in for the video registry: keeps the uploaded videos it is told about, takes feature
// requests for them and searches them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StandInServices.Program;

namespace StandInServices
{
    /// <summary>
    /// Keeps video records in an in-memory dictionary keyed case-insensitively by a generated
    /// record id and serves three endpoints over it, each under a lock on that dictionary.
    /// Registering matches an earlier record by youtubeVideoId and keeps its record id, creation
    /// time and feature state. A feature request sets pending only when no status exists yet.
    /// Search filters by sport, club and query text, sorts by createdUtc descending and pages with
    /// a size clamped to 1–500.
    /// </summary>
    public static class VideoRegistryApi
    {
        private static readonly Dictionary<string, JsonObject> Records = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);

        public static void Map(WebApplication app)
        {
            app.MapPost("/api/videos/register", async (HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                string videoId = S(body, "youtubeVideoId");
                if (string.IsNullOrWhiteSpace(videoId))
                    return J(new { success = false, error = "youtubeVideoId is required." }, 400);

                lock (Records)
                {
                    // A video registered again updates its record.
                    JsonObject old = Records.Values.FirstOrDefault(r => string.Equals(S(r, "youtubeVideoId"), videoId, StringComparison.OrdinalIgnoreCase));
                    string recordId = S(old, "recordId") ?? NewId();
                    body["recordId"] = recordId;
                    body["createdUtc"] = S(old, "createdUtc") ?? Now();
                    body["updatedUtc"] = Now();
                    // The registry owns the feature state; a registration may ask for it.
                    bool wanted = B(body, "featureRequestedOnPriveNor") || B(old, "featureRequestedOnPriveNor");
                    body["featureRequestedOnPriveNor"] = wanted;
                    body["featureRequestStatus"] = !string.IsNullOrEmpty(S(old, "featureRequestStatus")) ? S(old, "featureRequestStatus") : wanted ? "pending" : "";
                    body["featureRequestedUtc"] = wanted ? S(old, "featureRequestedUtc") ?? S(body, "featureRequestedUtc") ?? Now() : "";

                    Records[recordId] = body;
                    return J(new { success = true, recordId });
                }
            });

            app.MapPost("/api/videos/request-feature", async (HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                string recordId = S(body, "recordId") ?? "";
                lock (Records)
                {
                    if (!Records.TryGetValue(recordId, out JsonObject rec))
                        return J(new { success = false, status = "", error = "Record not found." }, 404);

                    if (string.IsNullOrEmpty(S(rec, "featureRequestStatus")))
                    {
                        rec["featureRequestedOnPriveNor"] = true;
                        rec["featureRequestedUtc"] = S(body, "requestedUtc") ?? Now();
                        rec["featureRequestStatus"] = "pending";
                        rec["featureRequestedByUserId"] = S(body, "requestedByUserId");
                        rec["updatedUtc"] = Now();
                    }

                    return J(new { success = true, status = S(rec, "featureRequestStatus") });
                }
            });

            app.MapGet("/api/videos/search", (string q, string sport, string clubId, int? page, int? pageSize) =>
            {
                int p = Math.Max(1, page ?? 1), size = Math.Clamp(pageSize ?? 20, 1, 500);
                lock (Records)
                {
                    List<JsonObject> hits = Records.Values
                        .Where(r => string.IsNullOrWhiteSpace(sport) || string.Equals(S(r, "sportType"), sport.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Where(r => string.IsNullOrWhiteSpace(clubId) || string.Equals(S(r, "clubId"), clubId.Trim(), StringComparison.OrdinalIgnoreCase))
                        .Where(r => string.IsNullOrWhiteSpace(q) || new[] { "title", "description", "matchTitle", "competitionName", "venueName", "eventType", "clubName" }.Any(k => Has(S(r, k), q.Trim())) ||
                                    (r["tags"] as JsonArray ?? new JsonArray()).Any(t => Has(t?.ToString(), q.Trim())))
                        .OrderByDescending(r => S(r, "createdUtc"))
                        .ToList();
                    return J(new { success = true, total = hits.Count, error = "", items = hits.Skip((p - 1) * size).Take(size).Select(r => r.DeepClone()).ToList() });
                }
            });
        }

        private static bool B(JsonNode n, string key)
        {
            try { return (n as JsonObject)?[key]?.GetValue<bool>() == true; }
            catch (Exception) { return false; }
        }
    }
}

// Stand-in for the club/team API: keeps the clubs, teams, players and player photos that owners
// sync. The client that first syncs a club owns it; only the owner may sync it again, and the
// ownership key (never served back) moves ownership to another client.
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
    public static class ClubApi
    {
        private sealed class Entry
        {
            public string Owner;
            public string Key = "";
            public JsonObject Club;
            public JsonArray Teams = new JsonArray();
            public JsonArray Players = new JsonArray();
        }

        private static readonly Dictionary<string, Entry> Clubs = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        public static void Map(WebApplication app)
        {
            app.MapGet("/api/clubs", () =>
            {
                lock (Clubs)
                    return J(new
                    {
                        clubs = Clubs.Values.OrderBy(e => S(e.Club, "name"), StringComparer.OrdinalIgnoreCase)
                            .Select(e => new { id = S(e.Club, "id"), name = S(e.Club, "name"), ownerClientId = e.Owner, lastSyncedUtc = S(e.Club, "lastSyncedUtc") })
                            .ToList()
                    });
            });

            app.MapGet("/api/clubs/{id}", (string id) =>
            {
                lock (Clubs)
                    return Clubs.TryGetValue(id, out Entry e) ? Details(e) : J(new { error = "Club not found." }, 404);
            });

            app.MapPost("/api/clubs/sync", async (HttpRequest req) =>
            {
                string clientId = ((string)req.Headers["x-client-id"] ?? "").Trim();
                if (clientId.Length == 0)
                    return J(new { error = "x-client-id header is required." }, 400);

                JsonObject body = await ReadObj(req);
                JsonObject club = body?["club"]?.DeepClone() as JsonObject;
                string id = S(club, "id");
                if (string.IsNullOrWhiteSpace(id))
                    return J(new { error = "club.id is required." }, 400);

                var uploads = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
                foreach (JsonObject u in (body["playerImageUploads"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (!string.IsNullOrWhiteSpace(S(u, "playerId")))
                        uploads[S(u, "playerId")] = u;

                lock (Clubs)
                {
                    Clubs.TryGetValue(id, out Entry entry);
                    if (entry != null && !string.Equals(entry.Owner, clientId, StringComparison.OrdinalIgnoreCase))
                        return J(new { error = "owner-only" }, 403);

                    entry = entry ?? new Entry { Owner = clientId };
                    if (!string.IsNullOrWhiteSpace(S(club, "ownershipKey")))
                        entry.Key = S(club, "ownershipKey").Trim();

                    club["ownershipKey"] = "";
                    club["ownerClientId"] = entry.Owner;
                    club["isDirty"] = false;
                    club["lastSyncedUtc"] = Now();

                    var teams = new JsonArray();
                    foreach (JsonObject t in Children(body, "teams"))
                    {
                        t["clubId"] = id;
                        t["ownerClubId"] = id;
                        teams.Add(t);
                    }

                    var players = new JsonArray();
                    foreach (JsonObject p in Children(body, "players"))
                    {
                        string pid = S(p, "id") ?? "";
                        string url = (S(p, "profileImageUrl") ?? "").Trim();
                        if (uploads.TryGetValue(pid, out JsonObject up))
                        {
                            byte[] bytes;
                            try { bytes = Convert.FromBase64String(S(up, "bytesBase64") ?? ""); }
                            catch (FormatException) { return J(new { error = "Photo for player " + pid + " is not base64." }, 400); }
                            string ext = Safe(Path.GetExtension(S(up, "fileName") ?? ""));
                            string rel = "photos/" + Safe(id) + "/" + Safe(pid) + "." + (ext.Length > 0 ? ext : "img");
                            Directory.CreateDirectory(Path.Combine(DataDir, "photos", Safe(id)));
                            File.WriteAllBytes(Path.Combine(DataDir, rel), bytes);
                            url = BaseUrl(req) + "/files/" + rel;
                        }
                        else if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            // A local path of the sender's machine means nothing here; keep the photo stored before, if any.
                            url = entry.Players.OfType<JsonObject>().Where(o => string.Equals(S(o, "id"), pid, StringComparison.OrdinalIgnoreCase))
                                .Select(o => S(o, "profileImageUrl")).FirstOrDefault() ?? "";
                        }

                        p["profileImageUrl"] = url;
                        p["clubId"] = id;
                        p["ownerClubId"] = id;
                        players.Add(p);
                    }

                    entry.Club = club;
                    entry.Teams = teams;
                    entry.Players = players;
                    Clubs[id] = entry;
                    return Details(entry);
                }
            });

            app.MapPost("/api/clubs/{id}/transfer-owner", async (string id, HttpRequest req) =>
            {
                string key = ((string)req.Headers["x-club-ownership-key"] ?? "").Trim();
                JsonObject body = await ReadObj(req);
                string newOwner = (S(body, "newOwnerClientId") ?? (string)req.Headers["x-client-id"] ?? "").Trim();
                if (newOwner.Length == 0)
                    return J(new { error = "newOwnerClientId is required." }, 400);

                lock (Clubs)
                {
                    if (!Clubs.TryGetValue(id, out Entry e))
                        return J(new { error = "Club not found." }, 404);
                    if (key.Length == 0 || e.Key.Length == 0 || !string.Equals(key, e.Key, StringComparison.Ordinal))
                        return J(new { error = "Invalid ownership key." }, 403);

                    e.Owner = newOwner;
                    e.Club["ownerClientId"] = newOwner;
                    return J(new { success = true, clubId = S(e.Club, "id"), ownerClientId = newOwner });
                }
            });
        }

        private static IResult Details(Entry e) => J(new { club = e.Club.DeepClone(), teams = e.Teams.DeepClone(), players = e.Players.DeepClone() });

        private static IEnumerable<JsonObject> Children(JsonObject body, string name) =>
            (body[name] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(o => (JsonObject)o.DeepClone()).ToList();

        public static string Safe(string s) => new string((s ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.').ToArray()).Trim('.');
    }
}

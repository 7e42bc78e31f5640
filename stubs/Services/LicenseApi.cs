// Stand-in for the licence API and its legacy key list. It holds no licence: every activation is
// refused as not found, and the legacy key list it serves is empty.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StandInServices.Program;

namespace StandInServices
{
    public static class LicenseApi
    {
        public static void Map(WebApplication app)
        {
            app.MapPost("/api/licenses/activate", async (HttpRequest req) =>
            {
                JsonObject body = await ReadObj(req);
                if (string.IsNullOrWhiteSpace(S(body, "licenseKey")))
                    return J(new { valid = false, reason = "licenseKey is required.", status = "invalid" }, 400);
                return J(new { valid = false, reason = "not_found", activated = false }, 404);
            });

            app.MapGet("/api/licenses/legacy-keys", () => Results.Text("# legacy licence keys: none\n", "text/plain"));
        }
    }
}

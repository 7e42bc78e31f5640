// Stand-in for the outside services the app reaches over HTTP: one loopback server that keeps the
// state it is sent. Start: dotnet run --project stubs/Services -- --urls http://127.0.0.1:5080
// [--rtmp-port 1935] [--data DIR] [--discovery-bind ADDR] [--camera-rtsp URL] [--rtsp-port PORT]
// [--exit-on-stdin-eof true]
using System;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandInServices
{
    public static class Program
    {
        public static string DataDir;
        public static readonly JsonSerializerOptions Opts = new JsonSerializerOptions { PropertyNamingPolicy = null, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static async Task Main(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrWhiteSpace(builder.Configuration["urls"]))
                builder.WebHost.UseUrls("http://127.0.0.1:5080");

            DataDir = Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "jalritor-services"));
            Directory.CreateDirectory(DataDir);
            int rtmpPort = int.TryParse(builder.Configuration["rtmp-port"], out int rp) ? rp : 1935;

            WebApplication app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                await next();
                Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
            });
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(DataDir),
                RequestPath = "/files",
                ServeUnknownFileTypes = true
            });

            var youTube = new YouTubeStandIn(rtmpPort);
            LicenseApi.Map(app);
            ClubApi.Map(app);
            HighlightsApi.Map(app);
            VideoRegistryApi.Map(app);
            youTube.Map(app);
            OnvifCamera.Map(app, builder.Configuration["camera-rtsp"]);

            await app.StartAsync();
            Console.WriteLine("Stand-in services on " + string.Join(", ", app.Urls) + ", data in " + DataDir);

            RtmpIngest ingest = rtmpPort > 0 ? new RtmpIngest(rtmpPort, youTube) : null;
            ingest?.Start();
            string discoveryBind = builder.Configuration["discovery-bind"] ?? "127.0.0.1";
            OnvifCamera.StartDiscovery(discoveryBind, app.Urls.Select(u => new Uri(u).Port).FirstOrDefault());
            RtspCamera camera = int.TryParse(builder.Configuration["rtsp-port"], out int rtsp) ? new RtspCamera() : null;
            camera?.Start(app.Urls.Select(u => System.Net.IPAddress.Parse(new Uri(u).Host)).Distinct(), rtsp);

            // A test run hands its end on as the end of standard input.
            if (builder.Configuration["exit-on-stdin-eof"] == "true")
                _ = Task.Run(() => { Console.In.ReadToEnd(); app.StopAsync(); });

            await app.WaitForShutdownAsync();
            ingest?.Stop();
            camera?.Stop();
        }

        public static string BaseUrl(HttpRequest r) => r.Scheme + "://" + r.Host;

        public static IResult J(object body, int status = 200) => Results.Json(body, Opts, statusCode: status);

        public static async Task<JsonObject> ReadObj(HttpRequest r)
        {
            try { return await JsonNode.ParseAsync(r.Body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        public static string S(JsonNode n, string key)
        {
            return (n as JsonObject)?[key] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        }

        public static string Now() => DateTime.UtcNow.ToString("o");

        public static string NewId() => Guid.NewGuid().ToString("N");

        public static bool Has(string s, string q) =>
            !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}

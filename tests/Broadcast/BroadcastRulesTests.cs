/*
 * Checks the broadcast and camera rules by calling the settings and source stores, the title
 * formatter, the panel controller and the ONVIF service directly, and reaches private static
 * helpers by reflection. Store tests save, reset the engine host and then load, so they assert
 * what came back after the reset. The ONVIF tests run a local HTTP listener that plays the camera:
 * it records each request body, answers it through a per-test reply function and wraps the answer
 * in a SOAP envelope. Each service call is awaited by running engine frames until its task
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using JalriTor.Core.Services;
using JalriTor.Networking;
using JalriTor.UI.Broadcast;
using JalriTor.Video;
using Xunit;

namespace JalriTor.Tests.Broadcast
{
    /// <summary>The rules the broadcast and camera jobs rest on.</summary>
    public class BroadcastRulesTests : EngineTest
    {
        [Theory]
        [InlineData(" Listed ", "public")]
        [InlineData("PRIVATE", "private")]
        [InlineData("friends", "unlisted")]
        public void BroadcastSettingsComeBackFromTheStoreWithTheirPrivacyNormalized(string privacy, string stored)
        {
            // Height is never set here, yet the load must give 1080, and the null mic list must
            // come back as an empty list. The privacy text comes back as a known status: ' Listed
            // ' becomes public, 'PRIVATE' becomes private and 'friends' becomes unlisted.
            BroadcastSettingsStore.Save(new BroadcastSettings { rtmpUrl = "rtmp://h/live/k", width = 1280, fps = 25, vFlip = true, youtubePrivacyStatus = privacy, preferredMicDevices = null });
            UnityEngine.EngineHost.Reset();
            BroadcastSettings loaded = BroadcastSettingsStore.Load();

            Assert.Equal(("rtmp://h/live/k", 1280, 1080, 25, true, stored), (loaded.rtmpUrl, loaded.width, loaded.height, loaded.fps, loaded.vFlip, loaded.youtubePrivacyStatus));
            Assert.Empty(loaded.preferredMicDevices);
        }

        [Fact]
        public void SavedSourcesComeBackWithoutLocalWebcams()
        {
            // selectedIndex 2 comes back as saved even though only two entries exist, at indexes 0
            // and 1.
            var data = new SourceConfigData { selectedIndex = 2 };
            data.sources.Add(new SavedSourceEntry { displayName = "Main", url = "rtsp://cam/main", sourceLabel = "cam" });
            // A webcam URL, even with a leading space, marks a local device. On load this entry
            // keeps its display name but loses its URL and label, as the second expected string
            // shows.
            data.sources.Add(new SavedSourceEntry { displayName = "Laptop", url = " webcam://0", sourceLabel = "usb" });
            SourceConfigStore.Save(data);
            UnityEngine.EngineHost.Reset();
            SourceConfigData loaded = SourceConfigStore.Load();

            Assert.Equal(2, loaded.selectedIndex);
            Assert.Equal(new[] { "Main|rtsp://cam/main|cam", "Laptop||" }, loaded.sources.Select(s => $"{s.displayName}|{s.url}|{s.sourceLabel}"));
        }

        /// <summary>
        /// IsConnectedState is private and static, so it is invoked by reflection. Only the exact
        /// state Connected yields true, and Connecting still counts as not connected.
        /// </summary>
        [Theory]
        [InlineData("Connected", true)]
        [InlineData("Disconnected", false)]
        [InlineData("Connecting", false)]
        public void OnlyAConnectedStreamerCountsAsConnected(string state, bool connected)
            => Assert.Equal(connected, typeof(BroadcastPanelController).GetMethod("IsConnectedState", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { state }));

        /// <summary>
        /// A venue gives the long form 'A versus B at venue'. A blank venue drops the venue and
        /// uses the short 'vs'.
        /// </summary>
        [Theory]
        [InlineData("Oval", "Lions versus Tigers at Oval")]
        [InlineData("  ", "Lions vs Tigers")]
        public void BroadcastTitlesNameBothTeamsAndTheVenue(string venue, string title)
        {
            // The squads are empty because the expected titles use only the team names and the
            // venue.
            var match = MatchRepository.CreateNewMatch(JalriTor.Core.Model.MatchType.LimitedOvers, venue, DateTime.Today, "Lions", new List<string>(), "Tigers", new List<string>(), 20);
            Assert.Equal(title, BroadcastTitleFormatter.BuildYouTubeTitle(match));
        }

        /// <summary>
        /// Angle brackets are removed, so '-&gt;' becomes '-', and runs of spaces and newlines
        /// shrink to one space. When nothing is left, as with ' &lt;&gt; ', a fixed fallback title
        /// is returned.
        /// </summary>
        [Theory]
        [InlineData("Home->Away  <Final>\nday", "Home-Away Final day")]
        [InlineData(" <> ", "PriveNor Live")]
        public void BroadcastTitlesAreCleanedForYouTube(string raw, string title)
            => Assert.Equal(title, BroadcastTitleFormatter.NormalizeYouTubeTitle(raw));

        /// <summary>
        /// The input is 127 x's, a space and 40 y's, 168 characters in all. Cutting at 128 leaves
        /// the x's plus the space, which is trimmed, so 127 characters remain.
        /// </summary>
        [Fact]
        public void BroadcastTitlesAreCutAt128Characters()
            => Assert.Equal(new string('x', 127), BroadcastTitleFormatter.NormalizeYouTubeTitle(new string('x', 127) + " " + new string('y', 40)));

        /// <summary>
        /// The first probe lists three addresses in one element, split by spaces and a newline with
        /// one repeated, and yields two. The second has two elements and yields one, so its second
        /// element is not returned. Both the d: and wsdd: prefixes are read.
        /// </summary>
        [Theory]
        [InlineData("<d:XAddrs>http://10.0.0.5/onvif/device_service  http://[fe80::1]/onvif/device_service\nhttp://10.0.0.5/onvif/device_service</d:XAddrs>", 2)]
        [InlineData("<wsdd:XAddrs>http://cam:8080/onvif/device_service</wsdd:XAddrs><wsdd:XAddrs>http://other/</wsdd:XAddrs>", 1)]
        public void ProbeMatchesGiveTheirDeviceAddressesOnce(string xml, int count)
        {
            // ExtractXAddrs is private, so it is reached by reflection and its object result is
            // cast to a list of strings.
            var addresses = (List<string>)typeof(IpCameraDiscoveryService).GetMethod("ExtractXAddrs", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { xml });
            Assert.Equal(count, addresses.Count);
            Assert.EndsWith("/onvif/device_service", addresses[0]);
        }

        /// <summary>Runs frames while awaited work resumes on the frame loop.</summary>
        private static T Await<T>(Task<T> task)
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, which
            // lets the fault test expect InvalidOperationException directly.
            RunUntil(() => task.IsCompleted, 10f, "the camera's reply");
            return task.GetAwaiter().GetResult();
        }

        /// <summary>A camera on this machine that answers each SOAP request with the given reply and keeps the requests.</summary>
        private sealed class Camera : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Request bodies are kept in arrival order; the PTZ test reads index 0 and index 1 to
            /// check which SOAP call came first.
            /// </summary>
            public readonly List<string> Requests = new List<string>();
            public readonly string Url;

            public Camera(Func<string, string> reply)
            {
                // The listener takes the whole root prefix, so any path under it reaches the loop,
                // including the device_service URL given to the service.
                string root = $"http://127.0.0.1:{ServicesProcess.FreePort()}/";
                Url = root + "onvif/device_service";
                _listener.Prefixes.Add(root);
                _listener.Start();
                // The loop runs on a pool thread for the camera's life. Once Dispose closes the
                // listener, the pending GetContextAsync fails and the loop ends with it.
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext ctx = await _listener.GetContextAsync();
                        // The whole body is read before replying so the reply function can match
                        // on the SOAP action text inside it.
                        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        lock (Requests) Requests.Add(body);
                        // Every 'URL' in the reply becomes this camera's own device URL, which
                        // lets a capabilities reply point the service back at the same listener.
                        byte[] bytes = Encoding.UTF8.GetBytes($"<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body>{reply(body).Replace("URL", Url)}</s:Body></s:Envelope>");
                        ctx.Response.ContentType = "application/soap+xml";
                        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        ctx.Response.Close();
                    }
                });
            }

            public void Dispose() => _listener.Close();
        }

        [Theory]
        [InlineData("tt", "rtsp://cam/ptz-profile")]
        [InlineData("", "rtsp://cam/ptz-profile")]
        public void TheOnvifStreamAddressIsReadFromAnyNamespacePrefix(string prefix, string uri)
        {
            // With an empty prefix the elements are unprefixed and the schema namespace is the
            // default namespace, so both forms must parse.
            string p = prefix.Length > 0 ? prefix + ":" : "";
            string ns = $"xmlns{(prefix.Length > 0 ? ":" + prefix : "")}=\"http://www.onvif.org/ver10/schema\"";
            // Replies are chosen by body text. Capabilities point the media service back here,
            // padded with spaces. The profile list offers 'a' without and 'b' with a
            // PTZConfiguration. Only a stream-URI request naming token 'a' gets the padded URI,
            // and any other request gets an empty element.
            using var camera = new Camera(body =>
                body.Contains("GetCapabilities") ? $"<{p}Capabilities {ns}><{p}Media><{p}XAddr> URL </{p}XAddr></{p}Media></{p}Capabilities>"
                : body.Contains("GetProfiles") ? $"<r {ns}><{p}Profiles token=\"a\"/><{p}Profiles token=\"b\"><{p}PTZConfiguration/></{p}Profiles></r>"
                : body.Contains("<trt:ProfileToken>a<") ? $"<{p}MediaUri {ns}><{p}Uri> {uri} </{p}Uri></{p}MediaUri>" : "<x/>");

            // The expected value is the URI without its padding spaces.
            Assert.Equal(uri, Await(OnvifPtzService.ResolvePreferredStreamUriAsync("rtsp://cam/", camera.Url, CancellationToken.None)));
        }

        [Fact]
        public void AnOnvifFaultFailsTheLookupWithItsReason()
        {
            // The fault's reason text is padded with spaces and must become the exception message
            // trimmed.
            using var camera = new Camera(_ => "<s:Fault><s:Reason><s:Text xml:lang=\"en\"> Sender not authorized </s:Text></s:Reason></s:Fault>");
            var error = Assert.Throws<InvalidOperationException>(() => Await(OnvifPtzService.ResolvePreferredStreamUriAsync("rtsp://cam/", camera.Url, CancellationToken.None)));
            Assert.Equal("Sender not authorized", error.Message);
        }

        /// <summary>
        /// The second case shows rounding to three decimals: -0.12345 is sent as -0.123, and whole
        /// values such as 0 and 1 drop their decimals.
        /// </summary>
        [Theory]
        [InlineData(0.6f, -0.6f, 0f, "x=\"0.6\" y=\"-0.6\"", "x=\"0\"")]
        [InlineData(-0.12345f, 0f, 1f, "x=\"-0.123\" y=\"0\"", "x=\"1\"")]
        public void PtzMovesAndStopsAreSentAsOnvifSoap(float pan, float tilt, float zoom, string panTilt, string zoomX)
        {
            using var camera = new Camera(_ => "<ok/>");
            // The session is built directly with the listener as the PTZ endpoint, so no profile
            // lookup runs before the move.
            var session = new OnvifPtzService.PtzSession { SourceUrl = "rtsp://cam/", PtzServiceUrl = camera.Url, ProfileToken = "profile_7" };
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German culture writes decimals with a comma, but the expected attributes use dots,
            // so the SOAP numbers must not follow the current culture. The finally block restores
            // the old culture for the tests that follow.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(Await(OnvifPtzService.ContinuousMoveAsync(session, pan, tilt, zoom, CancellationToken.None)));
                Assert.True(Await(OnvifPtzService.StopAsync(session, CancellationToken.None)));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // The move is the first recorded request and the stop the second, and each carries the
            // session's profile token. The stop asks for both pan-tilt and zoom to halt.
            Assert.Contains($"<tptz:ContinuousMove><tptz:ProfileToken>profile_7</tptz:ProfileToken><tptz:Velocity><tt:PanTilt {panTilt} /><tt:Zoom {zoomX} /></tptz:Velocity></tptz:ContinuousMove>", camera.Requests[0]);
            Assert.Contains("<tptz:Stop><tptz:ProfileToken>profile_7</tptz:ProfileToken><tptz:PanTilt>true</tptz:PanTilt><tptz:Zoom>true</tptz:Zoom></tptz:Stop>", camera.Requests[1]);
        }
    }
}

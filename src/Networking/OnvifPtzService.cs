/*
 * Speaks ONVIF SOAP over HTTP to cameras: it finds their media and PTZ service URLs, picks a media
 * profile, looks up an RTSP stream URI, and sends continuous pan/tilt/zoom moves and stops.
 * ResolveSessionForSourceAsync resolves a PtzSession once; that session carries the PTZ service
 * URL and profile token that ContinuousMoveAsync and StopAsync need. Each public call builds its
 * own short-lived HttpClient from the source URL, taking credentials from the URL's user-info
 * part. Every request goes through PostSoapAsync, which turns HTTP errors and SOAP faults into
 * exceptions. Response elements are matched by local name, ignoring namespace and case.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace JalriTor.Networking
{
    public static class OnvifPtzService
    {
        /// <summary>
        /// All fields are trimmed, and an instance is returned only when the PTZ URL and a profile
        /// token were both found.
        /// </summary>
        public sealed class PtzSession
        {
            public string SourceUrl;
            public string DeviceServiceUrl;
            public string MediaServiceUrl;
            public string PtzServiceUrl;
            public string ProfileToken;
        }

        public static async Task<PtzSession> ResolveSessionForSourceAsync(string sourceUrl, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl) || sourceUrl.StartsWith("webcam://", StringComparison.OrdinalIgnoreCase))
                return null;

            string[] candidateDeviceServiceUrls = GetDeviceServiceCandidates(sourceUrl);
            if (candidateDeviceServiceUrls.Length == 0)
                return null;

            using (HttpClient client = CreateHttpClient(sourceUrl))
            {
                for (int i = 0; i < candidateDeviceServiceUrls.Length; i++)
                {
                    string deviceServiceUrl = candidateDeviceServiceUrls[i];
                    if (string.IsNullOrWhiteSpace(deviceServiceUrl))
                        continue;

                    try
                    {
                        OnvifServiceInfo serviceInfo = await GetServiceInfoAsync(client, deviceServiceUrl, ct);
                        if (string.IsNullOrWhiteSpace(serviceInfo.MediaServiceUrl) || string.IsNullOrWhiteSpace(serviceInfo.PtzServiceUrl))
                            continue;

                        // Prefers a profile carrying a PTZ configuration but falls back to the
                        // first profile, so the token may name a profile without one.
                        XElement profile = await GetPreferredProfileAsync(client, serviceInfo.MediaServiceUrl, requirePtzProfile: true, ct);
                        string profileToken = profile?.Attribute("token")?.Value ?? string.Empty;
                        if (string.IsNullOrWhiteSpace(profileToken))
                            continue;

                        return new PtzSession
                        {
                            SourceUrl = sourceUrl.Trim(),
                            DeviceServiceUrl = deviceServiceUrl.Trim(),
                            MediaServiceUrl = serviceInfo.MediaServiceUrl.Trim(),
                            PtzServiceUrl = serviceInfo.PtzServiceUrl.Trim(),
                            ProfileToken = profileToken.Trim(),
                        };
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch
                    {
                        // Try the next likely ONVIF device service endpoint for this host.
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Returns an empty string for blank inputs, a missing media service, no profile, or no
        /// MediaUri/Uri in the reply. Unlike session resolution, it tries one device URL only and
        /// lets exceptions propagate.
        /// </summary>
        public static async Task<string> ResolvePreferredStreamUriAsync(string sourceUrl, string deviceServiceUrl, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(sourceUrl) || string.IsNullOrWhiteSpace(deviceServiceUrl))
                return string.Empty;

            using (HttpClient client = CreateHttpClient(sourceUrl))
            {
                OnvifServiceInfo serviceInfo = await GetServiceInfoAsync(client, deviceServiceUrl, ct);
                if (string.IsNullOrWhiteSpace(serviceInfo.MediaServiceUrl))
                    return string.Empty;

                XElement profile = await GetPreferredProfileAsync(client, serviceInfo.MediaServiceUrl, requirePtzProfile: false, ct);
                string profileToken = profile?.Attribute("token")?.Value ?? string.Empty;
                if (string.IsNullOrWhiteSpace(profileToken))
                    return string.Empty;

                // Asks for RTP unicast carried over RTSP for the chosen profile.
                XElement envelope = new XElement(
                    SoapNs + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                    new XAttribute(XNamespace.Xmlns + "trt", MediaNs),
                    new XAttribute(XNamespace.Xmlns + "tt", SchemaNs),
                    new XElement(
                        SoapNs + "Body",
                        new XElement(
                            MediaNs + "GetStreamUri",
                            new XElement(
                                MediaNs + "StreamSetup",
                                new XElement(SchemaNs + "Stream", "RTP-Unicast"),
                                new XElement(SchemaNs + "Transport",
                                    new XElement(SchemaNs + "Protocol", "RTSP"))),
                            new XElement(MediaNs + "ProfileToken", profileToken))));

                XDocument response = await PostSoapAsync(client, serviceInfo.MediaServiceUrl, envelope, ct);
                return FindFirstDescendantValue(response, "MediaUri", "Uri");
            }
        }

        /// <summary>
        /// Returns false without sending anything for an incomplete session, and true once the POST
        /// succeeds; network errors and SOAP faults throw. Velocities use invariant culture with at
        /// most three decimals, so 0.5f becomes "0.5" and 0.12345f becomes "0.123", always with a
        /// dot.
        /// </summary>
        public static async Task<bool> ContinuousMoveAsync(PtzSession session, float x, float y, float zoom, CancellationToken ct)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.PtzServiceUrl) || string.IsNullOrWhiteSpace(session.ProfileToken))
                return false;

            using (HttpClient client = CreateHttpClient(session.SourceUrl))
            {
                XElement envelope = new XElement(
                    SoapNs + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                    new XAttribute(XNamespace.Xmlns + "tptz", PtzNs),
                    new XAttribute(XNamespace.Xmlns + "tt", SchemaNs),
                    new XElement(
                        SoapNs + "Body",
                        new XElement(
                            PtzNs + "ContinuousMove",
                            new XElement(PtzNs + "ProfileToken", session.ProfileToken),
                            new XElement(
                                PtzNs + "Velocity",
                                new XElement(SchemaNs + "PanTilt",
                                    new XAttribute("x", x.ToString("0.###", CultureInfo.InvariantCulture)),
                                    new XAttribute("y", y.ToString("0.###", CultureInfo.InvariantCulture))),
                                new XElement(SchemaNs + "Zoom",
                                    new XAttribute("x", zoom.ToString("0.###", CultureInfo.InvariantCulture)))))));
                await PostSoapAsync(client, session.PtzServiceUrl, envelope, ct);
                return true;
            }
        }

        /// <summary>
        /// Stops both pan/tilt and zoom motion for the profile; the return value and failure
        /// behaviour match ContinuousMoveAsync.
        /// </summary>
        public static async Task<bool> StopAsync(PtzSession session, CancellationToken ct)
        {
            if (session == null || string.IsNullOrWhiteSpace(session.PtzServiceUrl) || string.IsNullOrWhiteSpace(session.ProfileToken))
                return false;

            using (HttpClient client = CreateHttpClient(session.SourceUrl))
            {
                XElement envelope = new XElement(
                    SoapNs + "Envelope",
                    new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                    new XAttribute(XNamespace.Xmlns + "tptz", PtzNs),
                    new XElement(
                        SoapNs + "Body",
                        new XElement(
                            PtzNs + "Stop",
                            new XElement(PtzNs + "ProfileToken", session.ProfileToken),
                            new XElement(PtzNs + "PanTilt", true),
                            new XElement(PtzNs + "Zoom", true))));
                await PostSoapAsync(client, session.PtzServiceUrl, envelope, ct);
                return true;
            }
        }

        /// <summary>
        /// User info is split at the first colon only, and each part is percent-decoded, so
        /// "admin:a:b" gives user "admin" and password "a:b". PreAuthenticate sends credentials
        /// with requests after the first. Every request through the client times out after 4
        /// seconds.
        /// </summary>
        private static HttpClient CreateHttpClient(string sourceUrl)
        {
            HttpClientHandler handler = new HttpClientHandler();
            if (Uri.TryCreate(sourceUrl, UriKind.Absolute, out Uri uri) &&
                !string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                string[] userParts = uri.UserInfo.Split(new[] { ':' }, 2);
                if (!string.IsNullOrWhiteSpace(userParts[0]))
                {
                    handler.PreAuthenticate = true;
                    handler.Credentials = new NetworkCredential(
                        Uri.UnescapeDataString(userParts[0]),
                        userParts.Length > 1 ? Uri.UnescapeDataString(userParts[1]) : string.Empty);
                }
            }

            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(4),
            };
        }

        /// <summary>
        /// For an http or https source, its own scheme and port come first (after any discovery
        /// result). Then follow plain http on the default port, 8080 and 8899, and https on the
        /// default port and 8443; all use the device_service path and duplicates are dropped.
        /// </summary>
        private static string[] GetDeviceServiceCandidates(string sourceUrl)
        {
            var candidates = new System.Collections.Generic.List<string>();
            // A URL supplied by IpCameraDiscoveryService, when it returns one, is tried before any
            // guessed endpoint.
            if (IpCameraDiscoveryService.TryGetOnvifDeviceServiceUrl(sourceUrl, out string primaryCandidate) &&
                !string.IsNullOrWhiteSpace(primaryCandidate))
            {
                AddUniqueCandidate(candidates, primaryCandidate);
            }

            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out Uri uri))
                return candidates.ToArray();

            string host = uri.Host ?? string.Empty;
            if (string.IsNullOrWhiteSpace(host))
                return candidates.ToArray();

            if (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                AddUniqueCandidate(candidates, BuildDeviceServiceUrl(uri.Scheme, host, uri.IsDefaultPort ? -1 : uri.Port));
            }

            AddUniqueCandidate(candidates, BuildDeviceServiceUrl(Uri.UriSchemeHttp, host, -1));
            AddUniqueCandidate(candidates, BuildDeviceServiceUrl(Uri.UriSchemeHttp, host, 8080));
            AddUniqueCandidate(candidates, BuildDeviceServiceUrl(Uri.UriSchemeHttp, host, 8899));
            AddUniqueCandidate(candidates, BuildDeviceServiceUrl(Uri.UriSchemeHttps, host, -1));
            AddUniqueCandidate(candidates, BuildDeviceServiceUrl(Uri.UriSchemeHttps, host, 8443));

            return candidates.ToArray();
        }

        /// <summary>
        /// A port of 0 or less keeps the scheme's default. AbsoluteUri omits a default port, so
        /// http with -1 and http with 80 produce the same string, which lets AddUniqueCandidate
        /// collapse them.
        /// </summary>
        private static string BuildDeviceServiceUrl(string scheme, string host, int port)
        {
            if (string.IsNullOrWhiteSpace(scheme) || string.IsNullOrWhiteSpace(host))
                return string.Empty;

            UriBuilder builder = new UriBuilder(scheme, host)
            {
                Path = "/onvif/device_service",
            };
            if (port > 0)
                builder.Port = port;

            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Deduplicates case-insensitively, keeps the first occurrence and stores it trimmed,
        /// preserving probe order.
        /// </summary>
        private static void AddUniqueCandidate(System.Collections.Generic.List<string> candidates, string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;

            for (int i = 0; i < candidates.Count; i++)
            {
                if (string.Equals(candidates[i], url, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            candidates.Add(url.Trim());
        }

        /// <summary>
        /// Sends GetCapabilities for all categories and reads the XAddr under the first Media and
        /// the first PTZ element; either is empty when absent.
        /// </summary>
        private static async Task<OnvifServiceInfo> GetServiceInfoAsync(HttpClient client, string deviceServiceUrl, CancellationToken ct)
        {
            XElement envelope = new XElement(
                SoapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                new XAttribute(XNamespace.Xmlns + "tds", DeviceNs),
                new XElement(
                    SoapNs + "Body",
                    new XElement(DeviceNs + "GetCapabilities",
                        new XElement(DeviceNs + "Category", "All"))));

            XDocument response = await PostSoapAsync(client, deviceServiceUrl, envelope, ct);
            return new OnvifServiceInfo
            {
                DeviceServiceUrl = deviceServiceUrl?.Trim() ?? string.Empty,
                MediaServiceUrl = FindFirstDescendantValue(response, "Media", "XAddr"),
                PtzServiceUrl = FindFirstDescendantValue(response, "PTZ", "XAddr"),
            };
        }

        private static async Task<XElement> GetPreferredProfileAsync(HttpClient client, string mediaServiceUrl, bool requirePtzProfile, CancellationToken ct)
        {
            XElement envelope = new XElement(
                SoapNs + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", SoapNs),
                new XAttribute(XNamespace.Xmlns + "trt", MediaNs),
                new XElement(
                    SoapNs + "Body",
                    new XElement(MediaNs + "GetProfiles")));

            XDocument response = await PostSoapAsync(client, mediaServiceUrl, envelope, ct);
            if (requirePtzProfile)
            {
                // Picks the first Profiles element that has any PTZConfiguration descendant.
                XElement profile = response.Descendants().FirstOrDefault(x =>
                    string.Equals(x.Name.LocalName, "Profiles", StringComparison.OrdinalIgnoreCase) &&
                    x.Descendants().Any(d => string.Equals(d.Name.LocalName, "PTZConfiguration", StringComparison.OrdinalIgnoreCase)));
                if (profile != null)
                    return profile;
            }

            // Also the fallback when no PTZ profile exists; null if the reply has no profiles at
            // all.
            return response.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, "Profiles", StringComparison.OrdinalIgnoreCase));
        }

        private static async Task<XDocument> PostSoapAsync(HttpClient client, string url, XElement envelope, CancellationToken ct)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                // Body is an XML-declared, unformatted SOAP 1.2 envelope with the matching content
                // type.
                request.Content = new StringContent(new XDocument(new XDeclaration("1.0", "utf-8", null), envelope).ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "application/soap+xml");
                using (HttpResponseMessage response = await client.SendAsync(request, ct))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    // Non-success status throws here. A body that is not XML makes the parse below
                    // throw.
                    response.EnsureSuccessStatusCode();
                    XDocument xml = XDocument.Parse(body);
                    // Unlike the other lookups, a fault is matched by its full SOAP 1.2 name, so a
                    // fault in another namespace is not detected.
                    XElement fault = xml.Descendants(SoapFault).FirstOrDefault();
                    if (fault != null)
                    {
                        // Uses the first Text descendant (the reason text) if present, otherwise
                        // the fault's whole text content.
                        string faultText = fault.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, "Text", StringComparison.OrdinalIgnoreCase))?.Value ?? fault.Value ?? "Unknown ONVIF SOAP fault.";
                        throw new InvalidOperationException(faultText.Trim());
                    }

                    return xml;
                }
            }
        }

        /// <summary>
        /// Only the first element named parentName is searched. If it lacks childName, the result
        /// is empty even when a later element of that name has one.
        /// </summary>
        private static string FindFirstDescendantValue(XContainer xml, string parentName, string childName)
        {
            if (xml == null)
                return string.Empty;

            XElement parent = xml.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, parentName, StringComparison.OrdinalIgnoreCase));
            if (parent == null)
                return string.Empty;

            return parent.Descendants().FirstOrDefault(x => string.Equals(x.Name.LocalName, childName, StringComparison.OrdinalIgnoreCase))?.Value?.Trim() ?? string.Empty;
        }

        private static readonly XNamespace SoapNs = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace DeviceNs = "http://www.onvif.org/ver10/device/wsdl";
        private static readonly XNamespace MediaNs = "http://www.onvif.org/ver10/media/wsdl";
        /// <summary>
        /// The PTZ service uses the ver20 namespace, while device, media and schema use ver10.
        /// </summary>
        private static readonly XNamespace PtzNs = "http://www.onvif.org/ver20/ptz/wsdl";
        private static readonly XNamespace SchemaNs = "http://www.onvif.org/ver10/schema";
        private static readonly XName SoapFault = SoapNs + "Fault";

        private sealed class OnvifServiceInfo
        {
            public string DeviceServiceUrl;
            public string MediaServiceUrl;
            public string PtzServiceUrl;
        }
    }
}

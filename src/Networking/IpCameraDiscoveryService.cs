/*
 * Finds IP cameras on the local IPv4 networks in two passes, one after the other, and caches what
 * it finds for later URL lookups. DiscoverAsync first multicasts one ONVIF WS-Discovery probe and
 * collects replies for a fixed window. It then sweeps up to 254 neighbouring addresses with RTSP
 * OPTIONS requests on two ports, with at most 32 probes in flight. Both passes write into one
 * dictionary keyed by host and URL under a shared lock, and each hit is upgraded to a stream URI
 * through OnvifPtzService when that lookup returns one. The merged, sorted list replaces a static
 * cache that is always copied on the way in and out, and TryGetOnvifDeviceServiceUrl and
 * TryGetPlayableStreamUrl read that cache by host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace JalriTor.Networking
{
    public static class IpCameraDiscoveryService
    {
        /// <summary>
        /// Mutable record for one found camera. CloneEndpoint copies it whenever it goes into or
        /// out of the cache, and turns blank values into empty strings there.
        /// </summary>
        public sealed class CameraEndpoint
        {
            public string HostAddress;
            public string Url;
            public string DiscoveryMethod;
            public string Details;
            /// <summary>
            /// Set when the URL came from ONVIF or an XAddr was found; empty for a bare RTSP-probe
            /// hit.
            /// </summary>
            public string OnvifDeviceServiceUrl;
        }

        /// <summary>
        /// Caps the addresses swept in the RTSP pass, counted across all interfaces together, and
        /// is also the top of the 1..254 last-octet range per subnet.
        /// </summary>
        private const int MaxSubnetHosts = 254;
        /// <summary>
        /// With two ports per host, a full sweep of 254 hosts is 508 probes, run 32 at a time.
        /// </summary>
        private const int MaxParallelProbes = 32;
        /// <summary>
        /// Guards only _lastDiscoveredEndpoints; the per-run results dictionary uses a separate
        /// lock object created in DiscoverAsync.
        /// </summary>
        private static readonly object DiscoveryCacheSync = new object();
        /// <summary>
        /// Time spent collecting replies to the single WS-Discovery probe. It is checked only
        /// between datagrams, so a slow stream lookup for the last reply can run past it.
        /// </summary>
        private static readonly TimeSpan WsDiscoveryWindow = TimeSpan.FromMilliseconds(2200);
        /// <summary>
        /// Applied separately to the TCP connect and to the first read, so one RTSP probe can wait
        /// about 700 ms before any ONVIF lookup starts.
        /// </summary>
        private static readonly TimeSpan ProbeTimeout = TimeSpan.FromMilliseconds(350);
        /// <summary>
        /// Captures the text of the first XAddrs element under any namespace prefix; unlike
        /// ScopeRegex, an opening tag with attributes does not match.
        /// </summary>
        private static readonly Regex XAddrRegex = new Regex("<\\w*:XAddrs>([^<]+)</\\w*:XAddrs>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex ScopeRegex = new Regex("<\\w*:Scopes[^>]*>([^<]+)</\\w*:Scopes>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly int[] RtspPorts = { 554, 8554 };
        /// <summary>
        /// Replaced as a whole after each DiscoverAsync that finishes. It starts empty, so lookups
        /// made before the first run fall through to their non-cache paths.
        /// </summary>
        private static List<CameraEndpoint> _lastDiscoveredEndpoints = new List<CameraEndpoint>();

        /// <summary>
        /// WS-Discovery runs before the RTSP sweep, so its entries are inserted first and keep
        /// their URL and method when the sweep finds the same host and URL. Cancellation or an
        /// exception in either pass leaves the previous cache untouched.
        /// </summary>
        public static async Task<IReadOnlyList<CameraEndpoint>> DiscoverAsync(CancellationToken ct)
        {
            // Case-insensitive keys of the form host|url merge entries that differ only in letter
            // case.
            var results = new Dictionary<string, CameraEndpoint>(StringComparer.OrdinalIgnoreCase);
            var syncRoot = new object();

            await DiscoverViaWsDiscoveryAsync(results, syncRoot, ct);
            await DiscoverViaRtspProbeAsync(results, syncRoot, ct);

            var ordered = results.Values
                .OrderBy(v => v.HostAddress ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(v => v.Url ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            lock (DiscoveryCacheSync)
            {
                // The cache holds copies, so a caller editing the public fields of the returned
                // objects cannot change what later lookups see.
                _lastDiscoveredEndpoints = ordered
                    .Select(CloneEndpoint)
                    .ToList();
            }

            return ordered;
        }

        /// <summary>
        /// Returns fresh copies on every call; the list is empty until a discovery run has
        /// finished.
        /// </summary>
        public static IReadOnlyList<CameraEndpoint> GetLastDiscoveredEndpoints()
        {
            lock (DiscoveryCacheSync)
            {
                return _lastDiscoveredEndpoints
                    .Select(CloneEndpoint)
                    .ToList();
            }
        }

        /// <summary>
        /// Tries four sources in turn and stops at the first that succeeds: a cached entry for the
        /// same host with a stored device-service URL; a cached entry for that host whose Url
        /// matches the ONVIF pattern; the input itself if it matches; and finally a default URL
        /// built from the input's host. Cached entries are scanned in sorted order, and the first
        /// that passes either cache test wins.
        /// </summary>
        public static bool TryGetOnvifDeviceServiceUrl(string sourceUrl, out string deviceServiceUrl)
        {
            deviceServiceUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                return false;
            }

            // Input that Uri cannot parse as absolute skips the cache but can still be returned by
            // the pattern test below.
            if (TryGetHost(sourceUrl, out var host))
            {
                lock (DiscoveryCacheSync)
                {
                    for (int i = 0; i < _lastDiscoveredEndpoints.Count; i++)
                    {
                        var endpoint = _lastDiscoveredEndpoints[i];
                        if (endpoint == null)
                        {
                            continue;
                        }

                        if (!string.Equals(endpoint.HostAddress ?? string.Empty, host, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (!string.IsNullOrWhiteSpace(endpoint.OnvifDeviceServiceUrl))
                        {
                            deviceServiceUrl = endpoint.OnvifDeviceServiceUrl;
                            return true;
                        }

                        if (LooksLikeOnvifDeviceServiceUrl(endpoint.Url))
                        {
                            deviceServiceUrl = endpoint.Url ?? string.Empty;
                            return !string.IsNullOrWhiteSpace(deviceServiceUrl);
                        }
                    }
                }
            }

            if (LooksLikeOnvifDeviceServiceUrl(sourceUrl))
            {
                deviceServiceUrl = sourceUrl.Trim();
                return true;
            }

            if (TryBuildDefaultOnvifDeviceServiceUrl(sourceUrl, out deviceServiceUrl))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only the input's host matters, not its scheme, port or path. The first cached entry for
        /// that host, in sorted order, whose Url is non-blank and does not match the ONVIF pattern
        /// is returned. There is no fallback to the input itself.
        /// </summary>
        public static bool TryGetPlayableStreamUrl(string sourceUrl, out string playableStreamUrl)
        {
            playableStreamUrl = string.Empty;
            if (string.IsNullOrWhiteSpace(sourceUrl))
            {
                return false;
            }

            if (!TryGetHost(sourceUrl, out var host))
            {
                return false;
            }

            lock (DiscoveryCacheSync)
            {
                for (int i = 0; i < _lastDiscoveredEndpoints.Count; i++)
                {
                    var endpoint = _lastDiscoveredEndpoints[i];
                    if (endpoint == null)
                    {
                        continue;
                    }

                    if (!string.Equals(endpoint.HostAddress ?? string.Empty, host, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string candidateUrl = endpoint.Url ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(candidateUrl) || LooksLikeOnvifDeviceServiceUrl(candidateUrl))
                    {
                        continue;
                    }

                    playableStreamUrl = candidateUrl.Trim();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies every field and turns nulls into empty strings; a null entry stays null.
        /// </summary>
        private static CameraEndpoint CloneEndpoint(CameraEndpoint source)
        {
            if (source == null)
            {
                return null;
            }

            return new CameraEndpoint
            {
                HostAddress = source.HostAddress ?? string.Empty,
                Url = source.Url ?? string.Empty,
                DiscoveryMethod = source.DiscoveryMethod ?? string.Empty,
                Details = source.Details ?? string.Empty,
                OnvifDeviceServiceUrl = source.OnvifDeviceServiceUrl ?? string.Empty
            };
        }

        private static bool TryGetHost(string value, out string host)
        {
            host = string.Empty;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                return false;
            }

            host = uri.Host ?? string.Empty;
            return !string.IsNullOrWhiteSpace(host);
        }

        private static bool TryBuildDefaultOnvifDeviceServiceUrl(string sourceUrl, out string deviceServiceUrl)
        {
            deviceServiceUrl = string.Empty;
            if (!Uri.TryCreate(sourceUrl, UriKind.Absolute, out var uri))
            {
                return false;
            }

            string host = uri.Host ?? string.Empty;
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            var builder = new UriBuilder(string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, host);
            builder.Path = "/onvif/device_service";
            bool isHttpScheme = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            if (isHttpScheme && !uri.IsDefaultPort && uri.Port > 0)
            {
                builder.Port = uri.Port;
            }

            deviceServiceUrl = builder.Uri.AbsoluteUri;
            return true;
        }

        /// <summary>
        /// Case-insensitive substring test. Any URL containing /onvif/ or device_service counts,
        /// whatever its scheme, so an rtsp URL with /onvif/ in its path is treated as ONVIF too.
        /// </summary>
        private static bool LooksLikeOnvifDeviceServiceUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return url.IndexOf("/onvif/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   url.IndexOf("device_service", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Sends one WS-Discovery Probe for NetworkVideoTransmitter devices, then reads replies
        /// until the window closes. Each XAddr in a reply becomes one result: the stream URI from
        /// OnvifPtzService when that lookup returns one, otherwise the XAddr itself. In both cases
        /// the XAddr is kept as the device-service URL.
        /// </summary>
        private static async Task DiscoverViaWsDiscoveryAsync(Dictionary<string, CameraEndpoint> results, object syncRoot, CancellationToken ct)
        {
            const string probeTemplate =
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                "<e:Envelope xmlns:e=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:w=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:d=\"http://schemas.xmlsoap.org/ws/2005/04/discovery\" xmlns:dn=\"http://www.onvif.org/ver10/network/wsdl\">" +
                "<e:Header>" +
                "<w:MessageID>uuid:{0}</w:MessageID>" +
                "<w:To>urn:schemas-xmlsoap-org:ws:2005:04:discovery</w:To>" +
                "<w:Action>http://schemas.xmlsoap.org/ws/2005/04/discovery/Probe</w:Action>" +
                "</e:Header>" +
                "<e:Body>" +
                "<d:Probe><d:Types>dn:NetworkVideoTransmitter</d:Types></d:Probe>" +
                "</e:Body>" +
                "</e:Envelope>";

            // Each run puts a fresh ID into the probe's MessageID header through the template's
            // only placeholder, {0}.
            string messageId = Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture);
            string payload = string.Format(probeTemplate, messageId);

            using (var client = new UdpClient(AddressFamily.InterNetwork))
            {
                // Turning MulticastLoopback off keeps this host's own outgoing probe from being
                // read back as a reply.
                client.EnableBroadcast = true;
                client.MulticastLoopback = false;

                byte[] bytes = Encoding.UTF8.GetBytes(payload);
                // These are the WS-Discovery multicast group and port, IPv4 only to match the
                // client's address family.
                var endpoint = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 3702);
                await client.SendAsync(bytes, bytes.Length, endpoint);

                DateTime deadline = DateTime.UtcNow + WsDiscoveryWindow;
                Task<UdpReceiveResult> pendingReceive = null;
                // Listens for up to 2.2 s in slices of at most 250 ms, so cancellation is noticed
                // within one slice.
                while (DateTime.UtcNow < deadline)
                {
                    ct.ThrowIfCancellationRequested();

                    // An unfinished receive from the previous slice is reused rather than
                    // replaced, so the loop never has two ReceiveAsync calls outstanding.
                    Task<UdpReceiveResult> receiveTask = pendingReceive ?? client.ReceiveAsync();
                    // A cancelled token completes the delay at once, and the check at the top of
                    // the next pass then throws.
                    Task completed = await Task.WhenAny(receiveTask, Task.Delay(250, ct));
                    if (completed != receiveTask)
                    {
                        pendingReceive = receiveTask;
                        continue;
                    }

                    pendingReceive = null;

                    UdpReceiveResult result;
                    try
                    {
                        // Result does not block here because the task has already completed. A
                        // faulted receive is skipped, and since pendingReceive was cleared, the
                        // next pass starts a new one.
                        result = receiveTask.Result;
                    }
                    catch
                    {
                        continue;
                    }

                    string response = Encoding.UTF8.GetString(result.Buffer);
                    // Only the first Scopes element is read; it is HTML-decoded and used only as
                    // descriptive text.
                    string scopes = ExtractValue(ScopeRegex, response);
                    List<string> xAddrs = ExtractXAddrs(response);
                    if (xAddrs.Count == 0)
                    {
                        string fallbackAddress = result.RemoteEndPoint?.Address != null ? result.RemoteEndPoint.Address.ToString() : string.Empty;
                        if (!string.IsNullOrWhiteSpace(fallbackAddress))
                        {
                            xAddrs.Add("http://" + fallbackAddress + "/");
                        }
                    }

                    foreach (string xAddr in xAddrs)
                    {
                        // Unparsable XAddrs are dropped one at a time without affecting the others
                        // in the same reply.
                        if (!Uri.TryCreate(xAddr, UriKind.Absolute, out var uri))
                        {
                            continue;
                        }

                        string host = uri.Host;
                        string details = string.IsNullOrWhiteSpace(scopes) ? "ONVIF WS-Discovery" : "ONVIF scopes: " + scopes;
                        string preferredUrl = string.Empty;
                        try
                        {
                            // The XAddr is passed both as the source URL and as the device-service
                            // URL. Each lookup is awaited inside the receive loop, so replies are
                            // handled strictly one after another.
                            string resolvedStreamUri = await OnvifPtzService.ResolvePreferredStreamUriAsync(xAddr, xAddr, ct);
                            if (!string.IsNullOrWhiteSpace(resolvedStreamUri))
                            {
                                preferredUrl = resolvedStreamUri.Trim();
                            }
                        }
                        catch (Exception ex)
                        {
                            UnityEngine.Debug.Log("[IpCameraDiscoveryService] ONVIF stream URI lookup failed for " + xAddr + ": " + ex.Message);
                        }

                        // The method label tells the two cases apart. A bare XAddr stored as Url
                        // is skipped by TryGetPlayableStreamUrl whenever it matches the ONVIF
                        // pattern.
                        if (!string.IsNullOrWhiteSpace(preferredUrl))
                        {
                            AddOrUpdateResult(results, syncRoot, host, preferredUrl, "ONVIF WS-Discovery", details, xAddr);
                        }
                        else
                        {
                            AddOrUpdateResult(results, syncRoot, host, xAddr, "ONVIF Device Service", details, xAddr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Probes every candidate host on each RTSP port concurrently, throttled by a semaphore.
        /// WaitAsync runs before each Task.Run, so the enumeration loop pauses once 32 probes are
        /// in flight and resumes as each one releases its slot.
        /// </summary>
        private static async Task DiscoverViaRtspProbeAsync(Dictionary<string, CameraEndpoint> results, object syncRoot, CancellationToken ct)
        {
            IEnumerable<IPAddress> hosts = EnumerateLikelyHosts();
            // Take stops the lazy enumeration after 254 addresses, so addresses beyond that count
            // across all interfaces are never probed, and later interfaces may be cut off
            // entirely.
            var hostList = hosts.Take(MaxSubnetHosts).ToList();
            if (hostList.Count == 0)
            {
                return;
            }

            using (var gate = new SemaphoreSlim(MaxParallelProbes))
            {
                var tasks = new List<Task>();
                foreach (IPAddress host in hostList)
                {
                    foreach (int port in RtspPorts)
                    {
                        // Cancellation here throws out of the sweep before any further probe
                        // starts.
                        await gate.WaitAsync(ct);
                        tasks.Add(Task.Run(async () =>
                        {
                            try
                            {
                                await ProbeRtspEndpointAsync(host, port, results, syncRoot, ct);
                            }
                            catch (Exception) when (!ct.IsCancellationRequested)
                            {
                                // A host that drops the connection is skipped; only cancellation
                                // ends the sweep.
                            }
                            finally
                            {
                                gate.Release();
                            }
                        }, ct));
                    }
                }

                // A probe cancelled through the token makes this await throw, and DiscoverAsync
                // then updates neither the cache nor its result.
                await Task.WhenAll(tasks);
            }
        }

        /// <summary>
        /// Counts a host as an RTSP server only if it accepts a TCP connection within 350 ms and
        /// answers an OPTIONS request with text containing RTSP/ within another 350 ms. A timeout
        /// at either step returns quietly with nothing recorded. A hit is then checked against five
        /// ONVIF device-service URLs before it is stored.
        /// </summary>
        private static async Task ProbeRtspEndpointAsync(IPAddress host, int port, Dictionary<string, CameraEndpoint> results, object syncRoot, CancellationToken ct)
        {
            using (var tcp = new TcpClient(AddressFamily.InterNetwork))
            {
                Task connectTask = tcp.ConnectAsync(host, port);
                // If the token is cancelled, the delay wins the race and the probe returns instead
                // of throwing.
                Task completed = await Task.WhenAny(connectTask, Task.Delay(ProbeTimeout, ct));
                if (completed != connectTask || !tcp.Connected)
                {
                    return;
                }

                using (NetworkStream stream = tcp.GetStream())
                {
                    stream.ReadTimeout = (int)ProbeTimeout.TotalMilliseconds;
                    stream.WriteTimeout = (int)ProbeTimeout.TotalMilliseconds;

                    string url = "rtsp://" + host + ":" + port + "/";
                    string request =
                        "OPTIONS " + url + " RTSP/1.0\r\n" +
                        "CSeq: 1\r\n" +
                        "User-Agent: JalriTor\r\n" +
                        "\r\n";

                    byte[] requestBytes = Encoding.ASCII.GetBytes(request);
                    await stream.WriteAsync(requestBytes, 0, requestBytes.Length, ct);

                    // Only the first read, of up to 1024 bytes, is inspected; a reply split across
                    // packets is judged on its first part alone.
                    byte[] responseBytes = new byte[1024];
                    Task<int> readTask = stream.ReadAsync(responseBytes, 0, responseBytes.Length, ct);
                    Task completedRead = await Task.WhenAny(readTask, Task.Delay(ProbeTimeout, ct));
                    if (completedRead != readTask)
                    {
                        return;
                    }

                    int bytesRead = readTask.Result;
                    if (bytesRead <= 0)
                    {
                        return;
                    }

                    string response = Encoding.ASCII.GetString(responseBytes, 0, bytesRead);
                    // Any reply containing RTSP/ counts as a camera, including an error status;
                    // the status code is not examined.
                    if (!response.Contains("RTSP/", StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    string details = ExtractHeader(response, "Server");
                    if (string.IsNullOrWhiteSpace(details))
                    {
                        details = "RTSP response received";
                    }

                    // Runs up to five ONVIF attempts in turn for each RTSP hit, all inside this
                    // probe's concurrency slot.
                    var preferredUrlResult = await ResolvePreferredStreamUrlForHostAsync(host.ToString(), port, ct);
                    string preferredUrl = preferredUrlResult.Item1;
                    string onvifDeviceServiceUrl = preferredUrlResult.Item2;
                    if (!string.IsNullOrWhiteSpace(preferredUrl))
                    {
                        // The device-service URL that produced the stream is stored with it, so
                        // later ONVIF lookups for this host are answered from the cache.
                        AddOrUpdateResult(results, syncRoot, host.ToString(), preferredUrl, "RTSP probe + ONVIF stream", details, onvifDeviceServiceUrl);
                        return;
                    }

                    AddOrUpdateResult(results, syncRoot, host.ToString(), url, "RTSP probe", details, string.Empty);
                }
            }
        }

        /// <summary>
        /// Tries a fixed list of device-service URLs in order: http on 80, 8080 and 8899, then
        /// https on 443 and 8443. It returns the first stream URI OnvifPtzService yields, together
        /// with the URL that gave it. Failures and exceptions at one candidate move on to the next,
        /// and if none succeeds both parts are empty.
        /// </summary>
        private static async Task<(string Url, string OnvifDeviceServiceUrl)> ResolvePreferredStreamUrlForHostAsync(string host, int rtspPort, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return (string.Empty, string.Empty);
            }

            string[] deviceServiceCandidates =
            {
                BuildDefaultOnvifDeviceServiceUrl(host, 80),
                BuildDefaultOnvifDeviceServiceUrl(host, 8080),
                BuildDefaultOnvifDeviceServiceUrl(host, 8899),
                BuildDefaultOnvifDeviceServiceUrl(host, 443, true),
                BuildDefaultOnvifDeviceServiceUrl(host, 8443, true)
            };

            // The probed port's RTSP address is passed to the lookup as the source URL for every
            // candidate.
            string sourceUrl = "rtsp://" + host + ":" + rtspPort + "/";
            foreach (string candidate in deviceServiceCandidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                try
                {
                    string resolved = await OnvifPtzService.ResolvePreferredStreamUriAsync(sourceUrl, candidate, ct);
                    if (!string.IsNullOrWhiteSpace(resolved))
                    {
                        return (resolved.Trim(), candidate);
                    }
                }
                catch
                {
                }
            }

            return (string.Empty, string.Empty);
        }

        private static string BuildDefaultOnvifDeviceServiceUrl(string host, int port, bool useHttps = false)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return string.Empty;
            }

            var builder = new UriBuilder(useHttps ? Uri.UriSchemeHttps : Uri.UriSchemeHttp, host);
            builder.Path = "/onvif/device_service";
            if (port > 0)
            {
                builder.Port = port;
            }

            return builder.Uri.AbsoluteUri;
        }

        /// <summary>
        /// Inserts one entry per host|url key, case-insensitive through the dictionary's comparer.
        /// An existing key is never replaced: the first caller's URL and method stay, and a later
        /// call can only fill Details or the device-service URL while they are blank. A blank host
        /// is ignored.
        /// </summary>
        private static void AddOrUpdateResult(Dictionary<string, CameraEndpoint> results, object syncRoot, string host, string url, string method, string details, string onvifDeviceServiceUrl = "")
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return;
            }

            string key = host + "|" + url;
            // The lock matters during the RTSP pass, where many probe tasks add results at once.
            lock (syncRoot)
            {
                if (results.TryGetValue(key, out CameraEndpoint existing))
                {
                    if (string.IsNullOrWhiteSpace(existing.Details) && !string.IsNullOrWhiteSpace(details))
                    {
                        existing.Details = details;
                    }

                    if (string.IsNullOrWhiteSpace(existing.OnvifDeviceServiceUrl) && !string.IsNullOrWhiteSpace(onvifDeviceServiceUrl))
                    {
                        existing.OnvifDeviceServiceUrl = onvifDeviceServiceUrl;
                    }

                    return;
                }

                results[key] = new CameraEndpoint
                {
                    HostAddress = host,
                    Url = url ?? string.Empty,
                    DiscoveryMethod = method ?? string.Empty,
                    Details = details ?? string.Empty,
                    OnvifDeviceServiceUrl = onvifDeviceServiceUrl ?? string.Empty
                };
            }
        }

        /// <summary>
        /// Returns the trimmed value of the first line that starts with the header name and a
        /// colon, ignoring case; for example, the line "server: cam-1 " yields "cam-1". Blank lines
        /// are dropped by the split.
        /// </summary>
        private static string ExtractHeader(string response, string headerName)
        {
            if (string.IsNullOrWhiteSpace(response) || string.IsNullOrWhiteSpace(headerName))
            {
                return string.Empty;
            }

            string[] lines = response.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                if (line.StartsWith(headerName + ":", StringComparison.OrdinalIgnoreCase))
                {
                    int separator = line.IndexOf(':');
                    if (separator < 0)
                    {
                        return string.Empty;
                    }

                    return line.Substring(separator + 1).Trim();
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns group 1 of the first match, trimmed and then HTML-decoded, so &amp;amp; becomes
        /// &amp;. No match or blank input gives an empty string.
        /// </summary>
        private static string ExtractValue(Regex regex, string input)
        {
            if (regex == null || string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            Match match = regex.Match(input);
            if (!match.Success)
            {
                return string.Empty;
            }

            return WebUtility.HtmlDecode(match.Groups[1].Value.Trim());
        }

        /// <summary>
        /// Reads only the first XAddrs element, whose text is a whitespace-separated list. The
        /// parts are split out, deduplicated case-insensitively and kept in their original order.
        /// </summary>
        private static List<string> ExtractXAddrs(string xml)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(xml))
            {
                return list;
            }

            Match match = XAddrRegex.Match(xml);
            if (!match.Success)
            {
                return list;
            }

            string raw = match.Groups[1].Value;
            string[] parts = raw.Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string value = part.Trim();
                if (!string.IsNullOrWhiteSpace(value) && !list.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    list.Add(value);
                }
            }

            return list;
        }

        private static IEnumerable<IPAddress> EnumerateLikelyHosts()
        {
            // Shared across all interfaces and addresses, so a subnet reached through two adapters
            // is yielded only once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in interfaces)
            {
                if (nic == null || nic.OperationalStatus != OperationalStatus.Up)
                {
                    continue;
                }

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }

                IPInterfaceProperties props;
                // An interface whose properties cannot be read is skipped, and enumeration goes
                // on.
                try
                {
                    props = nic.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                foreach (UnicastIPAddressInformation address in props.UnicastAddresses)
                {
                    if (address?.Address == null || address.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }

                    byte[] addressBytes = address.Address.GetAddressBytes();
                    if (addressBytes.Length != 4 || addressBytes[0] == 127)
                    {
                        continue;
                    }

                    if (addressBytes[0] == 169 && addressBytes[1] == 254)
                    {
                        continue;
                    }

                    // A missing mask is treated as 255.255.255.0.
                    byte[] maskBytes = address.IPv4Mask != null ? address.IPv4Mask.GetAddressBytes() : new byte[] { 255, 255, 255, 0 };
                    byte[] network = new byte[4];
                    for (int i = 0; i < 4; i++)
                    {
                        network[i] = (byte)(addressBytes[i] & maskBytes[i]);
                    }

                    byte[] candidate = new byte[4];
                    Buffer.BlockCopy(network, 0, candidate, 0, 4);

                    // Both branches give MaxSubnetHosts, so the last octet runs from 1 to 254.
                    int hostLimit = maskBytes[3] == 0 ? MaxSubnetHosts : Math.Min(MaxSubnetHosts, MaxSubnetHosts);
                    for (int host = 1; host <= hostLimit; host++)
                    {
                        candidate[3] = (byte)host;
                        // The machine's own address is left out of the sweep.
                        if (candidate[0] == addressBytes[0] && candidate[1] == addressBytes[1] && candidate[2] == addressBytes[2] && candidate[3] == addressBytes[3])
                        {
                            continue;
                        }

                        string ip = candidate[0] + "." + candidate[1] + "." + candidate[2] + "." + candidate[3];
                        if (!seen.Add(ip))
                        {
                            continue;
                        }

                        // Because this is an iterator, interfaces are queried only as the caller's
                        // Take pulls addresses.
                        yield return IPAddress.Parse(ip);
                    }
                }
            }
        }
    }
}

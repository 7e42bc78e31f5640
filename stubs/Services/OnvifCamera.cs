// Stand-in for an ONVIF PTZ camera: the device, media and PTZ SOAP services (GetCapabilities,
// GetProfiles, GetStreamUri, ContinuousMove, Stop), a log of the PTZ moves it received
// (GET /onvif/ptz-log), and a WS-Discovery responder that answers Probes with a ProbeMatch.
// The responder binds only to the address it is given and sends nothing but replies to probers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static StandInServices.Program;

namespace StandInServices
{
    public static class OnvifCamera
    {
        private static readonly XNamespace Soap = "http://www.w3.org/2003/05/soap-envelope";
        private static readonly XNamespace Tds = "http://www.onvif.org/ver10/device/wsdl";
        private static readonly XNamespace Trt = "http://www.onvif.org/ver10/media/wsdl";
        private static readonly XNamespace Tptz = "http://www.onvif.org/ver20/ptz/wsdl";
        private static readonly XNamespace Tt = "http://www.onvif.org/ver10/schema";
        private static readonly XNamespace Wsa = "http://schemas.xmlsoap.org/ws/2004/08/addressing";
        private static readonly XNamespace Wsd = "http://schemas.xmlsoap.org/ws/2005/04/discovery";
        private static readonly XNamespace Dn = "http://www.onvif.org/ver10/network/wsdl";
        private const string Profile = "profile_1";
        private static readonly string DeviceUuid = Guid.NewGuid().ToString();
        private static readonly List<object> PtzLog = new List<object>();

        private static readonly Dictionary<string, string> OperationService = new Dictionary<string, string>
        {
            ["GetCapabilities"] = "device_service", ["GetProfiles"] = "media_service", ["GetStreamUri"] = "media_service",
            ["ContinuousMove"] = "ptz_service", ["Stop"] = "ptz_service"
        };

        public static void Map(WebApplication app, string rtspUri)
        {
            app.MapGet("/onvif/ptz-log", () => { lock (PtzLog) return J(PtzLog.ToList()); });

            app.MapPost("/onvif/{service}", async (string service, HttpRequest req) =>
            {
                XElement op;
                try { op = (await XDocument.LoadAsync(req.Body, LoadOptions.None, default)).Root?.Element(Soap + "Body")?.Elements().FirstOrDefault(); }
                catch (System.Xml.XmlException) { op = null; }
                if (op == null)
                    return Fault("ter:WellFormed", "The request is not a SOAP 1.2 envelope.");
                // Only the five operations in OperationService are served, each at the one service
                // path listed for it, and any other ONVIF operation gets an ActionNotSupported
                // fault. No WS-Security credentials are checked, though ONVIF devices can require
                // them.
                if (!OperationService.TryGetValue(op.Name.LocalName, out string owner) || owner != service)
                    return Fault("ter:ActionNotSupported", op.Name.LocalName + " is not served by " + service + ".");

                string host = BaseUrl(req);
                string token = op.Elements().FirstOrDefault(e => e.Name.LocalName == "ProfileToken")?.Value;
                if (op.Name.LocalName != "GetCapabilities" && op.Name.LocalName != "GetProfiles" && token != Profile)
                    return Fault("ter:NoProfile", "No profile with token '" + token + "'.");

                switch (op.Name.LocalName)
                {
                    // The Category argument is ignored: all three service addresses are returned
                    // whatever the client asked for, while ONVIF defines Category to limit the
                    // reply.
                    case "GetCapabilities":
                        return Reply(new XElement(Tds + "GetCapabilitiesResponse", new XElement(Tds + "Capabilities",
                            new XElement(Tt + "Device", new XElement(Tt + "XAddr", host + "/onvif/device_service")),
                            new XElement(Tt + "Media", new XElement(Tt + "XAddr", host + "/onvif/media_service")),
                            new XElement(Tt + "PTZ", new XElement(Tt + "XAddr", host + "/onvif/ptz_service")))));
                    case "GetProfiles":
                        return Reply(new XElement(Trt + "GetProfilesResponse", new XElement(Trt + "Profiles",
                            new XAttribute("token", Profile), new XAttribute("fixed", "true"),
                            new XElement(Tt + "Name", "MainStream"),
                            new XElement(Tt + "VideoEncoderConfiguration", new XAttribute("token", "encoder_1"),
                                new XElement(Tt + "Name", "H264"), new XElement(Tt + "Encoding", "H264")),
                            new XElement(Tt + "PTZConfiguration", new XAttribute("token", "ptz_1"), new XElement(Tt + "Name", "PTZ")))));
                    // The StreamSetup argument (stream type and transport) is ignored, and every
                    // request gets the same URI.
                    case "GetStreamUri":
                        return Reply(new XElement(Trt + "GetStreamUriResponse", new XElement(Trt + "MediaUri",
                            new XElement(Tt + "Uri", rtspUri ?? "rtsp://" + req.Host.Host + ":8554/stream"),
                            new XElement(Tt + "InvalidAfterConnect", "false"), new XElement(Tt + "InvalidAfterReboot", "false"),
                            new XElement(Tt + "Timeout", "PT0S"))));
                    // Nothing moves: the velocity is only logged and any Timeout element is
                    // ignored, where a PTZ camera would pan until Stop or its timeout.
                    case "ContinuousMove":
                        XElement velocity = op.Element(Tptz + "Velocity");
                        lock (PtzLog)
                            PtzLog.Add(new
                            {
                                at = Now(), action = "ContinuousMove", profileToken = token,
                                panX = Num(velocity?.Element(Tt + "PanTilt")?.Attribute("x")), tiltY = Num(velocity?.Element(Tt + "PanTilt")?.Attribute("y")),
                                zoom = Num(velocity?.Element(Tt + "Zoom")?.Attribute("x"))
                            });
                        return Reply(new XElement(Tptz + "ContinuousMoveResponse"));
                    default:
                        lock (PtzLog)
                            PtzLog.Add(new { at = Now(), action = "Stop", profileToken = token, panTilt = op.Element(Tptz + "PanTilt")?.Value ?? "true", zoom = op.Element(Tptz + "Zoom")?.Value ?? "true" });
                        return Reply(new XElement(Tptz + "StopResponse"));
                }
            });
        }

        /// <summary>Answers WS-Discovery Probes that reach bindAddress; XAddrs point at the device service there.</summary>
        public static void StartDiscovery(string bindAddress, int httpPort)
        {
            try
            {
                IPAddress local = IPAddress.Parse(bindAddress), group = IPAddress.Parse("239.255.255.250");
                var rx = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                rx.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                if (OperatingSystem.IsLinux())
                    rx.SetRawSocketOption(0, 49, BitConverter.GetBytes(0)); // IP_MULTICAST_ALL off: only the group joined below
                rx.Bind(new IPEndPoint(group, 3702));
                rx.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, local));
                var tx = new UdpClient(new IPEndPoint(local, 0));
                string xAddr = $"http://{bindAddress}:{httpPort}/onvif/device_service";
                Console.WriteLine("WS-Discovery on " + bindAddress + ":3702, XAddrs " + xAddr);
                Task.Run(async () =>
                {
                    var buffer = new byte[65536];
                    while (true)
                    {
                        SocketReceiveFromResult r = await rx.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0));
                        // Each reply goes out at once, without the random delay WS-Discovery asks
                        // a target service to wait before sending a unicast ProbeMatch.
                        byte[] reply = ProbeMatch(Encoding.UTF8.GetString(buffer, 0, r.ReceivedBytes), xAddr);
                        if (reply != null)
                            await tx.SendAsync(reply, reply.Length, (IPEndPoint)r.RemoteEndPoint);
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("WS-Discovery off on " + bindAddress + ": " + ex.Message);
            }
        }

        private static byte[] ProbeMatch(string text, string xAddr)
        {
            XElement root;
            try { root = XElement.Parse(text); }
            catch (System.Xml.XmlException) { return null; }
            XElement probe = root.Element(Soap + "Body")?.Element(Wsd + "Probe");
            if (probe == null)
                return null;
            // Only Types is checked, as a substring and regardless of namespace prefix. Scopes in
            // the Probe are ignored, so a Probe with a scope filter still gets a match, unlike
            // WS-Discovery matching.
            string types = probe.Element(Wsd + "Types")?.Value ?? "";
            if (types.Trim().Length > 0 && !types.Contains("NetworkVideoTransmitter"))
                return null;

            var env = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "a", Wsa),
                new XAttribute(XNamespace.Xmlns + "d", Wsd), new XAttribute(XNamespace.Xmlns + "dn", Dn),
                new XElement(Soap + "Header",
                    new XElement(Wsa + "MessageID", "uuid:" + Guid.NewGuid()),
                    new XElement(Wsa + "RelatesTo", root.Element(Soap + "Header")?.Element(Wsa + "MessageID")?.Value ?? ""),
                    new XElement(Wsa + "To", "http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous"),
                    new XElement(Wsa + "Action", "http://schemas.xmlsoap.org/ws/2005/04/discovery/ProbeMatches")),
                new XElement(Soap + "Body", new XElement(Wsd + "ProbeMatches", new XElement(Wsd + "ProbeMatch",
                    new XElement(Wsa + "EndpointReference", new XElement(Wsa + "Address", "urn:uuid:" + DeviceUuid)),
                    new XElement(Wsd + "Types", "dn:NetworkVideoTransmitter"),
                    new XElement(Wsd + "Scopes", "onvif://www.onvif.org/type/video_encoder onvif://www.onvif.org/type/ptz onvif://www.onvif.org/name/StandInCamera"),
                    new XElement(Wsd + "XAddrs", xAddr),
                    new XElement(Wsd + "MetadataVersion", "1")))));
            return Encoding.UTF8.GetBytes(env.ToString(SaveOptions.DisableFormatting));
        }

        private static double? Num(XAttribute a) =>
            double.TryParse(a?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null;

        private static IResult Reply(XElement body) => Soap12(body, 200);

        private static IResult Fault(string subcode, string text) =>
            Soap12(new XElement(Soap + "Fault",
                new XElement(Soap + "Code", new XElement(Soap + "Value", "s:Sender"), new XElement(Soap + "Subcode", new XElement(Soap + "Value", subcode))),
                new XElement(Soap + "Reason", new XElement(Soap + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), text))), 400);

        private static IResult Soap12(XElement body, int status)
        {
            var env = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", Soap), new XAttribute(XNamespace.Xmlns + "tds", Tds), new XAttribute(XNamespace.Xmlns + "trt", Trt),
                new XAttribute(XNamespace.Xmlns + "tptz", Tptz), new XAttribute(XNamespace.Xmlns + "tt", Tt), new XAttribute(XNamespace.Xmlns + "ter", "http://www.onvif.org/ver10/error"),
                new XElement(Soap + "Body", body));
            return Results.Content("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + env.ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", null, status);
        }
    }
}

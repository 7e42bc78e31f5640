// Stand-in for an IP camera's RTSP server: ffmpeg encodes a test pattern (picture and tone) to RTP on
// loopback, and this serves that stream to RTSP clients (OPTIONS, DESCRIBE, SETUP over TCP, PLAY,
// TEARDOWN), interleaving the RTP packets into their connection. Every path gives the same stream.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace StandInServices
{
    public sealed class RtspCamera
    {
        private sealed class Client
        {
            public NetworkStream Stream;
            public readonly int[] Channels = { -1, -1 };
            public bool Playing;
        }

        private readonly List<Client> _clients = new List<Client>();
        private readonly UdpClient[] _tracks = { new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)), new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) };
        private Process _ffmpeg;
        private string _sdp;

        public void Start(IEnumerable<IPAddress> addresses, int port)
        {
            string sdpFile = Path.Combine(Program.DataDir, "camera.sdp");
            File.Delete(sdpFile);
            int Port(int i) => ((IPEndPoint)_tracks[i].Client.LocalEndPoint).Port;
            var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
            foreach (string a in ("-hide_banner -loglevel error -nostdin -re -f lavfi -i testsrc=size=640x360:rate=15 -f lavfi -i sine=frequency=440:sample_rate=48000 " +
                $"-map 0:v -c:v libx264 -preset ultrafast -tune zerolatency -g 15 -f rtp rtp://127.0.0.1:{Port(0)}?rtcpport={Port(0)} " +
                $"-map 1:a -c:a aac -ac 2 -f rtp rtp://127.0.0.1:{Port(1)}?rtcpport={Port(1)} -sdp_file").Split(' '))
                psi.ArgumentList.Add(a);
            psi.ArgumentList.Add(sdpFile);
            _ffmpeg = Process.Start(psi);
            _ffmpeg.ErrorDataReceived += (_, e) => { if (e.Data != null) Console.WriteLine("RTSP camera ffmpeg: " + e.Data); };
            _ffmpeg.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, e) => Stop();
            for (int i = 0; i < 50 && !File.Exists(sdpFile); i++)
                Task.Delay(100).Wait();
            // The session's media as ffmpeg describes it, with the ports left to SETUP and a control URL a track.
            int track = 0;
            _sdp = string.Join("\r\n", File.ReadAllLines(sdpFile).Select(l => l.StartsWith("c=") ? "c=IN IP4 0.0.0.0"
                : l.StartsWith("m=") ? string.Join(" ", l.Split(' ').Select((p, i) => i == 1 ? "0" : p)) + "\r\na=control:trackID=" + track++ : l)) + "\r\n";
            for (int i = 0; i < 2; i++)
            {
                int t = i;
                Task.Run(() => Forward(t));
            }
            foreach (IPAddress address in addresses)
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                Console.WriteLine($"RTSP camera on rtsp://{address}:{port}/stream");
                Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient tcp = await listener.AcceptTcpClientAsync();
                        _ = Task.Run(() => Serve(tcp));
                    }
                });
            }
        }

        public void Stop()
        {
            try { _ffmpeg?.Kill(); } catch (Exception) { }
        }

        private async Task Forward(int track)
        {
            while (true)
            {
                byte[] packet = (await _tracks[track].ReceiveAsync()).Buffer;
                byte[] frame = new byte[packet.Length + 4];
                frame[0] = (byte)'$';
                frame[2] = (byte)(packet.Length >> 8);
                frame[3] = (byte)packet.Length;
                packet.CopyTo(frame, 4);
                Client[] playing;
                lock (_clients) playing = _clients.Where(c => c.Playing && c.Channels[track] >= 0).ToArray();
                foreach (Client c in playing)
                {
                    frame[1] = (byte)c.Channels[track];
                    lock (c)
                        try { c.Stream.Write(frame, 0, frame.Length); }
                        catch (Exception) { c.Playing = false; }
                }
            }
        }

        private void Serve(TcpClient tcp)
        {
            var client = new Client { Stream = tcp.GetStream() };
            lock (_clients) _clients.Add(client);
            string session = Program.NewId().Substring(0, 16);
            try
            {
                while (ReadRequest(client.Stream) is List<string> request)
                {
                    string[] line = request[0].Split(' ');
                    string Header(string name) => request.Skip(1).Where(h => h.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                        .Select(h => h.Substring(name.Length + 1).Trim()).FirstOrDefault() ?? "";
                    string reply = "200 OK", extra = "", body = "";
                    switch (line[0])
                    {
                        case "OPTIONS":
                            extra = "Public: OPTIONS, DESCRIBE, SETUP, PLAY, TEARDOWN, GET_PARAMETER\r\n";
                            break;
                        case "DESCRIBE":
                            body = _sdp;
                            extra = $"Content-Base: {line[1].TrimEnd('/')}/\r\nContent-Type: application/sdp\r\nContent-Length: {Encoding.ASCII.GetByteCount(body)}\r\n";
                            break;
                        case "SETUP":
                            string transport = Header("Transport");
                            int at = transport.IndexOf("interleaved=", StringComparison.Ordinal);
                            // Any control URL that does not end in trackID=1 is taken as track 0,
                            // where a real server would answer 404 for an unknown one.
                            int track = line[1].EndsWith("trackID=1", StringComparison.Ordinal) ? 1 : 0;
                            // Only TCP-interleaved transport is accepted, so a UDP SETUP, which
                            // RTSP cameras commonly offer, gets 461.
                            if (!transport.Contains("TCP") || at < 0)
                            {
                                reply = "461 Unsupported Transport";
                                break;
                            }
                            client.Channels[track] = int.Parse(transport.Substring(at + 12).Split('-', ';')[0]);
                            extra = $"Transport: {transport}\r\nSession: {session}\r\n";
                            break;
                        // The Session header is not checked on PLAY or TEARDOWN, and Range is
                        // ignored, so playback always starts from the live point.
                        case "PLAY":
                            client.Playing = true;
                            extra = $"Session: {session}\r\nRange: npt=0.000-\r\n";
                            break;
                        case "TEARDOWN":
                            client.Playing = false;
                            break;
                        case "GET_PARAMETER":
                        case "SET_PARAMETER":
                            break;
                        default:
                            reply = "405 Method Not Allowed";
                            break;
                    }
                    byte[] bytes = Encoding.ASCII.GetBytes($"RTSP/1.0 {reply}\r\nCSeq: {Header("CSeq")}\r\nServer: StandInCamera\r\n{extra}\r\n{body}");
                    lock (client) client.Stream.Write(bytes, 0, bytes.Length);
                    // TEARDOWN also closes the connection here, whereas in RTSP it ends the
                    // session while the TCP connection may stay open for further requests.
                    if (line[0] == "TEARDOWN") break;
                }
            }
            catch (Exception) { }
            lock (_clients) _clients.Remove(client);
            tcp.Dispose();
        }

        // The next request's lines, skipping the interleaved packets (RTCP reports) a client sends; null at the end.
        private static List<string> ReadRequest(Stream s)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            while (true)
            {
                int b = s.ReadByte();
                if (b < 0) return null;
                if (b == '$' && line.Length == 0 && lines.Count == 0)
                {
                    s.ReadByte();
                    int length = s.ReadByte() << 8 | s.ReadByte();
                    for (int i = 0; i < length; i++) s.ReadByte();
                    continue;
                }
                if (b == '\r') continue;
                if (b != '\n')
                {
                    line.Append((char)b);
                    continue;
                }
                if (line.Length == 0) break;
                lines.Add(line.ToString());
                line.Clear();
            }
            int bodyLength = lines.Where(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)).Select(l => int.Parse(l.Substring(15).Trim())).FirstOrDefault();
            for (int i = 0; i < bodyLength; i++) s.ReadByte();
            return lines;
        }
    }
}

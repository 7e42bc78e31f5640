// Stand-in for the YouTube RTMP ingest: ffmpeg in listen mode on 127.0.0.1, one publisher at a time,
// writing what it receives to DATA/rtmp/KEY-N.flv. While data flows for a stream name, the
// YouTube stand-in reports that stream "active".
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static StandInServices.Program;

namespace StandInServices
{
    public sealed class RtmpIngest
    {
        private readonly int _port;
        private readonly YouTubeStandIn _youTube;
        private volatile bool _stopped;
        private Process _process;

        public RtmpIngest(int port, YouTubeStandIn youTube)
        {
            _port = port;
            _youTube = youTube;
        }

        public void Start() => Task.Run(Loop);

        public void Stop()
        {
            _stopped = true;
            try { _process?.Kill(); } catch (Exception) { }
        }

        private async Task Loop()
        {
            string dir = Path.Combine(DataDir, "rtmp");
            Directory.CreateDirectory(dir);
            Console.WriteLine($"RTMP ingest on rtmp://127.0.0.1:{_port}/live2/STREAM_NAME");
            for (int n = 1; !_stopped; n++)
            {
                string file = Path.Combine(dir, $"session-{n}.flv");
                var psi = new ProcessStartInfo("/usr/bin/ffmpeg") { RedirectStandardError = true, UseShellExecute = false };
                foreach (string a in new[] { "-hide_banner", "-nostdin", "-listen", "1", "-analyzeduration", "1000000", "-i", $"rtmp://127.0.0.1:{_port}/live2", "-c", "copy", "-f", "flv", "-y", file })
                    psi.ArgumentList.Add(a);

                string key = null;
                bool active = false;
                DateTime started = DateTime.UtcNow;
                using (Process p = Process.Start(psi))
                {
                    _process = p;
                    string line;
                    while ((line = await p.StandardError.ReadLineAsync()) != null)
                    {
                        // The listener names the stream the publisher asked for in this warning.
                        Match m = Regex.Match(line, @"Unexpected stream (\S+), expecting");
                        if (m.Success)
                            key = m.Groups[1].Value;
                        // Any stream name is taken and recorded, known or not, and nothing refuses
                        // the publisher, whereas YouTube's ingest drops a stream key it does not
                        // recognise.
                        if (!active && key != null && line.StartsWith("Input #0", StringComparison.Ordinal))
                        {
                            active = true;
                            Console.WriteLine($"RTMP ingest: receiving '{key}' (known stream: {_youTube.SetIngest(key, true)})");
                        }
                    }

                    await p.WaitForExitAsync();
                    if (active)
                        _youTube.SetIngest(key, false);
                    if (key != null && File.Exists(file))
                        File.Move(file, Path.Combine(dir, $"{ClubApi.Safe(key)}-{n}.flv"), true);
                    if (!_stopped)
                        Console.WriteLine($"RTMP ingest: session {n} ended (ffmpeg exit {p.ExitCode}, stream '{key}')");
                }

                if (!_stopped)
                    await Task.Delay(DateTime.UtcNow - started < TimeSpan.FromSeconds(1) ? 2000 : 100);
            }
        }
    }
}

/*
 * Launches the services stub as a child dotnet process for the test run and waits until it answers
 * HTTP. Start picks three loopback ports and a unique temporary data folder and publishes them
 * through the static properties. It then polls the clubs endpoint. Later calls return the stored
 * URL without starting another process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;

namespace JalriTor.Tests
{
    /// <summary>
    /// The outside services' stand-in (stubs/Services), started once for the test run on free
    /// loopback ports; JALRITOR_SERVICES_URL points the app at it.
    /// </summary>
    public static class ServicesProcess
    {
        /// <summary>
        /// Non-null once started; this is what makes Start launch the process only once.
        /// </summary>
        private static Process s_Process;

        public static string Url { get; private set; }

        public static int RtmpPort { get; private set; }

        public static int RtspPort { get; private set; }

        public static string DataPath { get; private set; }

        public static string RepoRoot
        {
            get
            {
                // Walks up from the test binaries' folder to the first ancestor that holds a stubs
                // directory.
                string dir = AppContext.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port. The listener is stopped before
            // the number is returned, so the services can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the services if they don't run yet and returns their base URL.</summary>
        public static string Start()
        {
            if (s_Process != null) return Url;
            Url = $"http://127.0.0.1:{FreePort()}";
            RtmpPort = FreePort();
            RtspPort = FreePort();
            DataPath = Path.Combine(Path.GetTempPath(), "jalritor-services-" + Guid.NewGuid().ToString("N"));
            // Expects the stub to be built already in Debug for net10.0.
            string dll = Path.Combine(RepoRoot, "stubs", "Services", "bin", "Debug", "net10.0", "Services.dll");
            // Standard input is redirected and never written to, which goes with the
            // --exit-on-stdin-eof option passed to the services.
            var psi = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll, "--urls", Url, "--rtmp-port", RtmpPort.ToString(), "--data", DataPath, "--rtsp-port", RtspPort.ToString(),
                    "--exit-on-stdin-eof", "true" },
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            s_Process = Process.Start(psi);
            // The handlers discard every line, but reading both streams asynchronously keeps the
            // redirected pipes drained.
            s_Process.OutputDataReceived += (_, e) => { };
            s_Process.ErrorDataReceived += (_, e) => { };
            s_Process.BeginOutputReadLine();
            s_Process.BeginErrorReadLine();
            using var http = new HttpClient();
            // Up to 100 tries, 100 ms apart, about ten seconds in all. Any response, even an error
            // status, counts as started, because only connection failures surface as the
            // AggregateException thrown by Wait.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    http.GetAsync(Url + "/api/clubs").Wait();
                    return Url;
                }
                catch (AggregateException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("the services stand-in did not start");
        }
    }
}

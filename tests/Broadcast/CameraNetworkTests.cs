/*
 * Runs the whole app against the Services process, with every namespace setup step and process
 * launch going through the ip tool. The camera side holds three addresses served by one Services
 * process. The app side routes multicast out through its veth, so discovery probes reach that
 * process. The app is driven by a script fed on standard input, its show dumps are split apart,
 * and the PTZ log is fetched with curl to check what the buttons sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace JalriTor.Tests.Broadcast
{
    /// <summary>
    /// IP camera discovery and PTZ from the start, run only inside two network namespaces this test
    /// makes (the app's and the stand-in camera's, joined by a veth pair), never on the machine's network.
    /// </summary>
    public sealed class CameraNetworkTests : IDisposable
    {
        /// <summary>
        /// Namespace names carry eight random hex digits so separate runs, or leftovers from them,
        /// can't collide.
        /// </summary>
        private readonly string _app = "jta" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _cam = "jtc" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _data = Path.Combine(Path.GetTempPath(), "jalritor-netns-" + Guid.NewGuid().ToString("N"));
        private Process _camera;

        /// <summary>
        /// Both output streams are read asynchronously before stdin is written, so a child that
        /// fills a pipe can't block the write. Closing stdin gives the child end of input. On
        /// timeout the whole process tree is killed, and the second wait lets the reads finish.
        /// Stdout and stderr are then returned joined in that order.
        /// </summary>
        private static (int Code, string Output) Run(string args, string stdin = "", int seconds = 30)
        {
            var psi = new ProcessStartInfo("ip", args) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using Process p = Process.Start(psi);
            var output = p.StandardOutput.ReadToEndAsync();
            var errors = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(stdin);
            p.StandardInput.Close();
            if (!p.WaitForExit(seconds * 1000)) p.Kill(true);
            p.WaitForExit();
            return (p.ExitCode, output.Result + errors.Result);
        }

        [SkippableFact]
        public void DiscoveryFillsTheSourceSlotsAndThePtzButtonsMoveAndStopTheCamera()
        {
            (int code, string why) = Run($"netns add {_app}");
            // The first namespace add doubles as a capability probe: without the rights to make
            // namespaces, the test is skipped with ip's reason.
            Skip.If(code != 0, "network namespaces can't be made here: " + why.Trim());
            string[] setup =
            {
                $"netns add {_cam}", $"-n {_app} link add veth0 type veth peer name veth1 netns {_cam}",
                $"-n {_app} addr add 10.200.0.1/24 dev veth0", $"-n {_cam} addr add 10.200.0.2/24 dev veth1",
                $"-n {_cam} addr add 10.200.0.3/24 dev veth1", $"-n {_cam} addr add 10.200.0.4/24 dev veth1",
                $"-n {_app} link set lo up", $"-n {_app} link set veth0 up", $"-n {_cam} link set lo up", $"-n {_cam} link set veth1 up",
                $"-n {_app} route add 224.0.0.0/4 dev veth0",
            };
            // Each step must succeed silently, with exit code 0 and no output.
            foreach (string step in setup)
                Assert.Equal((0, ""), Run(step));
            string services = Path.Combine(ServicesProcess.RepoRoot, "stubs", "Services", "bin", "Debug", "net10.0", "Services.dll");
            // One Services process in the camera namespace serves all three addresses on port 8080
            // and answers discovery on 10.200.0.2. Its output is redirected and drained so the
            // pipe can't fill.
            _camera = Process.Start(new ProcessStartInfo("ip", $"netns exec {_cam} dotnet {services} --urls http://10.200.0.2:8080;http://10.200.0.3:8080;http://10.200.0.4:8080 " +
                $"--rtmp-port 0 --data {_data} --discovery-bind 10.200.0.2 --rtsp-port 8554") { RedirectStandardOutput = true });
            _camera.BeginOutputReadLine();
            // curl retries once a second until the process answers, which doubles as the wait for
            // it to start. The PTZ log must still be empty at that point.
            const string Curl = "curl -s --retry 30 --retry-delay 1 --retry-connrefused http://10.200.0.2:8080/onvif/ptz-log";
            Assert.Equal("[]", Run($"netns exec {_app} {Curl}").Output);

            string app = Path.Combine(AppContext.BaseDirectory, "JalriTor.dll");
            // JALRITOR_DATA keeps the app's files under the same temp folder Dispose removes, and
            // the 120-second limit bounds the scripted run.
            string output = Run($"netns exec {_app} env JALRITOR_DATA={_data}/app JALRITOR_SERVICES_URL=http://10.200.0.2:8080 dotnet {app}",
                "wait 6\nclick StartScreen/CricketButton\nwait 2\nclick Broadcast/btnSettings\n" +
                "click GlobalSettingsCanvas/Settings/Tabs/camerasTabButton\nclick GlobalSettingsCanvas/Settings/camerasTabRoot/discoverIpCamerasButton\n" +
                "wait 15\nshow\nclick GlobalSettingsCanvas/Settings/saveButton\nwait 4\nshow\n" +
                "click Sources/Ptz/upButton\nclick Sources/Ptz/zoomOutButton\npick Sources/SourceQuickSelect/sourceDropdown 2\nwait 5\nshow\n", 120).Output;
            // Each show dump ends with a line holding only '.', so splitting gives the three dumps
            // in order. The leading newline lets a separator on the very first line still match.
            string[] shows = ("\n" + output).Split("\n.\n");
            string ptz = Run($"netns exec {_app} {Curl}").Output;

            // Source1 to Source3 each get one camera selected, and the last address byte is the
            // slot number plus one.
            for (int i = 1; i <= 3; i++)
                Assert.Contains($"Source{i}CameraDropdown dropdown=[0:\"No Camera Selected\", *1:\"10.200.0.{i + 1} (", shows[0]);
            Assert.Contains("Sources/SourceQuickSelect/statusText text=\"Playing 10.200.0.2\"", shows[1]);
            Assert.Contains("Sources/Ptz/statusText text=\"PTZ Ready\"", shows[1]);
            // Picking entry 2 of the quick-select list plays the third camera.
            Assert.Contains("Sources/SourceQuickSelect/statusText text=\"Playing 10.200.0.4\"", shows[2]);
            // Each PTZ button press must appear as a ContinuousMove followed by a Stop: up sends
            // tilt 0.6 and zoom out sends zoom -0.6.
            Assert.Matches("ContinuousMove.*\"panX\":0,\"tiltY\":0.6,\"zoom\":0}.*\"Stop\".*ContinuousMove.*\"zoom\":-0.6}.*\"Stop\"", ptz);
        }

        public void Dispose()
        {
            // Dispose also runs when the test was skipped, so every step tolerates things that
            // were never made. _camera may be null, Kill errors are caught, failing ip deletes are
            // ignored and a missing data folder's IOException is swallowed.
            try { _camera?.Kill(true); } catch (InvalidOperationException) { }
            Run($"netns del {_app}");
            Run($"netns del {_cam}");
            try { Directory.Delete(_data, true); } catch (IOException) { }
        }
    }
}

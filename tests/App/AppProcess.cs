/*
 * Runs the built app as a child process through dotnet, with JALRITOR_DATA pointing at a
 * GUID-named temp folder. It feeds the whole input script on standard input, returns all standard
 * output and collects standard error lines in Errors. Dispose removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace JalriTor.Tests.App
{
    /// <summary>The app started as the README starts it, driven by typed input on a fresh data folder.</summary>
    public sealed class AppProcess : IDisposable
    {
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "jalritor-app-" + Guid.NewGuid().ToString("N"));
        private readonly StringBuilder _errors = new StringBuilder();

        public string Errors => _errors.ToString();

        /// <summary>Runs the script of typed lines to the end (the app quits there) and returns what it printed.</summary>
        public string Run(string script, int timeoutSeconds = 120)
        {
            Directory.CreateDirectory(DataPath);
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "JalriTor.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.Environment["JALRITOR_DATA"] = DataPath;
            using Process process = Process.Start(psi);
            // The handler runs on a pool thread while Errors may be read from the test thread,
            // hence the lock.
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_errors) _errors.AppendLine(e.Data); };
            process.BeginErrorReadLine();
            // Standard output is drained asynchronously before the script is written, so a full
            // output pipe cannot stall the app while input is still pending.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(script);
            process.StandardInput.Close();
            if (!process.WaitForExit(timeoutSeconds * 1000))
            {
                process.Kill(true);
                throw new TimeoutException("the app did not quit: " + Errors);
            }
            // The untimed wait lets the asynchronous reading of standard error finish after the
            // process has exited.
            process.WaitForExit();
            return output.Result;
        }

        public void Dispose()
        {
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalriTor.Tests
{
    /// <summary>
    /// A fresh engine session and an empty data folder (JALRITOR_DATA) for each test.
    /// </summary>
    public abstract class EngineTest : IDisposable
    {
        protected readonly string DataPath;

        protected EngineTest()
        {
            DataPath = Path.Combine(Path.GetTempPath(), "jalritor-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("JALRITOR_DATA", DataPath);
            EngineHost.Reset();
            JalriTor.Core.ClubTeam.ClubTeamRepository.ClearCache();
            JalriTor.Beta.Networking.LicenseRuntime.ResetValidationState(true);
        }

        /// <summary>Runs frames until the condition holds; fails the test when it doesn't within the time.</summary>
        protected static void RunUntil(Func<bool> condition, float seconds = 10f, string what = "condition")
            => Assert.True(EngineHost.RunUntil(condition, seconds), $"timed out waiting for {what}");

        /// <summary>Waits for the background match saves, whose file swap would hide the match from a listing.</summary>
        protected static void Settle()
        {
            var running = typeof(JalriTor.Core.Services.SaveService).GetField("_backgroundSaveWorkerRunning", BindingFlags.NonPublic | BindingFlags.Static);
            RunUntil(() => !(bool)running.GetValue(null), 5f, "background saves");
        }

        protected static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.Frame();
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { }
        }
    }
}

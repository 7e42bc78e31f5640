using System;
using System.IO;
using JalriTor.App;
using UnityEngine;

namespace JalriTor.Tests
{
    /// <summary>
    /// The app's scenes as the start builds them, in this process, driven by the start's typed
    /// input commands (click, type, pick, toggle, key, show) on a fresh data folder.
    /// </summary>
    public abstract class AppTest : EngineTest
    {
        private readonly StringWriter _output = new StringWriter();
        private readonly TypedInput _input;

        protected AppTest(bool withServices = false)
        {
            if (withServices) Environment.SetEnvironmentVariable("JALRITOR_SERVICES_URL", ServicesProcess.Start());
            Scenes.Register();
            _input = new TypedInput(TextReader.Null, _output);
        }

        /// <summary>Loads the start scene (past the splash) and lets it come alive.</summary>
        protected void StartApp(string scene = Scenes.Start)
        {
            EngineHost.LoadScene(Scenes.Start);
            RunFrames(3);
            if (scene != Scenes.Start)
            {
                Do("click StartScreen/CricketButton");
                RunUntil(() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == scene, 10f, "scene " + scene);
                RunFrames(3);
            }
        }

        /// <summary>Runs one typed command, then a frame; returns what it printed.</summary>
        protected string Do(string command)
        {
            _output.GetStringBuilder().Clear();
            _input.Run(command);
            EngineHost.Frame();
            return _output.ToString();
        }

        protected string Show() => Do("show");

        protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindFirstObjectByType<T>(FindObjectsInactive.Include);
    }
}

// The start: registers the app's scenes, loads the splash scene and runs the frame loop, paced as the
// engine paces it, with standard input standing in for the screen, mouse and keyboard (see TypedInput.cs).
using System;
using UnityEngine;

namespace JalriTor.App
{
    public static class Program
    {
        public static int Main(string[] args) => Run(Scenes.Splash);

        /// <summary>Registers the scenes, loads the first one and runs frames with the typed input until quit.</summary>
        public static int Run(string firstScene)
        {
            Scenes.Register();
            EngineHost.LoadScene(firstScene);
            var console = new TypedInput(Console.In, Console.Out);
            console.Start();
            while (!EngineHost.HasQuit)
            {
                EngineHost.Frame();
                console.Step();
                EngineHost.WaitForNextFrame();
            }
            return 0;
        }
    }
}

// The start: registers the app's scenes, loads the splash scene and runs the frame loop, with
// standard input standing in for the screen, mouse and keyboard (see Console.cs).
using System;
using System.Threading;
using UnityEngine;

namespace JalriTor.App
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scenes.Register();
            EngineHost.LoadScene(Scenes.Splash);
            var console = new TypedInput(Console.In, Console.Out);
            console.Start();
            while (!EngineHost.HasQuit)
            {
                EngineHost.Frame();
                console.Step();
                Thread.Sleep(15);
            }
            return 0;
        }
    }
}

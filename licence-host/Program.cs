// The headless licence host: loads the start's LicenceHost scene (ServerBootstrap, which spawns
// LicenseAuthority with the keys file JALRITOR_LICENSE_KEYS) and runs the frame loop; standard input
// as in the app (show, wait, quit).
using System;
using System.Threading;
using JalriTor.App;
using UnityEngine;

namespace JalriTor.LicenceHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Scenes.Register();
            EngineHost.LoadScene(Scenes.LicenceHost);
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

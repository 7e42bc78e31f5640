// The headless licence host: loads the start's LicenceHost scene (ServerBootstrap, which spawns
// LicenseAuthority with the keys file JALRITOR_LICENSE_KEYS) and runs the frame loop; standard input
// as in the app (show, wait, quit).
using JalriTor.App;

namespace JalriTor.LicenceHost
{
    public static class Program
    {
        public static int Main(string[] args) => JalriTor.App.Program.Run(Scenes.LicenceHost);
    }
}

// Stand-in for the outside class CSCreateProcessAsUserFromService.CreateProcessAsUserWrapper, which is
// not shipped: on Windows it starts a program in the logged-on user's session from a service.
// This replacement starts the given program with Process.Start in the updater's own session.
// It is compiled into the updater (ZALDETOR_Updater/ZALDETOR_Updater.csproj).
using System.Diagnostics;
using System.IO;

namespace CSCreateProcessAsUserFromService
{
    public static class CreateProcessAsUserWrapper
    {
        public static void LaunchChildProcess(string childProcName)
        {
            var startInfo = new ProcessStartInfo(childProcName)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(childProcName)
            };
            Process.Start(startInfo);
        }
    }
}

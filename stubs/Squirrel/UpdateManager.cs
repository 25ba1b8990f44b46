// Stand-in for Squirrel's UpdateManager (its package is not served here), with the member this
// project calls: restarting the application, by starting the running program again with the
// arguments given and ending this process.
using System;
using System.Diagnostics;

namespace Squirrel
{
    public static class UpdateManager
    {
        public static void RestartApp(string arguments)
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!, arguments ?? string.Empty) { UseShellExecute = false });
            Environment.Exit(0);
        }
    }
}

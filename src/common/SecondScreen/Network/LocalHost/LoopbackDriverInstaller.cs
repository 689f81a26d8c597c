/*
 * Adds and removes the loopback network adapter by running external tools and waiting for each one
 * to exit. The devcon.exe in the given directory installs the driver from the Windows netloop.inf
 * for the *MSLOOP hardware ID, and pnputil removes the devices that have that ID.
 */
using System;
using System.Diagnostics;
using System.IO;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Network.LocalHost
{
    public static class LoopbackDriverInstaller
    {
        private const string LoopbackHardwareId = "*MSLOOP";

        public static void InstallLoopbackDriver(string directory)
        {
            string infPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows) + @"\inf\netloop.inf";
            RunAndWait(Path.Combine(directory, "devcon.exe"), "install " + infPath + " " + LoopbackHardwareId);
        }

        public static void RemoveLoopbackDriver()
        {
            RunAndWait("pnputil", "/remove-device /deviceid " + LoopbackHardwareId);
        }

        private static void RunAndWait(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                // Blocks until the tool exits; the exit code is written to the log and is not
                // returned to the caller.
                process.WaitForExit();
                Log.Write(fileName + " exitCode = " + process.ExitCode);
            }
        }
    }
}

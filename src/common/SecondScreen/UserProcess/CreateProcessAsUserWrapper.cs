/*
 * Starts a program in the session of the user signed in at the console, not in the caller's own
 * session. It takes that user's token from UserFolder.QueryUserToken and builds the user's
 * environment block from it. It then launches the program on the interactive desktop and releases
 * the returned handles without waiting for the child. Finally it frees the environment block and
 * closes the token.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.UserProcess
{
    public static class CreateProcessAsUserWrapper
    {
        /// <summary>
        /// Required because the block from CreateEnvironmentBlock holds Unicode strings.
        /// </summary>
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        /// <summary>
        /// The field order and types follow the Win32 STARTUPINFOW layout, so reordering fields
        /// would corrupt the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo, out PROCESS_INFORMATION processInformation);

        public static void LaunchChildProcess(string applicationPath, string commandLine)
        {
            Log.Write();

            IntPtr token, environment;
            // If no console user token can be obtained, the method returns here; QueryUserToken
            // has already logged the error.
            if (!UserFolder.QueryUserToken(out token))
                return;

            // The desktop name puts any window on the user's visible desktop. cb must hold the
            // struct size before the call.
            var startupInfo = new STARTUPINFO { lpDesktop = @"winsta0\default" };
            startupInfo.cb = Marshal.SizeOf(startupInfo);
            PROCESS_INFORMATION processInformation;

            // The && skips process creation when the environment block fails, so the error logged
            // below comes from whichever call failed. The command line goes in a StringBuilder
            // because CreateProcessAsUserW may write into that buffer.
            if (CreateEnvironmentBlock(out environment, token, false)
                && CreateProcessAsUser(token, applicationPath, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false, CREATE_UNICODE_ENVIRONMENT, environment, null, ref startupInfo, out processInformation))
            {
                // Closing these handles only drops this process's references; the child keeps
                // running.
                UserFolder.CloseHandle(processInformation.hThread);
                UserFolder.CloseHandle(processInformation.hProcess);
            }
            else
            {
                Log.Write("error = " + Marshal.GetLastWin32Error());
            }

            // This cleanup runs on both the success path and the failure path.
            DestroyEnvironmentBlock(environment);
            UserFolder.CloseHandle(token);
            Log.Write("(-)");
        }
    }
}

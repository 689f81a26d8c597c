/*
 * Resolves, from a service process, the package LocalState folder under AppData\Local of the user
 * signed in at the physical console session. GetAppLocalFolder joins three pieces: the root folder
 * that SHGetKnownFolderPath returns for the UserProfiles id, the console session's user name read
 * through the WTS API, and the fixed relative path constants. If either lookup returns null,
 * Path.Combine throws ArgumentNullException, so callers need to catch it.
 */
using Quavilor.SecondScreen.Diagnostics;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreenService
{
    internal class AppFolder
    {
        /// <summary>
        /// Known-folder id given to SHGetKnownFolderPath; the path it yields is used as the parent
        /// of each user's profile folder.
        /// </summary>
        internal static readonly Guid UserProfiles = new Guid("0762D272-C50A-4BB0-A382-697DCD729B80");

        internal const string SecondScreenLocalStateFolder = @"Packages\SAMSUNGELECTRONICSCoLtd.SecondScreen_wyx1vj98g3asy\LocalState";
        internal const string AppData = @"AppData";
        internal const string Local = @"Local";

        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid rfid,
            uint dwFlags,
            IntPtr hToken,
            out IntPtr pszPath);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            uint sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        public static string GetAppLocalFolder()
        {
            return Path.Combine(GetUserProfilePath(), AppData, Local, SecondScreenLocalStateFolder);
        }

        public enum WTS_INFO_CLASS
        {
            WTSUserName = 5,
            WTSUserDomainName = 7,
        }

        private static string GetUserProfilePath()
        {
            IntPtr pathPtr = IntPtr.Zero;

            int result = SHGetKnownFolderPath(UserProfiles, 0, IntPtr.Zero, out pathPtr);

            if (result != 0)
            {
                Log.Write($"result = {result}");
                return null;
            }

            string userProfilesFolder = Marshal.PtrToStringUni(pathPtr);
            // The shell allocates the returned string with the COM task allocator, so it is
            // released with FreeCoTaskMem once copied into a managed string.
            Marshal.FreeCoTaskMem(pathPtr);

            var loggedOnUserName = GetLoggedOnUserName();
            if (string.IsNullOrEmpty(loggedOnUserName))
                return null;

            return Path.Combine(userProfilesFolder, loggedOnUserName);
        }

        private static string GetLoggedOnUserName()
        {
            IntPtr buffer;
            uint bytesReturned;

            // The import sets no CharSet, so the ANSI entry point is bound, which is why the
            // buffer is read with PtrToStringAnsi.
            if (WTSQuerySessionInformation(IntPtr.Zero, WTSGetActiveConsoleSessionId(), WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned))
            {
                // The byte count includes the terminating null, so a count of 1 means an empty
                // name and is treated like a failed query.
                if (bytesReturned > 1)
                {
                    string userName = Marshal.PtrToStringAnsi(buffer);
                    WTSFreeMemory(buffer);
                    return userName;
                }
            }

            return null;
        }
    }
}

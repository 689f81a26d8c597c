/*
 * Finds a special-folder path for the user signed in at the physical console rather than for the
 * calling account. It gets that session's token with WTSQueryUserToken and passes it to
 * SHGetFolderPath. CreateProcessAsUserWrapper also uses QueryUserToken and CloseHandle, and
 * whoever receives a token must close it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.UserProcess
{
    public static class UserFolder
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        [DllImport("shell32.dll", EntryPoint = "SHGetFolderPathW", CharSet = CharSet.Unicode)]
        private static extern int SHGetFolderPath(IntPtr owner, int folder, IntPtr token, uint flags, StringBuilder path);

        public static string GetFolderPath(Environment.SpecialFolder folder)
        {
            IntPtr token;
            if (!QueryUserToken(out token))
                return null;

            // 260 characters is MAX_PATH, the buffer size that SHGetFolderPath writes into.
            var path = new StringBuilder(260);
            // Environment.SpecialFolder values share their numbers with CSIDL values, so the enum
            // is passed through as is.
            int result = SHGetFolderPath(IntPtr.Zero, (int)folder, token, 0, path);
            // The token is closed before the result is checked, so it is released on both the
            // success and the failure path.
            CloseHandle(token);
            // 0 is S_OK; any other HRESULT is logged and gives null.
            if (result == 0)
                return path.ToString();

            Log.Write("result = " + result);
            return null;
        }

        internal static bool QueryUserToken(out IntPtr token)
        {
            // This fails when nobody is signed in at the console, or when the caller lacks the
            // privilege that WTSQueryUserToken needs.
            if (WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token))
                return true;

            Log.Write("WTSQueryUserToken error = " + Marshal.GetLastWin32Error());
            return false;
        }
    }
}

/*
 * Appends timestamped, tagged lines to one log file per channel in the temp folder, through a
 * single static writer that a lock shares across threads. Write drops messages before the first
 * Start and after Stop, and a second Start closes the current file before opening the new one.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quavilor.SecondScreen.Diagnostics
{
    public static class Log
    {
        private static readonly object sync = new object();
        private static StreamWriter writer;
        private static string logTag;

        public static void Start(string channel, string tag)
        {
            lock (sync)
            {
                writer?.Dispose();
                // Opens in append mode, so earlier lines survive a restart, and AutoFlush lets
                // other readers see each line as soon as it is written.
                writer = new StreamWriter(Path.Combine(Path.GetTempPath(), channel + ".log"), true) { AutoFlush = true };
                logTag = tag;
            }
        }

        public static void Write(string message = "", [CallerMemberName] string member = "")
        {
            lock (sync)
            {
                writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logTag}] {member} {message}");
            }
        }

        public static void Stop()
        {
            lock (sync)
            {
                writer?.Dispose();
                writer = null;
            }
        }
    }
}

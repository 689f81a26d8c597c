// Stand-in for the maker's LoggingSDK: its session lives in this process; it collects the channel's Log file.
using System;
using System.IO;
using System.Threading.Tasks;

namespace LoggingSDK
{
    public static class LoggingSetting
    {
        public const int ETW_AP = 0x1;
        public const int HW_GRAPHIC = 0x2;
        public const int SW_NETWORK = 0x4;
        public const int SW_WINSOCK = 0x8;
    }

    public class LoggerStartOptions
    {
        public int Setting { get; set; } = LoggingSetting.ETW_AP;
    }

    public static class Logger
    {
        private static string channel;
        private static LoggerStartOptions session;

        public static void SubscribeSDKLog(string channelName)
        {
            channel = channelName;
        }

        public static bool IsETWSessionActive(bool anySession)
        {
            return session != null;
        }

        public static Task<bool> StartAsync(LoggerStartOptions options)
        {
            session = options ?? new LoggerStartOptions();
            return Task.FromResult(true);
        }

        public static Task<string> CollectAsync(LoggerStartOptions options)
        {
            string temp = Path.GetTempPath();
            string filePath = Path.Combine(temp, $"{channel}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.txt");
            using (var log = new StreamReader(new FileStream(Path.Combine(temp, channel + ".log"), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
            {
                File.WriteAllText(filePath, $"Setting = 0x{options.Setting:X}\n" + log.ReadToEnd());
            }
            return Task.FromResult(filePath);
        }
    }
}

/*
 * Runs the service in-process under xUnit and drives it through a real net.tcp WCF client. Results
 * are checked through the shared log file, the registry, and files in the temp folder. The static
 * constructor points Mono's registry and HOME at a fresh folder, so registry values and launched
 * apps from earlier runs do not leak in. Each test clears the log before it starts the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Microsoft.Win32;
using Quavilor.SecondScreen.Wcf;
using Xunit;
using Service = SecondScreenService.SecondScreenService;

namespace SecondScreenTests
{
    public sealed class SecondScreenServiceTests : IDisposable
    {
        private static readonly string Temp = Path.GetTempPath();
        /// <summary>
        /// Log.Start writes to the temp folder plus the channel name plus ".log", so this path must
        /// match the channel the service uses.
        /// </summary>
        private static readonly string LogPath = Temp + "SecondScreen_Channel.log";
        private static readonly string Home = Temp + "SecondScreenTests";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own service, and Dispose
        /// stops that service afterwards.
        /// </summary>
        private readonly Service service = new Service();

        static SecondScreenServiceTests()
        {
            if (Directory.Exists(Home))
                Directory.Delete(Home, true);
            // These variables must be set before the first registry access or special-folder
            // lookup in the process.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Home + "/registry");
            Environment.SetEnvironmentVariable("HOME", Home);
        }

        public void Dispose()
        {
            service.StopService();
        }

        private ISecondScreenService Start()
        {
            File.Delete(LogPath);
            service.StartService(new[] { "test" });
            return Connect();
        }

        private static ISecondScreenService Connect()
        {
            // The port and path must match the address the service listens on. Each call makes a
            // new channel, so a call made after the service stops fails when it tries to connect.
            return new ChannelFactory<ISecondScreenService>(new NetTcpBinding(), "net.tcp://127.0.0.1:58303/SecondScreenService").CreateChannel();
        }

        private static string ReadLog()
        {
            // FileShare.ReadWrite allows reading while Log still holds the file open for writing,
            // and OpenOrCreate makes a missing log read as empty.
            using (var log = new StreamReader(new FileStream(LogPath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite)))
                return log.ReadToEnd();
        }

        [Fact]
        public void StartWithArgumentServesUntilStopped()
        {
            var client = Start();
            Assert.False(client.IsVideoPlaying());
            service.StopService();
            Assert.ThrowsAny<Exception>(() => Connect().IsVideoPlaying());
            Assert.Contains("argument = test", ReadLog());
        }

        [Fact]
        public void AutoRunLaunchesDesktopAppWhenThereAndStops()
        {
            File.Delete(LogPath);
            // With no arguments the service stops itself, so the test waits up to 10 s for
            // StopService to log its end. With no app installed, nothing is launched.
            service.StartService(new string[0]);
            Assert.True(SpinWait.SpinUntil(() => ReadLog().Contains("StopService (-)"), 10000));
            Assert.DoesNotContain("LaunchChildProcess", ReadLog());

            // On Mono, LocalApplicationData resolves to HOME/.local/share. The script creates
            // HOME/launched, which the test waits for as proof that the app was started.
            string app = Home + "/.local/share/Microsoft/WindowsApps/SecondScreenDesktop.exe";
            Directory.CreateDirectory(Path.GetDirectoryName(app));
            File.WriteAllText(app, "#!/bin/sh\ntouch \"$HOME/launched\"\n");
            Process.Start("chmod", "+x " + app).WaitForExit();
            File.Delete(LogPath);

            service.StartService(new string[0]);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Home + "/launched") && ReadLog().Contains("StopService (-)"), 10000));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("0x2", true)]
        [InlineData("0x1", false)]
        public void IsVideoPlayingWhenDisplayIsRequired(string executionState, bool expected)
        {
            // The service reads the execution state from this temp file. 0x2 has the
            // display-required bit and gives true, while 0x1 or a missing file gives false.
            File.Delete(Temp + "ExecutionState");
            if (executionState != null)
                File.WriteAllText(Temp + "ExecutionState", executionState);
            var client = Start();
            Assert.Equal(expected, client.IsVideoPlaying());
            File.Delete(Temp + "ExecutionState");
        }

        [Fact]
        public void UibcIsEnabledPerDevice()
        {
            var client = Start();
            Assert.False(client.IsUibcEnabled("device-1"));
            client.EnableUibc("device-1");
            Assert.True(client.IsUibcEnabled("device-1"));
            Assert.False(client.IsUibcEnabled("device-2"));
        }

        [Fact]
        public void ScaleIndexIsKeptPerDisplay()
        {
            var client = Start();
            // Low 0x1234, high 0x1 and targets 7 and 8 give two separate subkeys. The DWORD -2
            // reads back as the int -2.
            client.ChangeScaleRegistry(0x1234, 0x1, 7, -2);
            client.ChangeScaleRegistry(0x1234, 0x1, 8, 3);

            const string Display = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers\ScaleFactors\0000000100001234_";
            Assert.Equal(-2, Registry.GetValue(Display + "7", "DpiValue", null));
            Assert.Equal(3, Registry.GetValue(Display + "8", "DpiValue", null));
        }

        [Fact]
        public void LoopbackDriverIsInstalledThenRemoved()
        {
            var client = Start();
            client.InstallLoopbackDriver();
            // The devices file lists the installed hardware IDs, so installing adds *MSLOOP and
            // removing takes it out again.
            Assert.Contains("*MSLOOP", File.ReadAllLines(Temp + "devices"));
            client.RemoveLoopbackDriver();
            Assert.DoesNotContain("*MSLOOP", File.ReadAllLines(Temp + "devices"));
        }

        [Fact]
        public void CollectLogsLeavesFileWithLogAndSetting()
        {
            var client = Start();
            client.CollectLogs();

            // The service logs "filePath = " followed by the collected file's path. The text after
            // the first such marker, up to the end of its line, is that path.
            string filePath = ReadLog().Split(new[] { "filePath = " }, 0)[1].Split('\n')[0];
            string collected = File.ReadAllText(filePath);
            File.Delete(filePath);
            Assert.Contains("argument = test", collected);
            // 0xF is all four LoggingSetting flags (0x1, 0x2, 0x4 and 0x8) combined. The argument
            // line is present because the collected file copies the channel log.
            Assert.Contains("Setting = 0xF", collected);
        }
    }
}

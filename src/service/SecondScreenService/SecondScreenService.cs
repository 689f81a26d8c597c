/*
 * Runs as a Windows service with two modes, chosen by whether start arguments were given. With no
 * arguments it reports running, then a background task checks through WMI for a signed-in user,
 * starts ETW logging, launches the desktop executable and stops the service. With arguments it
 * hosts a WCF endpoint on the loopback address and keeps running until stopped. A session logon
 * repeats the launch-and-stop path, and StopService disposes the host if one was created.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Management;
using System.IO;
using Quavilor.SecondScreen.Diagnostics;
using Quavilor.SecondScreen.UserProcess;
using Quavilor.SecondScreen.Wcf;
using Quavilor.SecondScreenService;
using Quavilor.SecondScreenService.Wcf;

namespace SecondScreenService
{
    public class SecondScreenService : ServiceBase
    {
        /// <summary>
        /// Values mirror the native service state codes passed to SetServiceStatus.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 1,
            SERVICE_START_PENDING = 2,
            SERVICE_STOP_PENDING = 3,
            SERVICE_RUNNING = 4,
            SERVICE_CONTINUE_PENDING = 5,
            SERVICE_PAUSE_PENDING = 6,
            SERVICE_PAUSED = 7
        }

        /// <summary>
        /// Sequential layout keeps the seven fields in the order of the native SERVICE_STATUS
        /// structure so it can be passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        private const string SecondScreenDesktopFileName = "SecondScreenDesktop.exe";

        private NetTcpServiceHost netTcpServiceHost;

        private System.ComponentModel.IContainer components;

        public string[] Arguments { get; private set; }

        public SecondScreenService()
        {
            InitializeComponent();

            // Without this flag the service controller does not deliver session events and
            // OnSessionChange never runs.
            this.CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            this.StartService(args);
        }

        public void StartService(string[] args)
        {
            Log.Start("SecondScreen_Channel", "SVC");
            Log.Write();

            Arguments = args;

            // The 500 ms wait hint tells the service controller how long to wait before expecting
            // the next status report.
            SetServiceState(ServiceState.SERVICE_START_PENDING, 500);
            
            if (IsAutoRun())
            {
                // Running is reported before the background work so OnStart returns promptly; the
                // task ends the service itself through Stop, which calls OnStop and so
                // StopService.
                SetServiceState(ServiceState.SERVICE_RUNNING);

                Task.Run(async () =>
                {
                    // With no interactive user the task returns without stopping, so the service
                    // stays up until a logon reaches OnSessionChange, which repeats the launch and
                    // stop.
                    if (!UserNameExists())
                    {
                        Log.Write("No Session");
                        return;
                    }
                    await StartLogger();
                    LaunchSecondScreenDesktop();
                    Stop();
                });

                Log.Write("(-)");
            }
            else
            {
                WriteArgsLogs(args);

                StartNetTcpServiceHost();

                SetServiceState(ServiceState.SERVICE_RUNNING);

                Log.Write("(-)");
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            Log.Write("Reason = " + changeDescription.Reason.ToString());

            // Only a logon triggers the launch; other reasons are logged and passed to the base
            // class.
            if(changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                Task.Run(async () =>
                {
                    await StartLogger();
                    LaunchSecondScreenDesktop();
                    Stop();
                });
            }
            base.OnSessionChange(changeDescription);
        }

        public bool UserNameExists()
        {
            try
            {
                // UserName is empty when nobody is signed in interactively; First throws if the
                // query yields no rows, and that exception, like any WMI failure, ends in false.
                var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
                var computerSystem = searcher.Get().Cast<ManagementBaseObject>().First();

                if (!string.IsNullOrEmpty((string)computerSystem["UserName"]))
                    return true;
            }
            catch (Exception e)
            {
                Log.Write("Exception = " + e.Message);
            }

            return false;
        }

        private async Task StartLogger()
        {
            Log.Write();

            LoggingSDK.Logger.SubscribeSDKLog("SecondScreen_Channel");
            // If an ETW logging session is already active, no second one is started.
            if (LoggingSDK.Logger.IsETWSessionActive(true))
            {
                Log.Write("Logging Session is ALREADY RUNNING");
                return;
            }

            var result = await LoggingSDK.Logger.StartAsync(null);

            Log.Write("result = " + result);
        }

        private void CreateServiceStartFile()
        {
            Log.Write("+++");

            try
            {
                string filePath = Path.Combine(AppFolder.GetAppLocalFolder(), "ServiceStart.data");
                if (File.Exists(filePath))
                    return;

                using (File.Create(filePath))
                {
                    Log.Write("ServiceStart.data created");
                }
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }
        }

        private void LaunchSecondScreenDesktop()
        {
            Log.Write();

            try
            {
                string appFolderPath = UserFolder.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(appFolderPath))
                    return;

                // The executable is expected in the user's Microsoft\WindowsApps folder; if the
                // user folder cannot be resolved or the file is absent, the method returns without
                // launching anything.
                string desktopAppPath = appFolderPath + @"\Microsoft\WindowsApps\" + SecondScreenDesktopFileName;
                Log.Write("desktopAppPath = " + desktopAppPath);

                if (!File.Exists(desktopAppPath))
                    return;

                CreateProcessAsUserWrapper.LaunchChildProcess(desktopAppPath, string.Empty);
                Log.Write("(-)");
            }
            catch (Exception e)
            {
                Log.Write("Exception : " + e.Message);
            }
        }

        private bool IsAutoRun()
        {
            // Null and empty argument arrays both count as an automatic start; a manual start
            // passing "-debug" has Length 1 and selects the WCF host branch.
            if (Arguments == null)
                return true;

            return (Arguments.Length == 0);
        }

        private void SetServiceState(ServiceState serviceState, int waitHint = 0)
        {
            // Only the state and wait hint are set; every other field stays zero.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = serviceState;
            serviceStatus.dwWaitHint = waitHint;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
        }

        private void WriteArgsLogs(string[] args)
        {
            if (args == null)
                return;

            foreach (var s in args)
                Log.Write("argument = " + s);
        }

        private void StartNetTcpServiceHost()
        {
            // The endpoint is bound to the loopback address on a fixed port, serving
            // SecondScreenServiceHost through the ISecondScreenService contract to local clients.
            netTcpServiceHost = NetTcpServiceHost.Create(new Uri("net.tcp://127.0.0.1:58303/SecondScreenService"), typeof(SecondScreenServiceHost), typeof(ISecondScreenService));

            netTcpServiceHost.StartServiceHost();
        }

        protected override void OnStop()
        {
            StopService();
        }

        public void StopService()
        {
            SetServiceState(ServiceState.SERVICE_STOP_PENDING);

            Log.Write();
            // The host exists only in argument mode, so after an automatic start it is null and
            // the null-conditional skips disposal.
            netTcpServiceHost?.Dispose();
            Log.Write("(-)");

            // Logging stops after the final write and before the stopped state is reported.
            Log.Stop();
            SetServiceState(ServiceState.SERVICE_STOPPED);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "SecondScreenService";
        }
    }
}

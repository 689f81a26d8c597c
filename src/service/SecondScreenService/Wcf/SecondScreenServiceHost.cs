/*
 * Implements the ISecondScreenService WCF operations by forwarding each to a helper: power state,
 * UIBC settings for a device id, a display's scale registry entry, loopback driver install and
 * removal, and log collection. The class keeps no state; helpers are created per call from the
 * request's arguments.
 */
using System.Threading.Tasks;
using Quavilor.SecondScreen.Display;
using Quavilor.SecondScreen.Wcf;
using Quavilor.SecondScreen.Diagnostics;
using Quavilor.SecondScreen.Input;
using Quavilor.SecondScreen.Network.LocalHost;
using Quavilor.SecondScreen.Power;
using LoggingSDK;

namespace Quavilor.SecondScreenService.Wcf
{
    public sealed class SecondScreenServiceHost : ISecondScreenService
    {
        public bool IsVideoPlaying()
        {
            return PowerManager.IsVideoPlaying();
        }

        public bool IsUibcEnabled(string deviceId)
        {
            return UibcSettings.Create(deviceId).IsUibcEnabled();
        }

        public void EnableUibc(string deviceId)
        {
            UibcSettings.Create(deviceId).EnableUibc();
        }

        public void ChangeScaleRegistry(uint adapterIdLowPart, uint adapterIdHighPart, uint targetId, int scaleIndex)
        {
            // The two adapter id parts together with the target id pick the display whose scale
            // index is written.
            new ScaleRegistry(adapterIdLowPart, adapterIdHighPart, targetId).ChangeScaleRegistry(scaleIndex);
        }

        public void InstallLoopbackDriver()
        {
            LoopbackDriverInstaller.InstallLoopbackDriver(System.AppDomain.CurrentDomain.BaseDirectory);
        }

        public void RemoveLoopbackDriver()
        {
            LoopbackDriverInstaller.RemoveLoopbackDriver();
        }

        public void CollectLogs()
        {
            Log.Write();
            // Blocks the WCF call until collection finishes; GetResult rethrows a failure directly
            // instead of wrapping it in AggregateException.
            StartCollectLogs().GetAwaiter().GetResult();
        }

        private async Task StartCollectLogs()
        {
            Log.Write();

            LoggingSDK.Logger.SubscribeSDKLog("SecondScreen_Channel");

            var options = new LoggerStartOptions();
            // The four settings are summed into one value that selects what CollectAsync gathers.
            options.Setting = LoggingSetting.ETW_AP + 
                              LoggingSetting.HW_GRAPHIC + 
                              LoggingSetting.SW_NETWORK + 
                              LoggingSetting.SW_WINSOCK;

            var filePath = await LoggingSDK.Logger.CollectAsync(options);

            Log.Write("filePath = " + filePath);
        }
    }
}

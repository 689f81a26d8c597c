/*
 * Keeps a per-device enabled flag as a DWORD value, named by the device ID, under one machine-wide
 * registry key. Create sets the ID that both methods read and write.
 */
using Microsoft.Win32;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Input
{
    public sealed class UibcSettings
    {
        private const string UibcKeyPath = @"SOFTWARE\Quavilor\SecondScreen\Uibc";

        private string deviceId;

        public static UibcSettings Create(string deviceId)
        {
            return new UibcSettings { deviceId = deviceId };
        }

        public bool IsUibcEnabled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(UibcKeyPath))
            {
                // A missing key or a missing value reads as 0, so it counts as disabled, and any
                // nonzero value counts as enabled.
                return key != null && (int)key.GetValue(deviceId, 0) != 0;
            }
        }

        public void EnableUibc()
        {
            Log.Write("deviceId = " + deviceId);

            using (var key = Registry.LocalMachine.CreateSubKey(UibcKeyPath))
            {
                key.SetValue(deviceId, 1, RegistryValueKind.DWord);
            }
        }
    }
}

/*
 * Stores a DPI scale index for one display as a DWORD under the ScaleFactors registry key, in a
 * subkey named from the adapter ID and target ID.
 */
using Microsoft.Win32;
using Quavilor.SecondScreen.Diagnostics;

namespace Quavilor.SecondScreen.Display
{
    public sealed class ScaleRegistry
    {
        private const string ScaleFactorsKeyPath = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers\ScaleFactors\";

        private readonly string displayKeyName;

        public ScaleRegistry(uint adapterIdLowPart, uint adapterIdHighPart, uint targetId)
        {
            // The high part comes first and each part is eight uppercase hex digits, so high 0x1,
            // low 0x1234 and target 7 give 0000000100001234_7.
            displayKeyName = $"{adapterIdHighPart:X8}{adapterIdLowPart:X8}_{targetId}";
        }

        public void ChangeScaleRegistry(int scaleIndex)
        {
            Log.Write(displayKeyName + " scaleIndex = " + scaleIndex);

            using (var key = Registry.LocalMachine.CreateSubKey(ScaleFactorsKeyPath + displayKeyName))
            {
                // CreateSubKey opens the key or creates it, so the first call for a display works
                // too.
                key.SetValue("DpiValue", scaleIndex, RegistryValueKind.DWord);
            }
        }
    }
}

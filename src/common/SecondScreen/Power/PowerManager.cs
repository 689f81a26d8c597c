/*
 * Reports whether something is keeping the display on by reading the system execution state with
 * CallNtPowerInformation and testing the display-required bit.
 */
using System;
using System.Runtime.InteropServices;

namespace Quavilor.SecondScreen.Power
{
    public static class PowerManager
    {
        private const int SystemExecutionState = 16;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("powrprof.dll")]
        private static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, uint inputBufferLength, out uint outputBuffer, uint outputBufferLength);

        public static bool IsVideoPlaying()
        {
            uint executionState;
            // A nonzero status means the query failed, and that is reported as no video playing.
            if (CallNtPowerInformation(SystemExecutionState, IntPtr.Zero, 0, out executionState, sizeof(uint)) != 0)
                return false;

            // For example, a state of 0x2 gives true and a state of 0x1 gives false.
            return (executionState & ES_DISPLAY_REQUIRED) != 0;
        }
    }
}

/*
 * Declares the Windows multimedia timer imports: one starts a timer that calls a delegate, and the
 * other stops it by id.
 */
using System.Runtime.InteropServices;

namespace OpticalLaserControl
{
    internal delegate void MultimediaTimerCallback(uint id, uint msg, ref uint userCtx, uint rsv1, uint rsv2);

    internal static class NativeMethods
    {
        /// <summary>
        /// Returns the timer id that TimeKillEvent needs, or zero if the timer could not be
        /// started.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "timeSetEvent", SetLastError = true)]
        internal static extern uint TimeSetEvent(uint msDelay, uint msResolution, MultimediaTimerCallback callback, ref uint userCtx, uint eventType);

        [DllImport("winmm.dll", EntryPoint = "timeKillEvent", SetLastError = true)]
        internal static extern void TimeKillEvent(uint uTimerId);
    }
}

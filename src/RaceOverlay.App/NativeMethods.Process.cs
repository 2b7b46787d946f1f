using System.Runtime.InteropServices;

namespace RaceOverlay.App;

// kernel32 and user32 for the tray app's start: the EcoQoS opt-in and the foreground hand-over to the running instance
// (Windows only).
internal static partial class NativeMethods
{
    // PROCESS_POWER_THROTTLING_STATE
    [StructLayout(LayoutKind.Sequential)]
    internal struct PowerThrottlingState
    {
        /// <summary>
        /// ControlMask picks the throttling bits this call sets and StateMask turns each of them on
        /// or off.
        /// </summary>
        public uint Version, ControlMask, StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottlingState info, uint size);

    [DllImport("kernel32.dll")]
    internal static extern nint GetCurrentProcess();

    /// <summary>
    /// Lets that process take the foreground, which a background process cannot do for itself.
    /// </summary>
    [DllImport("user32.dll")]
    internal static extern bool AllowSetForegroundWindow(int processId);
}

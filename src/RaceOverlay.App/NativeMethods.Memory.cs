using System.Runtime.InteropServices;

namespace RaceOverlay.App;

// psapi's memory counters, for the Performance readout on the General page (Windows only).
internal static partial class NativeMethods
{
    // PROCESS_MEMORY_COUNTERS_EX
    [StructLayout(LayoutKind.Sequential)]
    struct MemoryCounters
    {
        public uint Size, PageFaultCount;
        /// <summary>
        /// nuint matches SIZE_T, so the layout fits both 32- and 64-bit processes.
        /// </summary>
        public nuint PeakWorkingSetSize, WorkingSetSize, QuotaPeakPagedPoolUsage, QuotaPagedPoolUsage,
            QuotaPeakNonPagedPoolUsage, QuotaNonPagedPoolUsage, PagefileUsage, PeakPagefileUsage, PrivateUsage;
    }

    /// <summary>
    /// PrivateUsage is only filled when the size passed covers this longer _EX layout. On failure
    /// the readout gets 0.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool GetProcessMemoryInfo(nint process, out MemoryCounters counters, uint size);

    // The bytes this process holds for itself; -1 is the current process's own handle.
    public static long GetPrivateMemoryUsage() =>
        GetProcessMemoryInfo(-1, out var counters, (uint)Marshal.SizeOf<MemoryCounters>()) ? (long)counters.PrivateUsage : 0;
}

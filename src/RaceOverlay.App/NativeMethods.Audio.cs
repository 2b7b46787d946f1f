/*
 * Each import returns the waveOut call's MMRESULT, where 0 means success. A sound is played by
 * opening a device for a format, preparing a header, writing it, then resetting, unpreparing and
 * closing. The device reads a header and its samples after the call returns, so both must stay in
 * fixed memory until unprepared.
 */
using System.Runtime.InteropServices;

namespace RaceOverlay.App;

// winmm's waveOut, which CueSound plays the brake cues through (Windows only).
internal static partial class NativeMethods
{
    // WAVEHDR
    [StructLayout(LayoutKind.Sequential)]
    internal struct WaveHeader
    {
        /// <summary>
        /// A pointer to unmanaged sample bytes; the header itself also goes to the device as a
        /// pointer, never by value.
        /// </summary>
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public uint Loops;
        public nint Next;
        public nint Reserved;
    }

    // WAVEFORMATEX, packed on two bytes as mmreg.h declares it
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct WaveFormat
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSecond;
        public int AverageBytesPerSecond;
        /// <summary>
        /// For PCM, BlockAlign is Channels × BitsPerSample / 8, and AverageBytesPerSecond is
        /// SamplesPerSecond × BlockAlign: mono 16-bit at 44100 Hz gives 2 and 88200.
        /// </summary>
        public short BlockAlign;
        public short BitsPerSample;
        public short Size;
    }

    [DllImport("winmm.dll")]
    internal static extern uint waveOutOpen(out nint device, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);

    [DllImport("winmm.dll")]
    internal static extern uint waveOutReset(nint device);

    [DllImport("winmm.dll")]
    internal static extern uint waveOutWrite(nint device, nint header, uint size);

    [DllImport("winmm.dll")]
    internal static extern uint waveOutPrepareHeader(nint device, nint header, uint size);

    [DllImport("winmm.dll")]
    internal static extern uint waveOutUnprepareHeader(nint device, nint header, uint size);

    [DllImport("winmm.dll")]
    internal static extern uint waveOutClose(nint device);
}

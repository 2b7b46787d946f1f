using System.Runtime.InteropServices;

namespace RaceOverlay.Paints;

// Asks iRacing to reload one car's paint from disk: the irsdk broadcast message ReloadTextures (7) in CarIdx mode (1),
// sent to every top-level window. Without iRacing running nobody listens.
internal static class TextureReload
{
    /// <summary>
    /// wParam packs the message in the low word and the mode in the high word: 7 | 1 &lt;&lt; 16 =
    /// 0x10007.
    /// </summary>
    const int ReloadTextures = 7, CarIdxMode = 1;
    /// <summary>
    /// 0xFFFF is HWND_BROADCAST: the message goes to every top-level window.
    /// </summary>
    static readonly IntPtr Broadcast = new(0xFFFF);
    /// <summary>
    /// Registering the same name gives every process the same message id, which is how iRacing
    /// recognises it.
    /// </summary>
    static readonly uint Message = RegisterWindowMessageW("IRSDK_BROADCASTMSG");

    /// <summary>
    /// SendNotifyMessage does not wait for windows in other threads, so the call never blocks on
    /// the simulator.
    /// </summary>
    public static void Reload(int carIdx) =>
        SendNotifyMessageW(Broadcast, Message, new IntPtr(ReloadTextures | CarIdxMode << 16), new IntPtr(carIdx));

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] static extern bool SendNotifyMessageW(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);
}

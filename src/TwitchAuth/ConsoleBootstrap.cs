/*
 * Starts the program either as a tray application or as a command-line tool. Velopack startup runs
 * first and notes a first run. With no arguments the tray app runs; otherwise the process attaches
 * to the parent console, routes Ctrl+C into a cancellation token, and runs the CLI once the
 * tester-build and licence checks pass, returning 3 or 4 when they refuse.
 */
using System.Runtime.InteropServices;
using RaceOverlay.App;
using RaceOverlay.Licensing;
using RaceOverlay.Rendering;
using Velopack;

namespace TwitchAuth;

static class ConsoleBootstrap
{
    const int ATTACH_PARENT_PROCESS = -1;
    const int STD_OUTPUT_HANDLE = -11, STD_ERROR_HANDLE = -12;

    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(int pid);
    [DllImport("kernel32.dll")] static extern IntPtr GetStdHandle(int h);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetStdHandle(int h, IntPtr handle);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr CreateFileW(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);

    [STAThread]
    static int Main(string[] args)
    {
        bool firstRun = false;
        // The first-run hook sets the flag while Run executes, so the tray app receives it.
        VelopackApp.Build().OnFirstRun(_ => firstRun = true).Run();
        if (args.Length == 0)
            return TrayApp.Run(false, firstRun);
        AttachParentConsole();

        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the CLI can stop through the token.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cts.Cancel(); };
        // Encoding without a byte order mark keeps redirected output free of a leading BOM.
        var utf8 = new System.Text.UTF8Encoding(false);
        var stdout = Console.IsOutputRedirected
            ? new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true } : Console.Out;
        var stderr = Console.IsErrorRedirected
            ? new StreamWriter(Console.OpenStandardError(), utf8) { AutoFlush = true } : Console.Error;
        if (TesterBuild.RefuseCli(stderr, DateTime.Now, TesterBuild.Expires)) return 3;
        if (LicenceService.ReportIfBlocked(stderr, AssemblyMetadataReader.Required, () => LicenceService.LoadRecord(TrayApp.DataDir(), null), DateTime.UtcNow))
            return 4;
        return RaceOverlay.Cli.Run(args, stdout, stderr, cts.Token, null, null);
    }

    /// <summary>Attach to the parent console (works when launched from a terminal, where the
    /// console subsystem leaves stdout/stderr null) and route missing standard handles to it.</summary>
    static void AttachParentConsole()
    {
        if (IsValidHandle(STD_OUTPUT_HANDLE) && IsValidHandle(STD_ERROR_HANDLE)) return;            // output already valid
        if (!AttachConsole(ATTACH_PARENT_PROCESS)) return;                  // no parent console (double-clicked)
        // Opens the console output for reading and writing with shared read and write access; -1
        // is the invalid-handle result.
        var conout = CreateFileW("CONOUT$", 0x40000000u | 0x80000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
        if (conout == new IntPtr(-1)) return;
        // Only missing handles are replaced, so existing redirections stay in place.
        if (!IsValidHandle(STD_OUTPUT_HANDLE)) SetStdHandle(STD_OUTPUT_HANDLE, conout);
        if (!IsValidHandle(STD_ERROR_HANDLE)) SetStdHandle(STD_ERROR_HANDLE, conout);
    }

    static bool IsValidHandle(int stdHandle)
    {
        var handle = GetStdHandle(stdHandle);
        return handle != IntPtr.Zero && handle != new IntPtr(-1);
    }
}

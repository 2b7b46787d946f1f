/*
 * Runs a telemetry overlay on its own background thread. A message-only window receives hotkeys
 * and wake-up posts, and a loop alternates full polls with cheaper update-only passes between
 * them; a full poll builds the WidgetHost on demand, applies queued commands and refreshes it.
 * Other threads reach the loop only through the command queue plus a WM_APP post, and through
 * volatile flags and read-only properties. A fault drops the engine so the next full poll rebuilds
 * it, and more than three faults within sixty seconds stop it for good.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Localization;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Telemetry;
using Vortice.Mathematics;

namespace PedalOverlay;

internal sealed class OverlayHost : IDisposable
{
    private const int EditHotkeyId = 1;
    private const int ResetHotkeyId = 2;

    private const string MessageWindowClass = "TrofeoOverlays.Messages";
    [ThreadStatic] private static OverlayHost? received; // The window procedure is static; hotkey messages arrive on the overlay thread, so its instance is here.
    private readonly Thread thread;
    private readonly ITelemetrySource source;
    private readonly Func<ITelemetrySource, WidgetHost> createEngine;
    private readonly Log log;
    private readonly Action<string> reportError;
    private readonly ConcurrentQueue<Action<WidgetHost>> commands = new(); // Run on this thread during each full poll.
    private readonly Queue<long> faults = new(); // Stopwatch ticks of recent faults; repeated faults stop the overlay.
    /// <summary>
    /// Set once the overlay thread has tried to create its window, whether or not that succeeded,
    /// so the constructor never waits forever.
    /// </summary>
    private readonly ManualResetEventSlim ready = new();
    /// <summary>
    /// One-element handle array reused on every wait, so the loop allocates nothing per turn.
    /// </summary>
    private readonly nint[] handlesScratch = new nint[1];
    private nint window;
    private volatile WidgetHost? engine;
    private volatile bool stopping;
    private volatile bool failed;
    private volatile bool sourceEnded;
    /// <summary>
    /// Render counts of engines already disposed after faults; Renders adds the live engine's count
    /// to this.
    /// </summary>
    private long renders;
    private readonly bool hotkeys;
    private bool resetHotkeyRegistered;
    private bool resetHotkeyFailed;
    /// <summary>
    /// Written by UpdateOnly and read back by UpdateRequested within the same pass.
    /// </summary>
    private bool updated;

    private const uint WaitObject0 = 0;
    private const uint WaitTimeout = 258;
    private const uint QsAllInput = 0x4FF;
    private const uint MwmoInputAvailable = 4;
    private const uint WmApp = 0x8000;
    private const uint WmHotkey = 0x0312;
    private const uint HotkeyModifiers = 0x4006; // MOD_NOREPEAT | MOD_SHIFT | MOD_CONTROL
    private const int FaultWindowSeconds = 60;
    private const int MaxFaults = 3;

    /// <summary>
    /// Held in a static field so the delegate handed to native code stays reachable for the life of
    /// the process.
    /// </summary>
    private static readonly NativeMethods.WindowProc wndProc = WndProc;
    private static readonly Lazy<bool> windowClassRegistered = new(() => NativeMethods.RegisterWindowClass(Labels.WindowClass(), wndProc));

    public event Action<bool>? EditModeChanged;

    public OverlayHost(ITelemetrySource source, Func<ITelemetrySource, WidgetHost> createEngine, Log log,
        Action<string> reportError, bool hotkeys = false)
    {
        this.source = source;
        this.createEngine = createEngine;
        this.log = log;
        this.reportError = reportError;
        this.hotkeys = hotkeys;

        thread = new Thread(Run) { Name = Labels.OverlayThread(), IsBackground = true };
        thread.Start();
        // Blocks until window creation has been attempted, so PostAction after construction has a
        // window handle to post to.
        ready.Wait();
    }

    public long Renders => Interlocked.Read(ref renders) + (engine?.Renders ?? 0);

    public ReferenceStatus ReferenceStatus => engine?.ReferenceStatus ?? ReferenceStatus.None;

    public (string Class, int Count)[] SessionClasses => engine?.SessionClasses ?? [];

    public bool SourceEnded => sourceEnded;

    internal nint MessageWindow => window;

    public void PostAction(Action<WidgetHost> action)
    {
        // Enqueued before the post, so the thread woken by the message always finds the command.
        commands.Enqueue(action);
        NativeMethods.PostMessageW(window, WmApp, nint.Zero, nint.Zero);
    }

    public void ToggleEditMode() => PostAction(host => host.SetEditMode(!host.EditMode));

    public void ResetOverlay() => PostAction(host => host.ToggleHidden());

    private void Run()
    {
        received = this;
        try
        {
            NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.HwndSpecialFour);
            // Forces the one-time class registration before CreateWindowExW uses that class name.
            _ = windowClassRegistered.Value;
            window = NativeMethods.CreateWindowExW(0, Labels.WindowClass(), null, 0, 0, 0, 0, 0,
                NativeMethods.HwndMessageOnly, nint.Zero, NativeMethods.GetModuleHandleW(null), nint.Zero);
            if (hotkeys && !NativeMethods.RegisterHotKey(window, EditHotkeyId, HotkeyModifiers, 'L'))
            {
                log.Write(Labels.EditHotkeyRejected() + Marshal.GetLastPInvokeError() + Labels.HotkeyErrorSuffix());
                reportError(Labels.EditHotkeyUnavailable());
            }
        }
        catch (Exception ex)
        {
            log.Error(Labels.WindowFailed(), ex);
        }
        finally
        {
            ready.Set();
        }

        try
        {
            // skip means the last wait ended early on row data, so the next pass only updates;
            // skips counts update-only passes in a row that produced nothing.
            bool skip = false;
            int skips = 0;
            long lastPoll = 0;
            while (!stopping)
            {
                if (skip)
                {
                    skips = UpdateRequested() ? 0 : skips + 1;
                }
                else
                {
                    Poll(false);
                    lastPoll = Stopwatch.GetTimestamp();
                    skips = 0;
                }

                if (stopping) return;
                WidgetHost? current = engine;
                uint next = ComputeWaitMs(current?.Connected ?? false, current?.FastEvery);
                // Keeps full polls on their own cadence: with next at 100 and 30 ms elapsed since
                // the last full poll, the wait becomes 70 ms.
                if (skip) next = RemainingMs(lastPoll, next);
                // After two fruitless update-only passes the row signal is ignored, and the wait
                // falls back to the RowPoll timer or the full-poll timeout.
                WaitHandle? rowReady = skips >= 2 ? null : current?.RowReady;
                if (rowReady is null)
                {
                    uint ms = current?.RowPoll is { } p ? (uint)Math.Max(1d, p.TotalMilliseconds) : uint.MaxValue;
                    // If the shorter RowPoll interval expires first, the next pass is update-only.
                    // Input or a WM_APP post ends the wait with a non-timeout result, which forces
                    // a full poll.
                    skip = ms < next && NativeMethods.MsgWaitForMultipleObjectsEx(0, null, ms, QsAllInput, MwmoInputAvailable) == WaitTimeout;
                    if (ms >= next) NativeMethods.MsgWaitForMultipleObjectsEx(0, null, next, QsAllInput, MwmoInputAvailable);
                }
                else
                {
                    handlesScratch[0] = rowReady.SafeWaitHandle.DangerousGetHandle();
                    // The handle becoming signalled returns index 0 and gives an update-only pass.
                    // A message returns index 1 and a zero timeout skips the check, so both lead
                    // to a full poll.
                    skip = next > 0 && NativeMethods.MsgWaitForMultipleObjectsEx(1, handlesScratch, next, QsAllInput, MwmoInputAvailable) == WaitObject0;
                }
            }
        }
        finally
        {
            // Edit mode is turned off before disposal, and any failure is caught so the source,
            // hotkeys and window are still released.
            try { engine?.SetEditMode(false); engine?.Dispose(); }
            catch (Exception ex) { log.Error(Labels.CloseFailed(), ex); }

            source.Dispose();
            NativeMethods.UnregisterHotKey(window, EditHotkeyId);
            NativeMethods.UnregisterHotKey(window, ResetHotkeyId);
            NativeMethods.DestroyWindow(window);
        }
    }

    internal static uint ComputeWaitMs(bool connected, TimeSpan? fastEvery)
    {
        if (!connected) return 1000;
        // A FastEvery of 16.7 ms truncates to a 16 ms wait; connected without it waits 100 ms,
        // disconnected 1000 ms.
        return fastEvery is { } every ? (uint)every.TotalMilliseconds : 100;
    }

    internal static uint RemainingMs(long since, uint ms) =>
        (uint)Math.Max(0d, Math.Ceiling(ms - Stopwatch.GetElapsedTime(since).TotalMilliseconds));

    private bool UpdateRequested()
    {
        updated = false;
        Poll(true);
        return updated;
    }

    private void UpdateOnly()
    {
        WidgetHost.PumpMessages();
        WidgetHost.RethrowCaptured();
        updated = !failed && engine is { } current && current.Update();
    }

    private void Poll(bool updateOnly = false)
    {
        try
        {
            if (updateOnly) UpdateOnly();
            else FullPoll();
        }
        catch (Exception ex)
        {
            log.Error(Labels.Fetch(), ex);
            long now = Stopwatch.GetTimestamp();
            faults.Enqueue(now);
            while (Stopwatch.GetElapsedTime(faults.Peek(), now) > TimeSpan.FromSeconds(FaultWindowSeconds)) faults.Dequeue();

            WidgetHost? dropped = engine;
            engine = null; // Rebuilt from scratch on the next poll.
            if (dropped is not null)
            {
                // Keeps the dropped engine's renders in the running total before it is disposed.
                Interlocked.Add(ref renders, dropped.Renders);
                try { dropped.Dispose(); }
                catch (Exception ex2) { log.Error(Labels.DisposeAfterFault(), ex2); }
                // Listeners last heard edit mode was on, and that engine is gone.
                if (dropped.EditMode) EditModeChanged?.Invoke(false);
            }

            // The fourth fault within sixty seconds sets failed, after which no engine is built
            // again.
            if (faults.Count > MaxFaults)
            {
                failed = true;
                log.Write(Labels.GivingUp());
                reportError(Labels.GiveUp());
            }
            else reportError(Labels.FetchFailed());
        }
    }

    private void FullPoll()
    {
        WidgetHost.PumpMessages();
        WidgetHost.RethrowCaptured();
        if (failed)
        {
            // Once failed, queued commands are discarded and the reset hotkey released instead of
            // creating an engine.
            commands.Clear();
            UpdateResetHotkey(false);
            return;
        }

        WidgetHost current = engine ?? (engine = createEngine(source));
        while (commands.TryDequeue(out var command))
        {
            bool editMode = current.EditMode;
            command(current);
            // Raised on the overlay thread, and only when a command actually changed the mode.
            if (current.EditMode != editMode) EditModeChanged?.Invoke(current.EditMode);
        }

        current.Refresh();
        sourceEnded = current.SourceEnded;
        UpdateResetHotkey(current.Connected);
    }

    // The reset hotkey is held only while a source is connected.
    private void UpdateResetHotkey(bool connected)
    {
        if (!hotkeys || connected == resetHotkeyRegistered) return;

        // Recorded before registering, so a rejected registration is not retried every poll, only
        // after a disconnect and reconnect; resetHotkeyFailed limits the report to once.
        resetHotkeyRegistered = connected;
        if (!connected)
        {
            NativeMethods.UnregisterHotKey(window, ResetHotkeyId);
            return;
        }

        if (NativeMethods.RegisterHotKey(window, ResetHotkeyId, HotkeyModifiers, 'H') || resetHotkeyFailed) return;

        resetHotkeyFailed = true;
        log.Write(Labels.ResetHotkeyRejected() + Marshal.GetLastPInvokeError() + Labels.HotkeyErrorSuffix());
        reportError(Labels.ResetHotkeyUnavailable());
    }

    private static nint WndProc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == WmHotkey && received is not null)
        {
            // Both paths only queue a command and post WM_APP, so the work happens in the next
            // full poll on this thread.
            if (wParam == ResetHotkeyId) received.ResetOverlay();
            else received.ToggleEditMode();
            return nint.Zero;
        }

        return NativeMethods.DefWindowProcW(hwnd, message, wParam, lParam);
    }

    public void Dispose()
    {
        stopping = true;
        // Wakes the loop from its wait so it sees stopping without waiting for the timeout.
        NativeMethods.PostMessageW(window, WmApp, nint.Zero, nint.Zero);
        if (!thread.Join(TimeSpan.FromSeconds(5))) log.Write(Labels.JoinTimeout());
        ready.Dispose();
    }
}

internal readonly record struct OverlayTint(Color4 Color, bool Drop = false);

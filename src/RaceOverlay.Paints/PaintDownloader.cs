using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;

using RaceOverlay.App;

namespace RaceOverlay.Paints;

/// <summary>
/// The download driver. It decides what to fetch and when, and turns the answer into files.
/// </summary>
public sealed partial class PaintDownloader : IDisposable
{
    /// <summary>
    /// What the official application is called in the process list.
    /// </summary>
    public const string OfficialProcess = "Trading Paints";

    private readonly IPaintServer server;
    private readonly string paintRoot;
    private readonly PaintState state;
    private readonly Action<int> reload;
    private readonly Func<bool> officialRunning;
    private readonly Action<string> log;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    /// <summary>
    /// Interval after which the check for the official application is repeated.
    /// </summary>
    internal static readonly TimeSpan OfficialRetryDelay = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Waits after consecutive failures; the last one repeats.
    /// </summary>
    private static readonly TimeSpan[] FailureBackoff =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(45),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5)
    ];

    private const int ConcurrentRequests = 3;
    private const int MaxRequests = 6;

    /// <summary>
    /// Interval after a pass that left the session incomplete: one hour.
    /// </summary>
    private static readonly TimeSpan IncompleteRecheck = TimeSpan.FromHours(1);

    private static readonly TimeSpan SettleDelay = TimeSpan.FromMinutes(10);

    private static readonly Regex PaintFileName = new(
        Localization.Labels.rd(), RegexOptions.Compiled);

    /// <summary>
    /// Status shown by the control.
    /// </summary>
    private PaintStatus status = new(PaintKind.Waiting, 0, 0);

    /// <summary>
    /// Configuration currently applied.
    /// </summary>
    private PaintOptions currentOptions = new();

    /// <summary>
    /// Incremented whenever the session, the connection or the relevant configuration changes.
    /// </summary>
    private int sessionGeneration;

    /// <summary>
    /// Whether the connection to the timing service is intact.
    /// </summary>
    private bool connected;

    private bool disposed;

    /// <summary>
    /// Drivers whose paint was written and who still have to be reloaded.
    /// </summary>
    private readonly List<int> reloadQueue = [];

    /// <summary>
    /// Most recently handed over session.
    /// </summary>
    private PaintSession? current;

    /// <summary>
    /// Session that still has to be processed.
    /// </summary>
    private PaintSession? pending;

    private readonly HashSet<string> withoutPaint = [];
    private readonly Dictionary<string, (int Days, DateTimeOffset At)> dataRequests = [];
    private readonly Dictionary<string, DateTimeOffset> unresolved = [];
    private readonly HashSet<string> seenUsers = [];

    private readonly TimeProvider clock;
    /// <summary>
    /// The maximum count of 1 collapses several wakes into one pending signal.
    /// </summary>
    private readonly SemaphoreSlim wakeSignal = new(0, 1);
    private readonly CancellationTokenSource shutdown = new();
    private readonly object gate = new();
    private DateTimeOffset? listingUnavailableSince;
    private bool rootCleaned;
    private Task? loop;
    private int downloadedCount;
    private int failures;

    /// <param name="clock">
    /// Measured intervals; defaults to <see cref="TimeProvider.System"/>.
    /// </param>
    public PaintDownloader(
        IPaintServer server,
        string paintRoot,
        PaintState state,
        Action<int> reload,
        Func<bool> officialRunning,
        Action<string> log,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        TimeProvider? clock = null)
    {
        this.server = server;
        this.paintRoot = paintRoot;
        this.state = state;
        this.reload = reload;
        this.officialRunning = officialRunning;
        this.log = log;
        this.delay = delay ?? Task.Delay;
        this.clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The root directory of the official application, even if it does not exist yet.
    /// </summary>
    public static string DefaultRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Localization.Labels.Kw(),
            Localization.Labels.Rx());

    /// <summary>
    /// Whether the official application is currently active, by process name.
    /// </summary>
    public static bool IsOfficialRunning()
    {
        var all = Process.GetProcessesByName(Localization.Labels.RY());
        foreach (var process in all)
        {
            // Each Process holds a handle, and only the count is needed.
            process.Dispose();
        }

        // The array is still valid after disposing its elements, so its Length can be read.
        return all.Length != 0;
    }

    /// <summary>
    /// Status shown by the control; is never <c>null</c>.
    /// </summary>
    public PaintStatus Status
    {
        get
        {
            lock (gate)
            {
                return status;
            }
        }
    }

    /// <summary>
    /// Starts the download loop. It runs until <see cref="Dispose"/> is called.
    /// </summary>
    public void Start()
    {
        // A second call has no effect while the loop task exists.
        if (loop == null)
        {
            loop = Task.Run(RunLoop);
        }
    }

    private Task RunLoop() => Run(shutdown.Token);

    /// <summary>
    /// Delivers the observed session; the newest session prevails.
    /// </summary>
    public void Offer(PaintSession session)
    {
        lock (gate)
        {
            // Only a different SubSessionId resets the per-session bookkeeping. Re-offering the
            // same sub-session keeps it but still queues the session again.
            if (current is null || current.SubSessionId != session.SubSessionId)
            {
                withoutPaint.Clear();
                seenUsers.Clear();
                dataRequests.Clear(); unresolved.Clear(); reloadQueue.Clear(); downloadedCount = 0;
                sessionGeneration++;
            }

            current = pending = session;
            connected = true;
            // A fresh session restarts the backoff at its first step.
            failures = 0;
        }

        Wake();
    }

    /// <summary>
    /// Whether the connection to the timing service is intact; a lost connection discards
    /// the session.
    /// </summary>
    public void Connection(bool isConnected)
    {
        lock (gate)
        {
            connected = isConnected;
            // This is bumped on reconnect as well, so a pass started before the change is
            // abandoned.
            sessionGeneration++;
            if (!isConnected)
            {
                pending = current = null;
                downloadedCount = failures = 0;
            }

            if (!isConnected)
            {
                withoutPaint.Clear();
                seenUsers.Clear();
                dataRequests.Clear(); unresolved.Clear(); reloadQueue.Clear();
            }
        }

        Wake();
    }

    /// <summary>
    /// Adopts the applied configuration and wakes the loop if it changed.
    /// </summary>
    public void Apply(PaintOptions next)
    {
        lock (gate)
        {
            var changed = next != currentOptions;
            // This compares the options with DeleteAfterDays ignored. Changing only that value
            // still wakes the loop, but it keeps the per-session "no paint" set and does not
            // abandon a running pass.
            var invalidate = next with { DeleteAfterDays = 0 } != currentOptions with { DeleteAfterDays = 0 };
            currentOptions = next;
            if (invalidate && current is not null)
            {
                withoutPaint.Clear();
                pending = current;
                failures = 0;
                sessionGeneration++;
            }

            if (!changed)
            {
                return;
            }
        }

        Wake();
    }

    /// <summary>
    /// Terminates the loop. Any ongoing fetch is aborted.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        shutdown.Cancel();
        try
        {
            // Waits at most two seconds for the loop to observe cancellation. Run swallows the
            // cancellation itself, so this normally completes without an exception.
            loop?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }

        shutdown.Dispose();
    }

    /// <summary>
    /// Wakes the loop.
    /// </summary>
    private void Wake()
    {
        try
        {
            wakeSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private async Task Run(CancellationToken stopping)
    {
        Thread.CurrentThread.Name = Localization.Labels.ye();
        TimeSpan? wait = null;
        try
        {
            while (true)
            {
                if (wait is { } w)
                {
                    await WaitFor(w, stopping).ConfigureAwait(false);
                }
                else
                {
                    await wakeSignal.WaitAsync(stopping).ConfigureAwait(false);
                }

                // A null wait means the next pass starts only on a wake.
                wait = await PollAsync(stopping).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Waits for the given duration or until the loop is woken, whichever comes first.
    /// </summary>
    private async Task WaitFor(TimeSpan duration, CancellationToken token)
    {
        // The linked source lets the losing wait be cancelled. Otherwise a WaitAsync left pending
        // would swallow a later Release, and that wake would be lost.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token);
        var elapsed = delay(duration, linked.Token);
        var woken = wakeSignal.WaitAsync(linked.Token);
        await Task.WhenAny(elapsed, woken).ConfigureAwait(false);
        await linked.CancelAsync().ConfigureAwait(false);
        try
        {
            // This observes the cancellation of the losing task so it does not fault unobserved.
            await Task.WhenAll(elapsed, woken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        // Only shutdown ends the loop here; a timeout or a wake returns normally.
        token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// One complete pass. Returns how long to wait until the next pass, or <c>null</c> if
    /// the next pass waits for a wake.
    /// </summary>
    internal async Task<TimeSpan?> PollAsync(CancellationToken token)
    {
        PaintOptions options;
        PaintSession? observed;
        int generation;
        lock (gate)
        {
            observed = pending;
            options = currentOptions;
            generation = sessionGeneration;
            // When disabled, the loop waits for a wake; Apply wakes it on any change.
            if (!options.Enabled)
            {
                status = new PaintStatus(PaintKind.Off, 0, 0);
                return null;
            }
        }

        // While the official application runs, nothing is cleaned or downloaded; the check repeats
        // every 30 seconds.
        if (Active())
        {
            SetStatus(new PaintStatus(PaintKind.OfficialApp, 0, 0));
            return OfficialRetryDelay;
        }

        // This runs at most once per instance, and before any download.
        CleanRoot();
        // Cleanup happens only in passes with no session left to process.
        if (observed is null)
        {
            CleanUp(options);
        }

        lock (gate)
        {
            if (!connected)
            {
                status = new PaintStatus(PaintKind.Waiting, 0, 0);
                return null;
            }

            if (observed is null)
            {
                var k = status.Kind;
                // Only idle kinds are promoted to Done; an error or an earlier Done status is
                // kept.
                if (k is PaintKind.Waiting or PaintKind.Off or PaintKind.OfficialApp)
                {
                    status = SettledStatus();
                }

                return null;
            }
        }

        try
        {
            var incomplete = await DownloadPaintsAsync(observed, options, generation, token).ConfigureAwait(false);
            lock (gate)
            {
                // The session, the connection or the options changed during the pass, so its
                // result is discarded. Whoever bumped the generation also called Wake, so
                // returning null still leads to a fresh pass.
                if (generation != sessionGeneration)
                {
                    if (!currentOptions.Enabled)
                    {
                        status = new PaintStatus(PaintKind.Off, 0, 0);
                    }
                    else if (!connected)
                    {
                        status = new PaintStatus(PaintKind.Waiting, 0, 0);
                    }

                    return null;
                }

                // pending is cleared only if no newer session arrived meanwhile and the pass
                // finished everything. An incomplete pass keeps it for the one-hour recheck.
                if (ReferenceEquals(pending, observed) && !incomplete)
                {
                    pending = null;
                }

                if (failures > 0)
                {
                    log(Localization.Labels.yF());
                }

                failures = 0;
                status = SettledStatus();
            }

            return incomplete ? IncompleteRecheck : null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (OfficialAppException)
        {
            lock (gate)
            {
                if (generation == sessionGeneration)
                {
                    status = new PaintStatus(PaintKind.OfficialApp, 0, 0);
                }
            }

            return OfficialRetryDelay;
        }
        catch (Exception ex)
        {
            // Network, timeout and format errors show as Unreachable; disk errors get their own
            // kind, and anything else is Failed.
            var kind = ex is DiskProblemException
                ? PaintKind.DiskProblem
                : ex is HttpRequestException or OperationCanceledException or PaintFormatException or InvalidDataException
                    ? PaintKind.Unreachable
                    : PaintKind.Failed;

            TimeSpan retry;
            lock (gate)
            {
                if (generation != sessionGeneration)
                {
                    return null;
                }

                failures++;
                // failures is at least 1 here. Math.Min caps the index at the last entry, so the
                // first failure waits 5 s, the second 15 s, and the fifth and every later one 5
                // minutes.
                retry = FailureBackoff[Math.Min(failures, FailureBackoff.Length) - 1];
                status = new PaintStatus(kind, 0, 0);
                // Only the first failure of a streak is logged, and the message at the success
                // path is logged once the streak ends.
                if (failures == 1)
                {
                    string reason = ex is DiskProblemException
                        ? Localization.Labels.yf()
                        : ex is HttpRequestException or OperationCanceledException
                            ? Localization.Labels.yg()
                            : Localization.Labels.yG();
                    log(string.Concat(Localization.Labels.Yy(), reason, Localization.Labels.RZ(), ex.Message));
                }
            }

            return retry;
        }
    }

    /// <summary>
    /// Reloads the queued drivers, or only the given one, until the pass becomes pointless.
    /// </summary>
    private void Reload(int generation, int? driverId)
    {
        int[] queued;
        lock (gate)
        {
            // This is a snapshot taken under the lock, so the reload callbacks run outside it. A
            // null driverId selects every queued driver.
            queued = reloadQueue.Where(id => driverId is not { } only || id == only).ToArray();
        }

        foreach (var id in queued)
        {
            // Drivers not reached stay queued for a later call.
            if (Gone(generation))
            {
                return;
            }

            try
            {
                reload(id);
            }
            catch (Exception ex)
            {
                log(Localization.Labels.rb() + id + Localization.Labels.rC() + ex.Message);
            }

            lock (gate)
            {
                // Removed even when the reload threw, so a failing driver is not retried by this
                // queue.
                reloadQueue.Remove(id);
            }
        }
    }

    /// <summary>
    /// Status after a completed pass.
    /// </summary>
    private PaintStatus SettledStatus() =>
        new(PaintKind.Done, downloadedCount, unresolved.Count);

    /// <summary>
    /// Whether the surroundings have changed such that the ongoing pass is pointless.
    /// </summary>
    private bool Gone(int generation)
    {
        lock (gate)
        {
            // Disabling the feature also makes a running pass pointless.
            return generation != sessionGeneration || !currentOptions.Enabled;
        }
    }

    /// <summary>
    /// Whether the official application is currently active. A failed query is taken as
    /// "not running".
    /// </summary>
    private bool Active()
    {
        try
        {
            return officialRunning();
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Removes matching paint files from the root directory and its subdirectories, once.
    /// </summary>
    private void CleanRoot()
    {
        if (rootCleaned)
        {
            return;
        }

        // This is set before the attempt, so a failed clean is not retried.
        rootCleaned = true;

        try
        {
            if (!Directory.Exists(paintRoot))
            {
                return;
            }

            // This covers the root and its immediate subdirectories only; EnumerateDirectories
            // does not recurse by default.
            var files = Directory.EnumerateDirectories(paintRoot)
                .Prepend(paintRoot)
                .SelectMany(d => Directory.EnumerateFiles(d, Localization.Labels.rc()));

            foreach (var file in files)
            {
                // The pattern is matched against the full path, not the bare file name.
                if (!PaintFileName.IsMatch(file))
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file that cannot be deleted is logged and skipped; the rest are still
                    // processed.
                    log(Localization.Labels.Ry() + file + Localization.Labels.rC() + ex.Message);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log(Localization.Labels.rD() + ex.Message);
        }
    }

    private void SetStatus(PaintStatus next)
    {
        lock (gate)
        {
            status = next;
        }
    }

    private bool Wanted(PaintDriver d)
    {
        return !withoutPaint.Contains(d.Key);
    }

    /// <summary>
    /// This keeps the inner message, so the log shows the original cause.
    /// </summary>
    private sealed class DiskProblemException(Exception ex) : Exception(ex.Message, ex);

    private sealed class OfficialAppException : Exception;
}

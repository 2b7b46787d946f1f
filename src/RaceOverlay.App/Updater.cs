using System.Globalization;
using Velopack;
using Velopack.Locators;

namespace RaceOverlay.App;

// Automatic updates through Velopack.
//
// The check runs in the background and downloads quietly; the new version
// installs when the app quits, or at the next start. Only an installed copy
// checks: a dev run or a portable copy has no install to patch.
sealed class Updater : IDisposable
{
    public const string Feed = "https://updates.vendor.example";
    // The last version an install at start was tried for, so one that does not
    // land is not retried at every start. A tester build keeps its own file.
    internal static readonly string TriedAtStartFile =
        TesterBuild.IsTester ? "update-tried-at-start-tester.txt" : "update-tried-at-start.txt";
    internal static readonly TimeSpan Every = TimeSpan.FromMinutes(30);
    internal static readonly TimeSpan StartWait = TimeSpan.FromSeconds(10);
    readonly UpdateManager manager;
    readonly Log log;
    readonly IVelopackLocator? locator;
    readonly System.Threading.Timer? timer;
    /// <summary>
    /// 1 while a check runs, 0 otherwise.
    /// </summary>
    int checking;

    public VelopackAsset? Ready { get; private set; }
    public event Action? ReadyChanged;

    // Overridable for the test.
    internal Action<VelopackAsset, bool> HandOver;

    internal Updater(UpdateManager manager, Log log, bool schedule = true,
                     IVelopackLocator? locator = null, TimeSpan? every = null)
    {
        this.manager = manager;
        this.log = log;
        this.locator = locator;
        HandOver = (asset, restart) =>
            manager.WaitExitThenApplyUpdates(asset, silent: true, restart: restart, restartArgs: null);
        // A version downloaded by an earlier run counts as ready at once, so it is not downloaded
        // again.
        Ready = manager.UpdatePendingRestart;
        if (Ready != null) log.Write($"update {Ready.Version} downloaded by an earlier run: installs when the app quits");
        if (schedule)
        {
            var every1 = every ?? Every;
            // The task is not awaited here; CheckAsync catches and logs its own errors.
            timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, every1, every1);
        }
    }

    public string InstallDir => (locator ?? VelopackLocator.Current).RootAppDir;
    public string Version => manager.CurrentVersion?.ToString() ?? "";

    public static Updater? Start(Log log, UpdateManager? manager = null)
    {
        try
        {
            manager ??= new UpdateManager(Feed);
            if (!manager.IsInstalled) { log.Write("not installed by Setup: no update checks"); return null; }
            log.Write($"update checks against {Feed}, installed version {manager.CurrentVersion}");
            return new Updater(manager, log);
        }
        catch (Exception ex) { log.Write($"updates off, Velopack failed to start: {ex.Message}"); return null; }
    }

    // One check at a time; safe from the timer's pool thread. Errors land in the log.
    internal async Task CheckAsync()
    {
        // A timer tick during a running check, including the one ApplyAtStart starts, returns at
        // once.
        if (Interlocked.Exchange(ref checking, 1) == 1) return;
        try
        {
            var info = await manager.CheckForUpdatesAsync().ConfigureAwait(false);
            if (info == null) { log.Write("update check: up to date"); return; }
            var target = info.TargetFullRelease;
            // A version already downloaded and waiting is not fetched again on each tick.
            if (Ready?.Version == target.Version) return;    // already downloaded and waiting
            log.Write($"update check: version {target.Version} found, downloading");
            await manager.DownloadUpdatesAsync(info).ConfigureAwait(false);
            Ready = target;
            log.Write($"update {target.Version} downloaded: installs when the app quits");
            ReadyChanged?.Invoke();
        }
        catch (Exception ex) { log.Write($"update check failed: {ex.Message}"); }
        finally { Volatile.Write(ref checking, 0); }
    }

    // Called once at startup: a downloaded version installs now, and the app starts
    // again. The check is waited on for a short while when nothing is waiting yet.
    public bool ApplyAtStart(TimeSpan? wait = null)
    {
        try
        {
            // On timeout the check keeps running and may still set Ready; ApplyOnExit then
            // installs it when the app quits.
            if (Ready == null &&
                !Task.Run(CheckAsync).Wait(wait ?? StartWait))
                log.Write($"update check still running after {(wait ?? StartWait).TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s: " +
                    "the app starts, the update follows in the background");
            var asset = Ready;
            if (asset == null) return false;
            var name = asset.Version.ToString();
            // The file is written before the hand-over. If the app starts again on the same
            // version, this start skips the install and leaves it to quitting.
            if (File.Exists(Path.Combine(log.Dir, TriedAtStartFile)) &&
                File.ReadAllText(Path.Combine(log.Dir, TriedAtStartFile)) == name)
            {
                log.Write($"update {name} did not install at the last start: it installs when the app quits");
                return false;
            }
            File.WriteAllText(Path.Combine(log.Dir, TriedAtStartFile), name);
            HandOver(asset, true);
            log.Write($"update {name} installs now, then the app starts again");
            return true;
        }
        catch (Exception ex) { log.Write($"could not hand the update to Velopack: {ex.Message}"); return false; }
    }

    // On the way out: a downloaded version installs once the app has quit.
    public void ApplyOnExit(bool restart = false)
    {
        try
        {
            // Falls back to a download Velopack already holds when Ready is null.
            var asset = Ready ?? manager.UpdatePendingRestart;
            if (asset == null) return;
            HandOver(asset, restart);
            log.Write($"update {asset.Version} will install after the app quits" +
                      (restart ? ", then the app starts again" : ""));
        }
        catch (Exception ex) { log.Write($"could not hand the update to Velopack: {ex.Message}"); }
    }

    public void Dispose() => timer?.Dispose();
}

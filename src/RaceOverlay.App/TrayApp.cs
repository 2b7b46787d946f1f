using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows;
using App.Fuel.Projection;
using PedalOverlay;
using RaceOverlay.Paints;
using RaceOverlay.Race;
using RaceOverlay.Licensing;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Thread = System.Threading.Thread;

namespace RaceOverlay.App;

internal static class TrayApp
{
    /// <summary>
    /// Local\ names are per logon session, so another user's session runs its own instance.
    /// </summary>
    private const string InstanceMutex = @"Local\TrofeoOverlays.SingleInstance";
    private const string OpenSettingsEvent = @"Local\TrofeoOverlays.OpenSettings";
    // Refuse to start while the previous name's app is still running, instead of two of them drawing over each other.
    private const string OldName = "RaceOverlay";
    private const string OldInstanceMutex = @"Local\RaceOverlay.SingleInstance";

    internal const bool PaintsOn = false;

    private static string AppData(string name) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), name);

    /// <summary>Where this run keeps its settings, log, paints and reference audio. RACEOVERLAY_DATA_DIR overrides it.</summary>
    public static string DataDir() =>
        Environment.GetEnvironmentVariable("RACEOVERLAY_DATA_DIR") is { Length: > 0 } forced
            ? forced
            : AppData("TrofeoOverlays");

    /// <summary>Move everything the old name left in AppData to the new folder. Files that already exist in the new folder stay in the old one.</summary>
    internal static void MoveOldData(string from, string to, Log log)
    {
        // No old folder: nothing to move.
        if (!Directory.Exists(from)) return;
        var moved = 0;

        void Merge(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                try
                {
                    // overwrite: false makes an existing target file throw, so the newer copy wins
                    // and the old one stays.
                    File.Move(file, Path.Combine(target, Path.GetFileName(file)), overwrite: false);
                    moved++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log.Write($"kept {file} in the old folder: {ex.Message}"); // the old process may still be writing it
                }
            }
            // Subfolders are merged after the files, depth first.
            foreach (var dir in Directory.GetDirectories(source))
                Merge(dir, Path.Combine(target, Path.GetFileName(dir)));
            // A non-recursive delete fails on a folder still holding files, so kept files are
            // never deleted.
            try { Directory.Delete(source); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } // something left in it; tried again next start
        }

        // A failure outside the per-file catch ends the merge and is logged once.
        try { Merge(from, to); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { log.Error($"moving the old data folder {from}", ex); }

        // The count includes files moved from subfolders.
        if (moved > 0) log.Write($"moved {moved} files from {from} to {to}");
    }

    /// <summary>A settings.json still sitting in the old folder, with none in the new one, is the settings file that could not be moved.</summary>
    internal static bool SettingsStuck(string from, string to) =>
        File.Exists(Path.Combine(from, "settings.json")) && !File.Exists(Path.Combine(to, "settings.json"));

    /// <summary>Lowers the process priority and opts the process into EcoQoS.</summary>
    public static void TuneProcess(Log log)
    {
        // Only the priority is needed; the process object is released at once.
        using (var process = Process.GetCurrentProcess())
            process.PriorityClass = ProcessPriorityClass.BelowNormal;

        // The same bit in both masks claims the control and switches it on.
        var ecoQos = new NativeMethods.PowerThrottlingState
        {
            Version = 1,
            ControlMask = 1, // execution speed
            StateMask = 1
        };
        // Failure is only logged; the app runs on without EcoQoS.
        if (!NativeMethods.SetProcessInformation(
                NativeMethods.GetCurrentProcess(), 4 /* ProcessPowerThrottling */, ref ecoQos,
                (uint)Marshal.SizeOf<NativeMethods.PowerThrottlingState>()))
            log.Write($"EcoQoS opt-in failed, Win32 error {Marshal.GetLastPInvokeError()}");
    }

    public static int Run(bool demo = false, bool firstRun = false)
    {
        // Keeps a name the thread already has.
        Thread.CurrentThread.Name ??= "ui";
        var dataDir = DataDir();
        var log = new Log(dataDir);

        // The settings window of the running instance: pressing the desktop or Start Menu shortcut again must show it instead of starting a second instance.
        using var openSettings = new EventWaitHandle(false, EventResetMode.AutoReset, OpenSettingsEvent);
        using var mutex = new Mutex(initiallyOwned: false, InstanceMutex);
        bool mine;
        // A zero timeout: a second instance finds out at once instead of waiting.
        try { mine = mutex.WaitOne(0); }
        // The previous instance ended without releasing the mutex; it is ours now.
        catch (AbandonedMutexException) { mine = true; }

        // A demo run next to a running app would save this run's settings over the real ones: refuse.
        if (!mine && demo)
        {
            log.Write("--demo while Trofeo Overlays is running: asked the user to quit it first");
            MessageBox.Show("Trofeo Overlays is already running. Quit it from its tray icon first, then start the demo again.",
                "Trofeo Overlays demo", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }
        if (!mine)
        {
            log.Write("already running: asked the running instance to open its settings");
            NativeMethods.AllowSetForegroundWindow(-1); // ASFW_ANY: the second instance is what holds the foreground permission right now
            openSettings.Set();
            return 0;
        }

        // The mutex must be released by the thread that took it; RunInstance runs the app on this
        // same thread.
        try { return RunInstance(dataDir, log, openSettings, demo, firstRun); }
        finally { mutex.ReleaseMutex(); }
    }

    internal static ITelemetrySource Source(bool demo, TimeProvider? clock = null) =>
        demo
            ? new DemoSource(clock) // a self-driving race for --demo: designing widgets needs fields that change while the iRacing sim is not running
            : new LiveSource();

    private static int RunInstance(string dataDir, Log log, EventWaitHandle openSettings, bool demo, bool firstRun)
    {
        log.Write($"Trofeo Overlays starting, pid {Environment.ProcessId}, data dir {dataDir}");
        // The app under its former name must not run alongside this one.
        if (Mutex.TryOpenExisting(OldInstanceMutex, out var oldMutex))
        {
            oldMutex.Dispose();
            log.Write("RaceOverlay.exe (the old version) is running: asked the user to quit it first");
            MessageBox.Show("An older version of Trofeo Overlays is still running. Quit it from its tray icon first, then start Trofeo Overlays again.",
                "Trofeo Overlays", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }

        // Process-wide, and set before the splash or any window is created.
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

        // Before any slow step, so something shows while the app opens.
        using var splash = Splash.Start(log);

        // Only the default folder migrates; with the variable set, the old folder is left alone.
        if (dataDir == AppData("TrofeoOverlays"))
        {
            MoveOldData(AppData(OldName), dataDir, log);
        }
        var settingsStuck = dataDir == AppData("TrofeoOverlays") && SettingsStuck(AppData(OldName), dataDir);
        if (settingsStuck) log.Write("the old settings.json could not be moved, the settings of this run are not saved; the next start tries again");
        if (demo) log.Write("demo mode: a simulated race instead of iRacing");

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            log.Write($"unhandled exception, the app ends: {e.ExceptionObject}");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            log.Error("unobserved task exception", e.Exception);
            // Marked observed once logged.
            e.SetObserved();
        };

        TuneProcess(log);
        if (TesterBuild.LogLine is { } testerLine) log.Write(testerLine);
        if (Edition.Free) log.Write("free edition: the Pro widgets and the customisation are locked");
        var testerExpired = TesterBuild.Expired(DateTime.Now);
        // The demo installs nothing while it runs: a simulated race must not fetch a newer installer behind it.
        using var updater = demo ? null : Updater.Start(log);
        // True means the update is being applied at start, so this run ends. An expired tester
        // build passes a 60 second limit.
        if (updater?.ApplyAtStart(testerExpired ? TimeSpan.FromSeconds(60) : null) == true) return 0;

        if (testerExpired)
        {
            log.Write("tester build expired: told the user and quit");
            updater?.ApplyOnExit(false);
            // The splash is closed first so it does not sit over the message box.
            splash.Dispose();
            MessageBox.Show(TesterBuild.Message(TesterBuild.Expires!.Value), "Trofeo Overlays (Tester)", MessageBoxButton.OK, MessageBoxImage.Information);
            return 1;
        }

        var licence = AssemblyMetadataReader.Required
            ? new LicenceManager(dataDir, PolarApiClient.CreateDefault(), log, null, null)
            : null;
        // The check is waited on for at most two seconds, so startup is not held by the network.
        licence?.WaitForCheck(TimeSpan.FromSeconds(2));
        using var store = new SettingsStore(dataDir, log, settingsStuck);
        using var sound = new CueSound(line => log.Write(line), store.Current.Reference.Volume);
        // Closing the window does not end the app; only Shutdown does, from Quit, restart or
        // QuitWithMessage.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var secrets = new SecretStore(dataDir, log);
        var hub = new EventHub();
        var twitch = ServiceHub.Create(secrets);
        using var streams = new StreamManager(hub, (s, k) => StreamSourceFactory.Build(s, k, twitch), log, null);
        var streamSetup = new StreamGateway(secrets, twitch.Auth, StreamGateway.OpenBrowser);
        var paintRoot = PaintDownloader.DefaultRoot();
        using var server = new HttpPaintServer();
        using var paints = new PaintDownloader(
            server, paintRoot, new PaintState(Path.Combine(dataDir, "paints.json"),
            rel => File.Exists(Path.Combine(paintRoot, rel.Replace('/', Path.DirectorySeparatorChar))), log.Write, null),
            car => TextureReload.Reload(car), PaintDownloader.IsOfficialRunning, log.Write, null, null);
        paints.Apply(store.Current.Paints);
        store.Changed += s => paints.Apply(s.Paints);
        // The author's switch: paints are fed from the live session and the download loop started; a demo run never downloads.
        ITelemetrySource source = PaintsOn && !demo ? new PaintFeedSource(Source(demo), paints) : Source(demo);
        if (PaintsOn && !demo) paints.Start();
        OverlayHost? overlay = null;
        MainWindow? window = null;
        // Shown once by the first window built, then cleared.
        string? installedIn = null; // held back until the window is up
        var editMode = false;
        var restart = false;
        // Open is queued on the dispatcher rather than run inside the menu's click handler.
        using var tray = new Tray(app.Dispatcher, () => app.Dispatcher.BeginInvoke(ShowMainWindow), () => overlay?.ToggleEditMode(),
            app.Shutdown, () => store.Current.Theme, true);
        app.DispatcherUnhandledException += (_, e) =>
        {
            log.Error("exception on the UI thread", e.Exception);
            tray.Note("Something went wrong. Details are in the log.");
            // Marked handled, so the app keeps running after the note.
            e.Handled = true;
        };
        if (store.LoadProblem is { } loadProblem)
            tray.Note(loadProblem);

        // An update notice waits while a race is running.
        var notice = new UpdateNotice(
            () => source.State == SourceState.Connected,
            version => tray.ShowUpdate(version, ShowMainWindow));
        var held = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The timer stays on only while Offer reports a notice waiting, so it stops once the
        // notice shows.
        held.Tick += (_, _) => held.IsEnabled = notice.Offer();

        void RestartForUpdate()
        {
            log.Write($"Restart now: quitting to install update {updater?.Ready?.Version}");
            // Read by ApplyOnExit after app.Run returns.
            restart = true;
            app.Shutdown();
        }

        void QuitWithMessage(string text)
        {
            log.Write($"quitting: {text}");
            // Owned by the window when one is open, so the box sits over it.
            if (window is { } w) MessageBox.Show(w, text, "Trofeo Overlays", MessageBoxButton.OK, MessageBoxImage.Information);
            else MessageBox.Show(text, "Trofeo Overlays", MessageBoxButton.OK, MessageBoxImage.Information);
            app.Shutdown();
        }

        void ShowMainWindow()
        {
            // At most one window; Closed clears the field so the next open builds a new one.
            if (window is null)
            {
                window = new MainWindow(store, demo,
                    () => source.State,
                    () => overlay?.Renders ?? 0L, () => overlay?.ToggleEditMode(),
                    null, streamSetup,
                    () => overlay?.ReferenceStatus ?? ReferenceStatus.None,
                    // The settings sound goes through the same pipeline as the race.
                    o => sound.PlayTest(o),
                    // A demo run never downloads paints, so its window does not show the download status either.
                    () => demo ? "Paints are not downloaded in the demo" : paints.Status.Text,
                    licence,
                    QuitWithMessage,
                    null,
                    () => overlay?.SessionClasses ?? []);
                // Starts in the current mode, which may have changed before the window existed.
                window.SetEditMode(editMode);
                if (updater is not null) window.ShowVersion(updater.Version);
                if (updater?.Ready is { } pending)
                    window.ShowUpdateReady(pending.Version.ToString(), RestartForUpdate); // any update that arrived before the window existed
                if (installedIn is not null) window.ShowInstalled(installedIn);
                installedIn = null;
                window.Closed += (_, _) => window = null;
                window.ContentRendered += (_, _) => splash.Rendered(); // the window is painted: the splash hands over
                window.Show();
            }
            // A minimized window is restored before it is activated.
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }

        void ShowReadyUpdate()
        {
            if (updater?.Ready is not { } ready) return;
            var version = ready.Version.ToString();
            window?.ShowUpdateReady(version, RestartForUpdate);
            held.IsEnabled = notice.Offer(version);
        }

        if (updater is not null)
        {
            // ReadyChanged is marshalled because ShowReadyUpdate touches the window and
            // UpdateNotice wants the UI thread.
            updater.ReadyChanged += () => app.Dispatcher.BeginInvoke(ShowReadyUpdate);
            // An update already ready at start is offered right away, on this thread, which is the
            // UI thread.
            if (updater.Ready is not null) ShowReadyUpdate();
            if (firstRun)
            {
                installedIn = updater.InstallDir;
                log.Write($"first start after Setup: the window says where the app went, installed in {installedIn}");
            }
        }

        void StartOverlay()
        {
            // The early return also keeps the handlers below from being added twice.
            if (overlay is not null) return;
            streams.Apply(Edition.Effective(store.Current), secrets.Current, true);
            store.Changed += s => streams.Apply(Edition.Effective(s), secrets.Current, false);
            secrets.Changed += k => streams.Apply(Edition.Effective(store.Current), k, false);
            var started = new OverlayHost(source,
                s => new WidgetHost(s, Edition.Effective(store.Current), log, null,
                    store.Update, dataDir,
                    demo ? null : RecordingFolders.DefaultFolder, OverlayDependencies.Alternate,
                    demo ? null : new RecordingOptions(true, null, null),
                    hub, sound),
                log,
                tray.Note, true);
            overlay = started;
            // editMode is kept so a window built later starts in the right state.
            started.EditModeChanged += on => app.Dispatcher.BeginInvoke(() =>
            {
                editMode = on;
                tray.SetEditMode(on);
                window?.SetEditMode(on);
            });
            store.Changed += s => started.PostAction(o => o.ApplySettings(Edition.Effective(s)));
        }

        // One decision for the start and every re-check; StartOverlay returns early once the overlays run.
        void CheckLicence()
        {
            // Never null here: CheckLicence is only queued when a licence exists.
            if (licence!.Unlocked) StartOverlay();
            // Whether the overlays run changes which expiry notice is built.
            if (licence.BuildExpiryNotice(overlay is not null) is { } expiryNotice) tray.Note(expiryNotice);
        }

        if (licence is null || licence.Unlocked) StartOverlay();
        else log.Write("no valid licence: the overlays wait, the window opens on the Licence page");

        // The window opens once the splash reports the app ready.
        Action? appReadyCallback = null;
        // Queued, so it runs once app.Run starts the dispatcher; ??= hands AppReady one delegate.
        app.Dispatcher.BeginInvoke(() => splash.AppReady(appReadyCallback ??= () => app.Dispatcher.BeginInvoke(ShowMainWindow)));

        System.Threading.Timer? recheck = null;
        System.Threading.Timer? expiry = null;
        if (licence is not null)
        {
            // Licence events may come from other threads, so the check is queued on the UI thread.
            licence.Changed += _ => app.Dispatcher.BeginInvoke(CheckLicence);
            // Both this and the start above may call StartOverlay; the second call returns early.
            app.Dispatcher.BeginInvoke(CheckLicence);
            // Timer callbacks run on the thread pool; their results reach the UI through
            // licence.Changed.
            recheck = new System.Threading.Timer(_ => licence.RevalidateAsync(), null, TimeSpan.FromHours(12), TimeSpan.FromHours(12));
            expiry = new System.Threading.Timer(_ => licence.RefreshRecord(), null, TimeSpan.FromMinutes(30), TimeSpan.FromMinutes(30));
        }

        try
        {
            // Waiting for a click on the desktop or Start Menu shortcut: open the window instead of a second instance.
            using (new RegisteredWait(openSettings, () => app.Dispatcher.BeginInvoke(ShowMainWindow)))
                app.Run();
        }
        finally
        {
            // The timers stop before the source goes, so no re-check fires during teardown.
            recheck?.Dispose();
            expiry?.Dispose();
            if (overlay is not null) overlay.Dispose(); // the running overlay owns the source
            else source.Dispose();
        }

        // Runs only after the dispatcher has stopped; restart is true only after Restart now.
        updater?.ApplyOnExit(restart);
        log.Write("Trofeo Overlays stopped");
        return 0;
    }

    private sealed class RegisteredWait : IDisposable
    {
        private readonly RegisteredWaitHandle registration;
        public RegisteredWait(WaitHandle handle, Action action) =>
            registration = ThreadPool.RegisterWaitForSingleObject(handle, (_, _) => action(), null, -1, false);
        /// <summary>
        /// A null argument does not wait for a callback still running.
        /// </summary>
        public void Dispose() => registration.Unregister(null);
    }
}

/// <summary>Holds an update notice back while a race runs and shows it once per version.</summary>
internal sealed class UpdateNotice
{
    private readonly Func<bool> racing;
    private readonly Action<string> show;
    private string? waiting;
    private string? shown;

    public UpdateNotice(Func<bool> racing, Action<string> show) { this.racing = racing; this.show = show; }

    /// <summary>Call on the UI thread: every new update, and every time a held-back notice may be due. Returns true when a notice is waiting for the race to end.</summary>
    public bool Offer(string? version = null)
    {
        // A newer version replaces one still waiting.
        if (version is not null) waiting = version;
        // A version already shown is never shown again, and false stops the hold timer.
        if (waiting is null || waiting == shown) return false;
        // True keeps the hold timer running until the race ends.
        if (racing()) return true;
        // shown is set before show runs, so a re-entrant Offer does not show it twice.
        show(shown = waiting); // once per version
        return false;
    }
}

/// <summary>Runs the simulated race, with a fresh one every time the race reports ended.</summary>
internal sealed class DemoSource : ITelemetrySource
{
    private readonly TimeProvider? clock;
    /// <summary>
    /// Both version counters return this, so each new race looks like a new session and a new
    /// layout.
    /// </summary>
    private int runs = 1;
    private SimulatedRace race;
    private bool disposed;

    public TelemetryFrame Frame { get; } = new();

    public DemoSource(TimeProvider? clock = null)
    {
        this.clock = clock;
        race = SimulatedRace.Demo(runs, clock);
        Frame.SetLayout(race.Frame.Vars);
    }

    public SourceState State => disposed ? SourceState.Ended : SourceState.Connected;
    public int TickRate => race.TickRate;
    public SessionInfo Session => race.Session;
    public int SessionVersion => runs;
    public int LayoutVersion => runs;
    public string? LastError => null;
    public WaitHandle? DataReady => null;

    public bool Update()
    {
        if (disposed) return false;
        if (race.State == SourceState.Ended)
        {
            race.Dispose();
            // The ended race is swapped out before this tick, so Update never reads from an ended
            // race.
            race = SimulatedRace.Demo(++runs, clock); // a new session version: the overlay rebinds as it would to a new session
            Frame.SetLayout(race.Frame.Vars);
        }
        // False when the race yields no new data this tick.
        if (!race.Update()) return false;
        // Frame stays the same object for the life of the source; each tick copies the race's row
        // into it.
        race.Frame.rowBuffer.CopyTo(Frame.rowBuffer, 0);
        Frame.Tick = race.Frame.Tick;
        return true;
    }

    public void Dispose()
    {
        // Set first, so State reports Ended and Update stops.
        disposed = true;
        race.Dispose();
    }
}

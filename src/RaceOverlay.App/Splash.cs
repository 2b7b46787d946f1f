using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace RaceOverlay.App;

/// <summary>
/// The brand lockup (SplashArt) in a small borderless window while the app starts. It runs on a UI thread of its own:
/// the app's thread blocks in the update and licence checks, and its dispatcher runs only once the start is done.
/// Nothing here throws into the start; a splash that fails is logged and the app opens without it.
/// </summary>
internal sealed class Splash : IDisposable
{
    private readonly Log log;
    private readonly bool animated = Motion.Enabled;
    private readonly Stopwatch clock = new();
    private readonly object gate = new();
    private Window? window; // set on the splash thread, closed through its dispatcher
    private Dispatcher? ui;
    private Action? ready; // waits for the lockup's sequence to end
    private double shineStop = double.PositiveInfinity;
    private bool failed, closed;

    private Splash(Log log) => this.log = log;

    public static Splash Start(Log log)
    {
        var splash = new Splash(log);
        try
        {
            var thread = new Thread(splash.Run) { Name = "splash", IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch (Exception ex) { splash.Fail(ex); }
        return splash;
    }

    private void Run()
    {
        try
        {
            var art = new SplashArt(SplashArt.Logo.Load(), animated);
            var shown = new Window
            {
                Title = "Trofeo Overlays",
                Content = art,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true, // the art's rounded corners
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true,
                ShowInTaskbar = false,
                ShowActivated = false,
            };
            shown.Closed += (_, _) => Dispatcher.CurrentDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            lock (gate)
            {
                if (closed) return; // the start was over before the splash got here
                (window, ui) = (shown, Dispatcher.CurrentDispatcher);
            }
            CompositionTarget.Rendering += (_, _) => Frame(art);
            clock.Start();
            shown.Show();
            Dispatcher.Run();
        }
        catch (Exception ex) { Fail(ex); }
    }

    // One frame of the lockup; the app's ready waits for the sequence to end, and no sweep starts after it ran.
    private void Frame(SplashArt art)
    {
        double t = clock.Elapsed.TotalSeconds, stop;
        Action? due = null;
        lock (gate)
        {
            if (ready is not null && t >= SplashArt.SequenceEnd(animated))
                (due, ready, shineStop) = (ready, null, t);
            stop = shineStop;
        }
        art.Apply(t, stop);
        due?.Invoke();
    }

    /// <summary>The app is started: runs <paramref name="whenShown"/> once the lockup's sequence has played, at once when it has or the splash failed.</summary>
    public void AppReady(Action whenShown)
    {
        lock (gate)
        {
            double t = clock.Elapsed.TotalSeconds;
            if (!failed && !closed && t < SplashArt.SequenceEnd(animated))
            {
                ready = whenShown;
                return;
            }
            shineStop = t;
        }
        whenShown();
    }

    /// <summary>The settings window is painted: the splash goes. Later calls do nothing.</summary>
    public void Rendered() => Close();

    public void Dispose() => Close();

    private void Close()
    {
        Window? shown;
        Dispatcher? thread;
        lock (gate)
        {
            if (closed) return;
            closed = true;
            (shown, thread, ready) = (window, ui, null);
        }
        try { thread?.BeginInvoke(() => shown!.Close()); }
        catch (Exception ex) { log.Error("closing the splash", ex); }
    }

    private void Fail(Exception ex)
    {
        log.Error("the splash could not show, the app opens without it", ex);
        Action? due;
        lock (gate) (failed, due, ready) = (true, ready, null);
        due?.Invoke();
    }
}

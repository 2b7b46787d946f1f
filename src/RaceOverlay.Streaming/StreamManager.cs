using RaceOverlay.App;

namespace RaceOverlay.Streaming;

/// <summary>
/// Runs the stream sources the settings ask for, each on its own until the settings change what is watched.
/// A change that touches none of it (a colour, a width, a Twitch token, which the Twitch source follows itself)
/// leaves the running sources alone.
/// </summary>
internal sealed class StreamManager(EventHub hub, Func<Settings, Secrets, IReadOnlyList<IStreamSource>> build, Log log, TimeProvider? time) : IDisposable
{
    private static readonly TimeSpan RestartDelay = TimeSpan.FromMinutes(1);

    private readonly object gate = new();
    /// <summary>
    /// A TimeProvider passed in lets the restart pause run on a clock other than the system's.
    /// </summary>
    private readonly TimeProvider clock = time ?? TimeProvider.System;
    private Watched? watched;
    private CancellationTokenSource? running;

    public void Apply(Settings settings, Secrets secrets, bool first)
    {
        var next = new Watched(settings.Streaming, settings.Widgets.Chat.Enabled, settings.Widgets.StreamStats.Enabled,
            settings.StreamStats.Twitch, settings.StreamStats.YouTube, secrets.YouTubeKey);
        lock (gate)
        {
            // The first call always starts the sources; after that they restart only when the
            // Watched record differs from the last one.
            if (!first && next == watched) return;
            watched = next;
            // The old sources are cancelled and the stats cleared before new ones start, so a
            // platform no longer built loses its row.
            Stop();
            hub.Reset();
            running = new CancellationTokenSource();
            var ct = running.Token;
            foreach (var source in build(settings, secrets))
            {
                log.Write($"{source.Platform} stream started");
                // Each source runs on the thread pool with this generation's token; the task is
                // not awaited, so Run must catch its own failures.
                _ = Task.Run(() => Run(source, ct));
            }
        }
    }

    public void Dispose()
    {
        lock (gate) Stop();
    }

    private void Stop()
    {
        running?.Cancel();
        running?.Dispose();
        running = null;
    }

    // A source ends only when cancelled; one that fails is logged and started again after a pause.
    private async Task Run(IStreamSource source, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                await source.RunAsync(hub, ct).ConfigureAwait(false);
                // A source that returns without being cancelled is not started again.
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                log.Error($"{source.Platform} stream failed, starting again in a minute", ex);
            }
            try
            {
                // A cancellation during the pause ends the loop instead of starting the source
                // again.
                await Task.Delay(RestartDelay, clock, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    // what the sources are built from
    private sealed record Watched(StreamingOptions Channels, bool Chat, bool Stats, bool TwitchStats, bool YouTubeStats, string? YouTubeKey);
}

using System.Linq;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Paints;

// A telemetry decorator: passes every call through untouched, noting the session information coming from the inner source.

public sealed class PaintFeedSource(ITelemetrySource inner, PaintDownloader paints)
    : ITelemetrySource
{
    private readonly ITelemetrySource _inner = inner;
    private readonly PaintDownloader _paints = paints;
    private int _sessionVersion = -1;
    /// <summary>
    /// Null so the first Update always counts as a change of state and reports the connection once.
    /// </summary>
    private SourceState? _state;
    private string _offered = "";

    public SourceState State => _inner.State;

    public int TickRate => _inner.TickRate;

    public TelemetryFrame Frame => _inner.Frame;

    public SessionInfo? Session => _inner.Session;

    public int SessionVersion => _inner.SessionVersion;

    public int LayoutVersion => _inner.LayoutVersion;

    public System.Threading.WaitHandle DataReady => _inner.DataReady;

    public string? LastError => _inner.LastError;

    public bool Update()
    {
        bool updated = _inner.Update();
        SourceState state = _inner.State;

        // Any change of connection state starts afresh: the drivers offered belong to that session alone.

        if (state != _state)
        {
            _state = state;
            // Called only when the state changes, not on every tick.
            _paints.Connection(state == SourceState.Connected);

            if (state != SourceState.Connected)
            {
                _offered = "";
                // Cleared so a reconnect offers the drivers again, even unchanged ones.
                _sessionVersion = -1;
            }
        }

        // Note every new parsing of the session info; only a changed driver set is offered again.

        if (state == SourceState.Connected && _inner.SessionVersion != _sessionVersion)
        {
            // Recorded before the session is read, so a version without session info isn't retried
            // until the version moves on.
            _sessionVersion = _inner.SessionVersion;

            if (_inner.Session is { } info)
            {
                PaintSession session = PaintSession.From(info);
                string key = Key(session);

                if (key != _offered)
                {
                    _offered = key;
                    _paints.Offer(session);
                }
            }
        }

        return updated;
    }

    /// <summary>
    /// Car slots and driver order are in the key, so a slot swap or reordering counts as a change.
    /// </summary>
    private static string Key(PaintSession s) => string.Join(
        ";",
        s.SubSessionId, s.SeriesId, s.LeagueId, s.TimeOfDay, s.TeamRacing, s.MyUserId,
        string.Join(
            "|",
            s.Drivers.Select(
                static d =>
                    d.CarIdx + "|" + d.Key
            )
        )
    );

    public void Dispose() => _inner.Dispose();
}

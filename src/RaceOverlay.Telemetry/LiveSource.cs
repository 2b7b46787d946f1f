using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Localization;
using TwitchAuth;
using static TwitchAuth.SpanReader;

namespace RaceOverlay.Telemetry;

/// <summary>
/// Reads iRacing's shared-memory telemetry map. The header names up to four rotating row
/// buffers, each with a tick count; the reader copies the newest row, then re-reads its tick
/// and discards the copy if the writer advanced mid-copy — a torn row is never published.
/// </summary>
public sealed class LiveSource : ITelemetrySource, IDisposable
{
    public const string DefaultMapName = "Local\\IRSDKMemMapFileName";
    public const string DefaultEventName = "Local\\IRSDKDataValidEvent";

    /// <summary>How long the tick may stay unchanged before the mapping is dropped.</summary>
    private static readonly TimeSpan FreshnessLoss = TimeSpan.FromSeconds(10);

    private readonly string mapName, eventName;

    public LiveSource(string mapName = DefaultMapName, string eventName = DefaultEventName,
                      TimeProvider? clock = null)
    {
        this.mapName = mapName;
        this.eventName = eventName;
        this.clock = clock ?? TimeProvider.System;
    }

    public SourceState State { get; private set; } = SourceState.Disconnected;
    public int TickRate { get; private set; }
    public TelemetryFrame Frame { get; } = new();
    public SessionInfo Session { get; private set; }
    public int SessionVersion { get; private set; }
    public int LayoutVersion { get; private set; }
    public WaitHandle? DataReady => ready;
    public string? LastError { get; private set; }

    private readonly TimeProvider clock;
    private MemoryMappedFile? map;
    private MemoryMappedViewAccessor? view;
    private EventWaitHandle? ready;
    /// <summary>
    /// 112 bytes covers every field Parse reads; the last one, buffer 3's offset, ends at 52 + 16*3
    /// + 4 = 104.
    /// </summary>
    private readonly byte[] headerBuf = new byte[112];
    private IrsdkHeader hdr = new();
    private byte[] rowBuf = [];
    /// <summary>
    /// MinValue never equals a real tick, so the first row after an open is always published.
    /// </summary>
    private int lastStart = int.MinValue;
    /// <summary>Session-info update count last read. MinValue = never.</summary>
    private int lastDump = int.MinValue;
    /// <summary>
    /// These are TimeProvider timestamps, not telemetry ticks.
    /// </summary>
    private long nextOpen, lastFresh;
    /// <summary>Tick that went stale; the map isn't reopened until the writer moves past it.</summary>
    private int stalledTick;
    private bool stale;
    private bool disposed;

    /// <summary>Rate-limits manifest opening so an idle launcher isn't hammered 60 times/sec.</summary>
    public bool Update()
    {
        if (disposed)
            return false;
        try
        {
            // Opening happens only while no view is held, and TryOpen is rate-limited.
            if (view == null && !TryOpen())
                return false;
            return Read();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ObjectDisposedException
            or ArgumentException or InvalidDataException)
        {
            Disconnect(Labels.Xz() + e.Message);
            return false;
        }
    }

    public void Dispose()
    {
        // Set first so a later Update returns false instead of reopening the map.
        disposed = true;
        Disconnect(null);
    }

    private bool TryOpen()
    {
        long now = clock.GetTimestamp();
        if (now < nextOpen)
            return false;
        // Timestamp frequency is ticks per second, so open attempts run at most once a second.
        // nextOpen is set before the attempt so failed opens also wait.
        nextOpen = now + clock.TimestampFrequency;

        MemoryMappedFile? mmf = null;
        MemoryMappedViewAccessor? acc = null;
        EventWaitHandle? evt = null;
        try
        {
            mmf = MemoryMappedFile.OpenExisting(mapName, MemoryMappedFileRights.Read);
            acc = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            long cap = acc.Capacity;
            if (cap < headerBuf.Length)
                return Err(Labels.xA());

            acc.ReadArray(0, headerBuf, 0, headerBuf.Length);
            var h = IrsdkHeader.Parse(headerBuf);
            if ((h.status & 1) == 0)
                return false;   // launcher manifest up, sim not connected (yet)
            string? bad = h.Validate(cap, true);
            if (bad != null)
                return Err(bad);

            // Validate has already checked that varHeaderOffset plus this block lies inside the
            // view.
            byte[] raw = new byte[h.varCount * HeaderSize];
            acc.ReadArray(h.varHeaderOffset, raw, 0, raw.Length);

            // Reuse the old table when the layout hasn't changed.
            VarTable table = Frame.Vars.Matches(raw, h.bufLength) ? Frame.Vars : VarTable.Parse(raw, h.bufLength);

            // Still the tick that went stale: wait until the writer publishes a new frame.
            if (stale && h.Newest == stalledTick)
                return false;

            // The event is optional; if it can't be opened, DataReady stays null and the mapping
            // is still used.
            try { evt = EventWaitHandle.OpenExisting(eventName); }
            catch (Exception e) when (e is WaitHandleCannotBeOpenedException or UnauthorizedAccessException or IOException or ArgumentException)
            { evt = null; }

            map = mmf;
            view = acc;
            ready = evt;
            // Ownership has moved to the fields; clearing the locals keeps the finally block from
            // disposing the live handles.
            mmf = null;
            acc = null;
            evt = null;
            hdr = h;

            if (!ReferenceEquals(table, Frame.Vars))
            {
                Frame.SetLayout(table);
                LayoutVersion++;
            }
            if (rowBuf.Length != h.bufLength)
                rowBuf = new byte[h.bufLength];
            TickRate = h.tickRate;
            // Resetting both forces the newest row and the session text to be read fresh after
            // every reopen, even if they match what was seen before.
            lastStart = int.MinValue;
            lastDump = int.MinValue;
            // Restarts the freshness window so a reopen isn't immediately judged stale.
            lastFresh = now;
            State = SourceState.Connected;
            LastError = null;
            return true;
        }
        catch (FileNotFoundException) { return false; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        { return Err(Labels.xa() + e.Message); }
        finally
        {
            evt?.Dispose();
            acc?.Dispose();
            mmf?.Dispose();
        }
    }

    private bool Err(string msg)
    {
        LastError = msg;
        return false;
    }

    private bool Read()
    {
        var acc = view;
        if (acc == null)
            return false;
        // Status is re-read on every poll; when the sim disconnects, the mapping is dropped with
        // no error.
        if ((acc.ReadInt32(4) & 1) == 0)
        {
            Disconnect(null);
            return false;
        }

        // Re-read the dump before the tick check: a change that lands without the tick advancing
        // would otherwise leave Session stale for as long as telemetry stays frozen.
        int dump = acc.ReadInt32(12);
        if (dump != lastDump)
            ReadSession(acc, dump);

        long now = clock.GetTimestamp();
        // Retry once if the writer lapped us mid-copy.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Buffer b's tick count sits at 48 + 16*b, as in IrsdkHeader.Parse; the offsets in hdr
            // come from open time.
            int i = 0, newest = acc.ReadInt32(48);
            for (int b = 1; b < hdr.bufCount; b++)
            {
                int t = acc.ReadInt32(48 + 16 * b);
                if (t > newest) { i = b; newest = t; }
            }
            // Same tick as last published: no new row, only the staleness check.
            if (newest == lastStart)
                return CheckFresh(now);

            acc.ReadArray(hdr.bufOffsets[i], rowBuf, 0, hdr.bufLength);
            // Re-reading the tick after the copy is what detects a torn row.
            if (acc.ReadInt32(48 + 16 * i) != newest)
                continue;   // torn: writer advanced mid-copy

            (Frame.rowBuffer, rowBuf) = (rowBuf, Frame.rowBuffer);
            Frame.Tick = newest;
            lastStart = newest;
            lastFresh = now;
            stale = false;
            return true;
        }
        // Both attempts torn: nothing is published and lastFresh is not advanced; the next Update
        // tries again.
        return false;
    }

    /// <summary>No new tick: once FreshnessLoss has passed without one, drop the mapping.</summary>
    private bool CheckFresh(long now)
    {
        // For example, a tick frozen for 10 s drops the map. stalledTick then blocks TryOpen until
        // Newest moves.
        if (clock.GetElapsedTime(lastFresh, now) >= FreshnessLoss)
        {
            stalledTick = lastStart;
            stale = true;
            Disconnect(Labels.xB());
        }
        return false;
    }

    private void ReadSession(MemoryMappedViewAccessor acc, int dump)
    {
        int len = acc.ReadInt32(16), ofs = acc.ReadInt32(20);
        // The long cast keeps ofs + len from overflowing int before the capacity check.
        if (len < 0 || ofs < 0 || ofs + (long)len > acc.Capacity)
        {
            // Don't wedge on a bad dump: treat it as seen, and retry on the next change.
            lastDump = dump;
            LastError = Labels.xb();
            return;
        }
        if (len == 0)
        {
            lastDump = dump;
            return;
        }
        byte[] buf = new byte[len];
        acc.ReadArray(ofs, buf, 0, len);
        // A new dump landed mid-copy; read it on the next poll.
        if (acc.ReadInt32(12) != dump)
            return;
        lastDump = dump;
        // A leading NUL is treated as no session text, so Session and SessionVersion stay
        // unchanged.
        if (buf[0] == 0)
            return;
        Session = SessionInfo.Parse(buf, dump);
        SessionVersion++;
    }

    private void Disconnect(string? error)
    {
        ready?.Dispose();
        view?.Dispose();
        map?.Dispose();
        ready = null;
        view = null;
        map = null;
        State = SourceState.Disconnected;
        LastError = error;   // Dispose() clears the terminal-failure banner via Disconnect(null)
    }
}

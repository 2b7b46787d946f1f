/*
 * Plays back a captured telemetry file through the same interface the live reader uses. Open
 * sniffs the first eight bytes to pick the container subclass, and that subclass fills
 * Frame.rowBuffer one row at a time through ReadRow. Update either takes one row per call or
 * catches up to wall-clock time at TickRate. Any failed read moves State to Ended, and Update
 * returns false from then on.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.MemoryMappedFiles;
using Localization;

namespace RaceOverlay.Telemetry;

/// <summary>
/// Shared playback engine: walks rows of a captured file at the session rate or as fast as the
/// overlays will draw. Subclasses provide the container parsing and the per-row copy.
/// </summary>
public abstract class PlaybackSource : ITelemetrySource, IDisposable
{
    private readonly Pace pace;
    private readonly TimeProvider clock;
    private long start;
    private bool begun;

    protected PlaybackSource(Pace pace, TimeProvider clock)
    {
        this.pace = pace;
        this.clock = clock ?? TimeProvider.System;
    }

    public SourceState State { get; protected set; } = SourceState.Connected;
    public int TickRate { get; protected set; }
    public TelemetryFrame Frame { get; } = new();
    public SessionInfo Session { get; protected set; }
    public int SessionVersion { get; protected set; }
    public int LayoutVersion { get; protected set; }
    public WaitHandle? DataReady => null;
    public string? LastError { get; protected set; }

    protected long RowIndex { get; set; }

    /// <summary>Opens a file that another process may still be writing.</summary>
    internal static FileStream OpenFileStream(string path, int bufferSize, FileOptions options = FileOptions.None)
    {
        try
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, bufferSize, options);
        }
        catch (IOException e) when ((e.HResult & 0xFFFF) is 32 or 33)
        {
            throw new IOException(Labels.ah() + Path.GetFileName(path) + Labels.xC(), e);
        }
    }

    public static PlaybackSource Open(string path, Pace pace = Pace.Fast, TimeProvider? clock = null)
    {
        Span<byte> magic = stackalloc byte[8];
        int n;
        using (var fs = OpenFileStream(path, 1))
            n = fs.ReadAtLeast(magic, magic.Length, throwOnEndOfStream: false);

        // A file shorter than eight bytes, or one whose header doesn't match Recorder.Magic, is
        // treated as IBT.
        return n != magic.Length || !magic.SequenceEqual(Recorder.Magic)
            ? new IbtSource(path, pace, clock)
            : new RecordingSource(path, pace, clock);
    }

    public bool Update()
    {
        if (State != SourceState.Connected)
            return false;

        if (pace == Pace.Fast)
            return ReadOne();

        long now = clock.GetTimestamp();
        // The clock starts on the first paced Update. At that point elapsed time is zero, so the
        // target is 1 and one row is shown at once.
        if (!begun)
        {
            begun = true;
            start = now;
        }
        // The target is the number of rows due by now. For example, at 60 Hz after 0.5 s it is 0.5
        // × 60 + 1 = 31, so rows up to index 30 are read in this call.
        long target = (long)(clock.GetElapsedTime(start, now).TotalSeconds * TickRate) + 1;
        bool any = false;
        while (RowIndex < target && ReadOne())
            any = true;
        return any;
    }

    public void Dispose()
    {
        // Setting Ended before Close makes any later Update return false instead of reading a
        // closed stream.
        State = SourceState.Ended;
        Close();
    }

    private bool ReadOne()
    {
        bool ok;
        try { ok = ReadRow(); }
        catch (Exception e) when (e is IOException or InvalidDataException or ObjectDisposedException)
        {
            LastError = Labels.xc() + e.Message;
            ok = false;
        }

        // RowIndex counts only rows that were delivered. A failure ends playback for good, because
        // Update checks State first.
        if (ok)
            RowIndex++;
        else
            State = SourceState.Ended;
        return ok;
    }

    /// <summary>Copies the next row into Frame.rowBuffer; returns false at end of data.</summary>
    protected abstract bool ReadRow();
    protected abstract void Close();
}

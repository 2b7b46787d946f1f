using System.Buffers.Binary;
using System.IO.Compression;
using Localization;

namespace RaceOverlay.Telemetry;

/// <summary>
/// A recording made by <see cref="Recorder"/> played back row by row: one gzip stream of
/// chunks in file order (layout and yaml before the rows they describe). Rows are XOR deltas
/// against the previous one, applied onto the frame's row buffer.
/// </summary>
public sealed class RecordingSource : PlaybackSource
{
    private const int MaxChunkLength = 1 << 26; // far above any real yaml, rows or layout

    private readonly GZipStream gz; // not `using` in the constructor: it dies with `file` in Close
    private readonly byte[] head = new byte[1 + 4];
    private byte[] scratch = new byte[4096];

    public RecordingSource(string path, Pace pace = Pace.Fast, TimeProvider? clock = null) : base(pace, clock)
    {
        var file = OpenFileStream(path, 1 << 16, FileOptions.SequentialScan);
        try
        {
            var magic = new byte[Recorder.Magic.Length];
            if (file.ReadAtLeast(magic, magic.Length, false) < magic.Length || !Recorder.Magic.SequenceEqual(magic))
                throw new InvalidDataException(Labels.NotARecording);
            gz = new GZipStream(file, CompressionMode.Decompress);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    protected override bool ReadRow()
    {
        while (true)
        {
            if (!ReadChunk(out var kind, out var length)) return false;
            switch (kind)
            {
                case Recorder.layoutChunkType:
                    if (!Fill(length) || !ApplyLayout(length)) return false;
                    continue;
                case Recorder.sessionChunkType:
                    if (!Fill(length)) return false;
                    if (length >= 4)
                    {
                        Session = SessionInfo.Parse(scratch.AsSpan(4, length - 4), BinaryPrimitives.ReadInt32LittleEndian(scratch));
                        SessionVersion++;
                    }
                    continue;
                case Recorder.rowChunkType:
                    if (length != 4 + Frame.rowBuffer.Length) return Fail(Labels.RecordingBrokenRow);
                    if (!Fill(length)) return false;
                    Frame.Tick = BinaryPrimitives.ReadInt32LittleEndian(scratch);
                    var row = Frame.rowBuffer;
                    for (var i = 0; i < row.Length; i++) row[i] ^= scratch[4 + i];
                    return true;
                default:
                    if (!Skip(length)) return false;
                    continue;
            }
        }
    }

    protected override void Close() => gz.Dispose();

    /// <summary>False at a clean end of the stream, or with <see cref="PlaybackSource.LastError"/> when a chunk is cut off.</summary>
    private bool ReadChunk(out byte kind, out int length)
    {
        kind = 0;
        length = 0;
        var read = gz.ReadAtLeast(head, head.Length, false);
        if (read == 0) return false;
        if (read < head.Length) { LastError = Labels.RecordingCutOff; return false; }
        kind = head[0];
        length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1));
        if (length is < 0 or > MaxChunkLength) { LastError = Labels.RecordingCorrupt; return false; }
        return true;
    }

    /// <summary>The chunk's first <paramref name="length"/> bytes, in a reused buffer.</summary>
    private bool Fill(int length)
    {
        if (scratch.Length < length) scratch = new byte[Math.Max(length, scratch.Length * 2)];
        if (gz.ReadAtLeast(scratch.AsSpan(0, length), length, false) < length) { LastError = Labels.RecordingCutOff; return false; }
        return true;
    }

    private bool Skip(int length)
    {
        while (length > 0)
        {
            var got = gz.Read(scratch, 0, Math.Min(length, scratch.Length));
            if (got <= 0) { LastError = Labels.RecordingCutOff; return false; }
            length -= got;
        }
        return true;
    }

    /// <summary>A layout chunk: tick rate, row length and var count, then the var headers.</summary>
    private bool ApplyLayout(int length)
    {
        if (length < 12) return Fail(Labels.RecordingLayoutTooShort);
        var tickRate = BinaryPrimitives.ReadInt32LittleEndian(scratch);
        var bufLength = BinaryPrimitives.ReadInt32LittleEndian(scratch.AsSpan(4));
        var varCount = BinaryPrimitives.ReadInt32LittleEndian(scratch.AsSpan(8));
        if (varCount < 0 || length != 12L + varCount * 144L) return Fail(Labels.RecordingLayoutMismatch);
        Frame.SetLayout(VarTable.Parse(scratch.AsSpan(12, length - 12), bufLength));
        TickRate = tickRate;
        LayoutVersion++;
        return true;
    }

    /// <summary>A chunk that is wrong and not the end: the rest is unreadable too, so playback stops with the reason.</summary>
    private bool Fail(string reason)
    {
        LastError = Labels.RecordingBrokenAt(reason);
        return false;
    }
}

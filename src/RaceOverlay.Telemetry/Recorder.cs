using System.Buffers.Binary;
using System.IO.Compression;

namespace RaceOverlay.Telemetry;

/// <summary>
/// A session written down, for playback through <see cref="RecordingSource"/>.
///
/// A gzip stream (<see cref="GZipStream"/> with <see cref="CompressionLevel.Fastest"/>) after the
/// <see cref="Magic"/> bytes. Consecutive rows are nearly identical, so each row is written XOR-ed
/// with its predecessor and unchanged fields become zero runs that compress well.
///
/// Chunk stream, in file order (yaml and layout precede the rows they describe):
/// <c>layout</c> = tick rate, row length, var count and the raw var headers; <c>session</c> = update
/// counter + raw yaml; <c>row</c> = tick + the row's XOR delta against the previous written row
/// (a zero row after each layout).
/// </summary>
public sealed class Recorder : IDisposable
{
    internal const byte layoutChunkType = 1;
    internal const byte sessionChunkType = 2;
    internal const byte rowChunkType = 3;

    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);

    public static ReadOnlySpan<byte> Magic => "RORECv1\0"u8;

    private readonly GZipStream gz;
    private readonly TimeProvider clock;
    private long flushedAt;   // last gzip flush
    private int layoutVersion;
    private int yamlVersion;
    private byte[] zero = [], delta = [];

    public Recorder(string path, TimeProvider? clock = null)
    {
        this.clock = clock ?? TimeProvider.System;
        var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        try
        {
            file.Write(Magic);
            gz = new GZipStream(file, CompressionLevel.Fastest);
        }
        catch
        {
            file.Dispose();
            throw;
        }
        flushedAt = this.clock.GetTimestamp();
    }

    public int Rows { get; private set; }

    /// <summary>
    /// Called on every source read. The layout and the session yaml are written when the source's
    /// versions change; a row only when <paramref name="newRow"/> is set and a layout was written.
    /// The stream is flushed at most once per <see cref="FlushInterval"/>.
    /// </summary>
    public void Record(ITelemetrySource source, bool newRow)
    {
        var frame = source.Frame;
        var session = source.Session;
        if (source.LayoutVersion != layoutVersion && frame.Vars.BufLen > 0)
        {
            WriteLayout(source.TickRate, frame.Vars);
            layoutVersion = source.LayoutVersion;
        }
        if (source.SessionVersion != yamlVersion && session is not null)
        {
            WriteYaml(session);
            yamlVersion = source.SessionVersion;
        }
        if (newRow && layoutVersion != 0) WriteRow(frame);
        if (clock.GetElapsedTime(flushedAt) >= FlushInterval)
        {
            gz.Flush();
            flushedAt = clock.GetTimestamp();
        }
    }

    public void Dispose() => gz.Dispose();

    private void WriteLayout(int tickRate, VarTable vars)
    {
        var headers = vars.RawHeaders;
        Span<byte> head = stackalloc byte[1 + 4 + 12];
        head[0] = layoutChunkType;
        BinaryPrimitives.WriteInt32LittleEndian(head[1..], 12 + headers.Length);
        BinaryPrimitives.WriteInt32LittleEndian(head[5..], tickRate);
        BinaryPrimitives.WriteInt32LittleEndian(head[9..], vars.BufLen);
        BinaryPrimitives.WriteInt32LittleEndian(head[13..], vars.Count);
        gz.Write(head);
        gz.Write(headers);
        zero = new byte[vars.BufLen];
        delta = new byte[9 + vars.BufLen];
    }

    private void WriteYaml(SessionInfo session)
    {
        var yaml = session.RawYaml;
        Span<byte> head = stackalloc byte[1 + 4 + 4];
        head[0] = sessionChunkType;
        BinaryPrimitives.WriteInt32LittleEndian(head[1..], 4 + yaml.Length);
        BinaryPrimitives.WriteInt32LittleEndian(head[5..], session.Update);
        gz.Write(head);
        gz.Write(yaml);
    }

    private void WriteRow(TelemetryFrame frame)
    {
        var row = frame.Row;
        if (row.Length != zero.Length) return; // row size differs from the written layout
        delta[0] = rowChunkType;
        BinaryPrimitives.WriteInt32LittleEndian(delta.AsSpan(1), 4 + row.Length);
        BinaryPrimitives.WriteInt32LittleEndian(delta.AsSpan(5), frame.Tick);
        for (var i = 0; i < row.Length; i++) delta[9 + i] = (byte)(row[i] ^ zero[i]);
        row.CopyTo(zero);
        gz.Write(delta);
        Rows++;
    }
}

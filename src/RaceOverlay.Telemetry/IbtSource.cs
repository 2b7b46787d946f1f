using Localization;
using TwitchAuth;

namespace RaceOverlay.Telemetry;

/// <summary>A finished session file on disk, played back row by row.</summary>
public sealed class IbtSource : PlaybackSource
{
    /// <summary>The most of the session yaml that <see cref="ReadSessionInfo"/> reads.</summary>
    private const int MaxDetect = 1 << 16;
    /// <summary>The first read's size; the buffer doubles from there, up to <see cref="MaxDetect"/>.</summary>
    private const int InitialWindow = 8192;

    private readonly FileStream ibtFile;
    private readonly int rowCount;
    private readonly long dataStart;

    public int RecordCount => rowCount;

    internal void SeekRow(int row)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(row);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(row, rowCount);
        ibtFile.Position = dataStart + row * (long)Frame.rowBuffer.Length;
        RowIndex = row;
    }

    /// <summary>
    /// Reads only the session yaml of a file: up to the end of its <c>WeekendInfo</c> block
    /// once that is found, else as much as was read, growing the read window as needed.
    /// </summary>
    internal static SessionInfo ReadSessionInfo(string path)
    {
        using var file = OpenFileStream(path, 0, FileOptions.None);
        var headerBytes = new byte[144];
        if (file.ReadAtLeast(headerBytes, headerBytes.Length, false) < headerBytes.Length)
            throw new InvalidDataException(Labels.FileTruncatedHeader);
        var header = IrsdkHeader.Parse(headerBytes);
        var invalid = header.Validate(file.Length, false);
        if (invalid is not null)
            throw new InvalidDataException(Labels.FileInvalidHeader + invalid);

        var sessionInfoBytes = Math.Min(header.sessionInfoLength, MaxDetect);
        var length = 0;
        var buffer = new byte[Math.Min(sessionInfoBytes, InitialWindow)];
        file.Position = header.sessionInfoOffset;
        while (length < sessionInfoBytes)
        {
            if (length == buffer.Length)
                Array.Resize(ref buffer, Math.Min(sessionInfoBytes, buffer.Length * 2));
            var got = file.Read(buffer, length, buffer.Length - length);
            if (got <= 0) break; // file ended early
            length += got;
            var end = WeekendInfoEnd(buffer.AsSpan(..length));
            if (end >= 0) return SessionInfo.Parse(buffer.AsSpan(..end), header.sessionInfoUpdate);
        }
        return SessionInfo.Parse(buffer.AsSpan(..length), header.sessionInfoUpdate);
    }

    /// <summary>The index of the first top-level line after <c>WeekendInfo:</c>, or <c>-1</c> while that line isn't in the read yet.</summary>
    private static int WeekendInfoEnd(ReadOnlySpan<byte> info)
    {
        var i = info.IndexOf("WeekendInfo:"u8);
        if (i < 0) return -1;
        for (var j = i + 12; j + 1 < info.Length; j++)
        {
            if (info[j] != '\n' || info[j + 1] <= ' ') continue;
            return j + 1;
        }
        return -1; // the line isn't complete yet: read on
    }

    public IbtSource(string path, Pace pace = Pace.Fast, TimeProvider? clock = null) : base(pace, clock)
    {
        ibtFile = OpenFileStream(path, 1 << 20, FileOptions.SequentialScan);
        try
        {
            var fileLength = ibtFile.Length;
            var buffer = new byte[144];
            if (ibtFile.ReadAtLeast(buffer, buffer.Length, false) < buffer.Length)
                throw new InvalidDataException(Labels.FileTruncatedHeader);
            var header = IrsdkHeader.Parse(buffer);
            var invalid = header.Validate(fileLength, false);
            if (invalid is not null)
                throw new InvalidDataException(Labels.FileInvalidHeader + invalid);
            dataStart = header.bufOffsets[0];
            // The writer fills the record count in at shutdown; if it is missing (a session that died), fall back on file size.
            var liveRows = (fileLength - dataStart) / header.bufLength;
            var recordCount = SpanReader.ReadInt32(buffer, 140);
            rowCount = (int)Math.Min(recordCount > 0 && recordCount <= liveRows ? recordCount : liveRows, int.MaxValue);
            var vars = new byte[header.varCount * 144];
            ibtFile.Position = header.varHeaderOffset;
            ibtFile.ReadExactly(vars);
            Frame.SetLayout(VarTable.Parse(vars, header.bufLength));
            LayoutVersion = 1;
            TickRate = header.tickRate;

            var info = new byte[header.sessionInfoLength];
            ibtFile.Position = header.sessionInfoOffset;
            ibtFile.ReadExactly(info);
            if (info.Length > 0 && info[0] != 0)
            {
                Session = SessionInfo.Parse(info, header.sessionInfoUpdate);
                SessionVersion = 1;
            }
            ibtFile.Position = dataStart;
            if (rowCount == 0)
            {
                State = SourceState.Ended;
                LastError = Labels.NoDataRows;
            }
        }
        catch
        {
            ibtFile.Dispose();
            throw;
        }
    }

    protected override bool ReadRow()
    {
        if (RowIndex >= rowCount) return false;
        var row = Frame.rowBuffer;
        if (ibtFile.ReadAtLeast(row, row.Length, false) < row.Length)
        {
            LastError = Labels.FileTruncatedRow;
            return false;
        }
        Frame.Tick = (int)RowIndex;
        return true;
    }

    protected override void Close() => ibtFile.Dispose();
}

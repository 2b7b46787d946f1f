using System.Buffers.Binary;
using System.IO;
using System.Text;
using Localization;
using static TwitchAuth.SpanReader;

namespace RaceOverlay.Telemetry;

public sealed record VarInfo(string Name, VarType Type, int Offset, int Count, string Unit)
{
    public int ElementSize => Type switch
    {
        VarType.Char or VarType.Bool => 1,
        VarType.Double => 8,
        _ => 4,
    };
}

/// <summary>
/// Immutable view of the var-header table.
/// </summary>
public sealed class VarTable
{
    /// <summary>
    /// BufLen 0, so SetLayout with this table gives a zero-length row.
    /// </summary>
    public static readonly VarTable Empty = new([], 0);

    // Built once in the constructor; Vars stays the table order for enumeration.
    private readonly Dictionary<string, VarInfo> byName = new(StringComparer.Ordinal);
    private readonly byte[] raw;

    private VarTable(byte[] raw, int bufLen)
    {
        this.raw = raw;
        BufLen = bufLen;

        var list = new List<VarInfo>(raw.Length / HeaderSize);
        for (int ofs = 0; ofs + HeaderSize <= raw.Length; ofs += HeaderSize)
        {
            var e = raw.AsSpan(ofs, HeaderSize);
            int type = ReadInt32(e, 0);
            int offset = ReadInt32(e, 4);
            int count = ReadInt32(e, 8);
            // Unknown types and zero-count entries are skipped silently. Count still includes
            // them, so it can exceed Vars.Count.
            if (type < 0 || type > (int)VarType.Double || count < 1)
                continue;
            var v = new VarInfo(
                ReadString(e.Slice(16, NameLength), Encoding.ASCII),
                (VarType)type,
                offset,
                count,
                ReadString(e.Slice(UnitOffset, 32), Windows1252Encoding));

            // An offset that runs off the buffer would make every read of this var throw
            // IndexOutOfRangeException/ArgumentOutOfRange on the render thread.
            if (offset < 0 || (long)offset + (long)v.ElementSize * count > bufLen)
                throw new InvalidDataException(Labels.dD() + v.Name + Labels.dd() + bufLen + Labels.dE());

            list.Add(v);
            // For duplicate names, Find returns the first; Vars keeps both.
            byName.TryAdd(v.Name, v);
        }
        Vars = list;
    }

    /// <summary>
    /// Validated against a just-read header block; throws InvalidDataException when it is inconsistent.
    /// </summary>
    public static VarTable Parse(ReadOnlySpan<byte> rawHeaders, int bufLen)
    {
        // A trailing partial header means the block was misread, so it is rejected.
        if (bufLen < 0 || rawHeaders.Length % HeaderSize != 0)
            throw new InvalidDataException(Labels.de());
        // ToArray copies, so the table never aliases the caller's buffer.
        return new VarTable(rawHeaders.ToArray(), bufLen);
    }

    public int BufLen { get; }
    public int Count => raw.Length / HeaderSize;
    public IReadOnlyList<VarInfo> Vars { get; }
    public ReadOnlySpan<byte> RawHeaders => raw;

    public VarInfo? Find(string name) => byName.TryGetValue(name, out var v) ? v : null;

    /// <summary>Does this just-read header block match this table?</summary>
    public bool Matches(ReadOnlySpan<byte> rawHeaders, int bufLen) =>
        bufLen == BufLen && rawHeaders.SequenceEqual(raw);
}

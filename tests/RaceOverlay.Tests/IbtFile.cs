/*
 * Builds a telemetry recording in memory and writes it out in one pass. Var calls lay the channels
 * out back to back in a row and fix the row length. Row calls encode one sample per call at those
 * offsets. Write then places the main header, one 144-byte header per channel, the session text
 * and the rows one after another, each at an offset stored in the header. TempDir gives each test
 * a folder that is deleted with all its contents on Dispose.
 */
using System.Buffers.Binary;
using System.Text;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Tests;

/// <summary>Writes a small iRacing .ibt file from the irsdk layout: a 144-byte header, the var
/// headers, the session yaml, then the rows.</summary>
internal sealed class IbtFile
{
    private readonly List<(string Name, VarType Type, int Offset, int Count, string Unit)> vars = [];
    private readonly List<byte[]> rows = [];
    private int rowLength;

    public string Yaml { get; set; } = "";
    public int TickRate { get; set; } = 60;

    public IbtFile Var(string name, VarType type, int count = 1, string unit = "")
    {
        // The new channel starts where the row currently ends. For example, a Double SessionTime
        // takes bytes 0–7 and a following SessionFlags bit field takes 8–11, giving a 12-byte row.
        vars.Add((name, type, rowLength, count, unit));
        rowLength += (type is VarType.Char or VarType.Bool ? 1 : type == VarType.Double ? 8 : 4) * count;
        return this;
    }

    /// <summary>A row with the named vars set, element by element; the rest stay zero.</summary>
    public IbtFile Row(params (string Name, double[] Values)[] values)
    {
        // The array takes the row length at this moment, so all channels are declared before the
        // first row.
        var row = new byte[rowLength];
        foreach (var (name, items) in values)
        {
            // Throws if the name was never declared or was declared twice.
            var v = vars.Single(v => v.Name == name);
            for (int i = 0; i < items.Length; i++)
            {
                var at = row.AsSpan(v.Offset + i * (v.Type is VarType.Char or VarType.Bool ? 1 : v.Type == VarType.Double ? 8 : 4));
                switch (v.Type)
                {
                    case VarType.Char or VarType.Bool: at[0] = (byte)items[i]; break;
                    case VarType.Float: BinaryPrimitives.WriteSingleLittleEndian(at, (float)items[i]); break;
                    case VarType.Double: BinaryPrimitives.WriteDoubleLittleEndian(at, items[i]); break;
                    // Int and bit-field values are cast to int, so fractions are dropped.
                    default: BinaryPrimitives.WriteInt32LittleEndian(at, (int)items[i]); break;
                }
            }
        }
        rows.Add(row);
        return this;
    }

    public string Write(string path)
    {
        var yaml = Encoding.Latin1.GetBytes(Yaml);
        // With two channels and 100 bytes of session text, the channel headers sit at 144, the
        // text at 432 and the rows at 532.
        int varsAt = 144, yamlAt = varsAt + 144 * vars.Count, dataAt = yamlAt + yaml.Length;
        var file = new byte[dataAt + rowLength * rows.Count];
        var s = file.AsSpan();
        int[] header = [2, 1, TickRate, 1, yaml.Length, yamlAt, vars.Count, varsAt, 1, rowLength];
        for (int i = 0; i < header.Length; i++)
            BinaryPrimitives.WriteInt32LittleEndian(s[(4 * i)..], header[i]);
        // The row data offset and the row count go at the fixed header positions 52 and 140,
        // outside the consecutive fields above.
        BinaryPrimitives.WriteInt32LittleEndian(s[52..], dataAt);
        BinaryPrimitives.WriteInt32LittleEndian(s[140..], rows.Count);
        for (int i = 0; i < vars.Count; i++)
        {
            var h = s.Slice(varsAt + 144 * i, 144);
            BinaryPrimitives.WriteInt32LittleEndian(h, (int)vars[i].Type);
            BinaryPrimitives.WriteInt32LittleEndian(h[4..], vars[i].Offset);
            BinaryPrimitives.WriteInt32LittleEndian(h[8..], vars[i].Count);
            // The name fills bytes 16 to 111 and the unit bytes 112 to 143; unused bytes stay
            // zero.
            Encoding.ASCII.GetBytes(vars[i].Name).CopyTo(h[16..]);
            Encoding.ASCII.GetBytes(vars[i].Unit).CopyTo(h[112..]);
        }
        yaml.CopyTo(s[yamlAt..]);
        for (int r = 0; r < rows.Count; r++)
            rows[r].CopyTo(s[(dataAt + r * rowLength)..]);
        File.WriteAllBytes(path, file);
        return path;
    }
}

/// <summary>A folder of its own for each test, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("raceoverlay-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

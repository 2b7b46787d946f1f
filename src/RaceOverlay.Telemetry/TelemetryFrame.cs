using System.Buffers.Binary;
using Localization;

namespace RaceOverlay.Telemetry;

/// <summary>
/// One immutable sample. Owned by the reader thread; overlays read it during Draw().
/// The row buffer is a reference the reader swaps for its alternate, so nobody copies per tick.
/// </summary>
public sealed class TelemetryFrame
{
    /// <summary>
    /// Swapped with the live reader's scratch buffer rather than copied.
    /// </summary>
    internal byte[] rowBuffer = [];

    public int Tick { get; internal set; }

    public VarTable Vars { get; private set; } = VarTable.Empty;

    /// <summary>Valid until the next Update(); the buffer is the reader's double-buffer.</summary>
    public ReadOnlySpan<byte> Row => rowBuffer;

    internal void SetLayout(VarTable table)
    {
        Vars = table;
        // The old buffer may still be the previous frame's Row span; never resize it in place.
        rowBuffer = new byte[table.BufLen];
    }

    public double GetDouble(VarInfo v, int index = 0)
    {
        // The span runs from the slot to the end of the row; each reader takes only the type's
        // width.
        var b = rowBuffer.AsSpan(Slot(v, index));
        return v.Type switch
        {
            VarType.Char => b[0],
            VarType.Bool => b[0] != 0 ? 1.0 : 0.0,
            VarType.Float => BinaryPrimitives.ReadSingleLittleEndian(b),
            VarType.Double => BinaryPrimitives.ReadDoubleLittleEndian(b),
            _ => BinaryPrimitives.ReadInt32LittleEndian(b),
        };
    }

    /// <summary>
    /// Narrows from double, so Double vars lose precision here.
    /// </summary>
    public float GetFloat(VarInfo v, int index = 0) => (float)GetDouble(v, index);

    public int GetInt(VarInfo v, int index = 0)
    {
        var b = rowBuffer.AsSpan(Slot(v, index));
        return v.Type switch
        {
            VarType.Char => b[0],
            VarType.Bool => b[0] != 0 ? 1 : 0,
            VarType.Float => (int)BinaryPrimitives.ReadSingleLittleEndian(b),
            VarType.Double => (int)BinaryPrimitives.ReadDoubleLittleEndian(b),
            _ => BinaryPrimitives.ReadInt32LittleEndian(b),
        };
    }

    public bool GetBool(VarInfo v, int index = 0) => GetDouble(v, index) != 0;

    /// <summary>
    /// Bounds-checked slot in the row buffer. A stale VarInfo from another telemetry source
    /// could otherwise index past this frame's buffer.
    /// </summary>
    private int Slot(VarInfo v, int index)
    {
        // The uint cast rejects a negative index in the same comparison.
        if ((uint)index >= (uint)v.Count)
            throw new ArgumentOutOfRangeException(Labels.dF(), index, Labels.df());
        int ofs = v.Offset + index * v.ElementSize;
        if (ofs < 0 || ofs + v.ElementSize > rowBuffer.Length)
            throw new ArgumentOutOfRangeException(Labels.dG(), v.Name, Labels.dg());
        return ofs;
    }
}

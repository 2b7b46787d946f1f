/*
 * Holds the fixed-position fields of the shared-memory header, read from a byte span that is at
 * least 104 bytes long. Parse copies every field, including all four buffer descriptors, whatever
 * bufCount says. Validate then checks the values against the mapped capacity before any offset is
 * used. Newest finds the latest tick among the bufCount buffers in use.
 */
using Localization;
using static TwitchAuth.SpanReader;

namespace TwitchAuth;

/// <summary>Shared-memory header: status, rates, session info and up to four rotating row buffers.</summary>
internal sealed class IrsdkHeader
{
    public int status;
    public int tickRate;
    public int sessionInfoUpdate;
    public int sessionInfoLength;
    public int sessionInfoOffset;
    public int varCount;
    public int varHeaderOffset;
    public int bufCount;
    public int bufLength;
    /// <summary>
    /// Four slots are always kept. Only the first bufCount of them are meaningful after Validate
    /// passes.
    /// </summary>
    public readonly int[] tickCounts = new int[4];
    public readonly int[] bufOffsets = new int[4];

    public static IrsdkHeader Parse(ReadOnlySpan<byte> s)
    {
        var h = new IrsdkHeader
        {
            status = ReadInt32(s, 4),
            tickRate = ReadInt32(s, 8),
            sessionInfoUpdate = ReadInt32(s, 12),
            sessionInfoLength = ReadInt32(s, 16),
            sessionInfoOffset = ReadInt32(s, 20),
            varCount = ReadInt32(s, 24),
            varHeaderOffset = ReadInt32(s, 28),
            bufCount = ReadInt32(s, 32),
            bufLength = ReadInt32(s, 36),
        };
        // Each buffer descriptor takes 16 bytes starting at 48, with the tick count at +0 and the
        // data offset at +4.
        for (int i = 0; i < 4; i++)
        {
            h.tickCounts[i] = ReadInt32(s, 48 + 16 * i);
            h.bufOffsets[i] = ReadInt32(s, 52 + 16 * i);
        }
        return h;
    }

    /// <summary>Highest tick count among the buffers in use.</summary>
    public int Newest
    {
        get
        {
            int newest = tickCounts[0];
            // If bufCount is below 2, the loop doesn't run and tickCounts[0] is returned.
            for (int i = 1; i < bufCount; i++)
                newest = Math.Max(newest, tickCounts[i]);
            return newest;
        }
    }

    /// <summary>Returns an error message when the header doesn't fit in <paramref name="capacity"/> bytes, else null.</summary>
    public string? Validate(long capacity, bool allBuffers)
    {
        // The checks run in order, and only the first failure is reported.
        if (tickRate < 1 || tickRate > 10000)
            return Labels.dH() + tickRate;
        if (bufCount < 1 || bufCount > 4)
            return Labels.dh() + bufCount;
        if (bufLength < 1 || bufLength > MaxBufferSize)
            return Labels.dI() + bufLength;
        // The long multiply keeps a large varCount from overflowing past the capacity check.
        if (varCount < 0 || varHeaderOffset < 0 || varHeaderOffset + varCount * (long)HeaderSize > capacity)
            return Labels.di();
        if (sessionInfoLength < 0 || sessionInfoOffset < 0 || (long)sessionInfoOffset + sessionInfoLength > capacity)
            return Labels.dJ();
        // When allBuffers is false, only buffer 0 is checked, and only that its start lies within
        // capacity. When it is true, each buffer must fit whole. For example, with capacity 1000,
        // bufLength 400 and offset 700, the end reaches 1100, so that buffer fails.
        for (int i = 0; i < (allBuffers ? bufCount : 1); i++)
        {
            if (bufOffsets[i] < 0 || bufOffsets[i] + (allBuffers ? bufLength : 0L) > capacity)
                return Labels.dj() + i + Labels.dK();
        }
        return null;
    }
}

using System.Buffers.Binary;
using System.Text;

namespace TwitchAuth;

/// <summary>Binary layout constants shared by IBT and the shared-memory header.</summary>
internal static class SpanReader
{
    public const int UnitOffset = 112;
    public const int NameLength = 32;
    /// <summary>irsdk_varHeader: type@0, offset@4, count@8, name[32]@16, desc[64]@48, unit[32]@112.</summary>
    public const int HeaderSize = 144;
    /// <summary>
    /// 4194304 bytes, 4 MiB, caps a single row.
    /// </summary>
    public const int MaxBufferSize = 4194304;

    public static int ReadInt32(ReadOnlySpan<byte> s, int ofs) => BinaryPrimitives.ReadInt32LittleEndian(s[ofs..]);

    /// <summary>NUL-terminated fixed-width field → string.</summary>
    public static string ReadString(ReadOnlySpan<byte> s, Encoding enc)
    {
        // With no NUL, the whole fixed-width field is used.
        int z = s.IndexOf((byte)0);
        return enc.GetString(z < 0 ? s : s.Slice(0, z));
    }

    /// <summary>
    /// Taken from the provider directly, so code page 1252 works without registering the provider
    /// globally.
    /// </summary>
    public static readonly Encoding Windows1252Encoding = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
}

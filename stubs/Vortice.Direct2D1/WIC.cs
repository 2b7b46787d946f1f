// Stand-in for Vortice's WIC bindings (no registry serves them): only the members the program calls, drawing
// nothing. It reads a PNG's size and no pixels (any other file is a format it has no decoder for), and what it
// encodes is a blank (transparent) PNG of the frame's size.
using System.Buffers.Binary;
using System.IO.Compression;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Vortice.WIC;

public class IWICImagingFactory : IDisposable
{
    public IWICBitmapDecoder CreateDecoderFromStream(Stream stream, DecodeOptions metadataOptions) => new(stream);

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess, DecodeOptions metadataOptions)
    {
        using var stream = new FileStream(fileName, FileMode.Open, desiredAccess);
        return new(stream);
    }

    public IWICFormatConverter CreateFormatConverter() => new();

    public IWICBitmapScaler CreateBitmapScaler() => new();

    /// <summary>
    /// The container format is ignored, and a frame always commits as PNG. WIC builds an encoder
    /// for the requested format.
    /// </summary>
    public IWICBitmapEncoder CreateEncoder(Guid containerFormat, Stream stream, BitmapEncoderCacheOption cacheOption) => new(stream);

    public void Dispose() { }
}

public class IWICImagingFactory2 : IWICImagingFactory
{
    public IWICImageEncoder CreateImageEncoder(ID2D1Device device) => new();
}

public class IWICBitmapSource : IDisposable
{
    public SizeI Size { get; internal set; }

    public void Dispose() { }
}

public class IWICBitmapDecoder : IDisposable
{
    private readonly SizeI size;

    // The PNG signature, then the IHDR chunk whose data opens with the width and height.
    internal IWICBitmapDecoder(Stream stream)
    {
        Span<byte> head = stackalloc byte[24];
        if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length
            || !head[..8].SequenceEqual(IWICBitmapFrameEncode.Signature) || !head[12..16].SequenceEqual("IHDR"u8))
            new Result(0x88982F50u).CheckError(); // WINCODEC_ERR_COMPONENTNOTFOUND: no decoder for this file
        size = new(BinaryPrimitives.ReadInt32BigEndian(head[16..]), BinaryPrimitives.ReadInt32BigEndian(head[20..]));
    }

    public IWICBitmapFrameDecode GetFrame(uint index) => new() { Size = size };

    public void Dispose() { }
}

public class IWICBitmapFrameDecode : IWICBitmapSource;

public class IWICFormatConverter : IWICBitmapSource
{
    /// <summary>
    /// Only the size is carried over and the target format is ignored. WIC converts the pixels to
    /// the requested format.
    /// </summary>
    public Result Initialize(IWICBitmapSource source, Guid dstFormat)
    {
        Size = source.Size;
        return Result.Ok;
    }
}

public class IWICBitmapScaler : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, uint width, uint height, BitmapInterpolationMode mode) => Size = new((int)width, (int)height);
}

public class IWICPropertyBag2 : IDisposable
{
    public void Dispose() { }
}

public class IWICBitmapEncoder(Stream stream) : IDisposable
{
    public IWICBitmapFrameEncode CreateNewFrame(out IWICPropertyBag2? encoderOptions)
    {
        encoderOptions = new();
        return new(stream);
    }

    public void Commit() => stream.Flush();

    public void Dispose() { }
}

public class IWICBitmapFrameEncode(Stream stream) : IDisposable
{
    internal static ReadOnlySpan<byte> Signature => [137, 80, 78, 71, 13, 10, 26, 10];

    internal SizeI Size;

    public Result Initialize(IWICPropertyBag2? encoderOptions) => Result.Ok;

    public void SetSize(uint width, uint height) => Size = new((int)width, (int)height);

    public void SetPixelFormat(Guid pixelFormat) { }

    public void WriteSource(IWICBitmapSource source)
    {
        if (Size.Width == 0) Size = source.Size;
    }

    // A blank 8-bit RGBA PNG: each row is a filter byte and zeroed pixels.
    public void Commit()
    {
        stream.Write(Signature);
        Span<byte> header = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, Size.Width);
        BinaryPrimitives.WriteInt32BigEndian(header[4..], Size.Height);
        header[8] = 8;
        header[9] = 6;
        WriteChunk("IHDR"u8, header);
        var data = new MemoryStream();
        using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(new byte[(Size.Width * 4 + 1) * Size.Height]);
        WriteChunk("IDAT"u8, data.ToArray());
        WriteChunk("IEND"u8, []);
    }

    private void WriteChunk(ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(word, data.Length);
        stream.Write(word);
        stream.Write(type);
        stream.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(word, ~Crc(Crc(~0u, type), data));
        stream.Write(word);
    }

    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
        }

        return crc;
    }

    public void Dispose() { }
}

public class IWICImageEncoder : IDisposable
{
    public Result WriteFrame(ID2D1Image image, IWICBitmapFrameEncode frameEncode, WICImageParameters imageParameters)
    {
        // Only the frame size is set and no pixels are rendered. WIC draws the Direct2D image into
        // the frame.
        frameEncode.SetSize(imageParameters.PixelWidth, imageParameters.PixelHeight);
        return Result.Ok;
    }

    public void Dispose() { }
}

public struct WICImageParameters
{
    public DCommon.PixelFormat PixelFormat;
    public float DpiX, DpiY;
    public uint PixelWidth, PixelHeight;
}

public static class PixelFormat
{
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}

public static class ContainerFormat
{
    public static readonly Guid Png = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
}

// The enums carry WIC's own numbers; only the values the program names are listed.
public enum DecodeOptions { CacheOnDemand = 0 }

public enum BitmapEncoderCacheOption { NoCache = 2 }

public enum BitmapInterpolationMode { Fant = 3 }

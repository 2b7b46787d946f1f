// Stand-in for Vortice's Direct2D1 bindings (no registry serves them): only the members the program calls,
// drawing nothing. Factories and creators hand back live objects, bitmaps keep their size, and a CPU-readable
// bitmap maps to real memory of that size.
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public static class D2D1
{
    /// <summary>
    /// The factory type is ignored here and a plain object comes back; Vortice creates a native
    /// Direct2D factory with the requested threading model.
    /// </summary>
    public static T D2D1CreateFactory<T>(FactoryType factoryType) where T : ID2D1Factory1 => (T)new ID2D1Factory1();
}

public static class ResultCode
{
    // D2DERR_RECREATE_TARGET: the device was lost and the target must be made again.
    public static readonly Result RecreateTarget = new(0x8899000Cu);
}

public class ID2D1Resource : IDisposable
{
    /// <summary>
    /// Dispose does nothing in this stub; in Vortice it releases the COM reference.
    /// </summary>
    public void Dispose() { }
}

public class ID2D1Factory1 : IDisposable
{
    public ID2D1StrokeStyle CreateStrokeStyle(StrokeStyleProperties properties, float[]? dashes = null) => new();

    public ID2D1PathGeometry1 CreatePathGeometry() => new();

    public ID2D1Geometry CreateRoundedRectangleGeometry(RoundedRectangle roundedRectangle) => new();

    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => new();

    public void Dispose() { }
}

public class ID2D1Device : ID2D1Resource
{
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => new();
}

public class ID2D1RenderTarget : ID2D1Resource
{
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;

    public void BeginDraw() { }

    /// <summary>
    /// EndDraw always returns Ok here. Real Direct2D can return D2DERR_RECREATE_TARGET after device
    /// loss, so the code paths that handle that result never run against this stub.
    /// </summary>
    public Result EndDraw() => Result.Ok;

    public void Clear(Color4? clearColor) { }

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => new() { Color = color };

    public ID2D1GradientStopCollection CreateGradientStopCollection(GradientStop[] gradientStops) => new();

    public ID2D1LinearGradientBrush CreateLinearGradientBrush(LinearGradientBrushProperties properties, ID2D1GradientStopCollection stops) =>
        new() { StartPoint = properties.StartPoint, EndPoint = properties.EndPoint };

    public ID2D1RadialGradientBrush CreateRadialGradientBrush(RadialGradientBrushProperties properties, ID2D1GradientStopCollection stops) => new();

    public void DrawBitmap(ID2D1Bitmap bitmap, float opacity = 1f, BitmapInterpolationMode interpolationMode = BitmapInterpolationMode.Linear) { }

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF? destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode,
        RawRectF? sourceRectangle = null) { }

    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth) { }

    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) { }

    public void DrawLine(Vector2 point0, Vector2 point1, ID2D1Brush brush, float strokeWidth = 1f, ID2D1StrokeStyle? strokeStyle = null) { }

    public void FillRectangle(in Rect rect, ID2D1Brush brush) { }

    public void FillRectangle(RawRectF rect, ID2D1Brush brush) { }

    public void DrawRectangle(RawRectF rect, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle = null) { }

    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) { }

    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth) { }

    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) { }

    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle? strokeStyle) { }

    public void DrawTextLayout(Vector2 origin, DirectWrite.IDWriteTextLayout textLayout, ID2D1Brush defaultFillBrush) { }

    public void PushAxisAlignedClip(RawRectF clipRect, AntialiasMode antialiasMode) { }

    public void PopAxisAlignedClip() { }
}

public class ID2D1DeviceContext : ID2D1RenderTarget
{
    public ID2D1Image? Target { get; set; }

    /// <summary>
    /// The source data and pitch are ignored, so the bitmap starts blank. Direct2D copies the given
    /// pixels into the new bitmap.
    /// </summary>
    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties) => new(size, bitmapProperties);

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties) =>
        new(new SizeI((int)surface.Description.Width, (int)surface.Description.Height), bitmapProperties);

    public ID2D1Bitmap1 CreateBitmapFromWicBitmap(WIC.IWICBitmapSource wicBitmapSource, BitmapProperties1 bitmapProperties) =>
        new(wicBitmapSource.Size, bitmapProperties);

    public ID2D1BitmapBrush1 CreateBitmapBrush(ID2D1Bitmap bitmap, BitmapBrushProperties1 bitmapBrushProperties, BrushProperties? brushProperties) =>
        new();

    public void DrawBitmap(ID2D1Bitmap bitmap, RawRectF? destinationRectangle, float opacity, InterpolationMode interpolationMode,
        RawRectF? sourceRectangle, Matrix4x4? perspectiveTransform) { }

    public void PushLayer(LayerParameters1 layerParameters, ID2D1Layer? layer) { }

    public void PopLayer() { }
}

public class ID2D1Image : ID2D1Resource;

public class ID2D1Bitmap(SizeI pixelSize, float dpiX, float dpiY) : ID2D1Image
{
    public SizeI PixelSize { get; } = pixelSize;

    // In device-independent pixels, as Direct2D gives it.
    public Size Size => new(PixelSize.Width * 96f / dpiX, PixelSize.Height * 96f / dpiY);

    /// <summary>
    /// Nothing is copied and Ok is always returned. Direct2D copies the other bitmap's pixels.
    /// </summary>
    public Result CopyFromBitmap(ID2D1Bitmap bitmap) => Result.Ok;
}

public class ID2D1Bitmap1(SizeI pixelSize, BitmapProperties1 properties) : ID2D1Bitmap(pixelSize, properties.DpiX, properties.DpiY)
{
    private byte[]? pixels;

    // Only a CPU-readable bitmap maps; its memory is blank, as nothing is drawn into it.
    public MappedRect Map(MapOptions options)
    {
        if ((properties.BitmapOptions & BitmapOptions.CpuRead) == 0)
            Result.InvalidArg.CheckError();
        // The pitch here is exactly width times 4. Direct2D may return a larger, padded pitch, so
        // callers must step rows by the returned Pitch.
        uint pitch = (uint)PixelSize.Width * 4;
        pixels ??= GC.AllocateArray<byte>((int)pitch * PixelSize.Height, pinned: true);
        return new MappedRect { Pitch = pitch, Bits = Marshal.UnsafeAddrOfPinnedArrayElement(pixels, 0) };
    }

    public void Unmap() { }
}

public class ID2D1Brush : ID2D1Resource
{
    public Matrix3x2 Transform { get; set; } = Matrix3x2.Identity;
}

public class ID2D1SolidColorBrush : ID2D1Brush
{
    public Color4 Color { get; set; }
}

public class ID2D1LinearGradientBrush : ID2D1Brush
{
    public Vector2 StartPoint { get; set; }

    public Vector2 EndPoint { get; set; }
}

public class ID2D1RadialGradientBrush : ID2D1Brush;

public class ID2D1BitmapBrush1 : ID2D1Brush;

public class ID2D1GradientStopCollection : ID2D1Resource;

public class ID2D1StrokeStyle : ID2D1Resource;

public class ID2D1Layer : ID2D1Resource;

public class ID2D1Geometry : ID2D1Resource
{
    /// <summary>
    /// No geometry is written to the sink. Direct2D writes the combined outline there.
    /// </summary>
    public void CombineWithGeometry(ID2D1Geometry inputGeometry, CombineMode combineMode, float flatteningTolerance, ID2D1GeometrySink geometrySink) { }
}

public class ID2D1PathGeometry : ID2D1Geometry
{
    /// <summary>
    /// A new sink is returned on every call. Direct2D lets a path geometry be opened only once and
    /// fails on a second Open.
    /// </summary>
    public ID2D1GeometrySink Open() => new();
}

public class ID2D1PathGeometry1 : ID2D1PathGeometry;

public class ID2D1GeometrySink : IDisposable
{
    public void SetFillMode(FillMode fillMode) { }

    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) { }

    public void AddLine(Vector2 point) { }

    public void AddBezier(BezierSegment bezier) { }

    public void AddArc(ArcSegment arc) { }

    public void EndFigure(FigureEnd figureEnd) { }

    public void Close() { }

    public void Dispose() { }
}

public struct GradientStop(float position, in Color4 color)
{
    public float Position = position;
    public Color4 Color = color;
}

public struct LinearGradientBrushProperties(in Vector2 startPoint, in Vector2 endPoint)
{
    public Vector2 StartPoint = startPoint;
    public Vector2 EndPoint = endPoint;
}

public struct RadialGradientBrushProperties(Vector2 center, Vector2 gradientOriginOffset, float radiusX, float radiusY)
{
    public Vector2 Center = center;
    public Vector2 GradientOriginOffset = gradientOriginOffset;
    public float RadiusX = radiusX;
    public float RadiusY = radiusY;
}

public struct RoundedRectangle(RawRectF rect, float radiusX, float radiusY)
{
    public RawRectF Rect = rect;
    public float RadiusX = radiusX;
    public float RadiusY = radiusY;
}

public struct Ellipse(in Vector2 point, float radiusX, float radiusY)
{
    public Vector2 Point = point;
    public float RadiusX = radiusX;
    public float RadiusY = radiusY;
}

public struct BezierSegment(Vector2 point1, Vector2 point2, Vector2 point3)
{
    public Vector2 Point1 = point1;
    public Vector2 Point2 = point2;
    public Vector2 Point3 = point3;
}

public struct ArcSegment(Vector2 point, Size size, float rotationAngle, SweepDirection sweepDirection, ArcSize arcSize)
{
    public Vector2 Point = point;
    public Size Size = size;
    public float RotationAngle = rotationAngle;
    public SweepDirection SweepDirection = sweepDirection;
    public ArcSize ArcSize = arcSize;
}

public struct BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions = BitmapOptions.None)
{
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX;
    public float DpiY = dpiY;
    public BitmapOptions BitmapOptions = bitmapOptions;
}

public struct BitmapBrushProperties1(ExtendMode extendModeX, ExtendMode extendModeY, InterpolationMode interpolationMode)
{
    public ExtendMode ExtendModeX = extendModeX;
    public ExtendMode ExtendModeY = extendModeY;
    public InterpolationMode InterpolationMode = interpolationMode;
}

public struct BrushProperties;

public struct StrokeStyleProperties
{
    public CapStyle StartCap, EndCap, DashCap;
    public LineJoin LineJoin;
    public float MiterLimit;
    public DashStyle DashStyle;
}

public struct LayerParameters1
{
    public RawRectF ContentBounds;
    public Matrix3x2 MaskTransform;
    public float Opacity;
}

public struct MappedRect
{
    public uint Pitch;
    public nint Bits;
}

// The enums carry Direct2D's own numbers; only the values the program names are listed.
public enum FactoryType { MultiThreaded = 1 }

public enum DeviceContextOptions { None = 0 }

[Flags]
public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4 }

public enum MapOptions { Read = 1 }

public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }

public enum InterpolationMode { HighQualityCubic = 5 }

public enum AntialiasMode { Aliased = 1 }

public enum ExtendMode { Clamp = 0 }

public enum CapStyle { Round = 2 }

public enum LineJoin { Round = 2 }

public enum DashStyle { Custom = 5 }

public enum CombineMode { Exclude = 3 }

public enum FillMode { Winding = 1 }

public enum FigureBegin { Filled = 0, Hollow = 1 }

public enum FigureEnd { Open = 0, Closed = 1 }

public enum SweepDirection { CounterClockwise = 0, Clockwise = 1 }

public enum ArcSize { Small = 0, Large = 1 }

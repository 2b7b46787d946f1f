using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RaceOverlay.Rendering;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
// The track map's layer cache is the pass cache this host names; nothing in the program makes a session cache, so
// its slot stays a plain disposable.
using RenderPasses = RaceOverlay.Rendering.TrackMapCache;
using SessionState = System.IDisposable;

namespace PedalOverlay;

/// <summary>The shared GPU stack: D3D11 → DXGI → D2D → DirectComposition.</summary>
internal sealed partial class GraphicsHost : IDisposable
{
    public ID3D11Device ? D3D { get; private set; }

    public IDXGIFactory2 ? Dxgi { get; private set; }

    public ID2D1Device ? D2D { get; private set; }

    public ID2D1DeviceContext ? Dc { get; private set; }

    public IDCompositionDevice ? Comp { get; private set; }

    /// <summary><c>true</c> when we fell back to software rendering.</summary>
    public bool Warp { get; private set; }

    /// <summary>The adapter's description.</summary>
    public string ? Adapter { get; private set; } = Localization.Labels.c();

    internal int FadeBuilds => fadeAnimator?.Builds ?? 0;

    private readonly bool useWarp;

    private IDXGIDevice? dxgiDevice;

    private readonly Dictionary<string, ID2D1Bitmap1?> logos = new();

    private readonly Dictionary<string, ID2D1Bitmap1?> flags = new();

    internal RenderPasses? regionCache;

    internal SessionState? sessionState;

    internal RenderCache<(bool, bool, int, int)>? flagsCache;

    internal RenderCache<int>? indexCache;

    internal TraceRenderer? leftPanel;

    internal TraceRenderer? rightPanel;

    internal RenderResources? headerLayer;

    internal ChatLineCache? footerLayer;

    internal RenderCache<(bool, bool, int, int)>? boundsCache;

    internal RenderCache<(int, bool, bool, RaceOverlay.Race.UnitSystem)>? unitSystemCache;

    internal GradientBrushCache? fadeAnimator;

    internal RenderCache<(int, bool)>? pairCache;

    internal RenderCache<int>? rankCache;

    internal RenderCache<int>? gridCache;

    internal RenderCache<int>? rowCache;

    private ID2D1Bitmap1? currentBitmap;

    private string? currentPath;

    /// <param name="warp">Use the software (WARP) device.</param>
    public GraphicsHost(bool warp = false)
    {
        useWarp = warp;
        Initialize();
    }

    /// <summary>Recreate the stack after a device loss.</summary>
    public void Reinitialize()
    {
        ReleaseAll();
        Initialize();
    }

    public void Dispose() => ReleaseAll();

    private void ReleaseAll()
    {
        foreach (var bitmap in logos.Values.Concat(flags.Values))
            bitmap?.Dispose();

        logos.Clear();
        flags.Clear();

        // The scene chain goes with the stack: recreating renderers over devices that
        // are about to be replaced would leak every target.
        regionCache?.Dispose();
        regionCache = null;
        sessionState?.Dispose();
        sessionState = null;
        flagsCache?.Dispose();
        flagsCache = null;
        indexCache?.Dispose();
        indexCache = null;

        currentBitmap?.Dispose();
        currentBitmap = null;
        currentPath = null;
        leftPanel?.Dispose();
        leftPanel = null;
        rightPanel?.Dispose();
        rightPanel = null;
        headerLayer?.Dispose();
        headerLayer = null;
        footerLayer?.Dispose();
        footerLayer = null;
        boundsCache?.Dispose();
        boundsCache = null;
        unitSystemCache?.Dispose();
        unitSystemCache = null;
        fadeAnimator?.Dispose();
        fadeAnimator = null;
        pairCache?.Dispose();
        rankCache?.Dispose();
        gridCache?.Dispose();
        rowCache?.Dispose();
        pairCache = null;
        rankCache = null;
        gridCache = null;
        rowCache = null;
        Comp?.Dispose();
        Dc?.Dispose();
        D2D?.Dispose();
        Dxgi?.Dispose();
        dxgiDevice?.Dispose();
        D3D?.Dispose();
    }

    /// <summary>
    ///     Draws through the specified delegate into a fresh premultiplied-BGRA bitmap
    ///     of the given size and writes it as a PNG.
    /// </summary>
    public void SaveBitmapToFile(string output, SizeI size, Action<ID2D1DeviceContext> draw)
    {
        using var bitmap = Dc.CreateBitmap(size, IntPtr.Zero, 0, new BitmapProperties1(pixelFormat, 96, 96, BitmapOptions.Target));
        DrawToBitmap(bitmap, draw);

        using var factory = new IWICImagingFactory2();
        using var stream = File.Create(output);
        using var encoder = factory.CreateEncoder(ContainerFormat.Png, stream, BitmapEncoderCacheOption.NoCache);

        using var frame = encoder.CreateNewFrame(out var properties);
        frame.Initialize(properties).CheckError();
        properties?.Dispose();

        using var imageEncoder = factory.CreateImageEncoder(D2D);
        imageEncoder
           .WriteFrame(bitmap,
                        frame,
                        new WICImageParameters
                        {
                            PixelFormat = pixelFormat, DpiX = 96, DpiY = 96,
                            PixelWidth = (uint)size.Width, PixelHeight = (uint)size.Height
                        })
           .CheckError();

        frame.Commit();
        encoder.Commit();
    }

    /// <summary>
    ///     Draws through <paramref name="draw"/> into a fresh premultiplied-BGRA bitmap and
    ///     hands the pixels to <paramref name="use"/>. The readback bitmap is mapped only
    ///     while <paramref name="use"/> runs, so copying the pixels out is that delegate's job.
    /// </summary>
    public T ReadPixels<T>(SizeI size, Action<ID2D1DeviceContext> draw, Func<nint, int, T> use)
    {
        using var target = Dc.CreateBitmap(size, IntPtr.Zero, 0, new BitmapProperties1(pixelFormat, 96, 96, BitmapOptions.Target));
        DrawToBitmap(target, draw);

        using var readback =
            Dc.CreateBitmap(size, IntPtr.Zero, 0, new BitmapProperties1(pixelFormat, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        readback.CopyFromBitmap(target).CheckError();

        var map = readback.Map(MapOptions.Read);
        try
        {
            return use(map.Bits, (int)map.Pitch);
        }
        finally
        {
            readback.Unmap();
        }
    }

    // Drawing goes to `target` for the duration, on a cleared, untransformed context;
    // the context's target is reset even when drawing fails, and an EndDraw failure
    // surfaces to the caller.
    private void DrawToBitmap(ID2D1Bitmap1 target, Action<ID2D1DeviceContext> draw)
    {
        Dc.Target = target;
        Dc.BeginDraw();
        Dc.Transform = System.Numerics.Matrix3x2.Identity;
        Dc.Clear(new Color4(0, 0, 0, 0));
        try
        {
            draw(Dc);
        }
        finally
        {
            var result = Dc.EndDraw();
            Dc.Target = null;
            result.CheckError();
        }
    }

    /// <summary>
    ///     Loads the image at <paramref name="path"/> once and keeps it until a different
    ///     path is asked for.
    /// </summary>
    public ID2D1Bitmap1 ? LoadCurrentBitmap(string path)
    {
        if (path == currentPath)
            return currentBitmap;

        currentBitmap?.Dispose();
        currentBitmap = null;
        currentPath = path;

        try
        {
            currentBitmap = LoadBitmapFromFile(path);
        }
        catch (Exception exception) when (exception is SharpGen.Runtime.SharpGenException
                                              or IOException
                                              or UnauthorizedAccessException)
        {
            // Missing or unreadable: the bitmap stays null.
        }

        return currentBitmap;
    }

    /// <summary>One logo bitmap per path, loaded once and shared across overlays.</summary>
    public ID2D1Bitmap1 ? GetLogo(string path) => LoadCached(logos, path, ImageRenderer.OpenResourceStream);

    /// <summary>Logos that loaded; failed requests are not counted.</summary>
    internal int LoadedLogos => logos.Count(entry => entry.Value != null);

    /// <summary>One flag bitmap per path, loaded once and shared across overlays.</summary>
    public ID2D1Bitmap1 ? GetFlag(string path) => LoadCached(flags, path, FlagIconRenderer.OpenResourceStream);

    internal int LoadedFlags => flags.Count(entry => entry.Value != null);

    private ID2D1Bitmap1? LoadCached(Dictionary<string, ID2D1Bitmap1?> loaded, string path, Func<string, Stream?> open)
    {
        if (!loaded.TryGetValue(path, out var bitmap))
            using (var stream = open(path))
                bitmap = loaded[path] = stream is null ? null : DecodeBitmap(stream);

        return bitmap;
    }

    /// <summary>Decodes an image file to a premultiplied-BGRA D2D bitmap.</summary>
    public ID2D1Bitmap1 LoadBitmapFromFile(string path)
    {
        using var stream = File.OpenRead(path);

        return DecodeBitmap(stream);
    }

    /// <summary>
    ///     Decodes an image to a premultiplied-BGRA D2D bitmap. The stream stays
    ///     with the caller.
    /// </summary>
    public ID2D1Bitmap1 DecodeBitmap(Stream stream)
    {
        using var factory = new IWICImagingFactory();
        using var decoder = factory.CreateDecoderFromStream(stream, DecodeOptions.CacheOnDemand);
        using var frame = decoder.GetFrame(0);
        using var converter = factory.CreateFormatConverter();

        converter.Initialize(frame, Vortice.WIC.PixelFormat.Format32bppPBGRA).CheckError();

        return Dc.CreateBitmapFromWicBitmap(converter, new BitmapProperties1(pixelFormat, 96, 96));
    }

    /// <summary>The D2D factory.</summary>
    public static readonly ID2D1Factory1 d2dFactory = D2D1.D2D1CreateFactory<ID2D1Factory1>(Vortice.Direct2D1.FactoryType.MultiThreaded);

    public static readonly Vortice.DirectWrite.IDWriteFactory dwriteFactory = Vortice.DirectWrite.DWrite.DWriteCreateFactory<Vortice.DirectWrite.IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);

    /// <summary>
    ///     The one pixel format renderer and encoder agree on — the bitmaps drawn into,
    ///     the surface the panel presents, and the PNG that gets written.
    /// </summary>
    public static readonly Vortice.DCommon.PixelFormat pixelFormat = new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
}

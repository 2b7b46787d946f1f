using System;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using App.Fuel.Projection;
using PedalOverlay;

namespace RaceOverlay.Rendering;

/// <summary>
/// An offscreen bitmap that is redrawn only when its key, look or scale
/// changes; otherwise the cached pixels are replayed.
/// </summary>
internal sealed class RenderCache<T> : IDisposable where T : struct, IEquatable<T>
{
    ID2D1Bitmap1? bitmap;
    ID2D1SolidColorBrush? brush;
    ID2D1Image? savedTarget;
    Matrix3x2 savedTransform;
    T key;
    WidgetStyle look;
    float scale;
    int pad;

    internal int Builds { get; private set; }

    public ID2D1Bitmap1? Bitmap => bitmap;

    public ID2D1SolidColorBrush? Brush => brush;

    /// <summary>
    /// Returns true and redirects drawing into the bitmap when it has to be
    /// rebuilt; the caller draws, then calls <see cref="Restore"/>.
    /// </summary>
    public bool Refresh(ID2D1DeviceContext dc, in T key, in WidgetStyle look, float scale, int width, int height, int pad = 0)
    {
        // Created once and kept until Dispose.
        brush ??= dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        // Padding is added on both sides: width 100 with pad 4 makes a 108-pixel bitmap.
        width += 2 * pad;
        height += 2 * pad;
        bool sizeMatches = bitmap is not null
                           && bitmap.PixelSize.Width == width
                           && bitmap.PixelSize.Height == height;
        // Builds > 0 forces a first build and a rebuild after Dispose.
        if (sizeMatches && Builds > 0 && this.look == look && this.scale == scale && this.key.Equals(key))
            return false;

        if (!sizeMatches)
        {
            bitmap?.Dispose();
            // At 96 DPI one dip is one pixel, so width and height are in pixels.
            bitmap = dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0,
                new BitmapProperties1(GraphicsHost.pixelFormat, 96f, 96f, BitmapOptions.Target));
        }

        // Every true return must be followed by exactly one Restore before the next Refresh, which
        // would overwrite the saved target and transform.
        savedTransform = dc.Transform;
        savedTarget = dc.Target;
        dc.Target = bitmap;
        dc.Transform = Matrix3x2.Identity;
        // Cleared under the identity so the padding is cleared too.
        dc.Clear(new Color4(0f, 0f, 0f, 0f));
        // Scale first, then the pad in pixels: with scale 2 and pad 4, point (10, 0) lands at (24,
        // 4).
        dc.Transform = Matrix3x2.CreateScale(scale) * Matrix3x2.CreateTranslation(pad, pad);

        this.key = key;
        this.look = look;
        this.scale = scale;
        this.pad = pad;
        Builds++;
        return true;
    }

    /// <summary>Draws the cached bitmap at the current transform.</summary>
    public void DrawTo(ID2D1DeviceContext dc)
    {
        Matrix3x2 transform = dc.Transform;
        // Shifts back by pad so the content's origin, not the padding's corner, lands at the
        // current origin.
        if (pad != 0)
            dc.Transform = Matrix3x2.CreateTranslation(-pad, -pad) * transform;
        dc.DrawBitmap(Bitmap, 1f, BitmapInterpolationMode.NearestNeighbor);
        dc.Transform = transform;
    }

    /// <summary>Puts back the target and transform saved by <see cref="Refresh"/>.</summary>
    public void Restore(ID2D1DeviceContext dc)
    {
        // A second Restore without a Refresh between would set the target to null.
        dc.Target = savedTarget;
        savedTarget?.Dispose();
        savedTarget = null;
        dc.Transform = savedTransform;
    }

    public void Dispose()
    {
        bitmap?.Dispose();
        brush?.Dispose();
        bitmap = null;
        brush = null;
        Builds = 0;
    }
}

/// <summary>
/// The pit exit box: <see cref="Length"/> wide, its strip one lap. <see cref="Rejoin"/> is where the car would come out
/// if it pitted now and <see cref="Markers"/> where the others would be then; without <see cref="Known"/> (no lane loss
/// learnt yet) only the strip shows.
/// </summary>
internal readonly record struct ChartWindow(ChartView View, int Length = 300, RejoinOutcome Rejoin = default, TrackMarker[]? Markers = null,
    bool Known = false)
{
    public static readonly ChartWindow Default = new(ChartView.Fuel, 300);
}

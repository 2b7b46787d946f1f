using System.IO;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RaceOverlay.App;

namespace PedalOverlay;

internal static class ImageRenderer
{
    #region RACE LOGO

    /// <summary>
    /// Opens an embedded PNG resource of this assembly by name.
    /// </summary>
    public static Stream OpenResourceStream(string name) =>
        typeof(ImageRenderer).Assembly.GetManifestResourceStream(
            AppStrings.AssetsDir + name + AppStrings.PngExt)!;

    /// <summary>
    /// The logo's on-overlay size for an aspect <paramref name="r"/>:
    /// the height is clamped between 10 and 20 and the width capped at 58,
    /// both rounded to one decimal.
    /// </summary>
    public static (float W, float H) FitBitmapSize(float r)
    {
        // Unclamped, the height makes the area W*H equal 400: r=4 gives H=10, W=40.
        var ceil = MathF.Min(20f, MathF.Max(10f, MathF.Sqrt(400f / r)));
        var best = r * ceil;
        // Capping the width rescales the height to keep the aspect, so the height can fall under
        // 10: r=9 gives 58 by 6.4.
        if (best > 58f)
        {
            best = 58f;
            ceil = 58f / r;
        }
        return (MathF.Round(best, 1), MathF.Round(ceil, 1));
    }

    // Draws the named logo centred on (x, y), sized by FitBitmapSize.
    public static void DrawImage(ID2D1DeviceContext dc, GraphicsHost host, string name,
        float x, float y)
    {
        var bmp = host.GetLogo(name);
        // A name with no loaded logo draws nothing.
        if (bmp is null) return;
        var ps = bmp.PixelSize;
        var (lw, lh) = FitBitmapSize((float)ps.Width / ps.Height);
        dc.DrawBitmap(bmp, new Vortice.RawRectF(x - lw / 2, y - lh / 2,
            x + lw / 2, y + lh / 2),
            1f, InterpolationMode.HighQualityCubic, null, null);
    }
    #endregion
}

/*
 * Draws a small framed flag icon from a bitmap the graphics host looks up by code, and opens
 * embedded image resources whose names wrap a flag name in a localised prefix and suffix. DrawIcon
 * draws the frame first, then fills a rounded rectangle with the bitmap stretched to 18 by 12.
 */
using System.IO;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

/// <summary>Small framed flag icons loaded from embedded images.</summary>
internal static class FlagIconRenderer
{
    public const float IconWidth = 18f;
    public const float IconHeight = 12f;

    /// <summary>
    /// GetManifestResourceStream returns null when no resource has the composed name.
    /// </summary>
    public static Stream? OpenResourceStream(string name)
    {
        return typeof(FlagIconRenderer).Assembly.GetManifestResourceStream(Localization.Labels.FlagResourcePrefix() + name + Localization.Labels.FlagResourceSuffix());
    }

    public static void DrawIcon(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, GraphicsHost host, string code, float x, float y)
    {
        ID2D1Bitmap1? bitmap = host.GetFlag(code);
        // An unknown code draws nothing, not even the frame.
        if (bitmap is null)
        {
            return;
        }

        brush.Color = WidgetPainter.WhiteWithAlpha(0.2f);
        context.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(x - 0.5f, y - 0.5f, IconWidth + 1f, IconHeight + 1f), 2.5f, 2.5f), brush, 1f);

        SizeI size = bitmap.PixelSize;
        using ID2D1BitmapBrush1 bitmapBrush = context.CreateBitmapBrush(bitmap,
            new BitmapBrushProperties1(ExtendMode.Clamp, ExtendMode.Clamp, InterpolationMode.HighQualityCubic), null);
        // Scales bitmap pixels onto the icon size, then moves the result to the icon origin; a 36
        // by 24 bitmap gets a scale of 0.5 on both axes.
        bitmapBrush.Transform = Matrix3x2.CreateScale(IconWidth / size.Width, IconHeight / size.Height) * Matrix3x2.CreateTranslation(x, y);
        context.FillRoundedRectangle(new RoundedRectangle(new RectangleF(x, y, IconWidth, IconHeight), 2f, 2f), bitmapBrush);
    }
}

using System.Numerics;
using RaceOverlay.Rendering;
using TwitchAuth;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using RectangleF = System.Drawing.RectangleF;

namespace PedalOverlay;

/// <summary>
/// The car left/right widget around the middle of the screen: a bar each side, lit along the part of your car that
/// another car is beside (front up), or your car's shape with the cars beside it drawn where they are.
/// A car iRacing reports that no position was found for (CarIdx -1, offset 0) lights the whole side.
/// </summary>
internal static class LabelRenderer
{
    private const float CarWidth = 18f;
    private const float CarLength = 40f;
    private const float CarGap = 6f;

    public static readonly WidgetAnchor DefaultPlace = new(false, false, 0, 0, true, true, 0);

    /// <summary>
    /// Cars mode is three car widths with a gap between each, and three car lengths tall so a
    /// neighbour a full length ahead or behind still fits: 3*18 + 2*6 = 66 by 3*40 = 120. Bars mode
    /// is two bars and the gap between them.
    /// </summary>
    public static Vector2 ComputeSize(in CarBarLayout d) => d.Cars
        ? new Vector2(3 * CarWidth + 2 * CarGap, 3 * CarLength)
        : new Vector2(d.BarGap + 2 * d.BarWidth, d.BarLength);

    public static void Draw(ID2D1DeviceContext dc, in CarBarLayout d, in WidgetStyle look, float scale, GraphicsHost host)
    {
        var previous = dc.Transform;
        dc.Transform = Matrix3x2.CreateScale(scale) * previous;
        var style = OverlayPainter.CreateStyle(in look);
        using var brush = dc.CreateSolidColorBrush(OverlayPainter.IvoryColor);
        var size = ComputeSize(in d);
        // The clip matches the computed size, so a car offset more than a length away is cut off
        // at the widget's edge instead of drawing outside it.
        dc.PushAxisAlignedClip(new RawRectF(0f, 0f, size.X, size.Y), AntialiasMode.Aliased);

        if (d.Cars)
        {
            float middle = size.Y / 2f;
            brush.Color = style.Text;
            dc.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(CarWidth + CarGap, middle - CarLength / 2f, CarWidth, CarLength), 4f, 4f), brush, 1.5f);
            for (int side = 0; side < 2; side++)
            {
                var cars = side == 0 ? d.View.Left : d.View.Right;
                for (int i = 0; i < cars.Count; i++)
                {
                    // Ahead is up: a car 2 m ahead sits 2 m' worth above yours.
                    float centre = middle - (float)cars[i].OffsetMetres * CarLength / (float)OverlapLayout.CarLengthMetres;
                    brush.Color = CarColor(i);
                    // x is 0 on the left and 2*(18+6) = 48 on the right, with your car between
                    // them at 24.
                    dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(side * 2 * (CarWidth + CarGap), centre - CarLength / 2f, CarWidth, CarLength), 4f, 4f), brush);
                }
            }
        }
        else
        {
            for (int side = 0; side < 2; side++)
            {
                var cars = side == 0 ? d.View.Left : d.View.Right;
                float x = side == 0 ? 0f : d.BarGap + d.BarWidth;
                brush.Color = style.Rule;
                // The unlit bar is drawn first, full length, and each overlap is painted over it.
                dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(x, 0f, d.BarWidth, d.BarLength), 3f, 3f), brush);
                for (int i = 0; i < cars.Count; i++)
                {
                    // OverlapFrom/To: the stretch of your car, rear 0 to nose 1, the other car covers.
                    float top = (1f - (float)cars[i].OverlapTo) * d.BarLength, bottom = (1f - (float)cars[i].OverlapFrom) * d.BarLength;
                    brush.Color = CarColor(i);
                    // With a 100-long bar, OverlapFrom 0.2 and OverlapTo 0.7 give top 30 and
                    // bottom 80, a 50-long lit stretch.
                    dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(x, top, d.BarWidth, bottom - top), 3f, 3f), brush);
                }
            }
        }

        dc.PopAxisAlignedClip();
        // This restores the caller's transform, since the scale was multiplied onto it.
        dc.Transform = previous;
    }

    // The nearer car in amber, a second one on the same side in red.
    private static Color4 CarColor(int index) => index == 0 ? OverlayPainter.PaleGray : OverlayPainter.OrangeColor;
}

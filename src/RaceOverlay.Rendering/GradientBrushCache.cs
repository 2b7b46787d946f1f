/*
 * Hands out Direct2D brushes that fade one colour from opaque to transparent along x. It keeps
 * four of them and reuses any whose stored colour matches the request. On a miss it rebuilds the
 * next slot in round-robin order, and Builds counts those rebuilds.
 */
using System;
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

/// <summary>
/// Small round-robin cache of horizontal fade brushes (solid colour to transparent).
/// </summary>
internal sealed class GradientBrushCache : IDisposable
{
    const int Slots = 4;

    readonly ID2D1GradientStopCollection?[] _stops = new ID2D1GradientStopCollection?[Slots];
    readonly ID2D1LinearGradientBrush?[] _brushes = new ID2D1LinearGradientBrush?[Slots];
    readonly Color4[] _colors = new Color4[Slots];
    int _next;

    internal int Builds { get; private set; }

    public ID2D1LinearGradientBrush GetBrush(ID2D1DeviceContext context, Color4 color)
    {
        for (int i = 0; i < Slots; i++)
        {
            var cached = _brushes[i];
            if (cached is not null && _colors[i].Equals(color))
                return cached;
        }

        // For example, with colours A, B, C and D filling slots 0 to 3, a fifth colour E lands in
        // slot 0 and disposes A's brush, so a brush kept from an earlier call can be disposed
        // here.
        int slot = _next;
        _next = (_next + 1) % Slots;
        _brushes[slot]?.Dispose();
        _stops[slot]?.Dispose();

        _stops[slot] = context.CreateGradientStopCollection(new[]
        {
            new GradientStop(0f, color),
            new GradientStop(1f, new Color4(color.R, color.G, color.B, 0f)),
        });
        // The gradient axis runs from x = 0 to x = 1, so the fade spans one unit in brush space.
        var brush = _brushes[slot] = context.CreateLinearGradientBrush(
            new LinearGradientBrushProperties(Vector2.Zero, Vector2.UnitX), _stops[slot]!);
        _colors[slot] = color;
        Builds++;
        return brush;
    }

    public void Dispose()
    {
        for (int i = 0; i < Slots; i++)
        {
            _brushes[i]?.Dispose();
            _stops[i]?.Dispose();
            _brushes[i] = null;
            _stops[i] = null;
        }
    }
}

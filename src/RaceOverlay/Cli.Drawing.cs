/*
 * Builds and draws overlay widgets for the command-line renderer. Each CreateGearEntry overload
 * wraps a named data tuple in a small layer object, measures it at scale 1, and returns the name,
 * the pixel size and the layer's Draw method, so later drawing reads the data stored on the layer.
 * DrawEntries paints the context's Bitmap, then draws each entry at its anchored position with a
 * style chosen by index. SaveImage writes a drawn bitmap and logs it. The other classes hold state
 * for delegates: some hold styles and build their style delegate once through ??=, and others call
 * DrawEntries on the context's ReferenceEntries.
 */
using System.Globalization;
using LapTiming;
using PedalOverlay;
using RaceOverlay.App;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace RaceOverlay;

public static partial class Cli
{
    private sealed partial class RenderContext
    {
        /// <summary>
        /// The size is taken at scale 1 from the tuple stored on the new layer, and the returned
        /// delegate is that layer's Draw, so every later call draws the same stored tuple; the
        /// other overloads follow this pattern.
        /// </summary>
        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, OverlayState) entry)
        {
            var layer = new RouteLayer();
            layer.Context = this;
            layer.Entry = entry;
            return (layer.Entry.Item1, PedalOverlay.OverlayRenderer.GetScaledSize(in layer.Entry.Item2, 1f), layer.Draw);
        }

        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, PedalOverlay.GraphSnapshot) entry)
        {
            var layer = new SegmentLayer();
            layer.Context = this;
            layer.Entry = entry;
            return (layer.Entry.Item1, PedalRenderer.MeasureOverlayPixels(in layer.Entry.Item2, 1f), layer.Draw);
        }

        /// <summary>
        /// Unlike the other overloads, the size comes from the snapshot's Graph field through the
        /// OverlayState sizing call, while drawing later passes the whole snapshot to
        /// GraphOverlay.DrawGraph.
        /// </summary>
        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, Rendering.GraphSnapshot) entry)
        {
            var layer = new BadgeLayer();
            layer.Context = this;
            layer.Entry = entry;
            string name = layer.Entry.Item1;
            OverlayState graph = layer.Entry.Item2.Graph;
            return (name, PedalOverlay.OverlayRenderer.GetScaledSize(in graph, 1f), layer.Draw);
        }

        /// <summary>
        /// The layer keeps the context as Owner and reads its PaintSettings only when Draw runs, so
        /// a change to PaintSettings after this call still affects the drawing.
        /// </summary>
        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, StandingsOptions2) entry)
        {
            var layer = new KeyedLayer();
            layer.Owner = this;
            layer.KeyedEntry = entry;
            return (layer.KeyedEntry.Item1, StandingsPainter.ComputeSize(in layer.KeyedEntry.Item2, 1f), layer.Draw);
        }

        /// <summary>
        /// Each fixed draw method below converts OverlayStyle.Glass to a WidgetStyle and draws one
        /// context field at scale 1; DrawFrame draws the Background field and DrawBackground the
        /// Foreground field, both with CompassRenderer.
        /// </summary>
        internal void DrawFrame(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            CompassRenderer.DrawOverlay(context, in Background, in style, 1f);
        }

        /// <summary>
        /// Draws the shared TimingBoard.EmptyBoard rather than a context field, passing the
        /// context's PaintSettings.
        /// </summary>
        internal void DrawOverlay(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            LeaderboardRenderer.DrawOverlay(context, in TimingBoard.EmptyBoard, in style, 1f, PaintSettings);
        }

        internal void DrawBorder(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            LeaderboardRenderer.DrawOverlayScaled(context, in BarTemplateB, in style, 1f, PaintSettings);
        }

        internal void DrawHeader(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            WeatherRowRenderer.DrawOverlay(context, in LapLayoutA, in style, 1f);
        }

        internal void DrawForeground(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            WeatherRowRenderer.DrawOverlay(context, in LapLayoutB, in style, 1f);
        }

        internal void DrawShadow(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            FuelPanelRenderer.DrawScaled(context, in BoardLayoutB, in style, 1f);
        }

        internal void DrawBackground(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            CompassRenderer.DrawOverlay(context, in Foreground, in style, 1f);
        }

        internal void DrawOutline(ID2D1DeviceContext context)
        {
            // Needs Layers to hold at least one element: the second item of the first element
            // fills the style argument, in place of the Glass style the other fixed methods use.
            TrackOverlayRenderer.DrawCachedBitmap(context, in OverlayBrush, in Layers[0].Item2, 1f, PaintSettings);
        }

        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, FlagPanelState) entry)
        {
            var layer = new TextLayer();
            layer.Context = this;
            layer.Entry = entry;
            return (layer.Entry.Item1, FlagPanelRenderer.GetScaledPanelSize(in layer.Entry.Item2, 1f), layer.Draw);
        }

        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, TrafficCard) entry)
        {
            var layer = new PathLayer();
            layer.Context = this;
            layer.Entry = entry;
            return (layer.Entry.Item1, WeatherPainter.ScaledSize(in layer.Entry.Item2, 1f), layer.Draw);
        }

        internal (string, (int, int), Action<ID2D1DeviceContext, WidgetStyle>) CreateGearEntry((string, ChartWindow) entry)
        {
            var layer = new ShapeLayer();
            layer.Context = this;
            layer.Entry = entry;
            return (layer.Entry.Item1, ChartRenderer.ScaledSize(in layer.Entry.Item2, 1f), layer.Draw);
        }

        /// <summary>
        /// Each entry is placed on its own: its width and height, the bounds, the constant 96u and
        /// its anchor give a position, and the transform is set to that translation rather than
        /// composed, so each draw delegate paints from its own local origin. styleAt receives the
        /// entry's index in list, so callers can vary the look by position.
        /// </summary>
        internal void DrawEntries(ID2D1DeviceContext context, ScreenRect bounds, Func<int, WidgetStyle> styleAt,
            ReadOnlySpan<(string, (int, int), WidgetAnchor, Action<ID2D1DeviceContext, WidgetStyle>)> list)
        {
            ((ID2D1RenderTarget)context).DrawBitmap(Bitmap);
            // Bitmap is drawn before this loop, so every entry paints over it; with an empty list
            // only the bitmap is drawn before the transform is reset.
            for (int i = 0; i < list.Length; i++)
            {
                var (_, (width, height), anchor, draw) = list[i];
                var (x, y) = PedalOverlay.OverlayLayout.ComputeAnchoredPosition(width, height, bounds, 96u, anchor);
                context.Transform = System.Numerics.Matrix3x2.CreateTranslation(x, y);
                draw(context, styleAt(i));
            }
            // Resetting to identity keeps later drawing on this context from inheriting the last
            // entry's offset; if a draw delegate throws, this line is not reached.
            context.Transform = System.Numerics.Matrix3x2.Identity;
        }

        /// <summary>
        /// The file goes to the path that Path.Combine makes from CurrentLabel and name. The log
        /// line uses the invariant culture, so a name "gear.png" with a 320 by 180 size logs as
        /// "gear.png (320x180)".
        /// </summary>
        internal void SaveImage(string name, SizeI size, Action<ID2D1DeviceContext> draw)
        {
            PaintSettings.SaveBitmapToFile(Path.Combine(CurrentLabel, name), size, draw);
            Log.WriteLine(string.Create(CultureInfo.InvariantCulture, $"{name} ({size.Width}x{size.Height})"));
        }
    }

    /// <summary>
    /// BrushLayer, ColorLayer, ImageLayer, BitmapLayer, RectLayer and CircleLayer keep no context:
    /// their renderer calls take no PaintSettings, and their Draw methods never read the name in
    /// the first tuple item.
    /// </summary>
    private sealed class BrushLayer
    {
        public (string, FuelDisplay) BrushEntry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            FuelPanelRenderer.DrawScaled(context, in BrushEntry.Item2, in style, 1f);
        }
    }

    private sealed class ColorLayer
    {
        public (string, StintsSnapshot) ColorEntry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            StintsRenderer.Draw(context, in ColorEntry.Item2, in style, 1f);
        }
    }

    private sealed class KeyedLayer
    {
        public (string, StandingsOptions2) KeyedEntry;
        public RenderContext Owner;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            // Uses the style handed in by the caller, while InlineScope draws the same options
            // type with Glass.
            StandingsPainter.DrawStandings(context, in KeyedEntry.Item2, in style, 1f, Owner.PaintSettings);
        }
    }

    /// <summary>
    /// Both style methods ignore the index, so every entry in a pass shares Style, which is read at
    /// each call. StyleFunc and StyleFuncAlt store the delegates that LayerGroup builds on first
    /// use, so each is created once per StyleRun.
    /// </summary>
    private sealed class StyleRun
    {
        public OverlayStyle Style;
        public RenderContext Renderer;
        public Func<int, WidgetStyle> StyleFunc;
        public Func<int, WidgetStyle> StyleFuncAlt;

        internal WidgetStyle GetStyle(int index) => (WidgetStyle)Style;

        internal WidgetStyle GetStyleAlt(int index) => (WidgetStyle)Style;
    }

    private sealed class LayerGroup
    {
        public ScreenRect Bounds;
        public StyleRun Source;

        internal void Draw(ID2D1DeviceContext context)
        {
            // The range [..1] passes only the first reference entry, so ReferenceEntries must hold
            // at least one; the style delegate is created on first use and stored back on Source.
            Source.Renderer.DrawEntries(context, Bounds, Source.StyleFunc ??= new Func<int, WidgetStyle>(Source.GetStyle), Source.Renderer.ReferenceEntries[..1]);
        }

        internal void DrawAlt(ID2D1DeviceContext context)
        {
            Source.Renderer.DrawEntries(context, Bounds, Source.StyleFuncAlt ??= new Func<int, WidgetStyle>(Source.GetStyleAlt), Source.Renderer.ReferenceEntries);
        }
    }

    /// <summary>
    /// ElementDraw and ElementScope behave the same: they call their painter with the pass's Style,
    /// read at each draw rather than when the object was filled.
    /// </summary>
    private sealed class ElementDraw
    {
        public Action<ID2D1DeviceContext, WidgetStyle> Painter;
        public LayerGroup Pass;

        internal void Draw(ID2D1DeviceContext context)
        {
            Painter(context, (WidgetStyle)Pass.Source.Style);
        }
    }

    private sealed class ElementScope
    {
        public Action<ID2D1DeviceContext, WidgetStyle> Painter;
        public LayerGroup Pass;

        internal void Draw(ID2D1DeviceContext context)
        {
            Painter(context, (WidgetStyle)Pass.Source.Style);
        }
    }

    /// <summary>
    /// Always draws with the Glass style and ignores the pass's Style; the pass is used only to
    /// reach the renderer's PaintSettings.
    /// </summary>
    private sealed class FrameLayer
    {
        public TeamCatalog FrameBrush;
        public LayerGroup Pass;

        internal void Draw(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            StandingsPainter.DrawSession(context, in FrameBrush, in style, 1f, Pass.Source.Renderer.PaintSettings);
        }
    }

    private sealed class InlineScope
    {
        public StandingsOptions2 SpriteEntry;
        public LayerGroup Pass;

        internal void Draw(ID2D1DeviceContext context)
        {
            WidgetStyle style = (WidgetStyle)OverlayStyle.Glass;
            StandingsPainter.DrawStandings(context, in SpriteEntry, in style, 1f, Pass.Source.Renderer.PaintSettings);
        }
    }

    /// <summary>
    /// A mutable style box: ActionDrawer reads Holder.Style on each draw, so setting Style between
    /// draws changes the look without rebuilding the drawer.
    /// </summary>
    private sealed class PartDraw
    {
        public WidgetStyle Style;
    }

    private sealed class ActionDrawer
    {
        public Action<ID2D1DeviceContext, WidgetStyle> Painter;
        public PartDraw Holder;

        internal void Draw(ID2D1DeviceContext context)
        {
            Painter(context, Holder.Style);
        }
    }

    /// <summary>
    /// Unlike DrawOutline, this passes the caller's style to the cached-bitmap call.
    /// </summary>
    private sealed class OutlineLayer
    {
        public TrackMapStyle Shape;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            TrackOverlayRenderer.DrawCachedBitmap(context, in Shape, in style, 1f, Context.PaintSettings);
        }
    }

    /// <summary>
    /// Draws all reference entries across the whole measured area, with bounds that start at 0,0
    /// and have the size Size.
    /// </summary>
    private sealed class MeasuredLayer
    {
        public SizeI Size;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context)
        {
            // StyleFromIndexDelegate is static, so the first MeasuredLayer to draw creates the
            // delegate and all later instances reuse it.
            Context.DrawEntries(context, new ScreenRect(0, 0, Size.Width, Size.Height),
                DelegateCache.StyleFromIndexDelegate ??= new Func<int, WidgetStyle>(DelegateCache.Instance.StyleFromIndex),
                Context.ReferenceEntries);
        }
    }

    // The one look of the measured layer's entries, whatever their index; its delegate is made once.
    private sealed class DelegateCache
    {
        public static readonly DelegateCache Instance = new();
        public static Func<int, WidgetStyle>? StyleFromIndexDelegate;

        internal WidgetStyle StyleFromIndex(int index) => OverlayStyle.Glass;
    }

    /// <summary>
    /// GetStyle reads Current on every call, so changing Current lets one LookDraw redraw the
    /// entries in another look; StyleFunc stores the delegate that LookScope builds.
    /// </summary>
    private sealed class LookDraw
    {
        public WidgetStyle Current;
        public RenderContext Context;
        public Func<int, WidgetStyle> StyleFunc;

        internal WidgetStyle GetStyle(int index) => Current;
    }

    /// <summary>
    /// LookScope.Draw does not use Offset; LookElementDraw reads it to shift a single painter.
    /// </summary>
    private sealed class LookScope
    {
        public int Offset;
        public SizeI Size;
        public LookDraw Selector;

        internal void Draw(ID2D1DeviceContext context)
        {
            Selector.Context.DrawEntries(context, new ScreenRect(0, 0, Size.Width, Size.Height),
                Selector.StyleFunc ??= new Func<int, WidgetStyle>(Selector.GetStyle),
                Selector.Context.ReferenceEntries);
        }
    }

    private sealed class LookElementDraw
    {
        public Action<ID2D1DeviceContext, WidgetStyle> Painter;
        public LookScope Translation;

        internal void Draw(ID2D1DeviceContext context)
        {
            // Offset moves both axes by the same amount, so with Offset 8 the painter's origin is
            // at (8, 8); the transform is replaced, not composed, and is reset to identity
            // afterwards.
            context.Transform = System.Numerics.Matrix3x2.CreateTranslation(Translation.Offset, Translation.Offset);
            Painter(context, Translation.Selector.Current);
            context.Transform = System.Numerics.Matrix3x2.Identity;
        }
    }

    private sealed class TextLayer
    {
        public (string, FlagPanelState) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            FlagPanelRenderer.DrawFlagPanel(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class PathLayer
    {
        public (string, TrafficCard) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            WeatherPainter.DrawEntry(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class ShapeLayer
    {
        public (string, ChartWindow) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            ChartRenderer.Draw(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class ImageLayer
    {
        public (string, LapTimesSelection) Entry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            LapTimesRenderer.Draw(context, in Entry.Item2, in style, 1f);
        }
    }

    private sealed class BitmapLayer
    {
        public (string, LapHistoryView) Entry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            LapTableRenderer.Draw(context, in Entry.Item2, in style, 1f);
        }
    }

    private sealed class RectLayer
    {
        public (string, LapSummary) Entry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            DashPainter.Draw(context, in Entry.Item2, in style, 1f);
        }
    }

    private sealed class GlowLayer
    {
        public CarBarLayout Shape;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            LabelRenderer.Draw(context, in Shape, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class PresetScope
    {
        public OverlayStyle Style;
    }

    private sealed class PresetDraw
    {
        public Action<ID2D1DeviceContext, WidgetStyle> Painter;
        public PresetScope Holder;

        internal void Draw(ID2D1DeviceContext context)
        {
            Painter(context, (WidgetStyle)Holder.Style);
        }
    }

    private sealed class EffectLayer
    {
        public (string, OverlaySnapshot) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            Rendering.OverlayRenderer.RenderOverlay(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class OpacityLayer
    {
        public (string, Highlight, float) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            // The tuple's third item goes where the other layers pass the fixed 1f.
            WheelMarker.Draw(context, in Entry.Item2, in style, Entry.Item3, Context.PaintSettings);
        }
    }

    private sealed class RouteLayer
    {
        public (string, OverlayState) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            PedalOverlay.OverlayRenderer.DrawOverlay(context, in Entry.Item2, in style, 1f, Context.PaintSettings, false);
        }
    }

    private sealed class SegmentLayer
    {
        public (string, PedalOverlay.GraphSnapshot) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            PedalRenderer.Render(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class BadgeLayer
    {
        public (string, Rendering.GraphSnapshot) Entry;
        public RenderContext Context;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            GraphOverlay.DrawGraph(context, in Entry.Item2, in style, 1f, Context.PaintSettings);
        }
    }

    private sealed class CircleLayer
    {
        public (string, StreamStatsPair) Entry;

        internal void Draw(ID2D1DeviceContext context, WidgetStyle style)
        {
            Rendering.OverlayLayout.Draw(context, in Entry.Item2, in style, 1f);
        }
    }

    /// <summary>
    /// Each predicate compares one entry field for equality with the stored value: CarIdx with
    /// CarIndex, SessionNum with SessionNumber.
    /// </summary>
    private sealed class DriverFilter
    {
        public int CarIndex;
        public int SessionNumber;

        internal bool MatchesCar(DriverEntry entry) => entry.CarIdx == CarIndex;

        internal bool MatchesSession(SessionEntry entry) => entry.SessionNum == SessionNumber;
    }

    private struct LayoutData
    {
        public double[] Values;
    }
}

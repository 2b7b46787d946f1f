/*
 * Builds the Twitch and YouTube logos as Direct2D path geometries and draws them scaled into a
 * square at a given position. Each geometry is parsed by ParsePath from its path string on first
 * access, using the shared Direct2D factory, and is then reused for every draw. DrawIcon composes
 * a transform that maps the 24-unit view box onto the requested side. It paints optional shadow
 * copies at each shadow offset, then paints the coloured logo, and finally restores the caller's
 * transform.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;
using PedalOverlay;
using RaceOverlay.Streaming;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering;

// Streaming-platform logos, built lazily as Direct2D path geometries from
// SVG-style path data in a 24x24 view box.
internal static class PlatformIcons
{
    /// <summary>
    /// Width and height of the coordinate space the path strings use; DrawIcon divides the target
    /// side by it, so a side of 18 gives a scale of 0.75.
    /// </summary>
    public const float ViewBoxSize = 24;

    // Twitch glitch, 24x24.
    public const string GlitchPathData = "M11.571 4.714h1.715v5.143H11.57zm4.715 0H18v5.143h-1.714zM6 0L1.714 4.286v15.428h5.143V24l4.286-4.286h3.428L22.286 12V0zm14.571 11.143l-3.428 3.428h-3.429l-3 3v-3H6.857V1.714h13.714Z";

    // YouTube, 24x24, triangle cut out as a punch-through.
    public const string YouTubePathData = "M23.498 6.186a3.016 3.016 0 0 0-2.122-2.136C19.505 3.545 12 3.545 12 3.545s-7.505 0-9.377.505A3.017 3.017 0 0 0 .502 6.186C0 8.07 0 12 0 12s0 3.93.502 5.814a3.016 3.016 0 0 0 2.122 2.136c1.871.505 9.376.505 9.376.505s7.505 0 9.377-.505a3.015 3.015 0 0 0 2.122-2.136C24 15.93 24 12 24 12s0-3.93-.502-5.814zM9.545 15.568V8.432L15.818 12l-6.273 3.568z";

    // The play triangle of the YouTube logo.
    public const string PlayPathData = "M9.545 15.568V8.432L15.818 12l-6.273 3.568z";

    internal static ID2D1PathGeometry Glitch => glitchGeometry.Value;
    /// <summary>
    /// Play is parsed from YouTubePathData, so it is the full YouTube outline, while Triangle is
    /// only the play triangle; DrawIcon fills Triangle first and Play over it.
    /// </summary>
    internal static ID2D1PathGeometry Play => playGeometry.Value;
    internal static ID2D1PathGeometry Triangle => triangleGeometry.Value;

    /// <summary>
    /// Returns the style's shadow tint only when the look has a shadow value set; a null result
    /// makes DrawIcon skip the shadow pass.
    /// </summary>
    public static OverlayTint? GetTextShadow(in OverlayPainter.OverlayStyle2 style)
    {
        if (!style.Look.Shadow.HasValue)
            return null;

        return style.Shadow;
    }

    public static readonly Color4 TwitchColor = WidgetPainter.FromRgb(0x9146FF, 1f);
    public static readonly Color4 YouTubeColor = WidgetPainter.FromRgb(0xFF0000, 1f);

    /// <summary>
    /// Lazy with the default thread-safe mode, so each path is parsed once even on concurrent first
    /// draws; the Direct2D factory must exist by then.
    /// </summary>
    private static readonly Lazy<ID2D1PathGeometry> glitchGeometry =
        new Lazy<ID2D1PathGeometry>(() => ParsePath(GlitchPathData));
    private static readonly Lazy<ID2D1PathGeometry> playGeometry =
        new Lazy<ID2D1PathGeometry>(() => ParsePath(YouTubePathData));
    private static readonly Lazy<ID2D1PathGeometry> triangleGeometry =
        new Lazy<ID2D1PathGeometry>(() => ParsePath(PlayPathData));

    public static void DrawIcon(ID2D1DeviceContext ctx, ID2D1SolidColorBrush brush, Platform platform,
        float x, float y, float side, float opacity, OverlayTint? shadow = default)
    {
        // The caller's transform is kept so the icon transform can be composed on top of it and
        // put back at the end.
        var old = ctx.Transform;
        var scale = Matrix3x2.CreateScale(side / ViewBoxSize);              // logo px -> dip

        // Shadow copies are drawn before the logo so the logo covers them; at zero opacity they
        // are skipped entirely.
        if (shadow is { } s && opacity > 0)
        {
            brush.Color = WidgetPainter.ScaleAlpha(s.Color, opacity);
            foreach (var blur in WidgetPainter.GetShadowOffsets(in s))
            {
                // Scale first, then move, then apply the caller's transform: the path's (0,0)
                // lands at (x + blur.X, y + blur.Y) in the caller's space.
                ctx.Transform = scale * Matrix3x2.CreateTranslation(x + blur.X, y + blur.Y) * old;
                // Any platform value other than YouTube falls through to the Twitch glitch.
                if (platform == Platform.YouTube)
                {
                    ctx.FillGeometry(Triangle, brush);
                    ctx.FillGeometry(Play, brush);
                }
                else
                {
                    ctx.FillGeometry(Glitch, brush);
                }
            }
        }

        ctx.Transform = scale * Matrix3x2.CreateTranslation(x, y) * old;
        if (platform == Platform.YouTube)
        {
            // The white triangle goes underneath the red logo.
            brush.Color = WidgetPainter.WhiteWithAlpha(opacity);
            ctx.FillGeometry(Triangle, brush);
            brush.Color = WidgetPainter.ScaleAlpha(YouTubeColor, opacity);
            ctx.FillGeometry(Play, brush);
        }
        else
        {
            brush.Color = WidgetPainter.ScaleAlpha(TwitchColor, opacity);
            ctx.FillGeometry(Glitch, brush);
        }

        // Only the transform is restored; the brush keeps the last colour set here.
        ctx.Transform = old;
    }

    /// <summary>
    /// Its matches are the path tokens: a token starting with a letter is read as a command, any
    /// other token as a number.
    /// </summary>
    private static readonly Regex captureGroupsInPath =
        new Regex(Localization.Labels.Vu(), RegexOptions.CultureInvariant);

    /// <summary>
    /// Walks the tokens with one cursor, tracking the current point, the current figure's start and
    /// the last second control point. A command letter stays in force while numbers follow it.
    /// Unknown commands throw FormatException, and a non-numeric token makes float.Parse throw.
    /// </summary>
    private static ID2D1PathGeometry ParsePath(string spec)
    {
        var tokens = captureGroupsInPath.Matches(spec);
        var at = 0;
        var g = GraphicsHost.d2dFactory.CreatePathGeometry();
        using var sink = g.Open();
        sink.SetFillMode(FillMode.Winding);

        float Number()
        {
            // Consumes one token; culture-invariant parsing keeps '.' as the decimal point on
            // every system locale.
            return float.Parse(tokens[at++].Value, CultureInfo.InvariantCulture);
        }

        Vector2 Reader()
        {
            // Arguments evaluate left to right, so the first token read is X and the second is Y.
            return new Vector2(Number(), Number());
        }
        Vector2 start = default, now = default, lastC = default;
        bool open = false;

        // Figures begin lazily at the current point on the first drawing command, so a move-to
        // alone never opens a figure.
        void sopen()
        {
            if (open) return;
            sink.BeginFigure(now, FigureBegin.Filled);
            open = true;
        }

        var command = 'M';
        var lastCommand = 'M';
        while (at < tokens.Count)
        {
            if (char.IsLetter(tokens[at].Value[0])) command = tokens[at++].Value[0];
            var rel = char.IsLower(command);
            // Lower-case commands are relative to the point where this segment starts; upper-case
            // ones are relative to (0,0).
            var origin = rel ? now : new Vector2(0, 0);
            var upper = char.ToUpperInvariant(command);

            switch (upper)
            {
                case 'M':
                    if (open) sink.EndFigure(FigureEnd.Open);
                    open = false;
                    // In the glitch path, 'z' returns to (11.571, 4.714), so the following 'm4.715
                    // 0' moves to (16.286, 4.714).
                    now = start = Reader() + origin;
                    command = rel ? 'l' : 'L';  // further pairs are line-tos
                    break;
                case 'L':
                    sopen(); sink.AddLine(now = Reader() + origin);
                    break;
                case 'H':
                    sopen(); sink.AddLine(now = new Vector2(origin.X + Number(), now.Y));
                    break;
                case 'V':
                    sopen(); sink.AddLine(now = new Vector2(now.X, origin.Y + Number()));
                    break;
                case 'C':
                case 'S':
                    {
                        sopen();
                        // The mirrored point reflects the previous second control about the
                        // current point: now (10,10) and lastC (8,6) give (12,14).
                        Vector2 c1 = upper != 'S'
                            ? Reader() + origin
                            : lastCommand == 'C' || lastCommand == 'S'
                                ? 2f * now - lastC             // mirror the previous curve's last control
                                : now;
                        var c2 = Reader() + origin;
                        var end = Reader() + origin;
                        lastC = c2;
                        sink.AddBezier(new BezierSegment(c1, c2, now = end));
                        break;
                    }
                case 'A':
                    {
                        sopen();
                        var rx = Number();
                        var ry = Number();
                        var rotation = Number();
                        // Flags are read as numbers; any nonzero value counts as set, and a set
                        // sweep flag means clockwise.
                        var large = Number() != 0f;
                        var sweep = Number() != 0f;
                        sink.AddArc(new ArcSegment(now = Reader() + origin, new Size(rx, ry), rotation, sweep ? SweepDirection.Clockwise : SweepDirection.CounterClockwise, large ? ArcSize.Large : ArcSize.Small));
                        break;
                    }
                case 'Z':
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    open = false;
                    // Closing moves the current point back to the figure's start, so a following
                    // relative command is measured from there.
                    now = start;
                    break;
                default: throw new FormatException(Localization.Labels.VU() + command);
            }
            // The upper-case form is stored, so the S mirroring check works after both 'c' and
            // 'C'.
            lastCommand = upper;
        }
        // A trailing figure without Z is ended open; the sink must be closed before the geometry
        // is used.
        if (open) sink.EndFigure(FigureEnd.Open);
        sink.Close();

        return g;
    }
}

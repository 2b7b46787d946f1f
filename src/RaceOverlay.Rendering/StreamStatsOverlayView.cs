using PedalOverlay;
using Bindings = RaceOverlay.Streaming.EventHub;
using RaceOverlay.App;
using RaceOverlay.Overlay;
using RaceOverlay.Streaming;
using System;
using System.Globalization;
using System.Numerics;
using TwitchAuth;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace RaceOverlay.Rendering
{
    /// <summary>
    /// What ONE overlay shows: the first one or two stream entries, the parts drawn
    /// and an optional fixed width. Value-equal, so identical content compares equal.
    /// </summary>
    internal readonly record struct StreamStatsPair(
        StreamSummary First,
        StreamSummary Second,
        int Count,
        StatsParts Parts = StatsParts.All,
        int Width = 0)
    {
        /// <summary>Sample content with one Twitch and one YouTube line and every part shown.</summary>
        public static readonly StreamStatsPair DefaultPair = new StreamStatsPair(
            new StreamSummary(Streaming.Platform.Twitch, true, true, 1284, 8912, 83, null),
            new StreamSummary(Streaming.Platform.YouTube, true, true, 356, 12400, 82, null),
            2,
            StatsParts.All,
            0);

        /// <summary>The part mask selected by the options' checkboxes.</summary>
        public static StatsParts ToStatsParts(StreamStatsOptions o) => (o.Logo ? StatsParts.Logo : 0)
            | (o.LiveTime ? StatsParts.Live : 0)
            | (o.Viewers ? StatsParts.Viewers : 0)
            | (o.Followers ? StatsParts.Followers : 0)
            | (o.Problems ? StatsParts.Problems : 0);

        /// <summary>
        /// The first one or two entries of the source, filtered by the enabled platforms;
        /// null options mean every platform and every part.
        /// </summary>
        public static StreamStatsPair FromSource(Bindings st, DateTime now,
            StreamStatsOptions options = null)
        {
            // Unused slots stay default; Count says how many are real.
            StreamSummary a = default, b = default;
            int count = 0;
            foreach (var entry in st.Stats)
            {
                // Null entries are skipped and not counted.
                if (entry == null) continue;
                // Only YouTube entries follow the YouTube box; every other platform follows the
                // Twitch box.
                if (options != null &&
                    !(entry.Platform == Platform.YouTube ? options.YouTube : options.Twitch))
                    continue;
                if (count == 0) a = StreamSummary.FromStats(entry, now);
                else b = StreamSummary.FromStats(entry, now);
                // Only the first two matching entries are taken; the rest are ignored.
                if (++count == 2) break;
            }
            // A width of 0 means no fixed width.
            return new StreamStatsPair(a, b, count, options == null ? StatsParts.All : ToStatsParts(options),
                options?.Width ?? 0);
        }

        /// <summary>
        /// Sample content for the checkboxes: include Twitch and we show the Twitch
        /// entry; also YouTube and we show both.
        /// </summary>
        public static StreamStatsPair FromOptions(StreamStatsOptions o)
        {
            // With only YouTube checked, First holds the YouTube sample. With neither checked,
            // Count is 0 and First is ignored. Second is filled only when both are checked.
            bool t = o.Twitch, y = o.YouTube;
            return new StreamStatsPair(t ? DefaultPair.First : DefaultPair.Second,
                t && y ? DefaultPair.Second : default,
                (t ? 1 : 0) + (y ? 1 : 0), ToStatsParts(o), o.Width);
        }

        /// <summary>True when the instance shows nothing — no entry, or only lines
        /// that take no height with the selected parts.</summary>
        public bool IsEmpty
        {
            get
            {
                // Only the first Count entries are looked at, so default slots never count.
                for (int i = 0; i < Count; i++)
                    if (OverlayLayout.MeasureRow(this[i], Parts) > 0f) return false;
                return true;
            }
        }

        /// <summary>
        /// Any index other than 0 returns Second.
        /// </summary>
        public StreamSummary this[int i] => i == 0 ? First : Second;
    }

    /// <summary>
    /// Height, width and drawing of the stream stats panel.
    /// </summary>
    internal static class OverlayLayout
    {
        /// <summary>Minimum panel width.</summary>
        public const float PanelMinWidth = 330f;
        public const float Padding = 8f;      // padding vertical del contenido
        public const float LineRowHeight = 28f;  // alto de cada línea de stream
        public const float ProblemRowHeight = 18f; // alto de la línea de problema
        public const float LogoWidth = 18f;     // icono de plataforma
        public const float ColumnGap = 10f;      // hueco tras el icono
        public const float LiveWidth = 56f;     // columna de tiempo en directo
        public const float ViewersWidth = 80f;  // columna de visualizaciones
        public const float FollowersWidth = 88f; // columna de seguidores
        public const float StatGap = 31f;      // separación entre columnas de conteo

        public static readonly WidgetAnchor DefaultDrawOptions = new WidgetAnchor(false, false, 0, 24, false, true, 0);
        static readonly Color4 LiveColor = WidgetPainter.FromRgb(0xFF4D4D, 1f);

        /// <summary>Height of one line for its parts, with its problem line.</summary>
        public static float MeasureRow(in StreamSummary line, StatsParts parts) =>
            ((parts & StatsParts.Line) != 0 ? LineRowHeight : 0f)
            + ((parts & StatsParts.Problems) != 0 && line.Problem != null
                ? ProblemRowHeight : 0f);

        /// <summary>
        /// Design width and height for the content at scale 1.
        /// </summary>
        public static Vector2 Measure(in StreamStatsPair content)
        {
            // A requested width is a floor; content can make the panel wider.
            float height = 0f, width = content.Width;
            for (int i = 0; i < content.Count; i++)
            {
                height += MeasureRow(content[i], content.Parts);
                if ((content.Parts & StatsParts.Problems) != 0 && content[i].Problem != null)
                    width = Math.Max(width, PanelMinWidth); // el problema ocupa una línea completa
            }
            // Content with no height still gets one empty row: 8 * 2 + 28 = 44 high, at least
            // PanelMinWidth wide. Otherwise two lines and one problem give 8 + 28 + 28 + 18 + 8 =
            // 90.
            return height == 0f
                ? new Vector2(Math.Max(width, PanelMinWidth), Padding * 2 + LineRowHeight)
                : new Vector2(Math.Max(width, ColumnLayout.ForParts(content.Parts, 0f).Width),
                    Padding + height + Padding);
        }

        /// <summary>Compact count text: raw below 10,000, then thousands and millions.</summary>
        public static string FormatCount(int? count)
        {
            // A null count shows the unknown label.
            if (count is not int value) return Localization.Labels.Unknown();
            // Negative values also take this raw branch.
            if (value < 10000)
                return value.ToString(Localization.Labels.IntegerFormat(), CultureInfo.InvariantCulture);
            // From 10,000 to 99,999 this shows thousands with one decimal; 12400 gives 12.4 plus
            // the suffix.
            if (value < 100000)
                return (value / 1000d).ToString(Localization.Labels.OneDecimalFormat(), CultureInfo.InvariantCulture)
                    + Localization.Labels.ThousandsSuffix();
            // Integer division truncates here: 356789 shows as 356 plus the suffix.
            if (value < 1000000)
                return (value / 1000).ToString(CultureInfo.InvariantCulture) + Localization.Labels.ThousandsSuffix();
            return (value / 1e6).ToString(Localization.Labels.OneDecimalFormat(), CultureInfo.InvariantCulture)
                + Localization.Labels.MillionsSuffix();
        }

        /// <summary>
        /// DirectX path. The context arrives with the design's transform applied; this
        /// only adds the device pixel ratio.
        /// </summary>
        public static void Draw(ID2D1DeviceContext context, in StreamStatsPair content,
            in WidgetStyle look, float dpi)
        {
            OverlayPainter.OverlayStyle2 p = OverlayPainter.CreateStyle(in look);
            Vector2 size = Measure(in content);
            // Columns spread to the measured width only when a fixed width is set; otherwise they
            // keep their natural spacing.
            ColumnLayout cols = ColumnLayout.ForParts(content.Parts, content.Width > 0 ? size.X : 0f);

            var prev = context.Transform;
            context.Transform = Matrix3x2.CreateScale(dpi) * prev;
            // One brush is created for the whole draw, and every helper recolours it before use.
            using (var cache = context.CreateSolidColorBrush(OverlayPainter.IvoryColor))
            {
                WidgetPainter.DrawPanel(context, cache, in p, size.X, size.Y, 4f);

                float y = Padding;
                bool defaults = (content.Parts & StatsParts.Line) != 0;
                for (int i = 0; i < content.Count; i++)
                {
                    StreamSummary l = content[i];
                    if (defaults)
                    {
                        DrawLine(context, cache, in l, content.Parts, in cols, y, in p);
                        y += LineRowHeight;
                    }
                    // Problem lines are drawn even when every line part is off.
                    if (l.Problem != null && (content.Parts & StatsParts.Problems) != 0)
                    {
                        // 16 + 4 units are held back from the panel width for the problem text's
                        // margins.
                        string problem = WidgetPainter.TruncateWithEllipsis(l.Problem, size.X - 16f - 4f, 12f,
                            FontWeight.Normal);
                        // Under a drawn line, the problem moves up 3 to sit close to it; on its
                        // own, it moves down 1.
                        WidgetPainter.DrawTextWithShadow(context, cache, problem, ColumnGap, defaults ? y - 3f : y + 1f,
                            12f, FontWeight.Normal, 0f, OverlayPainter.PaleGray, false, p.Shadow,
                            Localization.Labels.Language(), 1.55f);
                        y += ProblemRowHeight;
                    }
                }

                if (p.Glass)
                    WidgetPainter.DrawGlow(context, in p, size.X, size.Y, 4f);

                context.Transform = prev;
            }
        }

        static void DrawLine(ID2D1DeviceContext context, ID2D1SolidColorBrush cache,
            in StreamSummary line, StatsParts parts, in ColumnLayout cols, float y, in OverlayPainter.OverlayStyle2 p)
        {
            if ((parts & StatsParts.Logo) != 0)
                PlatformIcons.DrawIcon(context, cache, line.Platform, cols.Logo, y + 5f, 18f,
                    p.Badge, PlatformIcons.GetTextShadow(in p));

            if ((parts & StatsParts.Live) != 0)
            {
                // The status dot sits 4 right of the column and at half the 28 row height.
                Vector2 minus = new Vector2(cols.Live + 4f, y + 14f);
                if (line.Live)
                {
                    cache.Color = LiveColor;
                    context.FillEllipse(new Ellipse(minus, 4f, 4f), cache);
                }
                else
                {
                    cache.Color = p.Faint;
                    context.DrawEllipse(new Ellipse(minus, 3.5f, 3.5f), cache, 1.2f);
                }
                // Minutes split into hours and minutes; 83 gives 1 and 23. Known tells Offline
                // apart from Unknown.
                string txt = line.Live
                    ? (line.Minutes / 60).ToString(CultureInfo.InvariantCulture) + Localization.Labels.HourSeparator() +
                      (line.Minutes % 60).ToString(Localization.Labels.MinutesFormat(), CultureInfo.InvariantCulture)
                    : line.Known ? Localization.Labels.Offline() : Localization.Labels.Unknown();
                OverlayPainter.DrawLabel(context, cache, txt, cols.Live + 14f, y,
                    line.Live ? FontWeight.SemiBold : FontWeight.Normal,
                    line.Live ? p.Text : p.DimColor, p, false);
            }

            if ((parts & StatsParts.Viewers) != 0)
                DrawStat(context, cache, FormatCount(line.Viewers), Localization.Labels.ViewersTerm(),
                    cols.Viewers + ViewersWidth, y, in p);

            if ((parts & StatsParts.Followers) != 0)
                DrawStat(context, cache, FormatCount(line.Followers),
                    line.Platform == Streaming.Platform.YouTube
                        ? Localization.Labels.SubscribersTerm() : Localization.Labels.FollowersTerm(),
                    cols.Followers + FollowersWidth, y, in p);
        }

        /// <summary>
        /// One count: a muted term right-aligned at the column end, with the value in
        /// SemiBold right-aligned just before it.
        /// </summary>
        static void DrawStat(ID2D1DeviceContext context, ID2D1SolidColorBrush cache, string value,
            string term, float ends, float y, in OverlayPainter.OverlayStyle2 p)
        {
            float top = OverlayPainter.CenterOffset(y, 14f),
                  termWidth = WidgetPainter.MeasureTextWidth(term, 12f, FontWeight.Normal, 0f,
                      Localization.Labels.Language());
            WidgetPainter.DrawText(context, cache, term, ends,
                WidgetPainter.CenterTextVertically(top, 14f, 1.55f, Localization.Labels.Language()),
                12f, FontWeight.Normal, 0f, p.DimColor, true, p.Shadow, Localization.Labels.Language());
            // The value ends 4 units before the term's left edge.
            OverlayPainter.DrawLabel(context, cache, value, ends - termWidth - 4f, y,
                FontWeight.SemiBold, p.Text, p, true);
        }

        internal readonly record struct ColumnLayout(
            float Logo, float Live, float Viewers,
            float Followers, float Width)
        {
            public static ColumnLayout ForParts(StatsParts parts, float width = 0f)
            {
                ColumnLayout measure = Measure(parts, 0f, 0f);
                // Counts the set bits among the mask's low four flags.
                int n = BitOperations.PopCount((byte)parts & 15u);
                // one column gets the leftover as equal outer insets, two or more
                // split it between their gaps
                var difference = width - measure.Width;
                // When the requested width is no wider than the natural width, or no column is
                // shown, the natural layout is used; a width of 0 always lands here.
                if (difference <= 0f || n == 0) return measure;
                // A leftover of 40 adds 20 to each side.
                if (n == 1) return Measure(parts, 0f, difference / 2f);
                // Three columns with a leftover of 60 add 30 to each of the two gaps.
                return Measure(parts, difference / (n - 1), 0f);
            }

            static ColumnLayout Measure(StatsParts parts, float gap, float border)
            {
                // The logo position is always the first slot, even when the logo is hidden.
                float pos = Padding + border,
                      last = 0f,
                      logo = pos,
                      live = 0f,
                      viewers = 0f,
                      followers = 0f;
                // Last holds the gap owed before the next shown column, so the first shown column
                // gets no leading gap.
                if ((parts & StatsParts.Logo) != 0)
                {
                    pos += LogoWidth;
                    last = ColumnGap + gap;
                }
                if ((parts & StatsParts.Live) != 0)
                {
                    live = pos + last;
                    pos = live + LiveWidth;
                    last = StatGap + gap;
                }
                if ((parts & StatsParts.Viewers) != 0)
                {
                    viewers = pos + last;
                    pos = viewers + ViewersWidth;
                    last = StatGap + gap;
                }
                if ((parts & StatsParts.Followers) != 0)
                {
                    followers = pos + last;
                    pos = followers + FollowersWidth;
                }
                // With every part shown and no extra: 8 + 18 + 10 + 56 + 31 + 80 + 31 + 88 + 8 =
                // 330, which is the panel minimum.
                return new ColumnLayout(logo, live, viewers, followers, pos + Padding + border);
            }
        }
    }
}

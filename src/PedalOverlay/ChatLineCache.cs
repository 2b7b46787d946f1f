/*
 * Builds and caches one wrapped DirectWrite text layout per chat line, with the author name in
 * semibold and any highlight in bold, and draws each layout with an optional shadow. GetLayout
 * creates or reuses an entry, and its Draw renders it. SetLines drops the entries whose line is
 * not in the latest array. The cache owns the base brush and the shared highlight brush, and each
 * entry owns its own layout and author brush.
 */
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using SharpGen.Runtime;
using RaceOverlay.Rendering;
using RaceOverlay.Streaming;
using FontStyle = Vortice.DirectWrite.FontStyle;

namespace PedalOverlay;

internal sealed class ChatLineCache : IDisposable {
    /// <summary>
    /// Entries are keyed by object identity, so a line is found only when the same instance is
    /// passed again.
    /// </summary>
    private readonly Dictionary<ChatLine, CachedChatLine> entries = new(ReferenceEqualityComparer.Instance);
    private ID2D1SolidColorBrush? baseBrush, highlightBrush;
    private ChatLine[]? lastLines;
    /// <summary>
    /// Holds the keys to evict, because the dictionary cannot be changed while its keys are being
    /// enumerated.
    /// </summary>
    private readonly List<ChatLine> stale = [];

    /// <summary>
    /// Counts every layout that is built, including rebuilds after a width change.
    /// </summary>
    internal int Layouts { get; private set; }
    internal int Entries => entries.Count;

    public ID2D1SolidColorBrush GetBaseBrush(ID2D1DeviceContext context) => baseBrush ??= context.CreateSolidColorBrush(OverlayPainter.IvoryColor);

    public CachedChatLine GetLayout(ID2D1DeviceContext context, ChatLine line, float width)
    {
        // The width must match exactly; any other width discards the old entry and builds a new
        // one.
        if (entries.TryGetValue(line, out var entry) && entry.Width == width) return entry;
        entry?.Dispose();

        var prefix = line.Author + ": ";
        // For example, author "ana", highlight "@x" and text "hi" give "ana: @x hi". The author
        // range is 0–3 and the highlight range starts at the prefix length, 5, with length 2.
        var text = line.Highlight == null ? prefix + line.Text : prefix + line.Highlight + " " + line.Text;

        // The 4096 maximum height leaves the width as the only limit on wrapping.
        var layout = GraphicsHost.dwriteFactory.CreateTextLayout(text, TextFormat.Value, width, 4096f);
        var authorRange = new TextRange(0, (uint)line.Author.Length);
        layout.SetFontWeight(FontWeight.SemiBold, authorRange);

        var highlightRange = line.Highlight is { } highlight
            ? new TextRange((uint)prefix.Length, (uint)highlight.Length)
            : (TextRange?)null;
        if (highlightRange is { } range) layout.SetFontWeight(FontWeight.Bold, range);

        highlightBrush ??= context.CreateSolidColorBrush(LayoutScale.HighlightColor);
        // The author brush is created for each entry and freed with it, while the highlight brush
        // is shared and freed only by the cache.
        entries[line] = entry = new CachedChatLine(layout, context.CreateSolidColorBrush(LayoutScale.GetAuthorColor(line.Color, line.Platform)), highlightBrush, authorRange, highlightRange, width);
        Layouts++;
        return entry;
    }

    public void SetLines(ChatLine[] lines)
    {
        // This is a reference check: passing the same array instance again skips the pruning scan.
        if (lines == lastLines) return;
        lastLines = lines;

        // Each entry is checked with a linear search, so the cost grows with entries times lines.
        foreach (var line in entries.Keys)
            if (Array.IndexOf(lines, line) < 0) stale.Add(line);

        foreach (var line in stale) { entries[line].Dispose(); entries.Remove(line); }
        stale.Clear();
    }

    public void Dispose()
    {
        foreach (var entry in entries.Values) entry.Dispose();
        entries.Clear();
        baseBrush?.Dispose();
        highlightBrush?.Dispose();
        baseBrush = null;
        highlightBrush = null;
        // Clearing this makes the next SetLines call prune even if the same array is passed.
        lastLines = null;
    }

    /// <summary>
    /// Built once on first use and shared by all caches.
    /// </summary>
    private static readonly Lazy<IDWriteTextFormat> TextFormat = new(() =>
    {
        var format = GraphicsHost.dwriteFactory.CreateTextFormat("Geist, 'Segoe UI'", FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, 14f);

        format.WordWrapping = WordWrapping.Wrap;
        // The uniform spacing of 21.7 equals the 14-point size times 1.55.
        format.SetLineSpacing(LineSpacingMethod.Uniform, 21.7f, WidgetPainter.CenterTextVertically(0f, 14f, 1.55f, "Geist, 'Segoe UI'"));

        return format;
    });

    public sealed class CachedChatLine(IDWriteTextLayout layout, ID2D1SolidColorBrush authorBrush, ID2D1SolidColorBrush highlightBrush, TextRange authorRange, TextRange? highlightRange, float width) : IDisposable {
        /// <summary>
        /// The height is measured once, for the width the layout was built with.
        /// </summary>
        private readonly float height = layout.Metrics.Height;

        public float Width => width;
        public float Height => height;

        public void Draw(ID2D1DeviceContext context, ID2D1SolidColorBrush brush, Vector2 origin, in OverlayPainter.OverlayStyle2 p)
        {
            if (p.Shadow is { } s)
            {
                // Clears the per-range brushes so that each shadow copy draws the whole text in
                // the shadow color.
                layout.SetDrawingEffect((IUnknown?)null, authorRange);
                if (highlightRange is { } h) layout.SetDrawingEffect((IUnknown?)null, h);

                brush.Color = s.Color;
                foreach (var o in WidgetPainter.GetShadowOffsets(in s))
                    context.DrawTextLayout(origin + o, layout, brush);
            }

            // Restores the author and highlight brushes for the main pass; all other text uses the
            // passed brush, set to p.Text.
            layout.SetDrawingEffect(authorBrush, authorRange);
            if (highlightRange is { } hh) layout.SetDrawingEffect(highlightBrush, hh);

            brush.Color = p.Text;
            context.DrawTextLayout(origin, layout, brush);
        }

        /// <summary>
        /// Leaves the shared highlight brush alone, because the cache owns it.
        /// </summary>
        public void Dispose() { layout.Dispose(); authorBrush.Dispose(); }
    }
}

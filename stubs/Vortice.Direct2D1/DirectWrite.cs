// Stand-in for Vortice's DirectWrite bindings (no registry serves them): only the members the program calls,
// drawing nothing. It has no fonts: every family is one plain face, and a layout measures roughly (half the
// font size a character, a line of 1.15 sizes) so that measured sizes are not zero.
namespace Vortice.DirectWrite;

public static class DWrite
{
    public static T DWriteCreateFactory<T>(FactoryType factoryType) where T : IDWriteFactory => (T)new IDWriteFactory();
}

public class IDWriteFactory : IDisposable
{
    public IDWriteTextFormat CreateTextFormat(string fontFamilyName, FontWeight fontWeight, FontStyle fontStyle, FontStretch fontStretch,
        float fontSize) => new(fontSize);

    // Every layout is the newer interface too, as DirectWrite's own are.
    public IDWriteTextLayout CreateTextLayout(string text, IDWriteTextFormat textFormat, float maxWidth, float maxHeight) =>
        new IDWriteTextLayout1(text, textFormat, maxWidth);

    public IDWriteFontCollection GetSystemFontCollection(bool checkForUpdates) => new();

    public IDWriteTypography CreateTypography() => new();

    public void Dispose() { }
}

public class IDWriteTextFormat(float fontSize) : IDisposable
{
    // The plain face's design metrics (units per em, ascent, descent, line gap), the shape of a common sans.
    internal const float Em = 2048, Ascent = 1854, Descent = 434, LineGap = 67, Advance = 0.5f;

    internal float FontSize => fontSize;

    internal float? LineHeight, Baseline;

    public WordWrapping WordWrapping { get; set; }

    // Uniform is the only method the program sets.
    public void SetLineSpacing(LineSpacingMethod lineSpacingMethod, float lineSpacing, float baseline) => (LineHeight, Baseline) = (lineSpacing, baseline);

    public void Dispose() { }
}

public class IDWriteTextLayout : IDWriteTextFormat
{
    private readonly string text;
    private readonly float maxWidth;
    private protected float spacing;

    internal IDWriteTextLayout(string text, IDWriteTextFormat format, float maxWidth) : base(format.FontSize)
    {
        this.text = text;
        this.maxWidth = maxWidth;
        WordWrapping = format.WordWrapping;
        (LineHeight, Baseline) = (format.LineHeight, format.Baseline);
    }

    // Each line of the text as one run of equal advances; a wrapping layout breaks a run at its width.
    public TextMetrics Metrics
    {
        get
        {
            float width = 0, lines = 0;
            foreach (var line in text.Split('\n'))
            {
                float w = line.Length * (FontSize * Advance) + spacing * line.Length;
                int count = WordWrapping == WordWrapping.Wrap && w > maxWidth && maxWidth > 0 ? (int)MathF.Ceiling(w / maxWidth) : 1;
                width = MathF.Max(width, count > 1 ? maxWidth : w);
                lines += count;
            }

            return new TextMetrics { WidthIncludingTrailingWhitespace = width, Height = lines * (LineHeight ?? FontSize * (Ascent + Descent + LineGap) / Em) };
        }
    }

    public LineMetrics[] LineMetrics => [new LineMetrics { Baseline = Baseline ?? FontSize * Ascent / Em }];

    public void SetFontWeight(FontWeight fontWeight, TextRange textRange) { }

    public void SetTypography(IDWriteTypography typography, TextRange textRange) { }

    public void SetDrawingEffect(object? drawingEffect, TextRange textRange) { }

    public T QueryInterface<T>() where T : IDWriteTextLayout => (T)this;
}

public class IDWriteTextLayout1 : IDWriteTextLayout
{
    internal IDWriteTextLayout1(string text, IDWriteTextFormat format, float maxWidth) : base(text, format, maxWidth) { }

    // Every character takes the extra advance: the program spaces whole texts.
    public void SetCharacterSpacing(float leadingSpacing, float trailingSpacing, float minimumAdvanceWidth, TextRange textRange) =>
        spacing = leadingSpacing + trailingSpacing;
}

public class IDWriteTypography : IDisposable
{
    public void AddFontFeature(FontFeature fontFeature) { }

    public void Dispose() { }
}

public class IDWriteFontCollection : IDisposable
{
    public bool FindFamilyName(string familyName, out uint index)
    {
        index = 0;
        return true;
    }

    public IDWriteFontFamily GetFontFamily(uint index) => new();

    public void Dispose() { }
}

public class IDWriteFontFamily : IDisposable
{
    public IDWriteFont GetFirstMatchingFont(FontWeight weight, FontStretch stretch, FontStyle style) => new();

    public void Dispose() { }
}

public class IDWriteFont : IDisposable
{
    public FontMetrics Metrics => new()
    {
        DesignUnitsPerEm = (ushort)IDWriteTextFormat.Em, Ascent = (ushort)IDWriteTextFormat.Ascent, Descent = (ushort)IDWriteTextFormat.Descent
    };

    public void Dispose() { }
}

public struct TextRange(uint startPosition, uint length)
{
    public uint StartPosition = startPosition;
    public uint Length = length;
}

public struct TextMetrics
{
    public float WidthIncludingTrailingWhitespace;
    public float Height;
}

public struct LineMetrics
{
    public float Baseline;
}

public struct FontMetrics
{
    public ushort DesignUnitsPerEm;
    public ushort Ascent;
    public ushort Descent;
}

public struct FontFeature
{
    public FontFeatureTag NameTag;
    public uint Parameter;
}

// The enums carry DirectWrite's own numbers; only the values the program names are listed.
public enum FactoryType { Shared = 0 }

public enum FontWeight { Normal = 400, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700 }

public enum FontStyle { Normal = 0 }

public enum FontStretch { Normal = 5 }

public enum WordWrapping { Wrap = 0, NoWrap = 1 }

public enum LineSpacingMethod { Uniform = 1 }

public enum FontFeatureTag : uint { TabularFigures = 0x6D756E74 }

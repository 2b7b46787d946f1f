namespace RaceOverlay.App;

/// <summary>A style on its own, not as a possession of the settings that hold one: a look and each
/// widget's changes to it.</summary>
public sealed record SavedStyle
{
    public Look Look { get; init; } = new();
    /// <summary>Each widget's opacity and look changes. Left default, they mean plain.</summary>
    public WidgetList Widgets { get; init; } = Plain(_ => new());

    /// <summary>A widget list with every widget kind set to what <paramref name="of" /> gives it.</summary>
    private static WidgetList Plain(Func<WidgetKind, WidgetSettings> of)
    {
        var list = new WidgetList();
        // Each kind gets an entry. The list returned by With is kept, so earlier kinds carry
        // forward.
        foreach (var k in Enum.GetValues<WidgetKind>()) list = list.With(k, of(k));
        return list;
    }

    /// <summary>What one shares: the picked look, and for each widget its opacity and look changes,
    /// not where it sits.</summary>
    public static SavedStyle Of(Settings s) => new()
    {
        Look = s.Look,
        Widgets = Plain(k => new WidgetSettings { Opacity = s.Widgets.Get(k).Opacity, LookChanges = s.Widgets.Get(k).LookChanges })
    };

    /// <summary>A preset: the given look with every widget plain.</summary>
    public static SavedStyle Preset(Look look) => new() { Look = look };

    /// <summary>This widget's effective look: the overlay's, with what it changed over it.</summary>
    public Look LookOf(WidgetKind kind) => Widgets.Get(kind).LookChanges?.ApplyTo(Look) ?? Look;

    /// <summary>The one place a style is coerced to render from, so the row being edited and the
    /// widgets painting right now can never apply different rules. The look is normalised, each
    /// widget's opacity is clamped and its changes are normalised.</summary>
    public SavedStyle Normalized() => new()
    {
        Look = (Look ?? new()).Normalized(),
        Widgets = Plain(k =>
        {
            // A list or entry missing from an older or hand-edited file falls back to a plain
            // widget, not an error.
            var w = (Widgets ?? new()).Get(k);
            if (w is null) return new WidgetSettings();
            // Math.Clamp passes NaN through, so a non-finite opacity becomes fully opaque, 1.
            // Finite values are held to 0.3–1, so 0.1 becomes 0.3 and 1.5 becomes 1.
            return new WidgetSettings { Opacity = double.IsFinite(w.Opacity) ? Math.Clamp(w.Opacity, 0.3, 1) : 1, LookChanges = w.LookChanges?.Normalized() };
        })
    };
}

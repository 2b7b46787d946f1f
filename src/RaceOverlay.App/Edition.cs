using System.Reflection;

namespace RaceOverlay.App;

// the release editions, told apart by the build's Edition metadata; the Free one turns off the Pro
// overlays and options
internal static class Edition
{
    // the caption of the Pro edition in the Free one
    public const string ProTitle = "Pro, coming soon";
    /// <summary>
    /// read once; only metadata exactly "free" makes this the Free edition, and no metadata means
    /// Pro
    /// </summary>
    public static readonly bool Free = typeof(Edition).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == "Edition")?.Value == "free";

    /// <summary>
    /// Wind plus every kind from ReferenceGraph to PitExit in enum order; reordering the enum
    /// changes which kinds are Pro
    /// </summary>
    public static bool IsPro(WidgetKind kind) => kind is WidgetKind.Wind or >= WidgetKind.ReferenceGraph and <= WidgetKind.PitExit;

    // the settings as this edition applies them
    public static Settings Effective(Settings s) => Free ? Limit(s) : s;

    /// <summary>
    /// Pro widgets off; every widget at full opacity with no look of its own; only Dark kept, any
    /// other look becoming Glass; gain and pedal colours reset; fixed standings and fuel column
    /// orders; Pro options off
    /// </summary>
    internal static Settings Limit(Settings s)
    {
        var all = s.Widgets;
        foreach (WidgetKind k in Enum.GetValues<WidgetKind>())
        {
            var w = all.Get(k);
            all = all.With(k, w with { Enabled = w.Enabled && !IsPro(k), Opacity = 1, LookChanges = null });
        }
        return s with
        {
            Widgets = all,
            Look = s.Look.Style == nameof(Look.Dark) ? Look.Dark : Look.Glass,
            GainLoss = new(),
            PedalColors = new(),
            ClassColors = ClassRankColors.None,
            Standings = s.Standings with
            {
                Order = "Pos,Gained,Number,Flags,Name,Box,Logos,Licence,IRating,Tyres,Gap,Interval,Best,Last,FastestBadge,Sectors,Dif",
            },
            Fuel = s.Fuel with { Order = "FuelLevel,LapsInRace,LastLap,Stops,Average,LapsRemain,Refuel,FuelAtEnd,StintLaps" },
            Inputs = s.Inputs with { ShowReference = false },
            Reference = s.Reference with { Cues = false },
        };
    }
}

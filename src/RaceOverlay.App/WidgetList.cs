/*
 * Holds one WidgetSettings per widget kind for a single overlay in an immutable record, and maps
 * WidgetKind values onto those slots so callers can read or replace a slot by kind. Get and With
 * are the two switch-based accessors. With never changes the list it is called on, so callers must
 * keep the list it returns. Seven widgets start with their own fresh default settings, the other
 * seventeen start as the shared Off instance, and Unread builds a list whose every slot is the
 * shared Missing instance.
 */
using System;

namespace RaceOverlay.App;

/// One overlay's widget configuration.
public sealed record WidgetList
{
    /// <summary>
    /// Each of these first seven properties gets a new WidgetSettings for every list created, so
    /// two default lists do not share these instances.
    /// </summary>
    public WidgetSettings Weather { get; init; } = new();
    public WidgetSettings Relative { get; init; } = new();
    public WidgetSettings Standings { get; init; } = new();
    public WidgetSettings Fuel { get; init; } = new();
    public WidgetSettings Wind { get; init; } = new();
    public WidgetSettings TrackMap { get; init; } = new();
    public WidgetSettings CarLeftRight { get; init; } = new();
    /// <summary>
    /// From here on, each default points at the single static Off instance, so every default list
    /// shares the same object in these slots.
    /// </summary>
    public WidgetSettings Pedals { get; init; } = Off;
    public WidgetSettings Inputs { get; init; } = Off;
    public WidgetSettings Chat { get; init; } = Off;
    public WidgetSettings StreamStats { get; init; } = Off;
    public WidgetSettings ReferenceGraph { get; init; } = Off;
    public WidgetSettings Abs { get; init; } = Off;
    public WidgetSettings PitHelper { get; init; } = Off;
    public WidgetSettings SpectatorStandings { get; init; } = Off;
    public WidgetSettings Stints { get; init; } = Off;
    public WidgetSettings InputsPanel { get; init; } = Off;
    public WidgetSettings LapTimes { get; init; } = Off;
    public WidgetSettings LapHistory { get; init; } = Off;
    public WidgetSettings Consistency { get; init; } = Off;
    public WidgetSettings Dash { get; init; } = Off;
    public WidgetSettings FlagPanel { get; init; } = Off;
    public WidgetSettings Traffic { get; init; } = Off;
    public WidgetSettings PitExit { get; init; } = Off;

    // A fresh list with every slot set to Missing.
    internal static WidgetList Unread => new()
    {
        Weather = Missing, Relative = Missing, Standings = Missing, Fuel = Missing,
        Wind = Missing, TrackMap = Missing, CarLeftRight = Missing, Pedals = Missing,
        Abs = Missing, Inputs = Missing, ReferenceGraph = Missing, Chat = Missing,
        StreamStats = Missing, PitHelper = Missing, SpectatorStandings = Missing,
        Stints = Missing, InputsPanel = Missing, LapTimes = Missing, LapHistory = Missing,
        Consistency = Missing, Dash = Missing, FlagPanel = Missing, Traffic = Missing,
        PitExit = Missing,
    };

    /// <summary>
    /// Off differs from a default WidgetSettings only in that Enabled is set to false. Because it
    /// is static readonly, it is created once and shared by every list.
    /// </summary>
    internal static readonly WidgetSettings Off = new() { Enabled = false };

    /// <summary>
    /// Missing is built the same way as the fresh defaults on the first seven slots, but it is one
    /// shared instance, and Unread places it in every slot.
    /// </summary>
    internal static readonly WidgetSettings Missing = new();

    /// <summary>
    /// Each of the 24 kinds maps to its own property. Any other value, such as an integer cast to
    /// WidgetKind, throws ArgumentOutOfRangeException carrying that value. Adding a widget needs a
    /// property, an Unread entry, and arms both here and in With.
    /// </summary>
    public WidgetSettings Get(WidgetKind kind) => kind switch
    {
        WidgetKind.Weather => Weather,
        WidgetKind.Relative => Relative,
        WidgetKind.Standings => Standings,
        WidgetKind.Fuel => Fuel,
        WidgetKind.Wind => Wind,
        WidgetKind.TrackMap => TrackMap,
        WidgetKind.CarLeftRight => CarLeftRight,
        WidgetKind.Pedals => Pedals,
        WidgetKind.Abs => Abs,
        WidgetKind.Inputs => Inputs,
        WidgetKind.Chat => Chat,
        WidgetKind.StreamStats => StreamStats,
        WidgetKind.ReferenceGraph => ReferenceGraph,
        WidgetKind.PitHelper => PitHelper,
        WidgetKind.SpectatorStandings => SpectatorStandings,
        WidgetKind.Stints => Stints,
        WidgetKind.InputsPanel => InputsPanel,
        WidgetKind.LapTimes => LapTimes,
        WidgetKind.LapHistory => LapHistory,
        WidgetKind.Consistency => Consistency,
        WidgetKind.Dash => Dash,
        WidgetKind.FlagPanel => FlagPanel,
        WidgetKind.Traffic => Traffic,
        WidgetKind.PitExit => PitExit,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };

    /// <summary>
    /// Returns a copy made with a record with-expression that replaces only one slot. For example,
    /// list.With(WidgetKind.Fuel, s).Get(WidgetKind.Fuel) yields s, while the other slots keep the
    /// same references and list itself is unchanged. Unknown kinds throw just as in Get.
    /// </summary>
    public WidgetList With(WidgetKind kind, WidgetSettings w) => kind switch
    {
        WidgetKind.Weather => this with { Weather = w },
        WidgetKind.Relative => this with { Relative = w },
        WidgetKind.Standings => this with { Standings = w },
        WidgetKind.Fuel => this with { Fuel = w },
        WidgetKind.Wind => this with { Wind = w },
        WidgetKind.TrackMap => this with { TrackMap = w },
        WidgetKind.CarLeftRight => this with { CarLeftRight = w },
        WidgetKind.Pedals => this with { Pedals = w },
        WidgetKind.Abs => this with { Abs = w },
        WidgetKind.Inputs => this with { Inputs = w },
        WidgetKind.Chat => this with { Chat = w },
        WidgetKind.StreamStats => this with { StreamStats = w },
        WidgetKind.ReferenceGraph => this with { ReferenceGraph = w },
        WidgetKind.PitHelper => this with { PitHelper = w },
        WidgetKind.SpectatorStandings => this with { SpectatorStandings = w },
        WidgetKind.Stints => this with { Stints = w },
        WidgetKind.InputsPanel => this with { InputsPanel = w },
        WidgetKind.LapTimes => this with { LapTimes = w },
        WidgetKind.LapHistory => this with { LapHistory = w },
        WidgetKind.Consistency => this with { Consistency = w },
        WidgetKind.Dash => this with { Dash = w },
        WidgetKind.FlagPanel => this with { FlagPanel = w },
        WidgetKind.Traffic => this with { Traffic = w },
        WidgetKind.PitExit => this with { PitExit = w },
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
    };
}

using System.Numerics;
using App.Fuel.Projection;
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Race;
using RaceOverlay.Rendering;
using RaceOverlay.Telemetry;
using TwitchAuth;
using Vortice.Direct2D1;
using StreamStatsLayout = RaceOverlay.Rendering.OverlayLayout; // PedalOverlay.OverlayLayout is the placement

namespace PedalOverlay;

internal sealed partial class WidgetHost
{
    private readonly StandingsBuilder standings = new();
    private readonly StandingsBuilder spectatorStandings = new();
    private readonly RelativeBuilder relative = new();
    private readonly StintsBuilder stints = new();
    private readonly FlagReader flags = new();
    private readonly PositionAnimator standingsMotion = new(), spectatorMotion = new();
    private double standingsAt, spectatorAt;
    private WeatherSnapshot weatherNow;
    private WindReading windNow;
    private TrafficAlert alert = TrafficAlert.Empty;
    private FlagSample flagNow;
    private FuelPlan planNow;

    private static Vector2 Px((int W, int H) size) => new(size.W, size.H);

    /// <summary>
    /// Maps each board's state type to its measure and draw. A state of any other type throws,
    /// naming the type, so every state that reaches Display must match a case here or in Display.
    /// </summary>
    private static WidgetDisplay BoardDisplay(object state) => state switch
    {
        StandingsOptions2 d => Of(d, (in StandingsOptions2 s) => Px(StandingsPainter.ComputeSize(in s, 1f)), StandingsPainter.DrawStandings),
        OverlayOptions d => Of(d, LeaderboardRenderer.MeasureOverlay, LeaderboardRenderer.DrawOverlayScaled),
        TrackMapStyle d => Of(d, TrackOverlayRenderer.GetLegendSize, TrackOverlayRenderer.DrawCachedBitmap),
        FlagPanelState d => Of(d, FlagPanelRenderer.GetPanelSize, FlagPanelRenderer.DrawFlagPanel),
        OverlayOptions2 d => Of(d, WeatherRowRenderer.Measure,
            (ID2D1DeviceContext dc, in OverlayOptions2 s, in WidgetStyle look, float scale, GraphicsHost _) => WeatherRowRenderer.DrawOverlay(dc, in s, in look, scale)),
        StintsSnapshot d => Of(d, StintsRenderer.Measure,
            (ID2D1DeviceContext dc, in StintsSnapshot s, in WidgetStyle look, float scale, GraphicsHost _) => StintsRenderer.Draw(dc, in s, in look, scale)),
        StreamStatsPair d => Of(d, StreamStatsLayout.Measure,
            (ID2D1DeviceContext dc, in StreamStatsPair s, in WidgetStyle look, float scale, GraphicsHost _) => StreamStatsLayout.Draw(dc, in s, in look, scale)),
        WindCompassView d => Of(d, CompassRenderer.GetPanelSize,
            (ID2D1DeviceContext dc, in WindCompassView s, in WidgetStyle look, float scale, GraphicsHost _) => CompassRenderer.DrawOverlay(dc, in s, in look, scale)),
        FuelDisplay d => Of(d, FuelPanelRenderer.MeasureSize,
            (ID2D1DeviceContext dc, in FuelDisplay s, in WidgetStyle look, float scale, GraphicsHost _) => FuelPanelRenderer.DrawScaled(dc, in s, in look, scale)),
        TrafficCard d => Of(d, WeatherPainter.BaseSize, WeatherPainter.DrawEntry),
        PitHelperState d => Of(d, PitHelperRenderer.ComputeSize, PitHelperRenderer.Draw),
        LapHistoryView d => Of(d, LapTableRenderer.ComputeSize,
            (ID2D1DeviceContext dc, in LapHistoryView s, in WidgetStyle look, float scale, GraphicsHost _) => LapTableRenderer.Draw(dc, in s, in look, scale)),
        _ => throw new ArgumentException(state.GetType().Name, nameof(state)),
    };

    /// <summary>
    /// Returns null for kinds with no board, so Build gives no display for them.
    /// </summary>
    private object? BoardState(WidgetKind kind)
    {
        bool race = tracker.Roster.Kind == SessionKind.Race;
        double nowMs = clock.GetElapsedTime(0).TotalMilliseconds;
        switch (kind)
        {
            case WidgetKind.Standings:
                // Layout index: off the track is spectating (2), otherwise race (0) or any other
                // session (1).
                return Standings(standings, standingsMotion, ref standingsAt, !visibility.IsOnTrack ? 2 : race ? 0 : 1, kind, nowMs);
            case WidgetKind.SpectatorStandings:
                return Standings(spectatorStandings, spectatorMotion, ref spectatorAt, settings.Standings.SpectatorLayoutIn(race), kind, nowMs);
            case WidgetKind.Relative:
                var r = settings.Relative;
                return OverlayOptions.Create(relative.Build(tracker, new BoardOptions(r.Ahead, r.Behind, r.PitCars, r.Box), format), r, format,
                    bar: Stats(), highlightFade: settings.LookOf(kind).HighlightFade);
            case WidgetKind.TrackMap:
                return TrackMapStyle.Create(Map(), settings.TrackMap);
            case WidgetKind.FlagPanel:
                return FlagPanelState.FromState(flagNow, settings.FlagPanel);
            case WidgetKind.Weather:
                return OverlayOptions2.Create(in weatherNow, settings.Weather, in windNow, format);
            case WidgetKind.Stints:
                return StintsSnapshot.FromOptions(stints.Build(tracker, settings.Stints), settings.Stints, format);
            case WidgetKind.StreamStats:
                // Without a hub there is nothing to show, so no display is made.
                return hub is null ? null : StreamStatsPair.FromSource(hub, clock.GetUtcNow().UtcDateTime, settings.StreamStats);
            case WidgetKind.Wind:
                return new WindCompassView(windNow, false, settings.Wind.Description, settings.Wind.Heading, settings.Wind.NorthUp,
                    wind.Car10, wind.North10, format);
            case WidgetKind.Fuel:
                return FuelDisplay.Create(planNow, settings.Fuel, format);
            case WidgetKind.Traffic:
                return Card(alert);
            case WidgetKind.PitHelper:
                return PitHelper();
            default:
                return null;
        }
    }

    // Read once a poll for every board that shows them.
    private void ReadBoards()
    {
        // These fields feed Stats and BoardState for the rest of the poll, so they must be read
        // before any board is built.
        weatherNow = weather.Read(source, units, format.WholeTemps);
        windNow = wind.Read(source, units);
        flagNow = flags.Read(source, settings.FlagPanel);
        var t = settings.Traffic;
        alert = traffic.Advise(tracker, t.Window, t.Ahead, t.Behind);
        // Plan holds the fuel numbers for the lap; it is called here so that there is one plan per
        // poll.
        planNow = Plan();
    }

    /// <summary>
    /// Traffic shows only with an alert, and the flag panel only with a flag. Stream stats are
    /// built here just to test for emptiness and are built again in BoardState.
    /// </summary>
    private bool BoardMayShow(WidgetKind kind) => kind switch
    {
        WidgetKind.Traffic => alert.Kind != TrafficKind.None,
        WidgetKind.FlagPanel => flagNow.Flag != BoardFlag.None,
        WidgetKind.StreamStats => hub is not null && !StreamStatsPair.FromSource(hub, clock.GetUtcNow().UtcDateTime, settings.StreamStats).IsEmpty,
        WidgetKind.PitHelper => PitHelperShows(),
        _ => true,
    };

    // The standings in a layout (0 race, 1 practice, 2 spectating), the rows sliding to their new places.
    private StandingsOptions2 Standings(StandingsBuilder builder, PositionAnimator motion, ref double at, int layoutIndex, WidgetKind kind, double nowMs)
    {
        var o = settings.Standings;
        var layout = o.LayoutAt(layoutIndex);
        // Rebuilt every poll, before the motion is updated with it.
        var view = builder.Build(tracker, layout, format);
        // The time moves on only while rows slide, so a still board stays the same display.
        if (motion.Update(in view, nowMs))
            at = nowMs;
        var look = settings.LookOf(kind);
        // The boolean passed here is false only for the spectating layout (index 2).
        return StandingsOptions2.Create(in view, layout, format, layoutIndex != 2, OverlayReadouts.FromStandings(o), Stats(), o.Order,
            o.NameWidth, look.ClassBand, look.HighlightFade) with { Motion = motion, MotionAt = at };
    }

    // The figures the info bars' readouts show, of the car in focus.
    private RaceStats Stats()
    {
        // A negative focus car means none. Then the position and lap times are 0, and the iRating
        // change is null, as it also is outside a race.
        int car = tracker.GetFocusCar();
        var frame = source.Frame;
        // -1 when the roster has no such car.
        int classIndex = tracker.Roster.CarAt(car)?.ClassIndex ?? -1;
        // Non-positive times read as 0; e.g. 83.5124 s gives 83512 ms.
        static int Ms(double seconds) => seconds > 0 ? (int)Math.Round(seconds * 1000) : 0;
        // The plan's Unset marker becomes null, so the readout shows nothing rather than the
        // marker.
        static int? Set(int value) => value == FuelPlan.Unset ? null : value;
        // The time-of-day variable is divided by 60 and truncated. Brake bias is scaled by 10 and
        // rounded, e.g. 54.32 gives 543.
        return new RaceStats(
            car >= 0 ? tracker.classPos[car] : 0, car >= 0 ? Ms(tracker.lastLap[car]) : 0, car >= 0 ? Ms(tracker.bestLap[car]) : 0,
            car >= 0 && tracker.Roster.Kind == SessionKind.Race ? StandingsBuilder.IRatingChange(tracker, car, classIndex) : null,
            weatherNow.Air10 == WeatherSnapshot.Unset ? null : weatherNow.Air10,
            (int)clock.GetLocalNow().TimeOfDay.TotalMinutes, windNow,
            weatherNow.RainPct == WeatherSnapshot.Unset ? null : weatherNow.RainPct, null,
            timeOfDayVar is null ? null : (int)(frame.GetDouble(timeOfDayVar) / 60), Set(planNow.Level100), Set(planNow.LapsRemain100),
            weatherNow.Wetness, brakeBiasVar is null ? null : (int)Math.Round(frame.GetFloat(brakeBiasVar) * 10));
    }

    /// <summary>
    /// NaN stands for "not known" until ReadPits finds a usable value.
    /// </summary>
    private double pitLimit = double.NaN, boxPct = double.NaN;

    // The session's pit limit (km/h) and the player's box on the lap.
    private void ReadPits(SessionInfo? session)
    {
        // Only the text before the first space is parsed, in the invariant culture. Missing,
        // unparsable or non-positive text leaves the limit NaN.
        string limit = session?.Root["WeekendInfo"]?.Text("TrackPitSpeedLimit") ?? "";
        pitLimit = double.TryParse(limit.Split(' ')[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double kmh)
            && kmh > 0 ? kmh : double.NaN;
        // The box must be a lap fraction in [0, 1). A missing value reads as -1 and becomes NaN.
        double box = session?.Root["DriverInfo"]?.Num("DriverPitTrkPct") ?? -1;
        boxPct = box is >= 0 and < 1 ? box : double.NaN;
    }

    // On the way into the pits (the limiter on) and in the lane.
    private bool PitHelperShows() => onPitRoad || limiter;

    // The next point on the way through the pits, how far it is and the speed against the limit.
    private PitHelperState PitHelper()
    {
        // Off pit road the target stays Entry, and the distance is taken to the lane's ExitPct.
        double pct = frame.LapDist, to = double.NaN;
        var target = PitTarget.Entry;
        if (!onPitRoad)
            to = lane is { } l ? RejoinCalculator.Fraction(l.ExitPct - pct) : double.NaN;
        else if (double.IsFinite(boxPct) && (double.IsFinite(laneEntry)
                     ? RejoinCalculator.Fraction(pct - laneEntry) <= RejoinCalculator.Fraction(boxPct - laneEntry)
                     : RejoinCalculator.Fraction(boxPct - pct) < 0.5))
            (target, to) = (PitTarget.Box, RejoinCalculator.Fraction(boxPct - pct));
        else
            (target, to) = (PitTarget.Exit, lane is { } e ? RejoinCalculator.Fraction(e.ExitPct + e.ExitWidthPct - pct) : double.NaN);
        // int.MinValue marks an unknown distance or track length. E.g. 0.01 of a 5000 m lap is 50
        // m.
        int metres = double.IsFinite(to) && trackMetres > 0 ? (int)Math.Round(to * trackMetres) : int.MinValue;
        // Speed in m/s times 3.6 gives km/h, e.g. 16.5 m/s is 59.4. Both values go through the
        // display units before subtracting. int.MinValue when either is unknown.
        int over = double.IsFinite(pitLimit) && float.IsFinite(frame.Speed)
            ? (int)Math.Round(Units.Speed(frame.Speed * 3.6, units) - Units.Speed(pitLimit, units)) : int.MinValue;
        return new PitHelperState(target, metres, over, units);
    }

    // The traffic card of an alert: the car's number, class colour and name, and what it is to the player.
    private TrafficCard? Card(TrafficAlert a)
    {
        // No card without an alert, or when the alerted car is not in the roster.
        if (a.Kind == TrafficKind.None || tracker.Roster.CarAt(a.Car) is not { } car)
            return null;
        var classes = tracker.Roster.Classes;
        // The unsigned compare also rejects negative class indexes; those cars get white.
        int color = (uint)car.ClassIndex < (uint)classes.Length ? classes[car.ClassIndex].Color : 0xFFFFFF;
        // The gap is sent in tenths, e.g. 1.44 becomes 14.
        return new TrafficCard(a.Kind, car.CarNumber, WidgetPainter.FromRgb(color), (int)Math.Round(a.Gap * 10), Headline(a.Kind, a.Lapping),
            tracker.Roster.CarLabel(car, format.FullNames).Primary);
    }

    /// <summary>
    /// Behind means a faster car coming up; the lapping flag decides between the two wordings on
    /// each side.
    /// </summary>
    private static string Headline(TrafficKind kind, bool lapping) => kind == TrafficKind.Behind
        ? lapping ? "Lapping you" : "Faster car"
        : lapping ? "Lapped car" : "Slower car";

    // The boards' sample: the demo race's field two and a half minutes in.
    private static readonly Lazy<RaceTracker> SampleRace = new(() =>
    {
        // Built once, on first use, and shared by every sample board. The loop ends at 150 s of
        // tracker time or when the simulation stops; the race is disposed and the tracker is kept.
        using var race = new SimulatedRace(tickRate: 10, demoBoardCars: true);
        var tracker = new RaceTracker();
        while (race.Update() && tracker.Time < 150)
            tracker.Update(race);
        return tracker;
    });

    private static object SampleBoard(WidgetKind kind, Settings s, bool practice, bool pit, bool spectating)
    {
        var units = UnitsOf(s);
        var format = FormatOf(s);
        var o = s.Standings;
        switch (kind)
        {
            case WidgetKind.Standings or WidgetKind.SpectatorStandings:
                // Spectator standings always take the race's spectator layout. Otherwise
                // spectating wins over practice.
                int index = kind == WidgetKind.SpectatorStandings ? o.SpectatorLayoutIn(true) : spectating ? 2 : practice ? 1 : 0;
                var look = s.LookOf(kind);
                return StandingsOptions2.Create(new StandingsBuilder().Build(SampleRace.Value, o.LayoutAt(index), format), o.LayoutAt(index), format, index != 2,
                    OverlayReadouts.FromStandings(o), RaceStats.ForUnits(units), o.Order, o.NameWidth, look.ClassBand, look.HighlightFade);
            case WidgetKind.Relative:
                var r = s.Relative;
                return OverlayOptions.Create(TimingBoard.BuildBoard(new BoardOptions(r.Ahead, r.Behind, r.PitCars, r.Box), units), r, format,
                    bar: RaceStats.ForUnits(units), highlightFade: s.LookOf(kind).HighlightFade);
            case WidgetKind.TrackMap:
                // A fixed circle track with three cars, independent of the sample race.
                return TrackMapStyle.Create(new RaceSnapshot2(TrackShape.CreateCircle(), 0, null, null, MapSource.Recorded, null, 1 / 3d, 2 / 3d,
                    [new("7", 3, 0x33CEFF, 0.42, true), new("12", 2, 0x33CEFF, 0.47), new("1", 1, 0xFFDA59, 0.9)], 1), s.TrackMap);
            case WidgetKind.FlagPanel:
                return FlagPanelState.FromOptions(s.FlagPanel);
            case WidgetKind.Weather:
                return OverlayOptions2.Create(WeatherSnapshot.ConvertUnits(units), s.Weather, WindReading.WithUnits(units), format);
            case WidgetKind.Stints:
                return StintsSnapshot.FromOptions(new StintsBuilder().Build(SampleRace.Value, s.Stints), s.Stints, format);
            case WidgetKind.StreamStats:
                return StreamStatsPair.FromOptions(s.StreamStats);
            case WidgetKind.Wind:
                return new WindCompassView(WindReading.WithUnits(units), false, s.Wind.Description, s.Wind.Heading, s.Wind.NorthUp, Formats: format);
            case WidgetKind.Fuel:
                var plan = FuelPlan.ToUnits(in FuelPlan.Initial, format);
                // InPit is set only when the caller asks for the pit view.
                return FuelDisplay.Create(pit ? plan with { InPit = true } : plan, s.Fuel, format);
            case WidgetKind.Traffic:
                return new TrafficCard(TrafficKind.Behind, "1", WidgetPainter.FromRgb(0xFFDA59), 14, Headline(TrafficKind.Behind, true), "C. Hart");
            case WidgetKind.PitHelper:
                return new PitHelperState(PitTarget.Box, 32, 2, units);
            default:
                // Unlike BoardState, an unknown kind throws here, because every previewed kind
                // must have a sample.
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
        }
    }
}

/*
 * Builds the settings panel for each overlay widget. Every row is tied to one getter and setter
 * pair on the shared DashBindings.Instance, so the binding object stores the values, not the rows.
 * Rows are wrapped in named groups. Some rows are conditional: DimWhile pairs a row with a
 * condition, its normal detail text and alternate wording such as "Turn on Fuel at end under
 * Fields to use this." Reveal takes a flag getter and yields rows that are spread into a group
 * with "..". Several widget kinds get their groups from separate builder methods instead of an
 * inline list.
 */
using System.Windows;
using System.Windows.Threading;

namespace RaceOverlay.App;
public partial class MainWindow : System.Windows.Window {
    /// <summary>
    /// Returns the option groups for the given widget kind, and an empty array for any kind not
    /// listed. Standings spreads every group from StandingsGroups and appends SpectatorGroup.
    /// ValueRow takes two parallel arrays: the labels shown and the values stored in the same
    /// order. For example, "Once per lap" is stored as "OncePerLap", and "3 laps" is stored as 3.
    /// Counts[..3] takes the first three entries of Counts and pairs them with 1, 2 and 3. Slider
    /// ranges are given inline, such as 0 to 5 for the fuel safety margin and 50 to 200 for the
    /// track map dot size.
    /// </summary>
    UIElement[] Options(WidgetKind kind) => kind switch {
        WidgetKind.Standings => [.. StandingsGroups(), SpectatorGroup()],
        WidgetKind.Stints => StintsGroups(),
        WidgetKind.Relative => RelativeGroups(),
        WidgetKind.Dash => DashGroups(),
        WidgetKind.Fuel =>
        [
            Group("Layout", ValueRow("Layout", "Table: level and laps on top, then a row per basis with use, fuel laps, refuel and fuel at end.", ["Classic", "Table"], ["Classic", "Table"], DashBindings.Instance.GetFuelLayout, DashBindings.Instance.SetFuelLayout)),
            Group("Fields",
                DimWhile(SwitchRow("Captions", "The small names above the numbers.", DashBindings.Instance.GetFuelCaptions, DashBindings.Instance.SetFuelCaptions), IsTable, "The small names above the numbers.", NotInTable),
                FuelFieldList(
                SwitchRow("Fuel level", null, DashBindings.Instance.GetFuelLevel, DashBindings.Instance.SetFuelLevel),
                SwitchRow("Laps in race", "Laps left to the finish.", DashBindings.Instance.GetFuelLapsInRace, DashBindings.Instance.SetFuelLapsInRace),
                SwitchRow("Last lap", "Fuel used on your last lap.", DashBindings.Instance.GetFuelLastLap, DashBindings.Instance.SetFuelLastLap),
                DimWhile(SwitchRow("Stops", null, DashBindings.Instance.GetFuelStops, DashBindings.Instance.SetFuelStops), IsTable, null, NotInTable),
                SwitchRow("Average", "Fuel used per lap.", DashBindings.Instance.GetFuelAverage, DashBindings.Instance.SetFuelAverage),
                SwitchRow("Laps remain", "How far the fuel in the tank lasts.", DashBindings.Instance.GetFuelLapsRemain, DashBindings.Instance.SetFuelLapsRemain),
                SwitchRow("Refuel", null, DashBindings.Instance.GetFuelRefuel, DashBindings.Instance.SetFuelRefuel),
                SwitchRow("Fuel at end", null, DashBindings.Instance.GetFuelAtEnd, DashBindings.Instance.SetFuelAtEnd),
                DimWhile(SwitchRow("Stint laps", StintLapsDetail, DashBindings.Instance.GetFuelStintLaps, DashBindings.Instance.SetFuelStintLaps), IsTable, StintLapsDetail, NotInTable))),
            Group("Extra laps", [
                SwitchRow("Extra laps", "Pit 1, 2 or 3 laps later by saving fuel: the average that needs and what to add then.", DashBindings.Instance.GetFuelExtraLaps, DashBindings.Instance.SetFuelExtraLaps),
                .. Reveal(DashBindings.Instance.GetFuelExtraLapsFlag, ValueRow("How many", null, Counts[..3], new[] { 1, 2, 3 }, DashBindings.Instance.GetFuelExtraLapsCount, DashBindings.Instance.SetFuelExtraLapsCount),
                    SwitchRow("Show what to add", "Short races only. Longer ones show the stint's laps, unless both are off.", DashBindings.Instance.GetFuelExtraLapsAdd, DashBindings.Instance.SetFuelExtraLapsAdd),
                    DimWhile(SwitchRow("Show total", null, DashBindings.Instance.GetFuelExtraLapsTotal, DashBindings.Instance.SetFuelExtraLapsTotal), IsTable, null, NotInTable),
                    SwitchRow("Needed average", "The average that gets you that many more laps from this tank. Amber: save fuel. Red: over 10 % below your average.", DashBindings.Instance.GetFuelNeededAverage, DashBindings.Instance.SetFuelNeededAverage))]),
            Group("Indicators",
                DimWhile(SwitchRow("Tank bar", TankBarDetail, DashBindings.Instance.GetFuelTankBar, DashBindings.Instance.SetFuelTankBar), IsTable, TankBarDetail, NotInTable),
                SwitchRow("Pit light", "Red under 2 laps of fuel, yellow under 3, green when one stop covers the rest of the race.", DashBindings.Instance.GetFuelPitLight, DashBindings.Instance.SetFuelPitLight)),
            Group("Pit stop",
                SwitchRow("Show refuel screen", "While your car is serviced in its box: the fuel going in and the time left. The bar fills red to orange, green when you can go.", DashBindings.Instance.GetFuelRefuelScreen, DashBindings.Instance.SetFuelRefuelScreen)),
            Group("Calculation",
                ValueRow("Average over", null, ["3 laps", "5 laps", "10 laps"], new[] { 3, 5, 10 }, DashBindings.Instance.GetFuelAverageLaps, DashBindings.Instance.SetFuelAverageLaps),
                SliderRow("Safety margin", 0, 5, DashBindings.Instance.GetFuelMargin, DashBindings.Instance.SetFuelMargin, 0.1, 1, DashBindings.Instance.FormatFuelLitres, "Fuel left in the tank at the finish."),
                ValueRow("Update numbers", "Once per lap: fuel numbers refresh at the line and in the pits. Laps in race always updates live.", ["Live", "Once per lap"], ["Live", "OncePerLap"], DashBindings.Instance.GetFuelUpdateNumbers, DashBindings.Instance.SetFuelUpdateNumbers),
                DimWhile(ValueRow("Fuel at end shows", "Live: fuel left at the finish with the refuel selected in iRacing. Plan: fuel left after adding the calculated amount.", ["Live", "Plan"], ["Selected", "Plan"], DashBindings.Instance.GetFuelAtEndMode, DashBindings.Instance.SetFuelAtEndMode),
                    DashBindings.Instance.GetFuelNotAtEnd, "Live: fuel left at the finish with the refuel selected in iRacing. Plan: fuel left after adding the calculated amount.",
                    "Turn on Fuel at end under Fields to use this."))
        ],
        WidgetKind.Weather => [
            Group("Show",
            SwitchRow("Rain", "In the top bar.", DashBindings.Instance.GetWeatherRain, DashBindings.Instance.SetWeatherRain),
            SwitchRow("Sky", "Clear to overcast, with its icon.", DashBindings.Instance.GetWeatherSky, DashBindings.Instance.SetWeatherSky),
            SwitchRow("Air temperature", null, DashBindings.Instance.GetWeatherAirTemp, DashBindings.Instance.SetWeatherAirTemp),
            SwitchRow("Track temperature", null, DashBindings.Instance.GetWeatherTrackTemp, DashBindings.Instance.SetWeatherTrackTemp),
            SwitchRow("Humidity", null, DashBindings.Instance.GetWeatherHumidity, DashBindings.Instance.SetWeatherHumidity),
            SwitchRow("Track state", "Dry or how wet, and when the session is declared wet.", DashBindings.Instance.GetWeatherTrackState, DashBindings.Instance.SetWeatherTrackState),
            SwitchRow("Track usage", "How much rubber is down.", DashBindings.Instance.GetWeatherTrackUsage, DashBindings.Instance.SetWeatherTrackUsage),
            SwitchRow("Wind", "Speed and direction, as the last row.", DashBindings.Instance.GetWeatherWindRow, DashBindings.Instance.SetWeatherWindRow))],
        WidgetKind.Wind => [
            Group("Show",
                SwitchRow("Description", null, DashBindings.Instance.GetWindDescription, DashBindings.Instance.SetWindDescription),
                SwitchRow("Compass heading", null, DashBindings.Instance.GetWindHeading, DashBindings.Instance.SetWindHeading)),
            Group("Dial",
                SwitchRow("North up", "Map view instead of car-relative.", DashBindings.Instance.GetWindNorthUp, DashBindings.Instance.SetWindNorthUp))],
        WidgetKind.TrackMap => [
            Group("Cars",
                SwitchRow("Other cars", "Off: only your car.", DashBindings.Instance.GetTrackMapOtherCars, DashBindings.Instance.SetTrackMapOtherCars),
                SwitchRow("Off-track warning", "An amber ring round a car that is off the track.", DashBindings.Instance.GetTrackMapOffTrackWarning, DashBindings.Instance.SetTrackMapOffTrackWarning),
                ValueRow("Dot labels", null, ["None", "Car number", "Class position"], ["None", "CarNumber", "ClassPosition"], DashBindings.Instance.GetTrackMapLabels, DashBindings.Instance.SetTrackMapLabels),
                SliderRow("Dot size", 50, 200, DashBindings.Instance.GetTrackMapDotSize, DashBindings.Instance.SetTrackMapDotSize, 1, 100)),
            Group("Map",
                ValueRow("Rotate map", "Auto turns the map so the track fills the box.", ["North up", "Auto", "90°", "180°", "270°"], ["NorthUp", "Auto", "90", "180", "270"], DashBindings.Instance.GetTrackMapRotate, DashBindings.Instance.SetTrackMapRotate),
                ValueRow("Track line", null, ["Thin", "Normal", "Thick"], ["Thin", "Normal", "Thick"], DashBindings.Instance.GetTrackMapLine, DashBindings.Instance.SetTrackMapLine),
                SwitchRow("Sector lines", "A line across the track at each sector boundary.", DashBindings.Instance.GetTrackMapSectorLines, DashBindings.Instance.SetTrackMapSectorLines),
                SwitchRow("Corner names", "Names of famous corners on well-known tracks. They show when the map is big enough to read them.", DashBindings.Instance.GetTrackMapCornerNames, DashBindings.Instance.SetTrackMapCornerNames),
                SwitchRow("Colour legend", null, DashBindings.Instance.GetTrackMapLegend, DashBindings.Instance.SetTrackMapLegend)),
            Group("New tracks",
                SwitchRow("OpenStreetMap downloads", "Downloads the layout of a new track once. Sends only the track's location.", DashBindings.Instance.GetTrackMapOsmDownloads, DashBindings.Instance.SetTrackMapOsmDownloads))],
        WidgetKind.CarLeftRight => CarLeftRightGroups(),
        WidgetKind.Pedals => [
            Group("Layout",
                ValueRow("Bars", "Rounded: wide bars with rounded corners and their names under them.", ["Classic", "Rounded"], ["Classic", "Rounded"], DashBindings.Instance.GetPedalsStyle, DashBindings.Instance.SetPedalsStyle)),
            Group("Show", [
                SwitchRow("Clutch", null, DashBindings.Instance.GetPedalsClutch, DashBindings.Instance.SetPedalsClutch),
                SwitchRow("Gear", null, DashBindings.Instance.GetPedalsGear, DashBindings.Instance.SetPedalsGear),
                SwitchRow("Speed", "In km/h or mph, as set under Units.", DashBindings.Instance.GetPedalsSpeed, DashBindings.Instance.SetPedalsSpeed),
                SwitchRow("Steering", "The wheel, turned as far as yours, with its angle.", DashBindings.Instance.GetPedalsSteering, DashBindings.Instance.SetPedalsSteering),
                .. Reveal(DashBindings.Instance.GetPedalsSteeringAlias, WheelPictureRow()),
                .. Reveal(DashBindings.Instance.IsPedalsWheelShown, SliderRow("Wheel picture size", 100, 200, DashBindings.Instance.GetPedalsWheelPictureSize, DashBindings.Instance.SetPedalsWheelPictureSize, 5, 1))]),
            Group("Alerts",
                SwitchRow("Flash on ABS", "The brake bar blinks amber while the ABS works.", DashBindings.Instance.GetPedalsFlashAbs, DashBindings.Instance.SetPedalsFlashAbs),
                SwitchRow("Flash on TC", "The throttle bar blinks purple while traction control cuts in.", DashBindings.Instance.GetPedalsFlashTc, DashBindings.Instance.SetPedalsFlashTc)),
            PedalColours(),
            Group("Dimensions",
                DimWhile(SliderRow("Bar width", 6, 30, DashBindings.Instance.GetPedalsWidth, DashBindings.Instance.SetPedalsWidth, 1, 1, Px, "Each bar."), DashBindings.Instance.IsPedalsRounded, "Each bar.", "Classic bars only. Rounded bars grow with the height."),
                SliderRow("Bar height", 40, 200, DashBindings.Instance.GetPedalsHeight, DashBindings.Instance.SetPedalsHeight, 1, 1, Px, "The gear and the wheel grow with it."))
        ],
        WidgetKind.FlagPanel => [
            Group("Show",
            SwitchRow("Caption", "The flag's name and what it means, under the board.", DashBindings.Instance.GetFlagPanelCaption, DashBindings.Instance.SetFlagPanelCaption),
            SwitchRow("Blink when waving", "A waving yellow or caution blinks once a second.", DashBindings.Instance.GetFlagPanelBlink, DashBindings.Instance.SetFlagPanelBlink)),
            Group("Green flag",
                SliderRow("Show green for", 0, 10, DashBindings.Instance.GetFlagPanelGreenSeconds, DashBindings.Instance.SetFlagPanelGreenSeconds, 1, 1, DashBindings.Instance.FormatFlagSeconds, "After the start and every restart. 0: never."))
        ],
        WidgetKind.Traffic => [
            Group("Warnings",
                SwitchRow("Faster cars behind", "A faster class, or a car lapping you, closing in.", DashBindings.Instance.GetTrafficBehind, DashBindings.Instance.SetTrafficBehind),
                SwitchRow("Traffic ahead", "A slower class, or a car you're about to lap.", DashBindings.Instance.GetTrafficAhead, DashBindings.Instance.SetTrafficAhead)),
            Group("Calculation",
                SliderRow("Warn within", 1, 5, DashBindings.Instance.GetTrafficWindow, DashBindings.Instance.SetTrafficWindow, 0.1, 1, DashBindings.Instance.FormatSecondsOneDecimal, "The gap on track. A car that drops back clears it."))
        ],
        WidgetKind.PitExit => [
            Group("Dimensions",
                SliderRow("Length", 200, 600, DashBindings.Instance.GetPitExitLength, DashBindings.Instance.SetPitExitLength, 1, 1, Px, "How wide the box is. The strip in it is one lap.")),
            Group("Calculation",
                SliderRow("Clear gap", 0.5, 5, DashBindings.Instance.GetPitExitClear, DashBindings.Instance.SetPitExitClear, 0.1, 1, DashBindings.Instance.FormatPitExitSeconds, "CLEAR when no car is this close where you rejoin.")),
            Group("Visibility",
                ValueRow("Show", "Pit window: only while the Fuel's pit light is on.", ["Always", "Pit window"], ["Always", "PitWindow"], DashBindings.Instance.GetPitExitShow, DashBindings.Instance.SetPitExitShow))
        ],
        WidgetKind.Abs => [
            Group("Light",
                ColourRow("Colour", AbsColours, DashBindings.Instance.GetAbsColor, DashBindings.Instance.SetAbsColor),
                ValueRow("Blink", "Steady stays lit while the ABS works.", ["Steady", "Slow", "Normal", "Fast"], ["Steady", "Slow", "Normal", "Fast"], DashBindings.Instance.GetAbsBlink, DashBindings.Instance.SetAbsBlink))
        ],
        WidgetKind.Inputs => [
            Group("Show",
                SwitchRow("Clutch", null, DashBindings.Instance.GetInputGraphClutch, DashBindings.Instance.SetInputGraphClutch),
                SwitchRow("Steering", "A grey line, up when you steer left.", DashBindings.Instance.GetInputGraphSteering, DashBindings.Instance.SetInputGraphSteering),
                SwitchRow("ABS", "The brake line turns amber where the ABS worked.", DashBindings.Instance.GetInputGraphAbs, DashBindings.Instance.SetInputGraphAbs),
                SwitchRow("TC", "The throttle line turns purple where traction control cut in.", DashBindings.Instance.GetInputGraphTc, DashBindings.Instance.SetInputGraphTc)),
            PedalColours(),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, DashBindings.Instance.GetInputGraphHistory, DashBindings.Instance.SetInputGraphHistory),
                SliderRow("Width", 160, 600, DashBindings.Instance.GetInputGraphWidth, DashBindings.Instance.SetInputGraphWidth, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, DashBindings.Instance.GetInputGraphHeight, DashBindings.Instance.SetInputGraphHeight, 1, 1, Px)),
            Group("Reference lap",
                ProOnly(SwitchRow("Show reference lap", "Faint lines: what you did at the same spot on the track in the reference lap.", CanShowReference, DashBindings.Instance.SetInputGraphShowReference)),
                ReferenceOpenRow())
        ],
        WidgetKind.InputsPanel => [
            Group("Layout",
                ValueRow("Layout", "Strip: everything in one row. Stack: the graph over the bars, gear and wheel.", ["Strip", "Stack"], ["Strip", "Stack"], DashBindings.Instance.GetInputsPanelLayout, DashBindings.Instance.SetInputsPanelLayout)),
            Group("Show", [
                SwitchRow("Clutch", "Its bar and its line.", DashBindings.Instance.GetInputsPanelClutch, DashBindings.Instance.SetInputsPanelClutch),
                SwitchRow("Gear", null, DashBindings.Instance.GetInputsPanelGear, DashBindings.Instance.SetInputsPanelGear),
                SwitchRow("Speed", "In km/h or mph, as set under Units.", DashBindings.Instance.GetInputsPanelSpeed, DashBindings.Instance.SetInputsPanelSpeed),
                SwitchRow("Steering", "The wheel, turned as far as yours.", DashBindings.Instance.GetInputsPanelSteering, DashBindings.Instance.SetInputsPanelSteering),
                .. Reveal(DashBindings.Instance.GetInputsPanelSteeringAlias, WheelPictureRow(true)),
                SwitchRow("Steering line", "A grey line in the graph, up when you steer left.", DashBindings.Instance.GetInputsPanelSteeringLine, DashBindings.Instance.SetInputsPanelSteeringLine)]),
            Group("Alerts",
                SwitchRow("ABS", "The brake turns amber while the ABS works: the line, and the bar blinks.", DashBindings.Instance.GetInputsPanelAbs, DashBindings.Instance.SetInputsPanelAbs),
                SwitchRow("TC", "The throttle turns purple while traction control cuts in: the line, and the bar blinks.", DashBindings.Instance.GetInputsPanelTc, DashBindings.Instance.SetInputsPanelTc)),
            PedalColours(),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, DashBindings.Instance.GetInputsPanelHistory, DashBindings.Instance.SetInputsPanelHistory),
                SliderRow("Width", 160, 600, DashBindings.Instance.GetInputsPanelWidth, DashBindings.Instance.SetInputsPanelWidth, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, DashBindings.Instance.GetInputsPanelHeight, DashBindings.Instance.SetInputsPanelHeight, 1, 1, Px, "In the strip the bars grow with it.")),
            Group("Dimensions", [
                SliderRow("Bar width", 6, 30, DashBindings.Instance.GetInputsPanelBarWidth, DashBindings.Instance.SetInputsPanelBarWidth, 1, 1, Px, "How thick each bar is."),
                .. Reveal(DashBindings.Instance.IsInputsPanelStacked, SliderRow("Bar length", 40, 300, DashBindings.Instance.GetInputsPanelBarLength, DashBindings.Instance.SetInputsPanelBarLength, 1, 1, Px, "The flat bars in the stack."))])
        ],
        WidgetKind.ReferenceGraph => [
            Group("Show",
                SwitchRow("Steering", "A grey line, up where the reference steered left.", DashBindings.Instance.GetReferenceGraphSteering, DashBindings.Instance.SetReferenceGraphSteering),
                SwitchRow("Speed", "A white line, for a lap without pedals: another driver's.", DashBindings.Instance.GetReferenceGraphSpeed, DashBindings.Instance.SetReferenceGraphSpeed)),
            PedalColours(false),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, DashBindings.Instance.GetReferenceGraphHistory, DashBindings.Instance.SetReferenceGraphHistory),
                SliderRow("Width", 160, 600, DashBindings.Instance.GetReferenceGraphWidth, DashBindings.Instance.SetReferenceGraphWidth, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, DashBindings.Instance.GetReferenceGraphHeight, DashBindings.Instance.SetReferenceGraphHeight, 1, 1, Px))
        ],
        WidgetKind.Chat => ChatGroups(),
        WidgetKind.StreamStats => StatsGroups(),
        WidgetKind.LapTimes => [
            Group("Show",
                SwitchRow("Last lap", "Reads Invalid in red when the lap was invalid.", DashBindings.Instance.GetLapTimesLast, DashBindings.Instance.SetLapTimesLast),
                SwitchRow("Best lap", null, DashBindings.Instance.GetLapTimesBest, DashBindings.Instance.SetLapTimesBest),
                SwitchRow("Predicted", "This lap's time if you keep your pace, from iRacing's delta to your best lap.", DashBindings.Instance.GetLapTimesPredicted, DashBindings.Instance.SetLapTimesPredicted))
        ],
        WidgetKind.LapHistory => [
            Group("Columns",
                SwitchRow("To best", "The gap to your best lap.", DashBindings.Instance.GetLapHistoryToBest, DashBindings.Instance.SetLapHistoryToBest),
                SwitchRow("Fuel", "Used on that lap, in your units.", DashBindings.Instance.GetLapHistoryFuel, DashBindings.Instance.SetLapHistoryFuel)),
            Group("Rows",
                SliderRow("Rows", 5, 20, DashBindings.Instance.GetLapHistoryRows, DashBindings.Instance.SetLapHistoryRows, 1, 1, Count, "Your newest laps."))
        ],
        _ => []
    };
}

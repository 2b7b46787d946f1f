using System.Windows;
using System.Windows.Threading;
using RaceOverlay.Overlay;

namespace RaceOverlay.App;
public partial class MainWindow : System.Windows.Window {
    UIElement[] Options(WidgetKind kind) => kind switch {
        WidgetKind.Standings => [.. StandingsGroups(), SpectatorGroup()],
        WidgetKind.Stints => StintsGroups(),
        WidgetKind.Relative => RelativeGroups(),
        WidgetKind.Dash => DashGroups(),
        WidgetKind.Fuel =>
        [
            Group("Layout", ValueRow("Layout", "Table: level and laps on top, then a row per basis with use, fuel laps, refuel and fuel at end.", ["Classic", "Table"], ["Classic", "Table"], d => d.FuelLayout, (d, v) => d with { FuelLayout = v })),
            Group("Fields",
                DimWhile(SwitchRow("Captions", "The small names above the numbers.", d => d.FuelShowCaptions, (d, v) => d with { FuelShowCaptions = v }), IsTable, "The small names above the numbers.", NotInTable),
                FuelFieldList(
                SwitchRow("Fuel level", null, d => d.FuelShowLevel, (d, v) => d with { FuelShowLevel = v }),
                SwitchRow("Laps in race", "Laps left to the finish.", d => d.FuelShowLapsInRace, (d, v) => d with { FuelShowLapsInRace = v }),
                SwitchRow("Last lap", "Fuel used on your last lap.", d => d.FuelShowLastLap, (d, v) => d with { FuelShowLastLap = v }),
                DimWhile(SwitchRow("Stops", null, d => d.FuelShowStops, (d, v) => d with { FuelShowStops = v }), IsTable, null, NotInTable),
                SwitchRow("Average", "Fuel used per lap.", d => d.FuelShowAverage, (d, v) => d with { FuelShowAverage = v }),
                SwitchRow("Laps remain", "How far the fuel in the tank lasts.", d => d.FuelShowRange, (d, v) => d with { FuelShowRange = v }),
                SwitchRow("Refuel", null, d => d.FuelShowRefuel, (d, v) => d with { FuelShowRefuel = v }),
                SwitchRow("Fuel at end", null, d => d.FuelShowAtEnd, (d, v) => d with { FuelShowAtEnd = v }),
                DimWhile(SwitchRow("Stint laps", StintLapsDetail, d => d.FuelShowStintLeft, (d, v) => d with { FuelShowStintLeft = v }), IsTable, StintLapsDetail, NotInTable))),
            Group("Extra laps", [
                SwitchRow("Extra laps", "Pit 1, 2 or 3 laps later by saving fuel: the average that needs and what to add then.", d => d.FuelShowExtraLaps, (d, v) => d with { FuelShowExtraLaps = v }),
                .. Reveal(d => d.FuelShowExtraLaps, ValueRow("How many", null, Counts[..3], new[] { 1, 2, 3 }, d => d.FuelExtraLapsCount, (d, v) => d with { FuelExtraLapsCount = v }),
                    SwitchRow("Show what to add", "Short races only. Longer ones show the stint's laps, unless both are off.", d => d.FuelExtraLapsSave, (d, v) => d with { FuelExtraLapsSave = v }),
                    DimWhile(SwitchRow("Show total", null, d => d.FuelExtraLapsTotal, (d, v) => d with { FuelExtraLapsTotal = v }), IsTable, null, NotInTable),
                    SwitchRow("Needed average", "The average that gets you that many more laps from this tank. Amber: save fuel. Red: over 10 % below your average.", d => d.FuelExtraLapsNeeded, (d, v) => d with { FuelExtraLapsNeeded = v }))]),
            Group("Indicators",
                DimWhile(SwitchRow("Tank bar", TankBarDetail, d => d.FuelShowTankBar, (d, v) => d with { FuelShowTankBar = v }), IsTable, TankBarDetail, NotInTable),
                SwitchRow("Pit light", "Red under 2 laps of fuel, yellow under 3, green when one stop covers the rest of the race.", d => d.FuelShowPitLight, (d, v) => d with { FuelShowPitLight = v })),
            Group("Pit stop",
                SwitchRow("Show refuel screen", "While your car is serviced in its box: the fuel going in and the time left. The bar fills red to orange, green when you can go.", d => d.FuelShowRefuelScreen, (d, v) => d with { FuelShowRefuelScreen = v })),
            Group("Calculation",
                ValueRow("Average over", null, ["3 laps", "5 laps", "10 laps"], new[] { 3, 5, 10 }, d => d.FuelAverageLaps, (d, v) => d with { FuelAverageLaps = v }),
                SliderRow("Safety margin", 0, 5, d => d.FuelSafetyMargin, (d, v) => d with { FuelSafetyMargin = v }, 0.1, 1, v => $"{v:0.0} L", "Fuel left in the tank at the finish."),
                ValueRow("Update numbers", "Once per lap: fuel numbers refresh at the line and in the pits. Laps in race always updates live.", ["Live", "Once per lap"], ["Live", "OncePerLap"], d => d.FuelUpdate, (d, v) => d with { FuelUpdate = v }),
                DimWhile(ValueRow("Fuel at end shows", "Live: fuel left at the finish with the refuel selected in iRacing. Plan: fuel left after adding the calculated amount.", ["Live", "Plan"], ["Selected", "Plan"], d => d.FuelPlanRefuel, (d, v) => d with { FuelPlanRefuel = v }),
                    d => !d.FuelShowAtEnd, "Live: fuel left at the finish with the refuel selected in iRacing. Plan: fuel left after adding the calculated amount.",
                    "Turn on Fuel at end under Fields to use this."))
        ],
        WidgetKind.Weather => [
            Group("Show",
            SwitchRow("Rain", "In the top bar.", d => d.WeatherShowPrecipitation, (d, v) => d with { WeatherShowPrecipitation = v }),
            SwitchRow("Sky", "Clear to overcast, with its icon.", d => d.WeatherShowSky, (d, v) => d with { WeatherShowSky = v }),
            SwitchRow("Air temperature", null, d => d.WeatherShowAirTemp, (d, v) => d with { WeatherShowAirTemp = v }),
            SwitchRow("Track temperature", null, d => d.WeatherShowTrackTemp, (d, v) => d with { WeatherShowTrackTemp = v }),
            SwitchRow("Humidity", null, d => d.WeatherShowHumidity, (d, v) => d with { WeatherShowHumidity = v }),
            SwitchRow("Track state", "Dry or how wet, and when the session is declared wet.", d => d.WeatherShowTrackWetness, (d, v) => d with { WeatherShowTrackWetness = v }),
            SwitchRow("Track usage", "How much rubber is down.", d => d.WeatherShowRubber, (d, v) => d with { WeatherShowRubber = v }),
            SwitchRow("Wind", "Speed and direction, as the last row.", d => d.WeatherShowWind, (d, v) => d with { WeatherShowWind = v }))],
        WidgetKind.Wind => [
            Group("Show",
                SwitchRow("Description", null, d => d.ShowDescription, (d, v) => d with { ShowDescription = v }),
                SwitchRow("Compass heading", null, d => d.ShowHeading, (d, v) => d with { ShowHeading = v })),
            Group("Dial",
                SwitchRow("North up", "Map view instead of car-relative.", d => d.NorthUp, (d, v) => d with { NorthUp = v }))],
        WidgetKind.TrackMap => [
            Group("Cars",
                SwitchRow("Other cars", "Off: only your car.", d => d.TrackMapCars, (d, v) => d with { TrackMapCars = v }),
                SwitchRow("Off-track warning", "An amber ring round a car that is off the track.", d => d.TrackMapOffTrack, (d, v) => d with { TrackMapOffTrack = v }),
                ValueRow("Dot labels", null, ["None", "Car number", "Class position"], ["None", "CarNumber", "ClassPosition"], d => d.TrackMapLabels, (d, v) => d with { TrackMapLabels = v }),
                SliderRow("Dot size", 50, 200, d => d.TrackMapDotSize, (d, v) => d with { TrackMapDotSize = v }, 1, 100)),
            Group("Map",
                ValueRow("Rotate map", "Auto turns the map so the track fills the box.", ["North up", "Auto", "90°", "180°", "270°"], ["NorthUp", "Auto", "90", "180", "270"], d => d.TrackMapRotation, (d, v) => d with { TrackMapRotation = v }),
                ValueRow("Track line", null, ["Thin", "Normal", "Thick"], ["Thin", "Normal", "Thick"], d => d.TrackMapLine, (d, v) => d with { TrackMapLine = v }),
                SwitchRow("Sector lines", "A line across the track at each sector boundary.", d => d.TrackMapSectors, (d, v) => d with { TrackMapSectors = v }),
                SwitchRow("Corner names", "Names of famous corners on well-known tracks. They show when the map is big enough to read them.", d => d.TrackMapCornerNames, (d, v) => d with { TrackMapCornerNames = v }),
                SwitchRow("Colour legend", null, d => d.TrackMapLegend, (d, v) => d with { TrackMapLegend = v })),
            Group("New tracks",
                SwitchRow("OpenStreetMap downloads", "Downloads the layout of a new track once. Sends only the track's location.", d => d.TrackMapDownloads, (d, v) => d with { TrackMapDownloads = v }))],
        WidgetKind.CarLeftRight => CarLeftRightGroups(),
        WidgetKind.Pedals => [
            Group("Layout",
                ValueRow("Bars", "Rounded: wide bars with rounded corners and their names under them.", ["Classic", "Rounded"], ["Classic", "Rounded"], d => d.PedalsStyle, (d, v) => d with { PedalsStyle = v })),
            Group("Show", [
                SwitchRow("Clutch", null, d => d.PedalsShowClutch, (d, v) => d with { PedalsShowClutch = v }),
                SwitchRow("Gear", null, d => d.PedalsShowGear, (d, v) => d with { PedalsShowGear = v }),
                SwitchRow("Speed", "In km/h or mph, as set under Units.", d => d.PedalsShowSpeed, (d, v) => d with { PedalsShowSpeed = v }),
                SwitchRow("Steering", "The wheel, turned as far as yours, with its angle.", d => d.PedalsShowSteering, (d, v) => d with { PedalsShowSteering = v }),
                .. Reveal(d => d.PedalsShowSteering, WheelPictureRow()),
                .. Reveal(d => d.PedalsShowSteering, SliderRow("Wheel picture size", 100, 200, d => d.PedalsCarWheelScale, (d, v) => d with { PedalsCarWheelScale = v }, 5, 1))]),
            Group("Alerts",
                SwitchRow("Flash on ABS", "The brake bar blinks amber while the ABS works.", d => d.PedalsFlashOnAbs, (d, v) => d with { PedalsFlashOnAbs = v }),
                SwitchRow("Flash on TC", "The throttle bar blinks purple while traction control cuts in.", d => d.PedalsFlashOnTraction, (d, v) => d with { PedalsFlashOnTraction = v })),
            PedalColours(),
            Group("Dimensions",
                DimWhile(SliderRow("Bar width", 6, 30, d => d.PedalsBarWidth, (d, v) => d with { PedalsBarWidth = v }, 1, 1, Px, "Each bar."), d => d.PedalsStyle == "Rounded", "Each bar.", "Classic bars only. Rounded bars grow with the height."),
                SliderRow("Bar height", 40, 200, d => d.PedalsHeight, (d, v) => d with { PedalsHeight = v }, 1, 1, Px, "The gear and the wheel grow with it."))
        ],
        WidgetKind.FlagPanel => [
            Group("Show",
            SwitchRow("Caption", "The flag's name and what it means, under the board.", d => d.PanelShowCaption, (d, v) => d with { PanelShowCaption = v }),
            SwitchRow("Blink when waving", "A waving yellow or caution blinks once a second.", d => d.PanelWaveBlink, (d, v) => d with { PanelWaveBlink = v })),
            Group("Green flag",
                SliderRow("Show green for", 0, 10, d => d.PanelGreenDisplaySec, (d, v) => d with { PanelGreenDisplaySec = v }, 1, 1, v => $"{v:0} s", "After the start and every restart. 0: never."))
        ],
        WidgetKind.Traffic => [
            Group("Warnings",
                SwitchRow("Faster cars behind", "A faster class, or a car lapping you, closing in.", d => d.TrafficShowBehind, (d, v) => d with { TrafficShowBehind = v }),
                SwitchRow("Traffic ahead", "A slower class, or a car you're about to lap.", d => d.TrafficShowAhead, (d, v) => d with { TrafficShowAhead = v })),
            Group("Calculation",
                SliderRow("Warn within", 1, 5, d => d.TrafficWarnGapSec, (d, v) => d with { TrafficWarnGapSec = v }, 0.1, 1, v => $"{v:0.0} s", "The gap on track. A car that drops back clears it."))
        ],
        WidgetKind.PitExit => [
            Group("Dimensions",
                SliderRow("Length", 200, 600, d => d.PitExitLength, (d, v) => d with { PitExitLength = v }, 1, 1, Px, "How wide the box is. The strip in it is one lap.")),
            Group("Calculation",
                SliderRow("Clear gap", 0.5, 5, d => d.PitExitClearSec, (d, v) => d with { PitExitClearSec = v }, 0.1, 1, v => $"{v:0.0} s", "CLEAR when no car is this close where you rejoin.")),
            Group("Visibility",
                ValueRow("Show", "Pit window: only while the Fuel's pit light is on.", ["Always", "Pit window"], ["Always", "PitWindow"], d => d.PitExitVisibility, (d, v) => d with { PitExitVisibility = v }))
        ],
        WidgetKind.Abs => [
            Group("Light",
                ColourRow("Colour", AbsColours, d => d.AbsColour, (d, v) => d with { AbsColour = v }),
                ValueRow("Blink", "Steady stays lit while the ABS works.", ["Steady", "Slow", "Normal", "Fast"], ["Steady", "Slow", "Normal", "Fast"], d => d.AbsBlinkRate, (d, v) => d with { AbsBlinkRate = v }))
        ],
        WidgetKind.Inputs => [
            Group("Show",
                SwitchRow("Clutch", null, d => d.ShowClutchLine, (d, v) => d with { ShowClutchLine = v }),
                SwitchRow("Steering", "A grey line, up when you steer left.", d => d.ShowSteeringLine, (d, v) => d with { ShowSteeringLine = v }),
                SwitchRow("ABS", "The brake line turns amber where the ABS worked.", d => d.ShowAbsLine, (d, v) => d with { ShowAbsLine = v }),
                SwitchRow("TC", "The throttle line turns purple where traction control cut in.", d => d.ShowTractionLine, (d, v) => d with { ShowTractionLine = v })),
            PedalColours(),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, d => d.InputsHistorySec, (d, v) => d with { InputsHistorySec = v }),
                SliderRow("Width", 160, 600, d => d.InputsGraphWidth, (d, v) => d with { InputsGraphWidth = v }, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, d => d.InputsGraphHeight, (d, v) => d with { InputsGraphHeight = v }, 1, 1, Px)),
            Group("Reference lap",
                ProOnly(SwitchRow("Show reference lap", "Faint lines: what you did at the same spot on the track in the reference lap.", CanShowReference, (d, v) => d with { InputsShowReference = v })),
                ReferenceOpenRow())
        ],
        WidgetKind.InputsPanel => [
            Group("Layout",
                ValueRow("Layout", "Strip: everything in one row. Stack: the graph over the bars, gear and wheel.", ["Strip", "Stack"], ["Strip", "Stack"], d => d.PanelLayout, (d, v) => d with { PanelLayout = v })),
            Group("Show", [
                SwitchRow("Clutch", "Its bar and its line.", d => d.ShowClutchLine, (d, v) => d with { ShowClutchLine = v }),
                SwitchRow("Gear", null, d => d.PanelShowGear, (d, v) => d with { PanelShowGear = v }),
                SwitchRow("Speed", "In km/h or mph, as set under Units.", d => d.PanelShowSpeed, (d, v) => d with { PanelShowSpeed = v }),
                SwitchRow("Steering", "The wheel, turned as far as yours.", d => d.PanelShowSteering, (d, v) => d with { PanelShowSteering = v }),
                .. Reveal(d => d.PanelShowSteering, WheelPictureRow(true)),
                SwitchRow("Steering line", "A grey line in the graph, up when you steer left.", d => d.ShowSteeringLine, (d, v) => d with { ShowSteeringLine = v })]),
            Group("Alerts",
                SwitchRow("ABS", "The brake turns amber while the ABS works: the line, and the bar blinks.", d => d.ShowAbsLine, (d, v) => d with { ShowAbsLine = v }),
                SwitchRow("TC", "The throttle turns purple while traction control cuts in: the line, and the bar blinks.", d => d.ShowTractionLine, (d, v) => d with { ShowTractionLine = v })),
            PedalColours(),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, d => d.InputsHistorySec, (d, v) => d with { InputsHistorySec = v }),
                SliderRow("Width", 160, 600, d => d.InputsGraphWidth, (d, v) => d with { InputsGraphWidth = v }, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, d => d.InputsGraphHeight, (d, v) => d with { InputsGraphHeight = v }, 1, 1, Px, "In the strip the bars grow with it.")),
            Group("Dimensions", [
                SliderRow("Bar width", 6, 30, d => d.PanelBarWidth, (d, v) => d with { PanelBarWidth = v }, 1, 1, Px, "How thick each bar is."),
                .. Reveal(d => d.PanelLayout == "Stack", SliderRow("Bar length", 40, 300, d => d.PanelBarLength, (d, v) => d with { PanelBarLength = v }, 1, 1, Px, "The flat bars in the stack."))])
        ],
        WidgetKind.ReferenceGraph => [
            Group("Show",
                SwitchRow("Steering", "A grey line, up where the reference steered left.", d => d.RefShowSteering, (d, v) => d with { RefShowSteering = v }),
                SwitchRow("Speed", "A white line, for a lap without pedals: another driver's.", d => d.RefShowSpeed, (d, v) => d with { RefShowSpeed = v })),
            PedalColours(false),
            Group("Graph",
                ValueRow("History", null, ["5 s", "10 s", "20 s"], new[] { 5, 10, 20 }, d => d.InputsHistorySec, (d, v) => d with { InputsHistorySec = v }),
                SliderRow("Width", 160, 600, d => d.InputsGraphWidth, (d, v) => d with { InputsGraphWidth = v }, 1, 1, Px, "Of the area the lines are drawn in."),
                SliderRow("Height", 50, 240, d => d.InputsGraphHeight, (d, v) => d with { InputsGraphHeight = v }, 1, 1, Px))
        ],
        WidgetKind.Chat => ChatGroups(),
        WidgetKind.StreamStats => StatsGroups(),
        WidgetKind.LapTimes => [
            Group("Show",
                SwitchRow("Last lap", "Reads Invalid in red when the lap was invalid.", d => d.LapTimesShowLast, (d, v) => d with { LapTimesShowLast = v }),
                SwitchRow("Best lap", null, d => d.LapTimesShowBest, (d, v) => d with { LapTimesShowBest = v }),
                SwitchRow("Predicted", "This lap's time if you keep your pace, from iRacing's delta to your best lap.", d => d.LapTimesShowPredicted, (d, v) => d with { LapTimesShowPredicted = v }))
        ],
        WidgetKind.LapHistory => [
            Group("Columns",
                SwitchRow("To best", "The gap to your best lap.", d => d.LapHistoryShowGap, (d, v) => d with { LapHistoryShowGap = v }),
                SwitchRow("Fuel", "Used on that lap, in your units.", d => d.LapHistoryShowFuel, (d, v) => d with { LapHistoryShowFuel = v })),
            Group("Rows",
                SliderRow("Rows", 5, 20, d => d.LapHistoryRows, (d, v) => d with { LapHistoryRows = v }, 1, 1, Count, "Your newest laps."))
        ],
        _ => []
    };
}

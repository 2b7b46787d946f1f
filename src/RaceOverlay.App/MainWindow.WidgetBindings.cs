/*
 * Maps each dashboard widget option to a pair of plain functions: a getter that reads one field of
 * a Settings value, and a setter that returns a new Settings in which only that field differs.
 * Fuel, weather, wind, track map, pedals, input graph, inputs panel, reference graph and relative
 * options go through MainWindow's WithFuel-style helpers. Each helper is handed a lambda that
 * copies the options value with a with-expression. Flag panel, traffic, pit exit, ABS, lap times
 * and lap history are instead copied inline as s with { Part = s.Part with { ... } }. None of
 * these methods touches instance fields, so callers must keep the Settings a setter returns; a few
 * members also truncate, round, format or test fixed strings.
 */
using System;
using System.Globalization;

namespace RaceOverlay.App;

public partial class MainWindow
{
    private sealed partial class DashBindings {
            /// <summary>
            /// The lambda gets the current FuelOptions and returns a with-copy where only FuelAtEnd
            /// differs, so every other fuel field keeps its value; WithFuel's Settings result is
            /// passed straight back. Every fuel setter below has this shape and differs only in the
            /// field it names. Because the lambda captures on, the value stored is the one passed
            /// to this call.
            /// </summary>
            internal Settings SetFuelAtEnd(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {FuelAtEnd = on};
                }));
            }

            /// <summary>
            /// Reads the stored flag directly from s.Fuel with no default or fallback, so the value
            /// is whatever the Settings instance carries.
            /// </summary>
            internal bool GetFuelStintLaps(Settings s) {
                return s.Fuel.StintLaps;
            }

            /// <summary>
            /// Changes StintLaps alone through WithFuel; the lambda's with-copy leaves ExtraLaps,
            /// Margin and the other fuel fields as they were.
            /// </summary>
            internal Settings SetFuelStintLaps(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {StintLaps = on};
                }));
            }

            /// <summary>
            /// Returns the same ExtraLaps field as GetFuelExtraLapsFlag below, so both getters
            /// always agree for a given Settings.
            /// </summary>
            internal bool GetFuelExtraLaps(Settings s) {
                return s.Fuel.ExtraLaps;
            }

            /// <summary>
            /// Writing ExtraLaps here changes what both GetFuelExtraLaps and GetFuelExtraLapsFlag
            /// return for the resulting Settings.
            /// </summary>
            internal Settings SetFuelExtraLaps(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {ExtraLaps = on};
                }));
            }

            /// <summary>
            /// Reads ExtraLaps exactly as GetFuelExtraLaps does; it stores nothing of its own and
            /// has no separate setter.
            /// </summary>
            internal bool GetFuelExtraLapsFlag(Settings s) {
                return s.Fuel.ExtraLaps;
            }

            /// <summary>
            /// Returns the stored count as an int with no range check in this method.
            /// </summary>
            internal int GetFuelExtraLapsCount(Settings s) {
                return s.Fuel.ExtraLapsCount;
            }

            /// <summary>
            /// Stores v exactly as given; no clamping happens here, so 0 or a negative number
            /// reaches ExtraLapsCount unchanged.
            /// </summary>
            internal Settings SetFuelExtraLapsCount(Settings s, int v) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {ExtraLapsCount = v};
                }));
            }

            /// <summary>
            /// Reads ExtraLapsAdd, a flag separate from ExtraLaps and ExtraLapsTotal; this getter
            /// does not combine them.
            /// </summary>
            internal bool GetFuelExtraLapsAdd(Settings s) {
                return s.Fuel.ExtraLapsAdd;
            }

            /// <summary>
            /// Only ExtraLapsAdd changes; ExtraLaps and ExtraLapsCount keep their values in the
            /// with-copy.
            /// </summary>
            internal Settings SetFuelExtraLapsAdd(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {ExtraLapsAdd = on};
                }));
            }

            /// <summary>
            /// Reads ExtraLapsTotal from the fuel options as stored.
            /// </summary>
            internal bool GetFuelExtraLapsTotal(Settings s) {
                return s.Fuel.ExtraLapsTotal;
            }

            /// <summary>
            /// Sets ExtraLapsTotal alone; no other extra-lap flag is adjusted to match.
            /// </summary>
            internal Settings SetFuelExtraLapsTotal(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {ExtraLapsTotal = on};
                }));
            }

            /// <summary>
            /// Returns NeededAverage unchanged from the current fuel options.
            /// </summary>
            internal bool GetFuelNeededAverage(Settings s) {
                return s.Fuel.NeededAverage;
            }

            /// <summary>
            /// Replaces NeededAverage through WithFuel, leaving AverageLaps untouched.
            /// </summary>
            internal Settings SetFuelNeededAverage(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {NeededAverage = on};
                }));
            }

            /// <summary>
            /// Reads the TankBar flag.
            /// </summary>
            internal bool GetFuelTankBar(Settings s) {
                return s.Fuel.TankBar;
            }

            /// <summary>
            /// Copies the fuel options with TankBar replaced and hands the copy to WithFuel.
            /// </summary>
            internal Settings SetFuelTankBar(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {TankBar = on};
                }));
            }

            /// <summary>
            /// Reads the PitLight flag.
            /// </summary>
            internal bool GetFuelPitLight(Settings s) {
                return s.Fuel.PitLight;
            }

            /// <summary>
            /// Only PitLight differs in the copy given to WithFuel.
            /// </summary>
            internal Settings SetFuelPitLight(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {PitLight = on};
                }));
            }

            /// <summary>
            /// Reads the RefuelScreen flag.
            /// </summary>
            internal bool GetFuelRefuelScreen(Settings s) {
                return s.Fuel.RefuelScreen;
            }

            /// <summary>
            /// Replaces RefuelScreen; all other fuel fields carry over.
            /// </summary>
            internal Settings SetFuelRefuelScreen(Settings s, bool on) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {RefuelScreen = on};
                }));
            }

            /// <summary>
            /// Returns the stored AverageLaps int as is.
            /// </summary>
            internal int GetFuelAverageLaps(Settings s) {
                return s.Fuel.AverageLaps;
            }

            /// <summary>
            /// Stores v without bounds, so 0 or negative values reach AverageLaps as passed.
            /// </summary>
            internal Settings SetFuelAverageLaps(Settings s, int v) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {AverageLaps = v};
                }));
            }

            /// <summary>
            /// Returns Margin as a double with no rounding applied on read.
            /// </summary>
            internal double GetFuelMargin(Settings s) {
                return s.Fuel.Margin;
            }

            /// <summary>
            /// Stores v at full double precision; unlike the traffic window and pit-exit clear
            /// setters, no Math.Round is applied.
            /// </summary>
            internal Settings SetFuelMargin(Settings s, double v) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {Margin = v};
                }));
            }

            /// <summary>
            /// Formats with one decimal place in the invariant culture, so the separator is always
            /// a dot whatever the system locale; 12.34 gives "12.3 L" and 5 gives "5.0 L".
            /// </summary>
            internal string FormatFuelLitres(double v) {
                return v.ToString("F1", CultureInfo.InvariantCulture) + " L";
            }

            /// <summary>
            /// Returns the UpdateNumbers string as stored, with no mapping to another value.
            /// </summary>
            internal string GetFuelUpdateNumbers(Settings s) {
                return s.Fuel.UpdateNumbers;
            }

            /// <summary>
            /// Stores v verbatim; no check is made against a set of allowed strings.
            /// </summary>
            internal Settings SetFuelUpdateNumbers(Settings s, string v) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {UpdateNumbers = v};
                }));
            }

            /// <summary>
            /// Returns FuelAtEndMode as stored.
            /// </summary>
            internal string GetFuelAtEndMode(Settings s) {
                return s.Fuel.FuelAtEndMode;
            }

            /// <summary>
            /// Replaces FuelAtEndMode only; the FuelAtEnd flag itself is not touched.
            /// </summary>
            internal Settings SetFuelAtEndMode(Settings s, string v) {
                return MainWindow.WithFuel(s, new Func<FuelOptions, FuelOptions>((FuelOptions o) => {
                    return o with {FuelAtEndMode = v};
                }));
            }

            /// <summary>
            /// Negation of FuelAtEnd: it is true when that flag is off, so SetFuelAtEnd(s, false)
            /// makes this return true. It reads the same field and keeps no state of its own.
            /// </summary>
            internal bool GetFuelNotAtEnd(Settings s) {
                return !s.Fuel.FuelAtEnd;
            }

            /// <summary>
            /// Weather getters read s.Weather fields directly; each paired setter rewrites one
            /// field via WithWeather.
            /// </summary>
            internal bool GetWeatherRain(Settings s) {
                return s.Weather.Rain;
            }

            /// <summary>
            /// The lambda copies WeatherOptions with only Rain replaced, and WithWeather's Settings
            /// is returned unchanged.
            /// </summary>
            internal Settings SetWeatherRain(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {Rain = on};
                }));
            }

            /// <summary>
            /// Reads the Sky flag.
            /// </summary>
            internal bool GetWeatherSky(Settings s) {
                return s.Weather.Sky;
            }

            /// <summary>
            /// Only Sky changes in the copy handed to WithWeather.
            /// </summary>
            internal Settings SetWeatherSky(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {Sky = on};
                }));
            }

            /// <summary>
            /// Reads the AirTemp flag.
            /// </summary>
            internal bool GetWeatherAirTemp(Settings s) {
                return s.Weather.AirTemp;
            }

            /// <summary>
            /// Replaces AirTemp; TrackTemp is a separate field and keeps its value.
            /// </summary>
            internal Settings SetWeatherAirTemp(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {AirTemp = on};
                }));
            }

            /// <summary>
            /// Reads the TrackTemp flag.
            /// </summary>
            internal bool GetWeatherTrackTemp(Settings s) {
                return s.Weather.TrackTemp;
            }

            /// <summary>
            /// Replaces TrackTemp alone.
            /// </summary>
            internal Settings SetWeatherTrackTemp(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {TrackTemp = on};
                }));
            }

            /// <summary>
            /// Reads the Humidity flag.
            /// </summary>
            internal bool GetWeatherHumidity(Settings s) {
                return s.Weather.Humidity;
            }

            /// <summary>
            /// Only Humidity changes in the weather copy.
            /// </summary>
            internal Settings SetWeatherHumidity(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {Humidity = on};
                }));
            }

            /// <summary>
            /// Reads the TrackState flag.
            /// </summary>
            internal bool GetWeatherTrackState(Settings s) {
                return s.Weather.TrackState;
            }

            /// <summary>
            /// Replaces TrackState; TrackUsage is untouched.
            /// </summary>
            internal Settings SetWeatherTrackState(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {TrackState = on};
                }));
            }

            /// <summary>
            /// Reads the TrackUsage flag.
            /// </summary>
            internal bool GetWeatherTrackUsage(Settings s) {
                return s.Weather.TrackUsage;
            }

            /// <summary>
            /// Only TrackUsage differs in the copy.
            /// </summary>
            internal Settings SetWeatherTrackUsage(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {TrackUsage = on};
                }));
            }

            /// <summary>
            /// Reads WindRow from the weather options, not from s.Wind.
            /// </summary>
            internal bool GetWeatherWindRow(Settings s) {
                return s.Weather.WindRow;
            }

            /// <summary>
            /// Sets WindRow through WithWeather, so s.Wind is unaffected by this setter.
            /// </summary>
            internal Settings SetWeatherWindRow(Settings s, bool on) {
                return MainWindow.WithWeather(s, new Func<WeatherOptions, WeatherOptions>((WeatherOptions o) => {
                    return o with {WindRow = on};
                }));
            }

            /// <summary>
            /// Wind getters read s.Wind; their setters go through WithWind instead of WithWeather.
            /// </summary>
            internal bool GetWindDescription(Settings s) {
                return s.Wind.Description;
            }

            /// <summary>
            /// Copies WindOptions with Description replaced.
            /// </summary>
            internal Settings SetWindDescription(Settings s, bool on) {
                return MainWindow.WithWind(s, new Func<WindOptions, WindOptions>((WindOptions o) => {
                    return o with {Description = on};
                }));
            }

            /// <summary>
            /// Reads the Heading flag.
            /// </summary>
            internal bool GetWindHeading(Settings s) {
                return s.Wind.Heading;
            }

            /// <summary>
            /// Only Heading changes in the copy given to WithWind.
            /// </summary>
            internal Settings SetWindHeading(Settings s, bool on) {
                return MainWindow.WithWind(s, new Func<WindOptions, WindOptions>((WindOptions o) => {
                    return o with {Heading = on};
                }));
            }

            /// <summary>
            /// Reads the NorthUp flag.
            /// </summary>
            internal bool GetWindNorthUp(Settings s) {
                return s.Wind.NorthUp;
            }

            /// <summary>
            /// Replaces NorthUp; Heading keeps its value.
            /// </summary>
            internal Settings SetWindNorthUp(Settings s, bool on) {
                return MainWindow.WithWind(s, new Func<WindOptions, WindOptions>((WindOptions o) => {
                    return o with {NorthUp = on};
                }));
            }

            /// <summary>
            /// Track map getters read s.TrackMap; setters rebuild one field via WithTrackMap.
            /// </summary>
            internal bool GetTrackMapOtherCars(Settings s) {
                return s.TrackMap.OtherCars;
            }

            /// <summary>
            /// The TrackMapOptions copy differs only in OtherCars.
            /// </summary>
            internal Settings SetTrackMapOtherCars(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {OtherCars = on};
                }));
            }

            /// <summary>
            /// Reads the OffTrackWarning flag.
            /// </summary>
            internal bool GetTrackMapOffTrackWarning(Settings s) {
                return s.TrackMap.OffTrackWarning;
            }

            /// <summary>
            /// Only OffTrackWarning changes.
            /// </summary>
            internal Settings SetTrackMapOffTrackWarning(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {OffTrackWarning = on};
                }));
            }

            /// <summary>
            /// Returns the Labels string as stored.
            /// </summary>
            internal string GetTrackMapLabels(Settings s) {
                return s.TrackMap.Labels;
            }

            /// <summary>
            /// Stores the string v verbatim; nothing here checks it against known label choices.
            /// </summary>
            internal Settings SetTrackMapLabels(Settings s, string v) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {Labels = v};
                }));
            }

            /// <summary>
            /// DotSize is kept as a double, so no truncation happens on read.
            /// </summary>
            internal double GetTrackMapDotSize(Settings s) {
                return s.TrackMap.DotSize;
            }

            /// <summary>
            /// Stores v at full precision, unlike the pedal and graph sizes, which are cast to int.
            /// </summary>
            internal Settings SetTrackMapDotSize(Settings s, double v) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {DotSize = v};
                }));
            }

            /// <summary>
            /// Returns Rotate as a string as stored.
            /// </summary>
            internal string GetTrackMapRotate(Settings s) {
                return s.TrackMap.Rotate;
            }

            /// <summary>
            /// Stores v verbatim in Rotate.
            /// </summary>
            internal Settings SetTrackMapRotate(Settings s, string v) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {Rotate = v};
                }));
            }

            /// <summary>
            /// Returns the Line string.
            /// </summary>
            internal string GetTrackMapLine(Settings s) {
                return s.TrackMap.Line;
            }

            /// <summary>
            /// Replaces Line; SectorLines is a separate bool and is untouched.
            /// </summary>
            internal Settings SetTrackMapLine(Settings s, string v) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {Line = v};
                }));
            }

            /// <summary>
            /// Reads the SectorLines flag.
            /// </summary>
            internal bool GetTrackMapSectorLines(Settings s) {
                return s.TrackMap.SectorLines;
            }

            /// <summary>
            /// Only SectorLines changes in the copy.
            /// </summary>
            internal Settings SetTrackMapSectorLines(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {SectorLines = on};
                }));
            }

            /// <summary>
            /// Reads the CornerNames flag.
            /// </summary>
            internal bool GetTrackMapCornerNames(Settings s) {
                return s.TrackMap.CornerNames;
            }

            /// <summary>
            /// Replaces CornerNames alone.
            /// </summary>
            internal Settings SetTrackMapCornerNames(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {CornerNames = on};
                }));
            }

            /// <summary>
            /// Reads the Legend flag.
            /// </summary>
            internal bool GetTrackMapLegend(Settings s) {
                return s.TrackMap.Legend;
            }

            /// <summary>
            /// Only Legend changes in the track map copy.
            /// </summary>
            internal Settings SetTrackMapLegend(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {Legend = on};
                }));
            }

            /// <summary>
            /// Reads the OsmDownloads flag as stored.
            /// </summary>
            internal bool GetTrackMapOsmDownloads(Settings s) {
                return s.TrackMap.OsmDownloads;
            }

            /// <summary>
            /// Sets OsmDownloads through WithTrackMap like the other track map toggles.
            /// </summary>
            internal Settings SetTrackMapOsmDownloads(Settings s, bool on) {
                return MainWindow.WithTrackMap(s, new Func<TrackMapOptions, TrackMapOptions>((TrackMapOptions o) => {
                    return o with {OsmDownloads = on};
                }));
            }

            /// <summary>
            /// Returns Style; IsPedalsRounded compares this same field with a fixed string.
            /// </summary>
            internal string GetPedalsStyle(Settings s) {
                return s.Pedals.Style;
            }

            /// <summary>
            /// Stores v verbatim, so a value spelled differently from "Rounded" makes
            /// IsPedalsRounded false.
            /// </summary>
            internal Settings SetPedalsStyle(Settings s, string v) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Style = v};
                }));
            }

            /// <summary>
            /// Pedal getters read s.Pedals; setters go through WithPedals.
            /// </summary>
            internal bool GetPedalsClutch(Settings s) {
                return s.Pedals.Clutch;
            }

            /// <summary>
            /// The PedalsOptions copy differs only in Clutch.
            /// </summary>
            internal Settings SetPedalsClutch(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Clutch = on};
                }));
            }

            /// <summary>
            /// Reads the Gear flag.
            /// </summary>
            internal bool GetPedalsGear(Settings s) {
                return s.Pedals.Gear;
            }

            /// <summary>
            /// Replaces Gear alone.
            /// </summary>
            internal Settings SetPedalsGear(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Gear = on};
                }));
            }

            /// <summary>
            /// Reads the Speed flag.
            /// </summary>
            internal bool GetPedalsSpeed(Settings s) {
                return s.Pedals.Speed;
            }

            /// <summary>
            /// Only Speed changes.
            /// </summary>
            internal Settings SetPedalsSpeed(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Speed = on};
                }));
            }

            /// <summary>
            /// Returns Steering, the same field read by GetPedalsSteeringAlias and
            /// IsPedalsWheelShown.
            /// </summary>
            internal bool GetPedalsSteering(Settings s) {
                return s.Pedals.Steering;
            }

            /// <summary>
            /// Turning Steering off also makes IsPedalsWheelShown false, whatever Wheel holds.
            /// </summary>
            internal Settings SetPedalsSteering(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Steering = on};
                }));
            }

            /// <summary>
            /// Reads Steering just as GetPedalsSteering does; both return the same value for any
            /// Settings.
            /// </summary>
            internal bool GetPedalsSteeringAlias(Settings s) {
                return s.Pedals.Steering;
            }

            /// <summary>
            /// True only when Steering is on and Wheel has at least one element; &amp;&amp;
            /// short-circuits, so Wheel is read only when Steering is true, and it must then be
            /// non-null.
            /// </summary>
            internal bool IsPedalsWheelShown(Settings s) {
                return s.Pedals.Steering && s.Pedals.Wheel.Length > 0;
            }

            /// <summary>
            /// Returns the stored int widened to double.
            /// </summary>
            internal double GetPedalsWheelPictureSize(Settings s) {
                return s.Pedals.WheelPictureSize;
            }

            /// <summary>
            /// The cast truncates toward zero, so 120.7 is stored as 120 and 0.9 as 0.
            /// </summary>
            internal Settings SetPedalsWheelPictureSize(Settings s, double v) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {WheelPictureSize = (int)v};
                }));
            }

            /// <summary>
            /// Reads the FlashAbs flag.
            /// </summary>
            internal bool GetPedalsFlashAbs(Settings s) {
                return s.Pedals.FlashAbs;
            }

            /// <summary>
            /// Only FlashAbs changes in the pedal copy.
            /// </summary>
            internal Settings SetPedalsFlashAbs(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {FlashAbs = on};
                }));
            }

            /// <summary>
            /// Reads the FlashTc flag.
            /// </summary>
            internal bool GetPedalsFlashTc(Settings s) {
                return s.Pedals.FlashTc;
            }

            /// <summary>
            /// Replaces FlashTc alone.
            /// </summary>
            internal Settings SetPedalsFlashTc(Settings s, bool on) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {FlashTc = on};
                }));
            }

            /// <summary>
            /// Width is returned as a double, though the setter stores an int.
            /// </summary>
            internal double GetPedalsWidth(Settings s) {
                return s.Pedals.Width;
            }

            /// <summary>
            /// Truncates before storing: 80.6 becomes 80.
            /// </summary>
            internal Settings SetPedalsWidth(Settings s, double v) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Width = (int)v};
                }));
            }

            /// <summary>
            /// Ordinal, case-sensitive equality with "Rounded"; "rounded" or a null Style gives
            /// false.
            /// </summary>
            internal bool IsPedalsRounded(Settings s) {
                return s.Pedals.Style == "Rounded";
            }

            /// <summary>
            /// Returns the stored Height as a double.
            /// </summary>
            internal double GetPedalsHeight(Settings s) {
                return s.Pedals.Height;
            }

            /// <summary>
            /// Truncates toward zero before storing, as the width setter does.
            /// </summary>
            internal Settings SetPedalsHeight(Settings s, double v) {
                return MainWindow.WithPedals(s, new Func<PedalsOptions, PedalsOptions>((PedalsOptions o) => {
                    return o with {Height = (int)v};
                }));
            }

            /// <summary>
            /// Flag panel, traffic, pit exit, ABS, lap times and lap history setters copy inline
            /// instead of through a With helper.
            /// </summary>
            internal bool GetFlagPanelCaption(Settings s) {
                return s.FlagPanel.Caption;
            }

            /// <summary>
            /// Nested with-expressions: FlagPanel is copied with Caption replaced, then s is copied
            /// with that new FlagPanel; the s passed in is not modified.
            /// </summary>
            internal Settings SetFlagPanelCaption(Settings s, bool on) {
                return s with {FlagPanel = s.FlagPanel with {Caption = on}};
            }

            /// <summary>
            /// Reads the Blink flag of the flag panel.
            /// </summary>
            internal bool GetFlagPanelBlink(Settings s) {
                return s.FlagPanel.Blink;
            }

            /// <summary>
            /// Same nested copy as the caption setter, replacing only Blink.
            /// </summary>
            internal Settings SetFlagPanelBlink(Settings s, bool on) {
                return s with {FlagPanel = s.FlagPanel with {Blink = on}};
            }

            /// <summary>
            /// Returns GreenSeconds as a double.
            /// </summary>
            internal double GetFlagPanelGreenSeconds(Settings s) {
                return s.FlagPanel.GreenSeconds;
            }

            /// <summary>
            /// Truncates before storing: 4.9 becomes 4.
            /// </summary>
            internal Settings SetFlagPanelGreenSeconds(Settings s, double v) {
                return s with {FlagPanel = s.FlagPanel with {GreenSeconds = (int)v}};
            }

            /// <summary>
            /// Appends " s" to the text MainWindow.Count produces for v.
            /// </summary>
            internal string FormatFlagSeconds(double v) {
                return  MainWindow.Count(v) + " s";
            }

            /// <summary>
            /// Reads the Behind flag.
            /// </summary>
            internal bool GetTrafficBehind(Settings s) {
                return s.Traffic.Behind;
            }

            /// <summary>
            /// Copies Traffic with Behind replaced, then copies s around it.
            /// </summary>
            internal Settings SetTrafficBehind(Settings s, bool on) {
                return s with {Traffic = s.Traffic with {Behind = on}};
            }

            /// <summary>
            /// Reads the Ahead flag.
            /// </summary>
            internal bool GetTrafficAhead(Settings s) {
                return s.Traffic.Ahead;
            }

            /// <summary>
            /// Only Ahead differs in the new Traffic value.
            /// </summary>
            internal Settings SetTrafficAhead(Settings s, bool on) {
                return s with {Traffic = s.Traffic with {Ahead = on}};
            }

            /// <summary>
            /// Returns Window, which the setter has already rounded.
            /// </summary>
            internal double GetTrafficWindow(Settings s) {
                return s.Traffic.Window;
            }

            /// <summary>
            /// Rounds to one decimal using Math.Round's default to-even midpoint rule: 3.14 becomes
            /// 3.1 and 2.25 becomes 2.2.
            /// </summary>
            internal Settings SetTrafficWindow(Settings s, double v) {
                return s with {Traffic = s.Traffic with {Window = Math.Round(v, 1)}};
            }

            /// <summary>
            /// One decimal in the invariant culture: 1.25 is shown with a dot separator, followed
            /// by " s".
            /// </summary>
            internal string FormatSecondsOneDecimal(double v) {
                return v.ToString("F1", CultureInfo.InvariantCulture) + " s";
            }

            /// <summary>
            /// Returns the integer Length as a double.
            /// </summary>
            internal double GetPitExitLength(Settings s) {
                return s.PitExit.Length;
            }

            /// <summary>
            /// Truncates toward zero: 150.9 is stored as 150.
            /// </summary>
            internal Settings SetPitExitLength(Settings s, double v) {
                return s with {PitExit = s.PitExit with {Length = (int)v}};
            }

            /// <summary>
            /// Returns Clear, already rounded to one decimal by its setter.
            /// </summary>
            internal double GetPitExitClear(Settings s) {
                return s.PitExit.Clear;
            }

            /// <summary>
            /// Rounds to one decimal with the to-even midpoint rule before storing, like the
            /// traffic window.
            /// </summary>
            internal Settings SetPitExitClear(Settings s, double v) {
                return s with {PitExit = s.PitExit with {Clear = Math.Round(v, 1)}};
            }

            /// <summary>
            /// Same format as FormatSecondsOneDecimal: one decimal, invariant culture, " s" suffix.
            /// </summary>
            internal string FormatPitExitSeconds(double v) {
                return v.ToString("F1", CultureInfo.InvariantCulture) + " s";
            }

            /// <summary>
            /// Returns the Show string as stored.
            /// </summary>
            internal string GetPitExitShow(Settings s) {
                return s.PitExit.Show;
            }

            /// <summary>
            /// Stores v verbatim in Show.
            /// </summary>
            internal Settings SetPitExitShow(Settings s, string v) {
                return s with {PitExit = s.PitExit with {Show = v}};
            }

            /// <summary>
            /// Returns the ABS Color string with no parsing.
            /// </summary>
            internal string GetAbsColor(Settings s) {
                return s.Abs.Color;
            }

            /// <summary>
            /// Stores c verbatim; nothing here checks it is a valid colour.
            /// </summary>
            internal Settings SetAbsColor(Settings s, string c) {
                return s with { Abs = s.Abs with { Color = c } };
            }

            /// <summary>
            /// Blink here is a string, unlike the flag panel's bool Blink.
            /// </summary>
            internal string GetAbsBlink(Settings s) {
                return s.Abs.Blink;
            }

            /// <summary>
            /// Stores the string v as given.
            /// </summary>
            internal Settings SetAbsBlink(Settings s, string v) {
                return s with {Abs = s.Abs with {Blink = v}};
            }

            /// <summary>
            /// Input graph getters read s.Inputs; setters go through WithInputs.
            /// </summary>
            internal bool GetInputGraphClutch(Settings s) {
                return s.Inputs.Clutch;
            }

            /// <summary>
            /// The InputGraphOptions copy differs only in Clutch.
            /// </summary>
            internal Settings SetInputGraphClutch(Settings s, bool on) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Clutch = on};
                }));
            }

            /// <summary>
            /// Reads the Steering flag of the input graph, separate from the pedals and inputs
            /// panel flags.
            /// </summary>
            internal bool GetInputGraphSteering(Settings s) {
                return s.Inputs.Steering;
            }

            /// <summary>
            /// Replaces Steering in s.Inputs only.
            /// </summary>
            internal Settings SetInputGraphSteering(Settings s, bool on) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Steering = on};
                }));
            }

            /// <summary>
            /// Reads the Abs flag.
            /// </summary>
            internal bool GetInputGraphAbs(Settings s) {
                return s.Inputs.Abs;
            }

            /// <summary>
            /// Only Abs changes.
            /// </summary>
            internal Settings SetInputGraphAbs(Settings s, bool on) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Abs = on};
                }));
            }

            /// <summary>
            /// Reads the Tc flag.
            /// </summary>
            internal bool GetInputGraphTc(Settings s) {
                return s.Inputs.Tc;
            }

            /// <summary>
            /// Replaces Tc alone.
            /// </summary>
            internal Settings SetInputGraphTc(Settings s, bool on) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Tc = on};
                }));
            }

            /// <summary>
            /// Returns History as an int.
            /// </summary>
            internal int GetInputGraphHistory(Settings s) {
                return s.Inputs.History;
            }

            /// <summary>
            /// Stores v as given, including zero.
            /// </summary>
            internal Settings SetInputGraphHistory(Settings s, int v) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {History = v};
                }));
            }

            /// <summary>
            /// Returns Width as a double.
            /// </summary>
            internal double GetInputGraphWidth(Settings s) {
                return s.Inputs.Width;
            }

            /// <summary>
            /// Truncates before storing: 300.8 becomes 300.
            /// </summary>
            internal Settings SetInputGraphWidth(Settings s, double v) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Width = (int)v};
                }));
            }

            /// <summary>
            /// Returns Height as a double.
            /// </summary>
            internal double GetInputGraphHeight(Settings s) {
                return s.Inputs.Height;
            }

            /// <summary>
            /// Truncates toward zero before storing.
            /// </summary>
            internal Settings SetInputGraphHeight(Settings s, double v) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {Height = (int)v};
                }));
            }

            /// <summary>
            /// Copies the input graph options with ShowReference replaced.
            /// </summary>
            internal Settings SetInputGraphShowReference(Settings s, bool on) {
                return MainWindow.WithInputs(s, new Func<InputGraphOptions, InputGraphOptions>((InputGraphOptions o) => {
                    return o with {ShowReference = on};
                }));
            }

            /// <summary>
            /// Returns Layout; IsInputsPanelStacked compares this same field.
            /// </summary>
            internal string GetInputsPanelLayout(Settings s) {
                return s.InputsPanel.Layout;
            }

            /// <summary>
            /// Stores v verbatim, so only the exact string "Stack" makes IsInputsPanelStacked true.
            /// </summary>
            internal Settings SetInputsPanelLayout(Settings s, string v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Layout = v};
                }));
            }

            /// <summary>
            /// Inputs panel getters read s.InputsPanel; setters go through WithInputsPanel.
            /// </summary>
            internal bool GetInputsPanelClutch(Settings s) {
                return s.InputsPanel.Clutch;
            }

            /// <summary>
            /// Only Clutch changes in the InputsPanelOptions copy.
            /// </summary>
            internal Settings SetInputsPanelClutch(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Clutch = on};
                }));
            }

            /// <summary>
            /// Reads the Gear flag.
            /// </summary>
            internal bool GetInputsPanelGear(Settings s) {
                return s.InputsPanel.Gear;
            }

            /// <summary>
            /// Replaces Gear alone.
            /// </summary>
            internal Settings SetInputsPanelGear(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Gear = on};
                }));
            }

            /// <summary>
            /// Reads the Speed flag.
            /// </summary>
            internal bool GetInputsPanelSpeed(Settings s) {
                return s.InputsPanel.Speed;
            }

            /// <summary>
            /// Only Speed changes.
            /// </summary>
            internal Settings SetInputsPanelSpeed(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Speed = on};
                }));
            }

            /// <summary>
            /// Returns Steering, the same field that GetInputsPanelSteeringAlias reads.
            /// </summary>
            internal bool GetInputsPanelSteering(Settings s) {
                return s.InputsPanel.Steering;
            }

            /// <summary>
            /// Setting Steering here changes what both steering getters return.
            /// </summary>
            internal Settings SetInputsPanelSteering(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Steering = on};
                }));
            }

            /// <summary>
            /// Reads the same Steering field as GetInputsPanelSteering.
            /// </summary>
            internal bool GetInputsPanelSteeringAlias(Settings s) {
                return s.InputsPanel.Steering;
            }

            /// <summary>
            /// SteeringLine is a separate flag from Steering.
            /// </summary>
            internal bool GetInputsPanelSteeringLine(Settings s) {
                return s.InputsPanel.SteeringLine;
            }

            /// <summary>
            /// Replaces SteeringLine; Steering is left as it was.
            /// </summary>
            internal Settings SetInputsPanelSteeringLine(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {SteeringLine = on};
                }));
            }

            /// <summary>
            /// Reads the Abs flag.
            /// </summary>
            internal bool GetInputsPanelAbs(Settings s) {
                return s.InputsPanel.Abs;
            }

            /// <summary>
            /// Only Abs changes.
            /// </summary>
            internal Settings SetInputsPanelAbs(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Abs = on};
                }));
            }

            /// <summary>
            /// Reads the Tc flag.
            /// </summary>
            internal bool GetInputsPanelTc(Settings s) {
                return s.InputsPanel.Tc;
            }

            /// <summary>
            /// Replaces Tc alone.
            /// </summary>
            internal Settings SetInputsPanelTc(Settings s, bool on) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Tc = on};
                }));
            }

            /// <summary>
            /// Returns History as an int.
            /// </summary>
            internal int GetInputsPanelHistory(Settings s) {
                return s.InputsPanel.History;
            }

            /// <summary>
            /// Stores v without bounds.
            /// </summary>
            internal Settings SetInputsPanelHistory(Settings s, int v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {History = v};
                }));
            }

            /// <summary>
            /// Returns Width as a double.
            /// </summary>
            internal double GetInputsPanelWidth(Settings s) {
                return s.InputsPanel.Width;
            }

            /// <summary>
            /// Truncates before storing.
            /// </summary>
            internal Settings SetInputsPanelWidth(Settings s, double v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Width = (int)v};
                }));
            }

            /// <summary>
            /// Returns Height as a double.
            /// </summary>
            internal double GetInputsPanelHeight(Settings s) {
                return s.InputsPanel.Height;
            }

            /// <summary>
            /// Truncates toward zero before storing.
            /// </summary>
            internal Settings SetInputsPanelHeight(Settings s, double v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {Height = (int)v};
                }));
            }

            /// <summary>
            /// Returns BarWidth as a double.
            /// </summary>
            internal double GetInputsPanelBarWidth(Settings s) {
                return s.InputsPanel.BarWidth;
            }

            /// <summary>
            /// Truncates before storing: 12.9 becomes 12.
            /// </summary>
            internal Settings SetInputsPanelBarWidth(Settings s, double v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {BarWidth = (int)v};
                }));
            }

            /// <summary>
            /// Ordinal, case-sensitive equality with "Stack"; any other Layout, including null,
            /// gives false.
            /// </summary>
            internal bool IsInputsPanelStacked(Settings s) {
                return s.InputsPanel.Layout == "Stack";
            }

            /// <summary>
            /// Returns BarLength as a double.
            /// </summary>
            internal double GetInputsPanelBarLength(Settings s) {
                return s.InputsPanel.BarLength;
            }

            /// <summary>
            /// Truncates before storing.
            /// </summary>
            internal Settings SetInputsPanelBarLength(Settings s, double v) {
                return MainWindow.WithInputsPanel(s, new Func<InputsPanelOptions, InputsPanelOptions>((InputsPanelOptions o) => {
                    return o with {BarLength = (int)v};
                }));
            }

            /// <summary>
            /// Reference graph getters read s.ReferenceGraph; setters go through
            /// WithReferenceGraph.
            /// </summary>
            internal bool GetReferenceGraphSteering(Settings s) {
                return s.ReferenceGraph.Steering;
            }

            /// <summary>
            /// Only Steering changes in the ReferenceGraphOptions copy.
            /// </summary>
            internal Settings SetReferenceGraphSteering(Settings s, bool on) {
                return MainWindow.WithReferenceGraph(s, new Func<ReferenceGraphOptions, ReferenceGraphOptions>((ReferenceGraphOptions o) => {
                    return o with {Steering = on};
                }));
            }

            /// <summary>
            /// Reads the Speed flag.
            /// </summary>
            internal bool GetReferenceGraphSpeed(Settings s) {
                return s.ReferenceGraph.Speed;
            }

            /// <summary>
            /// Replaces Speed alone.
            /// </summary>
            internal Settings SetReferenceGraphSpeed(Settings s, bool on) {
                return MainWindow.WithReferenceGraph(s, new Func<ReferenceGraphOptions, ReferenceGraphOptions>((ReferenceGraphOptions o) => {
                    return o with {Speed = on};
                }));
            }

            /// <summary>
            /// Returns History as an int.
            /// </summary>
            internal int GetReferenceGraphHistory(Settings s) {
                return s.ReferenceGraph.History;
            }

            /// <summary>
            /// Stores v as given.
            /// </summary>
            internal Settings SetReferenceGraphHistory(Settings s, int v) {
                return MainWindow.WithReferenceGraph(s, new Func<ReferenceGraphOptions, ReferenceGraphOptions>((ReferenceGraphOptions o) => {
                    return o with {History = v};
                }));
            }

            /// <summary>
            /// Returns Width as a double.
            /// </summary>
            internal double GetReferenceGraphWidth(Settings s) {
                return s.ReferenceGraph.Width;
            }

            /// <summary>
            /// Truncates before storing.
            /// </summary>
            internal Settings SetReferenceGraphWidth(Settings s, double v) {
                return MainWindow.WithReferenceGraph(s, new Func<ReferenceGraphOptions, ReferenceGraphOptions>((ReferenceGraphOptions o) => {
                    return o with {Width = (int)v};
                }));
            }

            /// <summary>
            /// Returns Height as a double.
            /// </summary>
            internal double GetReferenceGraphHeight(Settings s) {
                return s.ReferenceGraph.Height;
            }

            /// <summary>
            /// Truncates toward zero before storing.
            /// </summary>
            internal Settings SetReferenceGraphHeight(Settings s, double v) {
                return MainWindow.WithReferenceGraph(s, new Func<ReferenceGraphOptions, ReferenceGraphOptions>((ReferenceGraphOptions o) => {
                    return o with {Height = (int)v};
                }));
            }

            /// <summary>
            /// Lap time getters and setters work inline on s.LapTimes.
            /// </summary>
            internal bool GetLapTimesLast(Settings s) {
                return s.LapTimes.Last;
            }

            /// <summary>
            /// Copies LapTimes with Last replaced, then copies s with the new LapTimes.
            /// </summary>
            internal Settings SetLapTimesLast(Settings s, bool on) {
                return s with {LapTimes = s.LapTimes with {Last = on}};
            }

            /// <summary>
            /// Reads the Best flag.
            /// </summary>
            internal bool GetLapTimesBest(Settings s) {
                return s.LapTimes.Best;
            }

            /// <summary>
            /// Only Best changes.
            /// </summary>
            internal Settings SetLapTimesBest(Settings s, bool on) {
                return s with {LapTimes = s.LapTimes with {Best = on}};
            }

            /// <summary>
            /// Reads the Predicted flag.
            /// </summary>
            internal bool GetLapTimesPredicted(Settings s) {
                return s.LapTimes.Predicted;
            }

            /// <summary>
            /// Replaces Predicted through the same nested copy.
            /// </summary>
            internal Settings SetLapTimesPredicted(Settings s, bool on) {
                return s with {LapTimes = s.LapTimes with {Predicted = on}};
            }

            /// <summary>
            /// Reads ToBest from the lap history options.
            /// </summary>
            internal bool GetLapHistoryToBest(Settings s) {
                return s.LapHistory.ToBest;
            }

            /// <summary>
            /// Copies LapHistory with ToBest replaced.
            /// </summary>
            internal Settings SetLapHistoryToBest(Settings s, bool on) {
                return s with {LapHistory = s.LapHistory with {ToBest = on}};
            }

            /// <summary>
            /// The Fuel flag inside LapHistory, unrelated to s.Fuel.
            /// </summary>
            internal bool GetLapHistoryFuel(Settings s) {
                return s.LapHistory.Fuel;
            }

            /// <summary>
            /// Changes LapHistory.Fuel only; s.Fuel is not touched.
            /// </summary>
            internal Settings SetLapHistoryFuel(Settings s, bool on) {
                return s with {LapHistory = s.LapHistory with {Fuel = on}};
            }

            /// <summary>
            /// Returns Rows as a double.
            /// </summary>
            internal double GetLapHistoryRows(Settings s) {
                return s.LapHistory.Rows;
            }

            /// <summary>
            /// Truncates before storing: 10.7 becomes 10 rows.
            /// </summary>
            internal Settings SetLapHistoryRows(Settings s, double v) {
                return s with {LapHistory = s.LapHistory with {Rows = (int)v}};
            }

            /// <summary>
            /// Relative getters read s.Relative; setters go through WithRelative.
            /// </summary>
            internal bool GetRelativeFlags(Settings s) {
                return s.Relative.Flags;
            }

            /// <summary>
            /// The RelativeOptions copy differs only in Flags.
            /// </summary>
            internal Settings SetRelativeFlags(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Flags = on};
                }));
            }

            /// <summary>
            /// Reads the Box flag.
            /// </summary>
            internal bool GetRelativeBox(Settings s) {
                return s.Relative.Box;
            }

            /// <summary>
            /// Replaces Box alone.
            /// </summary>
            internal Settings SetRelativeBox(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Box = on};
                }));
            }

            /// <summary>
            /// Reads the Logos flag.
            /// </summary>
            internal bool GetRelativeLogos(Settings s) {
                return s.Relative.Logos;
            }

            /// <summary>
            /// Only Logos changes.
            /// </summary>
            internal Settings SetRelativeLogos(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Logos = on};
                }));
            }

            /// <summary>
            /// Reads the Licence flag.
            /// </summary>
            internal bool GetRelativeLicence(Settings s) {
                return s.Relative.Licence;
            }

            /// <summary>
            /// Replaces Licence alone.
            /// </summary>
            internal Settings SetRelativeLicence(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Licence = on};
                }));
            }

            /// <summary>
            /// Reads the IRating flag.
            /// </summary>
            internal bool GetRelativeIRating(Settings s) {
                return s.Relative.IRating;
            }

            /// <summary>
            /// Only IRating changes.
            /// </summary>
            internal Settings SetRelativeIRating(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {IRating = on};
                }));
            }

            /// <summary>
            /// Reads the Tyres flag.
            /// </summary>
            internal bool GetRelativeTyres(Settings s) {
                return s.Relative.Tyres;
            }

            /// <summary>
            /// Replaces Tyres alone.
            /// </summary>
            internal Settings SetRelativeTyres(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Tyres = on};
                }));
            }

            /// <summary>
            /// Reads the Trend flag.
            /// </summary>
            internal bool GetRelativeTrend(Settings s) {
                return s.Relative.Trend;
            }

            /// <summary>
            /// Only Trend changes.
            /// </summary>
            internal Settings SetRelativeTrend(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Trend = on};
                }));
            }

            /// <summary>
            /// Derives one int from the TeamName and TeamDriver flags through
            /// MainWindow.TeamNamesOf.
            /// </summary>
            internal int GetRelativeTeamNameMode(Settings s) {
                return  MainWindow.TeamNamesOf(s.Relative.TeamName, s.Relative.TeamDriver);
            }

            /// <summary>
            /// Maps the index onto two flags: 0 sets both true, 1 gives TeamName true and
            /// TeamDriver false, 2 gives TeamName false and TeamDriver true. Any other value, such
            /// as 3 or -1, also sets both true.
            /// </summary>
            internal Settings SetRelativeTeamNameMode(Settings s, int i) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {TeamName = i != 2, TeamDriver = i != 1};
                }));
            }

            /// <summary>
            /// Returns NameWidth as a double.
            /// </summary>
            internal double GetRelativeNameWidth(Settings s) {
                return s.Relative.NameWidth;
            }

            /// <summary>
            /// Truncates before storing: 140.5 becomes 140.
            /// </summary>
            internal Settings SetRelativeNameWidth(Settings s, double v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {NameWidth = (int)v};
                }));
            }

            /// <summary>
            /// Returns Ahead as an int.
            /// </summary>
            internal int GetRelativeAhead(Settings s) {
                return s.Relative.Ahead;
            }

            /// <summary>
            /// Stores v as given; Behind is unaffected.
            /// </summary>
            internal Settings SetRelativeAhead(Settings s, int v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Ahead = v};
                }));
            }

            /// <summary>
            /// Returns Behind as an int.
            /// </summary>
            internal int GetRelativeBehind(Settings s) {
                return s.Relative.Behind;
            }

            /// <summary>
            /// Stores v as given; Ahead is unaffected.
            /// </summary>
            internal Settings SetRelativeBehind(Settings s, int v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Behind = v};
                }));
            }

            /// <summary>
            /// Reads the PitCars flag.
            /// </summary>
            internal bool GetRelativePitCars(Settings s) {
                return s.Relative.PitCars;
            }

            /// <summary>
            /// Only PitCars changes.
            /// </summary>
            internal Settings SetRelativePitCars(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {PitCars = on};
                }));
            }

            /// <summary>
            /// Returns TopBar, the same field that GetRelativeTopBarAlias reads.
            /// </summary>
            internal bool GetRelativeTopBar(Settings s) {
                return s.Relative.TopBar;
            }

            /// <summary>
            /// Setting TopBar changes what both TopBar getters return.
            /// </summary>
            internal Settings SetRelativeTopBar(Settings s, bool on) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {TopBar = on};
                }));
            }

            /// <summary>
            /// Reads the same TopBar field as GetRelativeTopBar.
            /// </summary>
            internal bool GetRelativeTopBarAlias(Settings s) {
                return s.Relative.TopBar;
            }

            /// <summary>
            /// Top1 to Top4 are strings, each read and written on its own.
            /// </summary>
            internal string GetRelativeTop1(Settings s) {
                return s.Relative.Top1;
            }

            /// <summary>
            /// Stores v verbatim in Top1; Top2 to Top4 keep their values.
            /// </summary>
            internal Settings SetRelativeTop1(Settings s, string v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Top1 = v};
                }));
            }

            /// <summary>
            /// Returns Top2 as stored.
            /// </summary>
            internal string GetRelativeTop2(Settings s) {
                return s.Relative.Top2;
            }

            /// <summary>
            /// Replaces Top2 only.
            /// </summary>
            internal Settings SetRelativeTop2(Settings s, string v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Top2 = v};
                }));
            }

            /// <summary>
            /// Returns Top3 as stored.
            /// </summary>
            internal string GetRelativeTop3(Settings s) {
                return s.Relative.Top3;
            }

            /// <summary>
            /// Replaces Top3 only.
            /// </summary>
            internal Settings SetRelativeTop3(Settings s, string v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Top3 = v};
                }));
            }

            /// <summary>
            /// Returns Top4 as stored.
            /// </summary>
            internal string GetRelativeTop4(Settings s) {
                return s.Relative.Top4;
            }

            /// <summary>
            /// Replaces Top4 only.
            /// </summary>
            internal Settings SetRelativeTop4(Settings s, string v) {
                return MainWindow.WithRelative(s, new Func<RelativeOptions, RelativeOptions>((RelativeOptions o) => {
                    return o with {Top4 = v};
                }));
            }

            /// <summary>
            /// Reads BottomBar from the relative options, a field separate from TopBar.
            /// </summary>
            internal bool GetRelativeBottomBar(Settings s) {
                return s.Relative.BottomBar;
            }
        }
}

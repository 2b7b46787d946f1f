/*
 * Holds the relative-table display settings as an immutable record with a default on every
 * property. A new or JSON-deserialized instance keeps each default for any property left unset.
 * Changed copies come from `with` expressions, and two instances compare by value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

public sealed record RelativeOptions
{
    public bool Flags { get; init; } = true;
    public bool Logos { get; init; } = true;
    public int Ahead { get; init; } = 3;
    public int Behind { get; init; } = 3;
    public bool Licence { get; init; } = true;
    public bool IRating { get; init; } = true;
    public bool Trend { get; init; } = true;
    public bool PitCars { get; init; } = true;
    public bool TopBar { get; init; } = true;
    public bool BottomBar { get; init; } = true;
    public string Qualifying { get; init; } = "Show";
    /// <summary>
    /// Tyres is read and written through the TyresJson converter instead of the built-in bool
    /// handling.
    /// </summary>
    [JsonConverter(typeof(TyresJson))]
    public bool Tyres { get; init; } = true;
    public bool TeamDriver { get; init; } = true;
    public bool TeamName { get; init; } = true;
    /// <summary>
    /// The four top and four bottom slots take any string, since nothing here checks the text.
    /// </summary>
    public string Top1 { get; init; } = "TrackTemp";
    public string Top2 { get; init; } = "Sof";
    public string Top3 { get; init; } = "Incidents";
    public string Top4 { get; init; } = "TimeLeft";
    public string Bottom1 { get; init; } = "Laps";
    public string Bottom2 { get; init; } = "Session";
    public string Bottom3 { get; init; } = "Empty";
    public string Bottom4 { get; init; } = "Empty";
    public bool Box { get; init; } = true;
    public int NameWidth { get; init; } = 142;
}

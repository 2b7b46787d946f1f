using System.Text.Json.Serialization;

namespace RaceOverlay.App;

/// <summary>One widget's own place on the screen: its position, its scale and, when set, its
/// width and height.</summary>
public sealed record WidgetPlace
{
    /// <summary>
    /// Null when no position is set. Unlike W and H, a null X or Y is still written to the JSON.
    /// </summary>
    public int? X { get; init; }
    public int? Y { get; init; }

    /// <summary>How large it is drawn; 1 is its built-in size.</summary>
    public double Scale { get; init; } = 1;

    /// <summary>
    /// Left out of the JSON while null, so a saved file holds a width only once one has been set; H
    /// does the same.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? W { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? H { get; init; }
}

/// <summary>The corners the un-pinned widgets of a display can hang from.</summary>
internal static class WidgetPlaces
{
    /// <summary>Bottom left; DisplayLayout.Where starts from it.</summary>
    public const string Default = "BL";
}

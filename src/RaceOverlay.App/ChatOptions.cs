/*
 * Immutable chat overlay settings for System.Text.Json, holding size, message fade and a badge
 * flag, plus a nullable legacy line count.
 */
using System.Text.Json.Serialization;

namespace RaceOverlay.App;

public sealed record ChatOptions
{
    public const int MinWidth = 200;
    public const int MaxWidth = 800;
    public const int MinHeight = 80;
    public const int MaxHeight = 800;
    public const int DefaultHeight = 233;

    public static readonly int[] LineChoices = [5, 10, 15, 20];
    public static readonly int[] FadeChoices = [0, 30, 60, 120];

    public int Width { get; init; } = 360;

    public int Height { get; init; } = DefaultHeight;

    public int FadeSeconds { get; init; }

    public bool Badges { get; init; } = true;

    /// <summary>
    /// Read and written as the JSON property "lines", and left out on write while it is null.
    /// </summary>
    [JsonPropertyName("lines")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? OldLines { get; init; }

    /// <summary>
    /// Converts a line count to pixel height: 10 lines gives 16 + 217 = 233, which equals
    /// DefaultHeight.
    /// </summary>
    public static int HeightOfLines(int lines) =>
        (int)Math.Round(16f + (lines * 21.7f), MidpointRounding.AwayFromZero);
}

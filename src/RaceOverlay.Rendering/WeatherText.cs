using RaceOverlay.Telemetry;

namespace RaceOverlay.Rendering;

/// <summary>The words and counts the weather readouts share.</summary>
internal static class WeatherText
{
    /// <summary>Shown where a value is missing.</summary>
    public const string MissingText = "—";

    /// <summary>iRacing's sky values: clear, partly cloudy, mostly cloudy, overcast; a higher one reads as unknown.</summary>
    public const int SkyCount = 4;

    /// <summary>iRacing's track wetness values, unknown to extremely wet.</summary>
    public static int WetnessCount => WeatherModel.TrackWetnessNames.Length;

    /// <summary>A track-usage label as shown: trimmed and capitalised, the missing text when empty.</summary>
    public static string NormalizeLabel(string label)
    {
        // Trimmed first, so a label of only spaces also shows the missing text.
        string text = label.Trim();
        // Only the first character is upper-cased and the rest keep their case: " free practice"
        // becomes "Free practice".
        return text.Length == 0 ? MissingText : char.ToUpperInvariant(text[0]) + text[1..];
    }
}

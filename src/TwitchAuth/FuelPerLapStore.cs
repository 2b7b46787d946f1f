using System.Globalization;

namespace TwitchAuth;

/// <summary>
/// The fuel use per lap remembered per car and track, so that a new session has an average before its first clean
/// lap: a text file in the data folder, one "car, tab, track, tab, kilograms per lap" line each. Kilograms, so that
/// a change of fuel density is followed.
/// </summary>
internal static class FuelPerLapStore
{
    /// <summary>fuel.txt in the data folder (TrayApp.DataDir: RACEOVERLAY_DATA_DIR, else %AppData%\TrofeoOverlays).</summary>
    public static string DefaultPath { get; } = Path.Combine(RaceOverlay.App.TrayApp.DataDir(), "fuel.txt");

    /// <summary>A track's name as the store keys it: trimmed and lower case.</summary>
    public static string TrackKey(string trackName) => trackName.Trim().ToLowerInvariant();

    /// <summary>The kilograms per lap stored for the car on the track; NaN when none is, or the file can't be read.</summary>
    public static double LoadFuelPerLap(string path, string car, string track)
    {
        // Only I/O and access errors are swallowed and read as no stored value; any other
        // exception still reaches the caller.
        try
        {
            if (!File.Exists(path))
                return double.NaN;
            foreach (string line in File.ReadLines(path))
            {
                string[] cells = line.Split('\t');
                // Car and track must match exactly, case included. Lines without exactly three
                // cells, or with a value that fails to parse or is not above zero, are skipped.
                // The first line that passes wins over later duplicates.
                if (cells.Length == 3 && cells[0] == car && cells[1] == track
                    && double.TryParse(cells[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double kg) && kg > 0)
                    return kg;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        return double.NaN;
    }
}

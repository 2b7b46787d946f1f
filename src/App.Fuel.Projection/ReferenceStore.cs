using System.Globalization;

namespace App.Fuel.Projection;

/// <summary>
/// The pit lanes of the tracks, per track key, in a small text file (one "key, tab, start, tab, span" line per
/// track), so that the pit tools know the lane before the car has driven it.
/// </summary>
internal sealed class ReferenceStore(string path)
{
    /// <summary>The lane stored for a track; null when there is none.</summary>
    public PitLane? Read(string key)
    {
        if (!File.Exists(path))
            return null;
        foreach (string line in File.ReadLines(path))
        {
            // Only lines of exactly three cells match. The first matching line wins.
            string[] cells = line.Split('\t');
            if (cells.Length == 3 && cells[0] == key
                && double.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double start)
                && double.TryParse(cells[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double span))
                return new PitLane(start, span);
        }
        return null;
    }

    /// <summary>Stores the lane of a track, replacing the one it had, written to a temporary name and moved into place.</summary>
    public void Write(string key, PitLane lane)
    {
        // Sorting by key keeps the file order stable. A key's later line replaces earlier ones,
        // and lines without a tab are dropped.
        var lines = new SortedDictionary<string, string>(StringComparer.Ordinal);
        if (File.Exists(path))
            foreach (string line in File.ReadLines(path))
                if (line.IndexOf('\t') is var tab and > 0)
                    lines[line[..tab]] = line;
        lines[key] = string.Join('\t', key, lane.ExitPct.ToString("R", CultureInfo.InvariantCulture),
            lane.ExitWidthPct.ToString("R", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file and move leave the old file whole if the write fails.
        string temp = path + ".tmp";
        File.WriteAllLines(temp, lines.Values);
        File.Move(temp, path, overwrite: true);
    }
}

using System.Globalization;

namespace LapTiming;

/// <summary>
/// Track outlines on disk, one text file a track in a folder: the track's length in metres on the first line, then
/// one "east north" line of metres per point. Written to a temporary name and moved into place.
/// </summary>
internal static class TrackFileStore
{
    private const string Extension = ".track";

    /// <summary>Stores an outline under its key; false when it could not be written.</summary>
    public static bool Save(string directory, TrackShape shape)
    {
        string path = PathOf(directory, shape.Key);
        try
        {
            Directory.CreateDirectory(directory);
            var lines = new List<string>(shape.XPoints.Length + 1) { shape.Length.ToString("R", CultureInfo.InvariantCulture) };
            for (int i = 0; i < shape.XPoints.Length; i++)
                lines.Add(string.Create(CultureInfo.InvariantCulture, $"{shape.XPoints[i]:R} {shape.YPoints[i]:R}"));
            File.WriteAllLines(path + ".tmp", lines);
            File.Move(path + ".tmp", path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The outline stored under a key; null when there is none or it can't be read.</summary>
    public static TrackShape? LoadShape(string directory, string key)
    {
        try
        {
            string[] lines = File.ReadAllLines(PathOf(directory, key));
            if (lines.Length < 4 || !double.TryParse(lines[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double length))
                return null;
            var xs = new float[lines.Length - 1];
            var ys = new float[lines.Length - 1];
            for (int i = 1; i < lines.Length; i++)
            {
                string[] cells = lines[i].Split(' ');
                if (cells.Length != 2 || !float.TryParse(cells[0], NumberStyles.Float, CultureInfo.InvariantCulture, out xs[i - 1])
                    || !float.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out ys[i - 1]))
                    return null;
            }
            return new TrackShape(key, length, xs, ys);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The key as a file name, as the lap files are named.
    private static string PathOf(string directory, string key) => Path.ChangeExtension(LapStorage.BuildFilePath(directory, key), Extension);
}

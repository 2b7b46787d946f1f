using System.Globalization;

namespace App.Fuel.Projection;

/// <summary>
/// The pit-lane losses measured on earlier visits, per track and class, kept in a small text file
/// (one "key, tab, seconds" line per stop) so that a new session starts with a figure.
/// </summary>
internal sealed class PitLossStore
{
    private const char KeySeparator = '|';
    private readonly string path;
    private readonly Dictionary<string, List<double>> samples = new(StringComparer.Ordinal);

    /// <summary>A store on <paramref name="path"/>, read now.</summary>
    public PitLossStore(string path)
    {
        this.path = path;
        if (!File.Exists(path))
            return;
        foreach (string line in File.ReadLines(path))
        {
            // The last tab splits the line, so keys may contain tabs. Empty keys and unparseable
            // lines are skipped, and the next Record drops them from the file.
            int tab = line.LastIndexOf('\t');
            if (tab > 0 && double.TryParse(line.AsSpan(tab + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double loss))
                Add(line[..tab], loss);
        }
    }

    /// <summary>The key of a class on a track.</summary>
    public static string KeyOf(string trackKey, string classKey) => trackKey + KeySeparator + classKey;

    /// <summary>Adds a measured loss and writes the store.</summary>
    public void Record(string key, double loss)
    {
        Add(key, loss);
        // Writing a temporary file and moving it over leaves the old file whole if the write fails
        // partway.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        // "R" with invariant culture reads back to the same double in the constructor.
        File.WriteAllLines(temp, samples.SelectMany(p => p.Value.Select(v => p.Key + '\t' + v.ToString("R", CultureInfo.InvariantCulture))));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The losses stored under a key.</summary>
    public IReadOnlyList<double> Losses(string key) => samples.TryGetValue(key, out var list) ? list : [];

    /// <summary>The stored figure of a key: the median of its losses, NaN without any.</summary>
    public double MedianLoss(string key) => samples.TryGetValue(key, out var list) && list.Count > 0 ? PaceTracker.Median(list, new double[list.Count]) : double.NaN;

    /// <summary>The keys stored for a track.</summary>
    public IEnumerable<string> KeysForTrack(string trackKey) => samples.Keys.Where(k => k.StartsWith(trackKey + KeySeparator, StringComparison.Ordinal));

    private void Add(string key, double loss)
    {
        if (!samples.TryGetValue(key, out var list))
            samples[key] = list = [];
        list.Add(loss);
    }
}

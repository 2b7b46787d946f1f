using System.Globalization;

namespace RaceOverlay.App;

// The list of changes shipped inside the app (CHANGELOG.md, embedded), newest release first.
internal static class Changelog
{
    internal sealed record Release(string Version, DateTime? Date, IEnumerable<string> Notes);

    // MainWindow reads it in its type initialiser, so it never throws: a list it cannot read is an empty one.
    public static IReadOnlyList<Release> Load()
    {
        try
        {
            using var stream = typeof(Changelog).Assembly.GetManifestResourceStream("CHANGELOG.md");
            return stream is null ? [] : Parse(new StreamReader(stream).ReadToEnd());
        }
        catch (IOException)
        {
            return [];
        }
    }

    // "## 1.2.0 (2025-03-01)" begins a release, the date may be left out; "- text" is one of its notes.
    internal static IReadOnlyList<Release> Parse(string text)
    {
        var releases = new List<Release>();
        List<string>? notes = null;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                var head = line[3..].Trim();
                var open = head.IndexOf('(');
                DateTime? date = open > 0 && DateTime.TryParseExact(head[(open + 1)..].TrimEnd(')'), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
                releases.Add(new Release(open > 0 ? head[..open].Trim() : head, date, notes = []));
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) && notes != null)
                notes.Add(line[2..].Trim());
        }
        return releases;
    }

    // Whether two version texts name one release: "v1.2" is "1.2.0".
    public static bool Same(string? a, string? b) => a != null && b != null && Key(a) == Key(b);

    static string Key(string version)
    {
        var v = version.Trim().TrimStart('v', 'V');
        return Version.TryParse(v, out var n) ? new Version(n.Major, n.Minor, Math.Max(0, n.Build)).ToString() : v;
    }
}

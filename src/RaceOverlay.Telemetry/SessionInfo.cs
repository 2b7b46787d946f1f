/*
 * Turns a session YAML byte buffer into a read-only snapshot. Parse cuts the bytes at the first
 * NUL, keeps a copy and decodes it to text, then passes that text to YamlParser. The private
 * constructor reads the weekend, session, driver, qualifying and sector sections from the
 * resulting tree. Every list is built by ReadList with one mapping function per row type, so a
 * missing section gives an empty list instead of null. Missing scalars fall back to "", -1 or NaN.
 * Before parsing, the WeekendInfo line decides whether the whole document is read as UTF-8 or each
 * line is decoded on its own.
 */
#nullable enable
using System.Globalization;
using System.Text;
using RaceOverlay;
using TwitchAuth;
using Labels = global::Localization.Labels;

namespace RaceOverlay.Telemetry;

/// <summary>Parsed session YAML: weekend, sessions, drivers, tires, grid and sectors.</summary>
public sealed class SessionInfo
{
    /// <summary>
    /// Owned copy of the truncated input, so RawYaml stays valid after the caller's span goes away.
    /// </summary>
    private readonly byte[] rawYaml;

    // --- raw -------------------------------------------------------------------------------
    public YamlNode Root { get; }
    public int Update { get; }
    /// <summary>The YAML as handed to <see cref="Parse"/>, cut at the first NUL byte.</summary>
    public ReadOnlySpan<byte> RawYaml => rawYaml;

    // --- WeekendInfo -----------------------------------------------------------------------
    public string TrackDisplayName { get; }
    public string TrackConfigName { get; }
    public string TrackLength { get; }
    public int TrackId { get; }
    public double TrackLatitude { get; }    // NaN when absent or unparsable
    public double TrackLongitude { get; }

    // --- SessionInfo -----------------------------------------------------------------------
    public IReadOnlyList<SessionEntry> Sessions { get; }

    // --- DriverInfo ------------------------------------------------------------------------
    public int DriverCarIdx { get; }
    public int PaceCarIdx { get; }
    public int IncidentLimit { get; }                        // -1 when absent
    public int IncidentWarningInitialLimit { get; }          // -1 when absent
    public int IncidentWarningSubsequentLimit { get; }       // -1 when absent

    // --- lists the app reads ---------------------------------------------------------------
    public IReadOnlyList<GridEntry> Grid { get; }
    public IReadOnlyList<DriverEntry> Drivers { get; }
    public IReadOnlyList<SectorEntry> Sectors { get; }
    public IReadOnlyList<TireEntry> Tires { get; }

    public bool TeamRacing { get; }

    /// <summary>
    /// Each section is read on its own; a missing parent node flows through the null-conditional
    /// reads, so its fields take their defaults and nothing throws.
    /// </summary>
    private SessionInfo(byte[] rawYaml, int updated, YamlNode root)
    {
        this.rawYaml = rawYaml;
        Update = updated;
        Root = root;
        YamlNode? weekend = root["WeekendInfo"];
        TrackDisplayName = weekend?.Text("TrackDisplayName") ?? "";
        TrackConfigName = weekend?.Text("TrackConfigName") ?? "";
        TrackLength = weekend?.Text("TrackLength") ?? "";
        TrackId = weekend?.Int("TrackID") ?? -1;
        TrackLatitude = ParseLeadingNumber(weekend?.Text("TrackLatitude"));
        TrackLongitude = ParseLeadingNumber(weekend?.Text("TrackLongitude"));
        // Only an exact 1 counts; with WeekendInfo absent the comparison is null == 1, which is
        // false.
        TeamRacing = weekend?.Int("TeamRacing") == 1;

        Sessions = ReadList(root["SessionInfo"]?["Sessions"], ToSession);

        YamlNode? driver = root["DriverInfo"];
        DriverCarIdx = driver?.Int("DriverCarIdx") ?? -1;
        PaceCarIdx = driver?.Int("PaceCarIdx") ?? -1;
        Drivers = ReadList(driver?["Drivers"], ToDriver);
        Tires = ReadList(driver?["DriverTires"], ToTire);

        // The incident rules sit under WeekendInfo, so all three also become -1 when WeekendInfo
        // itself is missing.
        YamlNode? rules = weekend?["WeekendOptions"];
        IncidentLimit = rules?.Int("IncidentLimit") ?? -1;
        IncidentWarningInitialLimit = rules?.Int("IncidentWarningInitialLimit") ?? -1;
        IncidentWarningSubsequentLimit = rules?.Int("IncidentWarningSubsequentLimit") ?? -1;

        Grid = ReadList(root["QualifyResultsInfo"]?["Results"], ToGrid);
        Sectors = ReadList(root["SplitTimeInfo"]?["Sectors"], ToSector);
    }

    /// <summary>Parses the session YAML up to its first NUL byte.</summary>
    public static SessionInfo Parse(ReadOnlySpan<byte> yaml, int update = 0)
    {
        // For example, the bytes "a: 1\0junk" are cut to "a: 1", and nothing after the first NUL
        // reaches the parser or RawYaml.
        int terminator = yaml.IndexOf((byte)0);
        if (terminator >= 0)
            yaml = yaml[..terminator];
        byte[] bytes = yaml.ToArray();
        return new SessionInfo(bytes, update, YamlParser.Parse(DecodeYaml(bytes)));
    }

    // The number before the first space; NaN when absent or not a finite number.
    private static double ParseLeadingNumber(string? text)
    {
        // For example, "42.3 m" parses to 42.3 and "abc" gives NaN; "Infinity" would parse, but
        // IsFinite turns it into NaN.
        if (string.IsNullOrEmpty(text))
            return double.NaN;
        int gap = text.IndexOf(' ');
        return double.TryParse(gap < 0 ? text.AsSpan() : text.AsSpan(0, gap),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out double v)
               && double.IsFinite(v) ? v : double.NaN;
    }

    /// <summary>Maps every item of <paramref name="list"/>; empty when the list is absent.</summary>
    private static List<T> ReadList<T>(YamlNode? list, Func<YamlNode, T> map)
    {
        List<T> items = new();
        // An absent node and a node with no item list both give an empty list.
        List<YamlNode>? nodes = list?.itemList;
        if (nodes is not null)
            foreach (YamlNode node in nodes)
                items.Add(map(node));
        return items;
    }

    /// <summary>
    /// Turns a zero-based position into a one-based one: 0 becomes 1 and 4 becomes 5. Any negative
    /// value becomes -1, so a sentinel stays a sentinel.
    /// </summary>
    private static int OneBased(int position) => position >= 0 ? position + 1 : -1;

    private static SessionEntry ToSession(YamlNode s) =>
        new SessionEntry(s.Int("SessionNum"), s.Text(Labels.xD()), s.Text(Labels.xd()), s.Text(Labels.xE()),
            s.Text(Labels.p()), s.Text(Labels.xe()), ReadList(s[Labels.xF()], ToResult));

    private static ResultEntry ToResult(YamlNode r) =>
        new ResultEntry(r.Int(Labels.kI()), r.Num(Labels.xf()), r.Num(Labels.xG()), r.Int(Labels.xg()),
            r.Int(Labels.xH()), OneBased(r.Int(Labels.uI())), r.Int(Labels.xh()));

    private static DriverEntry ToDriver(YamlNode d) =>
        new DriverEntry(d.Int(Labels.kI()), d.Text(Labels.xI()), d.Text(Labels.xi()), d.Text(Labels.wA()),
            d.Text(Labels.xJ()), d.Int(Labels.xj()), d.Int(Labels.xK()), d.Text(Labels.xk()),
            d[Labels.xL()]?.Value, d.Text(Labels.xl()), d.Text(Labels.xM()), d.Hex(Labels.xm()),
            d.Num(Labels.xN()), d.Hex(Labels.xn()), d.Int(Labels.rg()) == 1, d.Int(Labels.rH()) == 1);

    private static TireEntry ToTire(YamlNode t) =>
        new TireEntry(t.Int(Labels.xO()), t.Text(Labels.xo()));

    /// <summary>
    /// Uses the same keys and OneBased conversion as ToResult, so grid and result positions are
    /// numbered the same way.
    /// </summary>
    private static GridEntry ToGrid(YamlNode r) =>
        new GridEntry(r.Int(Labels.kI()), OneBased(r.Int(Labels.uI())));

    private static SectorEntry ToSector(YamlNode s) =>
        new SectorEntry(s.Int(Labels.xP()), s.Num(Labels.xp()));

    /// <summary>Decodes the YAML. When the WeekendInfo line carries the marker the whole document is
    /// read as UTF-8; otherwise each line is read as Windows-1252 unless, without an incomplete
    /// trailing sequence, it is valid non-ASCII UTF-8.</summary>
    private static string DecodeYaml(byte[] yaml)
    {
        // The per-line loop below indexes this text with byte offsets, so it relies on
        // Windows-1252 giving exactly one char per byte.
        string text = SpanReader.Windows1252Encoding.GetString(yaml);
        const string marker = "WeekendInfo:";
        for (int at = text.IndexOf(marker, StringComparison.Ordinal); at >= 0; at = text.IndexOf(marker, at + marker.Length, StringComparison.Ordinal))
        {
            int lineStart = at;
            while (lineStart > 0 && text[lineStart - 1] == ' ')
                lineStart--;
            // Only a match at the start of a line, after any indentation, counts; "X WeekendInfo:"
            // is skipped.
            if (lineStart > 0 && text[lineStart - 1] != '\n')
                continue;
            int eol = text.IndexOf('\n', at);
            ReadOnlySpan<char> rest = text.AsSpan(at + marker.Length, (eol < 0 ? text.Length : eol) - at - marker.Length);
            // Any "..." after the marker on that line switches the whole buffer to UTF-8.
            // Otherwise the break means only the first line-start match is examined.
            if (rest.IndexOf("...".AsSpan(), StringComparison.OrdinalIgnoreCase) >= 0)
                return Encoding.UTF8.GetString(yaml);
            break;
        }
        StringBuilder builder = new StringBuilder(text.Length);
        for (int start = 0; start < yaml.Length;)
        {
            int newline = Array.IndexOf(yaml, (byte)'\n', start);
            int end = newline < 0 ? yaml.Length : newline + 1;
            // The line excludes its trailing \n and then \r. line.Length is used below to copy
            // that stripped terminator from the Windows-1252 text.
            Span<byte> line = yaml.AsSpan(start, end - start).TrimEnd((byte)'\n').TrimEnd((byte)'\r');
            // Example: the Windows-1252 line "Caf" + E9 ends in a lead byte that needs three
            // bytes. The tail is 1, the body "Caf" is pure ASCII, and so the whole line is read as
            // Windows-1252, "Café".
            Span<byte> body = line[..^IncompleteTailLength(line)];
            // At least one non-ASCII byte is required, because a pure-ASCII line decodes the same
            // either way. For example, "Café" with bytes C3 A9 is valid UTF-8 and is decoded as
            // UTF-8.
            if (body.IndexOfAnyExceptInRange((byte)0x00, (byte)0x7F) >= 0 && System.Text.Unicode.Utf8.IsValid(body))
                builder.Append(Encoding.UTF8.GetString(body)).Append(text, start + line.Length, end - start - line.Length);
            else
                builder.Append(text, start, end - start);
            start = end;
        }
        return builder.ToString();
    }

    /// <returns>how many trailing bytes to leave out; <c>0</c> when the sequence finished in time
    /// or its lead byte is not among the last three</returns>
    private static int IncompleteTailLength(ReadOnlySpan<byte> bytes)
    {
        // Walks back over continuation bytes (0x80–0xBF). An ASCII byte ends the scan with 0. A
        // lead byte's expected length is compared with its distance from the end. Example: "… E2
        // 82" finds E2 at back 2, which needs 3, so 2 is returned; "… E2 82 AC" needs 3 at back 3,
        // so 0.
        for (int back = 1; back <= Math.Min(3, bytes.Length); back++)
        {
            byte b = bytes[bytes.Length - back];
            if (b < 0x80)
                return 0;
            if (b >= 0xC0)
                return (b >= 0xF0 ? 4 : b >= 0xE0 ? 3 : 2) > back ? back : 0;
        }
        return 0;
    }

}

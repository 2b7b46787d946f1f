using System.Globalization;
using System.Reflection;

namespace RaceOverlay.App;

// A "tester" build is the same portable exe with an id and an expiry
// date compiled into it. There is no shared state between testers, so a
// shared secret cannot be the gate: the embedded date IS the gate, and
// DateTime.Now is consciously part of it.
internal static class TesterBuild
{
    public static readonly string? Id;
    public static readonly DateTime? Expires;

    static TesterBuild()
    {
        Id = Meta("TesterId");
        var d = Meta("TesterExpires");
        // A malformed date makes ParseExact throw inside the static constructor, so any first use
        // of this class fails.
        Expires = d is null ? null : DateTime.ParseExact(d,
            "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    static string? Meta(string key) =>
        Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>
    /// A build with an id but no date counts as a tester build that never expires.
    /// </summary>
    public static bool IsTester => Id is not null;

    // Valid "through" the date written in the file, so check at local
    // midnight the morning after.
    public static bool Expired(DateTime localNow) => Expired(Expires, localNow);

    internal static bool Expired(DateTime? lastDay, DateTime localNow) =>
        lastDay is { } d && localNow.Date > d.Date;

    public static string Message(DateTime lastDay) =>
        $"This test version of AlviTo ended on " +
        $"{lastDay.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}. " +
        "Ask Obnerel Media for a new one.";

    // Enough to say which build a screenshot came from, and that it dies
    // on a given day. Null outside a tester build.
    public static string? LogLine => Id is null || Expires is not { } d ? null :
        $"tester build {Id}, " +
        $"valid through {d.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}";

    // CLI commands check this up front, so there are no "tester build
    // expired" false starts on the way to the real error. One place for
    // the wording, so the live app and the CLI can no longer disagree.
    internal static bool RefuseCli(TextWriter error, DateTime localNow, DateTime? lastDay)
    {
        if (!Expired(lastDay, localNow)) return false;
        // The value is non-null here because Expired returns true only when lastDay has a value.
        error.WriteLine(Message(lastDay!.Value));
        return true;
    }
}

using System.Text.Json;
using RaceOverlay.App;

namespace RaceOverlay.Licensing;

// The licence rule and its record: what a saved record and the licence server's answer allow, decided without a window,
// so the tray (LicenceManager) and the command line decide alike.
internal static class LicenceService
{
    // How long a licence checked once keeps running without the server: the UI counts these days down.
    internal static readonly TimeSpan Grace = TimeSpan.FromDays(7);

    // Compared word for word by the Licence page.
    internal const string Ended = "Your subscription has ended.";
    internal const string Offline = "Connect to the internet to check your licence.";

    const string FileName = "licence.json";

    /// <summary>
    /// Any read or parse failure returns null, the same as a missing file, so a damaged record
    /// leads to NeedsKey instead of stopping startup.
    /// </summary>
    public static LicenceRecord? LoadRecord(string dataDir, Log? log)
    {
        try
        {
            var path = Path.Combine(dataDir, FileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<LicenceRecord>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            log?.Write("licence record unreadable, treated as none: " + ex.Message);
            return null;
        }
    }

    // Null deletes the record. Written whole, then moved over the old one.
    public static void SaveRecord(string dataDir, LicenceRecord? record, Log? log)
    {
        var path = Path.Combine(dataDir, FileName);
        try
        {
            // File.Delete does not throw when the file is already gone.
            if (record is null) { File.Delete(path); return; }
            Directory.CreateDirectory(dataDir);
            // Writing a side file and then moving it over the old one means a crash during the
            // write leaves the old record, not a half-written one.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(record));
            File.Move(path + ".tmp", path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log?.Write("licence record not saved: " + ex.Message);
        }
    }

    // Enough of a key to tell two apart in a log, not enough to use it.
    public static string MaskKey(string key) => key.Length <= 8 ? "****" : key[..4] + "…" + key[^4..];

    // The state a record earns with the server's answer at utcNow, and the record to keep. The latest time this PC has
    // seen (MaxSeenUtc) counts as now when it is later, so a clock set back extends neither a subscription nor the grace.
    public static (LicenceState State, LicenceRecord? Record) EvaluateLicence(LicenceRecord? record, PolarAnswer answer, DateTime utcNow)
    {
        if (record is null) return (new(LicenceKind.NeedsKey, Localization.Labels.Xj()), null);
        var now = record.MaxSeenUtc > utcNow ? record.MaxSeenUtc : utcNow;
        switch (answer.Outcome)
        {
            case PolarOutcome.Granted:
                // LastOkUtc takes the real clock, while MaxSeenUtc only ever moves forward.
                record = record with { LastOkUtc = utcNow, ExpiresAtUtc = answer.ExpiresUtc, MaxSeenUtc = now };
                // A granted answer whose expiry has already passed still counts as Expired, and
                // the record keeps the new dates.
                return (answer.ExpiresUtc <= now
                    ? new(LicenceKind.Expired, Ended, 0, answer.ExpiresUtc)
                    : new(LicenceKind.Licensed, "", 0, answer.ExpiresUtc), record);
            case PolarOutcome.Revoked or PolarOutcome.Disabled:
                return (new(LicenceKind.Revoked, "This licence key was turned off."), record);
            case PolarOutcome.NotFound:
                // The activation is gone at the server: the key stays, to be activated again.
                return (new(LicenceKind.Revoked, "This PC's activation was removed. Activate the key again."), record with { ActivationId = null! });
        }
        // No answer: judged on what the record holds.
        if (record.ActivationId is null) return (new(LicenceKind.NeedsKey, Localization.Labels.Xj()), record);
        if (record.ExpiresAtUtc <= now) return (new(LicenceKind.Expired, Ended, 0, record.ExpiresAtUtc), record);
        // MinValue means no check ever succeeded, so there is no grace. Days round up: a last OK
        // 2.5 days ago leaves 4.5 days, shown as 5. Seven or more days gives 0 or less, which
        // means CheckNeeded.
        var left = record.LastOkUtc == DateTime.MinValue ? 0 : (int)Math.Ceiling((record.LastOkUtc + Grace - now).TotalDays);
        return (left > 0
            ? new(LicenceKind.OfflineGrace, "", left, record.ExpiresAtUtc)
            : new(LicenceKind.CheckNeeded, Offline, 0, record.ExpiresAtUtc), record);
    }

    // The command line's gate: offline, on the saved record. True (and the reason written) when it must not run.
    public static bool ReportIfBlocked(TextWriter error, bool required, Func<LicenceRecord?> load, DateTime utcNow)
    {
        // When no licence is required, the record is never loaded.
        if (!required) return false;
        // The answer is always Unreachable, so the command line decides on the saved record alone.
        // The returned record is discarded, so nothing is saved.
        var (state, _) = EvaluateLicence(load(), new PolarAnswer(PolarOutcome.Unreachable), utcNow);
        if (state.Runs) return false;
        error.WriteLine("No valid licence on this PC: " + state.Reason);
        return true;
    }
}

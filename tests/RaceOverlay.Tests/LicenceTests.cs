/*
 * Tests the licence gate, the tester-build cutoff and the support prompt's timing through their
 * static checks, using one fixed clock so each verdict depends only on the inputs given. Blocked
 * wraps LicenceService.ReportIfBlocked and returns its verdict together with whatever it wrote to
 * an error writer. The activation test builds a LicenceManager on a temporary folder and points
 * its client at the shared stub services' HTTP address. Belonging to the stub services collection,
 * these tests share that fixture and don't run in parallel with the collection's other tests.
 */
using RaceOverlay.App;
using RaceOverlay.Licensing;
using RaceOverlay.Rendering;

namespace RaceOverlay.Tests;

// The checks that decide whether the program runs (licence, tester expiry) and the support prompt's timing.
[Collection(StubServicesCollection.Name)]
public sealed class LicenceTests(StubServicesFixture stub)
{
    /// <summary>
    /// A fixed UTC instant, so every day offset below is exact; for example, 29 and 30 days back
    /// fall on either side of the prompt's interval.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Returns the verdict and the trimmed message; the record is handed over as a factory, which
    /// is how ReportIfBlocked takes it.
    /// </summary>
    private static (bool, string) Blocked(bool required, LicenceRecord? record)
    {
        var error = new StringWriter();
        // Trimming drops the writer's trailing newline, and the message is empty when nothing was
        // written.
        return (LicenceService.ReportIfBlocked(error, required, () => record, Now), error.ToString().Trim());
    }

    [Fact]
    public void TheCommandLineRunsOnlyOnALicenceThatRunsWhenOneIsRequired()
    {
        // A record that runs, which the later cases alter one field at a time with "with", so each
        // case isolates a single reason to block.
        var checkedYesterday = new LicenceRecord("ABCD-1234-EFGH-5678", "act1", Now.AddDays(-1), Now.AddDays(30), Now);

        Assert.Equal((false, ""), Blocked(false, null));
        Assert.Equal((true, "No valid licence on this PC: " + Localization.Labels.Xj()), Blocked(true, null));
        Assert.Equal((false, ""), Blocked(true, checkedYesterday)); // offline, within the grace
        // A last good check eight days back exceeds the offline grace that the previous case
        // passed with one day.
        Assert.Equal((true, "No valid licence on this PC: Connect to the internet to check your licence."),
            Blocked(true, checkedYesterday with { LastOkUtc = Now.AddDays(-8) }));
        // A clock set back past the end of the subscription does not bring it back.
        Assert.Equal((true, "No valid licence on this PC: Your subscription has ended."),
            Blocked(true, checkedYesterday with { ExpiresAtUtc = Now.AddDays(1), MaxSeenUtc = Now.AddDays(2) }));
    }

    [Fact]
    public async Task TheLicenceServerStandInRefusesAnActivationAndNothingUnlocks()
    {
        using var dir = new TempDir();
        // The program always asks the build's own server; only a test hands the client the refusing stand-in.
        var client = new PolarApiClient(new HttpClient(), new Uri(stub.Host.Http), AssemblyMetadataReader.LicenceKey ?? "");
        var licence = new LicenceManager(dir.Path, client, new Log(dir.Path));

        // Against this server, the first check is not expected to succeed within two seconds.
        Assert.False(licence.WaitForCheck(TimeSpan.FromSeconds(2)));
        Assert.Equal(Localization.Labels.zA(), await licence.ActivateAsync("ABCD-1234-EFGH-5678"));
        // After the refusal, the state still asks for a key, no record was stored and nothing is
        // unlocked.
        Assert.Equal((LicenceKind.NeedsKey, false, false), (licence.State.Kind, licence.HasRecord, licence.Unlocked));
    }

    [Fact]
    public void ATesterBuildRefusesTheCommandLineAfterItsLastDay()
    {
        var error = new StringWriter();
        var lastDay = new DateTime(2026, 3, 1);

        // The last day counts in full, so a time late on that day is not refused; a null last day
        // means no cutoff, even years later.
        Assert.False(TesterBuild.RefuseCli(error, new DateTime(2026, 3, 1, 23, 59, 0), lastDay));
        Assert.False(TesterBuild.RefuseCli(error, new DateTime(2030, 1, 1), null));
        // The day after the last day is refused, and the error writer receives a message naming
        // the end date.
        Assert.True(TesterBuild.RefuseCli(error, new DateTime(2026, 3, 2), lastDay));
        Assert.Contains("ended on 1 Mar 2026", error.ToString());
    }

    [Fact]
    public void TheSupportPromptIsDueAfterThreeOpensAndThenOnceIn30Days()
    {
        const string url = "https://ko-fi.com/x";
        // Three opens is the count at which the prompt first becomes due.
        var p = new SupportPrompt { Opens = 3 };

        Assert.False(SupportAsk.Due(p with { Opens = 2 }, Now, false, url));
        Assert.True(SupportAsk.Due(p, Now, false, url));
        Assert.False(SupportAsk.Due(p, Now, true, url)); // never while iRacing runs
        // 29 days since the last ask is too soon and 30 days is due, so the interval is met at
        // exactly 30 days.
        Assert.False(SupportAsk.Due(p with { LastAsked = Now.AddDays(-29) }, Now, false, url));
        Assert.True(SupportAsk.Due(p with { LastAsked = Now.AddDays(-30) }, Now, false, url));
        Assert.False(SupportAsk.Due(p with { Never = true }, Now, false, url));
    }
}

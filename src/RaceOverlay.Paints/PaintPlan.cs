using System.Text.RegularExpressions;
using RaceOverlay.App;

namespace RaceOverlay.Paints;

// Which of the server's files go where: a file belongs to an asked driver by user (or team, in team racing) and car
// folder, and lands under iRacing's paint folder by iRacing's own names (car_<user>.tga, car_spec_team_<team>.mip,
// helmet_<user>.tga...). The server names nothing on disk: its file name is only the paint's version.
internal static class PaintPlan
{
    // A server file name: letters, digits, '_', '-', '.', never a path.
    public static readonly Regex Name = new(@"^(?!.*\.\.)[0-9A-Za-z_\-.]{1,128}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Relative is '/'-separated and unique within a plan, compared case-insensitively.
    /// </summary>
    public sealed record Item(PaintDriver Driver, string Relative, PaintFile File);

    /// <summary>
    /// Files that match no asked driver, that map to no name, or that repeat a name already planned
    /// are dropped, so at most one file is downloaded per target.
    /// </summary>
    public static List<Item> Make(PaintSession session, PaintOptions options, IEnumerable<PaintFile> files, IReadOnlyList<PaintDriver> asked)
    {
        List<Item> plan = [];
        foreach (var file in files)
        {
            // Team files count only in team racing; outside it a file with a team id still goes to
            // its user.
            var team = session.TeamRacing && file.TeamId > 0;
            // Helmets and suits always belong to a person, even in team racing, and ignore the car
            // folder.
            var person = file.Type is "helmet" or "suit";
            // A car file must also match the driver's car folder (compared without case), or a
            // paint for another car would land in this one.
            var driver = asked.FirstOrDefault(d => (team && !person ? d.TeamId == file.TeamId : d.UserId == file.UserId)
                && (person || string.Equals(d.CarPath, file.Directory, StringComparison.OrdinalIgnoreCase)));
            // The first file for a name wins; a later file with the same name is skipped.
            if (driver is null || Relative(file, team && !person, options) is not { } relative
                || plan.Exists(i => string.Equals(i.Relative, relative, StringComparison.OrdinalIgnoreCase)))
                continue;
            plan.Add(new(driver, relative, file));
        }
        return plan;
    }

    // '/'-separated, as PaintState keys them; null for a kind the options leave out or iRacing does not know.
    static string? Relative(PaintFile f, bool team, PaintOptions o)
    {
        // The invariant culture keeps the user id as plain digits whatever the machine's culture.
        var owner = team ? "team_" + f.TeamId : f.UserId.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Helmets and suits land at the root, beside no car folder; every other kind needs a
        // Directory matching DriverNamePattern, so a server value can never add path segments.
        return f.Type switch
        {
            "helmet" or "suit" when o.HelmetsAndSuits => $"{f.Type}_{f.UserId}.tga",
            "helmet" or "suit" => null,
            _ when !PaintSession.DriverNamePattern.IsMatch(f.Directory) => null,
            "car" or "car_decal" => $"{f.Directory}/{f.Type}_{owner}.tga",
            "car_num" when o.NumberDecals => $"{f.Directory}/car_num_{owner}.tga",
            "car_spec" when o.SpecMaps => $"{f.Directory}/car_spec_{owner}.mip",
            _ => null,
        };
    }
}

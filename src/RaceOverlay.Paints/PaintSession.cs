using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using RaceOverlay.Telemetry;

namespace RaceOverlay.Paints;

// A driver as the simulator describes them: car slot, user, car path, team and car number.

public sealed record PaintDriver(int CarIdx, long UserId, string CarPath, long TeamId, string CarNumber)
{
    // User, car path, team and number joined by a separator; any of them changing means a different paint.

    public string Key => UserId.ToString(CultureInfo.InvariantCulture) + "\u0000" + CarPath + "\u0000" + TeamId.ToString(CultureInfo.InvariantCulture) + "\u0000" + CarNumber;
}

// What the server is asked about: the session and who's racing in it, as the query's own typed parameters.

public sealed record PaintSession(
    IReadOnlyList<PaintDriver> Drivers,
    int SeriesId,
    int LeagueId,
    string TimeOfDay,
    bool TeamRacing,
    long MyUserId,
    int SubSessionId
)
{
    // The car paths accepted for a query.

    internal static readonly Regex DriverNamePattern = new Regex(
        @"^[0-9A-Za-z_\-]{1,64}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    // Built from the session info; the player's own car is put first whatever the standings say. Pace car, AI, cars without a user and cars with an unusable path are skipped.

    public static PaintSession From(SessionInfo info)
    {
        YamlNode root = info.Root;
        YamlNode? drivers = root["DriverInfo"];
        // -1 without DriverInfo; drivers with a negative slot are skipped, so then no car is put
        // first.
        int own = drivers?.Int("DriverCarIdx") ?? -1;
        List<PaintDriver> all = [];

        foreach (YamlNode car in drivers?["Drivers"]?.Items ?? [])
        {
            // The pattern takes letters, digits, '_' and '-', 1 to 64 of them, so an empty path is
            // skipped and no path holds '|' or NUL.
            string car_path = car.Text("CarPath");

            if (
                car.Int("CarIsPaceCar") == 1
                || car.Int("CarIsAI") == 1
                || car.Int("UserID") <= 0
                || car.Int("CarIdx") < 0
                || !DriverNamePattern.IsMatch(car_path)
            )
            {
                continue;
            }

            // NUL and '|' separate the parts of Key and the carPaths field, so they're stripped
            // from the number.
            string number = car.Text("CarNumber").Replace("\u0000", "").Replace("|", "").Trim();

            PaintDriver driver = new(
                car.Int("CarIdx"),
                car.Int("UserID"),
                car_path,
                Math.Max(0, car.Int("TeamID")),
                number
            );

            if (driver.CarIdx == own)
            {
                // Other drivers keep the session info's order.
                all.Insert(0, driver);
            }
            else
            {
                all.Add(driver);
            }
        }

        YamlNode? weekend = root["WeekendInfo"];

        // Without WeekendInfo, ids read as 0, time of day as empty and team racing as false;
        // negative series and league ids read as 0.
        return new(
            all,
            Math.Max(0, weekend?.Int("SeriesID") ?? 0),
            Math.Max(0, weekend?.Int("LeagueID") ?? 0),
            weekend?["WeekendOptions"]?.Text("TimeOfDay") ?? "",
            weekend?.Int("TeamRacing") == 1,
            drivers?.Int("DriverUserID") ?? 0,
            weekend?.Int("SubSessionID") ?? 0
        );
    }

    // The query's form fields for the given drivers; numbers says whether car numbers are asked for too.

    public List<KeyValuePair<string, string>> Form(
        IEnumerable<PaintDriver> asked,
        bool numbers
    )
    {
        // Each driver's Key joined by '|': user 12, path "abc", team 0, number "7" give "12",
        // "abc", "0", "7" split by NUL.
        return
        [
            new(
                "carPaths",
                string.Join("|", asked.Select(static d => d.Key))
            ),

            new(
                "seriesId",
                SeriesId.ToString(CultureInfo.InvariantCulture)
            ),

            new(
                "leagueId",
                LeagueId.ToString(CultureInfo.InvariantCulture)
            ),

            new("timeOfDay", TimeOfDay),
            new("teamRacing", TeamRacing ? "1" : "0"),
            new("carNumbers", numbers ? "1" : "0"),
            new(
                "userId",
                MyUserId.ToString(CultureInfo.InvariantCulture)
            ),
        ];
    }
}

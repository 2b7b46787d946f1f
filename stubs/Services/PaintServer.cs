// Stand-in for the paint server (Trading Paints' fetch.tradingpaints.gg) in the program's own format: POST /fetch.php
// with the session's form (carPaths = the drivers, user\0car path\0team\0number joined by '|'; teamRacing; carNumbers)
// is answered in XML with the files it holds for those drivers, each served by GET /paints/{name}. Paints are uploaded
// with PUT /stub/paints/{user}/{type}?car={car path}&team={team}, the body being the file, as a user uploads one on
// the paint site; a new upload replaces the paint and gets a new name.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StubServices;

internal static class PaintServer
{
    private sealed record Paint(string Name, long User, long Team, string Car, string Type, byte[] Data);

    public static void Map(WebApplication app)
    {
        var paints = new ConcurrentDictionary<(string Type, long Owner, bool Team, string Car), Paint>();

        app.MapPut("/stub/paints/{user:long}/{type}", async (long user, string type, HttpRequest r) =>
        {
            using var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            var data = body.ToArray();
            var car = r.Query["car"].ToString();
            long.TryParse(r.Query["team"], out var team);
            var person = type is "helmet" or "suit";
            var name = $"{type}_{user}_{Convert.ToHexString(SHA256.HashData(data))[..12].ToLowerInvariant()}";
            paints[(type, team > 0 && !person ? team : user, team > 0 && !person, person ? "" : car)] = new(name, user, team, person ? "" : car, type, data);
            return Results.Json(new { name });
        });

        app.MapPost("/fetch.php", async (HttpRequest r) =>
        {
            var form = await Form(r);
            var teamRacing = form.GetValueOrDefault("teamRacing") == "1";
            var numbers = form.GetValueOrDefault("carNumbers") == "1";
            var files = new XElement("files");
            foreach (var driver in form.GetValueOrDefault("carPaths", "").Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                var f = driver.Split('\0');
                if (f.Length != 4 || !long.TryParse(f[0], out var user) || !long.TryParse(f[2], out var team)) return Results.BadRequest();
                foreach (var p in paints.Values)
                {
                    var mine = p.Type is "helmet" or "suit"
                        ? p.User == user
                        : p.Car.Equals(f[1], StringComparison.OrdinalIgnoreCase) && (p.Type != "car_num" || numbers)
                          && (teamRacing && team > 0 ? p.Team == team : p.User == user && p.Team == 0);
                    if (mine)
                        files.Add(new XElement("file",
                            new XElement("name", p.Name),
                            new XElement("downloadURL", $"{r.Scheme}://{r.Host}/paints/{p.Name}"),
                            new XElement("userID", p.User),
                            new XElement("teamID", p.Team),
                            new XElement("contentLength", p.Data.Length),
                            new XElement("fullPath", p.Car),
                            new XElement("contentType", p.Type)));
                }
            }
            return Results.Text(new XDocument(new XElement("cars", files)).ToString(), "text/xml");
        });

        app.MapGet("/paints/{name}", (string name) =>
            paints.Values.FirstOrDefault(p => p.Name == name) is { } p ? Results.Bytes(p.Data, "application/octet-stream") : Results.NotFound());
    }

    // Read by hand: the drivers' fields are joined by NUL, which ASP.NET's form reader refuses.
    private static async Task<Dictionary<string, string>> Form(HttpRequest r) =>
        (await new StreamReader(r.Body).ReadToEndAsync()).Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2).Select(part => Uri.UnescapeDataString(part.Replace('+', ' '))).ToArray())
            .ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
}

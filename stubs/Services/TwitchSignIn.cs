// Stand-in for Twitch's device-code sign-in (id.twitch.tv/oauth2), plain: any client id gets a code, opening
// its verification address is the user saying yes, and the tokens it then hands out are the ones the Helix
// stand-in (TwitchApi.cs) accepts. Refresh tokens rotate, as on Twitch.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StubServices;

internal static class TwitchSignIn
{
    private sealed record Code(string UserCode, DateTime Expires)
    {
        public bool Approved { get; set; }
    }

    public static void Map(WebApplication app, TwitchUsers users)
    {
        var codes = new ConcurrentDictionary<string, Code>();
        var refreshTokens = new ConcurrentDictionary<string, bool>();

        app.MapPost("/oauth2/device", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (string.IsNullOrEmpty(form["client_id"])) return Failed("missing client id");
            var code = new Code(Token(4).ToUpperInvariant(), DateTime.UtcNow.AddMinutes(30));
            var deviceCode = Token(20);
            codes[deviceCode] = code;
            return Results.Json(new
            {
                device_code = deviceCode,
                expires_in = 1800,
                interval = 1,
                user_code = code.UserCode,
                verification_uri = $"{r.Scheme}://{r.Host}/activate?public=true&device-code={code.UserCode}",
            });
        });

        // The browser page: opening it stands for the user signing in and allowing the app.
        app.MapGet("/activate", (HttpRequest r) =>
        {
            var code = codes.Values.FirstOrDefault(c => c.UserCode == r.Query["device-code"] && c.Expires > DateTime.UtcNow);
            if (code is null) return Results.NotFound("This code is not valid.");
            code.Approved = true;
            return Results.Text("Signed in. You can close this page.");
        });

        app.MapPost("/oauth2/token", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            // The client_id that Twitch also requires on both grants is not read here, nor are any
            // scopes; every token carries an empty scope list.
            switch (form["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    if (!codes.TryGetValue(form["device_code"].ToString(), out var code) || code.Expires < DateTime.UtcNow)
                        return Failed("invalid device code");
                    if (!code.Approved) return Failed("authorization_pending");
                    codes.TryRemove(form["device_code"].ToString(), out _);
                    return Tokens();
                case "refresh_token":
                    return refreshTokens.TryRemove(form["refresh_token"].ToString(), out _) ? Tokens() : Failed("Invalid refresh token");
                default:
                    return Failed("Invalid grant type");
            }
        });

        IResult Tokens()
        {
            var (access, refresh) = (Token(15), Token(25));
            // The access token stays accepted for as long as the process runs, because the
            // expires_in given is not enforced, unlike Twitch, whose access tokens expire.
            users.AccessTokens[access] = true;
            refreshTokens[refresh] = true;
            return Results.Json(new { access_token = access, expires_in = 14400, refresh_token = refresh, scope = Array.Empty<string>(), token_type = "bearer" });
        }
    }

    private static IResult Failed(string message) => TwitchApi.Error(400, "Bad Request", message);

    private static string Token(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));
}

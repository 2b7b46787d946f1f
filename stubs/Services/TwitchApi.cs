// Stand-in for Twitch's web api (Helix): the users, streams, followers and chat-moderation calls, answered from
// the channels posted to /stub/twitch/channels/{login}. A call needs a Client-Id and an access token that the
// sign-in stand-in (TwitchSignIn.cs) handed out, as on Twitch.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StubServices;

internal sealed class TwitchUser(string id, string login)
{
    public string Id => id;
    public string Login => login;
    public bool Live { get; set; }
    public int Viewers { get; set; }
    public DateTime StartedAt { get; set; }
    public int Followers { get; set; }
}

/// <summary>Twitch's accounts and the tokens handed out for them; every account has its channel.</summary>
internal sealed class TwitchUsers
{
    private readonly ConcurrentDictionary<string, TwitchUser> byLogin = new(StringComparer.OrdinalIgnoreCase);
    private int lastId = 1000;

    public ConcurrentDictionary<string, bool> AccessTokens { get; } = new();

    public TwitchUser? Find(string login) => byLogin.TryGetValue(login, out var user) ? user : null;

    public TwitchUser? FindById(string? id) => byLogin.Values.FirstOrDefault(u => u.Id == id);

    public TwitchUser Get(string login) => byLogin.GetOrAdd(login.ToLowerInvariant(), l => new TwitchUser(Interlocked.Increment(ref lastId).ToString(), l));
}

internal static class TwitchApi
{
    public static void Map(WebApplication app, TwitchUsers users, TwitchChat chat)
    {
        app.MapGet("/helix/users", (HttpRequest r) => Authorized(r, users, () =>
            Data(users.Find(r.Query["login"].ToString()) is { } u ? [new { id = u.Id, login = u.Login, display_name = u.Login }] : [])));

        app.MapGet("/helix/streams", (HttpRequest r) => Authorized(r, users, () =>
            Data(users.FindById(r.Query["user_id"]) is { Live: true } u
                ? [new { id = "s" + u.Id, user_id = u.Id, user_login = u.Login, type = "live", viewer_count = u.Viewers, started_at = u.StartedAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) }]
                : [])));

        app.MapGet("/helix/channels/followers", (HttpRequest r) => Authorized(r, users, () =>
            users.FindById(r.Query["broadcaster_id"]) is { } u
                ? Results.Json(new { total = u.Followers, data = Array.Empty<object>(), pagination = new { } })
                : Error(400, "Bad Request", "Invalid broadcaster_id")));

        // Deletes one message (CLEARMSG) or, without message_id, clears the chat (CLEARCHAT), as a moderator does.
        app.MapDelete("/helix/moderation/chat", (HttpRequest r) => Authorized(r, users, () =>
            users.FindById(r.Query["broadcaster_id"]) is { } u && chat.Clear(u, r.Query["message_id"].FirstOrDefault())
                ? Results.NoContent()
                : Error(404, "Not Found", "message not found")));

        // What only the real world does: a channel appears, goes live or offline, gains viewers and followers.
        app.MapPut("/stub/twitch/channels/{login}", async (string login, HttpRequest r) =>
        {
            var user = users.Get(login);
            var body = await JsonDocument.ParseAsync(r.Body);
            foreach (var p in body.RootElement.EnumerateObject())
            {
                if (p.NameEquals("live"))
                {
                    if (p.Value.GetBoolean() && !user.Live) user.StartedAt = DateTime.UtcNow;
                    user.Live = p.Value.GetBoolean();
                }
                else if (p.NameEquals("viewers")) user.Viewers = p.Value.GetInt32();
                else if (p.NameEquals("followers")) user.Followers = p.Value.GetInt32();
            }
            return Results.Json(new { id = user.Id, login = user.Login, live = user.Live });
        });
    }

    private static IResult Authorized(HttpRequest r, TwitchUsers users, Func<IResult> answer) =>
        string.IsNullOrEmpty(r.Headers["Client-Id"]) ? Error(401, "Unauthorized", "Client ID is missing")
        : r.Headers.Authorization.ToString() is ['B', 'e', 'a', 'r', 'e', 'r', ' ', .. var token] && users.AccessTokens.ContainsKey(token) ? answer()
        : Error(401, "Unauthorized", "Invalid OAuth token");

    private static IResult Data(object[] data) => Results.Json(new { data });

    internal static IResult Error(int status, string error, string message) =>
        Results.Json(new { error, status, message }, statusCode: status);
}

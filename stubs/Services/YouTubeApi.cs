// Stand-in for the YouTube Data API v3 (www.googleapis.com/youtube/v3): the channels, search, videos and
// liveChat/messages calls, answered from the keys, channels, streams and chat messages posted under
// /stub/youtube/. A key it never handed out is refused as Google refuses it (400, API_KEY_INVALID); a chat
// pages like YouTube's, by nextPageToken, and an ended stream's chat answers liveChatEnded.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StubServices;

internal sealed class YouTubeChannel(string id, string handle)
{
    public string Id => id;
    public string Handle => handle;
    public int Subscribers { get; set; }
    public YouTubeVideo? Stream { get; set; }
}

internal sealed class YouTubeVideo(string id, YouTubeChannel channel, int viewers)
{
    public string Id => id;
    public YouTubeChannel Channel => channel;
    public string ChatId { get; } = "Cg0KC" + id;
    public DateTime Start { get; } = DateTime.UtcNow;
    public DateTime? End { get; set; }
    public int Viewers { get; set; } = viewers;
    public List<object> Chat { get; } = [];
}

internal sealed class YouTubeWorld
{
    public ConcurrentDictionary<string, bool> Keys { get; } = new();
    public ConcurrentDictionary<string, YouTubeChannel> Channels { get; } = new(StringComparer.OrdinalIgnoreCase); // by handle
    public ConcurrentDictionary<string, YouTubeVideo> Videos { get; } = new();

    public YouTubeChannel? Channel(string? id) => Channels.Values.FirstOrDefault(c => c.Id == id);

    public YouTubeVideo? Chat(string? chatId) => Videos.Values.FirstOrDefault(v => v.ChatId == chatId);
}

internal static class YouTubeApi
{
    public static void Map(WebApplication app, YouTubeWorld world)
    {
        app.MapGet("/youtube/v3/channels", (HttpRequest r) => Keyed(r, world, () =>
        {
            var handle = r.Query["forHandle"].ToString().TrimStart('@');
            // The part parameter, which YouTube requires and answers 400 without, is not checked;
            // any value naming statistics adds them.
            var channel = handle.Length > 0 ? world.Channels.GetValueOrDefault(handle) : world.Channel(r.Query["id"]);
            var statistics = r.Query["part"].ToString().Contains("statistics");
            // Only subscriberCount and hiddenSubscriberCount are given, where YouTube's statistics
            // also carry viewCount and videoCount.
            return Items(channel is null ? [] : [statistics
                ? new { kind = "youtube#channel", id = channel.Id, statistics = new { subscriberCount = Count(channel.Subscribers), hiddenSubscriberCount = false } }
                : new { kind = "youtube#channel", id = channel.Id }]);
        }));

        // YouTube requires type=video alongside eventType; that is not checked here.
        app.MapGet("/youtube/v3/search", (HttpRequest r) => Keyed(r, world, () =>
            Items(world.Channel(r.Query["channelId"])?.Stream is { End: null } live && r.Query["eventType"] == "live"
                ? [new { kind = "youtube#searchResult", id = new { kind = "youtube#video", videoId = live.Id } }]
                : [])));

        // part is ignored: snippet and liveStreamingDetails always come back, while YouTube
        // returns only the parts asked for.
        app.MapGet("/youtube/v3/videos", (HttpRequest r) => Keyed(r, world, () =>
            Items(world.Videos.GetValueOrDefault(r.Query["id"].ToString()) is { } v
                ? [new
                {
                    kind = "youtube#video",
                    id = v.Id,
                    snippet = new { channelId = v.Channel.Id, liveBroadcastContent = v.End is null ? "live" : "none" },
                    liveStreamingDetails = v.End is { } end
                        ? (object)new { actualStartTime = Time(v.Start), actualEndTime = Time(end) }
                        : new { actualStartTime = Time(v.Start), concurrentViewers = Count(v.Viewers), activeLiveChatId = v.ChatId },
                }]
                : [])));

        app.MapGet("/youtube/v3/liveChat/messages", (HttpRequest r) => Keyed(r, world, () =>
        {
            if (world.Chat(r.Query["liveChatId"]) is not { } video) return GoogleError(404, "liveChatNotFound", "NOT_FOUND");
            if (video.End is not null) return GoogleError(403, "liveChatEnded", "PERMISSION_DENIED");
            lock (video.Chat)
            {
                var token = r.Query["pageToken"].ToString();
                if (!int.TryParse(token.Length == 0 ? "0" : token, CultureInfo.InvariantCulture, out var from) || from < 0 || from > video.Chat.Count)
                    return GoogleError(400, "pageTokenInvalid", "INVALID_ARGUMENT");
                // pollingIntervalMillis is fixed at 6000 and nextPageToken is the plain count of
                // messages, where YouTube's interval varies and its tokens are opaque.
                return Results.Json(new
                {
                    kind = "youtube#liveChatMessageListResponse",
                    pollingIntervalMillis = 6000,
                    nextPageToken = video.Chat.Count.ToString(CultureInfo.InvariantCulture),
                    items = video.Chat[from..],
                });
            }
        }));

        // What only the real world does: a key is made, a channel appears, goes live or ends, gains subscribers.
        app.MapPost("/stub/youtube/keys", () =>
        {
            var key = "AIza" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(26)).Replace('+', '-').Replace('/', '_')[..35];
            world.Keys[key] = true;
            return Results.Json(new { key });
        });

        app.MapPut("/stub/youtube/channels/{handle}", async (string handle, HttpRequest r) =>
        {
            var channel = world.Channels.GetOrAdd(handle.TrimStart('@'), h => new YouTubeChannel("UC" + RandomId(22), h));
            var body = await JsonDocument.ParseAsync(r.Body);
            foreach (var p in body.RootElement.EnumerateObject())
            {
                if (p.NameEquals("subscribers")) channel.Subscribers = p.Value.GetInt32();
                else if (p.NameEquals("live") && p.Value.GetBoolean() && channel.Stream is not { End: null })
                    world.Videos[(channel.Stream = new YouTubeVideo(RandomId(11), channel, 0)).Id] = channel.Stream;
                else if (p.NameEquals("live") && !p.Value.GetBoolean() && channel.Stream is { End: null } ended) ended.End = DateTime.UtcNow;
            }
            if (body.RootElement.TryGetProperty("viewers", out var viewers) && channel.Stream is { } stream) stream.Viewers = viewers.GetInt32();
            return Results.Json(new { channelId = channel.Id, videoId = channel.Stream?.Id, liveChatId = channel.Stream?.ChatId });
        });

        // Someone writes in a live chat.
        app.MapPost("/stub/youtube/chat/{liveChatId}", async (string liveChatId, HttpRequest r) =>
        {
            if (world.Chat(liveChatId) is not { End: null } video) return Results.NotFound();
            var body = (await JsonDocument.ParseAsync(r.Body)).RootElement;
            var author = body.GetProperty("author").GetString()!;
            var text = body.GetProperty("text").GetString()!;
            var authorId = world.Channels.GetOrAdd(author, h => new YouTubeChannel("UC" + RandomId(22), h)).Id;
            var id = RandomId(26);
            lock (video.Chat)
                video.Chat.Add(new
                {
                    kind = "youtube#liveChatMessage",
                    id,
                    snippet = new { type = "textMessageEvent", liveChatId, authorChannelId = authorId, publishedAt = Time(DateTime.UtcNow), hasDisplayContent = true, displayMessage = text, textMessageDetails = new { messageText = text } },
                    authorDetails = new { channelId = authorId, displayName = author, isChatOwner = authorId == video.Channel.Id, isChatSponsor = false, isChatModerator = false },
                });
            return Results.Json(new { id });
        });
    }

    /// <summary>
    /// A missing key gets the same 400 as a wrong one, where Google answers 403 PERMISSION_DENIED,
    /// and an OAuth bearer token, which the API also takes, is refused.
    /// </summary>
    private static IResult Keyed(HttpRequest r, YouTubeWorld world, Func<IResult> answer) =>
        world.Keys.ContainsKey(r.Query["key"].ToString())
            ? answer()
            : GoogleError(400, "badRequest", "INVALID_ARGUMENT", "API key not valid. Please pass a valid API key.", "API_KEY_INVALID");

    // Google's error body: reasons under errors[], the status name, and details[] for the newer reason codes.
    private static IResult GoogleError(int code, string reason, string status, string? message = null, string? detail = null) =>
        Results.Json(new
        {
            error = new
            {
                code,
                message = message ?? reason,
                errors = new[] { new { message = message ?? reason, domain = "youtube", reason } },
                status,
                details = detail is null ? [] : new[] { new { reason = detail, domain = "googleapis.com" } },
            },
        }, statusCode: code);

    private static IResult Items(object[] items) => Results.Json(new { items });

    private static string Count(int n) => n.ToString(CultureInfo.InvariantCulture);

    private static string Time(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string RandomId(int length) =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(length)).Replace('+', '-').Replace('/', '_')[..length];
}

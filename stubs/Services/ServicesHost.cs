// Stand-in for the outside servers: the router. One web app on 127.0.0.1 carries every HTTP service under its
// real path (Twitch's /helix/ and /oauth2/, YouTube's /youtube/v3/, the paint server's /fetch.php, Polar's /v1/),
// with /stub/ for what only the real world does (a channel that goes live, a YouTube chat message, a paint
// uploaded); the Twitch chat relay has a port of its own.
// A further service is one more file with a Map method, and one line below.
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;

namespace StubServices;

public sealed class ServicesHost : IAsyncDisposable
{
    private readonly WebApplication app;
    private readonly TwitchChat chat;

    private ServicesHost(WebApplication app, TwitchChat chat)
    {
        this.app = app;
        this.chat = chat;
    }

    /// <summary>The web services' origin, http://127.0.0.1:port.</summary>
    public string Http => app.Urls.First();

    /// <summary>The chat relay's origin, irc://127.0.0.1:port.</summary>
    public string Chat => $"irc://127.0.0.1:{chat.Port}";

    /// <summary>The program's environment variables that point each service here.</summary>
    public IReadOnlyList<(string Name, string Value)> Variables =>
    [
        ("RACEOVERLAY_TWITCH_CHAT", Chat),
        ("RACEOVERLAY_TWITCH_API", Http),
        ("RACEOVERLAY_TWITCH_ID", Http),
        ("RACEOVERLAY_YOUTUBE_API", Http),
        ("RACEOVERLAY_PAINT_SERVER", Http),
    ];

    /// <summary>Starts every service; port 0 takes a free one.</summary>
    public static async Task<ServicesHost> StartAsync(int httpPort = 0, int chatPort = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{httpPort}");
        var app = builder.Build();

        var twitch = new TwitchUsers();
        var chat = new TwitchChat(twitch, chatPort);
        TwitchApi.Map(app, twitch, chat);
        TwitchSignIn.Map(app, twitch);
        YouTubeApi.Map(app, new YouTubeWorld());
        PaintServer.Map(app);
        LicenceServer.Map(app);

        await app.StartAsync();
        return new ServicesHost(app, chat);
    }

    public async ValueTask DisposeAsync()
    {
        chat.Dispose();
        await app.DisposeAsync();
    }
}

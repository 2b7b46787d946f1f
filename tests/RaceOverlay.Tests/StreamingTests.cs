/*
 * Starts one shared local stub of the Twitch and YouTube services and drives the program's
 * streaming sources against it, checking what reaches an EventHub's chat lines and per-platform
 * stats. The fixture starts the host, copies its environment variables into the process and points
 * a shared HttpClient at it. The collection makes every class using the fixture share it and run
 * one after another. Each test creates stub channels, keys or chat over HTTP (or raw IRC), then
 * starts a source that runs in the background until the test's token is cancelled. Until polls for
 * the expected hub state for up to 20 s.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using RaceOverlay.App;
using RaceOverlay.Streaming;
using StubServices;
using TwitchAuth;
using TwitchStreaming;

namespace RaceOverlay.Tests;

// stubs/Services, started once for these tests; its environment variables point the program's Twitch and
// YouTube addresses at it (only these tests read them).
public sealed class StubServicesFixture : IAsyncLifetime
{
    /// <summary>
    /// Holds null until InitializeAsync runs, which xUnit does before any test in the collection.
    /// </summary>
    public ServicesHost Host { get; private set; } = null!;
    public HttpClient Http { get; } = new();

    public async Task InitializeAsync()
    {
        Host = await ServicesHost.StartAsync();
        // These are process-wide, so every source built afterwards in any test resolves its
        // service addresses to this host.
        foreach (var (name, value) in Host.Variables) Environment.SetEnvironmentVariable(name, value);
        // Lets Send and the other helpers pass paths such as "/stub/..." relative to the host.
        Http.BaseAddress = new Uri(Host.Http);
    }

    public async Task DisposeAsync() => await Host.DisposeAsync();
}

// Every class that talks to stubs/Services shares one: they set the same process-wide variables, so they run in turn.
[CollectionDefinition(Name)]
public sealed class StubServicesCollection : ICollectionFixture<StubServicesFixture>
{
    public const string Name = "stubs/Services";
}

/// <summary>
/// Joining the collection shares the fixture and keeps these tests from running alongside other
/// classes that set the same variables.
/// </summary>
[Collection(StubServicesCollection.Name)]
public sealed class StreamingTests(StubServicesFixture stub) : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder for the secrets and log files.
    /// </summary>
    private readonly TempDir dir = new();
    /// <summary>
    /// Cancelled in Dispose to stop the sources that tests start without awaiting their RunAsync
    /// task.
    /// </summary>
    private readonly CancellationTokenSource end = new();

    public void Dispose()
    {
        // Cancels first so the background sources are signalled to stop before their folder is
        // deleted.
        end.Cancel();
        dir.Dispose();
    }

    /// <summary>
    /// Every call opens a new store over the same folder, so the stores within one test all read
    /// that folder's secrets file.
    /// </summary>
    private SecretStore Secrets() => new(dir.Path, new Log(dir.Path));

    [Fact]
    public async Task TwitchChatReachesTheChatWidgetAndADeletedMessageLeavesIt()
    {
        // Creates the channel on the stub so the overlay's join has something to join.
        await Send(HttpMethod.Put, "/stub/twitch/channels/racer", new { });
        var hub = new EventHub();
        var secrets = Secrets();
        var twitch = ServiceHub.Create(secrets, "");
        using var streams = new StreamManager(hub, (s, k) => StreamSourceFactory.Build(s, k, twitch), new Log(dir.Path), null);
        // The channel is given as a mixed-case URL; chat sent to "#racer" still arrives, so the
        // URL resolves to the lowercase channel name.
        streams.Apply(new Settings
        {
            Streaming = new StreamingOptions { TwitchChannel = "https://www.twitch.tv/Racer" },
            Widgets = new WidgetList { Chat = new WidgetSettings() },
        }, secrets.Current, true);

        // a viewer writes until the overlay, which joins in its own time, has heard it
        using var viewer = await Irc("PASS oauth:anything", "NICK alice", "JOIN #racer");
        // Say always returns false, so while the hub has no line each check sends the message
        // again, 50 ms apart; once a line arrives the || short-circuits and nothing more is sent.
        await Until(async () => hub.Lines.Length > 0 || await Say(viewer, "PRIVMSG #racer :hello"));
        // Several copies may have arrived by now; the first is the one deleted below.
        var line = hub.Lines[0];
        Assert.Equal((Platform.Twitch, "alice", "hello"), (line.Platform, line.Author, line.Text));

        // a moderator deletes it on Twitch
        var (token, channel) = (await ModeratorToken(), await Send(HttpMethod.Put, "/stub/twitch/channels/racer", new { }));
        using var delete = new HttpRequestMessage(HttpMethod.Delete,
            $"/helix/moderation/chat?broadcaster_id={channel.GetProperty("id")}&moderator_id=1&message_id={line.Id}");
        delete.Headers.Add("Authorization", "Bearer " + token);
        delete.Headers.Add("Client-Id", "mod-tool");
        (await stub.Http.SendAsync(delete)).EnsureSuccessStatusCode();
        // Passes once no line with the deleted message's id is left in the hub.
        await Until(() => Task.FromResult(!hub.Lines.Any(l => l.Id == line.Id)));
    }

    [Fact]
    public async Task AnUnknownTwitchChannelSaysItWasNotFound()
    {
        var hub = new EventHub();
        // Nothing awaits this task; it runs until the test's token is cancelled in Dispose.
        _ = new TwitchStreamSource("#nobody_here", ServiceHub.Create(Secrets(), ""), true, false).RunAsync(hub, end.Token);
        // Stats is indexed by platform, and a slot stays null until its source reports.
        await Until(() => Task.FromResult(hub.Stats[(int)Platform.Twitch]?.Problem == TwitchStreamSource.ChannelNotFoundMessage));
    }

    [Fact]
    public async Task DeviceCodeSignInKeepsTheTokenAndTheStatsFollow()
    {
        // These values are the ones the final wait expects to see in the stats.
        await Send(HttpMethod.Put, "/stub/twitch/channels/streamer", new { live = true, viewers = 42, followers = 7 });
        var secrets = Secrets();
        var twitch = ServiceHub.Create(secrets, "overlay-app");
        var hub = new EventHub();
        _ = new TwitchStreamSource("streamer", twitch, false, true).RunAsync(hub, end.Token);
        // Before any sign-in the stats slot carries only the sign-in prompt.
        await Until(() => Task.FromResult(hub.Stats[0]?.Problem == TwitchStreamSource.SignInToShowStatsMessage));

        // Device-code flow: get a code, approve it by fetching the verification page from the
        // stub, then poll for the token.
        var code = await twitch.Auth.RequestDeviceCodeAsync(end.Token);
        (await stub.Http.GetAsync(code.VerificationUri)).EnsureSuccessStatusCode(); // the user says yes in the browser
        Assert.Equal(SignInResult.SignedIn, await twitch.Auth.PollForTokenAsync(code, end.Token));
        Assert.True(secrets.Current.TwitchSignedIn);
        Assert.NotNull(secrets.Current.TwitchAccess);
        // The running source picks up the new token without being restarted, and its Problem
        // clears.
        await Until(() => Task.FromResult(hub.Stats[0] is { Live: true, Viewers: 42, Followers: 7, LiveSinceUtc: not null, Problem: null }));
    }

    [Fact]
    public async Task ARefusedRefreshKeepsAskingToSignInAgain()
    {
        var secrets = Secrets();
        // tokens Twitch no longer takes: the access token ran out, the refresh token was revoked
        secrets.Update(s => s with { TwitchAccess = "expired", TwitchRefresh = "revoked" });
        var hub = new EventHub();
        _ = new TwitchStreamSource("streamer", ServiceHub.Create(secrets, "overlay-app"), false, true).RunAsync(hub, end.Token);
        await Until(() => Task.FromResult(hub.Stats[0]?.Problem == TwitchStreamSource.SignInAgainMessage));

        // The refused refresh token is removed from the stored secrets.
        Assert.Null(secrets.Current.TwitchRefresh);
        // Waits half a second to show the message stays and no later attempt replaces it.
        await Task.Delay(500);
        Assert.Equal(TwitchStreamSource.SignInAgainMessage, hub.Stats[0]?.Problem);
    }

    [Fact]
    public async Task YouTubeFindsTheLiveStreamAndBringsItsChatAndStats()
    {
        // Registers an API key with the stub so the source's requests are accepted.
        var key = (await Send(HttpMethod.Post, "/stub/youtube/keys", new { })).GetProperty("key").GetString()!;
        var chat = (await Send(HttpMethod.Put, "/stub/youtube/channels/driver", new { subscribers = 1234, live = true, viewers = 42 }))
            .GetProperty("liveChatId").GetString();
        // Posted before the source starts, so it belongs to the first chat page; the Assert.Single
        // below shows it is never shown.
        await Send(HttpMethod.Post, $"/stub/youtube/chat/{chat}", new { author = "Bob", text = "from before" }); // backlog: not shown
        var hub = new EventHub();
        var polls = new ChatPolls();
        // The counting handler and the fast clock are passed in so the test can see chat pages and
        // does not wait on real polling intervals.
        _ = new YouTubeSource("https://www.youtube.com/@driver", key, polls, new FastClock()).RunAsync(hub, end.Token);
        // One answered chat page means the backlog page is behind the source and its stats are in
        // place.
        await Until(() => Task.FromResult(polls.Count > 0));
        // The live-since time is copied from the actual stats because the test cannot know it; the
        // rest must match exactly.
        Assert.Equal(new StreamStats(Platform.YouTube, true, 42, 1234, hub.Stats[1]?.LiveSinceUtc, null), hub.Stats[1]);

        await Send(HttpMethod.Post, $"/stub/youtube/chat/{chat}", new { author = "Alice", text = "hello" });
        await Until(() => Task.FromResult(hub.Lines.Length > 0));
        Assert.Equal(("Alice", "hello"), (Assert.Single(hub.Lines).Author, hub.Lines[0].Text));

        // Takes the stream offline; the subscriber count stays as Followers while Problem becomes
        // the not-live message.
        await Send(HttpMethod.Put, "/stub/youtube/channels/driver", new { live = false });
        await Until(() => Task.FromResult(hub.Stats[1] is { Live: false, Followers: 1234, Problem: YouTubeSource.NotLive }));
    }

    [Fact]
    public async Task ABadYouTubeKeyIsReportedAsSuch()
    {
        var hub = new EventHub();
        // Built without the counting handler or fast clock; only the key's rejection is checked.
        _ = new YouTubeSource("@driver", "AIza-not-a-key").RunAsync(hub, end.Token);
        await Until(() => Task.FromResult(hub.Stats[1]?.Problem == YouTubeSource.ApiKeyRejected));
    }

    /// <summary>
    /// Sends the body as JSON, throws on any non-success status and returns the parsed response.
    /// </summary>
    private async Task<JsonElement> Send(HttpMethod method, string path, object body)
    {
        using var response = await stub.Http.SendAsync(new HttpRequestMessage(method, path) { Content = JsonContent.Create(body) });
        return await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
    }

    // a token from the sign-in stand-in, for a moderator's own tool
    private async Task<string> ModeratorToken()
    {
        // Pairs up an even number of strings as form fields, for example ("client_id", "mod-tool")
        // becomes one field.
        var form = (params string[] pairs) => new FormUrlEncodedContent(pairs.Chunk(2).Select(p => KeyValuePair.Create(p[0], p[1])));
        // Runs the device-code flow by hand: request a code, approve it through its verification
        // URI, then exchange the device code for tokens.
        var code = await (await stub.Http.PostAsync("/oauth2/device", form("client_id", "mod-tool"))).Content.ReadFromJsonAsync<JsonElement>();
        await stub.Http.GetAsync(code.GetProperty("verification_uri").GetString());
        var tokens = await (await stub.Http.PostAsync("/oauth2/token", form("client_id", "mod-tool",
            "grant_type", "urn:ietf:params:oauth:grant-type:device_code", "device_code", code.GetProperty("device_code").GetString()!))).Content.ReadFromJsonAsync<JsonElement>();
        return tokens.GetProperty("access_token").GetString()!;
    }

    /// <summary>
    /// Opens a raw TCP connection to the stub's chat address and sends each line in order.
    /// </summary>
    private async Task<TcpClient> Irc(params string[] lines)
    {
        var address = new Uri(stub.Host.Chat);
        var tcp = new TcpClient();
        await tcp.ConnectAsync(address.Host, address.Port);
        foreach (var line in lines) await Say(tcp, line);
        return tcp;
    }

    /// <summary>
    /// Returns false so it can sit inside an Until condition without ending the wait.
    /// </summary>
    private static async Task<bool> Say(TcpClient tcp, string line)
    {
        await tcp.GetStream().WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\r\n"));
        return false;
    }

    /// <summary>
    /// Checks every 50 ms and fails the test with "timed out" once 20 s have passed.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done)
    {
        var watch = Stopwatch.StartNew();
        while (!await done())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "timed out");
            await Task.Delay(50);
        }
    }

    // Counts the YouTube chat pages answered, so a test knows the backlog page is behind it.
    private sealed class ChatPolls() : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// Incremented from the source's request path while the test reads it, hence Interlocked.
        /// </summary>
        private int count;
        public int Count => count;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Counted only after the response has come back, so a nonzero count means a page was
            // answered, not just requested.
            if (request.RequestUri!.AbsolutePath.EndsWith("liveChat/messages")) Interlocked.Increment(ref count);
            return response;
        }
    }

    // YouTube's minute between status checks and six seconds between chat pages, a hundred times faster.
    private sealed class FastClock : TimeProvider
    {
        /// <summary>
        /// The clock starts at the real current time and runs from there at a hundred times real
        /// speed.
        /// </summary>
        private readonly DateTimeOffset start = DateTimeOffset.UtcNow;
        private readonly long started = Stopwatch.GetTimestamp();

        /// <summary>
        /// For example, 0.6 s of real time after construction reports 60 s later than the start.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => start + Stopwatch.GetElapsedTime(started) * 100;

        /// <summary>
        /// Delegates to the real system timer with due time and period shrunk a hundredfold.
        /// </summary>
        public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period) =>
            System.CreateTimer(callback, state, Fast(dueTime), Fast(period));

        /// <summary>
        /// An infinite span is passed through unchanged so it still means "never"; dividing it
        /// would turn it into some other negative value.
        /// </summary>
        private static TimeSpan Fast(TimeSpan t) => t == Timeout.InfiniteTimeSpan ? t : t / 100;
    }
}

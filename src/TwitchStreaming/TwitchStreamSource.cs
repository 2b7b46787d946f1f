/*
 * Connects one Twitch channel to an IStreamSink, sending chat messages and a running StreamStats
 * snapshot. RunAsync normalizes the channel name, then runs a chat loop and a stats loop side by
 * side until the token is cancelled. Both loops change the shared status fields only under the
 * gate lock through Update, which then pushes a new snapshot; a snapshot equal to the last one
 * sent is dropped. The chat loop keeps one line-based connection open, reconnecting with growing
 * backoff, and passes ordinary messages to ChatMessageHandler. Web requests carry the current
 * access token and retry once after a token refresh on 401.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using RaceOverlay.Streaming;
using TwitchAuth;

namespace TwitchStreaming;

// A Twitch channel: its chat over IRC, its stream stats from Twitch's web api.
internal sealed partial class TwitchStreamSource : IStreamSource
{
    public const string InvalidChannelMessage = "This is not a Twitch channel name.";
    public const string ChannelNotFoundMessage = "Twitch channel not found.";
    public const string ChatRetryMessage = "No connection to Twitch chat. Retrying.";
    public const string ViewersUnavailableMessage = "Viewers and followers are not available yet.";
    public const string SignInToShowStatsMessage = "Sign in with Twitch to show viewers and followers.";
    public const string SignInAgainMessage = "Sign in with Twitch again.";
    public const string TwitchNotRespondingMessage = "Twitch is not answering. Retrying.";

    private string channelInput;

    private ServiceHub services;

    private bool chatEnabled;

    private bool statsEnabled;

    private readonly TimeSpan joinTimeout;

    private readonly TimeSpan idleTimeout;

    private readonly TimeSpan pollInterval;

    /// <summary>
    /// Built once and shared by every instance; NormalizeChannel rejects any text this pattern does
    /// not match.
    /// </summary>
    private static readonly Regex ChannelPattern = new(Localization.Labels.Ya(), RegexOptions.CultureInvariant);

    /// <summary>
    /// Guards every status field and lastStats, so a snapshot never mixes values from the two
    /// loops.
    /// </summary>
    private readonly object gate = new();

    /// <summary>
    /// When both are set, chatStatus wins in the published snapshot, because PublishStats uses
    /// chatStatus ?? statsStatus.
    /// </summary>
    private string? chatStatus;
    private string? statsStatus;
    private bool isLive;
    private int? viewers;

    private int? followers;
    private DateTime? startedAt;
    /// <summary>
    /// Holds the last snapshot handed to the sink; PublishStats compares it with == so unchanged
    /// stats are not sent again.
    /// </summary>
    private StreamStats lastStats;

    /// <summary>
    /// Swapped for a fresh instance on each secrets change; RunContinuationsAsynchronously keeps
    /// awaiting code from running inside the Changed event handler.
    /// </summary>
    private TaskCompletionSource secretsChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Sets the defaults of a 10 s join wait, a 6 min idle wait and a 60 s poll; the init
    /// properties below run after this and can override them.
    /// </summary>
    public TwitchStreamSource(string channel, ServiceHub services, bool chatEnabled = true, bool statsEnabled = true)
    {
        channelInput = channel;
        this.services = services;
        this.chatEnabled = chatEnabled;
        this.statsEnabled = statsEnabled;

        joinTimeout = TimeSpan.FromSeconds(10.0);
        idleTimeout = TimeSpan.FromMinutes(6.0);
        pollInterval = TimeSpan.FromSeconds(60.0);
    }

    // The name a viewer typed or pasted: bare, with '#' or '@', or as a channel address. Null when it is none.
    public static string? NormalizeChannel(string? input)
    {
        var text = (input ?? Localization.Labels.c()).Trim();
        var start = text.IndexOf(Localization.Labels.YA(), StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            text = text.Substring(start + Localization.Labels.YA().Length);
        }

        // Leading '#' is stripped before the cut below, or a '#' prefix would cut the name down to
        // nothing.
        text = text.TrimStart(new[] { '#', '@' });
        var end = text.IndexOfAny(new[] { '/', '?', '#' });
        if (end >= 0)
        {
            text = text.Substring(0, end);
        }

        text = text.ToLowerInvariant();
        if (!ChannelPattern.IsMatch(text))
        {
            return null;
        }

        return text;
    }

    public TimeSpan JoinTimeout
    {
        get
        {
            return joinTimeout;
        }
        init
        {
            joinTimeout = value;
        }
    }

    public TimeSpan Idle
    {
        get
        {
            return idleTimeout;
        }
        init
        {
            idleTimeout = value;
        }
    }

    public TimeSpan Poll
    {
        get
        {
            return pollInterval;
        }
        init
        {
            pollInterval = value;
        }
    }

    public Platform Platform => global::RaceOverlay.Streaming.Platform.Twitch;

    public async Task RunAsync(IStreamSink sink, CancellationToken ct)
    {
        // Sends an initial snapshot before any loop runs, so the sink has stats even while the
        // channel is invalid or not yet joined.
        PublishStats(sink);
        var text = NormalizeChannel(channelInput);
        if (text == null)
        {
            Update(sink, SetInvalidChannel);
            // Waits until cancellation, so an invalid channel keeps its status shown; on cancel
            // the delay throws and RunAsync ends with that exception.
            await Task.Delay(-1, ct).ConfigureAwait(continueOnCapturedContext: false);
            return;
        }

        // Subscribed before either loop starts and removed in finally, so the handler is detached
        // even when a loop throws or is cancelled.
        services.Auth.Secrets.Changed += OnSecretsChanged;
        try
        {
            // A disabled part becomes a completed task; with both disabled, WhenAll finishes at
            // once.
            Task[] array =
            [
                chatEnabled ? RunChatAsync(text, sink, ct) : Task.CompletedTask,
                statsEnabled ? RunStatsAsync(text, sink, ct) : Task.CompletedTask
            ];
            await Task.WhenAll(array).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            services.Auth.Secrets.Changed -= OnSecretsChanged;
        }
    }

    /// <summary>
    /// Applies the change under the lock, then publishes; PublishStats takes the lock again, so the
    /// snapshot it builds includes this change.
    /// </summary>
    private void Update(IStreamSink sink, Action change)
    {
        lock (gate)
        {
            change();
        }

        PublishStats(sink);
    }

    private void PublishStats(IStreamSink sink)
    {
        lock (gate)
        {
            var streamStats = new StreamStats(global::RaceOverlay.Streaming.Platform.Twitch, isLive, viewers, followers, startedAt, chatStatus ?? statsStatus);
            if (streamStats == lastStats)
            {
                return;
            }

            lastStats = streamStats;
            // Called while gate is held, so snapshots reach the sink in the order they were built.
            sink.Stats(streamStats);
        }
    }

    private void SetInvalidChannel()
    {
        chatStatus = Localization.Labels.YB();
    }

    private void OnSecretsChanged(Secrets secrets)
    {
        // Exchange swaps atomically, then completes the previous task: anyone awaiting it wakes,
        // and later waiters get the new, still-pending one.
        Interlocked.Exchange(ref secretsChanged, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
    }

    private void ClearChatStatus()
    {
        chatStatus = null;
    }

    private async Task RunChatAsync(string channel, IStreamSink sink, CancellationToken ct)
    {
        // Counts failed tries for the backoff; reset to 0 once a join succeeds.
        var attempt = 0;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // Default status, kept when the server closes the stream (null line) before any other
            // break.
            string? status = Localization.Labels.zX();
            try
            {
                using var connection = await services.Connect(ct).ConfigureAwait(continueOnCapturedContext: false);
                await connection.SaveTokenAsync(Localization.Labels.zx(), ct).ConfigureAwait(continueOnCapturedContext: false);
                // A five-digit suffix; for a random value of 0.5 it is 10000 + (int)44999.5 =
                // 54999.
                var suffix = 10000 + (int)(services.Random() * 89999d);
                await connection.SaveTokenAsync(Localization.Labels.zY() + suffix.ToString(CultureInfo.InvariantCulture), ct).ConfigureAwait(continueOnCapturedContext: false);
                await connection.SaveTokenAsync(Localization.Labels.zy() + channel, ct).ConfigureAwait(continueOnCapturedContext: false);
                var chatOpen = false;
                while (true)
                {
                    string? text;
                    // A fresh linked token per read, so the timeout restarts on every line
                    // received; before the join it uses JoinTimeout, afterwards Idle.
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    {
                        timeout.CancelAfter(chatOpen ? Idle : JoinTimeout);
                        try
                        {
                            text = await connection.LoadTokenAsync(timeout.Token).ConfigureAwait(continueOnCapturedContext: false);
                        }
                        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                        {
                            status = chatOpen ? Localization.Labels.zX() : Localization.Labels.zW();
                            break;
                        }
                    }

                    if (text == null)
                    {
                        break;
                    }

                    var message = IrcMessage.Parse(text);
                    if (message == null)
                    {
                        continue;
                    }

                    // Answers this command at once by sending the label text plus the message's
                    // trailing part, then keeps reading.
                    if (message.Command == Localization.Labels.zZ())
                    {
                        await connection.SaveTokenAsync(Localization.Labels.zz() + message.Trailing, ct).ConfigureAwait(continueOnCapturedContext: false);
                        continue;
                    }

                    if (message.Command == Localization.Labels.aAA())
                    {
                        // Leaves without changing the shown status, but the backoff wait below
                        // still runs before reconnecting.
                        status = null;
                        break;
                    }

                    // Only the first such message marks the join; later ones fall through to the
                    // checks below and to the handler.
                    if (message.Command == Localization.Labels.aAa() && !chatOpen)
                    {
                        chatOpen = true;
                        attempt = 0;
                        Update(sink, ClearChatStatus);
                        continue;
                    }

                    // Only these three tag values of this command end the connection; any other
                    // value is passed on to the handler.
                    var includeRefusal = message.Command == Localization.Labels.aAB();
                    if (includeRefusal)
                    {
                        var notice = message.Tag(Localization.Labels.aAb());
                        includeRefusal = notice == Localization.Labels.aAC() || notice == Localization.Labels.aAc() || notice == Localization.Labels.aAD();
                    }

                    if (includeRefusal)
                    {
                        status = Localization.Labels.zW();
                        break;
                    }

                    ChatMessageHandler.Handle(message, sink, services.Clock.GetUtcNow().UtcDateTime);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                status = Localization.Labels.zX();
            }

            if (status != null)
            {
                Update(sink, delegate
                {
                    chatStatus = status;
                });
            }

            // Runs after every pass, including a clean close, with the delay growing as attempt
            // rises.
            await services.Wait(BackoffCalculator.Delay(++attempt, services.Random()), ct).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private async Task<int> GetFollowerCountAsync(string channelId, CancellationToken ct)
    {
        using var jsonDocument = await RequestAsync(string.Concat(Localization.Labels.aAd(), channelId, Localization.Labels.aAE()), ct).ConfigureAwait(continueOnCapturedContext: false);
        // Throws if the property is missing or not an integer.
        return jsonDocument.RootElement.GetProperty(Localization.Labels.aAe()).GetInt32();
    }

    private async Task<(bool Live, int? Viewers, DateTime? StartedAt)> GetStreamAsync(string channelId, CancellationToken ct)
    {
        using var jsonDocument = await RequestAsync(Localization.Labels.aAH() + channelId, ct).ConfigureAwait(continueOnCapturedContext: false);
        var value = jsonDocument.RootElement.GetProperty(Localization.Labels.YJ());
        // An empty array means the channel is not live, so the viewer count and start time stay
        // null.
        if (value.GetArrayLength() == 0)
        {
            return (Live: false, null, null);
        }

        var value2 = value[0];
        return (Live: true,
            value2.GetProperty(Localization.Labels.aAh()).GetInt32(),
            DateTime.Parse(value2.GetProperty(Localization.Labels.aAI()).GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
    }

    private async Task<string?> GetChannelIdAsync(string channel, CancellationToken ct)
    {
        using var jsonDocument = await RequestAsync(Localization.Labels.aAi() + channel, ct).ConfigureAwait(continueOnCapturedContext: false);
        var element = jsonDocument.RootElement.GetProperty(Localization.Labels.YJ());
        // Null when the lookup returns no entry; otherwise the first entry's string property.
        return element.GetArrayLength() != 0 ? element[0].GetProperty(Localization.Labels.Fl()).GetString() : null;
    }

    private async Task<JsonDocument> RequestAsync(string path, CancellationToken ct)
    {
        // Counts token refreshes, so at most one retry happens per request.
        var num = 0;

        while (true)
        {
            // Read on each pass, so the retry after a refresh sends the new token; no token at all
            // fails before any request is made.
            var bearer = services.Auth.Secrets.Current.TwitchAccess ?? throw new AuthenticationRequiredException();
            using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, ServiceAddress.Of("RACEOVERLAY_TWITCH_API", Localization.Labels.aAF()) + path);
            httpRequestMessage.Headers.Authorization = new AuthenticationHeaderValue(Localization.Labels.aAf(), bearer);
            httpRequestMessage.Headers.Add(Localization.Labels.aAG(), services.Auth.ClientId);
            using var httpResponseMessage = await services.Http.SendAsync(httpRequestMessage, ct).ConfigureAwait(continueOnCapturedContext: false);
            // Retries only on the first 401, and only when the refresh returns a value; a null
            // refresh falls through to the throw below.
            if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized && num == 0 && await services.Auth.RefreshTokenAsync(ct).ConfigureAwait(continueOnCapturedContext: false) != null)
            {
                num++;
                continue;
            }

            if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new AuthenticationRequiredException();
            }

            if (!httpResponseMessage.IsSuccessStatusCode)
            {
                throw new HttpRequestException(Localization.Labels.aAg() + (int)httpResponseMessage.StatusCode, null, httpResponseMessage.StatusCode);
            }

            var value = await httpResponseMessage.Content.ReadAsStringAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
            // The caller owns the returned document and must dispose it, as each caller here does
            // with using.
            return JsonDocument.Parse(value);
        }
    }

    /// <summary>
    /// Lets callers tell a missing or rejected sign-in apart from other HTTP failures, which come
    /// as HttpRequestException.
    /// </summary>
    private sealed class AuthenticationRequiredException : Exception;
}

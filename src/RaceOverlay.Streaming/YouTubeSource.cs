/*
 * Follows one YouTube channel, or one pinned video, through the YouTube Data API by polling, and
 * reports stream stats and chat to an IStreamSink. RunAsync builds a StreamTracker, a state
 * machine whose Run loop calls the method for the current phase and then sleeps for the delay that
 * method returns. Resolve turns a handle or channel id into a channel id once. Find looks for a
 * live video, keeping search calls within a per-day budget. Poll then checks status every minute
 * and fetches chat pages at the pace the server asks for. Every failure goes through Fail, which
 * picks the message and the wait, and Publish sends stats only when they change.
 */
using TwitchAuth;
using System.Net.Http;
using System.Text.Json;

namespace RaceOverlay.Streaming;

/// <summary>Watches a public YouTube live chat through the YouTube Data API by polling.</summary>
public sealed partial class YouTubeSource(string channelOrLink, string apiKey, HttpMessageHandler? handler = null, TimeProvider? time = null, Action<string>? log = null) : IStreamSource
{
    /// <summary>The quota a key gets a day, in units.</summary>
    public const int DailyUnits = 10_000;

    public const int StreamHours = 12;

    internal const int PollUnitCost = 2;
    /// <summary>
    /// Find counts search calls against this cap within each Pacific quota day; once the cap is
    /// reached, it reports the daily limit until the next reset.
    /// </summary>
    internal const int SearchCallsPerDay = 100;

    internal static readonly TimeSpan LiveInterval = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan IdleInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Rounds up to 6 seconds, the shortest gap between chat fetches and the pause after a rejected
    /// page token.
    /// </summary>
    internal static readonly TimeSpan MinimumRetryDelay = TimeSpan.FromSeconds(Math.Ceiling(5.961087346488202));

    /// <summary>
    /// These texts reach the sink as the stats message: an error wins, then a chat note while
    /// streaming, otherwise NotLive.
    /// </summary>
    internal const string DailyLimitMessage = "YouTube daily limit reached, resumes after midnight Pacific time";
    internal const string EnterApiKeyHint = "Enter your YouTube API key on the Streaming page";
    internal const string ChannelNotFound = "Channel not found";
    internal const string StreamNotFound = "Stream not found";
    internal const string NotLive = "Not live";
    internal const string ChatOff = "Live chat is off for this stream";
    internal const string ChatForbidden = "Live chat is not open to this key";
    internal const string ApiKeyRejected = "YouTube API key not accepted";
    internal const string DataApiNotEnabled = "YouTube Data API is not enabled for this key";
    internal const string NoNetwork = "No network";
    internal const string ServiceUnavailable = "YouTube is not answering";

    private readonly YouTubeTarget _address = YouTubeTarget.Parse(channelOrLink);
    /// <summary>
    /// A null key becomes empty, and an empty key makes Resolve stop with EnterApiKeyHint.
    /// </summary>
    private readonly string _key = (apiKey ?? "").Trim();
    private readonly HttpMessageHandler? _handler = handler;
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Action<string>? _log = log;
    private static readonly Lazy<TimeZoneInfo> Pacific = new(() =>
    {
        // Tries the IANA id, then the Windows id, since only one of them may be known on a given
        // OS.
        foreach (var id in new[] { "America/Los_Angeles", "Pacific Standard Time" })
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException)
            {
                continue;
            }
            catch (InvalidTimeZoneException)
            {
                continue;
            }
        // The fallback is a fixed UTC-8 zone with no daylight saving, so resets may be an hour off
        // in summer.
        return TimeZoneInfo.CreateCustomTimeZone("Pacific", TimeSpan.FromHours(-8), "Pacific", "Pacific");
    });

    /// <summary>When the key's quota for the day resets.</summary>
    internal static DateTimeOffset NextQuotaReset(DateTimeOffset now)
    {
        var zone = Pacific.Value;
        // Converts now to Pacific time, takes the next local midnight and converts that back to
        // UTC; with the zone at UTC-8, 23:30 Pacific gives 08:00 UTC, half an hour later.
        return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(TimeZoneInfo.ConvertTime(now, zone).Date.AddDays(1), zone), TimeSpan.Zero);
    }

    public Platform Platform => Platform.YouTube;

    public async Task RunAsync(IStreamSink sink, CancellationToken ct)
    {
        // The client is disposed when the tracker ends, including when it ends through
        // cancellation.
        using var http = new YouTubeClient(_handler, _key, _log);
        await new StreamTracker(_address, _key.Length > 0, http, sink, _time, ct).Run().ConfigureAwait(false);
    }

    private sealed partial class StreamTracker(YouTubeTarget address, bool keyed, YouTubeClient http, IStreamSink sink, TimeProvider time, CancellationToken ct)
    {
        private YouTubeTarget _address = address;
        private bool _keyed = keyed;
        private YouTubeClient _http = http;
        private IStreamSink _sink = sink;
        private TimeProvider _time = time;
        private CancellationToken _ct = ct;

        /// <summary>
        /// Starts at Resolve, the enum's default value.
        /// </summary>
        private Phase _phase;
        private string? _channelId;
        private string? _videoId;
        private bool _streaming;
        private int? _watching;
        private int? _subscribers;
        private DateTime? _since;
        private string? _error;
        private string? _note;
        private StreamStats? _lastStats;
        private string? _chatId;
        private string? _pageToken;
        private bool _skipBacklog;
        private DateTimeOffset _nextStatus;
        private DateTimeOffset _nextChat;
        private DateTimeOffset _quotaReset;
        private int _failures;
        /// <summary>
        /// Reset in Find whenever _quotaReset has passed; its default value is in the past, so the
        /// first Find sets both.
        /// </summary>
        private int _searches;

        /// <summary>
        /// A video address skips the search entirely and checks that one video.
        /// </summary>
        private string? Pinned => _address.Kind == YouTubeKind.Video ? _address.Value : null;
        private DateTimeOffset Now() => _time.GetUtcNow();

        public async Task Run()
        {
            while (true)
            {
                _ct.ThrowIfCancellationRequested();
                TimeSpan wait;
                // Each phase method returns how long to sleep before the next step; the phase it
                // sets decides what runs next.
                try { wait = _phase switch { Phase.Find => await Find().ConfigureAwait(false), Phase.Resolve => await Resolve().ConfigureAwait(false), _ => await Poll().ConfigureAwait(false) }; }
                catch (OperationCanceledException) when (_ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    // Cancellation is rethrown only when this tracker's token asked for it; any
                    // other exception is logged, reported as ServiceUnavailable and retried after
                    // a backoff.
                    _http.Log("poll failed: " + ex);
                    _error = ServiceUnavailable;
                    Publish();
                    wait = Backoff();
                }
                // Negative waits, such as a due time already past, are clamped to zero; the
                // TimeProvider lets tests advance time.
                await Task.Delay(wait < TimeSpan.Zero ? TimeSpan.Zero : wait, _time, _ct).ConfigureAwait(false);
            }
        }

        /// <summary>Asks once which channel the address points at.</summary>
        private async Task<TimeSpan> Resolve()
        {
            // Stop leaves the phase unchanged, so Resolve runs again every IdleInterval.
            if (!_keyed) return Stop(EnterApiKeyHint);
            if (_address.Kind == YouTubeKind.Unknown) return Stop(_address.StreamHint ? StreamNotFound : ChannelNotFound);
            // For a video address, the channel id is taken from the video's status later in Find.
            if (_address.Kind != YouTubeKind.Video)
            {
                var filter = _address.Kind == YouTubeKind.Handle ? "forHandle=" : "id=";
                var reply = await _http.GetResourceAsync("channels", string.Concat("part=id&", filter, Uri.EscapeDataString(_address.Value)), _ct).ConfigureAwait(false);
                if (reply.Error != YouTubeError.None) return Fail(reply.Error);
                // Reads items[0].id; an empty or odd reply yields null and ends with
                // ChannelNotFound.
                _channelId = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(JsonHelpers.GetFirstElement(JsonHelpers.GetProperty(reply.Body, "items")), "id"));
                if (_channelId is null) return Stop(ChannelNotFound);
                Recovered();
            }
            _phase = Phase.Find;
            return TimeSpan.Zero;
        }

        /// <summary>Looks for the stream among what the channel has running, or checks the pinned video.</summary>
        private async Task<TimeSpan> Find()
        {
            var videoId = Pinned;
            if (videoId is null)
            {
                var now = Now();
                if (now >= _quotaReset)
                {
                    _quotaReset = NextQuotaReset(now);
                    _searches = 0;
                }
                // With the budget spent, Fail waits until the stored reset time plus one minute.
                if (_searches >= SearchCallsPerDay) return Fail(YouTubeError.Quota, _quotaReset);
                _searches++;
                var reply = await _http.GetResourceAsync("search", "part=id&eventType=live&type=video&maxResults=1&channelId=" + Uri.EscapeDataString(_channelId!), _ct).ConfigureAwait(false);
                // A network error gives the search back to the budget; other errors still count.
                if (reply.Error == YouTubeError.Network) _searches--;
                if (reply.Error != YouTubeError.None) return Fail(reply.Error);
                Recovered();
                videoId = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(JsonHelpers.GetProperty(JsonHelpers.GetFirstElement(JsonHelpers.GetProperty(reply.Body, "items")), "id"), "videoId"));
                // No live video: Idle publishes not-live and waits ten minutes, with the phase
                // still Find.
                if (videoId is null) return await Idle(IdleInterval).ConfigureAwait(false);
            }

            var status = await LookupVideoAsync(videoId).ConfigureAwait(false);
            if (status.Error != YouTubeError.None) return Fail(status.Error);
            // A pinned video that is missing stops with StreamNotFound and is checked again after
            // IdleInterval.
            if (Pinned is not null && !status.Found)
            {
                _failures = 0;
                return Stop(StreamNotFound);
            }
            Recovered();
            _channelId ??= status.ChannelId;
            // A pinned video that has not started is checked every minute; an ended one, or a
            // channel with nothing live, waits IdleInterval.
            if (!status.Live) return await Idle(Pinned is not null && !status.Ended ? LiveInterval : IdleInterval).ConfigureAwait(false);

            // Subscribers are refreshed first, so the first live Publish already carries the
            // count.
            var error = await RefreshSubscribers().ConfigureAwait(false);
            if (error != YouTubeError.None) return Fail(error);
            var at = Now();
            _videoId = videoId;
            _streaming = true;
            _watching = status.Viewers;
            _since = status.Start;
            OpenChat(status.ChatId);
            _phase = Phase.Live;
            _nextStatus = at + LiveInterval;
            // Status is next due in a minute, while chat is fetched on the very next pass.
            _nextChat = at;
            Publish();
            return TimeSpan.Zero;
        }

        /// <summary>One poll: refresh the stream's status when due, then fetch the chat page and fold it into the state.</summary>
        private async Task<TimeSpan> Poll()
        {
            var now = Now();
            if (now >= _nextStatus)
            {
                // _videoId is set by Find before the phase becomes Live.
                var status = await LookupVideoAsync(_videoId!).ConfigureAwait(false);
                if (status.Error != YouTubeError.None) return Fail(status.Error);
                var error = await RefreshSubscribers().ConfigureAwait(false);
                if (error != YouTubeError.None) return Fail(error);
                Recovered();
                if (!status.Live) return EndStream();
                _watching = status.Viewers;
                _since = status.Start ?? _since;
                // A new chat id reopens chat: the page token is dropped and the first page is
                // skipped.
                if (status.ChatId != _chatId) OpenChat(status.ChatId);
                _nextStatus = now + LiveInterval;
                Publish();
            }

            // A note (chat off or forbidden) halts chat fetches until OpenChat or EndStream clears
            // it; status checks keep running.
            if (_chatId is not null && _note is null && Now() >= _nextChat)
            {
                var reply = await _http.GetResourceAsync("liveChat/messages", string.Concat("part=snippet,authorDetails&liveChatId=", Uri.EscapeDataString(_chatId), _pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(_pageToken)), _ct).ConfigureAwait(false);
                switch (reply.Error)
                {
                    case YouTubeError.ChatOff:
                        _note = ChatOff;
                        Publish();
                        break;
                    case YouTubeError.ChatForbidden:
                        _note = ChatForbidden;
                        Publish();
                        break;
                    case YouTubeError.ChatEnded:
                        return EndStream();
                    // A rejected token restarts from the first page, discards it, and waits
                    // MinimumRetryDelay.
                    case YouTubeError.BadToken:
                        _pageToken = null;
                        _skipBacklog = true;
                        _nextChat = Now() + MinimumRetryDelay;
                        break;
                    case YouTubeError.None:
                    {
                        Recovered();
                        // The chat counts as ended when the reply has an offlineAt string or when
                        // any handled event reports an end.
                        var ended = JsonHelpers.GetProperty(reply.Body, "offlineAt").ValueKind == JsonValueKind.String;
                        var items = JsonHelpers.GetProperty(reply.Body, "items");
                        // The first page after OpenChat or a token reset is discarded, so only
                        // messages from later pages reach the sink.
                        if (items.ValueKind == JsonValueKind.Array && !_skipBacklog)
                            foreach (var item in items.EnumerateArray())
                                ended |= ChatMessageParser.HandleChatEvent(item, _sink, _time);
                        _skipBacklog = false;
                        // A reply without nextPageToken keeps the previous token.
                        _pageToken = JsonHelpers.GetStringValue(JsonHelpers.GetProperty(reply.Body, "nextPageToken")) ?? _pageToken;
                        // Missing intervals count as 0 ms and larger ones are capped at 300,000
                        // ms; the next line raises short ones, so 2,000 ms gives 6 s and 10,000 ms
                        // gives 10 s.
                        var interval = TimeSpan.FromMilliseconds(Math.Clamp(JsonHelpers.GetClampedInt(JsonHelpers.GetProperty(reply.Body, "pollingIntervalMillis")).GetValueOrDefault(), 0, 300_000));
                        _nextChat = Now() + (interval > MinimumRetryDelay ? interval : MinimumRetryDelay);
                        if (ended) return EndStream();
                        break;
                    }
                    default:
                        return Fail(reply.Error);
                }
            }
            // Sleeps until the sooner of the next chat fetch, when chat is active, or the next
            // status check.
            return (_chatId is not null && _note is null && _nextChat < _nextStatus ? _nextChat : _nextStatus) - Now();
        }

        private async Task<TimeSpan> Idle(TimeSpan wait)
        {
            _streaming = false;
            _watching = null;
            _since = null;
            var error = await RefreshSubscribers().ConfigureAwait(false);
            if (error != YouTubeError.None) return Fail(error);
            Recovered();
            Publish();
            return wait;
        }

        /// <summary>
        /// Keeps the channel id and returns to Find, which searches again after IdleInterval.
        /// </summary>
        private TimeSpan EndStream()
        {
            _streaming = false;
            _watching = null;
            _since = null;
            _note = null;
            _videoId = _chatId = _pageToken = null;
            _phase = Phase.Find;
            Publish();
            return IdleInterval;
        }

        private void OpenChat(string? chatId)
        {
            _chatId = chatId;
            _pageToken = null;
            _skipBacklog = true;
            // A null chat id sets the ChatOff note, so Poll never fetches chat for it.
            _note = chatId is null ? ChatOff : null;
            _nextChat = Now();
        }

        private async Task<YouTubeError> RefreshSubscribers()
        {
            // Before Find learns the channel of a pinned video there is nothing to look up, which
            // counts as success.
            if (_channelId is null) return YouTubeError.None;
            var reply = await _http.GetResourceAsync("channels", "part=statistics&id=" + Uri.EscapeDataString(_channelId), _ct).ConfigureAwait(false);
            if (reply.Error != YouTubeError.None) return reply.Error;
            var statistics = JsonHelpers.GetProperty(JsonHelpers.GetFirstElement(JsonHelpers.GetProperty(reply.Body, "items")), "statistics");
            // A hidden count is published as null rather than a number.
            _subscribers = !JsonHelpers.GetBool(JsonHelpers.GetProperty(statistics, "hiddenSubscriberCount"))
                ? JsonHelpers.GetClampedInt(JsonHelpers.GetProperty(statistics, "subscriberCount"))
                : null;
            return YouTubeError.None;
        }

        /// <summary>
        /// Clears the failure count that Backoff grows, and publishes only when an error is
        /// actually cleared.
        /// </summary>
        private void Recovered()
        {
            _failures = 0;
            if (_error is null) return;
            _error = null;
            Publish();
        }

        private TimeSpan Stop(string message)
        {
            _error = message;
            Publish();
            return IdleInterval;
        }

        /// <summary>
        /// Quota waits until a minute past the reset, key and API problems wait IdleInterval, and
        /// the rest back off; Rate keeps whatever error is already shown.
        /// </summary>
        private TimeSpan Fail(YouTubeError error, DateTimeOffset? until = null)
        {
            var now = Now();
            TimeSpan wait;
            switch (error)
            {
                case YouTubeError.Quota:
                    _error = DailyLimitMessage;
                    // For example, a failure at 23:30 Pacific with no stored reset time sleeps 31
                    // minutes.
                    wait = (until ?? NextQuotaReset(now)) + TimeSpan.FromMinutes(1) - now;
                    break;
                case YouTubeError.Key:
                    _error = ApiKeyRejected;
                    wait = IdleInterval;
                    break;
                case YouTubeError.NotEnabled:
                    _error = DataApiNotEnabled;
                    wait = IdleInterval;
                    break;
                case YouTubeError.Network:
                    _error = NoNetwork;
                    wait = Backoff();
                    break;
                case YouTubeError.Rate:
                    wait = Backoff();
                    break;
                default:
                    _error = ServiceUnavailable;
                    wait = Backoff();
                    break;
            }
            Publish();
            return wait;
        }

        private TimeSpan Backoff()
        {
            // The ceiling is 2^failures seconds, capped at 60, and the wait is random between half
            // the ceiling and the full ceiling: 0 failures gives 0.5–1 s, 3 gives 4–8 s, and 6 or
            // more give 30–60 s.
            var ceiling = Math.Min(60d, Math.Pow(2, Math.Min(_failures++, 10)));
            return TimeSpan.FromSeconds(ceiling / 2 + Random.Shared.NextDouble() * ceiling / 2);
        }

        private void Publish()
        {
            // The message is the error if there is one, otherwise the chat note while streaming,
            // otherwise NotLive.
            var stats = new StreamStats(Platform.YouTube, _streaming, _watching, _subscribers, _since, _error ?? (_streaming ? _note : NotLive));
            // Record equality skips sending stats that are unchanged.
            if (stats == _lastStats) return;
            _lastStats = stats;
            _sink.Stats(stats);
        }

        /// <summary>
        /// The defaults describe a video that was not found and is not live, so an error result
        /// needs only Error.
        /// </summary>
        private sealed record LiveStatus(YouTubeError Error, bool Found = false, string? ChannelId = null, bool Live = false, bool Ended = false, int? Viewers = null, DateTime? Start = null, string? ChatId = null);

        private enum Phase
        {
            Resolve,
            Find,
            Live
        }
    }
}

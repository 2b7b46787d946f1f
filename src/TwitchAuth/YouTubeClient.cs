/*
 * Sends GET requests to the YouTube Data API and turns every response into an ApiResult whose
 * error value is chosen from HTTP status and Google reason codes rather than exceptions.
 * GetResourceAsync builds the URL with the escaped key appended, parses the body, and on failure
 * extracts reasons through GoogleReason and maps them through Classify. Every failure path goes
 * through Error, which logs through Log, so the key is masked before any text reaches the log
 * callback. One instance owns its HttpClient until Dispose.
 */
using System.Net;
using System.Text.Json;
using Localization;
using RaceOverlay.Streaming;

namespace TwitchAuth;

/// <summary>
/// Thin wrapper over the YouTube Data API v3. Every request responds with
/// either a body or a classified <see cref="YouTubeError"/> — callers branch
/// on the classification, never on status codes. Key redaction happens here.
/// </summary>
internal sealed class YouTubeClient : IDisposable
{
  public const string BaseUrl = "https://www.googleapis.com/youtube/v3/";

  private readonly HttpClient _http;
  private readonly string _key;
  private readonly Action<string>? _log;

  public YouTubeClient(HttpMessageHandler? handler, string key, Action<string>? log)
  {
    // A supplied handler is left undisposed when the client is disposed, so its owner must dispose
    // it; the default handler sends no cookies and does not follow redirects.
    this._http = handler is null
      ? new(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
      : new(handler, false);
    // When this timeout expires, the OperationCanceledException it raises is reported as a Network
    // error, because the caller's token is not cancelled.
    this._http.Timeout = TimeSpan.FromSeconds(30);
    this._http.DefaultRequestHeaders.UserAgent.ParseAdd(
      Labels.UserAgentPrefix()
        + (typeof(YouTubeClient).Assembly.GetName().Version?.ToString(3) ?? Labels.UnknownVersion())
        + Labels.UserAgentSuffix()
    );
    this._key = key;
    this._log = log;
  }

  /// <summary>
  /// Disposes the HttpClient, and with it the default handler when one was created, but never a
  /// handler passed in.
  /// </summary>
  public void Dispose() => this._http.Dispose();

  /// <summary>
  /// Redacts the key — plain and URL-escaped — from text about to leave the
  /// process. A no-op while no key has been entered.
  /// </summary>
  public string MaskKey(string text) =>
    this._key.Length == 0
      ? text
      : text.Replace(this._key, Labels.RedactedMarker(), StringComparison.Ordinal)
            .Replace(Uri.EscapeDataString(this._key), Labels.RedactedMarker(), StringComparison.Ordinal);

  /// <summary>
  /// Every log line passes through MaskKey, so callers may hand raw URLs or exception messages
  /// here.
  /// </summary>
  public void Log(string text) => this._log?.Invoke(this.MaskKey(text));

  /// <summary>
  /// Requests, classifies, and logs. Never throws for any YouTube-side outcome.
  /// </summary>
  public async Task<ApiResult> GetResourceAsync(
    string endpoint,
    string query,
    CancellationToken ct
  )
  {
    // Cancellation requested through ct is not caught and propagates to the caller; HTTP, IO and
    // timeout failures become Network results.
    try
    {
      using HttpResponseMessage response = await this._http.GetAsync(
          ServiceAddress.Of("RACEOVERLAY_YOUTUBE_API", Labels.ApiBaseUrl()) + endpoint + Labels.QueryStart() + query + Labels.KeyParameter() + Uri.EscapeDataString(this._key),
          ct
        )
        .ConfigureAwait(false);

      string body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
      JsonElement json = default;

      try
      {
        using JsonDocument doc = JsonDocument.Parse(body);
        // Clone is required because the document is disposed at the end of this block, which would
        // invalidate an uncloned RootElement.
        json = doc.RootElement.Clone();
      }
      catch (JsonException)
      {
        // Not all error bodies are JSON — treat as empty.
      }

      if (response.IsSuccessStatusCode)
      {
        // A success status with a body that is not a JSON object is still reported as a Server
        // error, so callers can rely on Body being an object whenever Error is None.
        return json.ValueKind == JsonValueKind.Object
          ? new ApiResult(YouTubeError.None, json)
          : this.Error(endpoint, Labels.ResponseNotJson(), YouTubeError.Server);
      }

      string reason = GoogleReason(json);
      // The chat-request flag only matters for a plain 403 with no recognised reason, which
      // becomes ChatForbidden for the chat messages endpoint and Key elsewhere.
      YouTubeError error = Classify(response.StatusCode, reason, endpoint == Labels.LiveChatMessagesEndpoint());
      return this.Error(
        endpoint,
        ((int)response.StatusCode).ToString() + Labels.LogSeparator() + reason,
        error
      );
    }
    catch (Exception e) when (
      e is HttpRequestException or IOException || e is OperationCanceledException && !ct.IsCancellationRequested
    )
    {
      return this.Error(endpoint, e.GetType().Name + Labels.ErrorSeparator() + e.Message, YouTubeError.Network);
    }
  }

  /// <summary>
  /// The stable Google API reason codes from an error body.
  /// </summary>
  private static string GoogleReason(JsonElement json)
  {
    // Collects errors[].reason values, then error.status, then details[].reason values, drops
    // empty ones and joins them with single spaces; with reasons a and b and status S the result
    // is "a b S".
    JsonElement error = JsonHelpers.GetProperty(json, Labels.ApiFieldError());
    List<string> reasons = [];

    if (error.ValueKind != JsonValueKind.Object)
    {
      return Labels.Empty();
    }

    foreach (JsonElement item in Items(JsonHelpers.GetProperty(error, Labels.ApiFieldErrors())))
    {
      reasons.Add(JsonHelpers.GetStringValue(JsonHelpers.GetProperty(item, Labels.ApiFieldReason())) ?? Labels.Empty());
    }

    reasons.Add(JsonHelpers.GetStringValue(JsonHelpers.GetProperty(error, Labels.ApiFieldStatus())) ?? Labels.Empty());

    foreach (JsonElement detail in Items(JsonHelpers.GetProperty(error, Labels.ApiFieldDetails())))
    {
      reasons.Add(JsonHelpers.GetStringValue(JsonHelpers.GetProperty(detail, Labels.ApiFieldReason())) ?? Labels.Empty());
    }

    return string.Join(' ', reasons.Where(reason => reason.Length > 0));
  }

  /// <summary>
  /// Non-arrays, including a missing property, yield nothing, so absent errors or details lists add
  /// no entries.
  /// </summary>
  private static IEnumerable<JsonElement> Items(JsonElement element) =>
    element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : [];

  /// <summary>
  /// Maps an HTTP outcome plus Google reason codes onto <see cref="YouTubeError"/>.
  /// Reason matching is substring-based. Priority: quota before generic
  /// forbidden; chat-state reasons before access reasons.
  /// </summary>
  private static YouTubeError Classify(HttpStatusCode status, string reason, bool chatRequest)
  {
    // The checks run in order and the first match wins: quota, chat not enabled, key problems or
    // 401, chat disabled, chat ended, bad page token, rate limits or 429, then 403, and anything
    // else is Server.
    if (
      reason.Contains(Labels.ReasonDailyLimitExceeded(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonQuotaExceeded(), StringComparison.OrdinalIgnoreCase)
    )
    {
      return YouTubeError.Quota;
    }

    if (
      reason.Contains(Labels.ReasonLiveChatNotEnabled(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonLiveChatNotEnabledAlt(), StringComparison.OrdinalIgnoreCase)
    )
    {
      return YouTubeError.NotEnabled;
    }

    if (
      reason.Contains(Labels.ReasonApiKeyNotValid(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonKeyInvalid(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonIpRefererBlocked(), StringComparison.OrdinalIgnoreCase)
      || status == HttpStatusCode.Unauthorized
    )
    {
      // A 401 counts as a key problem even with no reason text at all.
      return YouTubeError.Key;
    }

    if (reason.Contains(Labels.ReasonLiveChatDisabled(), StringComparison.OrdinalIgnoreCase))
    {
      return YouTubeError.ChatOff;
    }

    if (
      reason.Contains(Labels.ReasonLiveChatEnded(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonLiveChatEndedAlt(), StringComparison.OrdinalIgnoreCase)
    )
    {
      return YouTubeError.ChatEnded;
    }

    if (reason.Contains(Labels.ReasonBadPageToken(), StringComparison.OrdinalIgnoreCase))
    {
      return YouTubeError.BadToken;
    }

    if (
      reason.Contains(Labels.ReasonRateLimitExceeded(), StringComparison.OrdinalIgnoreCase)
      || reason.Contains(Labels.ReasonUserRateLimitExceeded(), StringComparison.OrdinalIgnoreCase)
      || status == HttpStatusCode.TooManyRequests
    )
    {
      return YouTubeError.Rate;
    }

    if (status == HttpStatusCode.Forbidden)
    {
      // A 403 with no earlier match is reported as ChatForbidden for a chat request and as Key
      // otherwise.
      return chatRequest ? YouTubeError.ChatForbidden : YouTubeError.Key;
    }

    return YouTubeError.Server;
  }

  private ApiResult Error(string what, string detail, YouTubeError error)
  {
    this.Log(Labels.CallFailedPrefix() + what + Labels.CallFailedSeparator() + detail);
    // The result carries a default body, so a failed result never exposes partial JSON.
    return new ApiResult(error, default);
  }
}

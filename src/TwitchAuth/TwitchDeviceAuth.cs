/*
 * Runs an OAuth device-code sign-in and keeps the resulting access and refresh tokens in a shared
 * SecretStore. A caller first gets a DeviceCode from RequestDeviceCodeAsync, then passes it to
 * PollForTokenAsync, which waits and retries until the grant succeeds, is denied, expires or
 * fails. Later, RefreshTokenAsync exchanges the stored refresh token, and SignOut clears both
 * tokens. Every request goes through PostFormAsync as a form-encoded POST, and token bodies are
 * read by ParseTokens. The store is the only shared state, changed through Update lambdas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RaceOverlay.Streaming;

namespace TwitchAuth;

/// <summary>
/// Device Code flow — the OAuth grant built for clients that cannot hold a secret and cannot
/// listen on a redirect port. The user authorises by entering a short code, so no client secret
/// is involved at any point.
///
/// <para>Refresh tokens rotate: a refresh stores both new tokens, but only if the stored refresh
/// token is still the one that was sent.</para>
/// </summary>
internal sealed class TwitchAuthClient(HttpClient http, SecretStore store, string clientId, DelayFunc wait = null) {
	private HttpClient http = http;

	/// <summary>
	/// The wait between polls. Injectable, so callers need not wait in real time.
	/// </summary>
	private readonly DelayFunc delay = wait ?? RealTime.Delay;

	private SecretStore store = store;

	private string clientId = clientId;

	/// <summary>
	/// Checks only that the client id is non-empty; no request is made.
	/// </summary>
	public bool Available { get => clientId.Length > 0; }

	public string ClientId { get => clientId; }

	public SecretStore Secrets { get => store; }

	/// <summary>
	/// Device Code Grant: Twitch hands over a code instead of redirecting.
	/// </summary>
	public async Task<DeviceCode> RequestDeviceCodeAsync(CancellationToken cancellationToken) {
		using HttpResponseMessage httpResponseMessage = await PostFormAsync(Localization.Labels.xx(), (new System.ValueTuple<string, string>[2]
		{
			new System.ValueTuple<string, string>(Localization.Labels.xR(), clientId),
			new System.ValueTuple<string, string>(Localization.Labels.xr(), Localization.Labels.c())
		}), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		// The thrown exception carries the status code, so callers can branch on StatusCode.
		if (!httpResponseMessage.IsSuccessStatusCode) {
			throw new HttpRequestException(Localization.Labels.xw() + (int)httpResponseMessage.StatusCode, null, httpResponseMessage.StatusCode);
		}
		using JsonDocument jsonDocument = JsonDocument.Parse(await httpResponseMessage.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
		JsonElement rootElement = jsonDocument.RootElement;
		// A missing property makes GetProperty throw KeyNotFoundException. The interval is clamped
		// to at least one second (a server value of 0 becomes 1s), so polling never loops with a
		// zero wait. The expiry is not clamped.
		return new DeviceCode(
			rootElement.GetProperty(Localization.Labels.xS()).GetString(),
			rootElement.GetProperty(Localization.Labels.xY()).GetString(),
			rootElement.GetProperty(Localization.Labels.xy()).GetString(),
			TimeSpan.FromSeconds(rootElement.GetProperty(Localization.Labels.xZ()).GetInt32()),
			TimeSpan.FromSeconds(Math.Max(1, rootElement.GetProperty(Localization.Labels.xz()).GetInt32())));
	}

	/// <summary>
	/// Reads the error field from a response. Absent or unreadable gives the fallback value.
	/// </summary>
	private static string ErrorCode(string json) {
		try {
			using JsonDocument jsonDocument = JsonDocument.Parse(json);
			JsonElement element;
			// A present error field that is not a string also yields the fallback.
			return (jsonDocument.RootElement.TryGetProperty(Localization.Labels.FF(), out element) && element.ValueKind == JsonValueKind.String) ? element.GetString() : Localization.Labels.c();
		} catch (JsonException) {
			return Localization.Labels.c();
		}
	}

	public async Task<SignInResult> PollForTokenAsync(DeviceCode deviceCode, CancellationToken cancellationToken) {
		TimeSpan interval = deviceCode.Interval;
		TimeSpan elapsed = TimeSpan.Zero;
		while (true) {
			// The wait comes before the request, so the first poll happens one interval after the
			// code was issued.
			await delay(interval, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			// Elapsed time is the sum of the waits and leaves out request time. With a 600s expiry
			// and a 5s interval, the 120th wait reaches 600 and Expired is returned without a
			// further request.
			elapsed += interval;
			if (elapsed >= deviceCode.ExpiresIn) {
				return SignInResult.Expired;
			}
			string item;
			try {
				using HttpResponseMessage httpResponseMessage = await PostFormAsync(Localization.Labels.xq(), (new System.ValueTuple<string, string>[4]
				{
					new System.ValueTuple<string, string>(Localization.Labels.xR(), clientId),
					new System.ValueTuple<string, string>(Localization.Labels.xr(), Localization.Labels.c()),
					new System.ValueTuple<string, string>(Localization.Labels.xS(), deviceCode.Code),
					new System.ValueTuple<string, string>(Localization.Labels.xs(), Localization.Labels.xT())
				}), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				string text = await httpResponseMessage.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				if (httpResponseMessage.IsSuccessStatusCode) {
					System.ValueTuple<string, string> valueTuple = ParseTokens(text);
					string access = valueTuple.Item1;
					string refresh = valueTuple.Item2;
					// Both tokens are written in one Update call, so the store never holds one new
					// token beside one old token.
					store.Update((Secrets s) => s with { TwitchAccess = access, TwitchRefresh = refresh });
					return SignInResult.SignedIn;
				}
				// Server errors are retried without reading an error code.
				if ((int)httpResponseMessage.StatusCode >= 500) {
					continue;
				}
				item = ErrorCode(text);
			} catch (Exception ex) when (ex is HttpRequestException || IsParseError(ex) || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested)) {
				continue;
			}
			if (item == Localization.Labels.xt()) {
				continue;
			}
			if (item == Localization.Labels.xU()) {
				// The added five seconds stays for all later polls (5s, then 10s, then 15s), and
				// elapsed grows by the larger step.
				interval += TimeSpan.FromSeconds(5L);
				continue;
			}
			string text2 = item;
			// Matching is case-insensitive substring matching, and denial is checked before
			// expiry. Any code that matches neither ends polling with Failed.
			if (text2.Contains(Localization.Labels.xu(), StringComparison.OrdinalIgnoreCase) || text2.Contains(Localization.Labels.xV(), StringComparison.OrdinalIgnoreCase)) {
				return SignInResult.Denied;
			}
			string text3 = text2;
			if (text3.Contains(Localization.Labels.xv(), StringComparison.OrdinalIgnoreCase) || text3.Contains(Localization.Labels.xW(), StringComparison.OrdinalIgnoreCase)) {
				return SignInResult.Expired;
			}
			return SignInResult.Failed;
		}
	}

	public async Task<string> RefreshTokenAsync(CancellationToken cancellationToken) {
		// The token read here is used as the expected value in both conditional updates below.
		string go = store.Current.TwitchRefresh;
		if (go == null) {
			// Without a stored refresh token, no request is made.
			return null;
		}
		using HttpResponseMessage httpResponseMessage = await PostFormAsync(Localization.Labels.xq(), (new System.ValueTuple<string, string>[3]
		{
			new System.ValueTuple<string, string>(Localization.Labels.xR(), clientId),
			new System.ValueTuple<string, string>(Localization.Labels.xs(), Localization.Labels.Fe()),
			new System.ValueTuple<string, string>(Localization.Labels.Fe(), go)
		}), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (httpResponseMessage.StatusCode == HttpStatusCode.BadRequest || httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized) {
			// The tokens are cleared only if the stored refresh token is still the one sent. A
			// rotation that another call completed in the meantime is kept, and its access token
			// is then returned instead of null.
			store.Update((Secrets s) => s.TwitchRefresh != go ? s : s with {
				TwitchAccess = null,
				TwitchRefresh = null
			});
			return store.Current.TwitchAccess;
		}
		if (!httpResponseMessage.IsSuccessStatusCode) {
			// Other failures throw, and the stored tokens are left untouched.
			throw new HttpRequestException(Localization.Labels.xw() + (int)httpResponseMessage.StatusCode, null, httpResponseMessage.StatusCode);
		}
		System.ValueTuple<string, string> valueTuple;
		try {
			valueTuple = ParseTokens(await httpResponseMessage.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false));
		} catch (Exception ex) when (IsParseError(ex)) {
			// Parse failures are rethrown as HttpRequestException, so callers handle a single
			// exception type.
			throw new HttpRequestException(Localization.Labels.xX());
		}
		string access = valueTuple.Item1;
		string refresh = valueTuple.Item2;
		store.Update((Secrets s) => s.TwitchRefresh != go ? s : s with { TwitchAccess = access, TwitchRefresh = refresh });
		// If a concurrent refresh already rotated the tokens, this response is discarded and the
		// access token from that refresh is returned.
		return store.Current.TwitchAccess;
	}

	public void SignOut() {
		// Unlike the refresh path, this clears both tokens unconditionally.
		store.Update((Secrets s) => s with {
			TwitchAccess = null,
			TwitchRefresh = null
		});
	}

	private Task<HttpResponseMessage> PostFormAsync(string url, System.ValueTuple<string, string>[] form, CancellationToken cancellationToken) {
		// The URL is passed through ServiceAddress.Of with a fixed name before the POST is sent.
		return http.PostAsync(ServiceAddress.Of("RACEOVERLAY_TWITCH_ID", url), new FormUrlEncodedContent(form.Select((System.ValueTuple<string, string> f) => new KeyValuePair<string, string>(f.Item1, f.Item2))), cancellationToken);
	}

	private static System.ValueTuple<string, string> ParseTokens(string json) {
		using JsonDocument jsonDocument = JsonDocument.Parse(json);
		JsonElement rootElement = jsonDocument.RootElement;
		// A missing property throws KeyNotFoundException, and a non-string value throws
		// InvalidOperationException. IsParseError treats both as parse errors.
		return new System.ValueTuple<string, string>(rootElement.GetProperty(Localization.Labels.FE()).GetString(), rootElement.GetProperty(Localization.Labels.Fe()).GetString());
	}

	private static bool IsParseError(Exception exception) {
		// Counts JsonException, KeyNotFoundException and InvalidOperationException, the exceptions
		// that parsing and property access here can raise on a malformed body.
		if (!(exception is JsonException) && !(exception is KeyNotFoundException)) {
			return exception is InvalidOperationException;
		}
		return true;
	}
}

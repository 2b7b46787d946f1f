using TwitchAuth;

namespace RaceOverlay.Paints;

// The paint server over HTTP: the request is a form POST answered in XML (PaintResponse), each file a plain GET.
internal sealed class HttpPaintServer : IPaintServer, IDisposable
{
    /// <summary>
    /// The two-minute Timeout covers a whole list request, but for a download only the wait for the
    /// headers, because the body is read after the send has returned.
    /// </summary>
    readonly HttpClient http = new() { Timeout = TimeSpan.FromMinutes(2) };
    // Trading Paints, unless RACEOVERLAY_PAINT_SERVER names another server.
    readonly Uri address = new(ServiceAddress.Of("RACEOVERLAY_PAINT_SERVER", "https://fetch.tradingpaints.gg/fetch.php"));

    public async Task<List<PaintFile>> ListAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken token)
    {
        using var content = new FormUrlEncodedContent(form);
        // The form is sent URL-encoded, and the XML answer is read whole into a string before it
        // is parsed.
        using var response = await http.PostAsync(address, content, token).ConfigureAwait(false);
        // A non-success status throws HttpRequestException before any body is parsed, so an error
        // page never reaches PaintResponse.
        response.EnsureSuccessStatusCode();
        return PaintResponse.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
    }

    public async Task DownloadAsync(Uri url, Stream target, CancellationToken token)
    {
        // ResponseHeadersRead streams the body into target rather than buffering a whole paint
        // file in memory first.
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // This is checked before copying, so an error body is never written into the caller's
        // file.
        response.EnsureSuccessStatusCode();
        await response.Content.CopyToAsync(target, token).ConfigureAwait(false);
    }

    public void Dispose() => http.Dispose();
}

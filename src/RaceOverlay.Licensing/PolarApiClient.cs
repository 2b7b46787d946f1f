using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using RaceOverlay.Rendering;

namespace RaceOverlay.Licensing;

// The licence server's answer to a check of a key's activation.
public enum PolarOutcome { Unreachable, Granted, Revoked, Disabled, NotFound }

// The licence server's answer to an activation; anything it did not say reads as Unreachable.
internal enum PolarActivation { Unreachable, Activated, Refused, NotFound, Invalid }

// Polar's customer-portal licence key API: activate a key for this PC, validate that activation, deactivate it.
// It never throws: a failed call is an answer too (LicenceManager waits on it on the UI thread).
internal sealed class PolarApiClient(HttpClient http, Uri api, string organizationId)
{
    /// <summary>
    /// Empty when the assembly carries no informational version.
    /// </summary>
    public static string Version { get; } =
        typeof(PolarApiClient).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

    // The organisation comes from the build's metadata, and the server is always the build's own: no setting or
    // variable may point the licence check at another one.
    public static PolarApiClient CreateDefault() => new(
        new HttpClient { Timeout = TimeSpan.FromSeconds(15) },
        new Uri(AssemblyMetadataReader.FallbackLicenceKey),
        AssemblyMetadataReader.LicenceKey ?? "");

    public async Task<PolarAnswer> CheckLicenseAsync(string key, string activationId)
    {
        var (status, body) = await PostAsync("validate", new() { ["key"] = key, ["organization_id"] = organizationId, ["activation_id"] = activationId });
        // 404 means the activation is gone, and LicenceService then asks for it to be activated
        // again. Any other status except 200 counts as no answer.
        if (status == HttpStatusCode.NotFound) return new(PolarOutcome.NotFound);
        if (status != HttpStatusCode.OK) return new(PolarOutcome.Unreachable);
        // A missing or null expires_at, or one that is not a date, leaves expires null. A parsed
        // time is converted to UTC.
        DateTime? expires = (body as JsonObject)?["expires_at"] is JsonValue v && v.TryGetValue(out DateTime at) ? at.ToUniversalTime() : null;
        // A missing or unknown status reads as Unreachable, so the saved record decides instead of
        // an odd reply.
        return Text(body, "status") switch
        {
            "granted" => new(PolarOutcome.Granted, expires),
            "revoked" => new(PolarOutcome.Revoked, expires),
            "disabled" => new(PolarOutcome.Disabled, expires),
            _ => new(PolarOutcome.Unreachable),
        };
    }

    public async Task<(PolarActivation, string)> ActivateAsync(string key, string label, string version)
    {
        var (status, body) = await PostAsync("activate", new()
        {
            ["key"] = key, ["organization_id"] = organizationId, ["label"] = label, ["meta"] = new JsonObject { ["version"] = version },
        });
        return status switch
        {
            HttpStatusCode.OK or HttpStatusCode.Created when Text(body, "id") is { } id => (PolarActivation.Activated, id),
            HttpStatusCode.Forbidden => (PolarActivation.Refused, ""),
            HttpStatusCode.NotFound => (PolarActivation.NotFound, ""),
            HttpStatusCode.UnprocessableEntity => (PolarActivation.Invalid, ""),
            _ => (PolarActivation.Unreachable, ""),
        };
    }

    public async Task<bool> DeactivateAsync(string key, string activationId) =>
        (int)(await PostAsync("deactivate", new() { ["key"] = key, ["organization_id"] = organizationId, ["activation_id"] = activationId })).Status is >= 200 and < 300;

    static string? Text(JsonNode? body, string name) =>
        (body as JsonObject)?[name] is JsonValue v && v.TryGetValue(out string? text) ? text : null;

    // Status 0 stands for no answer at all.
    async Task<(HttpStatusCode Status, JsonNode? Body)> PostAsync(string action, JsonObject request)
    {
        try
        {
            // The leading slash replaces any path in api, so only its scheme and host are kept.
            // ConfigureAwait(false) keeps the continuations off the UI thread that LicenceManager
            // blocks on.
            using var response = await http.PostAsJsonAsync(new Uri(api, "/v1/customer-portal/license-keys/" + action), request).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Only success replies are parsed; an error reply gives its status with a null body.
            return (response.StatusCode, response.IsSuccessStatusCode && text.Length > 0 ? JsonNode.Parse(text) : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Timeouts (TaskCanceledException), network failures and an unparsable success body
            // all become status 0, which every caller reads as no answer.
            return (0, null);
        }
    }
}

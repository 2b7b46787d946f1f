// Stand-in for the licence server (Polar's customer-portal licence key API, api.polar.sh): it always refuses.
// It holds no keys, so an activation is refused (403, as Polar refuses one past its limit) and a check or a
// deactivation finds no activation (404); a request without a key or organisation is invalid (422), as on Polar.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StubServices;

internal static class LicenceServer
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/v1/customer-portal/license-keys/{action}", async (string action, HttpRequest r) =>
        {
            JsonElement body;
            try { body = (await JsonDocument.ParseAsync(r.Body)).RootElement; }
            catch (JsonException) { return Error(422, "RequestValidationError", "The body is not JSON."); }
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("key", out _) || !body.TryGetProperty("organization_id", out _))
                return Error(422, "RequestValidationError", "key and organization_id are required.");
            return action switch
            {
                "activate" => Error(403, "NotPermitted", "License key activation is not permitted."),
                "validate" or "deactivate" => Error(404, "ResourceNotFound", "License key not found."),
                _ => Results.NotFound(),
            };
        });
    }

    private static IResult Error(int status, string error, string detail) => Results.Json(new { error, detail }, statusCode: status);
}

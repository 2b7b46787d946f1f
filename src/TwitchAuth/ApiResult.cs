using System.Text.Json;
using RaceOverlay.Streaming;

namespace TwitchAuth;

/// <summary>
/// The outcome of one YouTube request: a classified error, and the JSON body
/// when the request succeeded.
/// </summary>
internal readonly record struct ApiResult(YouTubeError Error, JsonElement Body);

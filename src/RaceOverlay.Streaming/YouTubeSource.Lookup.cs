/*
 * Looks up one video on YouTube and turns the reply into a LiveStatus. A failed request passes its
 * error on. A reply with no video carries only YouTubeError.None. Otherwise the owning channel,
 * live state, end, viewers, start and chat id are read from the snippet and live details.
 */
using System.Text.Json;
using TwitchAuth;

namespace RaceOverlay.Streaming;

public sealed partial class YouTubeSource
{
    private sealed partial class StreamTracker
    {
        /// <summary>One video's state: whose it is, whether it is live or over, its viewers, start and chat.</summary>
        private async Task<LiveStatus> LookupVideoAsync(string videoId)
        {
            // The id is escaped so it cannot add query parameters.
            var reply = await _http.GetResourceAsync("videos", "part=snippet,liveStreamingDetails&id=" + Uri.EscapeDataString(videoId), _ct).ConfigureAwait(false);
            if (reply.Error != YouTubeError.None) return new LiveStatus(reply.Error);
            var video = JsonHelpers.GetFirstElement(JsonHelpers.GetProperty(reply.Body, "items"));
            // An items list with no object leaves every field except the error at its default.
            if (video.ValueKind != JsonValueKind.Object) return new LiveStatus(YouTubeError.None);
            var snippet = JsonHelpers.GetProperty(video, "snippet");
            var details = JsonHelpers.GetProperty(video, "liveStreamingDetails");
            // Live holds only for the exact string "live". Ended depends on actualEndTime being a
            // string at all, whatever its value.
            return new LiveStatus(
                YouTubeError.None,
                Found: true,
                ChannelId: JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, "channelId")),
                Live: JsonHelpers.GetStringValue(JsonHelpers.GetProperty(snippet, "liveBroadcastContent")) == "live",
                Ended: JsonHelpers.GetProperty(details, "actualEndTime").ValueKind == JsonValueKind.String,
                Viewers: JsonHelpers.GetClampedInt(JsonHelpers.GetProperty(details, "concurrentViewers")),
                Start: JsonHelpers.GetDateTime(JsonHelpers.GetProperty(details, "actualStartTime")),
                ChatId: JsonHelpers.GetStringValue(JsonHelpers.GetProperty(details, "activeLiveChatId")));
        }
    }
}

using RaceOverlay.App;
using TwitchAuth;
using TwitchStreaming;

namespace RaceOverlay.Streaming;

/// <summary>The sources the settings ask for: a channel is watched while the Chat or Stream stats widget is on.</summary>
internal static class StreamSourceFactory
{
    public static IReadOnlyList<IStreamSource> Build(Settings settings, Secrets secrets, ServiceHub twitch)
    {
        var chat = settings.Widgets.Chat.Enabled;
        var stats = settings.Widgets.StreamStats.Enabled;
        List<IStreamSource> sources = [];
        // A blank channel builds nothing. Twitch runs for chat, or for stats only with its stats
        // box on, and is told which of the two it serves.
        if (settings.Streaming.TwitchChannel.Trim().Length > 0 && (chat || stats && settings.StreamStats.Twitch))
            sources.Add(new TwitchStreamSource(settings.Streaming.TwitchChannel, twitch, chat, stats && settings.StreamStats.Twitch));
        if (settings.Streaming.YouTubeChannel.Trim().Length > 0 && (chat || stats && settings.StreamStats.YouTube))
            sources.Add(new YouTubeSource(settings.Streaming.YouTubeChannel, secrets.YouTubeKey ?? ""));
        return sources;
    }
}

namespace RaceOverlay.Streaming;

/// <summary>How a YouTube request went, as YouTubeClient classifies it from the status and Google's reason codes.</summary>
internal enum YouTubeError { None, Network, Server, Quota, Key, NotEnabled, ChatOff, ChatForbidden, ChatEnded, BadToken, Rate }

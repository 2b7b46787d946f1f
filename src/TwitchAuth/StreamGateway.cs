using System.Diagnostics;

namespace TwitchAuth;

/// <summary>What the settings window needs of the streams: the secrets it edits, the Twitch sign-in and the browser.</summary>
internal sealed class StreamGateway(SecretStore secrets, TwitchAuthClient twitch, Action<string> openBrowser)
{
    public SecretStore Secrets => secrets;

    public TwitchAuthClient Twitch => twitch;

    /// <summary>
    /// Goes through the action given at construction, so another action can receive the address
    /// instead of a real browser.
    /// </summary>
    public void OpenUrl(string url) => openBrowser(url);

    /// <summary>Opens an address in the default browser.</summary>
    public static void OpenBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}

using System.Net.Http;
using System.Text.Json;
using RaceOverlay.Streaming;

namespace TwitchStreaming;

internal sealed partial class TwitchStreamSource
{
    // Live, viewers, live-since and followers from Twitch's web api, every Poll. It needs a signed-in account:
    // without one it says so and waits for a sign-in instead of polling.
    private async Task RunStatsAsync(string channel, IStreamSink sink, CancellationToken ct)
    {
        // This returns without looping, so RunAsync keeps running on the chat task alone.
        if (!services.Auth.Available)
        {
            Update(sink, () => statsStatus = ViewersUnavailableMessage);
            return;
        }

        string? channelId = null;
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // taken before the secrets are read, so a sign-in that lands in between still wakes the wait
            var signedIn = secretsChanged.Task;
            string? status = null;
            var waitForSignIn = false;
            try
            {
                if (services.Auth.Secrets.Current.TwitchAccess == null)
                {
                    status = SignInToShowStatsMessage;
                    waitForSignIn = true;
                }
                else if ((channelId ??= await GetChannelIdAsync(channel, ct).ConfigureAwait(false)) is not { } id)
                {
                    status = ChannelNotFoundMessage;
                }
                else
                {
                    // Both requests must succeed before anything is shown. A failure in either
                    // keeps the previous values.
                    var (live, watching, since) = await GetStreamAsync(id, ct).ConfigureAwait(false);
                    var following = await GetFollowerCountAsync(id, ct).ConfigureAwait(false);
                    Update(sink, () => (isLive, viewers, startedAt, followers) = (live, watching, since, following));
                }
            }
            catch (AuthenticationRequiredException)
            {
                // the refused refresh cleared the tokens itself, which completed the task taken above
                signedIn = secretsChanged.Task;
                status = SignInAgainMessage;
                waitForSignIn = true;
            }
            catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException
                || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                status = TwitchNotRespondingMessage;
            }

            // After a successful pass, status is null and this clears any earlier message.
            Update(sink, () => statsStatus = status);
            // While signed out there is no polling, only a wait for the next change of secrets.
            if (waitForSignIn) await signedIn.WaitAsync(ct).ConfigureAwait(false);
            else await services.Wait(Poll, ct).ConfigureAwait(false);
        }
    }
}

namespace TwitchAuth;

/// <summary>What Twitch hands out to start a device-code sign-in: the code to poll with, the one the user types
/// at <see cref="VerificationUri"/>, how long it lasts and how often to ask.</summary>
internal sealed record DeviceCode(string Code, string UserCode, string VerificationUri, TimeSpan ExpiresIn, TimeSpan Interval);

/// <summary>
/// These are the possible ends of one device-code sign-in.
/// </summary>
internal enum SignInResult { SignedIn, Expired, Denied, Failed }

/// <summary>The wait between sign-in polls; TwitchAuthClient takes another one so its callers need not wait in real time.</summary>
internal delegate Task DelayFunc(TimeSpan delay, CancellationToken ct);

/// <summary>
/// The real-time DelayFunc: it waits for the given time and ends as cancelled once the token fires.
/// </summary>
internal static class RealTime
{
    public static Task Delay(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, ct);
}

using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace TwitchAuth;

/// <summary>
/// What a Twitch source talks through: the chat connection, the web api's HttpClient, the sign-in, the clock and
/// the dice. One for the run, shared by the sources it builds.
/// </summary>
internal sealed class ServiceHub(TwitchAuthClient auth, HttpClient http, TimeProvider clock)
{
    // Twitch's chat over TLS; RACEOVERLAY_TWITCH_CHAT (irc://host:port for plain text) points it elsewhere.
    private const string ChatAddress = "ircs://irc.chat.twitch.tv:6697";

    public TwitchAuthClient Auth => auth;

    public HttpClient Http => http;

    public TimeProvider Clock => clock;

    /// <summary>The Twitch app this build signs in as (assembly metadata TwitchClientId); without one there is
    /// no sign-in, and the chat still works.</summary>
    public static ServiceHub Create(SecretStore secrets) =>
        Create(secrets, typeof(ServiceHub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TwitchClientId")?.Value ?? "");

    public static ServiceHub Create(SecretStore secrets, string clientId)
    {
        // This one HttpClient serves the sign-in and every source built from this hub. A request
        // running past 30 s fails rather than hanging.
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        return new ServiceHub(new TwitchAuthClient(http, secrets, clientId), http, TimeProvider.System);
    }

    /// <summary>
    /// A value in [0, 1), from the shared thread-safe generator.
    /// </summary>
    public double Random() => System.Random.Shared.NextDouble();

    /// <summary>
    /// Waits on the hub's clock, so a different TimeProvider can advance them without real time
    /// passing.
    /// </summary>
    public Task Wait(TimeSpan delay, CancellationToken ct) => Task.Delay(delay, clock, ct);

    public async Task<ChatConnection> Connect(CancellationToken ct)
    {
        var address = new Uri(ServiceAddress.Of("RACEOVERLAY_TWITCH_CHAT", ChatAddress));
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(address.Host, address.Port, ct).ConfigureAwait(false);
            Stream stream = client.GetStream();
            // Only the ircs scheme gets TLS. Irc and any other scheme stay plain text.
            if (address.Scheme == "ircs")
            {
                var tls = new SslStream(stream);
                stream = tls;
                // The certificate is checked against the host named in the address, including an
                // overriding one.
                await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = address.Host }, ct).ConfigureAwait(false);
            }
            return new ChatConnection(client, stream);
        }
        catch
        {
            // No ChatConnection owns the socket yet, so a failed connect or handshake closes it
            // here before rethrowing.
            client.Dispose();
            throw;
        }
    }
}

/// <summary>One connection to Twitch chat: IRC lines out and in.</summary>
internal sealed class ChatConnection(TcpClient client, Stream stream) : IDisposable
{
    /// <summary>
    /// UTF8Encoding(false) writes no byte order mark ahead of the first line.
    /// </summary>
    private readonly StreamReader reader = new(stream, new UTF8Encoding(false));
    /// <summary>
    /// IRC lines end in CRLF. AutoFlush sends each line as soon as it is written.
    /// </summary>
    private readonly StreamWriter writer = new(stream, new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };

    /// <summary>Sends one line.</summary>
    public Task SaveTokenAsync(string line, CancellationToken ct) => writer.WriteLineAsync(line.AsMemory(), ct);

    /// <summary>The next line; null once the server has closed the connection.</summary>
    public Task<string?> LoadTokenAsync(CancellationToken ct) => reader.ReadLineAsync(ct).AsTask();

    public void Dispose()
    {
        stream.Dispose();
        client.Dispose();
    }
}

/// <summary>
/// The outside services' addresses. Each keeps its real one unless its environment variable (RACEOVERLAY_TWITCH_CHAT,
/// RACEOVERLAY_TWITCH_API, RACEOVERLAY_TWITCH_ID, RACEOVERLAY_YOUTUBE_API, RACEOVERLAY_PAINT_SERVER) names another
/// origin, such as stubs/Services on this machine: the path stays, scheme, host and port are taken from the variable.
/// </summary>
internal static class ServiceAddress
{
    public static string Of(string variable, string address) =>
        Environment.GetEnvironmentVariable(variable) is { Length: > 0 } origin
            ? origin.TrimEnd('/') + new Uri(address).PathAndQuery
            : address;
}

// Stand-in for Twitch chat (irc.chat.twitch.tv): an IRC relay on 127.0.0.1. Clients log in (justinfan… is
// anonymous and read-only; any other NICK with a PASS may send), ask for the tags and commands capabilities,
// JOIN channels (an unknown one is refused with Twitch's NOTICE) and answer PING; a PRIVMSG to a channel
// reaches every other client joined to it, tagged as Twitch tags it. TwitchApi.cs deletes through Clear.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StubServices;

internal sealed class TwitchChat : IDisposable
{
    private readonly TwitchUsers users;
    private readonly TcpListener listener;
    private readonly CancellationTokenSource stop = new();
    private readonly ConcurrentDictionary<Client, bool> clients = new();
    // what a CLEARMSG repeats of the deleted message: its sender and text
    private readonly ConcurrentDictionary<string, (string Channel, string Login, string Text)> sent = new();

    public TwitchChat(TwitchUsers users, int port)
    {
        this.users = users;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = AcceptAsync();
        _ = PingAsync();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
        foreach (var client in clients.Keys) client.Dispose();
    }

    /// <summary>Deletes a message of the channel, or with no id clears its chat; false when there is no such message.</summary>
    public bool Clear(TwitchUser channel, string? messageId)
    {
        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (messageId is null)
        {
            Send(channel.Login, $"@room-id={channel.Id};tmi-sent-ts={ts} :tmi.twitch.tv CLEARCHAT #{channel.Login}", null);
            return true;
        }
        if (!sent.TryRemove(messageId, out var message) || message.Channel != channel.Login) return false;
        Send(channel.Login, $"@login={message.Login};room-id={channel.Id};target-msg-id={messageId};tmi-sent-ts={ts} :tmi.twitch.tv CLEARMSG #{channel.Login} :{message.Text}", null);
        return true;
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = new Client(await listener.AcceptTcpClientAsync(stop.Token));
                clients[client] = true;
                _ = ServeAsync(client);
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    // Twitch pings every few minutes; a client that stays silent is dropped on its next write.
    private async Task PingAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(4));
        try
        {
            while (await timer.WaitForNextTickAsync(stop.Token))
                foreach (var client in clients.Keys) await client.WriteAsync("PING :tmi.twitch.tv");
        }
        catch (OperationCanceledException) { }
    }

    private async Task ServeAsync(Client client)
    {
        try
        {
            while (await client.Reader.ReadLineAsync(stop.Token) is { } line)
            {
                var (command, args, text) = Parse(line);
                switch (command)
                {
                    case "CAP" when args.FirstOrDefault() == "REQ":
                        // Every requested capability is acknowledged, where Twitch answers NAK for
                        // one it does not know; only twitch.tv/tags is remembered, and
                        // twitch.tv/commands is not, so ROOMSTATE, CLEARCHAT and CLEARMSG reach
                        // clients that never asked for it.
                        client.Tags |= text.Contains("twitch.tv/tags");
                        await client.WriteAsync($":tmi.twitch.tv CAP * ACK :{text}");
                        break;
                    case "PASS":
                        client.Pass = args.FirstOrDefault() ?? text;
                        break;
                    case "NICK":
                        client.Nick = (args.FirstOrDefault() ?? text).ToLowerInvariant();
                        // The token given in PASS is never checked, where Twitch ends a login with
                        // a bad one by a NOTICE; and only 001 and 376 are sent of the 001 to 004,
                        // 375, 372 and 376 welcome that Twitch sends.
                        await client.WriteAsync($":tmi.twitch.tv 001 {client.Nick} :Welcome, GLHF!");
                        await client.WriteAsync($":tmi.twitch.tv 376 {client.Nick} :>");
                        break;
                    case "JOIN":
                        foreach (var name in (args.FirstOrDefault() ?? text).Split(','))
                            await JoinAsync(client, name.TrimStart('#').ToLowerInvariant());
                        break;
                    case "PART":
                        // Twitch echoes a PART back to the client; this stub sends nothing.
                        client.Channels.TryRemove((args.FirstOrDefault() ?? "").TrimStart('#'), out _);
                        break;
                    case "PING":
                        await client.WriteAsync($":tmi.twitch.tv PONG tmi.twitch.tv :{text}");
                        break;
                    case "PRIVMSG":
                        Post(client, (args.FirstOrDefault() ?? "").TrimStart('#').ToLowerInvariant(), text);
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            clients.TryRemove(client, out _);
            client.Dispose();
        }
    }

    private async Task JoinAsync(Client client, string channel)
    {
        if (client.Nick is null) return;
        if (users.Find(channel) is not { } owner)
        {
            await client.WriteAsync($"@msg-id=msg_channel_suspended :tmi.twitch.tv NOTICE #{channel} :This channel does not exist or has been suspended.");
            return;
        }
        client.Channels[channel] = true;
        // Twitch also sends USERSTATE and the 353 and 366 name list after a join; here only JOIN
        // and ROOMSTATE follow.
        await client.WriteAsync($":{client.Nick}!{client.Nick}@{client.Nick}.tmi.twitch.tv JOIN #{channel}");
        await client.WriteAsync($"@emote-only=0;followers-only=-1;r9k=0;room-id={owner.Id};slow=0;subs-only=0 :tmi.twitch.tv ROOMSTATE #{channel}");
    }

    // Anonymous clients read only, and a client speaks only where it has joined; Twitch does not echo to the sender.
    private void Post(Client from, string channel, string text)
    {
        if (from.Nick is not { } nick || from.Pass is null || nick.StartsWith("justinfan") || !from.Channels.ContainsKey(channel)) return;
        var room = users.Find(channel)!;
        var id = Guid.NewGuid().ToString();
        sent[id] = (channel, nick, text);
        var tags = $"@badge-info=;badges=;color=;display-name={nick};emotes=;first-msg=0;flags=;id={id};mod=0;room-id={room.Id};"
            + $"subscriber=0;tmi-sent-ts={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};turbo=0;user-id={users.Get(nick).Id};user-type= ";
        Send(channel, $"{tags}:{nick}!{nick}@{nick}.tmi.twitch.tv PRIVMSG #{channel} :{text}", from);
    }

    private void Send(string channel, string line, Client? except)
    {
        foreach (var client in clients.Keys)
            if (client != except && client.Channels.ContainsKey(channel))
                _ = client.WriteAsync(client.Tags || !line.StartsWith('@') ? line : line[(line.IndexOf(' ') + 1)..]);
    }

    // COMMAND args… :text, with any prefix and tags of a client's line dropped
    private static (string Command, string[] Args, string Text) Parse(string line)
    {
        if (line.StartsWith('@')) line = line[(line.IndexOf(' ') + 1)..];
        if (line.StartsWith(':')) line = line[(line.IndexOf(' ') + 1)..];
        var colon = line.IndexOf(" :", StringComparison.Ordinal);
        var text = colon < 0 ? "" : line[(colon + 2)..];
        var words = (colon < 0 ? line : line[..colon]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return (words.FirstOrDefault()?.ToUpperInvariant() ?? "", words.Skip(1).ToArray(), text);
    }

    private sealed class Client(TcpClient tcp) : IDisposable
    {
        private readonly SemaphoreSlim writing = new(1, 1);
        private readonly StreamWriter writer = new(tcp.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };

        public StreamReader Reader { get; } = new(tcp.GetStream(), new UTF8Encoding(false));
        public ConcurrentDictionary<string, bool> Channels { get; } = new();
        public string? Nick { get; set; }
        public string? Pass { get; set; }
        public bool Tags { get; set; }

        public async Task WriteAsync(string line)
        {
            await writing.WaitAsync();
            try { await writer.WriteLineAsync(line); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { tcp.Dispose(); }
            finally { writing.Release(); }
        }

        public void Dispose() => tcp.Dispose();
    }
}

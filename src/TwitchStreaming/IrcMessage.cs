using System.Text;

namespace TwitchStreaming;

/// <summary>One line of Twitch chat: <c>@tags :prefix COMMAND params :trailing</c>.</summary>
internal sealed class IrcMessage(string command, string? nick, string? trailing, Dictionary<string, string> tags)
{
    public string Command => command;

    /// <summary>The nick of the prefix (<c>nick!user@host</c>), null for a server line.</summary>
    public string? Nick => nick;

    public string? Trailing => trailing;

    /// <summary>A tag's value, unescaped; null when the line has no such tag.</summary>
    public string? Tag(string tagName) => tags.TryGetValue(tagName, out var value) ? value : null;

    /// <summary>Parses a line; null for one that holds no command.</summary>
    public static IrcMessage? Parse(string line)
    {
        // Strips any run of trailing CR and LF characters, not just one "\r\n".
        var rest = line.AsSpan().TrimEnd("\r\n");
        var tags = new Dictionary<string, string>(StringComparer.Ordinal);
        if (rest.StartsWith("@"))
        {
            var end = rest.IndexOf(' ');
            // Tags with nothing after them hold no command.
            if (end < 0) return null;
            foreach (var tag in rest[1..end].ToString().Split(';'))
            {
                var eq = tag.IndexOf('=');
                // A tag without '=' gets an empty value. When a name repeats, the last value wins.
                if (eq < 0) tags[tag] = "";
                else tags[tag[..eq]] = Unescape(tag[(eq + 1)..]);
            }
            rest = rest[(end + 1)..].TrimStart(' ');
        }

        string? nick = null;
        if (rest.StartsWith(":"))
        {
            var end = rest.IndexOf(' ');
            if (end < 0) return null;
            var prefix = rest[1..end];
            // A server prefix has no '!', so its nick is null.
            nick = prefix.IndexOf('!') is var bang and >= 0 ? prefix[..bang].ToString() : null;
            rest = rest[(end + 1)..].TrimStart(' ');
        }

        string? trailing = null;
        // The first " :" starts the trailing text, which may itself hold spaces and colons. "CMD
        // :" gives an empty trailing, not null.
        var colon = rest.IndexOf(" :");
        if (colon >= 0)
        {
            trailing = rest[(colon + 2)..].ToString();
            rest = rest[..colon];
        }
        var space = rest.IndexOf(' ');
        var command = (space < 0 ? rest : rest[..space]).ToString();
        // Also true for a line that held only tags or a prefix.
        if (command.Length == 0) return null;

        return new IrcMessage(command, nick, trailing, tags);
    }

    // Twitch escapes ; space \ CR LF in tag values as \: \s \\ \r \n.
    private static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            // A lone backslash at the end is dropped. An unknown escape yields the character
            // itself, so \\ gives \.
            if (value[i] != '\\' || i + 1 == value.Length)
            {
                if (value[i] != '\\') sb.Append(value[i]);
                continue;
            }
            sb.Append(value[++i] switch { ':' => ';', 's' => ' ', 'r' => '\r', 'n' => '\n', var c => c });
        }
        return sb.ToString();
    }
}

using RaceOverlay.Telemetry;

namespace TwitchAuth;

/// <summary>
/// IRSDK's session yaml: indented mappings and block sequences plus scalar lines and
/// document markers, parsed into <see cref="YamlNode"/> trees by indentation rules.
/// </summary>
internal static class YamlParser
{
    private sealed class ParseFrame(int indent, YamlNode node, bool isBlockStart)
    {
        public int Indent = indent;
        public readonly YamlNode node = node;
        public readonly bool isBlockStart = isBlockStart; // a sequence opened by a dash at this indent
        public YamlNode? pendingNode; // the empty value whose indented lines may make it a child node
    }

    public static YamlNode Parse(string yaml)
    {
        var root = YamlNode.CreateMap();
        var stack = new List<ParseFrame> { new(int.MinValue, root, false) };
        var start = 0;
        while (start < yaml.Length)
        {
            var nl = yaml.IndexOf('\n', start);
            if (nl < 0) nl = yaml.Length;
            var full = yaml.AsSpan(start, nl - start).TrimEnd();
            start = nl + 1;
            if (full.IsEmpty) continue;
            var indent = 0;
            while (indent < full.Length && full[indent] == ' ') indent++;
            var s = full[indent..];
            if (indent == 0 && s.SequenceEqual("...".AsSpan())) break; // end of the first document
            if (indent == 0 && s.SequenceEqual("---".AsSpan())) continue; // start of a document
            if (s[0] == '-' && (s.Length == 1 || s[1] == ' ')) OnDash(stack, indent, s);
            else OnKeyValue(stack, indent, s);
        }
        return root;
    }

    private static void OnDash(List<ParseFrame> stack, int indent, ReadOnlySpan<char> s)
    {
        while (stack.Count > 1 && stack[^1].Indent > indent) stack.RemoveAt(stack.Count - 1); // back at this level (or shallower)
        var top = stack[^1];
        ParseFrame frame;
        if (top.isBlockStart && top.Indent == indent)
        {
            frame = top; // another item of the same sequence
        }
        else if (!top.isBlockStart && top.Indent <= indent)
        {
            var node = top.pendingNode;
            if (node is null) return; // a dash with no empty value to own it
            top.pendingNode = null;
            node.BecomeSequence();
            frame = new ParseFrame(indent, node, true);
            stack.Add(frame);
        }
        else return;

        var after = 1;
        while (after < s.Length && s[after] == ' ') after++;
        var rest = s[after..];
        if (SplitKey(rest, out var key, out var value))
        {
            var node = YamlNode.CreateMap();
            frame.node.itemList!.Add(node);
            var map = new ParseFrame(indent + after, node, false);
            stack.Add(map);
            AddEntry(map, key, value);
        }
        else frame.node.itemList!.Add(YamlNode.FromScalar(Unquote(rest)));
    }

    private static void OnKeyValue(List<ParseFrame> stack, int indent, ReadOnlySpan<char> s)
    {
        if (!SplitKey(s, out var key, out var value)) return; // stray text
        while (stack.Count > 1 && (stack[^1].Indent > indent || (stack[^1].isBlockStart && stack[^1].Indent == indent)))
            stack.RemoveAt(stack.Count - 1); // a key at a sequence's own indent closes the sequence
        var top = stack[^1];
        if (stack.Count == 1 && top.Indent == int.MinValue) top.Indent = indent; // the root's contents set its level
        if (top.isBlockStart) return;
        if (top.Indent >= indent)
        {
            AddEntry(top, key, value);
            return;
        }
        // deeper: the pending empty value becomes a mapping
        var node = top.pendingNode;
        if (node is null) return;
        top.pendingNode = null;
        node.BecomeMap();
        var frame = new ParseFrame(indent, node, false);
        stack.Add(frame);
        AddEntry(frame, key, value);
    }

    private static void AddEntry(ParseFrame frame, string key, string value)
    {
        var empty = value.Length == 0; // "Key:" with nothing after: a block child may follow at a deeper indent
        var node = YamlNode.FromScalar(empty ? "" : Unquote(value));
        frame.node.entryList!.Add(new KeyValuePair<string, YamlNode>(key, node));
        frame.pendingNode = empty ? node : null;
    }

    /// <summary>Splits <c>key: value</c>; false when the text isn't one.</summary>
    private static bool SplitKey(ReadOnlySpan<char> s, out string key, out string value)
    {
        key = value = "";
        for (var i = 1; i < s.Length; i++)
        {
            if (s[i] != ':') continue;
            if (i + 1 < s.Length && s[i + 1] != ' ') continue; // colon inside a value, not a key separator
            key = s[..i].Trim().ToString();
            value = s[(i + 1)..].Trim().ToString();
            return true;
        }
        return false;
    }

    private static string Unquote(ReadOnlySpan<char> v) =>
        v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1].ToString() : v.ToString();
}

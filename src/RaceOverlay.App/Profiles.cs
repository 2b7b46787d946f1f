using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RaceOverlay.App;

// Reusable parts of a setup, stored one file each. A profile keeps
// everything but the app-wide parts, so the theme and streaming stay whatever
// one machine likes however many drivers share it; a style keeps just the
// look. Files are written to a temporary name first and moved into place.
public sealed class Profiles(string dataDir, SettingsStore store)
{
    public const string DefaultName = "Default";
    /// <summary>
    /// Used for exported files; stored copies under the data folder always end in .json.
    /// </summary>
    public const string ProfileExtension = ".trofeo-profile";
    public const string StyleExtension = ".trofeo-style";
    public const int MaxName = 40;
    private const int Version = 1;
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the largest profile or style file read.
    /// </summary>
    private const int MaxFile = 1 << 20;
    private const string ProfileKind = "trofeo-profile";
    private const string StyleKind = "trofeo-style";

    // What every setup has a single copy of. A profile holds the rest.
    private static readonly string[] AppWide =
    [
        "theme", "streaming", "paints", "profile", "autoDisplay", "gainLoss",
        "pedalColors", "classColors", "support", "changelogRead",
    ];

    // Windows keeps a few names for itself, in any case,
    // including the numbered serial and printer ports.
    private static readonly HashSet<string> Devices = new(
    [
        "CON", "PRN", "AUX", "NUL", "CONIN$", "CONOUT$", "COM¹", "COM²",
        "COM³", "LPT¹", "LPT²", "LPT³",
        .. Enumerable.Range(1, 9).SelectMany(
            i => new[] { "COM" + i, "LPT" + i }),
    ], StringComparer.OrdinalIgnoreCase);

    private static readonly char[] Invalid = Path.GetInvalidFileNameChars();

    private string ProfileDir => Path.Combine(dataDir, "profiles");
    private string StyleDir => Path.Combine(dataDir, "styles");
    private string Active => store.Current.Profile;

    // Why this name can't be used, or null when it can.
    public static string? NameProblem(string? raw)
    {
        // Surrounding spaces never count toward the name or its length.
        string n = raw?.Trim() ?? "";
        if (n.Length == 0) return "Type a name.";
        if (n.Length > MaxName) return $"Use {MaxName} characters or fewer.";
        if (n.IndexOfAny(Invalid) >= 0)
            return "Leave out \\ / : * ? \" < > |.";
        // Windows drops trailing dots, so the file would end up under a different name.
        if (n.EndsWith('.')) return "A name can't end with a dot.";
        // Only the part before the first dot counts, so "nul.backup" and "COM1 .x" are refused as
        // well.
        if (Devices.Contains(n.Split('.')[0].TrimEnd()))
            return "Windows keeps this name for itself. Pick another.";
        return null;
    }

    public IReadOnlyList<string> List()
    {
        // The active name is prepended so a profile never saved yet still shows; Distinct keeps
        // the first, so its spelling wins over a file's that differs only in case.
        return [..Names(ProfileDir)
            .Prepend(Active)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];
    }

    // Saves the current setup under a new name and switches to it.
    public string Create(string raw)
    {
        // List includes the active profile, so its own name counts as taken.
        string name = Valid(raw, List(), "profile");
        store.Update(s =>
        {
            // The outgoing profile is saved under its old name before the name changes.
            SaveActive(s);
            return s with { Profile = name };
        });
        // The setup that rode out the missing storage now has a stored
        // home of its own, after the switch
        store.EndFallback();
        return name;
    }

    // Saves the current setup, then loads the chosen profile over it while
    // the app-wide parts stay as they are.
    public void Switch(string name)
    {
        Settings current = store.Current;
        // Re-selecting the current profile is a no-op, except while on fallback storage with a
        // real file, where this reloads the stored setup over the fallback one.
        if (string.Equals(name, current.Profile, StringComparison.OrdinalIgnoreCase)
            && !FileHoldsReal(current.Profile)) return;
        string target = Existing(name);
        Settings next;
        // Read before anything is saved, so an unreadable target leaves both the disk and the
        // running setup untouched.
        try { next = ReadProfile(PathOf(ProfileDir, target)); }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException(
                $"\"{target}\" could not be read, the file may be damaged. Nothing changed.", ex);
        }
        store.Update(s =>
        {
            SaveActive(s);
            // These are the AppWide parts other than the profile name; keep the two lists in step.
            // Profile takes the stored spelling, not what was passed in.
            return next with
            {
                Theme = s.Theme, Streaming = s.Streaming, Paints = s.Paints,
                AutoDisplay = s.AutoDisplay, GainLoss = s.GainLoss,
                PedalColors = s.PedalColors, ClassColors = s.ClassColors,
                Support = s.Support, ChangelogRead = s.ChangelogRead,
                Profile = target,
            };
        });
        // Ended only after the switch, once the setup in use has a stored file of its own.
        store.EndFallback();
    }

    // Takes its name from the file rather than trusting what it was called.
    public string Import(string file)
    {
        Settings settings = ReadFile(file, ProfileKind,
            body => SettingsStore.Parse(JsonMarshal.GetRawUtf8Value(body)), out string name);
        name = Unique(name, List());
        Io(() => WriteAtomic(PathOf(ProfileDir, name),
            ProfileEnvelope(name, settings)), "Could not save the profile.");
        return name;
    }

    // The stored spelling of a profile name, matched regardless of case.
    private string Existing(string name) =>
        List().FirstOrDefault(n =>
            string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"\"{name}\" is gone.");

    // While running off the fallback storage, a profile file that exists
    // holds the real setup, which the fallback one must not overwrite.
    private bool FileHoldsReal(string name) =>
        store.FellBack && File.Exists(PathOf(ProfileDir, name));

    private void SaveActive(Settings s)
    {
        if (!FileHoldsReal(s.Profile)) Save(s.Profile, s);
    }

    private void Save(string name, Settings settings) =>
        Io(() => WriteAtomic(PathOf(ProfileDir, name), ProfileEnvelope(name, settings)),
            $"Could not save \"{name}\". Nothing changed.");

    public void Rename(string name, string raw)
    {
        string old = Existing(name);
        string next = Valid(raw, List().Where(n =>
            !string.Equals(n, old, StringComparison.OrdinalIgnoreCase)), "profile");
        // A case-only change still goes ahead, because the old name was left out of the taken
        // list.
        if (next == old) return;
        // The running setup lives only in memory until something saves it, so
        // the disk copy can be outdated; carry the real one over.
        bool active = string.Equals(old, Active, StringComparison.OrdinalIgnoreCase);
        Settings settings = active && !FileHoldsReal(old) ? store.Current : ReadStored(old);
        string from = PathOf(ProfileDir, old), to = PathOf(ProfileDir, next);
        Io(() =>
        {
            // If the profile was never saved, neither step runs and only the in-memory name
            // changes.
            if (File.Exists(from)) File.Move(from, to);
            // Rewritten after the move so the name inside the file matches the new file name.
            if (File.Exists(to)) WriteAtomic(to, ProfileEnvelope(next, settings));
        }, $"Could not rename \"{old}\".");
        // The running setup takes the new name only after the files moved, so a failed rename
        // leaves it as it was.
        if (active) store.Update(s => s with { Profile = next });
    }

    public void Delete(string name)
    {
        string old = Existing(name);
        if (string.Equals(old, Active, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(
                "The profile in use can't be deleted. Switch to another one first.");
        // List always holds the active profile, so with the check above this only stops deleting
        // the sole one.
        if (List().Count <= 1)
            throw new InvalidDataException("The last profile can't be deleted.");
        Io(() => File.Delete(PathOf(ProfileDir, old)), $"Could not delete \"{old}\".");
    }

    // The profile in use is exported as it is in memory, the others as stored.
    public void Export(string name, string file)
    {
        string which = Existing(name);
        Settings settings = string.Equals(which, Active, StringComparison.OrdinalIgnoreCase)
            ? store.Current : ReadStored(which);
        Io(() => WriteAtomic(file, ProfileEnvelope(which, settings)), "Could not write the file.");
    }

    private Settings ReadStored(string name)
    {
        try { return ReadProfile(PathOf(ProfileDir, name)); }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException(
                $"\"{name}\" could not be read, the file may be damaged.", ex);
        }
    }

    private static Settings ReadProfile(string path) =>
        ReadFile(path, ProfileKind, body => SettingsStore.Parse(JsonMarshal.GetRawUtf8Value(body)),
            out _);

    // The app-wide parts stay out of the file; they belong to the machine,
    // not to the profile.
    private static JsonObject ProfileEnvelope(string name, Settings s)
    {
        JsonObject body = JsonSerializer.SerializeToNode(s, SettingsStore.Json)!.AsObject();
        // The app-wide keys are removed, so importing or switching can never carry them between
        // machines.
        foreach (string key in AppWide) body.Remove(key);
        return Envelope(ProfileKind, name, "settings", body);
    }

    public IReadOnlyList<(string Name, SavedStyle Style)> Styles()
    {
        List<(string, SavedStyle)> list = [];
        // Names arrive sorted, so the list keeps that order after skipping unreadable files.
        foreach (string name in Names(StyleDir).Order(StringComparer.OrdinalIgnoreCase))
            try
            {
                list.Add((name, ReadFile(PathOf(StyleDir, name), StyleKind,
                    ReadStyle, out _)));
            }
            catch (InvalidDataException)
            { // a file that fell apart doesn't take the others with it
            }
        return list;
    }

    // The look of the current setup, not the theme behind it, so one style
    // can be taken to any profile. Saved right away under a name not yet taken.
    public void SaveStyle(string raw)
    {
        string name = Valid(raw, Names(StyleDir), "style");
        SavedStyle style = SavedStyle.Of(store.Current);
        Io(() => WriteAtomic(PathOf(StyleDir, name),
            StyleEnvelope(name, style)), "Could not save the style.");
    }

    public void DeleteStyle(string name)
    {
        // Validated first so a bad name reports as gone; deleting a style whose file no longer
        // exists does not throw.
        if (NameProblem(name) != null) throw new InvalidDataException($"\"{name}\" is gone.");
        Io(() => File.Delete(PathOf(StyleDir, name.Trim())),
            $"Could not delete \"{name}\".");
    }

    public void ExportStyle(string name, string file)
    {
        var style = Styles().FirstOrDefault(l =>
            string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        // When nothing matches, FirstOrDefault yields the default tuple, whose Style is null.
        if (style.Style is null) throw new InvalidDataException($"\"{name}\" is gone.");
        Io(() => WriteAtomic(file, StyleEnvelope(style.Name, style.Style)),
            "Could not write the file.");
    }

    // Takes its name from the file rather than trusting what it was called,
    // the same as a profile. Kept under a new name, so an existing style
    // can't be overwritten by a file that says it has the same one.
    public string ImportStyle(string file)
    {
        SavedStyle style = ReadFile(file, StyleKind, ReadStyle, out string name);
        name = Unique(name, Names(StyleDir));
        Io(() => WriteAtomic(PathOf(StyleDir, name),
            StyleEnvelope(name, style)), "Could not save the style.");
        return name;
    }

    // Normalized, so values out of range come back usable.
    private static SavedStyle ReadStyle(JsonElement body) =>
        (JsonSerializer.Deserialize<SavedStyle>(body, SettingsStore.Json)
            ?? throw new JsonException("no style")).Normalized();

    // Built by hand so each widget keeps only its opacity and look changes.
    private static JsonObject StyleEnvelope(string name, SavedStyle style)
    {
        JsonObject widgets = new();
        foreach (WidgetKind kind in Enum.GetValues<WidgetKind>())
        {
            WidgetSettings w = style.Widgets.Get(kind);
            JsonObject entry = new() { ["opacity"] = w.Opacity };
            if (w.LookChanges is { } changed)
                entry["lookChanges"] = JsonSerializer.SerializeToNode(changed, SettingsStore.Json);
            // Keys are the enum names in camel case, lower-casing the first letter.
            widgets[JsonNamingPolicy.CamelCase.ConvertName(kind.ToString())] = entry;
        }
        return Envelope(StyleKind, name, "style", new JsonObject
        {
            ["look"] = JsonSerializer.SerializeToNode(style.Look, SettingsStore.Json),
            ["widgets"] = widgets,
        });
    }

    private static JsonObject Envelope(string kind, string name,
        string key, JsonNode body) => new()
    {
        ["kind"] = kind, ["version"] = Version, ["name"] = name, [key] = body,
    };

    // Checks the envelope before reading what's in it, so the two kinds can
    // say what they really are instead of each calling the other's file
    // damaged. The name comes from the file, checked like a typed one.
    private static T ReadFile<T>(string path, string kind,
        Func<JsonElement, T> read, out string name)
    {
        string noun = kind == ProfileKind ? "profile" : "style";
        string notOne = $"This file is not a Trofeo Overlays {noun}.";
        byte[] bytes;
        try
        {
            using FileStream fs = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The size is checked before the buffer is allocated, so nothing over 1 << 20 =
            // 1,048,576 bytes is read into memory.
            if (fs.Length > MaxFile)
                throw new InvalidDataException($"This file is too big to be a Trofeo Overlays {noun}.");
            bytes = new byte[fs.Length];
            fs.ReadExactly(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException("This file could not be read.", ex);
        }
        ReadOnlyMemory<byte> json = bytes;
        // A leading UTF-8 byte-order mark, which some editors add, is dropped so the parser starts
        // at the JSON itself.
        if (json.Span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) json = json[3..];
        JsonDocument doc;
        try { doc = JsonDocument.Parse(json, new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }); }
        catch (JsonException ex) { throw new InvalidDataException(notOne, ex); }
        using (doc)
        {
            JsonElement root = doc.RootElement;
            string? kindRead = root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String
                ? k.GetString() : null;
            // A missing or non-string kind reads as null and gets the generic message; only a file
            // of the other kind is told where it belongs.
            if (kindRead != kind)
                throw new InvalidDataException(kindRead == ProfileKind
                    ? "This file is a profile, not a style. Import it on the Profiles page."
                    : kindRead == StyleKind
                    ? "This file is a style, not a profile. Import it on the Styles page."
                    : notOne);
            // The version must be a whole number of at least 1; anything above Version is refused
            // rather than read partially.
            if (!root.TryGetProperty("version", out var ver)
                || ver.ValueKind != JsonValueKind.Number || !ver.TryGetInt32(out int v) || v < 1)
                throw new InvalidDataException(notOne);
            if (v > Version)
                throw new InvalidDataException(
                    $"This {noun} was made with a newer version of Trofeo Overlays. Update the app to import it.");
            string damaged = $"This {noun} file is damaged.";
            if (!root.TryGetProperty(kind == ProfileKind ? "settings" : "style", out var body)
                || body.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException(damaged);
            T parsed;
            // Whatever the body reader throws for bad content becomes the damaged-file message, so
            // callers only ever see InvalidDataException.
            try { parsed = read(body); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException
                or InvalidOperationException or ArgumentException or FormatException or OverflowException)
            { throw new InvalidDataException(damaged, ex); }
            // The name is checked only after the body parsed, so a damaged body is reported ahead
            // of a bad name.
            name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString()!.Trim() : "";
            if (NameProblem(name) != null)
                throw new InvalidDataException($"The {noun} in this file has a name that can't be used.");
            return parsed;
        }
    }

    // The saved profiles and styles by name, skipping any name that can't be
    // used.
    private static IEnumerable<string> Names(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return [];
            // Only an exact .json extension counts; temporary files end in .json.tmp and never
            // show up.
            return [..Directory.EnumerateFiles(folder, "*.json")
                .Where(f => Path.GetExtension(f)
                    .Equals(".json", StringComparison.OrdinalIgnoreCase))
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => NameProblem(n) == null)];
        }
        // A folder that's gone, locked or off-limits is just empty.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return []; }
    }

    // Normalized so the list, the file it resolves to and what the details
    // read all show the same name back.
    private static string Valid(string? raw, IEnumerable<string> taken, string what)
    {
        string n = raw?.Trim() ?? "";
        string? problem = NameProblem(n);
        if (problem != null) throw new InvalidDataException(problem);
        if (taken.Contains(n, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"A {what} with this name exists already.");
        return n;
    }

    private static string Unique(string name, IEnumerable<string> taken)
    {
        HashSet<string> given = new(taken, StringComparer.OrdinalIgnoreCase);
        if (!given.Contains(name)) return name;
        for (int i = 2; ; i++)
        {
            string part = $" ({i})";
            // Example: with "Race" taken, this gives "Race (2)". A 40-character name loses 4
            // characters for " (2)", and from " (10)" on it loses 5.
            string trimmed = name.Length + part.Length > MaxName
                ? name[..(MaxName - part.Length)].TrimEnd() : name;
            if (!given.Contains(trimmed + part)) return trimmed + part;
        }
    }

    // Containment check: a name can't climb out of its folder whatever got
    // typed in.
    private static string PathOf(string folder, string name)
    {
        string dir = Path.GetFullPath(folder);
        string path = Path.GetFullPath(Path.Combine(dir, name + ".json"));
        // GetDirectoryName returns no trailing separator, so dir is trimmed to compare; a name
        // resolving anywhere but directly inside the folder is refused.
        if (NameProblem(name) != null || !string.Equals(
            Path.GetDirectoryName(path), dir.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("This name can't be used.");
        return path;
    }

    private static void Io(Action work, string failed)
    {
        try { work(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { throw new InvalidDataException(failed, ex); }
    }

    // Written indented to a temporary file first, then moved into place.
    internal static void WriteAtomic(string path, JsonNode node)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Example: Race.json is written as Race.json.tmp first.
        string tmp = path + ".tmp";
        try
        {
            using (FileStream fs = new(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (Utf8JsonWriter w = new(fs, new() { Indented = true }))
                    node.WriteTo(w);
                // Flushed through to disk before the move, so a crash can't leave an empty or
                // partial file under the real name.
                fs.Flush(true);
            }
            // Overwrites the existing file in one move, so readers see either the old content or
            // the new.
            File.Move(tmp, path, true);
        }
        catch
        {
            // Don't leave a half-written temporary file behind.
            try { File.Delete(tmp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            // The original exception is rethrown; Io turns it into a readable message.
            throw;
        }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace RaceOverlay.App;

// The settings of this machine: settings.json in the data folder, read at start and written after every change,
// as Profiles writes its files (to a temporary name first, then moved into place). A file that can't be read is
// left as it is and the run goes on from the defaults, so a bad start never costs the real setup.
public sealed class SettingsStore : IDisposable
{
    // camelCase and lenient, as the profile and style files are read. Reading starts from the Unread sentinels
    // instead of the defaults, so Settings.Normalized can see what an old file lacked and convert it.
    public static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web)
    {
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { StartUnread } },
    };

    private static readonly byte[] Bom = [0xEF, 0xBB, 0xBF];

    private readonly string path;
    private readonly Log log;
    // the old settings.json could not be moved here: this run never writes, the next start tries again
    private readonly bool stuck;
    private readonly object gate = new();
    private volatile Settings current;

    public SettingsStore(string dataDir, Log log, bool settingsStuck)
    {
        DataDir = dataDir;
        path = Path.Combine(dataDir, "settings.json");
        this.log = log;
        stuck = settingsStuck;
        current = Load();
    }

    public string DataDir { get; }
    public Settings Current => current;
    public event Action<Settings>? Changed;
    // a short sentence for the tray, when this run could not start from the saved settings
    public string? LoadProblem { get; private set; }
    // running off the defaults because the file could not be read; nothing is written until EndFallback
    public bool FellBack { get; private set; }

    public static Settings Parse(ReadOnlySpan<byte> utf8) =>
        (JsonSerializer.Deserialize<Settings>(utf8, Json) ?? throw new JsonException("no settings")).Normalized();

    public void Update(Func<Settings, Settings> change)
    {
        Settings next;
        lock (gate)
        {
            Settings before = current;
            next = change(before);
            if (next == before) return;
            current = next;
            Save(next);
        }
        Changed?.Invoke(next);
    }

    // The setup has a stored home again (a profile was created or switched to): from now on it is saved.
    public void EndFallback()
    {
        lock (gate)
        {
            if (!FellBack) return;
            FellBack = false;
            Save(current);
        }
    }

    // Every change is on disk by the time Update returns: there is nothing left to write.
    public void Dispose() { }

    private Settings Load()
    {
        Settings defaults = new Settings().Normalized();
        if (stuck)
        {
            FellBack = true;
            LoadProblem = "Your settings could not be moved to the new folder. This run starts from the defaults and saves nothing.";
            return defaults;
        }
        if (!File.Exists(path)) return defaults;
        try
        {
            ReadOnlySpan<byte> bytes = File.ReadAllBytes(path);
            return Parse(bytes.StartsWith(Bom) ? bytes[Bom.Length..] : bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException
            or InvalidOperationException or ArgumentException or FormatException or OverflowException)
        {
            log.Error($"reading {path}, running on the defaults and leaving the file as it is", ex);
            FellBack = true;
            LoadProblem = "Your settings could not be read. This run starts from the defaults; the file is kept as it was.";
            return defaults;
        }
    }

    private void Save(Settings s)
    {
        if (stuck || FellBack) return;
        try
        {
            Profiles.WriteAtomic(path, JsonSerializer.SerializeToNode(s, Json)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Error($"saving {path}", ex);
        }
    }

    // Plain System.Text.Json fills what a file lacks from the initialisers, which hides it from Normalized.
    private static void StartUnread(JsonTypeInfo info)
    {
        if (info.Type == typeof(Settings))
            info.CreateObject = () => new Settings { Look = Look.Unread, GainLoss = GainLoss.Unread, Widgets = WidgetList.Unread };
        else if (info.Type == typeof(WidgetList))
            info.CreateObject = () => WidgetList.Unread;
    }
}

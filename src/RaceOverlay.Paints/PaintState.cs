using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RaceOverlay.Paints;

/// <summary>
/// Usage record per paint, keyed by its relative path (case-insensitive) and saved as JSON.
///
/// `Used` is the unix time of the last use. `Own` keeps an entry from ever being
/// reported as unused. Entries that can't be trusted (no `Used`) are stamped with the
/// current time on load.
/// </summary>
public sealed class PaintState
{
    private sealed record Entry(string Id, long Size, long Used = 0, bool Own = false);

    private readonly Dictionary<string, Entry> map = new(StringComparer.OrdinalIgnoreCase);
    private readonly string path;
    private readonly Action<string> log;
    private readonly TimeProvider clock;

    /// `exists` and `clock` are parameters, not `File.Exists`/`DateTime.Now`, so a
    /// caller can drive both. A persisted entry for a file that's gone is ignored.
    public PaintState(string path, Func<string, bool> exists, Action<string> log, TimeProvider? clock = null)
    {
        this.path = path;
        this.log = log;
        this.clock = clock ?? TimeProvider.System;
        try
        {
            // A saved entry with no Id, or whose key fails `exists`, is dropped. Used of 0 becomes
            // the load time, so it can't count as unused straight away.
            if (File.Exists(path)
                && JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path))
                is { } saved)
                foreach (var (p, e) in saved)
                    if (e is { Id: { } } && exists(p))
                        map[p] = e with { Used = e.Used > 0 ? e.Used : Now };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // A failed read leaves nothing half-loaded, and the state starts empty.
            log(Localization.Labels.SN() + e.Message);
            map.Clear();
        }
    }

    private long Now => clock.GetUtcNow().ToUnixTimeSeconds();
    public int Count => map.Count;

    public bool Matches(string relative, string id, long size)
        => map.TryGetValue(relative, out var e) && e.Id == id && e.Size == size;

    /// <summary>
    /// Own, once set, survives every later Set.
    /// </summary>
    public void Set(string relative, string id, long size, bool own = false)
        => map[relative] = new Entry(id, size, Now, own || (map.TryGetValue(relative, out var e) && e.Own));

    /// <summary>
    /// An unknown path is ignored and no entry is created.
    /// </summary>
    public void Touch(string relative, bool own = false)
    {
        if (map.TryGetValue(relative, out var e))
            map[relative] = e with { Used = Now, Own = e.Own || own };
    }

    public List<string> Unused(TimeSpan age, ICollection<string> keep)
    {
        // Age 1 day at Now 1,000,000 gives cutoff 913,600, and an entry used exactly then counts
        // as unused.
        var cutoff = Now - (long)age.TotalSeconds;
        return map.Where(d => !d.Value.Own && d.Value.Used <= cutoff && !keep.Contains(d.Key))
            .Select(d => d.Key).ToList();
    }
    public void Remove(string relative) => map.Remove(relative);

    /// Atomic (temp + rename).
    public void Save()
    {
        var tmp = path + Localization.Labels.ek();
        // Overwrite is allowed, so an existing file is replaced.
        try { File.WriteAllText(tmp, JsonSerializer.Serialize(map)); File.Move(tmp, path, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { log(Localization.Labels.Sn() + e.Message); }
    }
}

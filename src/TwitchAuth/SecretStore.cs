using System.Security.Cryptography;
using System.Text.Json;
using RaceOverlay.App;
using RaceOverlay.Streaming;

namespace TwitchAuth;

// The Twitch tokens and the YouTube key: secrets.dat in the data folder, never in settings.json. The file is
// encrypted for this Windows user (DPAPI), so a copied settings folder does not carry the accounts with it.
// Like SettingsStore, it is read at start and written after every change; a file that can't be read is left
// alone and the run starts signed out.
internal sealed class SecretStore
{
    private readonly string path;
    private readonly Log log;
    private readonly object gate = new();
    /// <summary>
    /// Volatile, so Current on another thread sees the latest record without taking the gate.
    /// Writers still go through Update's lock.
    /// </summary>
    private volatile Secrets current;

    public SecretStore(string dataDir, Log log)
    {
        path = Path.Combine(dataDir, "secrets.dat");
        this.log = log;
        current = Load();
    }

    public Secrets Current => current;

    public event Action<Secrets>? Changed;

    public void Update(Func<Secrets, Secrets> change)
    {
        Secrets next;
        lock (gate)
        {
            Secrets before = current;
            next = change(before);
            // Secrets is a record, so == compares field values: a change that alters nothing skips
            // the save and raises no Changed.
            if (next == before) return;
            current = next;
            // Saving inside the lock keeps the writes to disk in update order, so two racing
            // updates cannot leave the older one on disk.
            Save(next);
        }
        // Raised after the lock is released, so a slow handler does not hold up other writers.
        Changed?.Invoke(next);
    }

    private Secrets Load()
    {
        if (!File.Exists(path)) return new Secrets();
        try
        {
            // A file holding JSON null deserializes to null and starts signed out, as a missing
            // file does.
            return JsonSerializer.Deserialize<Secrets>(Unprotect(File.ReadAllBytes(path))) ?? new Secrets();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            log.Error($"reading {path}, starting signed out", ex);
            return new Secrets();
        }
    }

    private void Save(Secrets s)
    {
        string tmp = path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(tmp, Protect(JsonSerializer.SerializeToUtf8Bytes(s)));
            // The write goes to .tmp and is then moved over the old file. A failed write leaves
            // the previous file whole, not truncated.
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            log.Error($"saving {path}, the change holds for this run only", ex);
        }
    }

    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}

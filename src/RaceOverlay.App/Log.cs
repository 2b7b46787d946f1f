using System.Globalization;

namespace RaceOverlay.App;

// one file a day, files older than a week deleted at start; several threads write, so the append is
// serialized and its failures, a file locked by another program above all, are swallowed
public sealed class Log
{
    public string Dir { get; }
    readonly object gate = new();

    public Log(string dataDir)
    {
        Dir = Path.Combine(dataDir, "logs");
        try
        {
            Directory.CreateDirectory(Dir);
            var cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (string file in Directory.EnumerateFiles(Dir, "*.log"))
            {
                // Both sides are UTC, so a time zone or daylight-saving change does not move the
                // seven-day cutoff.
                if (File.GetLastWriteTimeUtc(file) < cutoff) { File.Delete(file); }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Write(string message)
    {
        // Read once so the line's timestamp and the day file it lands in always agree, even for a
        // write at midnight.
        var now = DateTime.Now;
        string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            + " [" + (Thread.CurrentThread.Name ?? "thread " + Environment.CurrentManagedThreadId) + "] "
            + message + Environment.NewLine;
        lock (gate)
        { try { File.AppendAllText(PathFor(now), line); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }

    public void Error(string what, Exception? ex)
    {
        // A null exception concatenates as empty, leaving just "what: ".
        Write(what + ": " + ex);
    }

    public string PathFor(DateTime day) => Path.Combine(Dir, "alvito-" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
}

namespace RaceOverlay.Paints;

// Where paints come from: the list of files for a session's drivers (the form of PaintSession.Form), and each file.
public interface IPaintServer
{
    /// <summary>
    /// The form names the drivers asked about; a failure arrives as an exception, not as an empty
    /// list.
    /// </summary>
    Task<List<PaintFile>> ListAsync(IEnumerable<KeyValuePair<string, string>> form, CancellationToken token);

    /// <summary>
    /// Copies the file's body into target, which stays the caller's to own and dispose.
    /// </summary>
    Task DownloadAsync(Uri url, Stream target, CancellationToken token);
}

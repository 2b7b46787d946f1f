namespace RaceOverlay.Telemetry;

internal sealed class RecordingOptions(bool downloads, HttpClient? http = null, string? server = null)
{
}

internal static class RecordingFolders
{
    public static string DefaultFolder => "";
}

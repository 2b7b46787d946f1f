namespace Resources;

/// <summary>The texts of the Garage 61 lap import, shown in the settings window's reference page.</summary>
internal static class R
{
    public static string IngestNoLiveSession => "Join a session first: the lap is kept for the car and track you drive.";
    public static string IngestTooLarge => "The file is too large for one lap.";
    public static string IngestReadFailed => "The file could not be read.";
    /// <summary>
    /// The column names are shown to the user exactly as written.
    /// </summary>
    public static string IngestNoHeader => "This is not a lap export: it needs the columns LapDistPct, Speed, Brake and Throttle.";
    public static string IngestNoLap => "The file holds no whole lap from the line.";
    /// <summary>{0} the lap's length, {1} the track's, in km.</summary>
    public static string IngestTrackWrong => "The lap is {0:0.00} km, the track {1:0.00} km: it is from another track.";
    public static string IngestWriteFailed => "The lap could not be saved.";
    /// <summary>{0} the driver named in the file.</summary>
    public static string IngestUploadedAs => "Imported the lap of {0}, ";
    public static string IngestUploaded => "Imported the lap, ";
    /// <summary>
    /// This is the closing full stop for the two "Imported" openings above.
    /// </summary>
    public static string IngestDone => ".";
    public static string IngestFailed => "failed";
    // Digits only: the settings keep a stamp of at most 32 digits, as the remove path writes it.
    public static string IngestUploadedTimeFormat => "yyyyMMddHHmmssfff";
}

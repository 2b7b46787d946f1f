namespace PedalOverlay;

/// <summary>Captions of the lap-times and lap-history widgets.</summary>
internal static class Strings
{
    public const string LapTimesTables = "LAP HISTORY";
    public const string LapTimesColumn = "LAP TIMES";
    public const string LapColumn = "LAP";
    public static string TimeHeader => Localization.Labels.WR();
    public const string ToBest = "TO BEST";
    public const string Fuel = "FUEL";
    public const string LastInvalid = "Last (invalid)";
    public const string PredLabel = "Predicted";
}

/// <summary>The widgets' UI font, the shared captions and where the embedded images are.</summary>
internal static class AppStrings
{
    /// <summary>
    /// Read from the labels on each access.
    /// </summary>
    public static string FontUI => Localization.Labels.SQ();
    public const string BestLabel = "Best";
    public const string LastLabel = "Last";
    // Embedded resource names are the assembly name, then the folder path with dots.
    public const string AssetsDir = "RaceOverlay.Assets.";
    /// <summary>
    /// Read from the labels on each access.
    /// </summary>
    public static string PngExt => Localization.Labels.FlagResourceSuffix();
}

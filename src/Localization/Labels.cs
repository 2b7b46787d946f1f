namespace Localization;

/// <summary>
/// The program's string table: every literal the code reads through it, from the words shown to a
/// user to the keys of iRacing's session yaml and telemetry, whose values must stay iRacing's own.
/// </summary>
internal static class Labels
{
    // --- telemetry files and shared memory ---------------------------------------------------
    public static string FileInvalidHeader => "The file's header is invalid: ";
    public static string FileTruncatedHeader => "The file is shorter than its header.";
    public static string FileTruncatedRow => "The file ends inside a row.";
    public static string NoDataRows => "The file holds no rows.";
    public static string NotARecording => "This is not a recording.";
    public static string RecordingBrokenRow => "a row does not match its layout";
    public static string RecordingCorrupt => "The recording is damaged.";
    public static string RecordingCutOff => "The recording is cut off.";
    public static string RecordingLayoutMismatch => "the layout's size does not match its variable count";
    public static string RecordingLayoutTooShort => "the layout is too short";
    public static string RecordingBrokenAt(string reason) => "The recording is damaged: " + reason + ".";
    public static string Xz() => "Telemetry could not be read: ";
    public static string ah() => "Could not open ";
    public static string xC() => ": another program holds it.";
    public static string xc() => "Playback stopped: ";
    public static string dD() => "The variable ";
    public static string dd() => " runs past the row of ";
    public static string dE() => " bytes.";
    public static string de() => "The variable headers are not whole entries.";
    public static string dF() => "index";
    public static string df() => "The index is outside the variable's count.";
    public static string dG() => "v";
    public static string dg() => "The variable lies outside the row.";
    public static string dH() => "bad tick rate ";
    public static string dh() => "bad buffer count ";
    public static string dI() => "bad buffer length ";
    public static string di() => "the variable headers lie outside the data";
    public static string dJ() => "the session info lies outside the data";
    public static string dj() => "buffer ";
    public static string dK() => " lies outside the data";
    public static string xA() => "The telemetry map is smaller than its header.";
    public static string xa() => "The telemetry map could not be opened: ";
    public static string xB() => "The sim stopped sending telemetry.";
    public static string xb() => "The session info lies outside the telemetry map.";

    // --- iRacing's session yaml and telemetry names --------------------------------------------
    public static string kI() => "CarIdx";
    public static string p() => "SessionTime";
    public static string xD() => "SessionType";
    public static string xd() => "SessionName";
    public static string xE() => "SessionLaps";
    public static string xe() => "SessionTrackRubberState";
    public static string xF() => "ResultsPositions";
    public static string xf() => "FastestTime";
    public static string xG() => "LastTime";
    public static string xg() => "Position";
    public static string xH() => "LapsComplete";
    public static string uI() => "ClassPosition";
    public static string xh() => "ReasonOutId";
    public static string xI() => "UserName";
    public static string xi() => "TeamName";
    public static string wA() => "CarNumber";
    public static string xJ() => "CarScreenName";
    public static string xj() => "CarClassID";
    public static string xK() => "IRating";
    public static string xk() => "LicString";
    public static string xL() => "FlairName";
    public static string xl() => "CarScreenNameShort";
    public static string xM() => "CarClassShortName";
    public static string xm() => "CarClassColor";
    public static string xN() => "CarClassEstLapTime";
    public static string xn() => "LicColor";
    public static string rg() => "CarIsPaceCar";
    public static string rH() => "IsSpectator";
    public static string xO() => "TireIndex";
    public static string xo() => "TireCompoundType";
    public static string xP() => "SectorNum";
    public static string xp() => "SectorStartPct";
}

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

    // --- paints, licence, updates ------------------------------------------------------------
    public static string c() => "";
    public static string Kw() => "iRacing";
    public static string Rx() => "paint";
    public static string RY() => "Trading Paints";
    public static string ye() => "paints";
    public static string SN() => "paints: the download record could not be read, starting afresh: ";
    public static string Sn() => "paints: the download record could not be saved: ";
    public static string ek() => ".tmp";
    public static string yF() => "paints: the paint server answers again";
    public static string Yy() => "paints: a pass failed (";
    public static string yf() => "the paint folder could not be written";
    public static string yg() => "the paint server could not be reached";
    public static string yG() => "the answer could not be read";
    public static string RZ() => "): ";
    public static string rC() => ": ";
    public static string rb() => "paints: texture reload of car ";
    public static string Ry() => "paints: could not delete ";
    public static string rD() => "paints: could not clean the paint folder: ";
    // Only the part files this app leaves while it downloads; never a paint of the user's.
    public static string rc() => "*.trofeo-download";
    public static string rd() => @"\.trofeo-download$";
    public static string XA() => "PolarOrganizationId";
    public static string Xa() => "PolarApi";
    public static string XB() => "https://api.polar.sh";
    public static string XE() => "key ";
    public static string Xe() => ", activation ";
    public static string BK() => "none";
    public static string XF() => ", last checked ";
    public static string Xf() => "yyyy-MM-dd HH:mm";
    public static string aQ() => ".";
    public static string Xj() => "Enter the licence key from your purchase email.";
    public static string XP() => "start";
    public static string Xp() => "licence check still running: the overlays start on the saved licence";
    public static string zc() => "check";
    public static string Zy() => "Enter a key first.";
    public static string ZZ() => "check of the entered key";
    public static string Zz() => "licence activation of ";
    public static string zA() => "This key is already active on as many PCs as it allows. Remove it from one of them first.";
    public static string za() => "That key was not found. Check it and try again.";
    public static string zB() => "That key is not valid.";
    public static string zC() => "activation";
    public static string zb() => "The licence server could not be reached. Check your internet connection and try again.";
    public static string zD() => "licence removal of ";
    public static string zd() => " failed: the licence stays on this PC";
    public static string zE() => "licence removed from this PC: ";
    public static string XQ() => "Your licence stopped: ";
    public static string Xq() => " The overlays run until the app quits.";
    public static string XR() => "licence ";
    public static string Xr() => ", key ";
    public static string XS() => ", server: ";
    public static string Xs() => ", expires ";
    public static string XT() => "yyyy-MM-dd";
    public static string aP() => ", ";
    public static string Xt() => " days of grace left";
}

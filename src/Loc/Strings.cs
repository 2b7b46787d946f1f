namespace Loc;

/// <summary>The command line's words that are not the string table's: how it joins and marks what it prints.</summary>
internal static class Strings
{
    // Joins the parts of the weather line.
    public const string CliOff = ", ";

    // Follows a temperature in the weather line.
    public const string CliAuto = "°C";

    // A secret too short to show any of.
    public const string CliMasked = "**";
}

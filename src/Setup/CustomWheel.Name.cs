namespace RaceOverlay.App;

// The names a custom wheel picture is stored under. Kept apart from the rest of WheelPicture
// (CustomWheel.cs), which decodes pictures through WIC, so the settings can check a stored name
// without it.
static partial class WheelPicture
{
    public const string Prefix = "custom-";

    public static bool IsName(string? name) =>
        name != null && name.Length == Prefix.Length + 17 + ".png".Length &&
        name.StartsWith(Prefix, StringComparison.Ordinal) &&
        name.EndsWith(".png", StringComparison.Ordinal) &&
        name.AsSpan(Prefix.Length, 17).IndexOfAnyExceptInRange('0', '9') < 0;
}

using M = System.Windows.Media;
using W = System.Windows;

namespace RaceOverlay.App {
// The theme's colors as numbers, each token with a dark and a light value.
internal static class Palette {
public static IEnumerable<string> Names => Tokens.Keys;
/// <summary>
/// Only the exact string "Light" picks the light values; anything else, null included, gives dark.
/// </summary>
public static bool IsLight(string theme) => theme == "Light";
/// <summary>
/// An unknown token throws KeyNotFoundException.
/// </summary>
public static M.Color Get(string token, bool light)
    => Argb(light ? Tokens[token].Light : Tokens[token].Dark);
// The dark value: the splash shows before the settings, and so the theme, are read; dark is the default theme.
public static M.Color Get(string token) => Get(token, false);
// Alpha comes first so Color.FromArgb can take it.
static M.Color Argb(uint argb) => M.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
// One frozen brush per token, keyed by the token's name.
public static W.ResourceDictionary Brushes(bool light) {
    var d = new W.ResourceDictionary();
    foreach (var token in Tokens.Keys) {
        var brush = new M.SolidColorBrush(Get(token, light));
        // A frozen brush can no longer change, so it can be shared, including across threads.
        brush.Freeze();
        d[token] = brush;
    }
    return d;
}
/// <summary>
/// Values are 0xAARRGGBB. AccentSoft is translucent and the dark SegmentChipBorder is fully
/// transparent. A token added here appears in Names and in every Brushes dictionary.
/// </summary>
static readonly Dictionary<string, (uint Dark, uint Light)> Tokens = new() {
    ["Chrome"] = (0xFF232326, 0xFFF5F5F7),
    ["Panel"] = (0xFF161618, 0xFFF2F2F7),
    ["CardFill"] = (0xFF232326, 0xFFFFFFFF),
    ["Surface"] = (0xFF2C2C30, 0xFFFFFFFF),
    ["SurfaceHover"] = (0xFF3E3E44, 0xFFECECF1),
    ["SurfacePressed"] = (0xFF3D3D42, 0xFFE9E9EE),
    ["NavHover"] = (0xFF2E2E32, 0xFFE8E8ED),
    ["Border"] = (0xFF2F2F33, 0xFFE3E3E8),
    ["Separator"] = (0xFF38383C, 0xFFDCDCE1),
    ["BorderStrong"] = (0xFF4A4A50, 0xFFC7C7CC),
    ["TextPrimary"] = (0xFFF5F5F7, 0xFF1D1D1F),
    ["TextSecondary"] = (0xFFAEAEB4, 0xFF5F5F66),
    ["TextTertiary"] = (0xFF9C9CA3, 0xFF6C6C72),
    ["Accent"] = (0xFF5B4FE5, 0xFF5B4FE5),
    ["AccentHover"] = (0xFF6358EC, 0xFF5146DB),
    ["AccentPressed"] = (0xFF5045D4, 0xFF483DC9),
    ["AccentText"] = (0xFFC9C4FF, 0xFF4A3FD6),
    ["AccentSoft"] = (0x387C71FF, 0x1F5B4FE5),
    ["OnAccent"] = (0xFFFFFFFF, 0xFFFFFFFF),
    ["Mark"] = (0xFF8B82FF, 0xFF5B4FE5),
    ["SwitchOn"] = (0xFFE8E8ED, 0xFF1D1D1F),
    ["KnobOn"] = (0xFF232326, 0xFFFFFFFF),
    ["SliderOn"] = (0xFFAEAEB4, 0xFF5F5F66),
    ["Success"] = (0xFF34D399, 0xFF059669),
    ["Warning"] = (0xFFFBBF24, 0xFFD97706),
    ["Danger"] = (0xFFF87171, 0xFFDC2626),
    ["FocusRing"] = (0xFF9C93FF, 0xFF5B4FE5),
    ["SegmentTrack"] = (0xFF38383C, 0xFFE9E9EE),
    ["ControlHover"] = (0xFF404045, 0xFFE0E0E5),
    ["ControlOutline"] = (0xFF7C7C83, 0xFF8E8E93),
    ["SegmentChip"] = (0xFF5A5A5F, 0xFFFFFFFF),
    ["SegmentChipBorder"] = (0x00000000, 0xFFD1D1D6),
};
}
}

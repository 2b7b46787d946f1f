/*
 * Writes the theme's colors into a window's frame through DWM attributes: the immersive dark-mode
 * flag, plus the caption, caption-text and border colors taken from the Palette tokens Chrome,
 * TextPrimary and Border. It then sets a theme attribute through uxtheme. TitleBar is the entry
 * point; it takes the window handle and the light flag, and no call's result is checked.
 */
using System.Runtime.InteropServices;

using M = System.Windows.Media;
using W = System.Windows;

namespace RaceOverlay.App {
// Colors a window's title bar, caption text and border to match the theme.
internal static class Dwm {
public const int
    UseImmersiveDarkMode = 20,
    WindowCornerPreference = 33,
    BorderColor = 34,
    CaptionColor = 35,
    TextColor = 36,
    CornerRound = 2;
struct WTA_OPTIONS { public uint Flags, Mask; }

[DllImport("dwmapi.dll")]
private static extern int DwmSetWindowAttribute(
    nint hwnd, int attribute, ref int value, int size);
[DllImport("uxtheme.dll")]
private static extern int SetWindowThemeAttribute(
    nint hwnd, int type, ref WTA_OPTIONS options, int size);

/// <summary>
/// True only when DwmSetWindowAttribute returns 0, its success code.
/// </summary>
public static bool Set(nint hwnd, int attribute, int value)
    => DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int)) == 0;
/// <summary>
/// Win32 color order is blue, green, red from high to low byte, with alpha dropped; for example R
/// 0x23, G 0x23, B 0x26 gives 0x262323.
/// </summary>
public static int ColorRef(M.Color c) => c.R | (c.G << 8) | (c.B << 16);

public static void TitleBar(nint hwnd, bool light) {
    Set(hwnd, UseImmersiveDarkMode, light ? 0 : 1);
    Set(hwnd, CaptionColor, ColorRef(Palette.Get("Chrome", light)));
    Set(hwnd, TextColor, ColorRef(Palette.Get("TextPrimary", light)));
    Set(hwnd, BorderColor, ColorRef(Palette.Get("Border", light)));
    var o = new WTA_OPTIONS { Flags = 3, Mask = 3 };
    SetWindowThemeAttribute(hwnd, 1, ref o, Marshal.SizeOf<WTA_OPTIONS>());
}
}
}

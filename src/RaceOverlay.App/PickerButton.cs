using System.Windows;
using System.Windows.Controls.Primitives;

namespace RaceOverlay.App;

// A toggle that opens a picker; Custom marks a value the user chose rather than the default.
public sealed class PickerButton : ToggleButton
{
    /// <summary>
    /// Registered without metadata, so Custom starts as false, the type's default.
    /// </summary>
    public static readonly DependencyProperty CustomProperty =
        DependencyProperty.Register("Custom", typeof(bool), typeof(PickerButton));

    public bool Custom
    {
        get => (bool)GetValue(CustomProperty);
        set => SetValue(CustomProperty, value);
    }
}

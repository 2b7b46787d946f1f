using System.Windows;
using System.Windows.Controls;

namespace RaceOverlay.App;

// Two children: a label and a control, the control right-aligned beside
// it. When CanStack is set and the label does not fit beside the control,
// the control goes under the label instead.
public sealed class SettingRow : Panel
{
    const double Gap = 16;  // 1rem between label and control
    const double Under = 8; // 0.5rem above the stacked control
    bool stacked;

    public bool CanStack { get; init; }

    // Whether the last measure put the control under the label.
    internal bool Stacked => stacked;

    protected override Size MeasureOverride(Size available)
    {
        var label = InternalChildren[0];
        var control = InternalChildren[1];
        control.Measure(new(double.PositiveInfinity, double.PositiveInfinity));

        // Room for the label beside the control, floored at 0. For example, 300 available minus
        // the 16 gap minus a 120 control leaves 164.
        var room = Math.Max(0, available.Width - Gap - control.DesiredSize.Width);
        // The first unconstrained measure gives the label's natural width for the fit test. The
        // second measure then wraps it to the width it will really get.
        label.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        // Without CanStack the label is squeezed into the room beside the control, however small
        // that is.
        stacked = CanStack && label.DesiredSize.Width > room;
        label.Measure(new(stacked ? available.Width : room, double.PositiveInfinity));

        var l = label.DesiredSize;
        var c = control.DesiredSize;
        return stacked ? new(Math.Max(l.Width, c.Width), l.Height + Under + c.Height)
                       : new(l.Width + Gap + c.Width, Math.Max(l.Height, c.Height));
    }

    protected override Size ArrangeOverride(Size final)
    {
        var label = InternalChildren[0];
        var control = InternalChildren[1];
        var l = label.DesiredSize;
        var c = control.DesiredSize;

        // This reuses the decision from the last measure, so arrange depends on measure having run
        // first.
        if (stacked) {
            label.Arrange(new(0, 0, final.Width, l.Height));
            control.Arrange(new(0, l.Height + Under, c.Width, c.Height));
        } else {
            label.Arrange(new(0, (final.Height - l.Height) / 2,
                              Math.Max(0, final.Width - Gap - c.Width), l.Height));
            control.Arrange(new(final.Width - c.Width, (final.Height - c.Height) / 2,
                                c.Width, c.Height));
        }

        return final;
    }
}

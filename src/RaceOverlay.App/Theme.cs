using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace RaceOverlay.App;

public partial class Theme : ResourceDictionary
{
    public Theme() => InitializeComponent();
}

// Reduced motion = 0 ms: the duration is replaced outright when motion is
// off.
[MarkupExtensionReturnType(typeof(Duration))]
public sealed class Motion : MarkupExtension
{
    public Motion(int ms) => this.ms = ms;

    // true = motion on, false = off, null = follow the OS setting.
    static bool? forced;

    public static bool Enabled
    {
        // Once set, the forced value wins for good. The bool setter cannot restore the null that
        // follows the OS setting.
        get => forced ?? SystemParameters.ClientAreaAnimation;
        set => forced = value;
    }

    public static Duration Of(int ms) =>
        new(TimeSpan.FromMilliseconds(Enabled ? ms : 0));

    readonly int ms;

    /// <summary>
    /// The duration is fixed when the markup is loaded, so changing Enabled afterwards leaves
    /// durations already provided unchanged.
    /// </summary>
    public override object ProvideValue(IServiceProvider services) => Of(ms);

    // Animates a double property from `from` to its current value.
    public static void From(System.Windows.Media.Animation.IAnimatable target,
        DependencyProperty property, double from, int ms, EasingMode easing = EasingMode.EaseOut,
        Action? done = null)
    {
        // Motion off: no animation at all. Clearing it lets the value
        // land on the target.
        if (!Enabled) {
            // A null animation removes any running one, so the current value shows at once without
            // the from value.
            target.BeginAnimation(property, null);
            return;
        }

        // FillBehavior.Stop: once finished the animation lets go of the
        // property, so later local values take effect.
        var animation = new DoubleAnimation {
            From = from,
            Duration = Of(ms),
            FillBehavior = FillBehavior.Stop,
            EasingFunction = new CubicEase { EasingMode = easing },
        };

        // The handler is attached before BeginAnimation, so it belongs to the animation that
        // actually runs.
        if (done is not null) animation.Completed += (_, _) => done();

        target.BeginAnimation(property, animation);
    }
}

// OnToggle does nothing: a click does not change IsChecked, only code
// setting it does.
public sealed class StateButton : ToggleButton
{
    protected override void OnToggle() { }
}

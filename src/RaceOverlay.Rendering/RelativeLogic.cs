/*
 * Gathers the relative overlay's display settings into one immutable value. Create fills it from a
 * RelativeOptions plus the supplied view, formats, readouts and bar. The computed properties then
 * combine those toggles with the view's data and the readout slots to decide what actually gets
 * drawn.
 */
using LapTiming;
using RaceOverlay.App;
using TwitchAuth;

namespace RaceOverlay.Rendering
{
    /// <summary>
    /// The defaults apply only when the struct is constructed directly, because Create passes every
    /// one of the eighteen members from its arguments.
    /// </summary>
    internal readonly record struct OverlayOptions(
        TimingBoard View = default,
        bool Flags = false,
        bool Licence = true,
        bool IRating = true,
        bool Trend = true,
        bool TopBar = true,
        bool BottomBar = true,
        DisplayFormat Formats = default,
        bool Tyre = true,
        bool TeamDriver = true,
        OverlayReadouts? Top = null,
        OverlayReadouts? Bottom = null,
        RaceStats Bar = default,
        bool Logos = false,
        bool Box = false,
        bool TeamName = true,
        int NameWidth = 142,
        bool HighlightFade = false)
    {
        public static OverlayOptions Create(
            in TimingBoard view,
            RelativeOptions options,
            DisplayFormat formats,
            OverlayReadouts? top = null,
            OverlayReadouts? bottom = null,
            RaceStats bar = default,
            bool highlightFade = false)
        {
            return new OverlayOptions(
                view,
                options.Flags,
                options.Licence,
                options.IRating,
                options.Trend,
                options.TopBar,
                options.BottomBar,
                formats,
                options.Tyres,
                options.TeamDriver,
                OverlayReadouts.Difference(top ?? OverlayReadouts.FromRelativeTop(options), OverlayReadouts.TrackPreset),
                OverlayReadouts.Difference(bottom ?? OverlayReadouts.FromRelativeBottom(options), OverlayReadouts.LapsPreset),
                bar,
                options.Logos,
                options.Box,
                options.TeamName,
                options.NameWidth,
                highlightFade);
        }

        /// <summary>
        /// The tyre column needs both the toggle and a view that reports tyre data.
        /// </summary>
        public bool ShowTyre => Tyre && View.HasTyres;
        /// <summary>
        /// A null Top falls back to the track preset, just as a null Bottom falls back to the laps
        /// preset.
        /// </summary>
        public OverlayReadouts TopSlots => Top ?? OverlayReadouts.TrackPreset;
        public OverlayReadouts BottomSlots => Bottom ?? OverlayReadouts.LapsPreset;
        /// <summary>
        /// A bar is drawn only when its toggle is on and its resolved slots report Any.
        /// </summary>
        public bool TopShown => TopBar && TopSlots.Any;
        public bool BottomShown => BottomBar && BottomSlots.Any;
    }
}

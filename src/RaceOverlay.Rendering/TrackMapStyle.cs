/*
 * Pairs a race snapshot with the map's drawing options. Create turns option text into values by
 * matching it against the current localized labels, and IsSameLayout compares only the inputs that
 * shape the static map layer.
 */
using LapTiming;
using RaceOverlay.App;
using RaceOverlay.Overlay;

namespace RaceOverlay.Rendering
{
    /// <summary>How a track map is drawn: the snapshot plus the options that shape it.</summary>
    internal readonly record struct TrackMapStyle(
        RaceSnapshot2 View,
        DotLabel Labels = DotLabel.None,
        float DotSize = 1f,
        bool Legend = true,
        int Rotate = 0,
        float LineWidth = 6f,
        bool Warn = true,
        bool Sectors = true,
        bool Corners = true)
    {
        /// <summary>
        /// Marker for automatic rotation; -1 cannot clash with the fixed angles 0, 90, 180 and 270
        /// that ParseRotation returns.
        /// </summary>
        public const int AutoRotate = -1;

        /// <summary>
        /// LineWidth comes from options.Line through SizeForLabelKind, and DotSize is narrowed to
        /// float.
        /// </summary>
        public static TrackMapStyle Create(in RaceSnapshot2 view, TrackMapOptions options) =>
            new TrackMapStyle(view, ParseDotLabel(options.Labels), (float)options.DotSize, options.Legend,
                ParseRotation(options.Rotate), TrackOverlayRenderer.SizeForLabelKind(options.Line),
                options.OffTrackWarning, options.SectorLines, options.CornerNames);

        static int ParseRotation(string rotate)
        {
            // Matching is exact string equality, so any text that equals none of these labels,
            // null included, gives 0.
            if (rotate == Localization.Labels.RotateAuto()) return AutoRotate;
            if (rotate == Localization.Labels.Rotate90()) return 90;
            if (rotate == Localization.Labels.Rotate180()) return 180;
            if (rotate == Localization.Labels.Rotate270()) return 270;
            return 0;
        }

        static DotLabel ParseDotLabel(string label)
        {
            // Unmatched text gives DotLabel.None, the same as the record's default.
            if (label == Localization.Labels.DotLabelNumber()) return DotLabel.CarNumber;
            if (label == Localization.Labels.DotLabelPosition()) return DotLabel.ClassPosition;
            return DotLabel.None;
        }

        /// <summary>True when both styles draw the same static map layer.</summary>
        public bool IsSameLayout(in TrackMapStyle other)
        {
            RaceSnapshot2 a = View, b = other.View;
            // Shape is compared by reference, not by content; Labels, DotSize and Warn are left
            // out.
            return ReferenceEquals(a.Shape, b.Shape) && a.Learning == b.Learning && a.Classes == b.Classes
                && a.Levels == b.Levels && a.Source == b.Source && Legend == other.Legend
                && Rotate == other.Rotate && LineWidth == other.LineWidth && Sectors == other.Sectors
                && Corners == other.Corners && a.Corners == b.Corners
                && a.Sector1End == b.Sector1End && a.Sector2End == b.Sector2End;
        }
    }
}

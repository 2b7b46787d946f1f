/*
 * Describes one display by its id, screen area, DPI and primary flag. Label and Where format the
 * area with the invariant culture, so the digits do not change with the user's locale.
 */
using System.Globalization;
using Localization;

namespace PedalOverlay
{
    internal sealed record MonitorInfo(string Id, ScreenRect Area, uint Dpi, bool Primary)
    {
        public string Where => DescribeArea(Area);

        public string Label => string.Create(CultureInfo.InvariantCulture, $"{Area.Width}{Labels.sp()}{Area.Height}");

        internal static string DescribeArea(ScreenRect area)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{area.Width}{Labels.bC()}{area.Height}{Labels.FG()}{area.X}{Labels.mO()}{area.Y}");
        }
    }
}

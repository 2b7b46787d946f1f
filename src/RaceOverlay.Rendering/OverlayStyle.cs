namespace RaceOverlay.Rendering;

/// <summary>The backing a widget's panels are drawn on: the two styles a <see cref="App.Look"/> names.</summary>
public enum OverlayStyle
{
    /// <summary>
    /// Glass is member 0, so a default OverlayStyle is Glass.
    /// </summary>
    Glass,
    Dark,
}

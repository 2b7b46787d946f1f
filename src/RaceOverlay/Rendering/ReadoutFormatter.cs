namespace RaceOverlay.Rendering;

/// <summary>The info bars' readouts as the settings name them.</summary>
internal static class ReadoutFormatter
{
    /// <summary>The words a settings file may give a readout slot.</summary>
    public static readonly string[] ReadoutNames = Enum.GetNames<Readout>();
}

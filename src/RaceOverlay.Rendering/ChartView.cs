namespace RaceOverlay.Rendering;

/// <summary>What a <see cref="ChartWindow"/> plots.</summary>
internal enum ChartView { Fuel }

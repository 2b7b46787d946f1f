namespace PedalOverlay;

/// <summary>
/// A car's shift lights in rpm: the first segment lights at <see cref="First"/>, the strip fills up to
/// <see cref="Blink"/> where it flashes; segments lit past <see cref="Green"/>, <see cref="Amber"/> and <see cref="Red"/>
/// take those colours (0 blue, 1 green, 2 amber, 3 red).
/// </summary>
internal readonly record struct ShiftLights(float First, float Green, float Amber, float Red, float Blink)
{
    /// <summary>
    /// A Blink of zero or below turns flashing off.
    /// </summary>
    public bool IsBlinking(float rpm) => Blink > 0f && rpm >= Blink;

    /// <summary>
    /// If Blink is not above First there is no ramp: all segments light while blinking, otherwise
    /// none. With First 6000, Blink 8000 and 8 segments, 7000 rpm lights 4, and 6001 rpm already
    /// lights 1 because of the ceiling.
    /// </summary>
    public int GetLitSegments(float rpm, int segments) =>
        Blink <= First ? (IsBlinking(rpm) ? segments : 0)
        : Math.Clamp((int)MathF.Ceiling((rpm - First) / (Blink - First) * segments), 0, segments);

    // The colour band of a segment: the rpm at which it lights against the thresholds.
    public int GetSegmentState(int index, int segments)
    {
        // Segment 0 lights at First, the rest evenly towards Blink; Max(1, ...) avoids dividing by
        // zero segments.
        float at = First + (Blink - First) * index / Math.Max(1, segments);
        return at >= Red ? 3 : at >= Amber ? 2 : at >= Green ? 1 : 0;
    }
}

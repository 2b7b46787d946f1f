using System;

namespace App.Fuel.Projection;

/// <summary>One frame of the driver's inputs at a moment of session time.</summary>
internal readonly record struct InputFrame(double Time, float Throttle, float Brake, float Clutch, float Steering, float SteeringMax,
    int Gear, bool Abs, bool Tc = false, float Speed = float.NaN, float LapDist = float.NaN)
{
    /// <summary>
    /// Marks a frame with no gear reading; Empty carries it.
    /// </summary>
    public const int NoGear = int.MinValue;

    /// <summary>
    /// Fallback full lock when SteeringMax is not positive, so a Steering of Pi/2 with no maximum
    /// gives a share of 0.5.
    /// </summary>
    public const float Pi = 3.1415927f;

    /// <summary>The steering angle as a share of full lock, from -1 to 1; NaN without a steering reading.</summary>
    public float SteeringShare
        => !float.IsNaN(Steering) ? Math.Clamp(Steering / (SteeringMax > 0f ? SteeringMax : Pi), -1f, 1f) : float.NaN;

    /// <summary>
    /// Every reading is NaN. TelemetryBuffer.Newest returns this frame when the buffer holds none.
    /// </summary>
    public static readonly InputFrame Empty = new(double.NaN, float.NaN, float.NaN, float.NaN, float.NaN, float.NaN, NoGear, false, false, float.NaN, float.NaN);

    public static readonly InputFrame ExampleFrame = new(100d, 0.18f, 0.72f, 1f, 0.55850536f, 4.712389f, 3, true, true, 32.77778f, 0.62f);
}

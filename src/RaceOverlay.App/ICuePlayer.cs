using RaceOverlay.Race;

namespace RaceOverlay.App;

/// <summary>Plays the brake cues: the sound card in the app, a recorder in the cue export.</summary>
internal interface ICuePlayer
{
    /// <summary>
    /// CueSound ignores the default Cue.
    /// </summary>
    void Play(Cue cue);

    /// <summary>
    /// CueSound clamps this to 0 to 1 and takes a non-finite value as 0.
    /// </summary>
    double Volume { set; }

    /// <summary>The sounds of the countdown beeps and of the braking point, by their names in <see cref="ReferenceOptions.Sounds"/>.</summary>
    void Sounds(string beep, string brake);
}

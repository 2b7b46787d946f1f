namespace RaceOverlay.Overlay;

/// <summary>Which edge of a widget stays put when its size changes.</summary>
internal enum Keep { Start, Centre, End }

/// <summary>What the track map writes on a car dot.</summary>
internal enum DotLabel { None, CarNumber, ClassPosition }

/// <summary>The parts of the stream stats panel; the first four make up a stream's line.</summary>
[Flags]
internal enum StatsParts : byte { Logo = 1, Live = 2, Viewers = 4, Followers = 8, Problems = 16, Line = 15, All = 31 }

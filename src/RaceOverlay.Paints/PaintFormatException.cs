using System;

namespace RaceOverlay.Paints;

// The server's answer isn't in the expected format: not XML, or an unexpected root. A failure to parse, as opposed to an answer without paints.

public sealed class PaintFormatException(string message, Exception? inner = null) : Exception(message, inner);

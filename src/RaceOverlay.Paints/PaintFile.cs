using System;

namespace RaceOverlay.Paints;

// One paint file the server offers: its name, download address, owner, team, target folder, size and content type.

public sealed record PaintFile(
    string Id,
    Uri Url,
    long UserId,
    long TeamId,
    string Directory,
    long Size,
    string Type
);

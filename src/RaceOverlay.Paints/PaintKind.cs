namespace RaceOverlay.Paints;

// What the paint downloader is doing, for the status line (PaintStatus.Text).
public enum PaintKind { Off, Waiting, OfficialApp, Working, Done, Unreachable, DiskProblem, Failed }

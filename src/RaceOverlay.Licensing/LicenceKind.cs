namespace RaceOverlay.Licensing;

// Where the licence stands on this PC. Licensed, Trial and OfflineGrace run the overlays; the others block them with a reason.
public enum LicenceKind { NeedsKey, Licensed, Trial, OfflineGrace, Expired, Revoked, CheckNeeded }

/*
 * Describes a licence kind with an optional reason, days left and expiry; Runs is true only for
 * Licensed, Trial and OfflineGrace.
 */
namespace RaceOverlay.Licensing
{
    using RaceOverlay;
    using System;

    public sealed record LicenceState(LicenceKind Kind, String Reason = "",
        Int32 DaysLeft = 0, DateTime? ExpiresUtc = null)
    {
        public Boolean Runs => Kind == LicenceKind.Licensed || Kind == LicenceKind.Trial || Kind == LicenceKind.OfflineGrace;
    }
}

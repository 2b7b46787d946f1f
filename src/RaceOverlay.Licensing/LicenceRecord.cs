/*
 * Holds a stored licence record (key, activation id, last successful check, optional expiry and
 * latest time seen) and a pairing of a PolarOutcome with an optional expiry.
 */
namespace RaceOverlay.Licensing
{
    using RaceOverlay;
    using RaceOverlay.Rendering;
    using System;

    public sealed record LicenceRecord(String Key, String ActivationId, DateTime LastOkUtc,
        DateTime? ExpiresAtUtc, DateTime MaxSeenUtc)
    {
        /// <summary>
        /// Builds the text from labels with the key masked by LicenceService.MaskKey; a null
        /// ActivationId is replaced by a label.
        /// </summary>
        public override String ToString() =>
            Localization.Labels.XE() + LicenceService.MaskKey(Key) + Localization.Labels.Xe() + (ActivationId ?? Localization.Labels.BK()) + Localization.Labels.XF() +
            LastOkUtc.ToString(Localization.Labels.Xf()) + Localization.Labels.aQ();
    }

    public sealed record PolarAnswer(PolarOutcome Outcome, DateTime? ExpiresUtc = null);
}

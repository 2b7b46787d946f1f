using RaceOverlay.App;
using RaceOverlay.Licensing;
using Labels = Localization.Labels;

namespace RaceOverlay.Rendering;

/// <summary>Holds the saved licence record and the current state. It evaluates offline at launch and handles Polar activation, revalidation and deactivation, one operation at a time.</summary>
internal sealed class LicenceManager
{
    private readonly string dataDir;   // where the licence record is saved
    private readonly PolarApiClient client;   // activates, checks and deactivates keys at Polar
    private readonly Log log;   // may be null; gets outcome lines
    private readonly Func<DateTime> utc;   // PC clock; injectable
    private readonly Func<TimeSpan> uptime;   // time since boot; injectable
    private LicenceRecord record;   // mirror of the saved record; Volatile so the properties read it off-thread
    private LicenceState state;   // latest result; read off-thread by Volatile, raised as Changed
    private TimeSpan lastUptime;   // reading at prior sample; uptime grown since then pushes MaxSeenUtc forward
    private volatile bool unlocked;   // set once a running state was accepted; stays set
    private Action<LicenceState> changed;   // raised only on real state change
    private bool expiryNoticeShown;   // the expiry notice is given once per run
    private readonly SemaphoreSlim gate = new(1, 1);   // one record operation at a time

    /// <summary>Reads the file at once and evaluates it offline, so State is set before the constructor returns.</summary>
    public LicenceManager(string dataDir, PolarApiClient polar, Log log = null, Func<DateTime> utc = null,
        Func<TimeSpan> uptime = null)
    {
        this.dataDir = dataDir;
        this.client = polar;
        this.log = log;
        this.utc = utc ?? (static () => DateTime.UtcNow);
        this.uptime = uptime ?? (static () => TimeSpan.FromMilliseconds(Environment.TickCount64));
        // This sets the baseline, so the first Advance counts only uptime since construction.
        lastUptime = this.uptime();
        record = LicenceService.LoadRecord(dataDir, log);
        state = new LicenceState(LicenceKind.NeedsKey, Labels.Xj(), 0, null);
        // keep is false, so a running state found offline at launch does not set Unlocked. Only a
        // later check, or a check that outlasts WaitForCheck's wait, can unlock.
        Evaluate(record, new PolarAnswer(PolarOutcome.Unreachable, null), Labels.XP(), false);
    }

    public LicenceState State => Volatile.Read(ref state);

    /// <summary>True once a running state was accepted; it does not drop back.</summary>
    public bool Unlocked => unlocked;

    /// <summary>True while a licence record is held.</summary>
    public bool HasRecord => Volatile.Read(ref record) is not null;

    /// <summary>True while the record names an activation.</summary>
    public bool HasActivation => Volatile.Read(ref record)?.ActivationId is not null;

    /// <summary>The key of the held record, or null when there is none.</summary>
    public string Key => Volatile.Read(ref record)?.Key;

    public event Action<LicenceState> Changed
    {
        // Delegates are immutable, so a combined copy is built and swapped in only if no other
        // thread changed the field meanwhile. Otherwise it retries.
        add { Action<LicenceState> c; do { c = changed; } while (Interlocked.CompareExchange(ref changed, c + value, c) != c); }
        remove { Action<LicenceState> c; do { c = changed; } while (Interlocked.CompareExchange(ref changed, c - value, c) != c); }
    }

    /// <summary>Moves the record's MaxSeenUtc forward by the uptime since the last sample and saves it when it changed.</summary>
    public void RefreshRecord()
    {
        gate.Wait();
        try
        {
            LicenceRecord next = Advance(record);
            // The with-copy compares by value, so an unchanged MaxSeenUtc causes no write.
            if (next is not null && next != record)
            {
                LicenceService.SaveRecord(dataDir, next, log);
                Volatile.Write(ref record, next);
            }
        }
        finally { gate.Release(); }
    }

    // MaxSeenUtc grows by the uptime elapsed, but never lags behind the PC clock.
    private LicenceRecord Advance(LicenceRecord current)
    {
        TimeSpan now = uptime();
        TimeSpan elapsed = now - lastUptime;
        // The sample is taken even when there is no record, so uptime that passes without a record
        // is never credited later.
        lastUptime = now;
        if (current is null)
        {
            return null;
        }
        // Example: MaxSeenUtc 10:00, 5 minutes of uptime since the last sample, PC clock at 09:00
        // gives 10:05. If the clock reads 11:00, the result is 11:00. Setting the clock back never
        // moves MaxSeenUtc back.
        DateTime floor = current.MaxSeenUtc + elapsed;
        DateTime clock = utc();
        return current with { MaxSeenUtc = floor > clock ? floor : clock };
    }

    /// <summary>Revalidates and waits for it: up to <paramref name="timeout"/> while the state already runs, else without limit. A running state that outlasts the wait unlocks.</summary>
    public bool WaitForCheck(TimeSpan timeout)
    {
        bool runs = State.Runs;
        // Wait returns false only on timeout. If the state already ran and the check is still
        // pending, the run goes ahead unlocked. A check that finishes sets Unlocked through Set.
        if (!RevalidateAsync().Wait(runs ? timeout : Timeout.InfiniteTimeSpan) && State.Runs)
        {
            unlocked = true;
            log?.Write(Labels.Xp());
        }
        return unlocked;
    }

    public async Task<LicenceState> RevalidateAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // This is a plain read, since writes happen only while the gate is held.
            LicenceRecord current = record;
            PolarAnswer answer = current?.ActivationId is string id
                ? await client.CheckLicenseAsync(current.Key, id).ConfigureAwait(false)
                : new PolarAnswer(PolarOutcome.Unreachable, null);
            return Evaluate(current, answer, Labels.zc());
        }
        finally { gate.Release(); }
    }

    /// <summary>Activates <paramref name="key"/>, or checks it when the record already holds its activation. Returns null when the licence runs, else the message to show.</summary>
    public async Task<string> ActivateAsync(string key)
    {
        key = key.Trim();
        // An empty or whitespace key is rejected before taking the gate or calling Polar.
        if (key.Length == 0)
        {
            return Labels.Zy();
        }
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LicenceRecord stored = record;
            // The same key with an activation already held is only checked, so retyping it does
            // not take a second activation.
            if (stored?.ActivationId is string id && stored.Key == key)
            {
                PolarAnswer answer = await client.CheckLicenseAsync(key, id).ConfigureAwait(false);
                return BlockReason(Evaluate(stored, answer, Labels.ZZ()));
            }
            (PolarActivation outcome, string activationId) = await client.ActivateAsync(key, Environment.MachineName, PolarApiClient.Version).ConfigureAwait(false);
            log?.Write(Labels.Zz() + LicenceService.MaskKey(key) + Labels.rC() + outcome);
            switch (outcome)
            {
                case PolarActivation.Refused:
                    return Labels.zA();
                case PolarActivation.NotFound:   // no such key
                    return Labels.za();
                case PolarActivation.Invalid:
                    return Labels.zB();
                case PolarActivation.Activated:
                    DateTime seen = utc();
                    // The larger of the old MaxSeenUtc and now is kept, so reactivating does not
                    // undo a clock that was set back.
                    var fresh = new LicenceRecord(key, activationId, DateTime.MinValue, null,
                        stored is not null && stored.MaxSeenUtc > seen ? stored.MaxSeenUtc : seen);
                    // If the following check throws or fails, the record still names the
                    // activation, so it can be checked again or deactivated later.
                    LicenceService.SaveRecord(dataDir, fresh, log);   // granted: save the activation before the check
                    Volatile.Write(ref record, fresh);
                    PolarAnswer confirmed = await client.CheckLicenseAsync(key, activationId).ConfigureAwait(false);
                    return BlockReason(Evaluate(fresh, confirmed, Labels.zC()));
                default:
                    return Labels.zb();
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>Releases the activation at Polar and clears the record. Returns null when done or when there was nothing to clear, else the message to show.</summary>
    public async Task<string> DeactivateAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LicenceRecord stored = record;
            if (stored is null)
            {
                return null;
            }
            // A record without an activation is cleared locally without calling Polar.
            bool failed = stored.ActivationId is string id
                && !await client.DeactivateAsync(stored.Key, id).ConfigureAwait(false);
            // On failure the record stays, so deactivation can be retried.
            if (failed)
            {
                log?.Write(Labels.zD() + LicenceService.MaskKey(stored.Key) + Labels.zd());
                return Labels.zb();
            }
            log?.Write(Labels.zE() + LicenceService.MaskKey(stored.Key));
            LicenceService.SaveRecord(dataDir, null, log);
            Volatile.Write(ref record, null);
            Set(new LicenceState(LicenceKind.NeedsKey, Labels.Xj(), 0, null));
            return null;
        }
        finally { gate.Release(); }
    }

    /// <summary>The notice for a stopped licence with a record held, given once per run; null otherwise.</summary>
    public string BuildExpiryNotice(bool allowed)
    {
        LicenceState current = State;
        // The notice is given once per run, and only when the licence is stopped, the caller
        // allows it and a record is held.
        if (current.Runs || !allowed || expiryNoticeShown || !HasRecord)
        {
            return null;
        }
        expiryNoticeShown = true;
        return Labels.XQ() + current.Reason + Labels.Xq();
    }

    private static string BlockReason(LicenceState state)
    {
        if (!state.Runs)
        {
            return state.Reason;
        }
        return null;
    }

    // Decides the state from the record and Polar's answer, saves a changed record and logs the outcome.
    private LicenceState Evaluate(LicenceRecord stored, PolarAnswer answer, string context, bool keep = true)
    {
        (LicenceState next, LicenceRecord nextRecord) = LicenceService.EvaluateLicence(Advance(stored), answer, utc());
        // This compares against stored, not the advanced copy, so a MaxSeenUtc moved forward by
        // Advance alone is enough to save.
        if (nextRecord != stored)
        {
            LicenceService.SaveRecord(dataDir, nextRecord, log);
        }
        Volatile.Write(ref record, nextRecord);
        log?.Write(Labels.XR() + context + Labels.rC() + next.Kind
            + (stored is null ? Labels.c() : Labels.Xr() + LicenceService.MaskKey(stored.Key))
            + Labels.XS() + answer.Outcome
            + (next.ExpiresUtc is DateTime expires ? Labels.Xs() + expires.ToString(Labels.XT()) : Labels.c())
            + (next.Kind == LicenceKind.OfflineGrace ? Labels.aP() + next.DaysLeft + Labels.Xt() : Labels.c())
            + (next.Reason.Length > 0 ? Labels.rC() + next.Reason : Labels.c()));
        Set(next, keep);
        return next;
    }

    // Unlocked stays high once set.
    private void Set(LicenceState next, bool keep = true)
    {
        if (next.Runs & keep)
        {
            unlocked = true;
        }
        // Exchange returns the previous state, so Changed fires only when the new state differs
        // from it.
        if (Interlocked.Exchange(ref state, next) != next)
        {
            changed?.Invoke(next);
        }
    }
}

using System.Runtime.InteropServices;
using PedalOverlay;
using RaceOverlay.Race;

namespace RaceOverlay.App;

// plays the cues through waveOut on a worker thread of its own. the output is opened when the first cue
// needs it, and a failed open is tried again at most every RetrySeconds. only the first failure is logged.
// both cues are rendered at the current volume into buffers that stay prepared on the open output
sealed class CueSound : ICuePlayer, IDisposable
{
    /// <summary>
    /// The waveOut format and the WAV header both use this: 16-bit mono, so 2 bytes per sample.
    /// </summary>
    public const int Rate = 44100;
    public const double BeepSeconds = 0.14, BrakeSeconds = 0.18;  // also the lengths of the key cues
    /// <summary>
    /// time constants in seconds of the exponential fall after the attack
    /// </summary>
    public const double BeepDecay = 0.065, BrakeDecay = 0.08;
    /// <summary>
    /// a linear rise at the start and a linear fall to zero over the last Release seconds
    /// </summary>
    public const double Attack = 0.005, Release = 0.01;
    public const double Level = 0.8;                              // of full scale, at the peak
    /// <summary>
    /// the beep sweeps linearly from BeepFrom down to BeepTo; the brake tone holds BrakeHz
    /// </summary>
    public const double BeepFrom = 1200, BeepTo = 900, BrakeHz = 1600;
    public const double RetrySeconds = 10;

    // the WAVEHDR that precedes the samples of each buffer
    static readonly int HeaderSize = Marshal.SizeOf<NativeMethods.WaveHeader>();

    /// <summary>
    /// a lone fundamental at full weight
    /// </summary>
    static readonly (double K, double V)[] Sine = { (1, 1) };

    // BeepSeconds and BrakeSeconds are the lengths of Bloop and High, the default sounds of the two cues
    static readonly Shape
        BloopShape = new(BeepSeconds, BeepFrom, BeepTo, BeepDecay, Sine),
        BeepShape = new(0.16, 1000, 1000, 0.075, Sine),
        HighShape = new(BrakeSeconds, BrakeHz, BrakeHz, BrakeDecay, Sine),

        // a bell's inharmonic partials, and odd harmonics for the buzz
        ChimeShape = new(0.4, 1047, 1047, 0.12, new (double, double)[] { (1, 1), (2, 0.4), (2.76, 0.25), (5.4, 0.1) }),
        BuzzShape = new(0.15, 440, 440, 0.06, new (double, double)[] { (1, 1), (3, 0.42), (5, 0.2), (7, 0.09) });

    // NaN rather than a zero volume, so the first offer renders even at zero
    static readonly (double, string, string) Unbuilt = (double.NaN, "", "");

    readonly Action<string>? log;
    readonly uint deviceId;
    readonly long retryMs;
    readonly Thread thread;
    readonly AutoResetEvent wake = new(false);
    readonly ManualResetEventSlim stopping = new(false);
    /// <summary>
    /// a Cue as an int; 0 means none waiting
    /// </summary>
    int pending;
    double volume;
    ReferenceOptions? test;
    volatile bool quit;
    /// <summary>
    /// the device, the buffers, logged, built and nextOpen are written only on the worker thread
    /// </summary>
    nint device, beep, brake;
    bool logged;
    long played, opens;
    string beepSound = "Bloop", brakeSound = "High";
    (double Volume, string BeepSound, string BrakeSound) built = Unbuilt;
    /// <summary>
    /// so the first open is never held back
    /// </summary>
    long nextOpen = long.MinValue;

    /// <summary>
    /// an unknown name falls back to Bloop
    /// </summary>
    internal static Shape ShapeOf(string sound) => sound switch
    {
        "Beep" => BeepShape,
        "High" => HighShape,
        "Chime" => ChimeShape,
        "Buzz" => BuzzShape,
        _ => BloopShape,
    };

    // on the preferred output (WAVE_MAPPER), a failed open tried again every RetrySeconds
    public CueSound(Action<string>? log = null, double volume = 0.7) : this(log, volume, uint.MaxValue, RetrySeconds) { }

    internal CueSound(Action<string>? log, double volume, uint deviceId, double retrySeconds)
    {
        this.log = log;
        this.volume = Math.Clamp(volume, 0, 1);
        this.deviceId = deviceId;
        // 10 s gives 10000 ms
        retryMs = (long)(retrySeconds * 1000);
        // background, so it does not keep the process alive; highest priority, so a cue is not
        // delayed
        thread = new Thread(Run) { Name = "cue sound", IsBackground = true, Priority = ThreadPriority.Highest };
        thread.Start();
    }

    internal long Played => Interlocked.Read(ref played);
    internal long Opens => Interlocked.Read(ref opens);
    internal (string, string) Built => (built.BeepSound, built.BrakeSound);

    // the latest cue wins; one not yet played is replaced
    public void Play(Cue cue)
    {
        // the default cue would read as "none" on the worker, so it is dropped here
        if (cue == default) { return; }
        Volatile.Write(ref pending, (int)cue);
        wake.Set();
    }

    public double Volume
    {
        set
        {
            // a non-finite volume becomes 0, silence
            Volatile.Write(ref volume, double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0);
            wake.Set();
        }
    }

    // the beep and brake cues to these sounds, rebuilt when the worker next wakes
    public void Sounds(string beep, string brake)
    {
        Volatile.Write(ref beepSound, beep);
        Volatile.Write(ref brakeSound, brake);
        wake.Set();
    }

    // a countdown of the options' beeps, then the brake tone if it is on. the worker waits between the
    // beeps on the stop event, so disposing interrupts it
    public void PlayTest(ReferenceOptions o)
    {
        Volatile.Write(ref test, o);
        wake.Set();
    }

    void Run()
    {
        try
        {
            while (true)
            {
                // several Sets before a wake collapse into one pass, and each pass takes all the
                // pending state
                wake.WaitOne();
                // Dispose sets quit before waking the worker, so the worker sees it here
                if (quit) { return; }
                // a test runs ahead of everything, and a cue that arrives during the countdown is
                // then discarded
                var o = Interlocked.Exchange(ref test, null);
                if (o != null)
                {
                    Countdown(o);
                    Interlocked.Exchange(ref pending, 0);
                    continue;
                }
                var sounds = (Volatile.Read(ref volume), Volatile.Read(ref beepSound), Volatile.Read(ref brakeSound));
                int cue = Interlocked.Exchange(ref pending, 0);
                if (cue != 0) { Sound((Cue)cue, sounds); }
                else if (device != nint.Zero && sounds != built)
                {
                    // a changed volume or sound is rendered ahead of the next cue
                    uint res = Build(sounds);
                    if (res != 0) { Fail("waveOutPrepareHeader", res); Close(); }
                }
            }
        }
        finally { Close(); }
    }

    void Countdown(ReferenceOptions o)
    {
        // the countdown renders at the options' volume, so the next ordinary cue finds the sounds
        // changed and rebuilds
        double volume = double.IsFinite(o.Volume) ? Math.Clamp(o.Volume, 0, 1) : 0;
        int n = Math.Clamp(o.Beeps, 1, 3);
        // the lead is split evenly: a 3 s lead with 3 beeps gives 1 s gaps; a non-finite lead uses
        // MinLead
        var gap = TimeSpan.FromSeconds((double.IsFinite(o.Lead) ? Math.Clamp(o.Lead, ReferenceOptions.MinLead, ReferenceOptions.MaxLead) : ReferenceOptions.MinLead) / n);
        var sounds = (volume, o.BeepSound, o.BrakeSound);
        for (int k = 0; k < n; k++)
        {
            Sound(Cue.Beep, sounds);
            // true once Dispose sets stopping; the brake tone is then skipped too
            if (stopping.Wait(gap)) { return; }
        }
        if (o.BrakeTone) { Sound(Cue.Brake, sounds); }
    }

    // one cue; the output is opened first if it is closed and not waiting out a retry
    void Sound(Cue cue, (double Volume, string BeepSound, string BrakeSound) sounds)
    {
        // while closed and inside the retry window the cue is simply dropped
        if (device == nint.Zero && !Open()) { return; }

        // the volume is baked into the buffers, so they are rebuilt when it or a sound changes
        uint res = sounds == built ? 0 : Build(sounds);
        if (res != 0) { Fail("waveOutPrepareHeader", res); Close(); return; }

        // reset first, so a cue still playing is cut off by the new one
        res = NativeMethods.waveOutReset(device);
        // the brake cue uses the brake buffer, and every other cue uses the beep buffer
        if (res == 0) { res = NativeMethods.waveOutWrite(device, cue == Cue.Brake ? brake : beep, (uint)HeaderSize); }
        if (res == 0) { Interlocked.Increment(ref played); return; }
        Fail("waveOutWrite", res);
        Close();
    }

    bool Open()
    {
        long now = Environment.TickCount64;
        if (now < nextOpen) { return false; }
        // set before the attempt, so a reopen after a later Close within RetrySeconds is held back
        // too
        nextOpen = now + retryMs;
        Interlocked.Increment(ref opens);
        var format = new NativeMethods.WaveFormat
        {
            FormatTag = 1, Channels = 1, SamplesPerSecond = Rate, AverageBytesPerSecond = Rate * 2, BlockAlign = 2, BitsPerSample = 16
        };
        uint res = NativeMethods.waveOutOpen(out device, deviceId, ref format, 0, 0, 0);
        if (res == 0) { return true; }
        // cleared so device == 0 always means closed
        device = 0;
        Fail("waveOutOpen", res);
        return false;
    }

    void Fail(string call, uint result)
    {
        // only the first failure is ever logged, even after a later success
        if (logged) { return; }
        logged = true;
        log?.Invoke("the brake cues cannot be played (" + call + " failed, MMRESULT " + result
            + "); silent, the sound output is tried again at most every " + (retryMs / 1000.0)
            + " s; later failures are not logged");
    }

    // both cues rendered at the volume into fresh buffers, each a WAVEHDR followed by its samples, and
    // prepared on the open output
    uint Build((double Volume, string BeepSound, string BrakeSound) sounds)
    {
        nint Buffer(byte[] wav)
        {
            // 44 is the size of the header Wav writes; only the samples go to the device
            int samples = wav.Length - 44;
            // header and samples in one block, so one FreeHGlobal releases both
            nint data = Marshal.AllocHGlobal(HeaderSize + samples);
            Marshal.Copy(wav, 44, data + HeaderSize, samples);
            Marshal.StructureToPtr(new NativeMethods.WaveHeader { Data = data + HeaderSize, BufferLength = (uint)samples }, data, false);
            return data;
        }

        Free();
        beep = Buffer(Wav(sounds.BeepSound, sounds.Volume));
        brake = Buffer(Wav(sounds.BrakeSound, sounds.Volume));
        // built is set before preparing; if a prepare fails the caller's Close resets it through
        // Free
        built = sounds;
        uint b = NativeMethods.waveOutPrepareHeader(device, beep, (uint)HeaderSize);
        // if the beep fails its code is returned and the brake is not prepared
        return b == 0 ? NativeMethods.waveOutPrepareHeader(device, brake, (uint)HeaderSize) : b;
    }

    void Free()
    {
        // with no device nothing was prepared, so the buffer is freed directly
        bool Unprepared(nint p) => device == 0 || NativeMethods.waveOutUnprepareHeader(device, p, (uint)HeaderSize) == 0;

        // reset first, so no buffer is still queued; a buffer that does not unprepare is left to the
        // driver rather than freed beneath it
        if (device != 0) { NativeMethods.waveOutReset(device); }
        if (beep != 0 && Unprepared(beep)) { Marshal.FreeHGlobal(beep); }
        if (brake != 0 && Unprepared(brake)) { Marshal.FreeHGlobal(brake); }
        (beep, brake, built) = (0, 0, Unbuilt);
    }

    // frees the buffers and closes the output; the handle is dropped even if the close fails
    void Close()
    {
        Free();
        if (device == 0) { return; }
        uint res = NativeMethods.waveOutClose(device);
        device = 0;
        if (res != 0) { Fail("waveOutClose", res); }
    }

    // the default sound of a cue
    internal static byte[] Wav(Cue cue, double volume) => Wav(cue == Cue.Brake ? "High" : "Bloop", volume);

    // a sound's length, its pitch sweep, its decay and its partials as (multiple, weight)
    internal readonly record struct Shape(double Seconds, double Hz, double To, double Decay,
        (double K, double V)[] Partials);

    internal static byte[] Wav(string sound, double volume)
    {
        var (seconds, fromHz, toHz, decay, partials) = ShapeOf(sound);
        // 0.14 s gives 6174 samples, 12348 data bytes and a 12392-byte file
        int n = (int)Math.Round(seconds * Rate);
        var buf = new byte[44 + 2 * n];
        var b = buf.AsSpan();
        // a RIFF/WAVE header with a 16-byte PCM fmt chunk; chunk ids are written big-endian so
        // their letters land in byte order
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b, "RIFF"[0] << 24 | "RIFF"[1] << 16 | "RIFF"[2] << 8 | "RIFF"[3]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[4..], 36 + 2 * n);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b[8..], "WAVEfmt "[0] << 24 | "WAVEfmt "[1] << 16 | "WAVEfmt "[2] << 8 | "WAVEfmt "[3]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b[12..], "WAVEfmt "[4] << 24 | "WAVEfmt "[5] << 16 | "WAVEfmt "[6] << 8 | "WAVEfmt "[7]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[16..], 16);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b[20..], 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b[22..], 1);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[24..], Rate);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[28..], Rate * 2);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b[32..], 2);
        System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b[34..], 16);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(b[36..], "data"[0] << 24 | "data"[1] << 16 | "data"[2] << 8 | "data"[3]);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(b[40..], 2 * n);

        var wave = new double[n];
        double phase = 0, peak = 0;
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / Rate;
            // a linear sweep over the whole length: Bloop is at 1050 Hz at 0.07 s
            double hz = fromHz - (fromHz - toHz) * t / seconds;
            // the phase is accumulated, so a changing pitch has no jumps
            phase += 2 * Math.PI * hz / Rate;
            double v = 0;
            // each partial is a multiple of the swept phase, so all partials follow the sweep
            foreach (var (k, weight) in partials) { v += weight * Math.Sin(k * phase); }
            double env = Math.Min(1, t / Attack) * Math.Exp(-Math.Max(0, t - Attack) / decay)
                * Math.Clamp((seconds - t) / Release, 0, 1);
            wave[i] = env * v;
            peak = Math.Max(peak, Math.Abs(wave[i]));
        }
        // the loudest sample lands at volume × Level × 32767, about 18350 at volume 0.7; the 1e-9
        // floor keeps an all-zero wave from dividing by zero
        double scale = (double.IsFinite(volume) ? Math.Clamp(volume, 0, 1) : 0) * Level * short.MaxValue / Math.Max(peak, 1e-9);
        for (int i = 0; i < n; i++)
        { System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(b[(44 + 2 * i)..], (short)Math.Round(scale * wave[i])); }
        return buf;
    }

    public void Dispose()
    {
        // quit before the wakes so the worker returns; stopping cuts a countdown gap short
        quit = true;
        stopping.Set();
        wake.Set();
        // on a timeout the events are left undisposed, because the worker may still be using them
        if (!thread.Join(TimeSpan.FromSeconds(2)))
        {
            log?.Invoke("the cue sound thread did not stop within 2 s");
            return;
        }
        wake.Dispose();
        stopping.Dispose();
    }
}

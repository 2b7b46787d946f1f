using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LapTiming;
using RaceOverlay.Race;
using TwitchAuth;

namespace App.Fuel.Projection;

/// <summary>
/// Turns a lap exported as CSV into a stored reference lap: parses the columns, finds one complete lap that starts at
/// the start/finish line, resamples its inputs onto the reference grid and writes it. Errors come back as readable
/// messages in the returned <see cref="Garage61Result"/>, never as an exception.
/// </summary>
internal static class LapFileImporter
{
    /// <summary>A file above this size is rejected before a single row is read.</summary>
    public const long MaxFileBytes = 20L * 1024 * 1024;

    /// <summary>The sample rate of the exported telemetry.</summary>
    public const double SecondsPerMinute = 60d;

    /// <summary>How far the lap's measured length may stray from the track length, as a fraction of it.</summary>
    public const double TrackLengthTolerance = 0.05;

    /// <summary>How far the lap time named in the file may stray from the measured one, in seconds.</summary>
    public const double LapTimeTolerance = 0.5;

    /// <summary>One normalised-position move beyond this means a sample outside the track, not a tricky corner.</summary>
    public const double MaxPercentRise = 0.05;

    private static readonly Regex LapTimeRegex = new(Localization.Labels.Lw(), RegexOptions.CultureInvariant);

    public static string BuildFolderPath(string referenceDir)
        => Path.Combine(referenceDir, Localization.Labels.Lk(), Localization.Labels.LL());

    /// <summary>
    /// An empty key returns null without touching storage.
    /// </summary>
    public static LapRecord? LoadReference(string referenceDir, string key, Action<string>? log = null)
        => key.Length != 0 ? LapStorage.Load(BuildFolderPath(referenceDir), key, log) : null;

    /// <summary>
    /// Reads a lap's CSV and stores it as the reference for the current session. Contract failures (no live session,
    /// a file too large or unreadable, missing columns, no complete lap, the wrong track length, a failed write) are
    /// readable errors in the returned <see cref="Garage61Result"/>.
    /// </summary>
    public static Garage61Result ImportGarage61Lap(string csvPath, ReferenceStatus status, string referenceDir)
    {
        if (!status.InSession || status.Key.Length == 0)
            return Failed(Resources.R.IngestNoLiveSession);
        List<string> lines;
        try
        {
            if (new FileInfo(csvPath).Length > MaxFileBytes)
                // Rejected by size before a single row is read.
                return Failed(Resources.R.IngestTooLarge);
            // The read sits inside the try, so a failure while reading also maps to the read
            // error.
            lines = File.ReadLines(csvPath).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return Failed(Resources.R.IngestReadFailed); }
        if (!TryParseLap(lines, out var laps)) return Failed(Resources.R.IngestNoHeader);
        if (TryRoll(laps) is not { } rolled) return Failed(Resources.R.IngestNoLap);
        var (roll, roundTrip) = rolled;
        // The check is skipped when the track length is not known (0). Both lengths are shown in
        // kilometres.
        if (status.TrackMetres > 0 && Math.Abs(roundTrip - status.TrackMetres) > TrackLengthTolerance * status.TrackMetres)
            return Failed(string.Format(CultureInfo.InvariantCulture, Resources.R.IngestTrackWrong, roundTrip / 1000d, status.TrackMetres / 1000d));

        var (label, lapTime) = ParseFileName(Path.GetFileNameWithoutExtension(csvPath));
        roll.Label = label;
        // The lap time named in the file wins over the resampled one when the two are close.
        if (Math.Abs(lapTime - roll.LapTime) <= LapTimeTolerance)
            roll.LapTime = (float)lapTime;
        if (!LapStorage.Save(BuildFolderPath(referenceDir), status.Key, roll, null))
            return Failed(Resources.R.IngestWriteFailed);
        var lapText = RaceTextFormatter.FormatLapTime((int)Math.Round(roll.LapTime * 1000d), default(DisplayFormat));
        return new(true, (label.Length > 0 ? string.Format(CultureInfo.InvariantCulture, Resources.R.IngestUploadedAs, label) : Resources.R.IngestUploaded) + lapText + Resources.R.IngestDone, DateTime.Now.ToString(Resources.R.IngestUploadedTimeFormat, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Deletes the reference the overlay keeps for the current session. Returns whether a file was deleted.
    /// </summary>
    public static bool DeleteReference(ReferenceStatus status, string referenceDir)
    {
        if (!status.InSession || status.Key.Length == 0) return false;
        var path = LapStorage.BuildFilePath(BuildFolderPath(referenceDir), status.Key);
        try
        {
            // A missing file is reported as false, not as an error.
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private static Garage61Result Failed(string reason) => new(false, reason, Resources.R.IngestFailed);

    private static bool TryParseLap(List<string> lines, out List<LapSample> laps)
    {
        laps = new List<LapSample>();
        if (lines.Count < 2) return false;
        var names = lines[0].Split(',', StringSplitOptions.None);
        // The four the resample cannot do without: all or nothing.
        int pct = IndexOf("LapDistPct"), speed = IndexOf("Speed");
        int brake = IndexOf("Brake"), throttle = IndexOf("Throttle");
        // The rest are optional.
        int clutch = IndexOf(Localization.Labels.LU()), abs = IndexOf(Localization.Labels.Lu());
        if (pct < 0 || speed < 0 || brake < 0 || throttle < 0) return false;
        // A row needs at least enough cells to reach the highest required column.
        int min = Math.Max(Math.Max(pct, speed), Math.Max(brake, throttle)) + 1;
        for (int li = 1; li < lines.Count; li++)
        {
            if (lines[li].Length == 0) continue;   // a trailing blank line, not a sample
            var cells = lines[li].Split(',', StringSplitOptions.None);
            // One short or unparsable row fails the whole file, not just that row.
            if (cells.Length < min) return false;
            if (!TryD(cells[pct], out var p) || !TryD(cells[speed], out var spd)
                || !TryD(cells[brake], out var brk) || !TryD(cells[throttle], out var thr)) return false;
            // The clutch column reads 1 for a released pedal.
            float clutchValue = clutch >= 0 && clutch < cells.Length && TryD(cells[clutch], out var c)
                ? (float)Math.Clamp(1d - c, 0d, 1d)
                : float.NaN;
            bool absActive = abs >= 0 && abs < cells.Length
                && (bool.TryParse(cells[abs].Trim(), out var flag) ? flag : cells[abs].Trim() == Localization.Labels.LV());
            laps.Add(new LapSample(p, spd, (float)Math.Clamp(brk, 0d, 1d), (float)Math.Clamp(thr, 0d, 1d), clutchValue, absActive));
        }
        // Fewer than two samples cannot make a lap.
        return laps.Count > 1;

        int IndexOf(string name)
            => Array.FindIndex(names, n => string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool TryD(string text, out double value)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

    /// <summary>
    /// Finds the first lap that starts at the line and runs to the next wrap (or the end of the file), resamples its
    /// inputs onto the reference grid and returns it with the distance driven, or null when no complete lap is there.
    /// </summary>
    private static (LapRecord Lap, double Length)? TryRoll(List<LapSample> laps)
    {
        // The lap starts at the first sample in [0, 0.01). At least one sample must follow it.
        int start = laps.FindIndex(s => s.LapPercent >= 0d && s.LapPercent < 0.01);
        if (start < 0 || start + 1 >= laps.Count) return null;

        int wrap = -1;
        double maxPct = laps[start].LapPercent, length = 0d;
        for (int i = start + 1; i < laps.Count; i++)
        {
            double rise = laps[i].LapPercent - laps[i - 1].LapPercent;
            // A drop of more than half a lap counts as crossing the line, not as driving
            // backwards.
            if (rise < -0.5)
            {
                wrap = i;
                break;
            }
            // One jump larger than this rejects the whole file, not just the sample.
            if (rise > MaxPercentRise) return null;
            maxPct = Math.Max(maxPct, laps[i].LapPercent);
            // Each interval adds the speed of the sample that opens it. Without a wrap, the last
            // sample's share is added after the loop.
            length += laps[i - 1].Speed / SecondsPerMinute;
        }
        // The lap must reach past 0.99, or it counts as incomplete.
        if (maxPct <= 0.99) return null;
        if (wrap < 0) length += laps[laps.Count - 1].Speed / SecondsPerMinute;

        var first = laps[start];
        var second = laps[start + 1];
        // Extrapolates back to position 0 from the first two samples, so the lap clock starts at
        // the line. With samples at indices 120 and 121 reading 0.004 and 0.006, the start is 2.0
        // - 0.004 × (1/60) / 0.002 ≈ 1.967.
        double startTime = second.LapPercent > first.LapPercent
            ? IndexToMinutes(start) - first.LapPercent * (IndexToMinutes(start + 1) - IndexToMinutes(start)) / (second.LapPercent - first.LapPercent)
            : IndexToMinutes(start);
        int last = wrap < 0 ? laps.Count - 1 : wrap - 1;
        LapSample before, after;
        if (wrap >= 0)
        {
            before = laps[last];
            // Adding 1 puts the wrapped sample past the line, so the end interpolates to position
            // 1.0. With 0.998 before and 0.003 + 1 after, the crossing falls 0.4 of the way
            // between them.
            after = laps[wrap] with { LapPercent = laps[wrap].LapPercent + 1d };
        }
        else
        {
            // With no wrap, the end is extrapolated from the last two samples.
            before = laps[last - 1];
            after = laps[last];
        }
        double beforeTime = wrap < 0 ? IndexToMinutes(last - 1) : IndexToMinutes(last);
        double afterTime = wrap < 0 ? IndexToMinutes(last) : IndexToMinutes(wrap);
        // Without this guard, a position that does not rise would divide by zero below.
        if (!(after.LapPercent > before.LapPercent)) return null;
        double endTime = beforeTime + (afterTime - beforeTime) * (1d - before.LapPercent) / (after.LapPercent - before.LapPercent);

        var lap = new LapRecord { LapTime = (float)(endTime - startTime) };
        int index = 0;
        (double Pct, double Time, LapSample Sample) anchor = (0d, 0d, first);
        for (int i = start; i <= last; i++)
            Emit(laps[i].LapPercent, IndexToMinutes(i) - startTime, laps[i]);
        Emit(1d, endTime - startTime, after);
        // Grid points run from 0 to 1999 at steps of 1/2000. The final Emit at position 1.0 must
        // have filled every one of them.
        if (index != 2000 || !lap.IsValid()) return null;
        return (lap, length);

        void Emit(double pct, double time, LapSample sample)
        {
            while (index < 2000)
            {
                double target = index / 2000d;
                if (target > pct) break;
                // A fraction of 1 when the position has not advanced avoids dividing by zero.
                double fraction = pct > anchor.Pct ? (target - anchor.Pct) / (pct - anchor.Pct) : 1d;
                float f = (float)fraction;
                var from = anchor.Sample;
                lap.SetSample(index, from.Throttle + (sample.Throttle - from.Throttle) * f, from.Brake + (sample.Brake - from.Brake) * f,
                    from.Clutch + (sample.Clutch - from.Clutch) * f, float.NaN, f < 0.5f ? from.Abs : sample.Abs);
                lap.sampleTimes[index] = (float)(anchor.Time + (time - anchor.Time) * fraction);
                index++;
            }
            anchor = (pct, time, sample);
        }

        static double IndexToMinutes(int i) => i / SecondsPerMinute;
    }

    /// <summary>Reads the label and the lap time from an exported file's name; an empty label and NaN when it has neither.</summary>
    internal static (string Label, double LapTime) ParseFileName(string name)
    {
        var parts = name.Split(Localization.Labels.Lv(), StringSplitOptions.None);
        // The label is the second part. A lap time is searched for only from the fourth part on.
        if (parts.Length < 5 || !string.Equals(parts[0].Trim(), Localization.Labels.LW(), StringComparison.OrdinalIgnoreCase))
            return (Localization.Labels.c(), double.NaN);
        for (int i = 3; i < parts.Length; i++)
        {
            var match = LapTimeRegex.Match(parts[i].Trim());
            if (match.Success)
            {
                var culture = CultureInfo.InvariantCulture;
                // Minutes, seconds and milliseconds. Groups 1, 23 and 456 give 83.456 seconds.
                return (parts[1].Trim(), int.Parse(match.Groups[1].Value, culture) * 60 + int.Parse(match.Groups[2].Value, culture) + int.Parse(match.Groups[3].Value, culture) / 1000d);
            }
        }
        return (Localization.Labels.c(), double.NaN);
    }

    /// <summary>One row of the lap's CSV: position on the lap, speed and the driver's inputs.</summary>
    private readonly record struct LapSample(double LapPercent, double Speed, float Brake, float Throttle, float Clutch, bool Abs);
}

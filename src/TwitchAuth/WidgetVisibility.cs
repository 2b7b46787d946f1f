/*
 * Decides whether each overlay widget should be shown, from telemetry and user settings, and holds
 * per-track tables of lap-fraction labels. WidgetVisibility.Update reads the current telemetry
 * frame and caches on-track, pit-lane, session-kind and laps-completed values. IsWidgetVisible
 * then combines those cached values with Settings through the static IsSessionAllowed and
 * IsLapAllowed checks. Update must run before IsWidgetVisible, or the default values are used.
 * TrackCornerTable is independent and is only read through FindCorners.
 */
using System;
using System.Collections.Generic;
using RaceOverlay.Telemetry;
using SessionKind = RaceOverlay.Race.SessionKind;
using WidgetKind = RaceOverlay.App.WidgetKind;
using Settings = RaceOverlay.App.Settings;

namespace TwitchAuth
{
  // Per-track tables of (lap fraction, label) pairs, keyed case-insensitively.
  static class TrackCornerTable
  {
    /// <summary>
    /// Built once during static initialization; keys and labels all come from Localization.Labels
    /// calls. Each entry is set through the indexer, so a repeated key would silently replace the
    /// earlier array rather than throw. Arrays are not ordered by fraction, and the same label call
    /// can appear under more than one track.
    /// </summary>
    public static readonly Dictionary<string, (double Frac, string File)[]> CornersByTrack = new(StringComparer.OrdinalIgnoreCase)
    {
      [Localization.Labels.GU()] = new (double Frac, string File)[] { (0.232, Localization.Labels.Gu()), (0.459, Localization.Labels.GV()), (0.770, Localization.Labels.Gv()) },
      [Localization.Labels.GW()] = new (double Frac, string File)[] { (0.147, Localization.Labels.Gw()), (0.172, Localization.Labels.GX()), (0.056, Localization.Labels.Gx()), (0.560, Localization.Labels.GY()), (0.885, Localization.Labels.Gy()), (0.350, Localization.Labels.GZ()), (0.655, Localization.Labels.Gz()), (0.445, Localization.Labels.gA()), (0.950, Localization.Labels.ga()), (0.738, Localization.Labels.gB()), (0.377, Localization.Labels.gb()), (0.475, Localization.Labels.gC()), (0.708, Localization.Labels.gc()), (0.260, Localization.Labels.gD()) },
      [Localization.Labels.gd()] = new (double Frac, string File)[] { (0.630, Localization.Labels.gE()), (0.244, Localization.Labels.ge()), (0.334, Localization.Labels.gF()), (0.524, Localization.Labels.gf()), (0.156, Localization.Labels.gG()), (0.176, Localization.Labels.gg()), (0.354, Localization.Labels.gH()), (0.788, Localization.Labels.gh()), (0.831, Localization.Labels.gI()), (0.294, Localization.Labels.gi()), (0.760, Localization.Labels.gJ()), (0.668, Localization.Labels.gj()), (0.900, Localization.Labels.gK()), (0.423, Localization.Labels.gk()), (0.269, Localization.Labels.gL()), (0.439, Localization.Labels.gl()), (0.470, Localization.Labels.gM()), (0.566, Localization.Labels.gm()) },
      [Localization.Labels.gN()] = new (double Frac, string File)[] { (0.060, Localization.Labels.gn()), (0.100, Localization.Labels.gO()), (0.141, Localization.Labels.go()), (0.568, Localization.Labels.gP()), (0.716, Localization.Labels.gp()), (0.746, Localization.Labels.gQ()), (0.826, Localization.Labels.gq()), (0.950, Localization.Labels.gR()), (0.304, Localization.Labels.gr()), (0.461, Localization.Labels.gS()), (0.230, Localization.Labels.gs()), (0.925, Localization.Labels.gT()) },
      [Localization.Labels.gt()] = new (double Frac, string File)[] { (0.527, Localization.Labels.gU()), (0.615, Localization.Labels.gu()), (0.645, Localization.Labels.gV()), (0.863, Localization.Labels.gv()), (0.965, Localization.Labels.gW()), (0.075, Localization.Labels.gw()), (0.371, Localization.Labels.gX()), (0.686, Localization.Labels.gx()), (0.156, Localization.Labels.gY()), (0.934, Localization.Labels.gy()), (0.346, Localization.Labels.gZ()), (0.180, Localization.Labels.gz()), (0.425, Localization.Labels.HA()), (0.215, Localization.Labels.Ha()), (0.103, Localization.Labels.HB()), (0.780, Localization.Labels.Hb()), (0.280, Localization.Labels.HC()) },
      [Localization.Labels.Hc()] = new (double Frac, string File)[] { (0.483, Localization.Labels.HD()), (0.562, Localization.Labels.Hd()), (0.130, Localization.Labels.HE()), (0.200, Localization.Labels.He()), (0.884, Localization.Labels.HF()), (0.664, Localization.Labels.Hf()), (0.948, Localization.Labels.HG()), (0.788, Localization.Labels.Hg()), (0.359, Localization.Labels.HH()) },
      [Localization.Labels.Hh()] = new (double Frac, string File)[] { (0.460, Localization.Labels.HI()), (0.330, Localization.Labels.Hi()), (0.832, Localization.Labels.HJ()), (0.937, Localization.Labels.Hj()), (0.061, Localization.Labels.HK()), (0.198, Localization.Labels.Hk()) },
      [Localization.Labels.HL()] = new (double Frac, string File)[] { (0.322, Localization.Labels.Hl()), (0.104, Localization.Labels.HM()), (0.513, Localization.Labels.Hm()), (0.883, Localization.Labels.HN()), (0.713, Localization.Labels.Hn()), (0.267, Localization.Labels.HO()) },
      [Localization.Labels.Ho()] = new (double Frac, string File)[] { (0.086, Localization.Labels.HP()), (0.195, Localization.Labels.Hp()), (0.400, Localization.Labels.HQ()), (0.870, Localization.Labels.Hq()), (0.724, Localization.Labels.HR()), (0.129, Localization.Labels.Hr()), (0.250, Localization.Labels.HS()), (0.294, Localization.Labels.Hs()), (0.447, Localization.Labels.HT()) },
      [Localization.Labels.Ht()] = new (double Frac, string File)[] { (0.695, Localization.Labels.HU()), (0.138, Localization.Labels.Hu()), (0.740, Localization.Labels.HV()), (0.620, Localization.Labels.Hv()) },
      [Localization.Labels.HW()] = new (double Frac, string File)[] { (0.075, Localization.Labels.Hw()), (0.130, Localization.Labels.HX()), (0.335, Localization.Labels.Hx()), (0.638, Localization.Labels.HY()), (0.672, Localization.Labels.Hy()), (0.736, Localization.Labels.HZ()), (0.452, Localization.Labels.Hz()), (0.580, Localization.Labels.hA()), (0.230, Localization.Labels.ha()), (0.483, Localization.Labels.hB()), (0.850, Localization.Labels.hb()) },
      [Localization.Labels.hC()] = new (double Frac, string File)[] { (0.147, Localization.Labels.hc()), (0.840, Localization.Labels.hD()), (0.338, Localization.Labels.hd()), (0.562, Localization.Labels.hE()), (0.268, Localization.Labels.he()), (0.485, Localization.Labels.hF()), (0.670, Localization.Labels.hf()), (0.950, Localization.Labels.hG()) },
      [Localization.Labels.hg()] = new (double Frac, string File)[] { (0.085, Localization.Labels.hH()), (0.160, Localization.Labels.hh()), (0.215, Localization.Labels.hI()), (0.333, Localization.Labels.hi()), (0.520, Localization.Labels.hJ()), (0.609, Localization.Labels.hj()), (0.695, Localization.Labels.hK()), (0.771, Localization.Labels.hk()), (0.886, Localization.Labels.hL()), (0.925, Localization.Labels.hl()), (0.425, Localization.Labels.hM()), (0.285, Localization.Labels.hm()), (0.122, Localization.Labels.hN()), (0.010, Localization.Labels.hn()) },
      [Localization.Labels.hO()] = new (double Frac, string File)[] { (0.565, Localization.Labels.ho()), (0.793, Localization.Labels.hP()), (0.650, Localization.Labels.hp()), (0.300, Localization.Labels.hQ()), (0.500, Localization.Labels.hq()), (0.736, Localization.Labels.hR()), (0.832, Localization.Labels.hr()) },
      [Localization.Labels.hS()] = new (double Frac, string File)[] { (0.057, Localization.Labels.hs()), (0.170, Localization.Labels.hT()), (0.360, Localization.Labels.ht()), (0.420, Localization.Labels.hU()), (0.505, Localization.Labels.hu()), (0.660, Localization.Labels.hV()) },
      [Localization.Labels.hv()] = new (double Frac, string File)[] { (0.132, Localization.Labels.hW()), (0.222, Localization.Labels.hw()), (0.349, Localization.Labels.hX()), (0.432, Localization.Labels.hx()), (0.613, Localization.Labels.hY()), (0.556, Localization.Labels.hy()), (0.501, Localization.Labels.hZ()), (0.010, Localization.Labels.hz()) },
      [Localization.Labels.IA()] = new (double Frac, string File)[] { (0.908, Localization.Labels.ho()), (0.225, Localization.Labels.Ia()), (0.616, Localization.Labels.IB()), (0.830, Localization.Labels.hr()) },
      [Localization.Labels.Ib()] = new (double Frac, string File)[] { (0.172, Localization.Labels.IC()), (0.688, Localization.Labels.Ic()), (0.315, Localization.Labels.ID()), (0.782, Localization.Labels.Id()), (0.915, Localization.Labels.IE()) },
      [Localization.Labels.Ie()] = new (double Frac, string File)[] { (0.901, Localization.Labels.IF()), (0.164, Localization.Labels.If()), (0.700, Localization.Labels.IG()), (0.440, Localization.Labels.Ig()), (0.374, Localization.Labels.IH()), (0.497, Localization.Labels.Ih()), (0.262, Localization.Labels.II()), (0.580, Localization.Labels.Ii()) },
      [Localization.Labels.IJ()] = new (double Frac, string File)[] { (0.675, Localization.Labels.Ij()), (0.885, Localization.Labels.IK()), (0.507, Localization.Labels.GV()), (0.399, Localization.Labels.Ik()), (0.427, Localization.Labels.IL()), (0.220, Localization.Labels.Il()), (0.320, Localization.Labels.IM()), (0.136, Localization.Labels.Im()), (0.947, Localization.Labels.IN()) },
      [Localization.Labels.In()] = new (double Frac, string File)[] { (0.065, Localization.Labels.IO()), (0.888, Localization.Labels.Io()), (0.323, Localization.Labels.IP()), (0.607, Localization.Labels.Ip()), (0.980, Localization.Labels.IQ()), (0.520, Localization.Labels.Iq()), (0.628, Localization.Labels.IR()), (0.483, Localization.Labels.Ir()), (0.560, Localization.Labels.hT()), (0.428, Localization.Labels.IS()), (0.370, Localization.Labels.Is()), (0.242, Localization.Labels.IT()), (0.760, Localization.Labels.It()), (0.150, Localization.Labels.IU()) },
    };

    // Looks the table up by track id first, then falls back to the track name.
    public static (double Frac, string File)[] FindCorners(string trackId, string trackName)
    {
      // trackId must not be null, because Dictionary.TryGetValue throws on a null key; only
      // trackName gets a null check before the fallback lookup.
      if (!CornersByTrack.TryGetValue(trackId, out var corners))
      {
        if (trackName == null || !CornersByTrack.TryGetValue(trackName, out corners))
        {
          // Returns null rather than an empty array when neither key matches, so callers must
          // null-check.
          return null;
        }
      }
      // The returned array is the one stored in the shared table, not a copy; writing to it
      // changes the result for every later lookup.
      return corners;
    }
  }

  // Keeps the few telemetry-derived values (IsOnTrack / InPitLane / Session / LapsCompleted)
  // that decide whether widgets are shown.
  sealed class WidgetVisibility
  {
    /// <summary>
    /// These sentinels make the first Update re-resolve every handle and compute Session.
    /// lastSessionNum starts at int.MinValue so it differs even from the -1 used when the
    /// session-number variable is missing.
    /// </summary>
    int layoutVersion = -1;
    int sessionVersion = -1;
    int lastSessionNum = int.MinValue;
    /// <summary>
    /// Handles cached per telemetry layout; a null handle means the variable was not found, and
    /// Update then falls back to a fixed default for that value.
    /// </summary>
    VarInfo sessionNumVar; VarInfo onTrackVar; VarInfo inPitLaneVar, onPitRoadVar, lapsCompletedVar;
    /// <summary>
    /// Defaults apply until the first Update: on track, not in the pit lane, and LapsCompleted at
    /// int.MaxValue so the lap gate passes.
    /// </summary>
    public bool IsOnTrack { get; private set; } = true;
    public bool InPitLane { get; private set; } = false;
    /// <summary>
    /// Holds default(SessionKind) until Update first resolves it.
    /// </summary>
    public SessionKind Session { get; private set; }
    public int LapsCompleted { get; private set; } = int.MaxValue;

    /// <summary>
    /// Meant to be called for each new frame before IsWidgetVisible is read; it mutates all four
    /// public properties.
    /// </summary>
    public void Update(ITelemetrySource source)
    {
      // The frame is read once, so every value below comes from the same snapshot.
      var frame = source.Frame;
      // Re-resolve the variable handles only when the layout changes.
      if (source.LayoutVersion != layoutVersion)
      {
        layoutVersion = source.LayoutVersion;
        var vars = frame.Vars;
        sessionNumVar = vars.Find(Localization.Labels.S());
        onTrackVar = vars.Find(Localization.Labels.Iu());
        inPitLaneVar = vars.Find(Localization.Labels.IV());
        onPitRoadVar = vars.Find(Localization.Labels.Iv());
        lapsCompletedVar = vars.Find(Localization.Labels.IW());
      }
      // A missing session-number variable yields -1, which is still compared against
      // lastSessionNum like any other number.
      int sessionNum = sessionNumVar == null ? -1 : frame.GetInt(sessionNumVar, 0);
      // Session kind is recomputed only when the session data version changes or the session
      // number changes, so a session switch within unchanged session data is still picked up.
      if (source.SessionVersion != sessionVersion || sessionNum != lastSessionNum)
      {
        sessionVersion = source.SessionVersion;
        lastSessionNum = sessionNum;
        Session = LapTiming.RaceSnapshot.FindSessionKind(source.Session, sessionNum);
      }
      // With no on-track variable the driver is assumed to be on track.
      IsOnTrack = onTrackVar == null || frame.GetBool(onTrackVar, 0);
      // In the pit lane if either pit variable reads true; a missing variable counts as false.
      InPitLane = (inPitLaneVar != null && frame.GetBool(inPitLaneVar, 0)) || (onPitRoadVar != null && frame.GetBool(onPitRoadVar, 0));
      // A missing laps variable gives int.MaxValue, which always satisfies IsLapAllowed.
      LapsCompleted = lapsCompletedVar == null ? int.MaxValue : frame.GetInt(lapsCompletedVar, 0);
    }

    // Pure gate decision; no state.
    public static bool IsSessionAllowed(string showWhen, string qualifying, bool isOnTrack, bool inPitLane, SessionKind session)
    {
      // Off track with showWhen matching Localization.Labels.Iw() hides the widget regardless of
      // session.
      if (!isOnTrack && string.Equals(showWhen, Localization.Labels.Iw(), StringComparison.OrdinalIgnoreCase)) return false;
      // In qualifying, a qualifying mode matching Localization.Labels.IX() hides the widget
      // outright.
      if (session == SessionKind.Qualify && string.Equals(qualifying, Localization.Labels.IX(), StringComparison.OrdinalIgnoreCase)) return false;
      // In qualifying with mode Localization.Labels.Ix(), the widget hides only while on track and
      // outside the pit lane. For example, on track in the pit lane it stays visible, and off
      // track it also stays visible.
      if (session == SessionKind.Qualify && string.Equals(qualifying, Localization.Labels.Ix(), StringComparison.OrdinalIgnoreCase) && !inPitLane && isOnTrack) return false;
      return true;
    }

    // Always allowed in a race or when showAfter <= 0; otherwise once the laps completed reach showAfter.
    public static bool IsLapAllowed(int showAfter, int lapsCompleted, SessionKind session)
      => session == SessionKind.Race || showAfter <= 0 || lapsCompleted >= showAfter;

    /// <summary>
    /// Applies four gates in order: the on-track/spectating split, the Standings versus
    /// SpectatorStandings exclusion, the session gate, and for on-track Standings the lap gate.
    /// </summary>
    public bool IsWidgetVisible(WidgetKind kind, Settings settings)
    {
      // SpectatorStandings shows only when off track. Every other kind shows on track, and off
      // track unless its own Spectating setting is explicitly false; missing Widgets or per-kind
      // settings count as allowed.
      bool visible = kind == WidgetKind.SpectatorStandings ? !IsOnTrack
        : IsOnTrack || settings.Widgets?.Get(kind)?.Spectating != false;
      // Off track, Standings gives way to SpectatorStandings when that widget is enabled, so the
      // two are not shown together.
      if (visible && kind == WidgetKind.Standings && !IsOnTrack)
        visible = settings.Widgets?.SpectatorStandings?.Enabled != true;
      if (visible)
      {
        // SpectatorStandings uses the fixed Localization.Labels.IY() mode instead of the user's
        // ShowWhen.
        string showWhen = kind == WidgetKind.SpectatorStandings ? Localization.Labels.IY() : settings.ShowWhen;
        // Only Relative and Standings read their own qualifying mode; unset values and all other
        // kinds use Localization.Labels.Iy().
        string qualifying = kind == WidgetKind.Relative ? (settings.Relative?.Qualifying ?? Localization.Labels.Iy())
          : kind == WidgetKind.Standings ? (settings.Standings?.Qualifying ?? Localization.Labels.Iy()) : Localization.Labels.Iy();
        // Replaces the earlier result, so a widget that passed the first gates can still be hidden
        // here by session rules.
        visible = IsSessionAllowed(showWhen, qualifying, IsOnTrack, InPitLane, Session);
      }
      // Lap gating applies only to Standings while on track. Example: ShowAfter 3 with
      // LapsCompleted 2 hides it in qualifying but shows it in a race; a missing ShowAfter becomes
      // 0, which always passes.
      if (visible && kind == WidgetKind.Standings && IsOnTrack)
        return IsLapAllowed(settings.Standings?.ShowAfter ?? 0, LapsCompleted, Session);
      return visible;
    }
  }
}

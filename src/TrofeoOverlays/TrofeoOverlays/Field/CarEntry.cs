namespace LapTiming;

// One roster entry's car and driver data.
internal sealed class CarEntry {
  public string CarNumber = Localization.Labels.c();
  public int ClassIndex;
  public string Team = Localization.Labels.c();
  public string Sponsor = Localization.Labels.c();
  public string Code = Localization.Labels.c();
  public string ShortName;
  public char TyreCompound = ' ';
  public int CarIndex;
  public int LapCount;
  public int GridPosition = -1;
  public int ClassPosition = -1;
  public int BestLapMs = 0xFFFFFF;
  public double LastLapTime = -1.0;
  public string FullName;
}

/*
 * Holds one roster entry's car and driver fields, with -1 defaults for the rating, licence colour
 * and class lap time fields.
 */
namespace LapTiming;

// One roster entry's car and driver data.
internal sealed class CarEntry {
  public string CarNumber = Localization.Labels.c();
  public int ClassIndex;
  public string AbbreviatedName = Localization.Labels.c();
  public string DriverName = Localization.Labels.c();
  public string TeamName = Localization.Labels.c();
  public string FlagCode;
  public char LicLetter = ' ';
  public int CarIndex;
  public int IRating;
  public int Sr100 = -1;
  public int LicColor = -1;
  public int ClassColor = 0xFFFFFF;
  /// <summary>
  /// A value of zero or below makes Pace fall back to the class estimate, then to the player's
  /// estimate.
  /// </summary>
  public double ClassEstLapTime = -1.0;
  public string Brand;
}

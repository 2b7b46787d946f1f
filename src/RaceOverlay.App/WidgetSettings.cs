namespace RaceOverlay.App;

using System.Globalization;

// A widget's saved settings: whether it is shown, which way it grows from its
// anchor, spectating, opacity, look changes, scale and position. The Old*
// properties read fields that older options may still carry. Bare, {} is the
// widget as built.
public sealed record WidgetSettings {
   public const string Black = "#000000";
   public const string Auto = "Auto";
   public const string Right = "Right";
   public const string Left = "Left";
   public const string Down = "Down";
   public const string Up = "Up";

   public WidgetSettings() { }
   public bool Enabled { get; init; } = true;
   public string GrowX { get; init; } = Auto;
   public string GrowY { get; init; } = Auto;
   public bool Spectating { get; init; } = true;
   public double Opacity { get; init; } = 1;
   /// <summary>
   /// Null is left out when written, so settings without look changes save without the field.
   /// </summary>
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public LookChanges? LookChanges { get; init; }
   // Fields of older options, read under the names they were saved with.
   [System.Text.Json.Serialization.JsonPropertyName("ownLook")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public Look? OldOwnLook { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("style")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public string? OldStyle { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("background")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public double? OldBackground { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("badges")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public double? OldBadges { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("textShadow")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public bool? OldTextShadow { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("shadowColor")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public string? OldShadowColor { get; init; }
   [System.Text.Json.Serialization.JsonPropertyName("shadowStrength")]
   [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
   public double? OldShadowStrength { get; init; }
   public double Scale { get; init; } = 1;
   public int? X { get; init; }
   public int? Y { get; init; }

   // "#RRGGBB" as written, or 6 bare hex digits, surrounding whitespace
   // ignored; false for anything else, named colours included.
   public static bool TryParseColor(string text, out int rgb) {
      var trimmed = text.AsSpan().Trim();
      // Only one leading # is removed, so "##ABCDEF" keeps 7 characters and fails the length
      // check.
      if (trimmed.StartsWith("#")) trimmed = trimmed[1..];
      // Assigned here because the length check can skip TryParse, which would leave rgb unset.
      rgb = 0;
      // The length check also keeps the result in 0 to 0xFFFFFF. AllowHexSpecifier alone would
      // take "FFF" as 0xFFF and 8 digits as a negative number.
      return trimmed.Length == 6 &&
             int.TryParse(trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb);
   }

   /// <summary>
   /// Upper case and zero-padded, so 255 gives "#0000FF". For 0 through 0xFFFFFF the text parses
   /// back with TryParseColor.
   /// </summary>
   public static string ColorText(int rgb) => "#" + rgb.ToString("X6", CultureInfo.InvariantCulture);
}

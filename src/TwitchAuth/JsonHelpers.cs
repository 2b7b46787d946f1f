using System.Globalization;
using System.Text.Json;

namespace TwitchAuth;

/// <summary>
/// Small JSON navigation helpers shared with the rest of the streaming layer.
/// </summary>
internal static class JsonHelpers
{
  /// <summary>
  /// Looks up an object property; default (invalid) for a non-object or a
  /// missing property.
  /// </summary>
  public static JsonElement GetProperty(JsonElement e, string name)
  {
    // TryGetProperty throws on a non-object, so the kind check comes first. The default element
    // returned here is Undefined, so chained lookups keep yielding default instead of throwing.
    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out JsonElement value))
    {
      return default;
    }

    return value;
  }

  /// <summary>
  /// Reads a string, null for anything that is not one.
  /// </summary>
  public static string? GetStringValue(JsonElement e) =>
    e.ValueKind == JsonValueKind.String ? e.GetString() : null;

  /// <summary>
  /// True for a JSON true; false for everything else.
  /// </summary>
  public static bool GetBool(JsonElement e) => e.ValueKind == JsonValueKind.True;

  /// <summary>
  /// Reads a JSON number or a decimal string, clamped to 0..int.MaxValue.
  /// null for anything else.
  /// </summary>
  public static int? GetClampedInt(JsonElement e)
  {
    long value = 0;

    // NumberStyles.None accepts digits only, with no sign, whitespace or separators. For a JSON
    // number, TryGetInt64 fails on fractions or values outside long, which give null.
    if (
      e.ValueKind == JsonValueKind.String
        ? !long.TryParse(e.GetString(), NumberStyles.None, CultureInfo.InvariantCulture, out value)
        : e.ValueKind != JsonValueKind.Number || !e.TryGetInt64(out value)
    )
    {
      return null;
    }

    // Negative numbers become 0, and 3000000000 becomes 2147483647.
    return (int)Math.Clamp(value, 0, int.MaxValue);
  }

  /// <summary>
  /// Reads an ISO 8601 timestamp as UTC; null when absent or unparsable.
  /// </summary>
  public static DateTime? GetDateTime(JsonElement e) =>
    DateTime.TryParse(
        GetStringValue(e),
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
        out DateTime value
      )
      ? value
      : null;

  /// <summary>
  /// The first element of an array; default (invalid) for a non-array or an
  /// empty one.
  /// </summary>
  public static JsonElement GetFirstElement(JsonElement e) =>
    e.ValueKind == JsonValueKind.Array && e.GetArrayLength() > 0 ? e[0] : default;
}

/*
 * Wraps DateTime's parse methods so each reads the string with invariant culture format info
 * instead of the current culture, passing DateTimeStyles through and defaulting it to None.
 */
namespace Ixrodor {

  using System;
  using System.Globalization;

  public static class InvariantDateTime {
    public static DateTime Parse(String s, DateTimeStyles style = DateTimeStyles.None) {
      return DateTime.Parse(s, DateTimeFormatInfo.InvariantInfo, style);
    }
    /// <summary>
    /// On failure these return false with result set to DateTime.MinValue rather than throwing.
    /// </summary>
    public static bool TryParse(String s, out DateTime result) {
      return DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out result);
    }
    public static bool TryParse(String s, DateTimeStyles style, out DateTime result) {
      return DateTime.TryParse(s, DateTimeFormatInfo.InvariantInfo, style, out result);
    }

    public static DateTime ParseExact(String s, String format, DateTimeStyles style = DateTimeStyles.None) {
      return DateTime.ParseExact(s, format, DateTimeFormatInfo.InvariantInfo, style);
    }

    /// <summary>
    /// Succeeds when s matches any one of formats.
    /// </summary>
    public static DateTime ParseExact(String s, String[] formats, DateTimeStyles style = DateTimeStyles.None) {
      return DateTime.ParseExact(s, formats, DateTimeFormatInfo.InvariantInfo, style);
    }
    public static bool TryParseExact(String s, String format, out DateTime result) {
      return DateTime.TryParseExact(s, format, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out result);
    }
    public static bool TryParseExact(String s, String format, DateTimeStyles style, out DateTime result) {
      return DateTime.TryParseExact(s, format, DateTimeFormatInfo.InvariantInfo, style, out result);
    }
    /// <summary>
    /// Folds the bool and the out value into one nullable, so a string that does not match format
    /// gives null instead of an exception.
    /// </summary>
    public static DateTime? TryParseExact(String s, String format) {
      DateTime result;
      return TryParseExact(s, format, out result) ? (DateTime?)result : null;
    }
    public static DateTime? TryParseExact(String s, String format, DateTimeStyles style) {
      DateTime result;
      return TryParseExact(s, format, style, out result) ? (DateTime?)result : null;
    }
  }
}

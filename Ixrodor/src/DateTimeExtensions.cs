/*
 * Formats with the invariant culture so output does not depend on the thread's culture; the
 * nullable overload returns null for null.
 */
namespace Ixrodor {
  using System;
  using System.Globalization;

  public static class DateTimeExtensions {
    public static string ToInvariantString(this DateTime self, string format) {
      return self.ToString(format, DateTimeFormatInfo.InvariantInfo);
    }
    public static string ToInvariantString(this DateTime? self, string format) {
      return self == null ? null : self.Value.ToInvariantString(format);
    }
  }
}

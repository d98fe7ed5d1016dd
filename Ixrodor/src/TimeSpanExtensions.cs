/*
 * Scales or takes the absolute value by going through TotalSeconds as a double and back; for
 * example, 10 seconds multiplied by 1.5 gives 15 seconds.
 */
namespace Ixrodor {
  using System;

  public static class TimeSpanExtensions {
    public static TimeSpan Multiply(this TimeSpan time, double scale) { return TimeSpan.FromSeconds(time.TotalSeconds * scale); }
    public static TimeSpan Divide(this TimeSpan time, double scale) { return TimeSpan.FromSeconds(time.TotalSeconds / scale); }
    public static TimeSpan Abs(this TimeSpan time) { return TimeSpan.FromSeconds(Math.Abs(time.TotalSeconds)); }
  }
}

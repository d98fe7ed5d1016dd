/*
 * Returns the nullable's value or the alternative; the object overload boxes the value so the
 * fallback may be of any type.
 */
namespace System {
  using Ixrodor;

  public static class NullableExtensions {
    public static T GetValueOr<T>(this Nullable<T> self, T alternative)
        where T : struct {
      return self.HasValue ? self.Value : alternative;
    }

    public static object GetValueOr<T>(this Nullable<T> self, object alternative)
      where T : struct {
      return self.HasValue ? self.Value : alternative;
    }
  }
}

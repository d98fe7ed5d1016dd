/*
 * IsBlank is true when every character is a tab, newline, carriage return, space or full-width
 * space, so an empty string is blank. A null string throws in every method except IsNullOrBlank.
 */
namespace System {
  using Ixrodor;

  public static class StringExtensions {
    public static bool IsBlank(this string self) {
      int count = self.Length;
      for (int i = 0; i < count; i++) {
        switch (self[i]) {
          case '\t':
          case '\n':
          case '\r':
          case ' ':
          case '　':
            break;

          default:
            return false;
        }
      }
      return true;
    }

    public static bool IsNotBlank(this string self) {
      return !IsBlank(self);
    }

    public static bool IsNullOrBlank(this string self) {
      return self == null || IsBlank(self);
    }
  }
}

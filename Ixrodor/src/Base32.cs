/*
 * Converts bytes to text and back using 32 symbols, 0–9 then A–V, at five bits per character,
 * taking bits from the low end of each byte first. Decoding also accepts lowercase and ignores
 * trailing '=' padding; encoding writes none.
 */
namespace Ixrodor {
  using System;
  using System.Linq;
  using System.Text;

  public sealed class Base32 {
    public static byte[] FromBase32HexString(string str) {
      int length = str.Length - 1;
      for (; length >= 0 && str[length] == '='; length--) ;
      length++;

      // Only whole bytes are kept: 8 characters give 40 bits, which is 5 bytes, while 3 characters
      // give 15 bits, so 1 byte and the spare bits are dropped.
      var array = new byte[length * 5 / 8];

      for (int i = 0; i < length; i++) {
        int c = FromBase32HexChar(str[i]);
        int pos0 = (i * 5) / 8;
        int pos1 = (i * 5) % 8;

        array[pos0] |= (byte)(c << pos1);
        if (pos0 + 1 < array.Length) array[pos0 + 1] |= (byte)(c >> (8 - pos1));
      }
      return array;
    }
    static int FromBase32HexChar(char ch) {
      if ('0' <= ch && ch <= '9') return ch - '0';
      if ('A' <= ch && ch <= 'V') return ch - 'A' + 10;
      if ('a' <= ch && ch <= 'v') return ch - 'a' + 10;
      throw new FormatException();
    }
    public static string ToBase32HexString(byte[] data) {
      var rst = new StringBuilder((int)Math.Ceiling(data.Length * 8 / 5.0));
      int buf = 0;
      int bits = 0;

      for (int i = 0; i < data.Length; i++) {
        buf |= data[i] << bits;
        bits += 8;
        while (bits >= 5) {
          rst.Append(ToBase32HexChar(buf & 0x1F));
          buf >>= 5;
          bits -= 5;
        }
      }
      // Example: one byte 0xFF yields 'V' (its low five bits, 31), then '7' here from the three
      // bits left, and decoding "V7" rebuilds 0xFF.
      if (bits > 0) rst.Append(ToBase32HexChar(buf));
      return rst.ToString();
    }
    static char ToBase32HexChar(int value) {
      if (value < 0) throw new ArgumentOutOfRangeException();
      if (value < 0xA) return (char)('0' + value);
      //0xA~0x1F
      return (char)('A' + (value - 0xA));
    }
  }
}

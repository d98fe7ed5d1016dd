/*
 * Builds a form body as name=value pairs joined by "&". Each value is URL-encoded in the given
 * Encoding, and each name is left as given. WriteTo writes the accumulated text as UTF-8 bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace Ixrodor
{
  public class FormDataBuilder
  {
    public FormDataBuilder (Encoding encoding)
    {
      Encoding = encoding;
      buf = new StringBuilder ();
    }

    public readonly Encoding Encoding;
    private readonly StringBuilder buf;

    public override string ToString ()
    {
      return buf.ToString ();
    }

    /// <summary>
    /// Append("a", "x y") then Append("b", "1") gives "a=x+y&amp;b=1".
    /// </summary>
    public void Append (string name, string value)
    {
      if (buf.Length > 0)
        buf.Append ('&');
      buf.AppendFormat ("{0}={1}", name, HttpUtility.UrlEncode (value, Encoding));
    }

    public void Append (IEnumerable<KeyValuePair<string, string>> collection)
    {
      foreach (var kv in collection)
        Append (kv.Key, kv.Value);
    }

    public void WriteTo (Stream stream)
    {
      var bytes = Encoding.UTF8.GetBytes (ToString ());
      stream.Write (bytes, 0, bytes.Length);
    }
  }
}

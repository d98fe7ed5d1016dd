/*
 * Builds outgoing web requests, unwraps compressed response bodies and fetches a whole URL
 * asynchronously. QueryUrl chains these: it asks for gzip, reads the decompressed body into bytes
 * once the response arrives, closes the response, then calls the handler exactly once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;

namespace Ixrodor.Net
{
  public delegate void QueryUrlHandler<T> (HttpWebResponse response, byte[] result, Exception error, T state);

  public static class NetUtility
  {
    public static HttpWebRequest CreateDefaultRequest (string url, bool keepAlive, bool acceptGzip)
    {
      var req = (HttpWebRequest)WebRequest.Create (url);
      req.KeepAlive = keepAlive;
      if (acceptGzip)
        req.Headers[HttpRequestHeader.AcceptEncoding] = "gzip";
      return req;
    }

    /// <summary>
    /// The body of the response, decompressed as its Content-Encoding says.
    /// </summary>
    public static Stream GetPlainStream (this WebResponse response)
    {
      var stream = response.GetResponseStream ();
      var encoding = response.Headers[HttpResponseHeader.ContentEncoding];
      // Matching ignores case, so "GZIP" also decompresses; any other or missing Content-Encoding
      // returns the raw stream.
      if (string.Equals (encoding, "gzip", StringComparison.OrdinalIgnoreCase))
        return new GZipStream (stream, CompressionMode.Decompress);
      if (string.Equals (encoding, "deflate", StringComparison.OrdinalIgnoreCase))
        return new DeflateStream (stream, CompressionMode.Decompress);
      return stream;
    }

    /// <summary>
    /// Gets the url asynchronously and hands the whole plain body, or the error, to the handler
    /// once.
    /// </summary>
    public static void QueryUrl<T> (string url, QueryUrlHandler<T> handler, T state)
    {
      var req = CreateDefaultRequest (url, false, true);
      req.BeginGetResponse (ar =>
      {
        HttpWebResponse res = null;
        byte[] result = null;
        Exception error = null;
        try
        {
          // An HTTP error status makes EndGetResponse throw, leaving res null and error set.
          res = (HttpWebResponse)req.EndGetResponse (ar);
          using (var stream = res.GetPlainStream ())
            result = stream.ReadToEnd ();
        }
        catch (Exception ex)
        {
          error = ex;
        }
        finally
        {
          if (res != null)
            res.Close ();
        }
        // The response is already closed here, so only the byte array carries the body; result is
        // null whenever error is set.
        handler (res, result, error, state);
      }, null);
    }
  }
}

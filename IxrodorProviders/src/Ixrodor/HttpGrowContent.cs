using System;
using System.Net;
using System.Threading;
using Ixrodor.Net;

namespace Ixrodor.Http
{
  /// <summary>
  /// A remote file that only grows, read in steps. The first request takes the whole file; each
  /// later one asks for the bytes from (held - overlap) on, so a partial answer begins with the
  /// last overlap bytes already held.
  /// </summary>
  public sealed class HttpGrowContent : DisposableImpl
  {
    private readonly Uri url;
    private readonly int overlap;
    private readonly bool gzip;
    private readonly string userAgent;
    private long length;

    public HttpGrowContent (Uri url, int overlap, bool gzip, string userAgent)
    {
      this.url = url;
      this.overlap = overlap;
      this.gzip = gzip;
      this.userAgent = userAgent;
    }

    protected override void DisposeImpl ()
    {
    }

    /// <summary>
    /// Forgets what is held, so the next request is a full one.
    /// </summary>
    public void Reset ()
    {
      Interlocked.Exchange (ref length, 0);
    }

    /// <summary>
    /// skipCount is not used: the content keeps its own position in bytes.
    /// </summary>
    public void RetrieveData<T> (int skipCount, HttpWebResponseHandler<T> handler, T state)
    {
      var held = Interlocked.Read (ref length);
      var start = held > overlap ? held - overlap : 0;
      var req = NetUtility.CreateDefaultRequest (url.AbsoluteUri, false, gzip);
      if (userAgent != null)
        req.UserAgent = userAgent;
      req.Timeout = 10000;
      req.ReadWriteTimeout = 5000;
      if (start > 0)
        req.AddRange (start);
      req.BeginGetResponse (ar =>
      {
        HttpWebResponse res;
        try
        {
          res = (HttpWebResponse)req.EndGetResponse (ar);
        }
        catch (Exception ex)
        {
          handler (null, ex, state);
          return;
        }
        var offset = res.StatusCode == HttpStatusCode.PartialContent ? start : 0;
        handler (res, null, state, null, count => Interlocked.Exchange (ref length, offset + count));
      }, null);
    }
  }
}

using System;
using System.Net;

namespace Ixrodor
{
  /// <summary>
  /// Receives one HTTP answer, or the error instead of it. comnum is the number of the first line
  /// of a full body (null: 1); clcb, when given, is told the byte length of the body that the
  /// reader buffered.
  /// </summary>
  public delegate void HttpWebResponseHandler<T> (HttpWebResponse response, Exception error, T state, int? comnum = null, Action<long> clcb = null);
}

namespace Ixrodor {
  using System;
  using System.Threading;

  /// <summary>
  /// 時刻とスレッドの入口です。現在時刻はすべてここから取ります。
  /// </summary>
  public static class Chronos {
    public static DateTime UtcNow {
      get { return DateTime.UtcNow; }
    }

    /// <summary>
    /// Returns the thread unstarted; the caller names and starts it.
    /// </summary>
    public static Thread CreateThread(ThreadStart start) {
      return new Thread(start);
    }

    public static void Sleep(int milliseconds) {
      Thread.Sleep(milliseconds);
    }
  }
}

/*
 * Flush dequeues lazily as it is enumerated and stops at the first empty attempt; items not yet
 * enumerated stay queued.
 */
namespace Ixrodor {
  using System.Collections.Concurrent;
  using System.Collections.Generic;

  public static class QueueExtensions {
    public static IEnumerable<T> Flush<T>(this ConcurrentQueue<T> self) {
      T data;
      while (self.TryDequeue(out data)) {
        yield return data;
      }
    }
  }
}

/*
 * Keeps caches of values ordered by timestamp and trims them in the background. Each CacheList<T>
 * registers a weak reference to itself with the static base. A background thread wakes every 20
 * seconds and calls DoClean on each cache still reachable, dropping entries for collected ones. A
 * cache evicts from its oldest end when it grows past its maximum size or an entry outlives its
 * duration. Evicted IDisposable values go to the thread pool for disposal after the cache's locks
 * are released.
 */
namespace Ixrodor {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;

  /// <summary>
  /// バックグラウンドで定期的に掃除を行うキャッシュリストを集めて
  /// 掃除をするクラスを作ります
  /// </summary>
  public abstract class CacheList : DisposableImpl {
    /// <summary>
    /// Read once per loop pass, so setting it stops the cleaner only after its current sleep and
    /// cleaning pass finish.
    /// </summary>
    public static volatile bool Terminate = false;
    private static readonly LinkedList<WeakReference<CacheList>> instances;
    private static readonly ReaderWriterLockSlim rwlock;
    private static readonly Thread cleaner;
    private static readonly TimeSpan CLEAN_INTERVAL;
    private static WaitCallback disposer;

    /// <summary>
    /// クリーンアップ処理を実装します
    /// </summary>
    /// <returns>添えれているキャッシュリストの件数</returns>
    protected abstract int DoClean(ref List<IDisposable> buff);

    /// <summary>
    /// The cleaner starts the first time the type is touched, and as a background thread it does
    /// not keep the process running.
    /// </summary>
    static CacheList() {
      instances = new LinkedList<WeakReference<CacheList>>();
      rwlock = new ReaderWriterLockSlim();
      CLEAN_INTERVAL = TimeSpan.FromSeconds(20);
      disposer = DoDispose;
      cleaner = new Thread(DoKickClean);
      cleaner.Name = "CACHE_CLEANER";
      cleaner.IsBackground = true;
      cleaner.Start();
    }

    /// <summary>
    /// Returns the list node as an opaque key; Unregister casts it back, so only a value returned
    /// here may be passed there.
    /// </summary>
    protected static object Register(CacheList instance) {
      rwlock.EnterWriteLock(); try {
        return instances.AddLast(new WeakReference<CacheList>(instance));
      }
      finally {
        rwlock.ExitWriteLock();
      }
    }
    protected static void Unregister(object key) {
      var node = (LinkedListNode<WeakReference<CacheList>>)key;
      rwlock.EnterWriteLock(); try {
        instances.Remove(node);
      }
      finally {
        rwlock.ExitWriteLock();
      }
    }

    private static void DoKickClean() {
      while (!Terminate) {
        Thread.Sleep(CLEAN_INTERVAL);
        if (instances.Count == 0) continue;

        long total = 0;
        rwlock.EnterReadLock(); try {
          var node = instances.First;
          while (node != null) {
            CacheList entry;
            if (node.Value.TryGetTarget(out entry)) {
              try {
                total += entry.DoClean();
              }
              catch { }
              node = node.Next;
            }
            else {
              var next = node.Next;
              instances.Remove(node);
              node = next;
            }
          }
        }
        finally {
          rwlock.ExitReadLock();
        }
      }
    }

    /// <summary>
    /// The subclass collects evicted disposables into buff, which stays null when there are none.
    /// They are disposed on the thread pool, outside the subclass's locks.
    /// </summary>
    protected int DoClean() {
      List<IDisposable> buff = null;
      int rst = DoClean(ref buff);
      if (buff != null) DisposeAsync(buff);
      return rst;
    }

    protected static void AddToList<T>(ref List<T> list, T value) {
      if (list == null) list = new List<T>(8);
      list.Add(value);
    }

    /// <summary>
    /// Accepts either a list of disposables or a single one; a null state does nothing, and
    /// exceptions from Dispose are swallowed.
    /// </summary>
    private static void DoDispose(object state) {
      var list = state as IList<IDisposable>;
      if (list != null) {
        foreach (var item in list) {
          item.DisposeWithoutException();
        }
      }
      var obj = state as IDisposable;
      if (obj != null) obj.DisposeWithoutException();
    }

    protected static void DisposeAsync(IList<IDisposable> list) {
      ThreadPool.QueueUserWorkItem(disposer, list);
    }

    protected static void DisposeAsync(IDisposable obj) {
      ThreadPool.QueueUserWorkItem(disposer, obj);
    }
  }

  /// <summary>
  /// Entries live in a linked list kept in descending time order, newest first, and dict maps each
  /// value to its node for lookup.
  /// </summary>
  public class CacheList<T> : CacheList where T : IEquatable<T> {
    private readonly object key;
    private readonly string title;
    private readonly int minsize;
    private readonly int maxsize = Int32.MaxValue;
    private readonly TimeSpan duration = TimeSpan.FromDays(365);
    private readonly ReaderWriterLockSlim rwlock = new ReaderWriterLockSlim();
    private readonly LinkedList<CacheEntry> list = new LinkedList<CacheEntry>();
    private readonly Dictionary<T, LinkedListNode<CacheEntry>> dict = new Dictionary<T, LinkedListNode<CacheEntry>>();

    /// <summary>
    /// Every public constructor chains here, so each instance is registered with the background
    /// cleaner.
    /// </summary>
    private CacheList(string title) {
      this.title = title;
      key = Register(this);
    }

    public CacheList(int maxsize, string title)
      : this(title) {
      this.maxsize = maxsize;
    }

    public CacheList(TimeSpan duration, string title)
      : this(title) {
      this.duration = duration;
    }

    public CacheList(TimeSpan duration, int minSize, string title)
      : this(duration, title) {
      this.minsize = minSize;
    }

    public CacheList(TimeSpan duration, string title, IEqualityComparer<T> comparer)
      : this(duration, title) {
      this.dict = new Dictionary<T, LinkedListNode<CacheEntry>>(comparer);
    }

    protected override void DisposeImpl() {
      Unregister(key);
      this.Clear();
    }

    /// <summary>
    /// Removes from the tail while the list exceeds maxsize or the tail is older than duration,
    /// never going below minsize. Example: with minsize 2, maxsize 5, duration 10 minutes and
    /// entries aged 1, 3, 6 and 15 minutes, the 15-minute entry goes, the 6-minute one stops the
    /// loop, and 3 is returned.
    /// </summary>
    protected override int DoClean(ref List<IDisposable> buff) {
      if (list.Count <= minsize) return list.Count;

      rwlock.EnterUpgradeableReadLock(); try {
        bool entered = false; try {
          var time = DateTime.UtcNow;
          while (list.Count > minsize) {
            var node = list.Last;
            if (list.Count <= maxsize && time <= node.Value.Time + duration) {
              break;
            }
            var value = node.Value.Value;
            // The write lock is taken only once something must be removed, so a pass that evicts
            // nothing blocks no readers.
            if (!entered) {
              rwlock.EnterWriteLock();
              entered = true;
            }
            dict.Remove(value);
            list.RemoveLast();
            var obj = value as IDisposable;
            if (obj != null) CacheList.AddToList(ref buff, obj);
          }
          return list.Count;
        }
        finally {
          if (entered)
            rwlock.ExitWriteLock();
        }
      }
      finally {
        rwlock.ExitUpgradeableReadLock();
      }
    }

    public int Count {
      get { return list.Count; }
    }

    /// <summary>
    /// Values are gathered under the write lock but disposed afterwards on the thread pool; when
    /// none are disposable, buff stays null and the queued work does nothing.
    /// </summary>
    public void Clear() {
      List<IDisposable> buff = null;
      rwlock.EnterWriteLock(); try {
        foreach (var e in list) {
          var obj = e.Value as IDisposable;
          if (obj != null)
            AddToList(ref buff, obj);
        }
        list.Clear();
        dict.Clear();
      }
      finally {
        rwlock.ExitWriteLock();
      }
      DisposeAsync(buff);
    }

    struct CacheEntry {
      public T Value;
      public DateTime Time;

      public CacheEntry(T value, DateTime time) {
        this.Value = value;
        this.Time = time;
      }
    }

    /// <summary>
    /// Returns true only for a value not yet present; a refreshed existing value still returns
    /// false. An existing value is left alone when refresh is false or its stored time is not older
    /// than time; otherwise it moves to its new place.
    /// </summary>
    public bool Add(T value, DateTime time, bool refresh) {
      if (Disposed) return false;

      IDisposable deleted = null;

      rwlock.EnterUpgradeableReadLock(); try {
        LinkedListNode<CacheEntry> node;
        bool exists;
        if (exists = dict.TryGetValue(value, out node)) {
          if (!refresh || node.Value.Time >= time) return false;
        }
        var entry = new CacheEntry(value, time);
        if (node == null) {
          node = new LinkedListNode<CacheEntry>(entry);
        }

        rwlock.EnterWriteLock(); try {
          if (exists) list.Remove(node);
          // The entry is replaced under the write lock, so readers never see it half written.
          node.Value = entry;
          // Stored before the eviction below, which takes a value older than every entry of a
          // full list out of dict again.
          dict[value] = node;
          if (list.Count == 0) {
            list.AddFirst(node);
          }
          else {
            // Inserts before the first entry whose time is not newer: with times 10, 8, 5, a new 8
            // lands before the old 8, and a time older than all goes last.
            var n = list.First;
            for (; n != null; n = n.Next)
              if (n.Value.Time <= time)
                break;
            if (n != null)
              list.AddBefore(n, node);
            else
              list.AddLast(node);
            // Drops one entry from the oldest end; if it is disposable, it is disposed in the
            // finally below, after both locks are released.
            if (list.Count > maxsize) {
              var tmp = list.Last;
              list.RemoveLast();
              dict.Remove(tmp.Value.Value);
              deleted = tmp.Value.Value as IDisposable;
            }
          }
        }
        finally {
          rwlock.ExitWriteLock();
        }
        return !exists;
      }
      finally {
        rwlock.ExitUpgradeableReadLock();
        if (deleted != null) DisposeAsync(deleted);
      }
    }

    public bool Add(T value, DateTime time) { return Add(value, time, true); }
    public bool Add(T value, bool refresh) { return Add(value, DateTime.UtcNow, refresh); }
    public bool Add(T value) { return Add(value, true); }

    /// <summary>
    /// Unlike eviction and Clear, this does not dispose the removed value.
    /// </summary>
    public void Remove(T value) {
      rwlock.EnterWriteLock(); try {
        LinkedListNode<CacheEntry> node;
        if (dict.TryGetValue(value, out node)) {
          dict.Remove(value);
          list.Remove(node);
        }
      }
      finally {
        rwlock.ExitWriteLock();
      }
    }

    /// <summary>
    /// Finds the newest match under the read lock, with pred running inside it, then removes it
    /// under the write lock. If another thread removed the node in between, node.List is null and
    /// the call returns false without searching again.
    /// </summary>
    public bool PopLatest(Predicate<T> pred, out T hit) {
      LinkedListNode<CacheEntry> node = null;
      rwlock.EnterReadLock(); try {
        for (var tmp = list.First; tmp != null; tmp = tmp.Next) {
          if (pred(tmp.Value.Value)) {
            node = tmp;
            break;
          }
        }
      }
      finally {
        rwlock.ExitReadLock();
      }
      if (node == null) {
        hit = default(T);
        return false;
      }

      rwlock.EnterWriteLock(); try {
        if (node.List != null) {
          var obj = node.Value.Value;
          list.Remove(node);
          dict.Remove(obj);
          hit = obj;
          return true;
        }
      }
      finally {
        rwlock.ExitWriteLock();
      }
      hit = default(T);
      return false;
    }

    public DateTime GetLastUpdatedTime(T value) {
      rwlock.EnterReadLock(); try {
        // The dictionary indexer throws KeyNotFoundException for a value not in the cache.
        return dict[value].Value.Time;
      }
      finally {
        rwlock.ExitReadLock();
      }
    }

    public T[] ToArray(int limit = Int32.MaxValue) {
      // This first size is taken without the lock; the resize under the lock matches the count at
      // copy time, so up to limit newest values are returned.
      var arr = new T[Math.Min(limit, list.Count)];
      rwlock.EnterReadLock(); try {
        Array.Resize(ref arr, Math.Min(limit, list.Count));
        var node = this.list.First;
        for (int i = 0; i < arr.Length; i++) {
          arr[i] = node.Value.Value;
          node = node.Next;
        }
      }
      finally {
        rwlock.ExitReadLock();
      }
      return arr;
    }
  }
}

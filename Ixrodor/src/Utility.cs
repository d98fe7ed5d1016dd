/*
 * Static helpers that share no state apart from AppPath, which is set once in the static
 * constructor. They cover date-time text in one fixed invariant format, lazy collection creation
 * that tolerates races, locked copy-and-clear of collections, thread shutdown and callback waits,
 * full stream reads, and disposal that does not throw.
 */
namespace Ixrodor {
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using System.IO;
  using System.Globalization;

  /// <summary>
  /// よく使う処理です。
  /// </summary>
  public static class Utility {
    /// <summary>
    /// GetDateTime and Serialize share this format, so a round trip keeps hundredths of a second;
    /// ff truncates, so 56.789 seconds is written as 56.78.
    /// </summary>
    private const string DateTimeFormat = "yyyy/MM/dd HH:mm:ss.ff";

    public static readonly string AppPath;

    static Utility() {
      // Falls back to the current directory when the entry assembly or its location cannot be
      // read, for example when GetEntryAssembly returns null.
      try {
        AppPath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
      }
      catch (Exception) {
        AppPath = Environment.CurrentDirectory;
      }
    }

    public static DateTime GetDateTime(string dt) {
      return InvariantDateTime.ParseExact(dt, DateTimeFormat, DateTimeStyles.None);
    }

    public static string Serialize(DateTime dt) {
      return dt.ToInvariantString(DateTimeFormat);
    }

    /// <summary>
    /// List の初期化の際の競合を解決します
    /// </summary>
    public static void Add<TValue>(ref List<TValue> list, TValue value) {
      // Only creation is arbitrated: if two callers race, the list that loses the exchange is
      // discarded and both add to the winner, read back through ref.
      if (list == null)
        Interlocked.CompareExchange(ref list, new List<TValue>(), null);
      list.Add(value);
    }

    /// <summary>
    /// Dictionary の初期化の際の競合を解決します
    /// </summary>
    public static void Add<TKey, TValue>(ref Dictionary<TKey, TValue> dict, TKey key, TValue value) {
      if (dict == null)
        Interlocked.CompareExchange(ref dict, new Dictionary<TKey, TValue>(), null);
      dict.Add(key, value);
    }

    public static T[] FlushLocked<T>(this List<T> list) {
      T[] rst;
      // Copy and clear happen under one lock on the list, so code that also locks the list never
      // sees an item in both the result and the list.
      lock (list) {
        rst = list.ToArray();
        list.Clear();
      }
      return rst;
    }

    public static T[] ToArrayLocked<T>(this List<T> list) {
      lock (list) {
        return list.ToArray();
      }
    }
    /// <summary>
    /// Locks the enumerable object itself, which only excludes code that locks the same object.
    /// </summary>
    public static T[] ToArrayLocked<T>(this IEnumerable<T> list) {
      lock (list) {
        return list.ToArray();
      }
    }
    public static T[] ToArrayLockedWith<T>(this List<T> list, Object lockobj) {
      lock (lockobj) {
        return list.ToArray();
      }
    }
    public static T[] ToArrayLockedWith<T>(this IEnumerable<T> list, Object lockobj) {
      lock (lockobj) {
        return list.ToArray();
      }
    }

    public static TResult[] ToArrayLocked<TElement, TResult>(this IEnumerable<TElement> list, Func<TElement, TResult> selector) {
      // The selector runs inside the lock.
      lock (list) {
        return list.Select(selector).ToArray();
      }
    }

    public static TResult[] ToArrayLockedWith<TElement, TResult>(this IEnumerable<TElement> list, Func<TElement, TResult> selector, Object lockobj) {
      lock (lockobj) {
        return list.Select(selector).ToArray();
      }
    }

    public static bool RemoveLocked<T>(this IList<T> list, T item) {
      lock (list) {
        return list.Remove(item);
      }
    }

    /// <summary>
    /// Sets handle first to wake the thread, then waits up to 15 seconds unless the thread is null,
    /// the caller itself, or never started; a timeout prints a deadlock notice and carries on.
    /// Closing the handle under locker orders it with other code holding that lock.
    /// </summary>
    public static void JoinSafely(this Thread self, EventWaitHandle handle, Object locker) {
      handle.Set();
      if (self != null && self != Thread.CurrentThread && self.ThreadState != ThreadState.Unstarted && !self.Join(15000)) {
        //デッドロック検出
        Console.WriteLine("===== JoinSafety Detected DEADLOCK: {0} =====", self.Name);
      }
      if (locker == null) handle.Close();
      else lock (locker) handle.Close();
    }

    /// <summary>
    /// Runs start on its own thread and waits until it calls back through the action it is given.
    /// Waits for the callback, not just the thread, because start may finish its work and call
    /// back on another thread. A start that throws instead is rethrown here.
    /// </summary>
    internal static void WaitForCallback(Action<Action> start) {
      Exception thrown = null;
      using (var signal = new ManualResetEvent(false))
      using (var task = Task.Factory.StartNew(delegate {
        try {
          start(() => signal.Set());
        }
        catch (Exception error) {
          // Setting the signal here too keeps WaitOne from blocking forever when start throws
          // before calling back.
          thrown = error;
          signal.Set();
        }
      }, TaskCreationOptions.LongRunning)) {
        signal.WaitOne();
        // Waiting for the task as well makes sure it has finished before the task and the signal
        // are disposed.
        task.Wait();
      }
      if (thrown != null) throw thrown;
    }

    public static void WriteBytes(this Stream stream, byte[] data) {
      stream.Write(data, 0, data.Length);
    }
    /// <summary>
    /// 指定された長さまで読み込みます。
    /// 途中でストリームが終わった場合、残りは 0 のままです
    /// </summary>
    public static byte[] ReadBytes(this Stream stream, int length) {
      if (length < 0)
        throw new ArgumentOutOfRangeException("length must be 0 or more");

      var result = new byte[length];
      int offset = 0;
      while (offset < length) {
        // Stream.Read may return fewer bytes than asked before the end, so reading loops; a return
        // of 0 marks the end of the stream.
        var size = stream.Read(result, offset, length - offset);
        if (size == 0) break;
        offset += size;
      }
      return result;
    }
    /// <summary>
    /// ストリームが切断されるまで読み込みます
    /// </summary>
    public static byte[] ReadToEnd(this Stream stream) {
      var list = new List<byte[]>();
      var buffer = new byte[2048];
      while (true) {
        var result = stream.Read(buffer, 0, buffer.Length);
        if (result == 0) break;
        if (result < 0) throw new IOException("read length is less than 0");
        // Each chunk is copied out because buffer is reused; for example, 5000 bytes read in full
        // chunks become 2048, 2048 and 904, which are then joined in order.
        var temp = new byte[result];
        Array.Copy(buffer, temp, temp.Length);
        list.Add(temp);
      }
      var mem = new byte[list.Sum(e => e.Length)];
      var offset = 0;
      foreach (var temp in list) {
        temp.CopyTo(mem, offset);
        offset += temp.Length;
      }
      return mem;
    }

    /// <summary>
    /// オブジェクトを破棄しますが例外を投げません。
    /// もとの例外を形骸化させたくないとき等に利用します
    /// </summary>
    public static Exception DisposeWithoutException(this IDisposable obj) {
      // Returns the exception Dispose threw, or null when it succeeded or obj is null.
      if (obj != null) {
        try {
          obj.Dispose();
        }
        catch (Exception e) {
          return e;
        }
      }
      return null;
    }

    /// <summary>
    /// null である可能性のあるオブジェクトを Dispose します
    /// </summary>
    public static void DisposeIfNotNull(this IDisposable obj) {
      if (obj != null) obj.Dispose();
    }

    /// <summary>
    /// 参照を削除してから Dispose します
    /// </summary>
    public static void DisposeAndNull<T>(ref T obj) where T : class, IDisposable {
      // The reference is cleared before Dispose runs, so it is null even if Dispose throws, and a
      // second call does nothing.
      var tmp = obj;
      if (tmp != null) {
        obj = null;
        tmp.Dispose();
      }
    }

    /// <summary>
    /// 配列内のデータを比較して値が同じかどうかを調べます
    /// </summary>
    public static bool AreEqual(string[] arr1, string[] arr2) {
      // Two nulls are equal and one null is not; elements compare with string equality, which is
      // ordinal and case-sensitive.
      if (arr1 == null && arr2 == null) return true;
      if (arr1 == null || arr2 == null) return false;
      if (arr1.Length != arr2.Length) return false;
      for (int i = 0; i < arr1.Length; i++)
        if (arr1[i] != arr2[i])
          return false;
      return true;
    }

    public static bool AreEqual(byte[] arr1, byte[] arr2) {
      // The same rules apply to bytes: the arrays are equal only when their lengths and every byte
      // match.
      if (arr1 == null && arr2 == null) return true;
      if (arr1 == null || arr2 == null) return false;
      if (arr1.Length != arr2.Length) return false;
      for (int i = 0; i < arr1.Length; i++)
        if (arr1[i] != arr2[i])
          return false;
      return true;
    }
  }
}

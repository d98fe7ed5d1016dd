/*
 * GetValueOr returns the stored value or a fallback, default(TValue) when none is given, without
 * throwing on a missing key. FlushLocked copies and clears under a lock on the dictionary itself,
 * which only excludes code locking that same dictionary.
 */
namespace System.Collections.Generic {

  using System.Linq;
  using Ixrodor;

  public static class DictionaryExtensions {
    public static TValue GetValueOr<TKey, TValue>(this Dictionary<TKey, TValue> self, TKey key, TValue defaultValue) {
      TValue value;
      return self.TryGetValue(key, out value) ? value : defaultValue;
    }

    public static TValue GetValueOr<TKey, TValue>(this Dictionary<TKey, TValue> self, TKey key) {
      return self.GetValueOr(key, default(TValue));
    }

    public static KeyValuePair<TKey, TValue>[] FlushLocked<TKey, TValue>(this Dictionary<TKey, TValue> self) {
      lock (self) {
        var tmp = self.ToArray();
        self.Clear();
        return tmp;
      }
    }
  }
}

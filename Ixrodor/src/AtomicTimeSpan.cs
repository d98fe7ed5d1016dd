/*
 * Follows the AtomicDateTime pattern for a TimeSpan: reads through Value and writes through Set
 * each hold the SpinLock, which is released in finally with a memory barrier, and implicit
 * conversions go both ways.
 */
namespace Ixrodor {
  using System;
  using System.Threading;

  /// <summary>
  /// アトミックな変更が可能な TimeSpan 構造体です
  /// </summary>
  public struct AtomicTimeSpan {
    #region private member

    private SpinLock spin;
    private TimeSpan value;

    #endregion private member

    public TimeSpan Value {
      get {
        bool lockTaken = false;
        do {
          spin.Enter(ref lockTaken);
        }
        while (!lockTaken);
        try {
          return this.value;
        }
        finally {
          spin.Exit(true);
        }
      }
    }

    public void Set(TimeSpan value) {
      bool lockTaken = false;
      do {
        spin.Enter(ref lockTaken);
      }
      while (!lockTaken);
      try {
        this.value = value;
      }
      finally {
        spin.Exit(true);
      }
    }

    public static implicit operator TimeSpan(AtomicTimeSpan obj) {
      return obj.Value;
    }

    public static implicit operator AtomicTimeSpan(TimeSpan obj) {
      // A converted value starts with a new, unheld lock.
      return new AtomicTimeSpan { value = obj, spin = new SpinLock() };
    }
  }
}

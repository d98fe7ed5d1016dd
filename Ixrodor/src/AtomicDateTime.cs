/*
 * Holds a DateTime behind a SpinLock. The Value getter and Set each spin until the lock is taken,
 * touch the field, and release it in finally with a memory barrier. Implicit conversions let it
 * stand in for a DateTime in either direction.
 */
namespace Ixrodor {
  using System;
  using System.Threading;

  /// <summary>
  /// アトミックな変更が可能な DateTime 構造体です
  /// </summary>
  public struct AtomicDateTime {
    #region private member

    private SpinLock spin;
    private DateTime value;

    #endregion private member

    public DateTime Value {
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

    public void Set(DateTime value) {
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

    public static implicit operator DateTime(AtomicDateTime obj) {
      return obj.Value;
    }

    public static implicit operator AtomicDateTime(DateTime obj) {
      // Builds a new struct with a fresh, unheld lock, so assigning a DateTime replaces the field
      // and the lock together instead of going through Set.
      return new AtomicDateTime { value = obj, spin = new SpinLock() };
    }

    public static DateTime operator -(AtomicDateTime time, AtomicTimeSpan span) {
      return (DateTime)time - (TimeSpan)span;
    }
  }
}

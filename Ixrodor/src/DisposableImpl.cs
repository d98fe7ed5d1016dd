/*
 * Runs DisposeImpl at most once: whichever of Dispose or the finalizer first moves disposing from
 * 0 to 1 does the work, and later calls do nothing. A throwing DisposeImpl is reported on the
 * console, not rethrown, and SuppressFinalize is then skipped.
 */
namespace Ixrodor {

  using System;
  using System.Threading;

  /// <summary>
  /// IDisposable の実装の骨格部分を実装したのみの抽象クラスです。
  /// </summary>
  public abstract class DisposableImpl : IDisposable {
    #region private member

    private int disposing = 0;

    #endregion private member

    public bool Disposed { get { return Thread.VolatileRead(ref disposing) != 0; } }

    protected abstract void DisposeImpl();

    public void Dispose() {
      if (Interlocked.CompareExchange(ref disposing, +1, 0) == 0) {
        try {
          this.DisposeImpl();
          GC.SuppressFinalize(this);
        }
        catch (Exception ex) {
          Console.WriteLine("Dispose Failed: {0} ({1})", ex.Message, this.GetType().FullName);
        }
      }
    }

    ~DisposableImpl() { this.Dispose(); }
  }
}

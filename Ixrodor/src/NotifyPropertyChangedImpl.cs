/*
 * Lets subclasses raise PropertyChanged by calling FirePropertyChanged with a property name;
 * nothing is raised while no handler is attached.
 */
namespace Ixrodor {
  using System.ComponentModel;

  /// <summary>
  /// INotifyPropertyChanged の実装としての土台を実装した抽象クラスです。
  /// </summary>
  public abstract class NotifyPropertyChangedImpl : INotifyPropertyChanged {
    public event PropertyChangedEventHandler PropertyChanged;

    protected void FirePropertyChanged(string name) {
      if (this.PropertyChanged != null)
        this.PropertyChanged(this, new PropertyChangedEventArgs(name));
    }
  }
}

using System.Runtime.CompilerServices;
using System.Text;

namespace Ixrodor.Providers
{
  /// <summary>
  /// Shift_JIS and EUC-JP exist on .NET only once the code page provider is registered; this
  /// runs when the providers assembly loads, before MEF creates any provider.
  /// </summary>
  static class EncodingRegistration
  {
    [ModuleInitializer]
    internal static void Register ()
    {
      Encoding.RegisterProvider (CodePagesEncodingProvider.Instance);
    }
  }
}

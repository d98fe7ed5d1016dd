/*
 * Fetches the page at BbsTableUrl asynchronously, decodes it with BbsMenuEncoding and turns it
 * into board entries through the subclass's parser. The handler gets either the boards with a null
 * error, or null with the error.
 */
using System;
using System.Net;
using System.Text;
using Ixrodor.Net;

namespace Ixrodor.Providers
{
  /// <summary>
  /// A provider whose board menu is one page at BbsTableUrl, decoded with BbsMenuEncoding.
  /// </summary>
  public abstract class BbsProvider : Provider
  {
    protected abstract string BbsTableUrl { get; }

    public abstract Encoding BbsMenuEncoding { get; }

    protected abstract BoardInfo[] ParseBoardTableContent (string text);

    protected override void CreateBoardMenuImpl (BoardMenuHandler handler)
    {
      NetUtility.QueryUrl (BbsTableUrl, delegate (HttpWebResponse response, byte[] result, Exception error, object state)
      {
        if (error != null)
        {
          handler (null, error);
          return;
        }
        BoardInfo[] boards;
        // A decoding or parsing failure goes to the handler as its error instead of escaping the
        // query callback.
        try
        {
          boards = ParseBoardTableContent (BbsMenuEncoding.GetString (result));
        }
        catch (Exception ex)
        {
          handler (null, ex);
          return;
        }
        handler (boards, null);
      }, null);
    }
  }
}

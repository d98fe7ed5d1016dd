/*
 * Exposes the demo board through MEF. It builds the board menu by resolving a fixed demo URL
 * through Service.ParseUrl and reports either that one board or an empty list.
 */
using System.IO;
using Ixrodor;
using Ixrodor.Providers.Nichannel;
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Demonstration
{
	[Export(typeof(Provider))]
	class BbsProviderImpl : Provider
	{
		readonly BoardDesc myBoardDesc = BoardDesc.Create(new BoardKey("demo.commentview.example", "demo1"), "localhost", "demo1");
		public override string Title { get { return "Demo"; } }

		public override string ToString()
		{
			return "demo.commentview.example";
		}
		protected override void CreateBoardMenuImpl(BoardMenuHandler handler)
		{
			BoardDesc? bdesc;
			ArticleDesc? adesc;
			var service = Service.ParseUrl("http://demo.commentview.example/demo1/", out bdesc, out adesc);
			// If no service resolves the URL, or it resolves without a board, the handler still
			// gets called, with an empty array.
			if (service != null && bdesc != null) {
				handler(new[]{new BoardInfo(service, bdesc.Value, "デモ板", "デモ")}, null);
			} else {
				handler(new BoardInfo[0], null);
			}
		}
	}
}

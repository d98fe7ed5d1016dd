/*
 * Provides a board list through an exported Provider: the base class fetches a Shift_JIS menu from
 * a fixed URL, and the text is parsed as tab-separated lines by TextBoardMenuParser.
 */
using System.ComponentModel.Composition;
using System.Text;

namespace Ixrodor.Providers.LiveRacing {
	[Export(typeof(Provider))]
	class BbsProviderImpl : BbsProvider {

		public override string Title {
			get { return "LiveRacing"; }
		}

		public override Encoding BbsMenuEncoding {
			get { return Encoding.GetEncoding("Shift_JIS"); }
		}

		protected override string BbsTableUrl {
			get { return "http://menu-api.example/menu/live-racing.brd"; }
		}

		public override string ToString() {
			return "live-racing.net";
		}

		/// <summary>
		/// Turns the decoded menu text into boards, with no filtering beyond what the parser
		/// applies.
		/// </summary>
		protected override BoardInfo[] ParseBoardTableContent(string text) {
			var parser = new TextBoardMenuParser();
			return parser.Parse(text);
		}
	}
}

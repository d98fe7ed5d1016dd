/*
 * Provides the vip2ch board list by fetching a Shift_JIS HTML menu and handing it to
 * HtmlBoardMenuParser. Two regexes pick out the group headers and the board links.
 */
using System.ComponentModel.Composition;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixrodor.Providers.Vip2ch {
	[Export(typeof(Provider))]
	class BbsProviderImpl : BbsProvider {

		/// <summary>
		/// Matches upper-case markup only, because no IgnoreCase option is set.
		/// </summary>
		private static readonly Regex reGroup = new Regex(
			@"<BR><B>(?<grpname>[^<]+)</B><BR>");
		/// <summary>
		/// The href is captured unquoted, up to the closing bracket.
		/// </summary>
		private static readonly Regex reCategory = new Regex(
			@"<A HREF=(?<href>[^>]+)>(?<name>[^<]+)</A>");

		protected override string BbsTableUrl {
			get { return "http://ex14.vip2ch.com/bbsmenu.html"; }
		}

		public override string Title {
			get { return "VIPサービスBBS"; }
		}

		public override Encoding BbsMenuEncoding {
			get { return Encoding.GetEncoding("Shift_JIS"); }
		}

		public override string ToString() {
			return "vip2ch.com";
		}

		protected override BoardInfo[] ParseBoardTableContent(string text) {

			var parser = new HtmlBoardMenuParser() {
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reCategory
			};

			return parser.Parse(text);

		}
	}
}

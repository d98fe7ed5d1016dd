/*
 * Exports a board-menu provider that reads a Shift_JIS menu page and turns it into board entries
 * with a regex-driven HTML menu parser.
 */
namespace Ixrodor.Providers.YyKakiko
{
	using System.ComponentModel.Composition;
	using System.Text.RegularExpressions;

	[Export(typeof(Provider))]
	class BbsProviderImpl : BbsProvider
	{
		/// <summary>
		/// Captures each link's href and text as one board entry.
		/// </summary>
		static readonly Regex reCategory = new Regex(@"<a href=""(?<href>[^""]+)"">(?<name>[^<]+)</a>");
		/// <summary>
		/// Captures a group heading from bold text that ends with a closing anchor tag.
		/// </summary>
		static readonly Regex reGroup = new Regex(@"<b>(?<grpname>[^<]+)</a></b>");

		protected override string BbsTableUrl
		{
			get { return @"http://menu.yy.60.kg/"; }
		}

		public override string Title
		{
			get { return "yyかきこ"; }
		}

		public override System.Text.Encoding BbsMenuEncoding
		{
			get { return System.Text.Encoding.GetEncoding("Shift_JIS"); }
		}

		public override string ToString()
		{
			return "yy.kakiko.com";
		}

		/// <summary>
		/// A new parser is built on each call, and the shared static regexes are handed to it.
		/// </summary>
		protected override BoardInfo[] ParseBoardTableContent(string text)
		{
			return new HtmlBoardMenuParser {
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reCategory
			}.Parse(text);
		}
	}
}

/*
 * Builds the jikkyo.org board list. It fetches the menu page at BbsTableUrl, decodes it as
 * Shift_JIS, and parses it with HtmlBoardMenuParser using two regexes, one for group headings and
 * one for board links.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using Ixrodor;
using Ixrodor.Providers.LiveRacing;
using System.ComponentModel.Composition;

namespace Ixrodor.Providers.Jikkyo
{
	[Export(typeof(Provider))]
	class BbsProviderImpl : BbsProvider
	{
		/// <summary>
		/// Matches a group heading written as bold text between two `&lt;BR&gt;` tags. The match is
		/// case-sensitive, so only uppercase tags match.
		/// </summary>
		static readonly Regex reGroup = new Regex("<BR><B>(?<grpname>[^<]+)</B><BR>");
		/// <summary>
		/// Captures the unquoted link target as `href` and the link text as `name`. It is
		/// case-sensitive and expects no other attributes in the tag.
		/// </summary>
		static readonly Regex reCategory = new Regex("<A HREF=(?<href>[^>]+)>(?<name>[^<]+)</A>");

		protected override String BbsTableUrl
		{
			get { return "http://jikkyo.org/menu.html"; }
		}

		public override String Title { get { return "jikkyo.org"; } }
		public override Encoding BbsMenuEncoding { get {return Encoding.GetEncoding("Shift_JIS");} }

		public override string ToString()
		{
			return "jikkyo.org";
		}

		protected override BoardInfo[] ParseBoardTableContent(String text)
		{
			return new HtmlBoardMenuParser() {
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reCategory
			}.Parse(text);
		}
	}
}

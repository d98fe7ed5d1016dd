/*
 * Abstract base for 5ch-style board-menu providers. It parses the menu HTML between
 * TableStartingText and TableClosingText, which subclasses may override, using case-insensitive
 * group and link regexes. For each board it records the first label of its host in the static
 * SubdomainTable, keyed by board name, and ArticleReaderImpl3 reads that table when it builds
 * requests.
 */
using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.ComponentModel.Composition;
using System.Text;

namespace Ixrodor.Providers.Nichannel
{
	[Export(typeof(Provider))]
	abstract class BbsProviderImpl : BbsProvider
	{
		static readonly Regex reGroup = new Regex("<B>(?<grpname>[^<]+)</B>", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
		/// <summary>
		/// The href ends at a space or `&gt;`, so extra attributes after it are allowed and
		/// skipped.
		/// </summary>
		static readonly Regex reCategory = new Regex("<A HREF=(?<href>[^ >]+)( [^>]*)?>(?<name>[^<]+)</A>", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

		public override Encoding BbsMenuEncoding { get { return Encoding.GetEncoding("Shift_JIS"); } }

		public override string ToString()
		{
			return "2ch.net";
		}

		// url
		// http://mevius.5ch.net/usagi/      : mevius
		// http://ex24.5ch.net/news/         : ex24
		// http://kita.5ch.net/news4vip/     : kita
		// http://mac.5ch.net/news4vip/      : mac
		// http://www.5ch.net/tavi/          : www
		// http://itest.5ch.net/liveuranus/  : itest

		// 2ch のサーバは板名が他の板とダブらないので板名をキーにする。
		// http://kita.5ch.net/test/read.cgi/news4vip/1498800830/
		// kita : news4vip


		protected override BoardInfo[] ParseBoardTableContent(string text)
		{
			var rs = new HtmlBoardMenuParser() {
				TableStartingText = TableStartingText,
				TableClosingText = TableClosingText,
				GroupHtmlExpression = reGroup,
				BoardHtmlExpression = reCategory
			}.Parse(text);
			foreach (var b in rs) {
				var subdomain = b.Desc.WebEntityUrl.Host.Split('.')[0];
				SubdomainTable[b.Key.Name] = subdomain;
			}
			return rs;
		}

		protected virtual string TableStartingText { get { return "<A HREF=http"; } }
		protected virtual string TableClosingText { get { return "</font>"; } }

		/// <summary>
		/// Static and concurrent, so it is shared by all providers and readers. Keys compare
		/// ordinally, ignoring case.
		/// </summary>
		public static readonly ConcurrentDictionary<string, string> SubdomainTable = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	}
}

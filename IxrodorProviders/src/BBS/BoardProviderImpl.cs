/*
 * Base for a site provider that turns the site's board menu into BoardInfo records.
 * RetrieveBoardList tries each BbsTableUrl in turn, decodes the text with Encoding, and hands it
 * to ParseBoardTableContent. Subclasses route that to one of two parsers: Parse2chStyleBoardTable
 * for HTML menus or ParseCommonBoardList for tab-separated lists. Permanent URLs are built from
 * DomainName and one path segment by GetPermanentUrl, which subclasses may override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers.BBS
{
	abstract class BoardProviderImpl : BoardProvider
	{
		static readonly Regex reGroup = new Regex(@"<B>(?<grpname>[^<]+)</B>");
		// <A HREF=http://foo/bar/>ほげ</a>
		static readonly Regex reCategory = new Regex(@"<A HREF=(?<href>[^ >]+)>(?<name>[^<]+)</(A|a)>");

		public abstract Encoding            Encoding { get; }

		public virtual string[]             BbsTableUrl { get { return null; } }
		/// <summary>
		/// Takes the first path segment as the board part under DomainName. For example, a web path
		/// of /news/ gives the segment news.
		/// </summary>
		protected virtual Uri              GetPermanentUrl(Uri webEntityUrl)
		{
			// http://node/dir/ == node:/dir == permanentUrl
			var comp = webEntityUrl.AbsolutePath.Split('/');
			var permanent = string.Format("http://{0}/{1}", DomainName, comp[1]);
			return BoardInfo.ParsePermanentUrl(permanent);
		}

		/// <summary>
		/// The category is the first path segment of url, the same segment the default
		/// GetPermanentUrl uses.
		/// </summary>
		public override BoardInfo Produce(Uri url, string title)
		{
			var comp = url.AbsolutePath.Split('/');
			var permanentUrl = GetPermanentUrl(url);
			var webEntityUrl = BoardInfo.ParseWebEntityUrl(url.ToString());
			return new BoardInfo(this, title, comp[1], permanentUrl, webEntityUrl);
		}

		/// <summary>
		/// With no table URLs the result is an empty array. A table URL that returns null, or
		/// parses to no boards, moves on to the next one; if none yields boards the result is null.
		/// The same encoding variable is passed by ref to every QueryUrl call.
		/// </summary>
		public override BoardInfo[] RetrieveBoardList()
		{
			if (BbsTableUrl == null)
				return new BoardInfo[0];

			string encoding = null;
			foreach (var appUrl in BbsTableUrl)
			{
				var rawText = NetUtility.QueryUrl(appUrl, ref encoding);
				if (rawText == null)
					continue;

				string text = this.Encoding.GetString(rawText);
				var info = ParseBoardTableContent(text);
				if (info.Length > 0)
					return info;
			}
			return null;
		}

		protected virtual BoardInfo[]       ParseBoardTableContent(string text)
		{
			throw new NotSupportedException();
		}

		// in e.g. 2ch, 2ch clones
		protected BoardInfo[] Parse2chStyleBoardTable(string html)
		{
			var list = new List<BoardInfo>();

			var start = html.IndexOf(this.TableStartingText);
			if (start >= 0)
			{
				var closing = html.IndexOf(this.TableClosingText, start);
				if (closing >= 0)
					html = html.Substring(start, closing + this.TableClosingText.Length - start);
			}

			MatchCollection groupList = reGroup.Matches(html);
			MatchCollection categoryList = reCategory.Matches(html);

			for (var i = 0; i < categoryList.Count; i++)
			{
				string bname, groupName = null;

				var match = categoryList[i];
				var bhref = match.Groups["href"].Value.Trim('"');
				bname = HttpUtility.HtmlDecode(match.Groups["name"].Value.Trim());

				// find current group
				for (var j = groupList.Count - 1; j >= 0; --j)
				{
					var gmatch = groupList[j];
					if (gmatch.Index < match.Index)
					{
						groupName = HttpUtility.HtmlDecode(gmatch.Groups["grpname"].Value.Trim());
						break;
					}
				}

				if (groupName != null) // may fail in case of 2ch's special page (http://be.2ch.net/ 特別企画コーナー etc.)
				{
					var webEntityUrl = BoardInfo.ParseWebEntityUrl(bhref);
					var permanentUrl = GetPermanentUrl(webEntityUrl);
					var comp = webEntityUrl.AbsolutePath.Split('/');
					if (comp.Length > 2)
						list.Add(new BoardInfo(this, bname, groupName, permanentUrl, webEntityUrl));
				}
			}

			return list.Distinct().ToArray();
		}

		protected virtual string             TableStartingText { get { throw new NotSupportedException(); } }
		protected virtual string             TableClosingText { get { throw new NotSupportedException(); } }

		/// <summary>
		/// Each line is tab-separated. A non-empty first column sets the category for the lines
		/// that follow it; until then a fixed default category is used. Otherwise columns 1 to 3
		/// are host, path and board name. Only boards whose host ends with DomainName are kept, and
		/// reading stops at the first empty line.
		/// </summary>
		protected BoardInfo[]                ParseCommonBoardList(string html)
		{
			var result = new List<BoardInfo>();

			var reader = new StringReader(html);

			string category = "不明";
			while (!string.IsNullOrEmpty(html = reader.ReadLine()))
			{
				var comp = html.Split('\t');
				if (comp[0].Length > 0)
				{
					category = comp[0]; // 部門名
					continue;
				}

				var n = BoardInfo.ParseWebEntityUrl(string.Format("http://{0}/{1}", comp[1], comp[2]));
				if (n.Host.EndsWith(this.DomainName))
					result.Add(new BoardInfo(this, comp[3], category, GetPermanentUrl(n), n));
			}

			return result.ToArray();
		}
	}
}

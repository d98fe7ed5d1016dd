/*
 * Base for a board. It holds the board's BoardInfo, resolves URLs relative to the board's web
 * address, and fetches the board's thread list. The text encoding is chosen once in the
 * constructor from the permanent URL's host. QueryArticleListImpl downloads SubjectUrl, which
 * subclasses define, and parses each line with reSubject into ArticleInfo entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers.BBS
{
	abstract class BoardImpl : Board
	{
		private readonly BoardInfo      info;
		// rather to board provider?
		private readonly Encoding       encoding;
		/// <summary>
		/// For a line such as 1234567890&lt;&gt;Some title (12): tkey is 1234567890, title is "Some
		/// title " (trimmed later), and num is 12. A comma can stand in place of &lt;&gt;.
		/// </summary>
		private static readonly Regex reSubject = new Regex(@"^(?<tkey>[^<]+)(,|<>)(?<title>.+)\((?<num>[0-9]+)\)$");

		public abstract Uri SubjectUrl { get; }

		[Obsolete]
		public string HostName { get { return info.WebEntityUrl.Host; } }
		public override string Name { get { return info.Name; } }
		public override Uri PermanentUrl { get { return info.PermanentUrl; } }
		public override Uri WebEntityUrl { get { return info.WebEntityUrl; } }
		/// <summary>
		/// Resolved against WebEntityUrl, so for a board at /dir/ this points to /test/bbs.cgi on
		/// the same host.
		/// </summary>
		public virtual Uri CgiUri { get { return GetRelativeUrl("../test/bbs.cgi?guid=ON"); } }

		[Obsolete]
		public string BasePath { get { return info.Name; } }

		/// <summary>
		/// Returns null instead of throwing when the path cannot be combined with WebEntityUrl.
		/// </summary>
		public Uri GetRelativeUrl(string relativePath)
		{
			Uri result;
			if (Uri.TryCreate(WebEntityUrl, relativePath, out result))
				return result;
			return null;
		}

		public BoardImpl(BoardInfo info)
		{
			this.info = info;
			if (this.PermanentUrl.Host == "jbbs.livedoor.jp")
				encoding = Encoding.GetEncoding("euc-jp");
			else
				encoding = Encoding.GetEncoding("shift_jis");
		}

		#region from Board impl
		public override string Title { get { return info.Title; } }
		#endregion

		#region from BoardImpl impl
		public Encoding Encoding
		{
			get { return encoding; }
		}
		/// <summary>
		/// Threads keep the file's order. Each matched line takes the next index, counting from
		/// zero, and unmatched lines are skipped without using an index. Any WebException,
		/// including a timeout after 3000 ms, gives null rather than an empty array.
		/// </summary>
		protected override ArticleInfo[] QueryArticleListImpl()
		{
			var req = WebRequest.Create(SubjectUrl);
			req.Timeout = 3000;

			try
			{
				List<ArticleInfo> list = new List<ArticleInfo>();
				var response = req.GetResponse();
				using (var stream = response.GetResponseStream())
				{
					var reader = new StreamReader(stream, this.encoding);
					int number = 0;
					string line;
					while (!string.IsNullOrEmpty(line = reader.ReadLine()))
					{
						var match = reSubject.Match(line);
						if (match.Success)
						{
							var thread = ArticleKey.Parse(match.Groups["tkey"].Value);
							string title = HttpUtility.HtmlDecode(match.Groups["title"].Value.TrimEnd());
							string count = match.Groups["num"].Value;
							list.Add(new ArticleInfo(thread, title, number++, int.Parse(count)));
						}
					}
				}

				response.Close();

				return list.ToArray();
			}
			catch (WebException)
			{
				return null;
			}
		}
		#endregion
	}
}

/*
 * Parses thread data lines whose fields are separated by <>: name, mail, date with an optional ID,
 * then the body with <br> line breaks. Data comes from an HttpGrowContent on the article's DatUri;
 * bg20Page is used in its place whenever it is set. A line whose date does not parse is checked
 * for over-1000 markers before the error is rethrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Ixrodor.Providers.BBS.Nichannel
{
	class ArticleReaderExt : ArticleReaderImpl
	{
		static readonly Regex reEntry = new Regex(@"<>");
		static readonly Regex reAnchor = new Regex(@"<a href=[^>]+>(?<text>[^<]+)</a>");
		// 2006/08/02(水) 19:01:25.83
		static readonly Regex reDateTime = new Regex(@"(?<date>\d{4}/\d{2}/\d{2})(\(.\))? (?<time>\d{2}:\d{2}:\d{2}(\.\d{2})?)( ID:(?<id>[^ <]+))?");

		private readonly HttpGrowContent mainPage;
		private readonly HttpGrowContent bg20Page;

		public ArticleReaderExt(ArticleImpl article, Encoding encoding) :
			base(article, encoding)
		{
			mainPage = new HttpGrowContent(this.article.DatUri);
		}

		protected override void DisposeImpl()
		{
			mainPage.DisposeIfNotNull();
			// bg20Page is never assigned, so DisposeIfNotNull is called on null here.
			bg20Page.DisposeIfNotNull();
		}

		protected override void ResetReaderStatus()
		{
			this.mainPage.Reset();
			if (this.bg20Page != null)
				this.bg20Page.Reset();
		}

		protected override HttpWebResponse RetrieveData()
		{
			if (this.bg20Page != null)
				return this.bg20Page.RetrieveData();
			return this.mainPage.RetrieveData();
		}

		protected override Comment ParseComment(int number, string entry)
		{
			// 名前<>
			// メールアドレス<>
			// 投稿日時+ID<>
			// 本文
			var comps = reEntry.Split(entry);
			// A line with fewer than four fields throws here, before the try block, so it never
			// reaches the over-1000 checks.
			if (comps.Length < 4)
				throw new FormatException("フィールドが不足しています: " + entry);

			var raw = comps[3];
			// In each body line, anchor tags are replaced by their link text, then HTML entities
			// are decoded, then trailing whitespace is trimmed.
			var lines = raw.Split(new string[] { "<br>" }, StringSplitOptions.None)
				.Select(line => reAnchor.Replace(line, "$1"))
				.Select(line => HttpUtility.HtmlDecode(line))
				.Select(line => line.TrimEnd())
				.ToArray();

			try
			{
				var dt = reDateTime.Match(comps[2]);
				if (!dt.Success)
					throw new FormatException(comps[2]);
				var dateString = dt.Groups["date"].Value + " " + dt.Groups["time"].Value;
				// The FFF format accepts the time with or without a fraction, so 19:01:25.83 and
				// 19:01:25 both parse. No time-zone conversion is applied.
				var utc = DateTime.ParseExact(dateString, "yyyy/MM/dd HH:mm:ss.FFF", System.Globalization.CultureInfo.InvariantCulture);
				var name = comps[0];
				string footnote = null;
				// A name ending in <b> is split at its last </b>, and the text after that, minus
				// the trailing <b>, becomes the footnote. For abc </b>xyz<b> the name becomes abc
				// and the footnote xyz.
				if (name.EndsWith("<b>")) // 真ん中あたりに暗号文があるパターン
				{
					var foot = name.LastIndexOf("</b>");
					footnote = name.Substring(foot + 4);
					footnote = footnote.Substring(0, footnote.Length - 3).Trim();
					name = name.Substring(0, foot).TrimEnd();
				}

				return new Comment(article.PermanentUrl, number, name, footnote, comps[1], dt.Groups["id"].Value, lines, utc);
			}
			catch
			{
				// Any failure above is tested against two checks: the date field for full-width or
				// ASCII "over" text (lower-cased first), and the body for a fixed phrase. A match
				// returns Comment.Over1000, which makes the caller stop reading.
				if (comps[2].ToLower().Contains("ｏｖｅｒ"))
					return Comment.Over1000; // 全角
				if (comps[2].ToLower().Contains("over"))
					return Comment.Over1000; // 半角
				if (comps[3].Contains("もう書け"))
					return Comment.Over1000;
				throw;
			}
		}
	}
}

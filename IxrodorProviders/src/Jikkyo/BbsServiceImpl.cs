/*
 * Maps jikkyo.org URLs to board and article keys and creates dat-file readers for articles.
 * Comment typing and content extraction are delegated to NichannelUtil with the same `false` flag,
 * and text is decoded as Shift_JIS.
 */
using System;
using Ixrodor;
using Ixrodor.Providers.LiveRacing;
using System.ComponentModel.Composition;
using Ixrodor.Providers.Nichannel;
using System.Text;

namespace Ixrodor.Providers.Jikkyo
{
	[Export(typeof(Service))]
	class BbsServiceImpl : BbsService
	{
		static readonly string[] HOSTS = new string[]{
			".jikkyo.org",
		};

		public override string Domain { get { return "jikkyo.org"; } }
		public override string[] Hosts { get { return HOSTS; } }
		// 規約から。
		public override int CommentCountLimit { get { return 1000; } }
		public override Encoding Encoding { get { return Encoding.GetEncoding("Shift_JIS"); } }

		/// <summary>
		/// Worked cases: "/board/" gives 1 term, so board "board". "/test/read.cgi/board/1234/"
		/// gives 4 terms, so board terms[2] is "board" and article terms[3] is "1234". A fifth
		/// segment is accepted and not used. Any other count returns false with both outputs null.
		/// </summary>
		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			string[] terms = location.AbsolutePath.Trim('/').Split('/');
			switch (terms.Length) {
				case 1:
					bdesc = new BoardDesc(new BoardKey(this, terms[0]), location);
					adesc = null;
					return true;
				case 4:
				case 5:
					bdesc = new BoardDesc(new BoardKey(this, terms[2]), location);
					adesc = new ArticleDesc(new ArticleKey(this, terms[2], terms[3]), location);
					return true;
			}
			bdesc = null;
			adesc = null;
			return false;
		}
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
		{
			Uri requestUrl = new Uri(string.Format("http://{0}/{1}/dat/{2}.dat",
					desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName));
			return new ArticleReaderImpl(requestUrl, Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
		{
			// Indexes data[0] to data[2] directly, so a comment with fewer than three data fields
			// throws IndexOutOfRangeException.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
		{
			return NichannelUtil.ExtractCommentContents(comment, false);
		}
	}

}

/*
 * Maps live-racing.net URLs, which live under a "livebbs/" path prefix, to board and article keys,
 * and creates dat-file readers for articles. Each segment index is one higher than for a site
 * without the prefix. Comment typing and extraction use NichannelUtil, and text is Shift_JIS.
 */
using System;
using Ixrodor;
using Ixrodor.Providers.Nichannel;
using System.ComponentModel.Composition;
using Ixrodor.Providers.LiveRacing;
using System.Text;

namespace Ixrodor.Providers.LiveRacing
{
	[Export(typeof(Service))]
	class BbsServiceImpl : BbsService
	{
		public override string Domain { get { return "live-racing.net"; } }
		public override int CommentCountLimit { get { return 1000; } }
		public override Encoding Encoding { get { return Encoding.GetEncoding("Shift_JIS"); } }

		protected override String BasePath {
			get { return "livebbs/"; }
		}
		/// <summary>
		/// Worked cases: "/livebbs/b/" gives 2 terms, so board terms[1] is "b". A third segment is
		/// tolerated. "/livebbs/test/read.cgi/b/1234/" gives 5 terms, so board terms[3] is "b" and
		/// article terms[4] is "1234". A sixth segment is tolerated. Other counts return false.
		/// </summary>
		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc)
		{
			string[] terms = location.AbsolutePath.Trim('/').Split('/');
			switch (terms.Length) {
				case 2:
				case 3:
					bdesc = new BoardDesc(new BoardKey(this, terms[1]), location);
					adesc = null;
					return true;
				case 5:
				case 6:
					bdesc = new BoardDesc(new BoardKey(this, terms[3]), location);
					adesc = new ArticleDesc(new ArticleKey(this, terms[3], terms[4]), location);
					return true;
			}
			bdesc = null;
			adesc = null;
			return false;
		}
		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime)
		{
			Uri requestUrl = new Uri(string.Format("http://{0}/livebbs/{1}/dat/{2}.dat",
					desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName));
			return new ArticleReaderImpl(requestUrl, Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data)
		{
			// data needs at least three entries, otherwise the indexing throws.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], false);
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment)
		{
			return NichannelUtil.ExtractCommentContents(comment, false);
		}
	}

}

/*
 * Maps jbbs.shitaraba.net URLs to board and article keys, where a board name is "category/number".
 * It builds the readers and posting sessions that speak the site's EUC-JP CGI interface.
 */
using System;
using System.ComponentModel.Composition;
using System.Text;
using Ixrodor.Net;
using Ixrodor.Providers.Nichannel;

namespace Ixrodor.Providers.Shitaraba {
	[Export(typeof(Service))]
	class BbsServiceImpl : BbsService {

		public override string Domain {
			get { return "jbbs.shitaraba.net"; }
		}

		public override int CommentCountLimit {
			get { return 1000; }
		}

		public override Encoding Encoding {
			get { return Encoding.GetEncoding("euc-jp"); }
		}

		/// <summary>
		/// For example, "/game/123/" gives 2 segments and board "game/123".
		/// "/bbs/read.cgi/game/123/456/" gives 5 segments, with board "game/123" and article "456".
		/// A sixth segment, such as a range, is accepted and ignored. Any other count is rejected.
		/// </summary>
		protected override bool ParseUrlImpl(Uri location, out BoardDesc? bdesc, out ArticleDesc? adesc) {

			string[] segments = location.AbsolutePath.Trim('/').Split('/');
			int segmentCount = segments.Length;

			switch (segmentCount) {
				case 2:
					var boardName = segments[0] + '/' + segments[1];
					bdesc = new BoardDesc(new BoardKey(this, boardName), location);
					adesc = null;
					return true;

				case 5:
				case 6:
					boardName = segments[2] + '/' + segments[3];
					bdesc = new BoardDesc(new BoardKey(this, boardName), location);
					adesc = new ArticleDesc(new ArticleKey(this, boardName, segments[4]), location);
					return true;
			}

			bdesc = null;
			adesc = null;
			return false;
		}

		protected override ArticleReader CreateArticleReaderImpl(ArticleDesc desc, bool realtime) {
			// The board name already holds the slash, so the URL has the form
			// rawmode.cgi/category/number/article/.
			var url = string.Format("http://{0}/bbs/rawmode.cgi/{1}/{2}/", desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName);
			return new ArticleReaderImpl(new Uri(url), Encoding);
		}

		protected override CommentType CheckCommentTypeImpl(int number, string[] body, string[] data) {
			// Expects at least three data fields; the final true flag is passed through to the
			// shared check.
			return NichannelUtil.CheckCommentType(number, data[0], data[1], data[2], true);
		}

		protected override CommentContents ExtractCommectContentsImpl(ArticleKey articleKey, Comment comment) {
			return NichannelUtil.ExtractCommentContents(comment, false);
		}

		/// <summary>
		/// The board name is split so that its number goes in as the board and its category becomes
		/// the "DIR" field. The form fields are then renamed to this CGI's upper-case names.
		/// </summary>
		protected override PostingSession CreatePostingSessionImpl(ArticleDesc desc, string author, string mailto, string[] body) {
			var segments = desc.BoardName.Split('/');
			var postUrl = GetPostingUrl(desc);
			var refererUrl = GetRefererUrlForPosting(desc);
			var ses = new PostingSessionImpl(desc, postUrl, refererUrl, segments[1], desc.ArticleName, author, mailto, body) {
				Encoding = Encoding,
			};
			ses.ChangeFieldName("bbs", "BBS");
			ses.ChangeFieldName("key", "KEY");
			ses.ChangeFieldName("time", "TIME");
			ses.ChangeFieldName("FROM", "NAME");
			ses.ChangeFieldName("mail", "MAIL");
			ses["DIR"] = segments[0];
			return ses;
		}

		protected override string GetPostingUrl(ArticleDesc desc) {
			// Every post goes to the same fixed write.cgi URL; the target thread is carried in the
			// form fields.
			return "http://jbbs.shitaraba.net/bbs/write.cgi/";
		}

		protected override string GetRefererUrlForPosting(ArticleDesc desc) {
			return string.Format("http://{0}/bbs/read.cgi/{1}/{2}/", desc.WebEntityUrl.Host, desc.BoardName, desc.ArticleName);
		}
	}
}
